namespace WelvaTia.Cliente;

public partial class App : System.Windows.Application
{
}

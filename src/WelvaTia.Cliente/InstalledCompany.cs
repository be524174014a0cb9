using System.IO;

namespace WelvaTia.Cliente;

/// <summary>
/// The installer records the company's CNPJ in installed-company.txt beside the executable; the
/// central then receives it as the query parameter "company".
/// </summary>
internal static class InstalledCompany
{
    public static Uri ServerUriFor(Uri uri)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "installed-company.txt");
        var cnpj = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        if (cnpj.Length == 0) return uri;
        var query = uri.Query.TrimStart('?');
        return new UriBuilder(uri) { Query = (query.Length == 0 ? "" : query + "&") + "company=" + Uri.EscapeDataString(cnpj) }.Uri;
    }
}

namespace WelvaTia.Cliente;

/// <summary>
/// Tells a staging central from the production one by its host: a loopback host, or a host whose
/// first label is "staging". Compiled into both the client and the service.
/// </summary>
internal static class StagingEnvironment
{
    public static bool IsStagingServer(Uri uri) =>
        uri.IsLoopback || uri.Host.Split('.')[0].Equals("staging", StringComparison.OrdinalIgnoreCase);
}

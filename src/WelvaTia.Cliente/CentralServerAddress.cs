using System.IO;
using System.Text.Json;

namespace WelvaTia.Cliente;

/// <summary>
/// The central's address from the serverUrl of a ralnono-remote-support.json settings file.
/// Compiled into both the client and the service, so both apply the same rules to their files.
/// </summary>
internal static class CentralServerAddress
{
    public static Uri Read(string localConfig)
    {
        var raw = "wss://central.example/ws";
        if (File.Exists(localConfig))
        {
            // A malformed settings file throws from Parse; it is not treated as absent.
            using var document = JsonDocument.Parse(File.ReadAllText(localConfig));
            if (document.RootElement.TryGetProperty("serverUrl", out var serverUrl) && !string.IsNullOrWhiteSpace(serverUrl.GetString()))
                raw = serverUrl.GetString()!;
        }
        // Any value that is not an absolute ws or wss URI fails here, including a bad serverUrl
        // from the settings file.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme is not ("ws" or "wss"))
            throw new InvalidOperationException("Endereço da central inválido.");
        // Plain ws is allowed only for loopback hosts; any remote server must use wss so the
        // device secret and session traffic are encrypted.
        if (uri.Scheme == Uri.UriSchemeWs && !uri.IsLoopback)
            throw new InvalidOperationException("Conexões remotas do Secure Desktop exigem WSS/TLS.");
        return uri;
    }
}

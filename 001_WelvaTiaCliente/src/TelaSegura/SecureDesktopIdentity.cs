using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Security;
using System.Security.Principal;
using Microsoft.Win32;

namespace WelvaTia.Cliente.TelaSegura;

internal sealed record SecureDesktopIdentity(string DeviceId, string Secret);

internal static class SecureDesktopConfiguration
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RALNONO.RemoteSupport.DeviceIdentity.v1");

    private static bool IsStaging()
    {
        // Any failure resolving the server, such as a bad settings file, falls back to the
        // non-staging data folder.
        try { return StagingEnvironment.IsStagingServer(ServerUri()); }
        catch { return false; }
    }

    public static Uri ServerUri()
    {
        var localConfig = Path.Combine(AppContext.BaseDirectory, "ralnono-remote-support.json");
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
        return InstalledCompany.ServerUriFor(uri);
    }

    public static SecureDesktopIdentity Identity()
    {
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), IsStaging() ? "WelvaTia Staging" : "WelvaTia");
        var deviceId = File.ReadAllText(Path.Combine(dataDir, "device-id.txt")).Trim();
        var encrypted = File.ReadAllBytes(Path.Combine(dataDir, "device-secret.bin"));
        // Decryption must use the same entropy bytes and machine scope the secret was stored with,
        // or it fails.
        var decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.LocalMachine);
        return new SecureDesktopIdentity(deviceId, Encoding.UTF8.GetString(decrypted));
    }
}

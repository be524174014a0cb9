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
        return InstalledCompany.ServerUriFor(CentralServerAddress.Read(localConfig));
    }

    /// <summary>The folder the service's DeviceIdentityStore writes; staging keeps its own.</summary>
    public static string DataDirectory() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), IsStaging() ? "WelvaTia Staging" : "WelvaTia");

    public static SecureDesktopIdentity Identity()
    {
        var dataDir = DataDirectory();
        var deviceId = File.ReadAllText(Path.Combine(dataDir, "device-id.txt")).Trim();
        var encrypted = File.ReadAllBytes(Path.Combine(dataDir, "device-secret.bin"));
        // Decryption must use the same entropy bytes and machine scope the secret was stored with,
        // or it fails.
        var decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.LocalMachine);
        return new SecureDesktopIdentity(deviceId, Encoding.UTF8.GetString(decrypted));
    }
}

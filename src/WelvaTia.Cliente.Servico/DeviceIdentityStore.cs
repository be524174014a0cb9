using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace WelvaTia.Cliente.Servico;

/// <summary>
/// DeviceId is a GUID string; Secret is the plaintext secret returned after unprotecting the stored
/// file.
/// </summary>
internal sealed record DeviceIdentity(string DeviceId, string Secret);

internal static class DeviceIdentityStore
{
    /// <summary>
    /// 0 until the first DataDirectory access, then 1; Interlocked makes the migration run at most
    /// once per process even with concurrent callers.
    /// </summary>
    private static int _legacyDataMigrated;
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RALNONO.RemoteSupport.DeviceIdentity.v1");
    private static readonly byte[] ChannelEntropy = Encoding.UTF8.GetBytes("RALNONO.RemoteSupport.DeviceChannelKey.v1");

    /// <summary>
    /// Any error resolving the server counts as production, so the non-staging folder is used.
    /// </summary>
    private static bool IsStaging()
    {
        try { return StagingEnvironment.IsStagingServer(ServiceConfiguration.ResolveServerUri()); }
        catch { return false; }
    }

    /// <summary>
    /// Creates the folder on every access; staging and production data are kept in separate
    /// folders.
    /// </summary>
    public static string DataDirectory
    {
        get
        {
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var staging = IsStaging();
            var path = Path.Combine(common, staging ? "WelvaTia Staging" : "WelvaTia");
            Directory.CreateDirectory(path);
            if (Interlocked.Exchange(ref _legacyDataMigrated, 1) == 0)
            {
                MigrateLegacyData(Path.Combine(common, staging ? "RALNONO Remote Support Staging" : "RALNONO Remote Support"), path);
            }
            return path;
        }
    }

    private static void MigrateLegacyData(string legacyPath, string path)
    {
        // Legacy files overwrite current ones, then the two secret files get restrictive ACLs
        // again because the copies may carry the legacy folder's permissions.
        LegacyDataFolder.CopyMissingFiles(legacyPath, path, overwriteExisting: true);
        ProtectForSystemAndAdministrators(Path.Combine(path, "device-secret.bin"));
        ProtectForSystemAndAdministrators(Path.Combine(path, "pending-resume.bin"));
    }

    public static DeviceIdentity LoadOrCreate()
    {
        var idPath = Path.Combine(DataDirectory, "device-id.txt");
        var secretPath = Path.Combine(DataDirectory, "device-secret.bin");
        var deviceId = File.Exists(idPath) ? File.ReadAllText(idPath).Trim() : "";
        // A missing, empty or malformed id file gets a new GUID, which changes the device
        // identity.
        if (!Guid.TryParse(deviceId, out _))
        {
            deviceId = Guid.NewGuid().ToString("D");
            File.WriteAllText(idPath, deviceId, Encoding.UTF8);
        }

        string secret;
        if (File.Exists(secretPath))
        {
            var protectedData = File.ReadAllBytes(secretPath);
            // Machine scope lets any account on this computer decrypt the file, provided it also
            // supplies the same entropy; the file ACL is what restricts read access.
            var raw = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.LocalMachine);
            secret = Encoding.UTF8.GetString(raw);
        }
        else
        {
            // 48 random bytes give a 64-character Base64 secret.
            secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
            var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(secretPath, protectedData);
        }

        // The ACL is applied again on every load, not only when the file is created.
        ProtectForSystemAndAdministrators(secretPath);
        WriteSecondaryChannelKey(secret);
        return new DeviceIdentity(deviceId, secret);
    }

    private static void WriteSecondaryChannelKey(string deviceSecret)
    {
        // The channel key is the lowercase hex SHA-256 of the secret, 64 characters, and is
        // rewritten on every load.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceSecret))).ToLowerInvariant();
        var path = Path.Combine(DataDirectory, "device-channel-key.bin");
        var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), ChannelEntropy, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(path, protectedData);
        ProtectChannelKeyForLocalClient(path);
    }

    /// <summary>
    /// Removes inherited entries and leaves full control only to SYSTEM and Administrators; it
    /// waits at most 5 seconds and ignores any failure.
    /// </summary>
    internal static void ProtectForSystemAndAdministrators(string path)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path))
        {
            return;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "icacls.exe"),
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList =
                {
                    path,
                    "/inheritance:r",
                    "/grant:r",
                    "*S-1-5-18:F",
                    "*S-1-5-32-544:F"
                }
            });
            process?.WaitForExit(5000);
        }
        catch
        {
            // Mantém a inicialização do serviço resiliente mesmo se o ACL não puder ser aplicado.
        }
    }

    /// <summary>
    /// Like the secret ACL, but adds read access for Users so the client in the user session can
    /// open the key.
    /// </summary>
    private static void ProtectChannelKeyForLocalClient(string path)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path))
        {
            return;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "icacls.exe"),
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList =
                {
                    path,
                    "/inheritance:r",
                    "/grant:r",
                    "*S-1-5-18:F",
                    "*S-1-5-32-544:F",
                    "*S-1-5-32-545:R"
                }
            });
            process?.WaitForExit(5000);
        }
        catch
        {
            // A falha de ACL não deve impedir o Serviço de continuar pareado.
        }
    }
}

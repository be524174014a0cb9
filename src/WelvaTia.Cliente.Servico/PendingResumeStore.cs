using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelvaTia.Cliente.Servico;

/// <summary>
/// Short-lived resume data; ExpiresAt is compared against the current UTC time when loaded.
/// </summary>
internal sealed record PendingResume(string SessionId, string ResumeToken, DateTimeOffset ExpiresAt);

internal static class PendingResumeStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RALNONO.RemoteSupport.PendingResume.v1");
    private static string FilePath => Path.Combine(DeviceIdentityStore.DataDirectory, "pending-resume.bin");

    public static void Save(PendingResume value)
    {
        var raw = JsonSerializer.Serialize(value);
        var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(raw), Entropy, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(FilePath, protectedData);
        DeviceIdentityStore.ProtectForSystemAndAdministrators(FilePath);
    }

    /// <summary>
    /// Expired, unreadable or undecryptable data is deleted and reported as none, so a bad file
    /// never reaches the caller.
    /// </summary>
    public static PendingResume? Load()
    {
        if (!File.Exists(FilePath))
        {
            return null;
        }

        try
        {
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.LocalMachine);
            var pending = JsonSerializer.Deserialize<PendingResume>(raw);
            if (pending is null || pending.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                Clear();
                return null;
            }

            return pending;
        }
        catch
        {
            Clear();
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
        catch
        {
            // Destino efêmero; falha de limpeza não deve derrubar a execução.
        }
    }
}

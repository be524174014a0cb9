using System.IO;
using System.Security.Cryptography;
using System.Text;
using WelvaTia.Cliente.TelaSegura;

namespace WelvaTia.Cliente;

/// <summary>Timestamp is in Unix seconds; Nonce and Proof are lowercase hex.</summary>
internal sealed record RegistrationProof(long Timestamp, string Nonce, string Proof);

/// <summary>
/// The device id and channel key that the service's DeviceIdentityStore keeps in the data folder.
/// </summary>
internal static class AgentDeviceIdentity
{
    private static readonly byte[] ChannelEntropy = Encoding.UTF8.GetBytes("RALNONO.RemoteSupport.DeviceChannelKey.v1");

    /// <summary>
    /// The service's id; when there is none yet, the client writes a new one in its place, which
    /// the service then keeps.
    /// </summary>
    public static string GetOrCreateDeviceId()
    {
        var dataDir = SecureDesktopConfiguration.DataDirectory();
        var path = Path.Combine(dataDir, "device-id.txt");
        var deviceId = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        if (Guid.TryParse(deviceId, out _)) return deviceId;
        deviceId = Guid.NewGuid().ToString("D");
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(path, deviceId);
        return deviceId;
    }

    /// <summary>
    /// HMAC-SHA256 of "deviceId:timestamp:nonce" under the channel key; null when the key can't be
    /// read, for example before the service has paired this computer.
    /// </summary>
    public static RegistrationProof? CreateRegistrationProof(string deviceId)
    {
        byte[] key;
        try { key = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(SecureDesktopConfiguration.DataDirectory(), "device-channel-key.bin")), ChannelEntropy, DataProtectionScope.LocalMachine); }
        catch { return null; }
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var proof = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes($"{deviceId}:{timestamp}:{nonce}"));
        return new RegistrationProof(timestamp, nonce, Convert.ToHexString(proof).ToLowerInvariant());
    }
}

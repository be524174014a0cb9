// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI), compiled only where the
// build is not on Windows. Data is sealed with AES-GCM under a per-machine key file made on first
// use; the optional entropy is bound in as associated data, so wrong entropy or altered bytes
// throw CryptographicException as DPAPI does. Both scopes use the one machine key.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

internal static class ProtectedData
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private static string KeyPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProtectedDataStandIn", "machine.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[NonceBytes + TagBytes + userData.Length];
        var nonce = sealedData.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(MachineKey(), TagBytes);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceBytes + TagBytes), sealedData.AsSpan(NonceBytes, TagBytes), optionalEntropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceBytes + TagBytes) throw new CryptographicException("Dados protegidos inválidos.");
        var plain = new byte[encryptedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(MachineKey(), TagBytes);
        aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes + TagBytes), encryptedData.AsSpan(NonceBytes, TagBytes), plain, optionalEntropy);
        return plain;
    }

    private static byte[] MachineKey()
    {
        if (File.Exists(KeyPath)) return File.ReadAllBytes(KeyPath);
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        try
        {
            using var file = new FileStream(KeyPath, FileMode.CreateNew, FileAccess.Write);
            var key = RandomNumberGenerator.GetBytes(32);
            file.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(KeyPath))
        {
            // Another process made the key first.
            return File.ReadAllBytes(KeyPath);
        }
    }
}

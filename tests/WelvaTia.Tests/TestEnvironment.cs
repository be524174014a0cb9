using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelvaTia.Tests;

[CollectionDefinition("DataFolder", DisableParallelization = true)]
public sealed class DataFolderCollection;

/// <summary>
/// The settings file beside the test binaries and the staging data folders that the service code
/// reads; tests in the DataFolder collection share them one at a time.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "ralnono-remote-support.json");
    private static readonly string Common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    public static readonly string StagingData = Path.Combine(Common, "WelvaTia Staging");
    public static readonly string LegacyStagingData = Path.Combine(Common, "RALNONO Remote Support Staging");

    /// <summary>Points the code at a loopback (staging) central and starts from empty folders.</summary>
    public static void UseCleanStaging(object? clientAutoUpdate = null)
    {
        CleanUp();
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new { serverUrl = "ws://127.0.0.1:9/ws", clientAutoUpdate }));
        Directory.CreateDirectory(StagingData);
    }

    public static void CleanUp()
    {
        File.Delete(SettingsPath);
        foreach (var folder in new[] { StagingData, LegacyStagingData })
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    /// <summary>Signs a manifest as the release pipeline does, with the staging key kept as test data.</summary>
    public static string SignManifest(object manifest, string keyId = "welvatia-staging-1")
    {
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest));
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "staging-update-key.pem")));
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.Serialize(new { keyId, payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
    }
}

using System.Security.Cryptography;
using WelvaTia.Cliente.Servico;

namespace WelvaTia.Tests;

[Collection("DataFolder")]
public sealed class ServiceStoreTests : IDisposable
{
    /// <summary>
    /// Every test starts with empty data folders and a fresh settings file. The DataFolder
    /// collection runs these tests one at a time.
    /// </summary>
    public ServiceStoreTests() => TestEnvironment.UseCleanStaging();

    public void Dispose() => TestEnvironment.CleanUp();

    [Fact]
    public void DefaultsPointTheManifestAtTheCentralsDownloads()
    {
        // With no settings file, the resolved auto-update settings are the defaults.
        File.Delete(TestEnvironment.SettingsPath);
        var settings = ServiceConfiguration.ResolveAutoUpdateSettings();
        Assert.True(settings.Enabled);
        Assert.StartsWith("https://central.example/downloads/", settings.ManifestUri.ToString());
    }

    [Fact]
    public void MalformedIdIsReplacedAndAlteredSecretIsNotRead()
    {
        var first = DeviceIdentityStore.LoadOrCreate();
        Assert.Equal(first, DeviceIdentityStore.LoadOrCreate());
        File.WriteAllText(Path.Combine(TestEnvironment.StagingData, "device-id.txt"), "not-a-guid");
        var second = DeviceIdentityStore.LoadOrCreate();
        Assert.NotEqual(first.DeviceId, second.DeviceId);
        // Replacing a malformed id keeps the existing secret.
        Assert.Equal(first.Secret, second.Secret);
        var secretPath = Path.Combine(TestEnvironment.StagingData, "device-secret.bin");
        var bytes = File.ReadAllBytes(secretPath);
        // Flipping one bit of the stored secret makes loading throw. The secret is not silently
        // regenerated.
        bytes[^1] ^= 1;
        File.WriteAllBytes(secretPath, bytes);
        Assert.ThrowsAny<CryptographicException>(DeviceIdentityStore.LoadOrCreate);
    }

    [Fact]
    public void ResumeIsKeptWhileValidAndDroppedWhenExpiredOrUnreadable()
    {
        var path = Path.Combine(TestEnvironment.StagingData, "pending-resume.bin");
        var valid = new PendingResume("s1", "t1", DateTimeOffset.UtcNow.AddMinutes(1));
        PendingResumeStore.Save(valid);
        Assert.Equal(valid, PendingResumeStore.Load());
        // An expired resume loads as null and its file is removed.
        PendingResumeStore.Save(valid with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) });
        Assert.Null(PendingResumeStore.Load());
        Assert.False(File.Exists(path));
        PendingResumeStore.Save(valid);
        // Dropping the last byte makes the file unreadable. Load then returns null and deletes it.
        File.WriteAllBytes(path, File.ReadAllBytes(path)[..^1]);
        Assert.Null(PendingResumeStore.Load());
        Assert.False(File.Exists(path));
    }
}

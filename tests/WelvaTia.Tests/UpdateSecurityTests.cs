using System.Text;
using System.Text.Json;
using WelvaTia.UpdateSecurity;

namespace WelvaTia.Tests;

[Collection("DataFolder")]
public sealed class UpdateSecurityTests : IDisposable
{
    private readonly string _state = Directory.CreateTempSubdirectory("welvatia-state").FullName;

    /// <summary>
    /// ConfiguredProfile is static state shared by every test. Dispose restores Production.
    /// </summary>
    public UpdateSecurityTests() => UpdateManifestSecurity.ConfiguredProfile = UpdateTrustProfile.Staging;

    public void Dispose()
    {
        UpdateManifestSecurity.ConfiguredProfile = UpdateTrustProfile.Production;
        Directory.Delete(_state, recursive: true);
    }

    private static string Signed(string version = "1.1.38") => TestEnvironment.SignManifest(new
    {
        version,
        downloadUrl = "https://central.example/downloads/WelvaTia-Cliente-" + version + "-Setup.exe",
        sha256 = new string('a', 64),
        rolloutPercent = 30,
        mandatory = true,
        releaseNotes = "notas"
    });

    [Fact]
    public void SignedManifestIsReadWithTheKeyThatSignedIt()
    {
        var manifest = UpdateManifestSecurity.VerifyAndRead(Signed());
        Assert.Equal(("1.1.38", 30, true, "welvatia-staging-1"), (manifest.Version, manifest.RolloutPercent, manifest.Mandatory, manifest.SignatureKeyId));
        Assert.Equal(UpdateManifestSecurity.ComputeReleaseSequence("1.1.38.0"), manifest.ReleaseSequence);
        // Components compare in order: 1.2.0 outranks 1.1.65535.
        Assert.True(UpdateManifestSecurity.ComputeReleaseSequence("1.2.0") > UpdateManifestSecurity.ComputeReleaseSequence("1.1.65535"));
    }

    [Fact]
    public void AlteredPayloadUnknownKeyAndOtherProfileAreRefused()
    {
        using var envelope = JsonDocument.Parse(Signed());
        // Only the payload is rewritten; the original signature is kept, so verification must
        // fail.
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.RootElement.GetProperty("payload").GetString()!));
        var altered = JsonSerializer.Serialize(new
        {
            keyId = "welvatia-staging-1",
            payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("1.1.38", "9.9.9"))),
            signature = envelope.RootElement.GetProperty("signature").GetString()
        });
        Assert.Throws<InvalidDataException>(() => UpdateManifestSecurity.VerifyAndRead(altered));
        // A valid signature under a key id the profile does not know is still refused.
        Assert.Throws<InvalidDataException>(() => UpdateManifestSecurity.VerifyAndRead(TestEnvironment.SignManifest(new { version = "1.1.38" }, "welvatia-staging-9")));
        // The production build trusts only production keys, so a staging-signed manifest is refused.
        UpdateManifestSecurity.ConfiguredProfile = UpdateTrustProfile.Production;
        Assert.Throws<InvalidDataException>(() => UpdateManifestSecurity.VerifyAndRead(Signed()));
    }

    [Fact]
    public void KeyEpochBelowTheBinaryMinimumOrTheStoredFloorIsRefused()
    {
        var manifest = UpdateManifestSecurity.VerifyAndRead(Signed());
        var path = Path.Combine(_state, "epoch.json");
        Assert.Equal(1, UpdateKeyEpochProtection.GetEpoch(manifest));
        UpdateKeyEpochProtection.EnsureAllowed(manifest, path, 1);
        // The third argument is the binary's minimum epoch. Epoch 1 falls below a minimum of 2.
        Assert.Throws<InvalidDataException>(() => UpdateKeyEpochProtection.EnsureAllowed(manifest, path, 2));
        // A stored floor of 2 refuses epoch 1 even when the binary's minimum is 1.
        File.WriteAllText(path, "{\"MinimumKeyEpoch\":2}");
        Assert.Throws<InvalidDataException>(() => UpdateKeyEpochProtection.EnsureAllowed(manifest, path, 1));
        // Committing an epoch-1 manifest does not lower the stored floor of 2.
        UpdateKeyEpochProtection.CommitAccepted(manifest, path);
        Assert.Throws<InvalidDataException>(() => UpdateKeyEpochProtection.EnsureAllowed(manifest, path, 1));
    }

    [Fact]
    public void StaleOrDowngradedReleaseIsRefused()
    {
        var path = Path.Combine(_state, "trust.json");
        var older = UpdateManifestSecurity.VerifyAndRead(Signed("1.1.37"));
        var newer = UpdateManifestSecurity.VerifyAndRead(Signed("1.1.38"));
        // A release older than the installed version is refused.
        Assert.Throws<InvalidDataException>(() => UpdateRollbackProtection.EnsureAllowed(older, new Version(1, 1, 38, 0), path));
        UpdateRollbackProtection.EnsureAllowed(older, new Version(1, 1, 37, 0), path);
        UpdateRollbackProtection.CommitAccepted(newer, path);
        UpdateRollbackProtection.EnsureAllowed(newer, new Version(1, 1, 37, 0), path);
        // Once 1.1.38 is committed, it acts as a floor even when the installed version is 1.1.37.
        Assert.Throws<InvalidDataException>(() => UpdateRollbackProtection.EnsureAllowed(older, new Version(1, 1, 37, 0), path));
    }

    /// <summary>
    /// The download must share scheme, host and port with the manifest, or be the central.example
    /// to downloads.central.example pair. A lookalike suffix host does not qualify.
    /// </summary>
    [Theory]
    [InlineData("https://127.0.0.1:8443/downloads/m.json", "https://127.0.0.1:8443/downloads/x", true)]
    [InlineData("https://127.0.0.1:8443/downloads/m.json", "https://127.0.0.1:9443/downloads/x", false)]
    [InlineData("https://central.example/downloads/m.json", "https://downloads.central.example/downloads/x", true)]
    [InlineData("https://central.example/downloads/m.json", "https://central.example.evil.test/downloads/x", false)]
    public void InstallerMustComeFromTheManifestHostOrTheOfficialPair(string manifest, string download, bool allowed) =>
        Assert.Equal(allowed, OfficialUpdateHosts.SameOrOfficialPair(new Uri(manifest), new Uri(download)));
}

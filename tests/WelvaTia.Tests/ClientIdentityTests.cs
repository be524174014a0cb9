using System.Security.Cryptography;
using System.Text;
using WelvaTia.Cliente;
using WelvaTia.Cliente.Servico;
using WelvaTia.Cliente.TelaSegura;

namespace WelvaTia.Tests;

[Collection("DataFolder")]
public sealed class ClientIdentityTests : IDisposable
{
    private static readonly string CompanyPath = Path.Combine(AppContext.BaseDirectory, "installed-company.txt");

    public ClientIdentityTests() => TestEnvironment.UseCleanStaging();

    public void Dispose()
    {
        TestEnvironment.CleanUp();
        File.Delete(CompanyPath);
    }

    [Fact]
    public void ServerUriRefusesPlainWsToARemoteCentralAndDefaultsToTheCentral()
    {
        File.WriteAllText(TestEnvironment.SettingsPath, "{\"serverUrl\":\"ws://central.example/ws\"}");
        Assert.Throws<InvalidOperationException>(SecureDesktopConfiguration.ServerUri);
        File.Delete(TestEnvironment.SettingsPath);
        Assert.Equal("wss://central.example/ws", SecureDesktopConfiguration.ServerUri().AbsoluteUri);
    }

    [Fact]
    public void ServerUriCarriesTheInstalledCompany()
    {
        File.WriteAllText(TestEnvironment.SettingsPath, "{\"serverUrl\":\"ws://127.0.0.1:9/ws?v=1\"}");
        Assert.Equal("ws://127.0.0.1:9/ws?v=1", SecureDesktopConfiguration.ServerUri().AbsoluteUri);
        File.WriteAllText(CompanyPath, "12.345.678/0001-95\r\n");
        Assert.Equal("ws://127.0.0.1:9/ws?v=1&company=12.345.678%2F0001-95", SecureDesktopConfiguration.ServerUri().AbsoluteUri);
    }

    [Fact]
    public void ClientReadsTheIdentityTheServiceStored()
    {
        var stored = DeviceIdentityStore.LoadOrCreate();
        var identity = SecureDesktopConfiguration.Identity();
        Assert.Equal((stored.DeviceId, stored.Secret), (identity.DeviceId, identity.Secret));
        Assert.Equal(stored.DeviceId, AgentDeviceIdentity.GetOrCreateDeviceId());
    }

    [Fact]
    public void RegistrationProofChecksAgainstTheServiceSecretAndIsNullWithoutTheKey()
    {
        var stored = DeviceIdentityStore.LoadOrCreate();
        var proof = AgentDeviceIdentity.CreateRegistrationProof(stored.DeviceId);
        var channelKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stored.Secret))).ToLowerInvariant();
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(channelKey), Encoding.UTF8.GetBytes($"{stored.DeviceId}:{proof!.Timestamp}:{proof.Nonce}"));
        Assert.Equal(Convert.ToHexString(expected).ToLowerInvariant(), proof.Proof);
        File.Delete(Path.Combine(TestEnvironment.StagingData, "device-channel-key.bin"));
        Assert.Null(AgentDeviceIdentity.CreateRegistrationProof(stored.DeviceId));
    }
}

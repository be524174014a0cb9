using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using WelvaTia.Cliente.Servico;

namespace WelvaTia.Tests;

/// <summary>
/// Runs the service as Program.cs joins it against a local HTTPS update host (openssl s_server
/// serving a folder), as the README describes.
/// </summary>
[Collection("DataFolder")]
public sealed class ServiceUpdateTests : IDisposable
{
    private readonly string _site = Directory.CreateTempSubdirectory("welvatia-site").FullName;
    private readonly string _certificatePath;
    private readonly Process _updateHost;
    private readonly int _port;

    public ServiceUpdateTests()
    {
        Directory.CreateDirectory(Path.Combine(_site, "downloads"));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The certificate and key sit beside the site folder, not inside it, so s_server -WWW
        // cannot serve the private key.
        _certificatePath = Path.Combine(_site, "..", Path.GetFileName(_site) + ".crt");
        File.WriteAllText(_certificatePath, certificate.ExportCertificatePem());
        File.WriteAllText(_certificatePath + ".key", key.ExportPkcs8PrivateKeyPem());
        // Binding to port 0 picks a free port, which is released for openssl. Another process
        // could take it in between.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _updateHost = Process.Start(new ProcessStartInfo("openssl", $"s_server -quiet -WWW -accept 127.0.0.1:{_port} -cert \"{_certificatePath}\" -key \"{_certificatePath}.key\"")
        {
            WorkingDirectory = _site,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // A refused connection throws SocketException, so this polls until openssl is listening.
        WaitUntil(() => { try { using var client = new TcpClient("127.0.0.1", _port); return true; } catch (SocketException) { return false; } });
    }

    public void Dispose()
    {
        _updateHost.Kill();
        TestEnvironment.CleanUp();
        Directory.Delete(_site, recursive: true);
        File.Delete(_certificatePath);
        File.Delete(_certificatePath + ".key");
    }

    [Fact]
    public void ServiceKeepsItsIdentityAndInstallsANewerSignedRelease()
    {
        // Zero jitter and initial delay make the first check run at once. The 60-minute interval
        // leaves later checks to explicit check requests.
        TestEnvironment.UseCleanStaging(new { manifestUrl = $"https://127.0.0.1:{_port}/downloads/manifest.json", intervalMinutes = 60, jitterSeconds = 0, initialDelaySeconds = 0 });
        // This id falls in rollout bucket 24: outside a 10% rollout.
        const string legacyId = "5f0c2a4e-8d1b-4c6e-9a3f-2b7d1e0c4a91";
        // The id is written only to the legacy folder. The assertions below expect it in the
        // current data folder.
        Directory.CreateDirectory(TestEnvironment.LegacyStagingData);
        File.WriteAllText(Path.Combine(TestEnvironment.LegacyStagingData, "device-id.txt"), legacyId);
        var data = TestEnvironment.StagingData;
        var marker = Path.Combine(data, "active-session.marker");

        // First start: an active session defers the check; once it ends, a check request cuts the
        // wait short, and a manifest for the running release commits its state and installs nothing.
        Publish("1.1.37", Encoding.UTF8.GetBytes("installer 1.1.37"), mandatory: true);
        // The marker file stands for an active session, which defers the check.
        File.WriteAllText(marker, "");
        using (var service = new RunningService(_certificatePath))
        {
            service.WaitForLog("adiada porque existe atendimento");
            File.Delete(marker);
            File.WriteAllText(Path.Combine(data, "update-check.request"), "");
            WaitUntil(() => File.Exists(Path.Combine(data, "update-trust-state-staging.json")));
        }
        Assert.Equal(legacyId, File.ReadAllText(Path.Combine(data, "device-id.txt")));
        Assert.True(File.Exists(Path.Combine(data, "device-channel-key.bin")));
        // The manifest names the running release, so no Updates folder is created.
        Assert.False(Directory.Exists(Path.Combine(data, "Updates")));
        // Kept to show the update leaves the device secret unchanged.
        var secret = File.ReadAllBytes(Path.Combine(data, "device-secret.bin"));

        // Restart: a pending resume defers the update until its data can no longer be read; a 10%
        // rollout leaves this device out until the release is mandatory; then it is downloaded,
        // checked, committed and its installer started (which fails off Windows and takes the
        // relaunch request back).
        var installer = Encoding.UTF8.GetBytes("installer 1.1.38");
        Publish("1.1.38", installer, mandatory: false);
        // Valid for five minutes, so it defers the update until it is overwritten with unreadable
        // data below.
        PendingResumeStore.Save(new PendingResume("session-1", "token", DateTimeOffset.UtcNow.AddMinutes(5)));
        using (var service = new RunningService(_certificatePath))
        {
            service.WaitForLog("adiada porque existe atendimento");
            File.WriteAllText(Path.Combine(data, "pending-resume.bin"), "unreadable");
            File.WriteAllText(Path.Combine(data, "update-check.request"), "");
            service.WaitForLog("ainda não entrou no rollout de 10%");
            // Same release republished as mandatory, which overrides the 10% rollout.
            Publish("1.1.38", installer, mandatory: true);
            File.WriteAllText(Path.Combine(data, "update-check.request"), "");
            // The installer start fails off Windows, so the failure line marks the end of the
            // attempt. The validation line is logged before it.
            service.WaitForLog("Falha ao verificar atualização automática");
            Assert.Contains("Atualização 1.1.38 validada", service.Log);
        }
        Assert.Equal(installer, File.ReadAllBytes(Path.Combine(data, "Updates", "WelvaTia-Cliente-1.1.38-Setup.exe")));
        // The trust state records the release sequence of 1.1.38.
        Assert.Contains(UpdateSecurity.UpdateManifestSecurity.ComputeReleaseSequence("1.1.38").ToString(), File.ReadAllText(Path.Combine(data, "update-trust-state-staging.json")));
        Assert.False(File.Exists(Path.Combine(data, "post-update-client-relaunch.request")));
        Assert.False(File.Exists(Path.Combine(data, "pending-resume.bin")));
        Assert.Equal(legacyId, File.ReadAllText(Path.Combine(data, "device-id.txt")));
        Assert.Equal(secret, File.ReadAllBytes(Path.Combine(data, "device-secret.bin")));
    }

    private void Publish(string version, byte[] installer, bool mandatory)
    {
        var name = $"WelvaTia-Cliente-{version}-Setup.exe";
        File.WriteAllBytes(Path.Combine(_site, "downloads", name), installer);
        File.WriteAllText(Path.Combine(_site, "downloads", "manifest.json"), TestEnvironment.SignManifest(new
        {
            version,
            downloadUrl = $"https://127.0.0.1:{_port}/downloads/{name}",
            sha256 = Convert.ToHexString(SHA256.HashData(installer)),
            rolloutPercent = 10,
            mandatory,
            releaseNotes = "teste"
        }));
    }

    internal static void WaitUntil(Func<bool> condition)
    {
        // Polls every 100 ms for up to 30 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("A condição esperada não ocorreu.");
            Thread.Sleep(100);
        }
    }

    /// <summary>The built service, started with the test certificate trusted.</summary>
    private sealed class RunningService : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _log = new();

        public RunningService(string certificatePath)
        {
            // Uses DOTNET_HOST_PATH when the test host sets it, otherwise dotnet from PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", Path.Combine(AppContext.BaseDirectory, "WelvaTia.Cliente.Servico.dll"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // SSL_CERT_FILE makes OpenSSL-backed TLS trust the self-signed test certificate.
            start.Environment["SSL_CERT_FILE"] = certificatePath;
            _process = new Process { StartInfo = start };
            // Output and error events arrive on different threads, so appends and reads share one
            // lock.
            _process.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Log { get { lock (_log) return _log.ToString(); } }

        public void WaitForLog(string text)
        {
            // The timeout is rethrown with the whole log so a failure shows what the service
            // printed.
            try { WaitUntil(() => Log.Contains(text)); }
            catch (TimeoutException) { throw new TimeoutException("Log sem \"" + text + "\":\n" + Log); }
        }

        public void Dispose()
        {
            _process.Kill();
            // Waits for exit so the service is stopped before the test cleans its data folders.
            _process.WaitForExit();
        }
    }
}

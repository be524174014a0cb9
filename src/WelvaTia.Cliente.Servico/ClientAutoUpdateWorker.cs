/*
 * Runs a background loop that fetches a signed update manifest over HTTPS, checks it against
 * key-epoch and rollback state files, and, when a newer release applies to this device, downloads
 * the installer with size limits, verifies its SHA-256 and starts it silently. The first check
 * waits for the initial delay plus a device-stable jitter, later checks repeat every configured
 * interval, and an update-check.request file in the data directory cuts any wait short. An active
 * support session defers the update both before the download and again before the install. The
 * trust-state files are committed when the manifest names the running release, or for a newer one
 * only after the hash matches. Before the installer is launched, a relaunch request is stored for
 * ClientRelaunchWorker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WelvaTia.Cliente.Servico;

/// <summary>
/// Receptor independente da atualização do Cliente.
/// Lê manifesto HTTPS, compara versão, baixa instalador, valida SHA-256 e instala silenciosamente.
/// </summary>
internal sealed class ClientAutoUpdateWorker : BackgroundService
{
    /// <summary>
    /// 256 KiB (262,144 bytes) cap on the manifest body; the package cap below is decimal,
    /// 600,000,000 bytes.
    /// </summary>
    private const long MaxManifestBytes = 256L * 1024L;
    private const long MaxPackageBytes = 600L * 1000L * 1000L;
    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode instead of
    /// silently reaching a host that ValidateDownloadUri never checked.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// Settings and device identity are resolved once in the constructor and reused on every check.
    /// </summary>
    private readonly ClientAutoUpdateSettings _settings;
    private readonly DeviceIdentity _identity;
    private readonly ILogger<ClientAutoUpdateWorker> _log;

    public ClientAutoUpdateWorker(ILogger<ClientAutoUpdateWorker> logger)
    {
        _log = logger;
        _settings = ServiceConfiguration.ResolveAutoUpdateSettings();
        _identity = DeviceIdentityStore.LoadOrCreate();
    }

    protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
    {
        if (!_settings.Enabled)
        {
            _log.LogInformation("Atualização automática do cliente RALNONO está desativada.");
            return;
        }

        _log.LogInformation("Atualização automática do cliente RALNONO ativa. Manifesto: {Manifest}; intervalo: {Interval}h; trust profile: {TrustProfile}.", _settings.ManifestUri, _settings.Interval.TotalHours, WelvaTia.UpdateSecurity.UpdateManifestSecurity.ConfiguredProfile);
        // Example: a 600 s jitter with a hashed value of 1,234,567 gives an offset of 1,234,567 %
        // 600 = 367 s, the same on every start for this device.
        int jitterSeconds = (int)Math.Round(_settings.Jitter.TotalSeconds);
        int offset = StableJitterSeconds(_identity.DeviceId, jitterSeconds);
        await WaitForNextCheckAsync(_settings.InitialDelay + TimeSpan.FromSeconds(offset), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (await CheckAndInstallAsync(stoppingToken))
                {
                    // Once an installer has been started, no further checks run in this process;
                    // the worker idles until the host stops it, and that cancellation lands in the
                    // catch below and breaks the loop.
                    await System.Threading.Tasks.Task.Delay(System.Threading.Timeout.InfiniteTimeSpan, stoppingToken);
                    break;
                }
            }
            catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogWarning(ex, "Falha ao verificar atualização automática do cliente RALNONO."); }
            // This wait sits outside the try, so a stop request during it ends ExecuteAsync
            // through the cancellation thrown by Task.Delay.
            await WaitForNextCheckAsync(_settings.Interval, stoppingToken);
        }
    }

    private async System.Threading.Tasks.Task<bool> CheckAndInstallAsync(System.Threading.CancellationToken cancellationToken)
    {
        if (HasActiveSupportSession())
        {
            _log.LogInformation("Atualização do cliente adiada porque existe atendimento RALNONO em andamento.");
            return false;
        }

        ValidateHttpsUri(_settings.ManifestUri, "manifesto");
        // An assembly without a version is treated as 1.0.0.
        Version current = typeof(ClientAutoUpdateWorker).Assembly.GetName().Version ?? new Version(1, 0, 0);
        long currentSequence = WelvaTia.UpdateSecurity.UpdateManifestSecurity.ComputeReleaseSequence(current.ToString());
        using var request = new HttpRequestMessage(HttpMethod.Get, _settings.ManifestUri);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        string json = await ReadLimitedTextAsync(response, MaxManifestBytes, cancellationToken);
        var manifest = WelvaTia.UpdateSecurity.UpdateManifestSecurity.VerifyAndRead(json);
        if (!Version.TryParse(manifest.Version, out Version? latest)) throw new InvalidDataException("Manifesto de atualização do cliente inválido.");
        string trustStatePath = GetTrustStatePath();
        string keyEpochStatePath = GetKeyEpochStatePath();
        int minimumKeyEpoch = GetBinaryMinimumKeyEpoch(current);
        // Both protections run before anything is committed, so a rejected manifest throws here
        // and leaves the stored state unchanged.
        WelvaTia.UpdateSecurity.UpdateKeyEpochProtection.EnsureAllowed(manifest, keyEpochStatePath, minimumKeyEpoch);
        WelvaTia.UpdateSecurity.UpdateRollbackProtection.EnsureAllowed(manifest, current, trustStatePath);
        // A manifest for the release already running is still committed, so the stored state moves
        // up to the installed build even though nothing is downloaded.
        if (manifest.ReleaseSequence == currentSequence)
        {
            WelvaTia.UpdateSecurity.UpdateKeyEpochProtection.CommitAccepted(manifest, keyEpochStatePath);
            WelvaTia.UpdateSecurity.UpdateRollbackProtection.CommitAccepted(manifest, trustStatePath);
            DeviceIdentityStore.ProtectForSystemAndAdministrators(keyEpochStatePath);
            DeviceIdentityStore.ProtectForSystemAndAdministrators(trustStatePath);
        }
        // Version comparison decides whether to install, while ReleaseSequence only decides the
        // commit above.
        if (latest <= current)
        {
            _log.LogDebug("Cliente RALNONO já está atualizado ({Version}).", current.ToString(3));
            return false;
        }

        // Out-of-range percentages are clamped, for example 0 becomes 1 and 150 becomes 100;
        // mandatory releases skip the rollout gate entirely.
        int rollout = Math.Clamp(manifest.RolloutPercent, 1, 100);
        if (!manifest.Mandatory && rollout < 100 && !DeviceIsIncluded(_identity.DeviceId, rollout))
        {
            _log.LogInformation("Atualização {Version} disponível, mas este dispositivo ainda não entrou no rollout de {Rollout}%.", latest, rollout);
            return false;
        }

        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out Uri? downloadUri)) throw new InvalidDataException("O manifesto não contém uma URL válida para o instalador.");
        ValidateDownloadUri(_settings.ManifestUri, downloadUri);
        // NormalizeSha256 returns an empty string for anything malformed, so this length check is
        // what rejects it.
        string expectedHash = NormalizeSha256(manifest.Sha256);
        if (expectedHash.Length != 64) throw new InvalidDataException("O manifesto não contém um SHA-256 válido para o instalador.");
        string updateRoot = Path.Combine(DeviceIdentityStore.DataDirectory, "Updates");
        Directory.CreateDirectory(updateRoot);
        string target = Path.Combine(updateRoot, $"WelvaTia-Cliente-{latest.ToString(3)}-Setup.exe");
        // The installer is written under a .download name and only renamed after verification; any
        // leftover from an earlier attempt is removed first.
        string temporary = target + ".download";
        TryDelete(temporary);

        _log.LogInformation("Baixando atualização automática do cliente RALNONO {Version}.", latest.ToString(3));
        using (HttpResponseMessage packageResponse = await Http.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            packageResponse.EnsureSuccessStatusCode();
            // The Content-Length check rejects early, but CopyWithLimitAsync still enforces the
            // real byte count when the header is missing or wrong.
            if (packageResponse.Content.Headers.ContentLength is { } length && length > MaxPackageBytes) throw new InvalidDataException("O pacote de atualização excede o limite permitido.");
            await using Stream input = await packageResponse.Content.ReadAsStreamAsync(cancellationToken);
            await using var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            await CopyWithLimitAsync(input, output, MaxPackageBytes, cancellationToken);
        }

        await using (var fileStream = File.OpenRead(temporary))
        {
            string actualHash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fileStream, cancellationToken)).ToLowerInvariant();
            // Both hashes are compared as bytes in fixed time; on a mismatch the partial file is
            // deleted before throwing.
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(actualHash), Convert.FromHexString(expectedHash))) { TryDelete(temporary); throw new InvalidDataException("O SHA-256 do instalador baixado não confere."); }
        }

        // The download can take minutes, so the session check is repeated; the verified temporary
        // file is kept and will be replaced on the next attempt.
        if (HasActiveSupportSession())
        {
            _log.LogInformation("Atualização {Version} baixada, mas instalação adiada por início de atendimento RALNONO.", latest.ToString(3));
            return false;
        }
        // State is committed only here, after hash verification and the second session check, so a
        // failed or deferred download never advances it.
        WelvaTia.UpdateSecurity.UpdateKeyEpochProtection.CommitAccepted(manifest, keyEpochStatePath);
        WelvaTia.UpdateSecurity.UpdateRollbackProtection.CommitAccepted(manifest, trustStatePath);
        DeviceIdentityStore.ProtectForSystemAndAdministrators(keyEpochStatePath);
        DeviceIdentityStore.ProtectForSystemAndAdministrators(trustStatePath);
        // Overwrite lets a retried release replace a copy left by an earlier run.
        File.Move(temporary, target, overwrite: true);
        _log.LogInformation("Atualização {Version} validada. Iniciando instalação silenciosa. Chave={KeyId}; epoch={KeyEpoch}; pisoBinario={MinimumKeyEpoch}; sequência={ReleaseSequence}; notas: {Notes}", latest.ToString(3), manifest.SignatureKeyId, WelvaTia.UpdateSecurity.UpdateKeyEpochProtection.GetEpoch(manifest), minimumKeyEpoch, manifest.ReleaseSequence, string.IsNullOrWhiteSpace(manifest.ReleaseNotes) ? "sem notas" : manifest.ReleaseNotes.Trim());
        string installerLog = Path.Combine(updateRoot, $"install-{latest.ToString(3)}.log");
        var startInfo = new ProcessStartInfo
        {
            FileName = target,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = updateRoot
        };
        // Switches are added as separate ArgumentList entries, so the log path in /LOG= needs no
        // manual quoting.
        startInfo.ArgumentList.Add("/VERYSILENT");
        startInfo.ArgumentList.Add("/SUPPRESSMSGBOXES");
        startInfo.ArgumentList.Add("/NORESTART");
        startInfo.ArgumentList.Add("/CLOSEAPPLICATIONS");
        startInfo.ArgumentList.Add("/NORESTARTAPPLICATIONS");
        startInfo.ArgumentList.Add("/SP-");
        startInfo.ArgumentList.Add("/LOG=" + installerLog);
        // The request is written before the start so the installer cannot finish before it exists;
        // it is cleared again if the start throws or returns no process.
        ClientRelaunchRequestStore.Request(latest.ToString(3));
        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch
        {
            ClientRelaunchRequestStore.Clear();
            throw;
        }
        if (process is null)
        {
            ClientRelaunchRequestStore.Clear();
            throw new InvalidOperationException("O Windows não iniciou o instalador da atualização.");
        }
        _log.LogInformation("Instalador automático iniciado no processo {ProcessId}.", process.Id);
        // Disposing releases only this handle; the installer keeps running.
        process.Dispose();
        return true;
    }


    /// <summary>
    /// Outside the Production profile the floor is always 1; in production, for example, 1.1.36
    /// gives 1 and 1.2.0 gives 2.
    /// </summary>
    private static int GetBinaryMinimumKeyEpoch(Version currentVersion)
    {
        if (WelvaTia.UpdateSecurity.UpdateManifestSecurity.ConfiguredProfile != WelvaTia.UpdateSecurity.UpdateTrustProfile.Production) return 1;
        return currentVersion >= new Version(1, 1, 37) ? 2 : 1;
    }

    /// <summary>
    /// Production and staging use separate state files, so accepting a manifest under one profile
    /// never touches the other's state.
    /// </summary>
    private static string GetTrustStatePath()
    {
        string profile = WelvaTia.UpdateSecurity.UpdateManifestSecurity.ConfiguredProfile == WelvaTia.UpdateSecurity.UpdateTrustProfile.Production ? "production" : "staging";
        return Path.Combine(DeviceIdentityStore.DataDirectory, "update-trust-state-" + profile + ".json");
    }

    private static string GetKeyEpochStatePath()
    {
        string profile = WelvaTia.UpdateSecurity.UpdateManifestSecurity.ConfiguredProfile == WelvaTia.UpdateSecurity.UpdateTrustProfile.Production ? "production" : "staging";
        return Path.Combine(DeviceIdentityStore.DataDirectory, "update-key-epoch-state-" + profile + ".json");
    }

    private static void ValidateHttpsUri(Uri uri, string label)
    {
        // Rejects relative URIs, any scheme other than https, and any user-info part.
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidDataException("A URL do " + label + " deve usar HTTPS e não pode conter credenciais.");
    }

    private static void ValidateDownloadUri(Uri manifestUri, Uri downloadUri)
    {
        ValidateHttpsUri(downloadUri, "instalador");
        // The path prefix is case-sensitive, so /Downloads/ fails, while the -Setup.exe suffix is
        // not; the name is unescaped first so percent-encoded names are compared decoded.
        if (!OfficialUpdateHosts.SameOrOfficialPair(manifestUri, downloadUri))
            throw new InvalidDataException("O instalador deve ser publicado no mesmo host HTTPS do manifesto.");
        if (!downloadUri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal))
            throw new InvalidDataException("O instalador deve ser publicado na área oficial /downloads/ do RALNONO.");
        string fileName = Path.GetFileName(Uri.UnescapeDataString(downloadUri.AbsolutePath));
        if ((!fileName.StartsWith("WelvaTia-Cliente-", StringComparison.Ordinal)
             && !fileName.StartsWith("RALNONO-Remote-Support-Client-", StringComparison.Ordinal))
            || !fileName.EndsWith("-Setup.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("O manifesto do Cliente aponta para um pacote de outro produto.");
    }

    private static async System.Threading.Tasks.Task<string> ReadLimitedTextAsync(HttpResponseMessage response, long maxBytes, System.Threading.CancellationToken cancellationToken)
    {
        if (response.Content.Headers.ContentLength is { } length && length > maxBytes) throw new InvalidDataException("O manifesto de atualização excede o limite permitido.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        await CopyWithLimitAsync(input, output, maxBytes, cancellationToken);
        return System.Text.Encoding.UTF8.GetString(output.ToArray());
    }

    private static async System.Threading.Tasks.Task CopyWithLimitAsync(Stream input, Stream output, long maxBytes, System.Threading.CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[64 * 1024];
        long total = 0;
        while (true)
        {
            // The total is checked before writing, so at most maxBytes reach the output: with a
            // 262,144-byte cap and 65,536-byte reads, four full reads pass and any fifth byte
            // throws.
            int read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read <= 0) break;
            total += read;
            if (total > maxBytes) throw new InvalidDataException("O conteúdo de atualização excede o limite permitido.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
    }

    /// <summary>
    /// A pending resume or a marker touched within the last two minutes counts as a session; a
    /// stale marker is deleted, and any file error defers the update by reporting a session.
    /// </summary>
    private static bool HasActiveSupportSession()
    {
        if (PendingResumeStore.Load() is not null) return true;
        string marker = Path.Combine(DeviceIdentityStore.DataDirectory, "active-session.marker");
        try
        {
            if (!File.Exists(marker)) return false;
            DateTime lastSeen = File.GetLastWriteTimeUtc(marker);
            if (DateTime.UtcNow - lastSeen <= TimeSpan.FromMinutes(2)) return true;
            TryDelete(marker);
            return false;
        }
        catch { return true; }
    }

    private static string UpdateCheckRequestPath =>
        Path.Combine(DeviceIdentityStore.DataDirectory, "update-check.request");

    /// <summary>
    /// Polls every three seconds or less for the request file, which is consumed on sight; a zero
    /// or negative delay returns at once.
    /// </summary>
    private static async System.Threading.Tasks.Task WaitForNextCheckAsync(TimeSpan maximumDelay, System.Threading.CancellationToken cancellationToken)
    {
        if (maximumDelay <= TimeSpan.Zero) return;
        DateTime deadline = DateTime.UtcNow + maximumDelay;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (File.Exists(UpdateCheckRequestPath))
                {
                    TryDelete(UpdateCheckRequestPath);
                    break;
                }
            }
            catch { }

            TimeSpan remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return;
            await System.Threading.Tasks.Task.Delay(remaining < TimeSpan.FromSeconds(3) ? remaining : TimeSpan.FromSeconds(3), cancellationToken);
        }
    }

    private static int StableJitterSeconds(string deviceId, int maxExclusive)
    {
        if (maxExclusive <= 1) return 0;
        // Jitter uses hash bytes 0–3 and rollout uses bytes 4–7, so a device's start offset and
        // its rollout bucket do not depend on each other.
        uint value = BitConverter.ToUInt32(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(deviceId ?? string.Empty)), 0);
        return (int)(value % (uint)maxExclusive);
    }
    private static bool DeviceIsIncluded(string deviceId, int rolloutPercent)
    {
        uint value = BitConverter.ToUInt32(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(deviceId ?? string.Empty)), 4);
        // Buckets run from 1 to 100: a hashed value of 250 gives 250 % 100 + 1 = 51, so this
        // device is included once the rollout reaches 51%.
        int bucket = (int)(value % 100U) + 1;
        return bucket <= rolloutPercent;
    }

    private static string NormalizeSha256(string value)
    {
        // Spaces and case are normalised first, so an uppercase or space-grouped digest is
        // accepted.
        string normalized = (value ?? string.Empty).Trim().Replace(" ", string.Empty).ToLowerInvariant();
        return normalized.Length == 64 && normalized.All(c => Uri.IsHexDigit(c))
            ? normalized
            : string.Empty;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelvaTia.UpdateSecurity;

/// <summary>
/// A manifest whose signature has been checked. ReleaseSequence grows with the version;
/// SignatureKeyId names the trusted key that signed it.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    string DownloadUrl,
    string Sha256,
    int RolloutPercent,
    bool Mandatory,
    string? ReleaseNotes,
    long ReleaseSequence,
    string SignatureKeyId);

internal sealed record TrustedUpdateKey(string KeyId, UpdateTrustProfile Profile, int Epoch, string PublicKeyInfo);

/// <summary>
/// Reads the signed envelope {keyId, payload, signature}: payload is the base64 manifest JSON and
/// signature the DER ECDSA P-256 SHA-256 signature of the payload bytes by a key trusted for the
/// configured profile.
/// </summary>
public static class UpdateManifestSecurity
{
    internal static readonly TrustedUpdateKey[] TrustedKeys =
    [
        new("welvatia-staging-1", UpdateTrustProfile.Staging, 1,
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEh1Wvu+vR9YjNCVGhHWeB/zzuSDlbyJYfjNzsHQltjQig+lt4zW6MexyRgxcUvdHQLHOg6sR9blIHDaDwDLWchg=="),
        new("welvatia-production-2", UpdateTrustProfile.Production, 2,
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2o7g03OSHOjpQskzHR3AQCw2RbBr6F0kzHKIrKoGnP7sb+xfebVmn6B1yHI+ycQ/TMlyj39RtztW5Yb4FjvkBA=="),
    ];

    public static UpdateTrustProfile ConfiguredProfile { get; set; } = UpdateTrustProfile.Production;

    /// <summary>
    /// Packs the four version parts, 16 bits each, so a later version always has a larger
    /// sequence; a missing part counts as 0, so 1.2.3 and 1.2.3.0 are the same release.
    /// </summary>
    public static long ComputeReleaseSequence(string version)
    {
        if (!System.Version.TryParse(version, out var parsed) || parsed.Major > ushort.MaxValue || parsed.Minor > ushort.MaxValue || parsed.Build > ushort.MaxValue || parsed.Revision > ushort.MaxValue)
            throw new InvalidDataException("Versão de atualização inválida.");
        return ((long)parsed.Major << 48) | ((long)parsed.Minor << 32) | ((long)Math.Max(0, parsed.Build) << 16) | (long)Math.Max(0, parsed.Revision);
    }

    public static UpdateManifest VerifyAndRead(string json)
    {
        using var envelope = JsonDocument.Parse(json);
        var root = envelope.RootElement;
        var keyId = root.GetProperty("keyId").GetString();
        var key = FindTrustedKey(keyId) ?? throw new InvalidDataException("Manifesto assinado por chave desconhecida para o perfil " + ConfiguredProfile + ".");
        var payload = Convert.FromBase64String(root.GetProperty("payload").GetString() ?? "");
        var signature = Convert.FromBase64String(root.GetProperty("signature").GetString() ?? "");
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKeyInfo), out _);
        if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("Assinatura do manifesto de atualização inválida.");

        using var document = JsonDocument.Parse(payload);
        var manifest = document.RootElement;
        var version = manifest.GetProperty("version").GetString() ?? "";
        return new UpdateManifest(
            version,
            manifest.GetProperty("downloadUrl").GetString() ?? "",
            manifest.GetProperty("sha256").GetString() ?? "",
            manifest.TryGetProperty("rolloutPercent", out var rollout) ? rollout.GetInt32() : 100,
            manifest.TryGetProperty("mandatory", out var mandatory) && mandatory.GetBoolean(),
            manifest.TryGetProperty("releaseNotes", out var notes) ? notes.GetString() : null,
            ComputeReleaseSequence(version),
            key.KeyId);
    }

    internal static TrustedUpdateKey? FindTrustedKey(string? keyId) =>
        TrustedKeys.FirstOrDefault(key => key.Profile == ConfiguredProfile && key.KeyId == keyId);
}

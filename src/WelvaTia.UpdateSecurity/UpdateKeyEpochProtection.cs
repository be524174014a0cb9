using System.Text.Json;

namespace WelvaTia.UpdateSecurity;

/// <summary>
/// Refuses manifests signed by keys older than the stored epoch floor or the binary's minimum;
/// the floor is a small JSON file at the path the caller passes.
/// </summary>
public static class UpdateKeyEpochProtection
{
    private sealed record State(int MinimumKeyEpoch);

    public static int GetEpoch(UpdateManifest manifest) =>
        UpdateManifestSecurity.FindTrustedKey(manifest.SignatureKeyId)?.Epoch
        ?? throw new InvalidDataException("Chave de assinatura desconhecida.");

    public static void EnsureAllowed(UpdateManifest manifest, string statePath, int minimumKeyEpoch)
    {
        var epoch = GetEpoch(manifest);
        if (epoch < minimumKeyEpoch || epoch < StateFile.Read<State>(statePath)?.MinimumKeyEpoch)
            throw new InvalidDataException($"Manifesto assinado com chave de epoch {epoch}, abaixo do mínimo aceito.");
    }

    public static void CommitAccepted(UpdateManifest manifest, string statePath)
    {
        var floor = Math.Max(GetEpoch(manifest), StateFile.Read<State>(statePath)?.MinimumKeyEpoch ?? 0);
        StateFile.Write(statePath, new State(floor));
    }
}

internal static class StateFile
{
    public static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;

    public static void Write<T>(string path, T state) => File.WriteAllText(path, JsonSerializer.Serialize(state));
}

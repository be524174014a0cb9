namespace WelvaTia.UpdateSecurity;

/// <summary>
/// Refuses a manifest whose release sequence is below the highest one accepted before or below the
/// running version's.
/// </summary>
public static class UpdateRollbackProtection
{
    private sealed record State(long HighestReleaseSequence);

    public static void EnsureAllowed(UpdateManifest manifest, Version currentVersion, string statePath)
    {
        if (manifest.ReleaseSequence < UpdateManifestSecurity.ComputeReleaseSequence(currentVersion.ToString())
            || manifest.ReleaseSequence < StateFile.Read<State>(statePath)?.HighestReleaseSequence)
            throw new InvalidDataException("Manifesto de atualização antigo ou rebaixado recusado.");
    }

    public static void CommitAccepted(UpdateManifest manifest, string statePath)
    {
        var highest = Math.Max(manifest.ReleaseSequence, StateFile.Read<State>(statePath)?.HighestReleaseSequence ?? 0);
        StateFile.Write(statePath, new State(highest));
    }
}

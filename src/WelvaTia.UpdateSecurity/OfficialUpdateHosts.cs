namespace WelvaTia.UpdateSecurity;

/// <summary>
/// The installer must come from the manifest's own scheme, host and port, or both must be official
/// update hosts.
/// </summary>
public static class OfficialUpdateHosts
{
    private static readonly string[] Hosts = ["central.example", "downloads.central.example", "updates.central.example"];

    public static bool SameOrOfficialPair(Uri manifestUri, Uri downloadUri) =>
        (manifestUri.Scheme == downloadUri.Scheme && string.Equals(manifestUri.Host, downloadUri.Host, StringComparison.OrdinalIgnoreCase) && manifestUri.Port == downloadUri.Port)
        || (IsOfficial(manifestUri) && IsOfficial(downloadUri));

    private static bool IsOfficial(Uri uri) => uri.IsDefaultPort && Hosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
}

namespace WelvaTia.Cliente.Servico;

/// <summary>
/// Moves data written by earlier releases, under the old folder name, into the current folder.
/// </summary>
internal static class LegacyDataFolder
{
    public static void CopyMissingFiles(string legacyPath, string path, bool overwriteExisting)
    {
        if (!Directory.Exists(legacyPath)) return;
        foreach (var file in Directory.EnumerateFiles(legacyPath))
        {
            var target = Path.Combine(path, Path.GetFileName(file));
            if (overwriteExisting || !File.Exists(target)) File.Copy(file, target, overwriteExisting);
        }
    }
}

/*
 * Keeps a post-update relaunch request as a file in the data directory, holding the version and a
 * UTC timestamp. The update worker writes it before starting an installer, and
 * ClientRelaunchWorker polls it and clears it.
 */
using System;
using System.IO;
using System.Text;

namespace WelvaTia.Cliente.Servico;

internal static class ClientRelaunchRequestStore
{
    private static string FilePath => Path.Combine(DeviceIdentityStore.DataDirectory, "post-update-client-relaunch.request");

    public static bool IsPending
    {
        get
        {
            // File errors are reported as no pending request.
            try { return File.Exists(FilePath); }
            catch { return false; }
        }
    }

    public static void Request(string version)
    {
        Directory.CreateDirectory(DeviceIdentityStore.DataDirectory);
        File.WriteAllText(FilePath, $"version={version}\nrequestedAt={DateTimeOffset.UtcNow:O}\n", Encoding.UTF8);
    }

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }
}

using System.Text.Json;

namespace WelvaTia.Cliente.Servico;

/// <summary>
/// Automatic client update settings; every value has a default when the settings file lacks it.
/// </summary>
internal sealed record ClientAutoUpdateSettings(bool Enabled, Uri ManifestUri, TimeSpan Interval, TimeSpan Jitter, TimeSpan InitialDelay);

/// <summary>
/// Reads ralnono-remote-support.json beside the service executable.
/// </summary>
internal static class ServiceConfiguration
{
    private static string SettingsPath => Path.Combine(AppContext.BaseDirectory, "ralnono-remote-support.json");

    public static Uri ResolveServerUri() => CentralServerAddress.Read(SettingsPath);

    public static ClientAutoUpdateSettings ResolveAutoUpdateSettings()
    {
        var defaultManifest = new UriBuilder(ResolveServerUri()) { Scheme = Uri.UriSchemeHttps, Path = "/downloads/welvatia-cliente-update.json", Query = "" }.Uri;
        // A default JsonElement has ValueKind Undefined, so Has reports every setting as missing
        // when the file or the section is absent.
        JsonElement section = default;
        if (File.Exists(SettingsPath))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            // Clone keeps the section usable after the document is disposed at the end of this
            // block.
            if (document.RootElement.TryGetProperty("clientAutoUpdate", out var value) && value.ValueKind == JsonValueKind.Object)
                section = value.Clone();
        }
        bool Has(string name, out JsonElement element)
        {
            element = default;
            return section.ValueKind == JsonValueKind.Object && section.TryGetProperty(name, out element) && element.ValueKind != JsonValueKind.Null;
        }
        // A present value of the wrong JSON kind throws from GetDouble instead of falling back.
        double Number(string name, double fallback) => Has(name, out var element) ? element.GetDouble() : fallback;
        // enabled defaults to true, so only an explicit false turns updates off. A JSON null
        // counts as missing for every field.
        return new ClientAutoUpdateSettings(
            !Has("enabled", out var enabled) || enabled.GetBoolean(),
            Has("manifestUrl", out var manifestUrl) ? new Uri(manifestUrl.GetString()!, UriKind.Absolute) : defaultManifest,
            TimeSpan.FromMinutes(Number("intervalMinutes", 360)),
            TimeSpan.FromSeconds(Number("jitterSeconds", 600)),
            TimeSpan.FromSeconds(Number("initialDelaySeconds", 120)));
    }
}

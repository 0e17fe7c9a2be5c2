/*
 * Holds the app-wide settings in one shared instance, reading and writing them as indented JSON
 * under the roaming application-data folder. Load must run before Current reflects the file;
 * Update applies a change to Current and saves it at once. Read errors fall back to defaults and
 * write errors are swallowed, so neither Load nor Save throws.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.Services;

/// <summary>
/// Persists AppSettings to %APPDATA%\GaldaRen\settings.json.
/// </summary>
public sealed class SettingsService
{
    public static readonly SettingsService Instance = new();

    public AppSettings Current { get; private set; } = new();

    private static readonly JsonSerializerOptions s_opts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    private static string SettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GaldaRen", "settings.json");

    private SettingsService() { }

    public void Load()
    {
        try
        {
            var path = SettingsPath;
            // A first run writes the defaults at once so the generated identifier is kept on disk.
            if (!File.Exists(path)) { Current = EnsureDefaults(new AppSettings()); Save(); return; }
            var json = File.ReadAllText(path);
            var loaded = JsonSerializer.Deserialize<AppSettings>(json, s_opts);
            // A file holding just null deserializes to null and also gets defaults.
            Current = EnsureDefaults(loaded ?? new AppSettings());
        }
        catch { Current = EnsureDefaults(new AppSettings()); }
    }

    public void Save()
    {
        try
        {
            var path = SettingsPath;
            // Creates the folder on first save; an existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(Current, s_opts));
        }
        catch { }
    }

    public void Update(Action<AppSettings> mutate)
    {
        mutate(Current);
        Save();
    }

    private static AppSettings EnsureDefaults(AppSettings s)
    {
        // Auto-generate identifier once so it stays the same across restarts
        if (string.IsNullOrEmpty(s.UniqueIdentifier))
            s.UniqueIdentifier = Guid.NewGuid().ToString("N");
        return s;
    }
}

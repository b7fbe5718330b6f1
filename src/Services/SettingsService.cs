/*
 * Loads AppSettings once from settings.json in the user's local application data folder and
 * returns the same cached object afterwards. A missing or unreadable file, or JSON that reads as
 * null, yields default settings, which are cached as well. SaveSettings replaces the cache and
 * rewrites the whole file. InvalidateCache makes the next GetSettings read the file again.
 */
using System.Text.Json;
using HelixPhone.Models;

namespace HelixPhone.Services;

public class SettingsService
{
    private static readonly string SettingsDir = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "HelixPhone");
    private static readonly string SettingsFile = System.IO.Path.Combine(SettingsDir, "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private AppSettings? _cached;

    public AppSettings GetSettings()
    {
        if (_cached != null) return _cached;
        try
        {
            if (File.Exists(SettingsFile))
            {
                var json = File.ReadAllText(SettingsFile);
                _cached = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
                return _cached;
            }
        }
        catch { }
        _cached = new AppSettings();
        return _cached;
    }

    public void SaveSettings(AppSettings settings)
    {
        // The cache is replaced before the file is written, so later GetSettings calls return
        // these settings even if the write below throws.
        _cached = settings;
        Directory.CreateDirectory(SettingsDir);
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(SettingsFile, json);
    }

    public void InvalidateCache() => _cached = null;
}

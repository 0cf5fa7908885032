/*
 * Resolves the config and data folders from XDG variables with HOME fallbacks, and loads and saves
 * AppSettings as indented JSON. A missing, unreadable or malformed settings file gives defaults,
 * and loaded settings are always normalized. Saving writes a temporary file and then moves it over
 * settings.json, so a failed write leaves the old file intact.
 */
using System.Text.Json;
using ClippingTool.Models;

namespace ClippingTool.Services;

/// <summary>
/// Settings in <c>$XDG_CONFIG_HOME/ClipFrog/settings.json</c>; recordings, encoded
/// clips and copied PNGs in <c>$XDG_DATA_HOME/ClipFrog/clips</c>.
/// </summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string ConfigDirectory => Path.Combine(XdgHome("XDG_CONFIG_HOME", ".config"), "ClipFrog");

    public static string DataDirectory => Path.Combine(XdgHome("XDG_DATA_HOME", Path.Combine(".local", "share")), "ClipFrog");

    public static string SettingsPath => Path.Combine(ConfigDirectory, "settings.json");

    public static string ClipsDirectory => Path.Combine(DataDirectory, "clips");

    /// <summary>The saved settings, brought into range; defaults when there are none or the file is damaged.</summary>
    public static AppSettings Load()
    {
        AppSettings settings;
        try
        {
            // A file holding only the JSON literal null deserializes to null and falls back to
            // defaults.
            settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), Json) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            settings = new AppSettings();
        }

        settings.Normalize();
        return settings;
    }

    public static void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Directory.CreateDirectory(ConfigDirectory);
        var temp = SettingsPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
        // The move is the only step that touches settings.json, replacing any existing file.
        File.Move(temp, SettingsPath, overwrite: true);
    }

    /// <summary>The XDG base folder <paramref name="variable"/> names, else <paramref name="fallbackUnderHome"/> under HOME.</summary>
    public static string XdgHome(string variable, string fallbackUnderHome)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        // A relative value is ignored as the XDG base directory rules require, e.g.
        // XDG_CONFIG_HOME=config falls back to ~/.config.
        if (!string.IsNullOrWhiteSpace(value) && Path.IsPathRooted(value))
        {
            return value;
        }

        var home = Environment.GetEnvironmentVariable("HOME");
        if (string.IsNullOrWhiteSpace(home))
        {
            home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        return Path.Combine(home, fallbackUnderHome);
    }
}

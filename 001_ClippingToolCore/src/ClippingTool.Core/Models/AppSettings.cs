/*
 * Holds the user's capture, hotkey, update and appearance options, serialized to JSON, with two
 * computed properties kept out of the JSON. Normalize rewrites hotkeys to canonical text through
 * HotkeySpec, clamps the numbers and canonicalises the output format and accent colour, so it
 * belongs after loading or editing and before use. ResolveSaveFolder maps an empty folder to
 * Downloads under HOME.
 */
using System.Text.Json.Serialization;
using ClippingTool.Services;

namespace ClippingTool.Models;

/// <summary>The user's settings, stored by <see cref="SettingsStore"/>.</summary>
public sealed class AppSettings
{
    public const string DefaultImageHotkey = "Ctrl+Shift+A";
    public const string DefaultMotionHotkey = "Ctrl+Shift+R";

    public string ImageHotkey { get; set; } = DefaultImageHotkey;
    public string MotionHotkey { get; set; } = DefaultMotionHotkey;

    /// <summary>"gif" or "mp4".</summary>
    public string MotionOutput { get; set; } = "gif";

    /// <summary>0 records until stopped.</summary>
    public int MaxDurationSeconds { get; set; } = 10;
    public int Fps { get; set; } = 15;
    public int ScaleWidth { get; set; } = 720;
    public bool CaptureCursor { get; set; } = true;
    public bool AutoDeleteTempFiles { get; set; } = true;
    public bool StartAtLogin { get; set; }
    public bool CheckForUpdatesOnStartup { get; set; } = true;
    public bool AutoInstallUpdates { get; set; }
    public bool ShowUpdatePopup { get; set; } = true;

    /// <summary>Save folder for Ctrl+S and Quick Save. Empty uses Downloads.</summary>
    public string SaveFolder { get; set; } = "";
    public string ChromeColor { get; set; } = ChromeAccent.Default;

    /// <summary>
    /// Anything other than "mp4", ignoring case, counts as GIF, including null or misspelt values.
    /// </summary>
    [JsonIgnore]
    public bool IsGifOutput => !string.Equals(MotionOutput, "mp4", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool RecordsUntilStopped => MaxDurationSeconds <= 0;

    /// <summary>Brings loaded or typed values into range.</summary>
    public void Normalize()
    {
        // Unparseable text falls back to the default, and a parsed chord is re-emitted in
        // canonical order, e.g. "shift+ctrl+a" becomes "Ctrl+Shift+A".
        ImageHotkey = HotkeySpec.TryParse(ImageHotkey, out var image) ? image.ToDisplay() : DefaultImageHotkey;
        MotionHotkey = HotkeySpec.TryParse(MotionHotkey, out var motion) ? motion.ToDisplay() : DefaultMotionHotkey;
        // Canonicalises the format, e.g. "MP4" becomes "mp4" and "webm" becomes "gif".
        MotionOutput = IsGifOutput ? "gif" : "mp4";
        // Zero stays zero (record until stopped), negatives become 0, and anything above 15
        // becomes 15.
        MaxDurationSeconds = Math.Clamp(MaxDurationSeconds, 0, 15);
        Fps = Math.Clamp(Fps, 1, 60);
        ScaleWidth = Math.Clamp(ScaleWidth, 64, 3840);
        // A JSON null becomes "", so ResolveSaveFolder uses Downloads.
        SaveFolder = SaveFolder?.Trim() ?? "";
        ChromeColor = ChromeAccent.Normalize(ChromeColor);
    }

    public string ResolveSaveFolder()
    {
        if (!string.IsNullOrWhiteSpace(SaveFolder))
        {
            return SaveFolder;
        }

        // HOME is preferred; the user profile folder is used only when HOME is unset or blank.
        var home = Environment.GetEnvironmentVariable("HOME");
        if (string.IsNullOrWhiteSpace(home))
        {
            home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        return Path.Combine(home, "Downloads");
    }
}

using ClippingTool.Geometry;

namespace ClippingTool.Services;

/// <summary>Name of the single-instance mutex.</summary>
public static class SingleInstanceName
{
    public static string MutexName(bool isWindows) =>
        isWindows ? @"Local\ClipFrog.SingleInstance" : "ClipFrog.SingleInstance";
}

/// <summary>Tray icon tooltip text.</summary>
public static class TrayTooltip
{
    public static string Build(string imageHotkey, string motionHotkey) =>
        $"ClipFrog\nImage: {Chord(imageHotkey)}\nMotion: {Chord(motionHotkey)}";

    public static string WithUpdateHint(string tip) => tip + "\nAn update is available (Check for updates…)";

    private static string Chord(string hotkey) => string.IsNullOrWhiteSpace(hotkey) ? "none" : hotkey;
}

/// <summary>The annotate / overlay chrome colour, stored as <c>#RRGGBB</c>.</summary>
public static class ChromeAccent
{
    public const string Default = "#8CD154";

    public static RgbColor Parse(string? text)
    {
        var hex = Normalize(text);
        return new RgbColor(
            Convert.ToByte(hex.Substring(1, 2), 16),
            Convert.ToByte(hex.Substring(3, 2), 16),
            Convert.ToByte(hex.Substring(5, 2), 16));
    }

    /// <summary><c>#RRGGBB</c> upper case; anything that is not six hex digits falls back to <see cref="Default"/>.</summary>
    public static string Normalize(string? text)
    {
        var hex = (text ?? "").Trim().TrimStart('#');
        return hex.Length == 6 && hex.All(char.IsAsciiHexDigit) ? "#" + hex.ToUpperInvariant() : Default;
    }
}

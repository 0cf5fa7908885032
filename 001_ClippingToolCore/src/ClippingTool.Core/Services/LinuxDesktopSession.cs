/*
 * Reads the four session variables once, when FromEnvironment is called, and derives from them
 * whether the session is Wayland, which desktop is running, and a label for messages.
 */
namespace ClippingTool.Services;

/// <summary>
/// The desktop session ClipFrog runs in, read from <c>DISPLAY</c>,
/// <c>WAYLAND_DISPLAY</c>, <c>XDG_SESSION_TYPE</c> and <c>XDG_CURRENT_DESKTOP</c>.
/// </summary>
public readonly record struct LinuxDesktopSession(
    string? X11Display,
    string? WaylandDisplay,
    string? SessionType,
    string? CurrentDesktop)
{
    public static LinuxDesktopSession FromEnvironment() => new(
        Environment.GetEnvironmentVariable("DISPLAY"),
        Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"),
        Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"),
        Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"));

    /// <summary>
    /// An explicit session type wins: "wayland" gives true and "x11" gives false even with
    /// WAYLAND_DISPLAY set; otherwise a non-blank WAYLAND_DISPLAY decides.
    /// </summary>
    public bool IsWayland =>
        string.Equals(SessionType, "wayland", StringComparison.OrdinalIgnoreCase)
        || (!string.IsNullOrWhiteSpace(WaylandDisplay)
            && !string.Equals(SessionType, "x11", StringComparison.OrdinalIgnoreCase));

    public bool IsKde => DesktopHas("KDE");

    public bool IsGnome => DesktopHas("GNOME");

    public bool HasXDisplay => !string.IsNullOrWhiteSpace(X11Display);

    /// <summary>"KDE on Wayland", "GNOME on X11", ... for user-facing text.</summary>
    public string CompositorLabel =>
        (string.IsNullOrWhiteSpace(CurrentDesktop) ? "an unknown desktop" : CurrentDesktop.Replace(':', '/'))
        + (IsWayland ? " on Wayland" : " on X11");

    /// <summary>
    /// The desktop value may list several names separated by colons, each matched as a substring
    /// ignoring case, so "ubuntu:GNOME" counts as GNOME.
    /// </summary>
    private bool DesktopHas(string name) =>
        (CurrentDesktop ?? "").Split(':').Any(d => d.Contains(name, StringComparison.OrdinalIgnoreCase));
}

/*
 * Builds the user-facing messages for three failures: freezing the desktop for a still, starting a
 * motion recording, and registering a hotkey. Each method branches on the session's IsWayland
 * flag. X11 wording points to FFmpeg x11grab or to picking another chord, while Wayland wording
 * names portal and tool packages per desktop. Still and Motion insert the session's
 * CompositorLabel, and Motion also adds a line naming the tools flagged as absent.
 */
namespace ClippingTool.Services;

/// <summary>
/// User-facing copy when ClipFrog cannot capture the screen or register a hotkey. Keep
/// desktop-specific remediation here so the UI and tests share one wording.
/// </summary>
public static class CapturePermissionCopy
{
  public const string Title = "ClipFrog needs screen permission";

  public static string Still(LinuxDesktopSession session)
  {
    string compositor = session.CompositorLabel;
    // Any session that is not Wayland gets the FFmpeg x11grab advice, and only Wayland sessions
    // get the portal guidance below.
    if (!session.IsWayland)
    {
      return "ClipFrog could not freeze the desktop.\n\n"
        + $"This session looks like {compositor}. ClipFrog grabs X11 screens with FFmpeg x11grab.\n"
        + "Install FFmpeg (Arch / CachyOS: sudo pacman -S ffmpeg) or let ClipFrog download it, "
        + "then press the hotkey again.";
    }

    return "ClipFrog could not freeze the desktop.\n\n"
      + $"This session looks like {compositor}. Allow the screenshot request when your desktop asks, "
      + "then press the hotkey again.\n\n"
      + "KDE Plasma: install spectacle, or accept the xdg-desktop-portal screenshot prompt "
      + "(needs xdg-desktop-portal-kde).\n"
      + "GNOME: accept the portal prompt (xdg-desktop-portal-gnome).\n"
      + "Sway / Hyprland / other wlroots: install grim, or xdg-desktop-portal-wlr / -hyprland.\n"
      + "Arch / CachyOS: sudo pacman -S xdg-desktop-portal plus the portal for your desktop.";
  }

  public static string Motion(
    LinuxDesktopSession session,
    LinuxToolAvailability tools = default)
  {
    string compositor = session.CompositorLabel;
    if (!session.IsWayland)
    {
      return "ClipFrog could not start a motion recording.\n\n"
        + $"This session looks like {compositor}. X11 recording uses FFmpeg x11grab. "
        + "Install FFmpeg (Arch / CachyOS: sudo pacman -S ffmpeg) or let ClipFrog download it.";
    }

    // Each false flag in tools adds one phrase, in the order portal, GStreamer, FFmpeg; with
    // PortalBus true and the other two false this yields "Missing: GStreamer PipeWire support
    // (gst-launch-1.0 with pipewiresrc), FFmpeg." followed by a blank line.
    List<string> missing = [];
    if (!tools.PortalBus)
    {
      missing.Add("xdg-desktop-portal with a backend for your desktop");
    }

    if (!tools.GstPipeWire)
    {
      missing.Add("GStreamer PipeWire support (gst-launch-1.0 with pipewiresrc)");
    }

    if (!tools.Ffmpeg)
    {
      missing.Add("FFmpeg");
    }

    // When the list is empty, both the Missing line and its trailing blank line are left out, so
    // the package hints follow the intro directly.
    return "ClipFrog could not start a motion recording.\n\n"
      + $"This session looks like {compositor}. On Wayland ClipFrog records through the "
      + "xdg-desktop-portal screencast prompt and PipeWire, or wf-recorder on wlroots compositors.\n\n"
      + (missing.Count == 0
        ? ""
        : "Missing: " + string.Join(", ", missing) + ".\n\n")
      + "Arch / CachyOS: sudo pacman -S xdg-desktop-portal gstreamer gst-plugins-base "
      + "gst-plugins-good gst-plugin-pipewire ffmpeg\n"
      + "and xdg-desktop-portal-kde (Plasma), -gnome (GNOME), -wlr (Sway) or -hyprland (Hyprland).\n"
      + "Debian / Ubuntu: sudo apt install gstreamer1.0-pipewire gstreamer1.0-plugins-good "
      + "gstreamer1.0-tools ffmpeg";
  }

  public static string Hotkey(
    LinuxDesktopSession session,
    string launcher = "clipfrog")
  {
    if (!session.IsWayland)
    {
      return "ClipFrog could not register that hotkey on X11. Another app may already own it "
        + "(for example Print belongs to the desktop screenshot tool). Pick a different chord in Settings.";
    }

    // The launcher is inserted quoted into both command examples; the default gives "clipfrog
    // --capture-image" and "clipfrog --capture-motion".
    return "ClipFrog could not register a global shortcut on this Wayland session. "
      + "Use the tray menu (Capture image / Capture motion), or bind a shortcut in your desktop settings "
      + $"to the commands \"{launcher} --capture-image\" and \"{launcher} --capture-motion\".";
  }
}

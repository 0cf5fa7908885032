using ClippingTool.Models;

namespace ClipFrog.Desktop.Services;

/// <summary>
/// The image and motion chords as global shortcuts: X11 grabs through
/// <see cref="LinuxHotkeyService"/>, the GlobalShortcuts portal on Wayland.
/// </summary>
public sealed class LinuxShortcutManager : IDisposable
{
    public event Action? ImagePressed;
    public event Action? MotionPressed;

    /// <summary>The command shown in the text that asks for desktop shortcuts.</summary>
    public string Launcher { get; set; } = "clipfrog";

    /// <summary>Shown under the hotkey boxes; null when both chords are registered.</summary>
    public string? Status { get; private set; }

    /// <returns>Null when both chords are registered, else the error text.</returns>
    public Task<string?> ApplyAsync(AppSettings settings) =>
        throw new NotImplementedException("Global hotkeys: the image and motion chords start captures from anywhere");

    public void Dispose()
    {
    }
}

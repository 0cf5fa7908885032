using Avalonia.Threading;
using ClippingTool.Models;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Services;

/// <summary>
/// The image and motion chords as global shortcuts: X11 grabs through
/// <see cref="LinuxHotkeyService"/>, the GlobalShortcuts portal on Wayland.
/// </summary>
public sealed class LinuxShortcutManager : IDisposable
{
    private const string PortalInterface = "org.freedesktop.portal.GlobalShortcuts";
    private const string ImageId = "capture-image";
    private const string MotionId = "capture-motion";

    private LinuxHotkeyService? _x11;
    private XdgPortal? _portal;
    private string? _session;
    private IDisposable? _watch;
    private (string Image, string Motion) _chords;
    private string? _outcome;

    /// <summary>Raised on the UI thread.</summary>
    public event Action? ImagePressed;
    public event Action? MotionPressed;

    /// <summary>The command shown in the text that asks for desktop shortcuts.</summary>
    public string Launcher { get; set; } = "clipfrog";

    /// <summary>Shown under the hotkey boxes; null when both chords are registered.</summary>
    public string? Status { get; private set; }

    /// <summary>Registers the settings' chords in place of the previous ones.</summary>
    /// <returns>Null when both chords are registered, else the error text.</returns>
    public async Task<string?> ApplyAsync(AppSettings settings)
    {
        var session = LinuxDesktopSession.FromEnvironment();
        string? error;
        try
        {
            error = session.IsWayland ? await ApplyPortalAsync(settings, session)
                : session.HasXDisplay ? ApplyX11(settings, session)
                : CapturePermissionCopy.Hotkey(session, Launcher);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        Status = error;
        TestHooks.Trace("hotkeys " + (error ?? "registered"));
        return error;
    }

    private string? ApplyX11(AppSettings settings, LinuxDesktopSession session)
    {
        if (_x11 == null)
        {
            // The service already raises its events on the UI thread.
            _x11 = new LinuxHotkeyService();
            _x11.ImagePressed += () => ImagePressed?.Invoke();
            _x11.MotionPressed += () => MotionPressed?.Invoke();
        }

        _x11.Apply(settings);
        return _x11.Taken.Count == 0
            ? null
            : $"Already taken: {string.Join(", ", _x11.Taken)}. " + CapturePermissionCopy.Hotkey(session, Launcher);
    }

    /// <summary>
    /// A portal session binds its shortcuts once: the chords already bound keep the live session and its outcome,
    /// other chords close it and bind on a new one.
    /// </summary>
    private async Task<string?> ApplyPortalAsync(AppSettings settings, LinuxDesktopSession session)
    {
        HotkeySpec.TryParse(settings.ImageHotkey, out var image);
        HotkeySpec.TryParse(settings.MotionHotkey, out var motion);
        var chords = (Image: image.ToPortalTrigger(), Motion: motion.ToPortalTrigger());
        if (_session != null && _chords == chords)
        {
            return _outcome;
        }

        _outcome = CapturePermissionCopy.Hotkey(session, Launcher);
        try
        {
            _portal ??= await XdgPortal.ConnectAsync();
            _watch?.Dispose();
            if (_session is { } old)
            {
                _session = null;
                await _portal.CloseSessionAsync(old);
            }

            var created = await _portal.CreateSessionAsync(PortalInterface, CancellationToken.None);
            _watch = await _portal.WatchShortcutsAsync(created, OnActivated);
            _session = created;
            _chords = chords;
            var bound = await _portal.BindShortcutsAsync(
                _session,
                [(ImageId, "Capture image", chords.Image), (MotionId, "Capture motion", chords.Motion)],
                CancellationToken.None);
            if (bound.ContainsKey(ImageId) && bound.ContainsKey(MotionId))
            {
                _outcome = null;
            }
        }
        catch (Exception)
        {
            // No portal, or it refused: the copy says what still works.
        }

        return _outcome;
    }

    /// <summary>Runs on the bus connection's thread.</summary>
    private void OnActivated(string id) => Dispatcher.UIThread.Post(() =>
        (id == ImageId ? ImagePressed : id == MotionId ? MotionPressed : null)?.Invoke());

    public void Dispose()
    {
        _x11?.Dispose();
        _x11 = null;
        _watch?.Dispose();
        _watch = null;
        if (_portal is { } portal)
        {
            if (_session is { } session)
            {
                Task.Run(() => portal.CloseSessionAsync(session)).Wait(1000);
            }

            portal.Dispose();
        }

        _portal = null;
        _session = null;
    }
}

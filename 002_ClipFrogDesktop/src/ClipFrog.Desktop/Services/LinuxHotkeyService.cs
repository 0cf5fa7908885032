using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Threading;
using ClippingTool.Models;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Services;

/// <summary>
/// Global shortcuts on Linux. Avalonia exposes no cross-platform global
/// hotkey API, so the keys are grabbed on the X11 root window and watched
/// from a worker thread.
///
/// Grabs only exist on X11; a session without an X display has no global
/// API at all and the caller is told plainly instead of being handed a
/// shortcut that silently never fires.
/// </summary>
public sealed class LinuxHotkeyService : IDisposable
{
    private const int ImageHotkeyId = 1;
    private const int MotionHotkeyId = 2;

    private nint _display;
    private Thread? _loop;
    private volatile bool _running;
    private HotkeySpec _image;
    private HotkeySpec _motion;
    private int _imageCode, _motionCode;
    private uint _imageMods, _motionMods;
    private readonly KeyRepeatFilter _repeats = new();

    /// <summary>
    /// The grab-error trap is process-wide: XSetErrorHandler is global in
    /// libX11, so grabs are serialized and errors from any other display
    /// pass through to whatever handler was installed before.
    /// </summary>
    private static nint s_trapDisplay;
    private static nint s_previousHandler;
    private static volatile bool s_trappedBadAccess;

    private const uint KeyPressMask = 1;
    private const uint ShiftMask = 1;
    private const uint LockMask = 2;
    private const uint ControlMask = 4;
    private const uint Mod1Mask = 8;
    private const uint Mod2Mask = 16;
    private const uint Mod4Mask = 64;
    private const int GrabModeAsync = 1;
    private const byte BadAccess = 10;
    private const int KeyPress = 2;
    private const int KeyRelease = 3;

    [DllImport("libX11.so.6")]
    private static extern nint XOpenDisplay(string display);
    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(nint display);
    [DllImport("libX11.so.6")]
    private static extern nint XDefaultRootWindow(nint display);
    [DllImport("libX11.so.6")]
    private static extern int XKeysymToKeycode(nint display, nint keysym);
    [DllImport("libX11.so.6")]
    private static extern int XGrabKey(nint display, int keycode, uint modifiers, nint grabWindow,
        int ownerEvents, int pointerMode, int keyboardMode);
    [DllImport("libX11.so.6")]
    private static extern int XUngrabKey(nint display, int keycode, uint modifiers, nint grabWindow);
    [DllImport("libX11.so.6")]
    private static extern int XSelectInput(nint display, nint window, nint mask);
    [DllImport("libX11.so.6")]
    private static extern int XPending(nint display);
    [DllImport("libX11.so.6")]
    private static extern int XNextEvent(nint display, out XEvent eventReturn);
    [DllImport("libX11.so.6")]
    private static extern int XSync(nint display, int discard);
    [DllImport("libX11.so.6")]
    private static extern nint XSetErrorHandler(nint handler);
    [DllImport("libX11.so.6")]
    private static extern int XkbSetDetectableAutoRepeat(nint display, int detectable, out int supported);

    /// <summary>Shortcuts that another client already owns; empty when
    /// both were grabbed.</summary>
    public IReadOnlyList<string> Taken { get; private set; } = Array.Empty<string>();

    /// <summary>Raised on the UI thread.</summary>
    public event Action? ImagePressed;
    public event Action? MotionPressed;

    public void Apply(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Parse before stopping: a value the caller bypassed validation
        // for must not unregister the working shortcuts.
        if (!HotkeySpec.TryParse(settings.ImageHotkey, out var image))
            throw new InvalidOperationException("The image hotkey is not valid.");
        if (!HotkeySpec.TryParse(settings.MotionHotkey, out var motion))
            throw new InvalidOperationException("The motion hotkey is not valid.");

        // Stop runs before the new specs are stored, so the old keycodes and masks are still set
        // when they are ungrabbed.
        Stop();
        _image = image;
        _motion = motion;

        var session = LinuxDesktopSession.FromEnvironment();
        if (!session.HasXDisplay)
            throw new InvalidOperationException(CapturePermissionCopy.Hotkey(session, "clipfrog"));

        _display = XOpenDisplay(session.X11Display!);
        if (_display == 0)
            throw new InvalidOperationException(
                "Could not open the X11 display for global hotkeys. "
                + CapturePermissionCopy.Hotkey(session, "clipfrog"));

        // Held keys then report real releases, which the repeat filter needs.
        XkbSetDetectableAutoRepeat(_display, 1, out _);
        var root = XDefaultRootWindow(_display);
        _imageMods = ToXModifiers(image.Modifiers);
        _motionMods = ToXModifiers(motion.Modifiers);
        _imageCode = XKeysymToKeycode(_display, ToKeysym(image.Key));
        _motionCode = XKeysymToKeycode(_display, ToKeysym(motion.Key));
        // 0 means the keysym has no key on this keyboard; ToKeysym also yields 0 for keys it does
        // not map.
        if (_imageCode == 0 || _motionCode == 0)
            throw new InvalidOperationException(
                "Could not map one of the hotkeys to an X11 key.");

        // A shortcut another application already owns is reported instead
        // of failing and costing the one that was free.
        var taken = new List<string>();
        if (!Grab(root, _imageCode, _imageMods))
            taken.Add(image.ToDisplay());
        // An identical combination is grabbed only once; the image branch below is tested first,
        // so for such a pair only ImagePressed fires.
        if (_imageCode != _motionCode || _imageMods != _motionMods)
        {
            if (!Grab(root, _motionCode, _motionMods))
                taken.Add(motion.ToDisplay());
        }
        XSelectInput(_display, root, (nint)KeyPressMask);
        XSync(_display, 0);

        _running = true;
        _loop = new Thread(Pump) { IsBackground = true, Name = "ClipFrog.X11Hotkeys" };
        _loop.Start();
        Taken = taken;
    }

    public void Dispose() => Stop();

    /// <remarks>
    /// The grabs are held by this service's own display connection, and
    /// X11 holds a client's grabs only for as long as its connection exists.
    /// </remarks>
    private void Stop()
    {
        _running = false;
        var loop = _loop;
        _loop = null;
        // A thread joining itself would wait forever; the join is also capped at 1000 ms.
        if (loop is { IsAlive: true } && loop != Thread.CurrentThread)
            loop.Join(1000);

        if (_display != 0)
        {
            try
            {
                var root = XDefaultRootWindow(_display);
                if (_imageCode != 0)
                    XUngrabKey(_display, _imageCode, _imageMods, root);
                if (_motionCode != 0)
                    XUngrabKey(_display, _motionCode, _motionMods, root);
                XSync(_display, 0);
                XCloseDisplay(_display);
            }
            catch (Exception)
            {
                // Best-effort teardown.
            }
            _display = 0;
        }
        // Zeroed so a later Stop or Dispose does not ungrab these keys a second time.
        _imageCode = 0;
        _motionCode = 0;
    }

    /// <summary>Runs on the worker thread and posts matching presses to the
    /// UI thread.</summary>
    private void Pump()
    {
        while (_running && _display != 0)
        {
            try
            {
                // Polls instead of blocking in XNextEvent, so the loop notices _running going
                // false within about 20 ms and Stop's join can finish.
                if (XPending(_display) <= 0)
                {
                    Thread.Sleep(20);
                    continue;
                }

                XNextEvent(_display, out var ev);
                if (ev.type == KeyRelease)
                {
                    // X server time is 32-bit milliseconds and wraps after 2^32 ms, about 49.7
                    // days.
                    _repeats.Release(ev.xkey.keycode, (uint)ev.xkey.time);
                    continue;
                }
                // Only presses the repeat filter accepts go on; releases are fed to it above so
                // that a held key fires once.
                if (ev.type != KeyPress || !_repeats.Press(ev.xkey.keycode, (uint)ev.xkey.time))
                    continue;

                if (ev.xkey.keycode == _imageCode && MaskMatches(ev.xkey.state, _imageMods))
                    Dispatcher.UIThread.Post(() => ImagePressed?.Invoke());
                else if (ev.xkey.keycode == _motionCode && MaskMatches(ev.xkey.state, _motionMods))
                    Dispatcher.UIThread.Post(() => MotionPressed?.Invoke());
            }
            catch (Exception)
            {
                // Any failure ends the loop; the keys stay grabbed but nothing fires until Apply
                // runs again.
                break;
            }
        }
    }

    private bool Grab(nint root, int keycode, uint modifiers) =>
        GrabWithLocks(_display, root, keycode, modifiers);

    /// <summary>
    /// Grabs one combination under every Caps Lock / Num Lock state, since
    /// X11 grabs match the modifier mask exactly. A BadAccess means another
    /// client owns the combination: the grabs made here are released again
    /// and false is returned.
    /// </summary>
    internal static bool GrabWithLocks(nint display, nint root, int keycode, uint modifiers)
    {
        uint[] lockCombinations = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
        // XSetErrorHandler replaces one process-wide handler, so two grabs running at once would
        // overwrite each other's trap and flag.
        lock (ErrorGate)
        {
            s_trapDisplay = display;
            s_trappedBadAccess = false;
            var previous = XSetErrorHandler(s_trapHandler);
            // Stored so TrapError can pass errors from other displays on to the handler that was
            // active before.
            s_previousHandler = previous;
            try
            {
                foreach (var locks in lockCombinations)
                    XGrabKey(display, keycode, modifiers | locks, root, 1, GrabModeAsync, GrabModeAsync);
                // XSync waits until the server has processed all four grabs, so any BadAccess
                // reaches the trap before the previous handler is restored below.
                XSync(display, 0);
            }
            finally
            {
                // Restored in finally so a throwing grab never leaves the trap installed after the
                // lock is released.
                XSetErrorHandler(previous);
                s_trapDisplay = 0;
            }

            if (s_trappedBadAccess)
            {
                // Some lock variants may already have been granted before the BadAccess, so all
                // four are released to leave nothing half-held.
                foreach (var locks in lockCombinations)
                    XUngrabKey(display, keycode, modifiers | locks, root);
                XSync(display, 0);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Records a BadAccess on the display being grabbed; errors from any
    /// other display go to the handler that was installed before.
    /// </summary>
    private static unsafe int TrapError(nint display, nint errorEvent)
    {
        if (display == s_trapDisplay && s_trapDisplay != 0)
        {
            // XErrorEvent.error_code
            if (Marshal.ReadByte(errorEvent, 32) == BadAccess)
                s_trappedBadAccess = true;
            return 0;
        }

        var previous = s_previousHandler;
        // Skips a handler that is this trap itself, which would otherwise call itself without end.
        if (previous != 0 && previous != s_trapHandler)
            return ((delegate* unmanaged[Cdecl]<nint, nint, int>)previous)(display, errorEvent);
        return 0;
    }

    /// <summary>Compares only Shift, Control, Alt and Super, so Caps Lock
    /// and Num Lock do not matter.</summary>
    private static bool MaskMatches(uint state, uint wanted) =>
        (state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)) == wanted;

    private static uint ToXModifiers(HotkeyModifiers modifiers)
    {
        uint result = 0;
        if (modifiers.HasFlag(HotkeyModifiers.Shift))
            result |= ShiftMask;
        if (modifiers.HasFlag(HotkeyModifiers.Control))
            result |= ControlMask;
        if (modifiers.HasFlag(HotkeyModifiers.Alt))
            result |= Mod1Mask;
        if (modifiers.HasFlag(HotkeyModifiers.Win))
            result |= Mod4Mask;
        return result;
    }

    /// <summary>Maps a key to its X11 keysym; 0 (NoSymbol) when it has none.</summary>
    private static nint ToKeysym(HotkeyKey key) => key switch
    {
        >= HotkeyKey.A and <= HotkeyKey.Z => 'a' + (key - HotkeyKey.A),
        >= HotkeyKey.D0 and <= HotkeyKey.D9 => '0' + (key - HotkeyKey.D0),
        >= HotkeyKey.F1 and <= HotkeyKey.F12 => 0xFFBE + (key - HotkeyKey.F1),
        HotkeyKey.PrintScreen => 0xFF61,
        HotkeyKey.Space => 0x20,
        HotkeyKey.Enter => 0xFF0D,
        HotkeyKey.NumpadEnter => 0xFF8D,
        HotkeyKey.Escape => 0xFF1B,
        HotkeyKey.Tab => 0xFF09,
        _ => 0,
    };

    private static readonly object ErrorGate = new();
    // Kept in a field so the delegate outlives every native call that holds it.
    private static readonly XErrorHandler s_trapHandlerDelegate = TrapError;
    /// <summary>
    /// Computed once, so the pointer installed and the one compared in TrapError are the same
    /// value.
    /// </summary>
    private static readonly nint s_trapHandler = Marshal.GetFunctionPointerForDelegate(s_trapHandlerDelegate);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int XErrorHandler(nint display, nint errorEvent);

    /// <summary>
    /// 192 bytes is Xlib's 24-long XEvent union on a 64-bit build; XNextEvent writes a full event,
    /// so the struct must be at least this large.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    private struct XEvent
    {
        [FieldOffset(0)] public int type;
        [FieldOffset(0)] public XKeyEvent xkey;
    }

    /// <summary>
    /// Sequential fields mirror Xlib's XKeyEvent; nint stands for each C long, Window or Time so
    /// the offsets match on 64-bit.
    /// </summary>
    private struct XKeyEvent
    {
        public int type;
        public nint serial;
        public int send_event;
        public nint display;
        public nint window;
        public nint root;
        public nint subwindow;
        public nint time;
        public int x;
        public int y;
        public int x_root;
        public int y_root;
        public uint state;
        public uint keycode;
        public int same_screen;
    }
}

/*
 * Watches for a bare Escape press on the X11 root window and reports it to a callback on the UI
 * thread. Start creates an instance only when the session has an X display. A background thread
 * opens its own display connection, grabs the Escape keycode and polls for events until Dispose
 * clears the running flag. Events are read from raw XEvent bytes at fixed x64 offsets. Presses of
 * other keys, presses with a modifier held, and presses that KeyRepeatFilter rejects are dropped.
 * The connection, and with it the grab, is closed on the worker thread when the loop ends.
 */
using System.Runtime.InteropServices;
using Avalonia.Threading;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Services;

/// <summary>
/// A passive grab while a selection/host is active: plain Escape (no modifiers)
/// cancels. Escape combined with a modifier is ignored; the grab is released
/// on disposal.
/// </summary>
public sealed class LinuxCancelKeyGrab : IDisposable
{
    private const nint XK_Escape = 0xff1b;
    private const int KeyPress = 2;
    private const int KeyRelease = 3;
    // XKeyEvent on x64: type int [0..4), time [56..64), state uint [80..84), keycode uint [84..88).
    private const int TimeOffset = 56;
    private const int StateOffset = 80;
    private const int KeycodeOffset = 84;
    /// <summary>
    /// This covers bits 0, 2, 3 and 6 of the X event state. Caps Lock (bit 1) lies outside the
    /// mask, so an active Caps Lock does not stop a cancel.
    /// </summary>
    private const uint ChordMask =
        (1 << 0) | (1 << 2) | (1 << 3) | (1 << 6); // shift|ctrl|alt|super

    [DllImport("libX11.so.6", EntryPoint = "XOpenDisplay")]
    private static extern nint XOpenDisplay(string? display);

    [DllImport("libX11.so.6", EntryPoint = "XCloseDisplay")]
    private static extern int XCloseDisplay(nint display);

    [DllImport("libX11.so.6", EntryPoint = "XDefaultRootWindow")]
    private static extern nint XDefaultRootWindow(nint display);

    [DllImport("libX11.so.6", EntryPoint = "XKeysymToKeycode")]
    private static extern int XKeysymToKeycode(nint display, nint keysym);

    [DllImport("libX11.so.6", EntryPoint = "XPending")]
    private static extern int XPending(nint display);

    [DllImport("libX11.so.6", EntryPoint = "XNextEvent")]
    private static extern int XNextEvent(nint display, byte[] eventReturn);

    [DllImport("libX11.so.6", EntryPoint = "XkbSetDetectableAutoRepeat")]
    private static extern int XkbSetDetectableAutoRepeat(
        nint display, int detectable, out int supported);

    private readonly Action _onCancel;
    private readonly string? _displayName;
    private readonly Thread _thread;
    /// <summary>
    /// The worker loop reads this on every pass, and only Dispose clears it. It is volatile so the
    /// worker thread sees that change.
    /// </summary>
    private volatile bool _running = true;

    private LinuxCancelKeyGrab(string? displayName, Action onCancel)
    {
        _displayName = displayName;
        _onCancel = onCancel;
        _thread = new Thread(Run) { IsBackground = true, Name = "ClipFrog.CancelKey" };
        _thread.Start();
    }

    public static LinuxCancelKeyGrab? Start(LinuxDesktopSession session, Action onCancel)
    {
        ArgumentNullException.ThrowIfNull(onCancel);
        // Returns null when there is no X display, so callers must handle the case where no grab
        // exists.
        return session.HasXDisplay ? new LinuxCancelKeyGrab(session.X11Display, onCancel) : null;
    }

    public void Dispose()
    {
        _running = false;
        // Waits up to 500 ms for the loop, which checks the flag about every 10 ms while idle.
        // Joining from the worker thread itself would block forever, so that case is skipped.
        if (!ReferenceEquals(_thread, Thread.CurrentThread)) _thread.Join(500);
    }

    private void Run()
    {
        var display = XOpenDisplay(_displayName);
        if (display == 0) return;
        try
        {
            var root = XDefaultRootWindow(display);
            var keycode = XKeysymToKeycode(display, XK_Escape);
            // A zero keycode means Escape has no mapping. In either failure case the thread ends
            // and the finally block closes the display.
            if (keycode == 0 || !LinuxHotkeyService.GrabWithLocks(display, root, keycode, 0))
            {
                TestHooks.Trace("cancel-key grab unavailable");
                return;
            }

            // Detectable autorepeat: a held Escape yields repeated presses without releases.
            XkbSetDetectableAutoRepeat(display, 1, out _);
            TestHooks.Trace("cancel-key grabbed");

            var repeats = new KeyRepeatFilter();
            // 192 bytes is the size of the XEvent union on x64, so any event XNextEvent writes
            // fits.
            var evt = new byte[192]; // XEvent union; XKeyEvent is 96 bytes
            while (_running)
            {
                if (XPending(display) <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                XNextEvent(display, evt);
                var type = BitConverter.ToInt32(evt, 0);
                var key = BitConverter.ToUInt32(evt, KeycodeOffset);
                var time = BitConverter.ToUInt32(evt, TimeOffset);
                // Releases reset the repeat filter; repeated presses are filtered out below.
                if (type == KeyRelease)
                {
                    repeats.Release(key, time);
                    continue;
                }
                if (type != KeyPress || key != keycode) continue;
                var state = BitConverter.ToUInt32(evt, StateOffset);
                // With Ctrl held, bit 2 of the state is set, so the masked value is nonzero and
                // the press is ignored.
                if ((state & ChordMask) != 0) continue;
                if (!repeats.Press(key, time)) continue;
                TestHooks.Trace("cancel-key Escape");
                // Post queues the callback on the UI thread, so onCancel never runs on this worker
                // thread.
                Dispatcher.UIThread.Post(_onCancel);
            }
        }
        catch (Exception)
        {
            // Escape is a convenience; failing silently beats killing the mode.
        }
        finally
        {
            XCloseDisplay(display);
            TestHooks.Trace("cancel-key released");
        }
    }
}

/*
 * Measures the virtual screen from Avalonia's screen list and render scale, sizes windows over it,
 * and sets X11 properties and client messages on capture windows through libX11. Virtual feeds
 * VirtualSpace, CoverVirtualScreen and CoversVirtualScreen, each pairing its pixel rectangle with
 * ReadScale to convert to or from DIPs. Every X11 hint goes through WithX11, which opens a display
 * connection per call, runs the hint, flushes, then closes it, and does nothing without an X
 * display or an XID handle.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Services;

/// <summary>Screens, scale and X11 window hints for the capture windows.</summary>
public static class LinuxDisplay
{
    /// <summary>
    /// Predefined X atoms for the property types, so these two need no XInternAtom lookup.
    /// </summary>
    private const nint XA_ATOM = 4;
    private const nint XA_CARDINAL = 6;
    private const int ClientMessage = 33;
    /// <summary>
    /// SubstructureNotify (bit 19) and SubstructureRedirect (bit 20), the event mask under which
    /// the root window's manager receives client messages.
    /// </summary>
    private const nint SubstructureMask = (1 << 19) | (1 << 20);

    [DllImport("libX11.so.6")]
    private static extern nint XOpenDisplay(string? display);
    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(nint display);
    [DllImport("libX11.so.6")]
    private static extern nint XDefaultRootWindow(nint display);
    [DllImport("libX11.so.6")]
    private static extern nint XInternAtom(nint display, string name, int onlyIfExists);
    [DllImport("libX11.so.6")]
    private static extern int XChangeProperty(nint display, nint window, nint property, nint type, int format, int mode, nint[] data, int count);
    [DllImport("libX11.so.6")]
    private static extern int XSendEvent(nint display, nint window, int propagate, nint mask, nint[] xevent);
    [DllImport("libX11.so.6")]
    private static extern int XRaiseWindow(nint display, nint window);
    [DllImport("libX11.so.6")]
    private static extern int XFlush(nint display);

    /// <summary>The union of the screens in pixels.</summary>
    public static PixelRect Virtual(Window window)
    {
        var screens = window.Screens.All;
        // With no screens reported, the window's own client size is scaled to pixels, at least 1
        // each way: 800x600 DIPs at scale 1.5 give 1200x900.
        if (screens.Count == 0)
        {
            var scale = ReadScale(window);
            return new PixelRect(0, 0, Math.Max(1, (int)(window.ClientSize.Width * scale)), Math.Max(1, (int)(window.ClientSize.Height * scale)));
        }

        // Seeding with the first screen keeps the origin out of the union unless a screen touches
        // it: screens (0,0,1920,1080) and (1920,0,1280,1024) give (0,0,3200,1080).
        var union = screens[0].Bounds;
        foreach (var screen in screens)
        {
            union = union.Union(screen.Bounds);
        }

        return union;
    }

    public static DisplaySpace VirtualSpace(Window window)
    {
        var v = Virtual(window);
        return DisplaySpace.FromPhysical(v.X, v.Y, v.Width, v.Height, ReadScale(window));
    }

    public static double ReadScale(Window window) =>
        DisplaySpace.NormalizeScale(window.RenderScaling > 0 ? window.RenderScaling : window.Screens.Primary?.Scaling ?? 1);

    public static IReadOnlyList<(int X, int Y, int Width, int Height)> Monitors(Window window) =>
        window.Screens.All.Select(s => (s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height)).ToList();

    /// <summary>Places and sizes the window over the whole virtual screen.</summary>
    public static void CoverVirtualScreen(Window window)
    {
        var v = Virtual(window);
        var scale = ReadScale(window);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Position = new PixelPoint(v.X, v.Y);
        // Position is in pixels but Width and Height are in DIPs, so a 3200-pixel span at scale 2
        // becomes 1600.
        window.Width = v.Width / scale;
        window.Height = v.Height / scale;
    }

    public static bool CoversVirtualScreen(Window window)
    {
        var v = Virtual(window);
        var scale = ReadScale(window);
        // Two pixels of slack absorb rounding when DIP sizes are scaled back to pixels.
        return window.Position == v.TopLeft
            && Math.Abs(window.ClientSize.Width * scale - v.Width) <= 2
            && Math.Abs(window.ClientSize.Height * scale - v.Height) <= 2;
    }

    /// <summary>Gives the capture backdrop the window types of <see cref="CaptureWindowHints.WindowTypes"/>.</summary>
    public static void MarkCaptureSurface(Window window) => WithX11(window, (display, xid, session) =>
        SetAtoms(display, xid, "_NET_WM_WINDOW_TYPE", CaptureWindowHints.WindowTypes(session)));

    /// <summary>Runs the post-map <see cref="CaptureWindowHints.RaisePlan"/>: retype, keep above, activate.</summary>
    public static void RaiseCaptureSurface(Window window) => WithX11(window, (display, xid, session) =>
    {
        var plan = CaptureWindowHints.RaisePlan(session);
        SetAtoms(display, xid, "_NET_WM_WINDOW_TYPE", plan.RetypeTo);
        // Each step of the plan is optional; the retype always runs, though SetAtoms skips an
        // empty list.
        if (plan.ReassertAbove)
        {
            Send(display, xid, "_NET_WM_STATE",
                CaptureWindowHints.WmStateMessage(CaptureWindowHints.StateAdd, XInternAtom(display, CaptureWindowHints.StateAbove, 0)));
        }

        if (plan.Activate)
        {
            Send(display, xid, "_NET_ACTIVE_WINDOW", CaptureWindowHints.ActiveWindowMessage());
            XRaiseWindow(display, xid);
        }
    });

    /// <summary>Asks the compositor not to fade the frozen still out over the live desktop.</summary>
    public static void SkipCloseAnimation(Window window) => WithX11(window, (display, xid, _) =>
        XChangeProperty(display, xid, XInternAtom(display, "_KDE_NET_WM_SKIP_CLOSE_ANIMATION", 0), XA_CARDINAL, 32, 0, [1], 1));

    private static void WithX11(Window window, Action<nint, nint, LinuxDesktopSession> hint)
    {
        var session = LinuxDesktopSession.FromEnvironment();
        // Returns without a hint when the session has no X display or the platform handle is not
        // an XID.
        if (!session.HasXDisplay || window.TryGetPlatformHandle() is not { HandleDescriptor: "XID", Handle: var xid })
        {
            return;
        }

        var display = XOpenDisplay(session.X11Display);
        if (display == 0)
        {
            return;
        }

        try
        {
            hint(display, xid, session);
            // Pushes the queued requests out before the connection closes.
            XFlush(display);
        }
        finally
        {
            XCloseDisplay(display);
        }
    }

    private static void SetAtoms(nint display, nint xid, string property, IReadOnlyList<string> names)
    {
        // An empty list leaves the existing property untouched instead of clearing it.
        if (names.Count > 0)
        {
            var atoms = names.Select(name => XInternAtom(display, name, 0)).ToArray();
            // Format 32 with mode 0 replaces the whole property with these atoms.
            XChangeProperty(display, xid, XInternAtom(display, property, 0), XA_ATOM, 32, 0, atoms, atoms.Length);
        }
    }

    private static void Send(nint display, nint xid, string messageType, long[] data)
    {
        // XClientMessageEvent in a 24-long XEvent: type, serial, send_event, display, window, message_type, format, data.l[5].
        var xevent = new nint[24];
        xevent[0] = ClientMessage;
        xevent[4] = xid;
        xevent[5] = XInternAtom(display, messageType, 0);
        xevent[6] = 32;
        // Copies exactly five longs, so data must hold at least five entries or indexing throws.
        for (var i = 0; i < 5; i++)
        {
            xevent[7 + i] = (nint)data[i];
        }

        // Sent to the root window rather than the target so the window manager, listening under
        // the substructure masks, acts on the request.
        XSendEvent(display, XDefaultRootWindow(display), 0, SubstructureMask, xevent);
    }
}

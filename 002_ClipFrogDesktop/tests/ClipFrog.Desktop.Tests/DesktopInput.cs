using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ClipFrog.Desktop.Tests;

/// <summary>What a user does on the harness display: clicks, keys, window close, the tray menu.</summary>
public static partial class DesktopInput
{
    public static string Xdotool(DesktopHost host, params string[] args)
    {
        var process = DesktopHost.Spawn("xdotool", args, new Dictionary<string, string> { ["DISPLAY"] = host.Display });
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    /// <summary>The visible Settings window (titled "ClipFrog", at least its minimum width of 480), or null.</summary>
    public static string? FindSettings(DesktopHost host) =>
        Xdotool(host, "search", "--onlyvisible", "--name", "^ClipFrog$").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(window => Geometry(host, window)["WIDTH"] >= 480);

    public static Dictionary<string, int> Geometry(DesktopHost host, string window) =>
        Xdotool(host, "getwindowgeometry", "--shell", window).Split('\n')
            .Select(line => line.Split('=')).ToDictionary(kv => kv[0], kv => int.Parse(kv[1]));

    /// <summary>Scrolls Settings to its end and clicks at an offset from its left edge and bottom.</summary>
    public static void ClickSettings(DesktopHost host, (int FromLeft, int FromBottom) offset)
    {
        Thread.Sleep(1000);
        var window = FindSettings(host) ?? throw new InvalidOperationException("Settings is not shown.");
        var geometry = Geometry(host, window);
        var bottom = geometry["Y"] + geometry["HEIGHT"];
        Xdotool(host, "mousemove", (geometry["X"] + 260).ToString(), (bottom - 300).ToString(), "click", "--repeat", "20", "--delay", "20", "5");
        Thread.Sleep(300);
        Xdotool(host, "mousemove", (geometry["X"] + offset.FromLeft).ToString(), (bottom - offset.FromBottom).ToString(), "click", "1");
        Thread.Sleep(300);
    }

    /// <summary>Asks a window to close, as a window manager's close button does (WM_DELETE_WINDOW).</summary>
    public static void RequestClose(DesktopHost host, string window)
    {
        var display = XOpenDisplay(host.Display);
        try
        {
            var message = new XClientMessageEvent
            {
                type = 33, // ClientMessage
                window = nint.Parse(window),
                message_type = XInternAtom(display, "WM_PROTOCOLS", false),
                format = 32,
                data0 = XInternAtom(display, "WM_DELETE_WINDOW", false),
            };
            XSendEvent(display, message.window, false, 0, ref message);
            XFlush(display);
        }
        finally
        {
            XCloseDisplay(display);
        }
    }

    /// <summary>
    /// Interns the atoms a window manager would have interned on a real desktop: a
    /// toolkit that looks them up only-if-exists finds them, as it would there.
    /// </summary>
    public static void InternWindowManagerAtoms(DesktopHost host)
    {
        var display = XOpenDisplay(host.Display);
        foreach (var name in new[]
        {
            "WM_PROTOCOLS", "WM_DELETE_WINDOW", "WM_TAKE_FOCUS", "WM_STATE", "_NET_WM_PING", "_NET_WM_SYNC_REQUEST",
            "_NET_WM_SYNC_REQUEST_COUNTER", "_NET_WM_STATE", "_NET_WM_STATE_ABOVE", "_NET_WM_STATE_FULLSCREEN",
            "_NET_WM_STATE_HIDDEN", "_NET_WM_STATE_MAXIMIZED_HORZ", "_NET_WM_STATE_MAXIMIZED_VERT", "_NET_WM_STATE_SKIP_TASKBAR",
            "_NET_WM_WINDOW_TYPE", "_NET_WM_WINDOW_TYPE_NORMAL", "_NET_WM_WINDOW_TYPE_UTILITY", "_NET_WM_WINDOW_TYPE_DIALOG",
            "_NET_ACTIVE_WINDOW", "_NET_WM_NAME", "UTF8_STRING", "_NET_WM_ICON", "_NET_WM_PID", "_MOTIF_WM_HINTS",
            "_NET_FRAME_EXTENTS", "_NET_WORKAREA", "CLIPBOARD", "TARGETS",
        })
        {
            XInternAtom(display, name, false);
        }

        XCloseDisplay(display);
    }

    /// <summary>Clicks a tray menu entry through the tray host, as a panel does over com.canonical.dbusmenu.</summary>
    public static void ClickTrayMenu(DesktopHost host, string label)
    {
        var (item, menu) = TrayItem(host);
        var labels = Gdbus(host, "call", "--session", "--dest", item, "--object-path", menu, "--method", "com.canonical.dbusmenu.GetLayout", "--", "0", "-1", "['label']");
        var id = Regex.Match(labels, @"<\((\d+), \{'label': <'" + Regex.Escape(label) + "'>").Groups[1].Value;
        Assert.False(string.IsNullOrEmpty(id), "No tray menu entry " + label + " in " + labels);
        Gdbus(host, "call", "--session", "--dest", item, "--object-path", menu, "--method", "com.canonical.dbusmenu.Event", "--", id, "clicked", "<0>", "0");
    }

    /// <summary>Clicks the tray icon itself.</summary>
    public static void ClickTrayIcon(DesktopHost host) =>
        Gdbus(host, "call", "--session", "--dest", TrayItem(host).Item, "--object-path", "/StatusNotifierItem", "--method", "org.kde.StatusNotifierItem.Activate", "0", "0");

    /// <summary>The tray item's title, which carries the tooltip text.</summary>
    public static string TrayTitle(DesktopHost host) =>
        Gdbus(host, "call", "--session", "--dest", TrayItem(host).Item, "--object-path", "/StatusNotifierItem", "--method", "org.freedesktop.DBus.Properties.Get", "org.kde.StatusNotifierItem", "Title");

    /// <summary>Whether a tray item is registered with the tray host.</summary>
    public static bool HasTrayItem(DesktopHost host) =>
        Gdbus(host, "call", "--session", "--dest", "org.kde.StatusNotifierWatcher", "--object-path", "/StatusNotifierWatcher", "--method", "org.freedesktop.DBus.Properties.Get", "org.kde.StatusNotifierWatcher", "RegisteredStatusNotifierItems")
            .Contains("StatusNotifierItem-");

    private static (string Item, string Menu) TrayItem(DesktopHost host)
    {
        var items = Gdbus(host, "call", "--session", "--dest", "org.kde.StatusNotifierWatcher", "--object-path", "/StatusNotifierWatcher", "--method", "org.freedesktop.DBus.Properties.Get", "org.kde.StatusNotifierWatcher", "RegisteredStatusNotifierItems");
        var item = Regex.Matches(items, @"org\.kde\.StatusNotifierItem-[\d-]+").Last().Value;
        var menu = Regex.Match(Gdbus(host, "call", "--session", "--dest", item, "--object-path", "/StatusNotifierItem", "--method", "org.freedesktop.DBus.Properties.Get", "org.kde.StatusNotifierItem", "Menu"), @"/[\w/]+").Value;
        return (item, menu);
    }

    public static string Gdbus(DesktopHost host, params string[] args)
    {
        var process = DesktopHost.Spawn("gdbus", args, new Dictionary<string, string> { ["DBUS_SESSION_BUS_ADDRESS"] = host.BusAddress });
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XClientMessageEvent
    {
        public int type;
        public nint serial;
        public int send_event;
        public nint display;
        public nint window;
        public nint message_type;
        public int format;
        public nint data0;
        public nint data1;
        public nint data2;
        public nint data3;
        public nint data4;
    }

    [LibraryImport("libX11.so.6", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint XOpenDisplay(string name);

    [LibraryImport("libX11.so.6", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint XInternAtom(nint display, string name, [MarshalAs(UnmanagedType.Bool)] bool onlyIfExists);

    [DllImport("libX11.so.6")]
    private static extern int XSendEvent(nint display, nint window, bool propagate, nint mask, ref XClientMessageEvent message);

    [LibraryImport("libX11.so.6")]
    private static partial int XFlush(nint display);

    [LibraryImport("libX11.so.6")]
    private static partial int XCloseDisplay(nint display);
}

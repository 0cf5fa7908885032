/*
 * Plans Linux screen capture. From the session kind and tool-availability flags it builds ordered
 * lists of still and motion backends to try, and it matches a selected ScreenRegion to monitors
 * and to a recorded stream. CropWithin turns the region into fractions of one monitor, which
 * NormalizedCrop renders as an ffmpeg crop filter that fits frames of any pixel size. No state is
 * kept between calls.
 */
using ClippingTool.Models;
using System;
using System.Collections.Generic;

namespace ClippingTool.Services;

/// <summary>
/// Every flag defaults to false, and with all flags false both StillOrder and MotionOrder return an
/// empty list.
/// </summary>
public readonly record struct LinuxToolAvailability(
    bool Ffmpeg = false,
    bool Grim = false,
    bool Spectacle = false,
    bool GnomeScreenshot = false,
    bool WfRecorder = false,
    bool GstPipeWire = false,
    bool PortalBus = false);

public static class LinuxCapturePlan
{
    public static IReadOnlyList<LinuxStillBackend> StillOrder(LinuxDesktopSession session, LinuxToolAvailability tools)
    {
        var order = new List<LinuxStillBackend>();
        // Outside Wayland, gnome-screenshot is tried before the portal; on Wayland GNOME gets the
        // portal first.
        if (!session.IsWayland)
        {
            if (session.HasXDisplay && tools.Ffmpeg) order.Add(LinuxStillBackend.X11Grab);
            if (tools.GnomeScreenshot && session.IsGnome) order.Add(LinuxStillBackend.GnomeScreenshot);
            if (tools.PortalBus) order.Add(LinuxStillBackend.Portal);
            return order;
        }
        // On Wayland, KDE gets only Spectacle ahead of the portal, and Grim is offered only when
        // the session is neither KDE nor GNOME.
        if (session.IsKde)
        {
            if (tools.Spectacle) order.Add(LinuxStillBackend.Spectacle);
        }
        else if (!session.IsGnome && tools.Grim)
        {
            order.Add(LinuxStillBackend.Grim);
        }
        if (tools.PortalBus) order.Add(LinuxStillBackend.Portal);
        if (session.IsGnome && tools.GnomeScreenshot) order.Add(LinuxStillBackend.GnomeScreenshot);
        return order;
    }

    public static IReadOnlyList<LinuxMotionBackend> MotionOrder(LinuxDesktopSession session, LinuxToolAvailability tools)
    {
        var order = new List<LinuxMotionBackend>();
        // Outside Wayland only the X11 grab is offered, so a missing X display or missing ffmpeg
        // gives an empty list.
        if (!session.IsWayland)
        {
            if (session.HasXDisplay && tools.Ffmpeg) order.Add(LinuxMotionBackend.X11Grab);
            return order;
        }
        if (!session.IsKde && !session.IsGnome && tools.WfRecorder)
            order.Add(LinuxMotionBackend.WfRecorder);
        // The PortalBus, GstPipeWire and Ffmpeg flags must all be set; if any one is false, this
        // backend is dropped.
        if (tools.PortalBus && tools.GstPipeWire && tools.Ffmpeg)
            order.Add(LinuxMotionBackend.PortalPipeWire);
        return order;
    }

    public static NormalizedCrop CropWithin(ScreenRegion region, int monitorX, int monitorY, int monitorWidth, int monitorHeight)
    {
        if (monitorWidth < 1 || monitorHeight < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(monitorWidth), "The monitor size is invalid.");
        }
        // Edges are made monitor-relative and clamped into the monitor. For example, region (1950,
        // 100, 500x300) on a 1920x1080 monitor at (1920, 0) gives left 30 and right 530, so X =
        // 0.015625 and Width ≈ 0.260417.
        int left = Math.Clamp(region.PhysicalX - monitorX, 0, monitorWidth);
        int top = Math.Clamp(region.PhysicalY - monitorY, 0, monitorHeight);
        int right = Math.Clamp(region.PhysicalX + region.PhysicalWidth - monitorX, 0, monitorWidth);
        int bottom = Math.Clamp(region.PhysicalY + region.PhysicalHeight - monitorY, 0, monitorHeight);
        // Fewer than 2 pixels left in either direction after clamping, which includes a region
        // lying wholly off the monitor, is rejected.
        if (right - left < 2 || bottom - top < 2)
        {
            throw new ArgumentException("The selected region is outside the recorded monitor.", nameof(region));
        }
        return new NormalizedCrop(
            (double)left / monitorWidth,
            (double)top / monitorHeight,
            (double)(right - left) / monitorWidth,
            (double)(bottom - top) / monitorHeight);
    }

    /// <summary>
    /// Identifies the monitor a capture stream belongs to by comparing the
    /// stream's geometry, scaled to each monitor's width, with that monitor's
    /// geometry. Returns -1 when no monitor fits or when more than one does,
    /// rather than guessing.
    /// </summary>
    public static int MonitorForStream(
        IReadOnlyList<(int X, int Y, int Width, int Height)> monitors,
        int streamX, int streamY, int streamWidth, int streamHeight)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        if (streamWidth < 1 || streamHeight < 1) return -1;
        int match = -1;
        for (int i = 0; i < monitors.Count; i++)
        {
            var monitor = monitors[i];
            // Scaling by monitor width makes the widths agree by construction, so only height and
            // position are checked. For example, monitor (2560, 0, 2560x1440) and stream (1280, 0,
            // 1280x720) give factor 2 and tolerance 51.2, and the pair matches.
            double factor = (double)monitor.Width / streamWidth;
            double tolerance = Math.Max(8, monitor.Width * 0.02);
            if (Math.Abs(monitor.Height - streamHeight * factor) > tolerance) continue;
            if (Math.Abs(monitor.X - streamX * factor) > tolerance) continue;
            if (Math.Abs(monitor.Y - streamY * factor) > tolerance) continue;
            if (match >= 0) return -1;   // two monitors fit: a guess, not a fact
            match = i;
        }
        return match;
    }

    public static int MonitorFor(ScreenRegion region, IReadOnlyList<(int X, int Y, int Width, int Height)> monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        // The center uses integer halving, and bounds include the left and top edges but not the
        // right and bottom, so a center on a shared edge goes to the monitor that starts there.
        int centerX = region.PhysicalX + region.PhysicalWidth / 2;
        int centerY = region.PhysicalY + region.PhysicalHeight / 2;
        for (int i = 0; i < monitors.Count; i++)
        {
            var monitor = monitors[i];
            if (centerX >= monitor.X && centerX < monitor.X + monitor.Width
                && centerY >= monitor.Y && centerY < monitor.Y + monitor.Height)
            {
                return i;
            }
        }
        // If the center lies on no monitor, the largest overlap wins, and ties keep the earlier
        // index.
        int best = -1;
        long bestArea = 0;
        for (int i = 0; i < monitors.Count; i++)
        {
            var monitor = monitors[i];
            long left = Math.Max(region.PhysicalX, monitor.X);
            long top = Math.Max(region.PhysicalY, monitor.Y);
            long right = Math.Min(region.PhysicalX + region.PhysicalWidth, monitor.X + monitor.Width);
            long bottom = Math.Min(region.PhysicalY + region.PhysicalHeight, monitor.Y + monitor.Height);
            long width = right - left;
            long height = bottom - top;
            if (width > 0 && height > 0 && width * height > bestArea)
            {
                bestArea = width * height;
                best = i;
            }
        }
        // A region that overlaps no monitor falls back to index 0; only an empty list returns -1.
        if (best < 0 && monitors.Count > 0)
        {
            best = 0;
        }
        return best;
    }
}

public readonly record struct NormalizedCrop(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Width and height round down to even pixel counts, while offsets are only truncated. For
    /// example, Width 0.260417 on a 1920-pixel input gives 500.
    /// </summary>
    public string ToFfmpegFilter() =>
        $"crop=w=trunc(iw*{F(Width)}/2)*2:h=trunc(ih*{F(Height)}/2)*2:" +
        $"x=trunc(iw*{F(X)}):y=trunc(ih*{F(Y)})";

    /// <summary>
    /// Invariant culture keeps "." as the decimal point in any locale, with at most six decimals
    /// and trailing zeros dropped, so 0.5 becomes "0.5".
    /// </summary>
    internal static string F(double v) => v.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
}

public enum LinuxStillBackend
{
    X11Grab,
    Grim,
    Spectacle,
    GnomeScreenshot,
    Portal,
}

public enum LinuxMotionBackend
{
    X11Grab,
    WfRecorder,
    PortalPipeWire,
}

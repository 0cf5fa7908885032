using ClippingTool.Geometry;
using ClippingTool.Models;

namespace ClippingTool.Services;

/// <summary>What the capture overlay asks of the user, and when the screen is frozen.</summary>
public static class OverlaySelectPolicy
{
    public static string Hint(ToolCaptureMode mode, bool frozen) => mode switch
    {
        ToolCaptureMode.Motion => frozen
            ? "Drag the region to record on the frozen screen. Esc cancels."
            : "Drag the region to record. Esc cancels.",
        _ => frozen
            ? "Drag to frame a region of the frozen screen. Esc cancels."
            : "Drag to frame a region. Esc cancels.",
    };

    /// <summary>The overlay shows the screen only through the still (its canvas is opaque), so every mode freezes first.</summary>
    public static bool CaptureFreezeBeforeOverlay(ToolCaptureMode mode) => true;

    /// <summary>The overlay must be gone before recording, or it would be recorded.</summary>
    public static bool DismissOverlayBeforeRecording(ToolCaptureMode mode) => mode == ToolCaptureMode.Motion;
}

/// <summary>The overlay's selection rectangle and its 2-DIP edge bars.</summary>
public static class OverlaySelectionLayout
{
    public const double MinSelection = 8;
    public const double EdgeThickness = 2;

    public static DipRect Normalize(DipPoint start, DipPoint end) =>
        new(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));

    public static bool IsUsableSelection(DipRect rect) =>
        rect.Width >= MinSelection && rect.Height >= MinSelection;

    public static void EdgeRects(DipRect rect, out DipRect top, out DipRect right, out DipRect bottom, out DipRect left)
    {
        if (rect.IsEmpty)
        {
            top = right = bottom = left = DipRect.Empty;
            return;
        }

        var w = Math.Min(EdgeThickness, rect.Width);
        var h = Math.Min(EdgeThickness, rect.Height);
        top = new DipRect(rect.X, rect.Y, rect.Width, h);
        bottom = new DipRect(rect.X, rect.Bottom - h, rect.Width, h);
        left = new DipRect(rect.X, rect.Y, w, rect.Height);
        right = new DipRect(rect.Right - w, rect.Y, w, rect.Height);
    }
}

/// <summary>The undimmed hole over the frozen still.</summary>
public static class OverlayFreezeLayout
{
    /// <summary>The frame clipped to the host and snapped outward to device pixels; <see cref="DipRect.Empty"/> for no frame.</summary>
    public static DipRect DimmerHole(DipRect frame, double hostWidth, double hostHeight, double dpiScale)
    {
        if (frame.IsEmpty || !(hostWidth > 0) || !(hostHeight > 0))
        {
            return DipRect.Empty;
        }

        var scale = DisplaySpace.NormalizeScale(dpiScale);
        var left = Math.Floor(Math.Clamp(frame.Left, 0, hostWidth) * scale) / scale;
        var top = Math.Floor(Math.Clamp(frame.Top, 0, hostHeight) * scale) / scale;
        var right = Math.Min(hostWidth, Math.Ceiling(Math.Clamp(frame.Right, 0, hostWidth) * scale) / scale);
        var bottom = Math.Min(hostHeight, Math.Ceiling(Math.Clamp(frame.Bottom, 0, hostHeight) * scale) / scale);
        var hole = new DipRect(left, top, right - left, bottom - top);
        return hole.IsEmpty ? DipRect.Empty : hole;
    }
}

/// <summary>The frozen still lies at the host origin at host size.</summary>
public static class FreezeFrameViewport
{
    public static DipPoint StaticImageOrigin { get; } = new(0, 0);

    public static DipSize ImageSize(double dipWidth, double dipHeight) =>
        new(Math.Max(1, dipWidth), Math.Max(1, dipHeight));
}

/// <summary>Maps a selection on the frozen still to physical pixels.</summary>
public static class VirtualScreenGeometry
{
    /// <summary>
    /// The region <paramref name="dip"/> covers on a still of <paramref name="pixelWidth"/> x
    /// <paramref name="pixelHeight"/> pixels shown at <paramref name="dipWidth"/> x
    /// <paramref name="dipHeight"/> DIPs, on the virtual screen whose origin is
    /// (<paramref name="originX"/>, <paramref name="originY"/>).
    /// </summary>
    public static ScreenRegion FromFreezeDip(DipRect dip, int originX, int originY, int pixelWidth, int pixelHeight, double dipWidth, double dipHeight)
    {
        var sx = dipWidth > 0 && double.IsFinite(dipWidth) ? pixelWidth / dipWidth : 1;
        var sy = dipHeight > 0 && double.IsFinite(dipHeight) ? pixelHeight / dipHeight : 1;
        var left = Math.Clamp(Round(dip.Left * sx), 0, pixelWidth);
        var top = Math.Clamp(Round(dip.Top * sy), 0, pixelHeight);
        var right = Math.Clamp(Round(dip.Right * sx), left, pixelWidth);
        var bottom = Math.Clamp(Round(dip.Bottom * sy), top, pixelHeight);
        return new ScreenRegion(originX + left, originY + top, right - left, bottom - top, dip);
    }

    /// <summary>The region in the still's own pixels, clamped to it.</summary>
    public static PixelRect GetVirtualScreenCrop(ScreenRegion region, int originX, int originY, int pixelWidth, int pixelHeight)
    {
        var left = Math.Clamp(region.PhysicalX - originX, 0, pixelWidth);
        var top = Math.Clamp(region.PhysicalY - originY, 0, pixelHeight);
        var right = Math.Clamp(region.PhysicalX - originX + region.PhysicalWidth, left, pixelWidth);
        var bottom = Math.Clamp(region.PhysicalY - originY + region.PhysicalHeight, top, pixelHeight);
        return new PixelRect(left, top, right - left, bottom - top);
    }

    private static int Round(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);
}

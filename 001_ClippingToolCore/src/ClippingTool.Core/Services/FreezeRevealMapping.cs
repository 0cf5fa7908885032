/*
 * Maps between the host window's DIP size, the frozen still bitmap and physical screen pixels. The
 * size helpers give the still's DIP size and decide whether a stored size must be rewritten.
 * Magnification compares the painted size with the host size so that IsTrueScale can detect 1:1
 * display. RevealedBufferRect passes a hole rectangle through MapHoleToRegion into
 * VirtualScreenGeometry, then makes the result relative to the captured buffer.
 */
using System;
using ClippingTool.Geometry;
using ClippingTool.Models;

namespace ClippingTool.Services;

public static class FreezeRevealMapping
{
    public const double DefaultBitmapDpi = 96d;

    public static DipSize StillDipSize(double hostDipWidth, double hostDipHeight) =>
        FreezeFrameViewport.ImageSize(hostDipWidth, hostDipHeight);

    public static DipSize StillDipSize(DisplaySpace space) => space.DipSize;

    public static bool NeedsStillSizeWrite(double currentWidth, double currentHeight, DipSize stillSize, double tolerance = 0.5)
    {
        // A non-finite or non-positive current size always counts as needing a write, so an unset
        // NaN or zero width gets replaced.
        if (!double.IsFinite(currentWidth)
            || !double.IsFinite(currentHeight)
            || currentWidth <= 0d
            || currentHeight <= 0d)
        {
            return true;
        }
        return Math.Abs(currentWidth - stillSize.Width) > tolerance
            || Math.Abs(currentHeight - stillSize.Height) > tolerance;
    }

    public static DipSize NaturalBitmapDipSize(int pixelWidth, int pixelHeight, double dpiX = DefaultBitmapDpi, double dpiY = DefaultBitmapDpi)
    {
        // An invalid DPI falls back to 96, where pixels equal DIPs; for example, 1920 px at 144
        // DPI gives 1920*96/144 = 1280 DIP.
        double safeX = dpiX > 0d && double.IsFinite(dpiX) ? dpiX : DefaultBitmapDpi;
        double safeY = dpiY > 0d && double.IsFinite(dpiY) ? dpiY : DefaultBitmapDpi;
        return new DipSize(
            pixelWidth * DefaultBitmapDpi / safeX,
            pixelHeight * DefaultBitmapDpi / safeY);
    }

    public static DipSize Magnification(DipSize paintedDip, DipSize hostDip)
    {
        // A zero or non-finite host axis yields NaN, which IsTrueScale rejects.
        double sx = hostDip.Width > 0d && double.IsFinite(hostDip.Width) ? paintedDip.Width / hostDip.Width : double.NaN;
        double sy = hostDip.Height > 0d && double.IsFinite(hostDip.Height) ? paintedDip.Height / hostDip.Height : double.NaN;
        return new DipSize(sx, sy);
    }

    public static bool IsTrueScale(DipSize paintedDip, DipSize hostDip, double tolerance = 0.001)
    {
        DipSize magnification = Magnification(paintedDip, hostDip);
        return double.IsFinite(magnification.Width)
            && double.IsFinite(magnification.Height)
            && Math.Abs(magnification.Width - 1d) <= tolerance
            && Math.Abs(magnification.Height - 1d) <= tolerance;
    }

    public static PixelRect RevealedBufferRect(DipRect holeDip, DipSize paintedDip, int pixelWidth, int pixelHeight, int originX = 0, int originY = 0)
    {
        ScreenRegion region = MapHoleToRegion(holeDip, paintedDip, pixelWidth, pixelHeight, originX, originY);
        // Subtracting the origin converts virtual-screen coordinates to buffer coordinates; for
        // example, region X 2000 with originX 1920 gives buffer X 80.
        return new PixelRect(
            region.PhysicalX - originX,
            region.PhysicalY - originY,
            region.PhysicalWidth,
            region.PhysicalHeight);
    }

    public static ScreenRegion MapHoleToRegion(DipRect holeDip, DipSize paintedDip, int pixelWidth, int pixelHeight, int originX, int originY) =>
        VirtualScreenGeometry.FromFreezeDip(
            holeDip,
            originX,
            originY,
            pixelWidth,
            pixelHeight,
            paintedDip.Width,
            paintedDip.Height);
}

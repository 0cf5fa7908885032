using ClippingTool.Geometry;
using ClippingTool.Models;

namespace ClippingTool.Services;

public readonly record struct DisplaySpace(
    int PhysicalOriginX,
    int PhysicalOriginY,
    int PhysicalWidth,
    int PhysicalHeight,
    double DipScale
)
{
    public const double DefaultDpi = 96.0;

    /// <summary>
    /// The origin is not validated and may be negative when the virtual screen extends left of or
    /// above the primary monitor.
    /// </summary>
    public static DisplaySpace FromPhysical(int originX, int originY, int width, int height, double dipScale)
    {
        if (width < 1)
            throw new ArgumentOutOfRangeException(nameof(width), "The virtual screen width is invalid.");
        if (height < 1)
            throw new ArgumentOutOfRangeException(nameof(height), "The virtual screen height is invalid.");

        return new DisplaySpace(originX, originY, width, height, NormalizeScale(dipScale));
    }

    /// <summary>
    /// Normalised again because default(DisplaySpace) or a direct constructor call can carry a
    /// DipScale of 0 or NaN. In those cases the scale reads as 1.
    /// </summary>
    public double Scale => NormalizeScale(DipScale);

    public DipPoint DipOrigin => new(PhysicalOriginX / Scale, PhysicalOriginY / Scale);

    /// <summary>
    /// Clamped to at least 1 so later divisions and relative errors never see a zero extent.
    /// </summary>
    public DipSize DipSize => new(
        Math.Max(1, PhysicalWidth / Scale),
        Math.Max(1, PhysicalHeight / Scale));

    /// <summary>
    /// Uses the window layout DPI when present. At launch it is often 96
    /// while the monitor is 150%+, so an implausible low log-pixel value
    /// falls back to the window DPI instead of producing an exaggerated clip.
    /// </summary>
    public static double PreferDipScale(double windowDpi, double logPixels = DefaultDpi)
    {
        var windowScale = ScaleFromDpi(windowDpi);
        var logScale = ScaleFromDpi(logPixels);

        // A window DPI of 144 with logPixels of 96 gives scales 1.5 and 1.0, so 1.5 wins.
        if (windowScale > 1.01 && Math.Abs(logScale - 1.0) <= 0.01)
            return windowScale;

        if (IsPlausibleDpi(windowDpi))
            return windowScale;

        // Reached only when the window DPI is NaN, infinite or below 48.
        return logScale >= 0.5 ? logScale : 1.0;
    }

    public static double ScaleFromDpi(double dpi)
    {
        if (!IsPlausibleDpi(dpi))
            return 1.0;
        return dpi / DefaultDpi;
    }

    private static bool IsPlausibleDpi(double dpi) => double.IsFinite(dpi) && dpi >= 48.0;

    public static double NormalizeScale(double scale)
    {
        // The negated comparison also rejects NaN, since NaN > 0 is false.
        if (!(scale > 0.0) || !double.IsFinite(scale))
            return 1.0;
        return scale;
    }

    public static bool LooksLikePhysicalExtent(
        double candidate,
        int physicalExtent,
        double dipExtent,
        double scale)
    {
        if (!double.IsFinite(candidate) || candidate <= 1.0 || physicalExtent < 1)
            return false;

        // At a scale near 1 the physical and DIP extents coincide, so they cannot be told apart.
        if (NormalizeScale(scale) <= 1.01)
            return false;

        var distPhysical = Math.Abs(candidate - physicalExtent);
        var distDip = Math.Abs(candidate - dipExtent);
        var relPhysical = distPhysical / physicalExtent;
        var relDip = distDip / Math.Max(1.0, dipExtent);

        // At scale 1.5, physical 3840 and DIP 2560, a candidate of 3840 gives relPhysical 0 and
        // relDip 0.5, so it is true. A candidate of 2560 gives relPhysical 0.33, so it is false.
        return relPhysical <= 0.05 && relDip > 0.15;
    }

    // A window on a display at another scale can first report the physical
    // virtual-screen dimensions as its size, and a re-placement may still read
    // that pixel value. Normalise from the scale we have just computed for this
    // display; never read the window's own scaling during construction or
    // overlay re-entry.
    public double ResolveHostWidth(double actual, double configured)
        => ResolveHostExtent(actual, configured, PhysicalWidth, DipSize.Width);

    public double ResolveHostHeight(double actual, double configured)
        => ResolveHostExtent(actual, configured, PhysicalHeight, DipSize.Height);

    public DipSize ResolveHostDip(
        double actualWidth,
        double actualHeight,
        double configuredWidth,
        double configuredHeight)
        => new(
            ResolveHostWidth(actualWidth, configuredWidth),
            ResolveHostHeight(actualHeight, configuredHeight));

    /// <summary>
    /// Rounds away from zero. With origin -1920 and scale 1.5, an overlay X of 100.5 gives 150.75,
    /// which rounds to 151, so the result is -1769.
    /// </summary>
    public PixelPoint ToPhysical(DipPoint overlay)
        => new(PhysicalOriginX + Round(overlay.X * Scale), PhysicalOriginY + Round(overlay.Y * Scale));

    public DipPoint ToOverlay(int physicalX, int physicalY)
        => new((physicalX - PhysicalOriginX) / Scale, (physicalY - PhysicalOriginY) / Scale);

    public DipPoint ToOverlay(PixelPoint physical) => ToOverlay(physical.X, physical.Y);

    public DipPoint ScreenDipToOverlay(DipPoint screenDip)
        => new(screenDip.X - DipOrigin.X, screenDip.Y - DipOrigin.Y);

    public DipPoint OverlayToScreenDip(DipPoint overlay)
        => new(overlay.X + DipOrigin.X, overlay.Y + DipOrigin.Y);

    /// <summary>
    /// Coordinates relative to the virtual-screen origin, indexing into a captured frame buffer
    /// rather than the desktop.
    /// </summary>
    public PixelRect ToBuffer(DipRect overlayDip)
    {
        var region = ToRegion(overlayDip);
        return new PixelRect(
            region.PhysicalX - PhysicalOriginX,
            region.PhysicalY - PhysicalOriginY,
            region.PhysicalWidth,
            region.PhysicalHeight);
    }

    public ScreenRegion ToRegion(DipRect overlayDip)
        => ToRegion(overlayDip, PhysicalWidth, PhysicalHeight);

    /// <summary>
    /// Non-positive pixel sizes fall back to this space's physical extent.
    /// </summary>
    public ScreenRegion ToRegion(DipRect overlayDip, int pixelWidth, int pixelHeight)
        => VirtualScreenGeometry.FromFreezeDip(
            overlayDip,
            PhysicalOriginX,
            PhysicalOriginY,
            pixelWidth > 0 ? pixelWidth : PhysicalWidth,
            pixelHeight > 0 ? pixelHeight : PhysicalHeight,
            DipSize.Width,
            DipSize.Height);

    /// <summary>
    /// Mixed-DPI Windows systems can expose GetSystemMetrics as if the process
    /// were DPI-unaware even when GetMonitorInfo reports the logical work area.
    /// The two interpretations differ by the monitor scale; the union width
    /// decides which interpretation is clearly closer.
    /// </summary>
    public static bool BoundsLookLogical(int unionWidth, int unionHeight, DisplaySpace space)
    {
        if (space.Scale <= 1.01)
            return false;

        var relWidth = RelativeError(unionWidth, space.DipSize.Width);
        var physWidth = RelativeError(unionWidth, space.PhysicalWidth);
        // The 0.05 margin requires the DIP reading to be clearly closer. With scale 1.5, a union
        // width of 2560 against DIP 2560 and physical 3840 gives errors of 0 and 0.33.
        return relWidth + 0.05 < physWidth;
    }

    /// <summary>
    /// <paramref name="boundsAreLogical"/> is true when the bounds came from
    /// GetMonitorInfo (DPI-aware DIP rect) rather than GetSystemMetrics
    /// (which, for a DPI-unaware process, reports physical pixels).
    /// </summary>
    public DipRect MonitorToOverlay(int boundsX, int boundsY, int boundsWidth, int boundsHeight, bool boundsAreLogical)
    {
        if (boundsAreLogical)
        {
            // Same scale domain as the virtual screen: overlay DIP == screen DIP.
            return new DipRect(
                boundsX - DipOrigin.X,
                boundsY - DipOrigin.Y,
                boundsWidth,
                boundsHeight);
        }

        // Physical SM_* metrics: convert through the known virtual screen scale.
        return new DipRect(
            (boundsX - PhysicalOriginX) / Scale,
            (boundsY - PhysicalOriginY) / Scale,
            boundsWidth / Scale,
            boundsHeight / Scale);
    }

    /// <summary>
    /// Order matters. A physical-looking actual value is replaced before it could be accepted as a
    /// plain size, and configured is consulted only when actual is unusable.
    /// </summary>
    private double ResolveHostExtent(double actual, double configured, int physical, double dip)
    {
        if (LooksLikePhysicalExtent(actual, physical, dip, Scale))
            return dip;
        if (actual > 1.0 && double.IsFinite(actual))
            return actual;
        if (LooksLikePhysicalExtent(configured, physical, dip, Scale))
            return dip;
        if (configured > 1.0 && double.IsFinite(configured))
            return configured;
        return Math.Max(1.0, dip);
    }

    private static int Round(double value)
        => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    private static double RelativeError(double actual, double expected)
        => Math.Abs(actual - expected) / Math.Max(1.0, Math.Abs(expected));
}

namespace ClippingTool.Services;

/// <summary>
/// Resolves the image-pixel per on-screen DIP factor for a frozen still, so the
/// selection rectangle stays aligned with the still.
/// </summary>
public static class FreezeScale
{
    /// <summary>
    /// Still image pixels per host DIP. When a still bitmap exists, uses that
    /// ratio. Otherwise the caller's fallback, or 1 when the fallback is not a
    /// positive finite number.
    /// </summary>
    public static double PixelsPerDip(int stillPixelWidth, int stillPixelHeight, double hostDipWidth, double hostDipHeight, double fallback)
    {
        // Requiring at least 1 DIP per host axis keeps a tiny or zero host from producing a huge
        // or infinite ratio.
        if (stillPixelWidth > 0 && stillPixelHeight > 0
            && double.IsFinite(hostDipWidth) && double.IsFinite(hostDipHeight)
            && hostDipWidth >= 1d && hostDipHeight >= 1d)
        {
            // Average both axes: they agree when the still matches the host;
            // when mildly off (driver rounding), the average lands both edges
            // together.
            double pxPerDipX = stillPixelWidth / hostDipWidth;
            double pxPerDipY = stillPixelHeight / hostDipHeight;
            // E.g. a 2560×1440 still on a 1280×720 host gives 2.0.
            return (pxPerDipX + pxPerDipY) / 2d;
        }

        // NaN, infinite, zero or negative fallbacks all become 1.
        if (fallback <= 0d || !double.IsFinite(fallback))
            return 1d;
        return fallback;
    }
}

using ClippingTool.Geometry;

namespace ClippingTool.Services;

/// <summary>
/// Contract for overlaying annotations on the frozen still using app DIP coordinates.
/// New marks live in the freeze frame's own DIP space; the hollow stroke host owns frame placement.
/// </summary>
public static class AnnotationDrawSpace
{
    public const bool PersistDrawingsOnFrameChange = true;
    public const bool ClearsDrawingsWhenPhysicalRegionChanges = false;
    public static DipPoint LayerOrigin { get; } = FreezeFrameViewport.StaticImageOrigin;

    /// <summary>Local-space size of the ink layer.</summary>
    public static DipSize LayerSize(double virtualDipWidth, double virtualDipHeight) =>
        FreezeFrameViewport.ImageSize(virtualDipWidth, virtualDipHeight);

    /// <summary>
    /// Negative width or height floors to 0; the position is never changed.
    /// </summary>
    public static DipRect FrameClip(DipRect frameDip) =>
        new(frameDip.X, frameDip.Y, System.Math.Max(0, frameDip.Width), System.Math.Max(0, frameDip.Height));

    public static DipRect ExportViewbox(DipRect frameDip)
    {
        var clip = FrameClip(frameDip);
        // Raised to at least 1×1 so a zero-size frame still gives a non-zero viewbox.
        return new DipRect(clip.X, clip.Y, System.Math.Max(1, clip.Width), System.Math.Max(1, clip.Height));
    }

    /// <summary>
    /// Inverse of ToFrameLocal, so ToFrameLocal(f, ToStill(f, p)) returns p.
    /// </summary>
    public static DipPoint ToStill(DipRect frameDip, DipPoint frameLocal) =>
        new(frameLocal.X + frameDip.X, frameLocal.Y + frameDip.Y);

    public static DipPoint ToFrameLocal(DipRect frameDip, DipPoint stillDip) =>
        new(stillDip.X - frameDip.X, stillDip.Y - frameDip.Y);

    /// <summary>How much to shift annotation-local vertices when the frame moves between two rects.</summary>
    public static DipVector FrameLocalShift(DipRect previous, DipRect next) =>
        new(previous.X - next.X, previous.Y - next.Y);

    public static bool SameRect(DipRect left, DipRect right, double tolerance = 0.01) =>
        System.Math.Abs(left.X - right.X) <= tolerance &&
        System.Math.Abs(left.Y - right.Y) <= tolerance &&
        System.Math.Abs(left.Width - right.Width) <= tolerance &&
        System.Math.Abs(left.Height - right.Height) <= tolerance;

    /// <summary>
    /// Tolerance 0: any change at all, or either rect being empty, triggers placement.
    /// </summary>
    public static bool ShouldPlaceRect(DipRect current, DipRect next) =>
        current.IsEmpty || next.IsEmpty || !SameRect(current, next, tolerance: 0);
}

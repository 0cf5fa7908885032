using ClippingTool.Geometry;

namespace ClippingTool.Services;

/// <summary>
/// Move/resize gesture contract: fixed dim backdrop, variable bright freeze viewport,
/// ink tracks the freeze only, chrome tracks the dashed frame. The broad dim shade stays at a
/// stable full-surface paint size so gesture repair never exposes a second static/live dim seam;
/// the bright host reveals only the requested hole. During an active move/resize gesture, chrome,
/// handles, ticks, drawing canvases, and bright frame content move by transform only (no VisualTree
/// mutation).
/// </summary>
public static class AnnotationFrameGesture
{
    /// <summary>No desktop/window capture while the frame moves; gesture uses the frozen bitmap.</summary>
    public const bool RecapturesScreenDuringGesture = false;

    /// <summary>For bright-frame reveal: update the dashed rect first; dim paint keeps a stable size.</summary>
    public const bool UpdatesDimmerHoleDuringGesture = false;
    public const bool UsesStaticFullShade = true;
    public const bool RevealsBrightFreezeWithClipHost = true;

    /// <summary>Base freeze RenderTransform must not apply frame translation during gesture.</summary>
    public const bool MovesBaseFreezeDuringGesture = false;

    /// <summary>Annotation canvases stay shared across frame moves; do not remap drawings on frame paint.</summary>
    public const bool RemapsDrawingsDuringGesture = false;

    /// <summary>Chrome stays at Grid (0,0) size; transform is the only frame-follow mechanism.</summary>
    public const bool LaysOutHitChromeDuringGesture = false;

    /// <summary>Move applies full pointer delta to the origin without changing the frame size.</summary>
    public const bool MoveIsTranslateOnly = true;

    /// <summary>Resize pointer capture stays on whichever visible surface received PointerPressed.</summary>
    public const bool ResizeCaptureStaysOnVisibleTarget = true;

    /// <summary>Resize uses the full pointer delta, including while crossing borders.</summary>
    public const bool ResizeAppliesFullPointerDelta = true;

    /// <summary>Resize follows normalized left/right or top/bottom edges.</summary>
    public const bool ResizeFlipsAcrossOppositeEdge = true;

    /// <summary>Translate the clip host by frame origin (+X,+Y).</summary>
    public static DipPoint HostTranslate(DipRect frame)
    {
        // HostTranslate and ContentTranslate always cancel, so the still stays fixed under the
        // moving hole. Example: frame at (120,80) gives host +120,+80 and content −120,−80. An
        // empty frame gives zero for both.
        return frame.IsEmpty ? new DipPoint(0, 0) : new DipPoint(frame.X, frame.Y);
    }

    /// <summary>Translate the copied freeze inside the clip host by (-X,-Y) so content stays aligned.</summary>
    public static DipPoint ContentTranslate(DipRect frame)
    {
        return frame.IsEmpty ? new DipPoint(0, 0) : new DipPoint(-frame.X, -frame.Y);
    }

    public static DipSize HoleSize(DipRect frame)
    {
        if (frame.IsEmpty)
        {
            // An empty frame gives a 1×1 hole and each side floors at 1, so the hole size never
            // reaches zero.
            return new DipSize(1, 1);
        }

        return new DipSize(System.Math.Max(1, frame.Width), System.Math.Max(1, frame.Height));
    }

    public static DipRect LocalHoleClip(DipRect hole)
    {
        var size = HoleSize(hole);
        return new DipRect(0, 0, size.Width, size.Height);
    }

    public static bool NeedsHoleSizeWrite(double currentWidth, double currentHeight, DipRect hole, double tolerance = 0.5)
    {
        // A non-finite or non-positive current size always forces a write. Otherwise the write is
        // skipped when it is within tolerance of HoleSize.
        if (!double.IsFinite(currentWidth) || !double.IsFinite(currentHeight) || currentWidth <= 0 || currentHeight <= 0)
        {
            return true;
        }

        return !HoleSizeEquals(new DipSize(currentWidth, currentHeight), hole, tolerance);
    }

    public static bool HoleInteriorIsClear(DipSize revealHostSize, DipRect hole, bool revealHostAboveShade)
    {
        // Clear only when the reveal host sits above the shade, the hole is non-empty, and the
        // host size matches the hole within 0.5.
        if (!revealHostAboveShade || hole.IsEmpty)
        {
            return false;
        }

        if (!double.IsFinite(revealHostSize.Width) || !double.IsFinite(revealHostSize.Height) ||
            revealHostSize.Width <= 0 || revealHostSize.Height <= 0)
        {
            return false;
        }

        return HoleSizeEquals(revealHostSize, hole);
    }

    public static DipRect SnappedHole(DipRect frame, double hostWidth, double hostHeight, double dpiScale = 1)
    {
        var snapped = OverlayFreezeLayout.DimmerHole(frame, hostWidth, hostHeight, dpiScale);
        if (!snapped.IsEmpty)
        {
            // When DimmerHole yields an empty rect, falls back to the unsnapped frame origin with
            // the 1-DIP-floored size.
            return snapped;
        }

        var size = HoleSize(frame);
        return new DipRect(frame.X, frame.Y, size.Width, size.Height);
    }

    public static bool HoleSizeEquals(DipSize current, DipRect frame, double tolerance = 0.5)
    {
        var expected = HoleSize(frame);
        return System.Math.Abs(current.Width - expected.Width) <= tolerance &&
               System.Math.Abs(current.Height - expected.Height) <= tolerance;
    }

    /// <summary>True when the frame changed only by translation (same width/height).</summary>
    public static bool IsTranslateOnly(DipRect previous, DipRect next, double tolerance = 0.01)
    {
        // Position is ignored. An empty rect on either side is never translate-only.
        return !previous.IsEmpty && !next.IsEmpty &&
               System.Math.Abs(previous.Width - next.Width) <= tolerance &&
               System.Math.Abs(previous.Height - next.Height) <= tolerance;
    }
}

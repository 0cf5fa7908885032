using ClippingTool.Geometry;

namespace ClippingTool.Models;

/// <summary>
/// A selected region in physical pixels on the virtual screen, with the overlay
/// DIP rectangle it was made from.
/// </summary>
public readonly record struct ScreenRegion(
    int PhysicalX,
    int PhysicalY,
    int PhysicalWidth,
    int PhysicalHeight,
    DipRect OverlayDip)
{
    /// <summary>Width rounded down to even: x264 needs even sizes.</summary>
    public int EvenWidth => PhysicalWidth & ~1;

    /// <summary>Height rounded down to even.</summary>
    public int EvenHeight => PhysicalHeight & ~1;

    public bool IsValid => PhysicalWidth > 0 && PhysicalHeight > 0;
}

/// <summary>What a capture produces.</summary>
public enum ToolCaptureMode
{
    Image,
    Motion,
    Rectangle,
}

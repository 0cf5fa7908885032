using ClippingTool.Geometry;
using ClippingTool.Services;

namespace ClippingTool.Core.Tests;

public sealed class CaptureGeometryTests
{
    [Fact]
    public void SelectionMapsToStillPixelsAtScaleOneAndTwo()
    {
        var dip = new DipRect(10.4, 20, 100, 50.6);
        var one = VirtualScreenGeometry.FromFreezeDip(dip, 0, 0, 1280, 800, 1280, 800);
        Assert.Equal((10, 20, 100, 51), (one.PhysicalX, one.PhysicalY, one.PhysicalWidth, one.PhysicalHeight));
        Assert.Equal((100, 50), (one.EvenWidth, one.EvenHeight));

        var two = VirtualScreenGeometry.FromFreezeDip(dip, -1920, 0, 2560, 1600, 1280, 800);
        Assert.Equal((-1920 + 21, 40, 200, 101), (two.PhysicalX, two.PhysicalY, two.PhysicalWidth, two.PhysicalHeight));
        Assert.Equal(dip, two.OverlayDip);

        var outside = VirtualScreenGeometry.FromFreezeDip(new DipRect(1200, 700, 200, 200), 0, 0, 1280, 800, 1280, 800);
        Assert.Equal((80, 100), (outside.PhysicalWidth, outside.PhysicalHeight));
    }

    [Fact]
    public void DimmerHoleIsClippedToTheHostAndSnappedToDevicePixels()
    {
        Assert.True(OverlayFreezeLayout.DimmerHole(DipRect.Empty, 800, 600, 1).IsEmpty);
        Assert.Equal(new DipRect(10, 20, 31, 40), OverlayFreezeLayout.DimmerHole(new DipRect(10.3, 20, 30.2, 40), 800, 600, 1));
        Assert.Equal(new DipRect(10, 20, 30.5, 40), OverlayFreezeLayout.DimmerHole(new DipRect(10.3, 20, 30.1, 40), 800, 600, 2));
        Assert.Equal(new DipRect(780, 0, 20, 10), OverlayFreezeLayout.DimmerHole(new DipRect(780, -5, 50, 15), 800, 600, 1));
        Assert.True(OverlayFreezeLayout.DimmerHole(new DipRect(900, 0, 50, 50), 800, 600, 1).IsEmpty);
    }

    [Fact]
    public void TrimThumbsDragWithinTheClipAndTheSpanKeepsItsLength()
    {
        var range = ClipTrimRange.Create(2, 6, 10);
        Assert.Equal(TrimRangeInteraction.Thumb.Start, TrimRangeInteraction.HitTest(82, 80, 240));
        Assert.Equal(TrimRangeInteraction.Thumb.End, TrimRangeInteraction.HitTest(236, 80, 240));
        Assert.Equal(TrimRangeInteraction.Thumb.Span, TrimRangeInteraction.HitTest(150, 80, 240));
        Assert.Equal(TrimRangeInteraction.Thumb.None, TrimRangeInteraction.HitTest(300, 80, 240));
        Assert.Equal(5, TrimRangeInteraction.SecondsAt(200, 400, 10));
        Assert.Equal(200, TrimRangeInteraction.XAt(5, 400, 10));

        var start = TrimRangeInteraction.Drag(TrimRangeInteraction.Thumb.Start, range, 9, 0);
        Assert.Equal((5.9, 6.0), (Math.Round(start.StartSeconds, 3), start.EndSeconds));
        var end = TrimRangeInteraction.Drag(TrimRangeInteraction.Thumb.End, range, 12, 0);
        Assert.Equal((2.0, 10.0), (end.StartSeconds, end.EndSeconds));
        var span = TrimRangeInteraction.Drag(TrimRangeInteraction.Thumb.Span, range, 9.5, 1);
        Assert.Equal((6.0, 10.0), (span.StartSeconds, span.EndSeconds));
        span = TrimRangeInteraction.Drag(TrimRangeInteraction.Thumb.Span, range, 0.5, 1);
        Assert.Equal((0.0, 4.0), (span.StartSeconds, span.EndSeconds));
    }
}

using ClippingTool.Geometry;
using ClippingTool.Models;
using ClippingTool.Services;

namespace ClippingTool.Core.Tests;

public sealed class CaptureGeometryTests
{
    [Fact]
    public void CropIsTheFrameInTheStillsOwnPixelsAtANonZeroOrigin()
    {
        // A still of a virtual screen whose left monitor starts at x = -1920.
        var region = VirtualScreenGeometry.FromFreezeDip(new DipRect(100, 50, 201, 121), -1920, 0, 3840, 1080, 3840, 1080);
        Assert.Equal((-1820, 50, 201, 121), (region.PhysicalX, region.PhysicalY, region.PhysicalWidth, region.PhysicalHeight));
        Assert.Equal(new PixelRect(100, 50, 201, 121), VirtualScreenGeometry.GetVirtualScreenCrop(region, -1920, 0, 3840, 1080));

        // At 2 pixels per DIP the crop covers twice the DIPs.
        var hiDpi = VirtualScreenGeometry.FromFreezeDip(new DipRect(10, 20, 30, 40), 0, -600, 2560, 1600, 1280, 800);
        Assert.Equal(new PixelRect(20, 40, 60, 80), VirtualScreenGeometry.GetVirtualScreenCrop(hiDpi, 0, -600, 2560, 1600));

        // A region reaching past the still is clamped to it.
        var edge = new ScreenRegion(-1950, 1000, 100, 200, default);
        Assert.Equal(new PixelRect(0, 1000, 70, 80), VirtualScreenGeometry.GetVirtualScreenCrop(edge, -1920, 0, 3840, 1080));
    }

    [Theory]
    [InlineData(0, 0, 100, 0)]
    [InlineData(100, 100, 100, 0)]
    [InlineData(50, 0, 0, 40)]
    public void ArrowHeadPointsAtTheEndWithBarbsMirroredBehindIt(double x0, double y0, double x1, double y1)
    {
        var end = new DipPoint(x1, y1);
        AnnotationArrow.Head(new DipPoint(x0, y0), end, out var a, out var b, out var tip);
        Assert.Equal(end, tip);
        var length = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
        var (ux, uy) = ((x1 - x0) / length, (y1 - y0) / length);
        foreach (var barb in new[] { a, b })
        {
            Assert.Equal(AnnotationArrow.HeadLength, Math.Sqrt(Math.Pow(barb.X - x1, 2) + Math.Pow(barb.Y - y1, 2)), 6);
            // Behind the tip along the shaft.
            Assert.True((barb.X - x1) * ux + (barb.Y - y1) * uy < -AnnotationArrow.HeadLength / 2);
        }

        // On opposite sides of the shaft, equally far from it.
        var sideA = (a.X - x1) * -uy + (a.Y - y1) * ux;
        var sideB = (b.X - x1) * -uy + (b.Y - y1) * ux;
        Assert.True(Math.Abs(sideA) > 1);
        Assert.Equal(-sideA, sideB, 6);
    }

    [Fact]
    public void ASelectionIsUsableFromEightByEight()
    {
        Assert.True(OverlaySelectionLayout.IsUsableSelection(new DipRect(5, 5, 8, 8)));
        Assert.False(OverlaySelectionLayout.IsUsableSelection(new DipRect(5, 5, 7.9, 300)));
        Assert.False(OverlaySelectionLayout.IsUsableSelection(new DipRect(5, 5, 300, 7)));
        Assert.False(OverlaySelectionLayout.IsUsableSelection(DipRect.Empty));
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

using ClippingTool.Geometry;
using ClippingTool.Services;

namespace ClippingTool.Core.Tests;

/// <summary>Rules that capturing rests on.</summary>
public sealed class CaptureRulesTests
{
    [Fact]
    public void EscAbortsWhileFreezingClosesTheShownWindowOnceAndIsIgnoredWhenIdle()
    {
        var flight = new CaptureFlight();
        Assert.Equal(CaptureCancelResult.Ignored, flight.OnCancelKey());
        var token = flight.Begin();
        Assert.Throws<InvalidOperationException>(() => flight.Begin());
        Assert.Equal(CaptureCancelResult.CaptureAborted, flight.OnCancelKey());
        Assert.True(token.IsCancellationRequested);
        Assert.False(flight.TryShow());
        flight.End();

        flight.Begin();
        Assert.True(flight.TryShow());
        Assert.False(flight.TryAbortFromHotkey());
        Assert.Equal(CaptureCancelResult.CloseWindow, flight.OnCancelKey());
        Assert.Equal(CaptureCancelResult.Ignored, flight.OnCancelKey());
    }

    [Fact]
    public void StillAndMotionBackendsFollowTheSession()
    {
        var all = new LinuxToolAvailability(true, true, true, true, true, true, true);
        Assert.Equal([LinuxStillBackend.X11Grab, LinuxStillBackend.Portal], LinuxCapturePlan.StillOrder(new(":0", null, "x11", "XFCE"), all));
        Assert.Equal([LinuxStillBackend.Spectacle, LinuxStillBackend.Portal], LinuxCapturePlan.StillOrder(new(":0", "wayland-0", "wayland", "KDE"), all));
        Assert.Equal([LinuxStillBackend.Portal, LinuxStillBackend.GnomeScreenshot], LinuxCapturePlan.StillOrder(new(null, "wayland-0", "wayland", "GNOME"), all));
        Assert.Equal([LinuxStillBackend.Grim, LinuxStillBackend.Portal], LinuxCapturePlan.StillOrder(new(null, "wayland-1", "wayland", "sway"), all));
        Assert.Empty(LinuxCapturePlan.StillOrder(new(":0", null, "x11", ""), default));
        Assert.Equal([LinuxMotionBackend.WfRecorder, LinuxMotionBackend.PortalPipeWire], LinuxCapturePlan.MotionOrder(new(null, "wayland-1", "wayland", "sway"), all));
        Assert.Equal([LinuxMotionBackend.PortalPipeWire], LinuxCapturePlan.MotionOrder(new(null, "wayland-0", "wayland", "GNOME"), all));
        Assert.Empty(LinuxCapturePlan.MotionOrder(new(null, "wayland-0", "wayland", "GNOME"), all with { GstPipeWire = false }));
    }

    [Fact]
    public void AnnotateShortcutsNeedControlAndEscAlwaysCancels()
    {
        Assert.Equal(AnnotationShortcut.Cancel, AnnotationShortcuts.Resolve("Escape", null, false, false, false, false, true, true));
        Assert.Equal(AnnotationShortcut.Copy, AnnotationShortcuts.Resolve("C", "KeyC", true, false, false, false, false, false));
        Assert.Equal(AnnotationShortcut.Save, AnnotationShortcuts.Resolve("Unidentified", "KeyS", true, false, false, false, false, false));
        Assert.Equal(AnnotationShortcut.None, AnnotationShortcuts.Resolve("Z", "KeyZ", false, false, false, false, false, false));
        Assert.Equal(AnnotationShortcut.None, AnnotationShortcuts.Resolve("C", "KeyC", true, false, false, false, true, false));
        Assert.Equal(AnnotationShortcut.None, AnnotationShortcuts.Resolve("S", "KeyS", true, true, false, false, false, false));
    }

    [Fact]
    public void ChromeSitsBesideTheFrameWithoutOverlapAndStaysOnScreen()
    {
        var bounds = new DipRect(0, 0, 1280, 800);
        var tool = new DipSize(72, 248);
        var action = new DipSize(300, 52);
        foreach (var frame in new[] { new DipRect(300, 200, 400, 250), new DipRect(1000, 600, 270, 190), new DipRect(0, 0, 1280, 800) })
        {
            var placed = AnnotationChromeLayout.Place(frame, tool, action, bounds);
            var toolRect = new DipRect(placed.Tool, tool);
            var actionRect = new DipRect(placed.Action, action);
            Assert.False(AnnotationChromeLayout.Overlaps(toolRect, actionRect));
            Assert.True(toolRect.Left >= 0 && toolRect.Bottom <= 800 && actionRect.Right <= 1280 && actionRect.Bottom <= 800);
            if (frame.Width < 1000)
            {
                Assert.False(AnnotationChromeLayout.Overlaps(toolRect, frame));
                Assert.False(AnnotationChromeLayout.Overlaps(actionRect, frame));
            }
        }

        var resized = AnnotationChromeLayout.ResizeFrame(new DipRect(100, 100, 50, 50), new DipPoint(150, 150), new DipPoint(90, 300), FrameResizeEdges.Right | FrameResizeEdges.Bottom, bounds);
        Assert.Equal(new DipRect(90, 100, 10, 200), resized);
    }

    [Fact]
    public void TrimRangeClampsToTheClipAndSeeksOnlyWhenTrimmed()
    {
        var full = ClipTrimRange.Full(12.5);
        Assert.True(full.IsFullClip);
        Assert.Equal("", full.ToSeekArguments());
        var trimmed = ClipTrimRange.Create(-3, 4.25, 12.5);
        Assert.Equal("-ss 0 -to 4.25 ", trimmed.ToSeekArguments());
        var tiny = ClipTrimRange.Create(12.5, 1, 12.5);
        Assert.Equal((12.4, 12.5), (Math.Round(tiny.StartSeconds, 3), tiny.EndSeconds));
        Assert.Equal("1:56.4", ClipTrimRange.FormatClock(116.45));
        Assert.True(ClipTrimRange.TryParseDuration("  Duration: 00:01:02.50, start: 0", out var seconds));
        Assert.Equal(62.5, seconds);
        Assert.False(ClipTrimRange.TryParseDuration("Duration: N/A", out _));
    }
}

using ClippingTool.Models;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Services;

/// <summary>Records a screen region to a raw MP4 with the first backend <c>LinuxCapturePlan.MotionOrder</c> names that works.</summary>
public static class LinuxMotionRecorder
{
    public static Task RecordAsync(
        ScreenRegion region,
        IReadOnlyList<(int X, int Y, int W, int H)> monitors,
        AppSettings settings,
        string rawPath,
        FfmpegService ffmpeg,
        CancellationToken cancellationToken) =>
        throw new NotImplementedException("Capture motion: frame a region, record with the HUD, then trim and export GIF / MP4");
}

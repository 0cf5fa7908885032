/*
 * Covers the FFmpeg argument strings for GIF, MP4 and still frames, a real failed encode, clip
 * cleanup, culture-proof file names, the recording timer and how a region maps to a monitor and a
 * crop. The encode test runs the FFmpeg that FindExisting reports, so it needs one on the machine.
 */
using ClippingTool.Geometry;
using ClippingTool.Models;
using ClippingTool.Services;

namespace ClippingTool.Core.Tests;

public sealed class MotionClipTests
{
    [Fact]
    public void ConversionsEncodeTheTrimmedRangeAtTheSettingsFpsAndWidth()
    {
        // An odd width of 481 shows how each format treats it.
        var settings = new AppSettings { Fps = 12, ScaleWidth = 481 };
        var trimmed = ClipTrimRange.Create(1.25, 3.5, 5);

        var gif = FfmpegService.GifArguments("/c/raw 1.mp4", "/c/out.gif", settings, trimmed);
        // -ss and -to come before -i, and a path with a space is quoted.
        Assert.StartsWith("-y -v error -ss 1.25 -to 3.5 -i \"/c/raw 1.mp4\" ", gif);
        // The GIF builds its palette and applies it in one filter graph; height -1 keeps the
        // aspect ratio.
        Assert.Contains("-vf \"fps=12,scale=481:-1:flags=lanczos,split[a][b];[a]palettegen[p];[b][p]paletteuse\" \"/c/out.gif\"", gif);

        var mp4 = FfmpegService.Mp4Arguments("/c/raw.mp4", "/c/out.mp4", settings, trimmed);
        Assert.StartsWith("-y -v error -ss 1.25 -to 3.5 -i \"/c/raw.mp4\" ", mp4);
        // The MP4 width drops from 481 to 480 and height -2 keeps it even, as yuv420p needs.
        Assert.Contains("-vf \"fps=12,scale=480:-2\" -c:v libx264 -preset veryfast -pix_fmt yuv420p ", mp4);
        Assert.EndsWith("\"/c/out.mp4\"", mp4);

        // A full-length range leaves out -ss and -to entirely.
        var full = ClipTrimRange.Full(5);
        Assert.StartsWith("-y -v error -i \"/c/raw.mp4\" ", FfmpegService.GifArguments("/c/raw.mp4", "/c/out.gif", settings, full));
        Assert.StartsWith("-y -v error -i \"/c/raw.mp4\" ", FfmpegService.Mp4Arguments("/c/raw.mp4", "/c/out.mp4", settings, full));
        // A still seeks to 2.5 s and writes one frame at JPEG quality 3.
        Assert.Equal(
            "-y -v error -ss 2.5 -i \"/c/raw.mp4\" -frames:v 1 -q:v 3 \"/c/p.jpg\"",
            FfmpegService.StillArguments("/c/raw.mp4", "/c/p.jpg", 2.5));
    }

    [Fact]
    public async Task AFailedEncodeLeavesNoFileAndSaysWhyInOneLine()
    {
        var folder = Directory.CreateTempSubdirectory("clipfrog-encode-").FullName;
        try
        {
            var ffmpeg = new FfmpegService();
            Assert.NotNull(ffmpeg.FindExisting());
            var gif = Path.Combine(folder, "out.gif");
            // The raw file is never created, so FFmpeg fails on its input.
            var raw = Path.Combine(folder, "missing.mp4");

            var error = await Assert.ThrowsAsync<FfmpegException>(() =>
                ffmpeg.ConvertToGifAsync(raw, gif, new AppSettings(), CancellationToken.None, ClipTrimRange.Full(3)));
            // No partial GIF is left behind.
            Assert.False(File.Exists(gif));
            var message = FfmpegService.ToUserMessage(error);
            Assert.StartsWith("FFmpeg: ", message);
            Assert.Contains("No such file or directory", message);
            Assert.DoesNotContain('\n', message);
            // Probing a missing file gives null instead of throwing.
            Assert.Null(await ffmpeg.ProbeDurationAsync(raw));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void CleanupOldClipsKeepsTheNewest()
    {
        var folder = Directory.CreateTempSubdirectory("clipfrog-clips-").FullName;
        try
        {
            // Seven clips written 10 down to 4 minutes ago; clip-0 is the oldest.
            for (var i = 0; i < 7; i++)
            {
                var path = Path.Combine(folder, $"clip-{i}.gif");
                File.WriteAllText(path, "x");
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(i - 10));
            }

            // Keeping 5 of 7 deletes the two oldest, clip-0 and clip-1.
            FfmpegService.CleanupOldClips(folder, 5);

            Assert.Equal(
                ["clip-2.gif", "clip-3.gif", "clip-4.gif", "clip-5.gif", "clip-6.gif"],
                Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void ClipNamesCarryTheGregorianDateInAnyCulture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            // Thai dates count Buddhist-era years.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
            // The name uses yyyyMMdd-HHmmss with Gregorian years, so 2026 stays 2026.
            Assert.Equal("20260304-050607", ClipFileNames.Timestamp(new DateTime(2026, 3, 4, 5, 6, 7)));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void HudTimerShowsTheLimitAndStopsAtIt()
    {
        // A limit of 0 shows no limit; seconds are truncated, so 7.9 shows 0:07.
        Assert.Equal("0:07", RecordingHudText.FormatTimer(TimeSpan.FromSeconds(7.9), 0));
        Assert.Equal("0:04 / 0:05", RecordingHudText.FormatTimer(TimeSpan.FromSeconds(4.2), 5));
        // Elapsed time past the limit is shown as it is, 65 s as 1:05.
        Assert.Equal("1:05 / 0:15", RecordingHudText.FormatTimer(TimeSpan.FromSeconds(65), 15));
        // Stopping starts at exactly the limit, and a limit of 0 never stops.
        Assert.False(RecordingHudText.ShouldAutoStop(TimeSpan.FromSeconds(9.9), 10));
        Assert.True(RecordingHudText.ShouldAutoStop(TimeSpan.FromSeconds(10), 10));
        Assert.False(RecordingHudText.ShouldAutoStop(TimeSpan.FromHours(1), 0));
    }

    [Fact]
    public void PipeWireStreamMapsToItsMonitorAndTheRegionCropsWithinIt()
    {
        (int X, int Y, int Width, int Height)[] monitors = [(0, 0, 1920, 1080), (1920, 0, 2560, 1440)];
        var region = new ScreenRegion(2000, 100, 400, 300, DipRect.Empty);

        Assert.Equal(1, LinuxCapturePlan.MonitorFor(region, monitors));
        // This region spans x 1700 to 2000: 220 pixels on monitor 0, 80 on monitor 1.
        Assert.Equal(0, LinuxCapturePlan.MonitorFor(new ScreenRegion(1700, 10, 300, 100, DipRect.Empty), monitors));
        // This region lies below monitor 0's 1080 rows, so it overlaps only monitor 1.
        Assert.Equal(1, LinuxCapturePlan.MonitorFor(new ScreenRegion(1700, 1100, 400, 200, DipRect.Empty), monitors));

        // The portal reports streams in logical pixels: the 2560 monitor at scale 2 is 1280x720 at 960,0.
        Assert.Equal(1, LinuxCapturePlan.MonitorForStream(monitors, 960, 0, 1280, 720));
        Assert.Equal(0, LinuxCapturePlan.MonitorForStream(monitors, 0, 0, 1920, 1080));
        // A stream matching no monitor gives -1, as do two identical monitors.
        Assert.Equal(-1, LinuxCapturePlan.MonitorForStream(monitors, 5000, 0, 800, 600));
        Assert.Equal(-1, LinuxCapturePlan.MonitorForStream([(0, 0, 1920, 1080), (0, 0, 1920, 1080)], 0, 0, 1920, 1080));

        // The crop is relative to monitor 1: x 2000-1920 = 80, y 100, each divided by 2560 or
        // 1440.
        var crop = LinuxCapturePlan.CropWithin(region, 1920, 0, 2560, 1440);
        Assert.Equal(new NormalizedCrop(80 / 2560.0, 100 / 1440.0, 400 / 2560.0, 300 / 1440.0), crop);
        // Fractions print to six places; width and height are truncated to even sizes.
        Assert.Equal("crop=w=trunc(iw*0.15625/2)*2:h=trunc(ih*0.208333/2)*2:x=trunc(iw*0.03125):y=trunc(ih*0.069444)", crop.ToFfmpegFilter());
        // A region lying outside the given monitor throws.
        Assert.Throws<ArgumentException>(() => LinuxCapturePlan.CropWithin(region, 0, 0, 1920, 1080));
    }
}

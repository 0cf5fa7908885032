/*
 * Builds argument strings for external recorders: FFmpeg gdigrab on Windows, FFmpeg x11grab,
 * wf-recorder, and a two-stage Linux route. In that route, GStreamer writes Y4M frames to stdout
 * and FFmpeg reads them from pipe:0 and crops them. Each builder checks its inputs, keeps region
 * sizes at least 2 pixels, adds an optional duration limit and quotes the output path.
 */
using System.Text;
using ClippingTool.Models;

namespace ClippingTool.Services;

public static class FfmpegCaptureArguments
{
    public static string WindowsGdiGrab(ScreenRegion region, AppSettings settings, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        // A floor of 2 avoids a zero-size capture, and yuv420p output needs even dimensions.
        var width = Math.Max(2, region.EvenWidth);
        var height = Math.Max(2, region.EvenHeight);

        // DurationArg returns either nothing or "-t N " with a trailing space, so the text that
        // follows stays separated.
        return $"-y -f gdigrab -framerate {settings.Fps} -offset_x {region.PhysicalX} -offset_y {region.PhysicalY} " +
               $"-video_size {width}x{height} -draw_mouse {(settings.CaptureCursor ? 1 : 0)} -i desktop {DurationArg(settings)}" +
               $"-c:v libx264 -preset veryfast -pix_fmt yuv420p " +
               $"-movflags +faststart {Quote(outputPath)}";
    }

    public static string LinuxX11Grab(
        ScreenRegion region,
        AppSettings settings,
        string outputPath,
        string display)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(display);

        var width = Math.Max(2, region.EvenWidth);
        var height = Math.Max(2, region.EvenHeight);

        // x11grab takes the capture offset in the input name as display+x,y instead of as separate
        // offset options.
        return $"-y -f x11grab -framerate {settings.Fps} -video_size {width}x{height} " +
               $"-draw_mouse {(settings.CaptureCursor ? 1 : 0)} -i {display}+{region.PhysicalX},{region.PhysicalY} {DurationArg(settings)}" +
               $"-c:v libx264 -preset veryfast -pix_fmt yuv420p " +
               $"-movflags +faststart {Quote(outputPath)}";
    }

    /// <summary>
    /// GStreamer (no show-pointer) reads the PipeWire node, optionally over
    /// fd from the XDG ScreenCast portal. FFmpeg then applies the crop
    /// after the whole screen exists — the portable cross-DE route that
    /// worked on the tested compositor.
    /// </summary>
    public static string GstPipeWireToY4m(uint pipewireNode, int pipewireFd, int fps)
    {
        // A negative descriptor means no portal fd, so the node is opened by path alone.
        var fdArg = pipewireFd >= 0 ? $"fd={pipewireFd} " : "";
        // Unlike the FFmpeg builders, fps is clamped here: 0 becomes 1 and 120 becomes 60.
        fps = Math.Clamp(fps, 1, 60);
        return
            $"-q -e pipewiresrc {fdArg}path={pipewireNode} do-timestamp=true " +
            "keepalive-time=1000 always-copy=true " +
            $"! videoconvert ! videorate " +
            $"! video/x-raw,format=I420,framerate={fps}/1 " +
            $"! y4menc ! fdsink fd=1";
    }

    public static string LinuxY4mCrop(
        NormalizedCrop crop,
        AppSettings settings,
        string outputPath)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        // The input frames cover the whole screen, so the crop filter selects the region; the
        // filter text is wrapped in quotes.
        return
            $"-y -f yuv4mpegpipe -i pipe:0 -vf \"{crop.ToFfmpegFilter()}\" " +
            $"{DurationArg(settings)}-c:v libx264 -preset veryfast -pix_fmt yuv420p " +
            $"-movflags +faststart {Quote(outputPath)}";
    }

    public static string WfRecorder(ScreenRegion region, AppSettings settings, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        var width = Math.Max(2, region.EvenWidth);
        var height = Math.Max(2, region.EvenHeight);
        // The position and size go in one quoted "x,y WxH" argument.
        return $"--no-damage -g \"{region.PhysicalX},{region.PhysicalY} {width}x{height}\" " +
               $"-r {settings.Fps} -f {Quote(outputPath)}";
    }

    public static string DurationArg(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Leaving out -t lets the recording run until it is stopped from outside.
        return settings.RecordsUntilStopped
            ? string.Empty
            : $"-t {settings.MaxDurationSeconds} ";
    }

    internal static string Quote(string value)
    {
        // Uses Windows command-line escaping, where backslashes are literal unless a quote follows
        // them. Before a quote they are doubled plus one, so a\"b becomes "a\\\"b". Trailing
        // backslashes are doubled before the closing quote, so C:\d\ becomes "C:\d\\".
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }
            builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            builder.Append(c);
            backslashes = 0;
        }
        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }
}

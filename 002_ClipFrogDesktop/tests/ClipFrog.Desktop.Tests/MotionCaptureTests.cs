using System.Text.Json;
using System.Text.RegularExpressions;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Tests;

[Collection("desktop")]
public sealed class MotionCaptureTests(DesktopHost host)
{
    [Fact]
    public void FiveSecondRecordingIsQuickSavedAsAScaledGif()
    {
        using var run = new ClipFrogRun(host);
        var saved = Prepare(run, maxSeconds: 5, output: "gif");
        run.Start("--capture-motion");

        var info = Probe(WaitForExport(run, saved, "*.gif"));
        Assert.Matches(@"Video: gif, \w+, 320x240", info);
        Assert.True(ClipTrimRange.TryParseDuration(info, out var seconds), info);
        Assert.InRange(seconds, 2, 5.5);
    }

    [Fact]
    public void SecondCaptureMotionStopsARecordingThatRunsUntilStopped()
    {
        using var run = new ClipFrogRun(host);
        var saved = Prepare(run, maxSeconds: 0, output: "mp4");
        run.Start("--capture-motion");
        Assert.True(run.WaitForTrace("record X11Grab"), run.Trace);
        Assert.True(ClipFrogRun.WaitFor(() => RawClips(run).Length == 1), "No raw recording was started.");

        Thread.Sleep(3000);
        Assert.Equal(0, run.Run("--capture-motion").ExitCode);

        var info = Probe(WaitForExport(run, saved, "*.mp4"));
        Assert.Matches(@"Video: h264 .*, 320x240", info);
        Assert.True(ClipTrimRange.TryParseDuration(info, out var seconds), info);
        Assert.InRange(seconds, 1.5, 10);
    }

    /// <summary>Settings for a 401 x 301 DIP frame recorded at 10 FPS and exported 320 wide; returns the save folder.</summary>
    private static string Prepare(ClipFrogRun run, int maxSeconds, string output)
    {
        var saved = Path.Combine(run.Home, "saved");
        Directory.CreateDirectory(Path.Combine(run.ConfigHome, "ClipFrog"));
        File.WriteAllText(
            Path.Combine(run.ConfigHome, "ClipFrog", "settings.json"),
            JsonSerializer.Serialize(new
            {
                MaxDurationSeconds = maxSeconds,
                MotionOutput = output,
                Fps = 10,
                ScaleWidth = 320,
                SaveFolder = saved,
                CheckForUpdatesOnStartup = false,
            }));
        run.Environment["CLIPFROG_SELECTION"] = "100,100,401,301";
        run.Environment["CLIPFROG_EXPORT_ACTION"] = "quicksave";
        return saved;
    }

    private static string[] RawClips(ClipFrogRun run)
    {
        var clips = Path.Combine(run.DataHome, "ClipFrog", "clips");
        return Directory.Exists(clips) ? Directory.GetFiles(clips, "raw-*.mp4") : [];
    }

    /// <summary>The one clip Quick Save wrote, once the export window has closed and the raw recording is gone.</summary>
    private static string WaitForExport(ClipFrogRun run, string folder, string pattern)
    {
        string[] Found() => Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : [];
        Assert.True(ClipFrogRun.WaitFor(() => Found().Length == 1, 60000), "Nothing was saved.\n" + run.Trace);
        Assert.True(ClipFrogRun.WaitFor(() => RawClips(run).Length == 0), "The raw recording was not removed.");
        var path = Found()[0];
        Assert.Matches(@"^ClipFrog-\d{8}-\d{6}\.(gif|mp4)$", Path.GetFileName(path));
        return path;
    }

    /// <summary>What FFmpeg reads of a file: its stream line and duration.</summary>
    private static string Probe(string path)
    {
        var ffmpeg = DesktopHost.Spawn("ffmpeg", ["-hide_banner", "-i", path], null);
        var info = ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        Assert.DoesNotMatch(new Regex("moov atom not found|Invalid data"), info);
        return info;
    }
}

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

    [Fact]
    public void QuitWhileRecordingStopsTheRecorderWithTheRawClipFinished()
    {
        using var run = new ClipFrogRun(host);
        Prepare(run, maxSeconds: 0, output: "mp4");
        run.Start("--capture-motion");
        Assert.True(run.WaitForTrace("record X11Grab"), run.Trace);
        Assert.True(ClipFrogRun.WaitFor(() => RawClips(run).Length == 1), "No raw recording was started.");
        Thread.Sleep(2000);
        Assert.Equal(0, run.Run("--quit").ExitCode);

        bool Recording()
        {
            var pgrep = DesktopHost.Spawn("pgrep", ["-f", "x11grab.*" + run.DataHome], null);
            pgrep.WaitForExit();
            return pgrep.ExitCode == 0;
        }

        Assert.True(ClipFrogRun.WaitFor(() => !Recording(), 10000), "FFmpeg records on after ClipFrog quit.");
        Assert.True(ClipTrimRange.TryParseDuration(Probe(Assert.Single(RawClips(run))), out var seconds));
        Assert.InRange(seconds, 0.5, 10);
    }

    [Fact]
    public void CtrlSWhileTheClipIsStillEncodingSavesNothing()
    {
        using var run = new ClipFrogRun(host);
        // The whole display exported 1920 wide: an encode of some seconds.
        var saved = Prepare(run, maxSeconds: 5, output: "gif", fps: 15, scaleWidth: 1920);
        run.Environment["CLIPFROG_SELECTION"] = "0,0,1280,800";
        run.Environment.Remove("CLIPFROG_EXPORT_ACTION");
        run.Start("--capture-motion");

        string? export = null;
        Assert.True(ClipFrogRun.WaitFor(() => (export = ExportWindow()) is not null, 30000), run.Trace);
        Thread.Sleep(500);
        DesktopInput.Xdotool(host, "windowfocus", export!);
        DesktopInput.Xdotool(host, "key", "ctrl+s");
        Thread.Sleep(1500);
        Assert.False(Directory.Exists(saved) && Directory.GetFiles(saved).Length > 0, "A clip still being encoded was saved.");
    }

    [Fact]
    public void AtTwiceTheScaleTheHudOfAFullWidthRecordingStaysOnScreen()
    {
        using var run = new ClipFrogRun(host);
        Prepare(run, maxSeconds: 0, output: "gif");
        run.Environment["AVALONIA_GLOBAL_SCALE_FACTOR"] = "2";
        run.Environment["CLIPFROG_SELECTION"] = "0,0,640,400";
        run.Start("--capture-motion");
        Assert.True(run.WaitForTrace("record X11Grab"), run.Trace);
        Thread.Sleep(1000);

        // The HUD is the short window titled ClipFrog (Settings and the tiny dialog owner may stand beside it).
        var hud = DesktopInput.Xdotool(host, "search", "--onlyvisible", "--name", "^ClipFrog$").Split('\n')
            .Select(window => DesktopInput.Geometry(host, window)).Single(geometry => geometry["HEIGHT"] is > 10 and < 300);
        Assert.InRange(hud["X"], 0, 1280 - hud["WIDTH"]);
    }

    private string? ExportWindow() =>
        DesktopInput.Xdotool(host, "search", "--onlyvisible", "--name", "Clip$").Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

    /// <summary>Settings for a 401 x 301 DIP frame recorded at 10 FPS and exported 320 wide (or as given); returns the save folder.</summary>
    private static string Prepare(ClipFrogRun run, int maxSeconds, string output, int fps = 10, int scaleWidth = 320)
    {
        var saved = Path.Combine(run.Home, "saved");
        Directory.CreateDirectory(Path.Combine(run.ConfigHome, "ClipFrog"));
        File.WriteAllText(
            run.SettingsPath,
            JsonSerializer.Serialize(new
            {
                MaxDurationSeconds = maxSeconds,
                MotionOutput = output,
                Fps = fps,
                ScaleWidth = scaleWidth,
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

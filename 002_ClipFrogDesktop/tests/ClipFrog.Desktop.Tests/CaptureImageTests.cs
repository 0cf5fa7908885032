using System.Buffers.Binary;
using System.Text;

namespace ClipFrog.Desktop.Tests;

/// <summary>
/// Shares the "desktop" collection and its DesktopHost fixture with the other desktop tests.
/// </summary>
[Collection("desktop")]
public sealed class CaptureImageTests(DesktopHost host)
{
    // x, y, width, height in DIPs; Xvfb runs at one pixel per DIP.
    private const int X = 131, Y = 93, W = 333, H = 211;

    [Fact]
    public void SaveWritesExactlyTheFramedPixelsOfTheFrozenScreenToDownloadsWithTheRootsLeftHalfOnNoMonitor()
    {
        // As after switching a left-hand output off: the one monitor lies right of the root window's origin.
        DesktopHost.Spawn("xrandr", ["--setmonitor", "R", "640/169x800/211+640+0", "screen"], new Dictionary<string, string> { ["DISPLAY"] = host.Display }).WaitForExit();
        try
        {
            using var run = Resident("save");
            // The selection lands on monitor R, which starts at root x 640, so the reference is
            // grabbed at x 131 + 640 = 771.
            var reference = GrabRegion(run, 640);

            run.Run("--capture-image");
            var saved = SavedPng(run);
            Assert.Matches(@"^ClipFrog-\d{8}-\d{6}\.png$", Path.GetFileName(saved));
            Assert.Equal((W, H), PngSize(saved));
            Assert.Equal(Rgb(run, reference), Rgb(run, saved));
        }
        finally
        {
            // Removes the monitor again, so the other tests in the collection see the plain root
            // window.
            DesktopHost.Spawn("xrandr", ["--delmonitor", "R"], new Dictionary<string, string> { ["DISPLAY"] = host.Display }).WaitForExit();
        }
    }

    [Fact]
    public void CopyPutsThePngOnTheClipboardAndInTheClipsFolder()
    {
        using var run = Resident("copy");
        run.Run("--capture-image");
        var clips = Path.Combine(run.DataHome, "ClipFrog", "clips");
        Assert.True(run.WaitForTrace("clipboard xclip image/png"), run.Trace);
        var clip = Assert.Single(Directory.GetFiles(clips, "clip-*.png"));
        Assert.Equal((W, H), PngSize(clip));

        Assert.Contains("image/png", Encoding.UTF8.GetString(Tool(run, "xclip", "-selection", "clipboard", "-t", "TARGETS", "-o")));
        Assert.Equal(File.ReadAllBytes(clip), Tool(run, "xclip", "-selection", "clipboard", "-t", "image/png", "-o"));
    }

    [Fact]
    public void TheHotkeyAgainOrEscWhileTheScreenIsBeingFrozenCancelsTheCapture()
    {
        using var run = new ClipFrogRun(host);
        // A 30 s delay holds the capture in its freezing stage while the hotkey and Esc are sent.
        run.Environment["CLIPFROG_CAPTURE_DELAY_MS"] = "30000";
        run.StartResident("--tray");

        run.Run("--capture-image");
        Assert.True(run.WaitForTrace("capture start Image"), run.Trace);
        run.Run("--capture-image");
        Assert.True(run.WaitForTrace("capture cancelled by hotkey"), run.Trace);

        run.Run("--capture-image");
        // Three parts means "cancel-key grabbed" has appeared twice, once for each capture
        // started, so Esc only goes out once the key is grabbed.
        Assert.True(ClipFrogRun.WaitFor(() => run.Trace.Split("cancel-key grabbed").Length == 3), run.Trace);
        Tool(run, "xdotool", "key", "Escape");
        Assert.True(run.WaitForTrace("capture cancelled by Esc"), run.Trace);
        Assert.DoesNotContain("frozen screen shown", run.Trace);
    }

    [Fact]
    public void APenStrokeDrawnBeforeAnySwatchIsPickedAndANoteAtTheFramesCornerAreSavedInTheRailsFirstColour()
    {
        using var run = Resident(null);
        var reference = GrabRegion(run);
        run.Run("--capture-image");
        Assert.True(run.WaitForTrace("selection finished"), run.Trace);
        Thread.Sleep(500);
        // The tool rail stands right of the frame; Pen is its first button, Text its fifth.
        Tool(run, "xdotool", "mousemove", $"{X + W + 55}", $"{Y + 25}", "click", "1");
        Tool(run, "xdotool", "mousemove", $"{X + 40}", $"{Y + 60}", "mousedown", "1", "mousemove", $"{X + 120}", $"{Y + 100}",
            "mousemove", $"{X + 200}", $"{Y + 140}", "mouseup", "1");
        Tool(run, "xdotool", "mousemove", $"{X + W + 55}", $"{Y + 177}", "click", "1", "sleep", "0.3",
            "mousemove", $"{X + W - 10}", $"{Y + H - 10}", "click", "1", "sleep", "0.3", "type", "HELLO");
        Tool(run, "xdotool", "key", "Return", "sleep", "0.3", "key", "ctrl+s");

        var (frozen, saved) = (Rgb(run, reference), Rgb(run, SavedPng(run)));
        bool Red(byte[] rgb, int i) => rgb[3 * i] > 200 && rgb[3 * i + 1] < 100 && rgb[3 * i + 2] < 100;
        // Counts only red that the frozen reference lacks, so red already in the test pattern is
        // not counted.
        var marks = Enumerable.Range(0, saved.Length / 3).Where(i => Red(saved, i) && !Red(frozen, i)).ToList();
        // With rgb24 rows, i % W is the column. The stroke spans columns 40 to 200, which is left
        // of column 243.
        var stroke = marks.Count(i => i % W < W - 90);
        Assert.True(stroke > 100, $"{stroke} pixels of the stroke's #EF4444 in the saved PNG.\n{run.Trace}");
        // The note is moved inside the frame, so the saved image holds it whole.
        var note = marks.Count(i => i % W >= W - 90 && i / W >= H - 30);
        Assert.True(note > 100, $"{note} pixels of the note's #EF4444 in the saved PNG's corner.\n{run.Trace}");
    }

    [Fact]
    public void OnX11WithoutFfmpegItsDownloadIsOfferedBeforeTheFreezeAndAFailureLetsEscGoAtOnce()
    {
        // ClipFrog's PATH has no FFmpeg; the download site has none either, at first.
        using var run = new ClipFrogRun(host);
        var site = Path.Combine(run.Root, "site");
        Directory.CreateDirectory(Path.Combine(site, "ffmpeg", "linux-x64"));
        run.ServeDownloads(site);
        // With no FFmpeg on PATH, ClipFrog has to offer the download.
        run.Environment["PATH"] = "/nonexistent";
        run.UseTrayHost();
        run.Environment["CLIPFROG_SELECTION"] = $"{X},{Y},{W},{H}";
        run.Environment["CLIPFROG_ANNOTATE_ACTION"] = "save";
        run.StartResident("--tray");

        // The setup window is found by a visible title ending in "FFmpeg".
        string SetupWindow() => DesktopInput.Xdotool(host, "search", "--onlyvisible", "--name", "FFmpeg$");
        run.Run("--capture-image");
        Assert.True(ClipFrogRun.WaitFor(() => SetupWindow() != ""), "No FFmpeg download was offered.\n" + run.Trace);
        DesktopInput.RequestClose(host, SetupWindow());
        // The freeze then fails; the cancel key is let go while its message is still shown.
        Assert.True(run.WaitForTrace("still backend Portal failed"), run.Trace);
        Assert.True(run.WaitForTrace("cancel-key released", 5000), run.Trace);

        // From here on the site serves FFmpeg, so the next capture downloads it and saves.
        File.Copy(Which(run, "ffmpeg"), Path.Combine(site, "ffmpeg", "linux-x64", "ffmpeg"));
        run.Run("--capture-image");
        SavedPng(run);
        Assert.True(File.Exists(Path.Combine(run.DataHome, "ClipFrog", "ffmpeg", "ffmpeg")));
    }

    [Fact]
    public void OnGnomeWithoutFfmpegGnomeScreenshotFreezesAndOnlyAFramedMotionDownloadsFfmpeg()
    {
        // gnome-screenshot is the only tool on ClipFrog's PATH; the download site serves FFmpeg.
        using var run = new ClipFrogRun(host);
        var site = Path.Combine(run.Root, "site");
        Directory.CreateDirectory(Path.Combine(site, "ffmpeg", "linux-x64"));
        File.Copy(Which(run, "ffmpeg"), Path.Combine(site, "ffmpeg", "linux-x64", "ffmpeg"));
        run.ServeDownloads(site);
        var tools = Directory.CreateDirectory(Path.Combine(run.Root, "bin")).FullName;
        File.CreateSymbolicLink(Path.Combine(tools, "gnome-screenshot"), Which(run, "gnome-screenshot"));
        run.Environment["PATH"] = tools;
        run.Environment["XDG_CURRENT_DESKTOP"] = "GNOME";
        run.UseTrayHost();
        run.Environment["CLIPFROG_SELECTION"] = $"{X},{Y},{W},{H}";
        run.Environment["CLIPFROG_ANNOTATE_ACTION"] = "save";
        run.StartResident("--tray");

        run.Run("--capture-image");
        SavedPng(run);
        var downloaded = Path.Combine(run.DataHome, "ClipFrog", "ffmpeg", "ffmpeg");
        Assert.False(File.Exists(downloaded), "FFmpeg was downloaded for an image.\n" + run.Trace);

        // The motion capture freezes with gnome-screenshot too, and fetches FFmpeg once framed, to record with it.
        run.Run("--capture-motion");
        Assert.True(run.WaitForTrace("record X11Grab", 40000), run.Trace);
        // Splitting gives one more part than there are matches: one freeze for the image and one
        // for the motion capture.
        Assert.Equal(2, run.Trace.Split("still backend GnomeScreenshot\n").Length - 1);
        Assert.True(File.Exists(downloaded));
    }

    /// <summary>A resident instance that frames the test region and copies or saves it by itself (or leaves that to the test), over a patterned desktop.</summary>
    private ClipFrogRun Resident(string? action)
    {
        var run = new ClipFrogRun(host);
        var pattern = Path.Combine(run.Root, "pattern.png");
        // testsrc2 gives a varied picture, so a pixel match to the reference cannot come from a
        // flat colour.
        Tool(run, "ffmpeg", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc2=s=320x240", "-frames:v", "1", pattern);
        // Tiles the root window with it (display answers 1 even then).
        DesktopHost.Spawn("display", ["-window", "root", pattern], new Dictionary<string, string> { ["DISPLAY"] = host.Display }).WaitForExit(20000);
        // A tray host, so no settings window opens over the frozen screen.
        run.UseTrayHost();
        run.Environment["CLIPFROG_SELECTION"] = $"{X},{Y},{W},{H}";
        // An empty action leaves copying or saving to the test's own input.
        run.Environment["CLIPFROG_ANNOTATE_ACTION"] = action ?? "";
        run.StartResident("--tray");
        return run;
    }

    /// <summary>The one PNG saved to Downloads, once ClipFrog has finished writing it.</summary>
    private static string SavedPng(ClipFrogRun run)
    {
        var downloads = Path.Combine(run.Home, "Downloads");
        Assert.True(ClipFrogRun.WaitFor(() => Directory.Exists(downloads) && Directory.GetFiles(downloads).Length > 0, 40000), run.Trace);
        var saved = Assert.Single(Directory.GetFiles(downloads));
        // The file counts as ready once it opens for reading; an IOException means it is still
        // held.
        Assert.True(ClipFrogRun.WaitFor(() =>
        {
            try
            {
                using var written = File.OpenRead(saved);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }), "The saved PNG stays open.");
        return saved;
    }

    /// <summary>The test region of the display (of the monitor at <paramref name="monitorLeft"/>) as it stands now, as a PNG.</summary>
    private string GrabRegion(ClipFrogRun run, int monitorLeft = 0)
    {
        var reference = Path.Combine(run.Root, "reference.png");
        // -draw_mouse 0 keeps the pointer out of the reference.
        Tool(run, "ffmpeg", "-loglevel", "error", "-f", "x11grab", "-draw_mouse", "0", "-video_size", $"{W}x{H}",
            "-i", $"{host.Display}+{X + monitorLeft},{Y}", "-frames:v", "1", reference);
        return reference;
    }

    /// <summary>Where the test's own PATH finds <paramref name="command"/>.</summary>
    private string Which(ClipFrogRun run, string command) => Encoding.UTF8.GetString(Tool(run, "sh", "-c", "command -v " + command)).Trim();

    /// <summary>Runs an X11 or FFmpeg tool on the test display and returns its standard output.</summary>
    private byte[] Tool(ClipFrogRun run, string file, params string[] args)
    {
        var process = DesktopHost.Spawn(file, args, new Dictionary<string, string> { ["DISPLAY"] = host.Display });
        using var output = new MemoryStream();
        // Standard output is drained before waiting, so a full pipe cannot block the tool.
        process.StandardOutput.BaseStream.CopyTo(output);
        Assert.True(process.WaitForExit(20000), file + " did not exit.");
        Assert.True(process.ExitCode == 0, $"{file} failed: {process.StandardError.ReadToEnd()}\n{run.Trace}");
        return output.ToArray();
    }

    private byte[] Rgb(ClipFrogRun run, string png) =>
        Tool(run, "ffmpeg", "-loglevel", "error", "-i", png, "-f", "rawvideo", "-pix_fmt", "rgb24", "-");

    private static (int, int) PngSize(string png)
    {
        var bytes = File.ReadAllBytes(png);
        // Per the PNG format, the IHDR width and height are big-endian at bytes 16 and 20, after
        // the 8-byte signature and the chunk's length and type.
        return (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
    }
}

/*
 * Drives ClipFrog end to end on the display of the shared DesktopHost, checking its self-update.
 * NewerAppImage serves a fake feed offering 99.0.0 and points APPIMAGE at an old file. An install
 * is seen when that file holds the new script and the marker it touches exists. The tests click
 * through Settings with xdotool or start the tray and capture modes, checking whether updates
 * install at once or raise the "ClipFrog update" prompt.
 */
namespace ClipFrog.Desktop.Tests;

[Collection("desktop")]
public sealed class UpdateTests(DesktopHost host)
{
    [Fact]
    public void CheckForUpdatesInSettingsInstallsTheNewerAppImageAndHandsOver()
    {
        using var run = new ClipFrogRun(host);
        var (appImage, marker, script) = NewerAppImage(run, """{"CheckForUpdatesOnStartup": false}""");
        var app = run.Start();
        var window = "";
        // The search prints one window id per line; WaitFor retries until the first line is
        // non-empty.
        Assert.True(ClipFrogRun.WaitFor(() => (window = Xdotool("search", "--onlyvisible", "--name", "^ClipFrog$").Split('\n')[0]) != ""), "No Settings window.");
        Thread.Sleep(1000);
        // Button 5 is the X11 scroll-down wheel; 25 clicks scroll the Settings window before the
        // second click at fixed coordinates.
        Xdotool("mousemove", "--window", window, "260", "400", "click", "--repeat", "25", "--delay", "30", "5");
        Thread.Sleep(500);
        Xdotool("mousemove", "--window", window, "340", "782", "click", "1");

        Assert.True(ClipFrogRun.WaitFor(() => File.Exists(marker)), "The new AppImage did not start.");
        Assert.True(app.WaitForExit(20000), "The old instance did not quit.");
        // The old AppImage path must now hold the downloaded script, so it was replaced in place.
        Assert.Equal(script, File.ReadAllText(appImage));
    }

    [Fact]
    public void StartupCheckInstallsAtOnceOrPromptsAsSettingsSay()
    {
        using var run = new ClipFrogRun(host);
        var (appImage, marker, _) = NewerAppImage(run, """{"AutoInstallUpdates": true}""");
        var app = run.Start("--tray");
        Assert.True(ClipFrogRun.WaitFor(() => File.Exists(marker)), "The update was not installed.");
        Assert.True(app.WaitForExit(20000), "The old instance did not quit.");

        // The second start has no APPIMAGE and turns on ShowUpdatePopup, and it must show the
        // Update / Later prompt instead of installing.
        run.Environment.Remove("APPIMAGE");
        File.WriteAllText(run.SettingsPath, """{"AutoInstallUpdates": true, "ShowUpdatePopup": true}""");
        run.Start("--tray");
        Assert.True(ClipFrogRun.WaitFor(() => run.VisibleWindowNames().Contains("ClipFrog update")), "No Update / Later prompt.");

        // Over a capture in progress the install is asked for, not done at once.
        Assert.Equal(0, run.Run("--quit").ExitCode);
        // The marker is removed so that any fresh install over the capture would make it reappear.
        File.Delete(marker);
        run.Environment["APPIMAGE"] = appImage;
        run.Environment["CLIPFROG_SELECTION"] = "100,100,401,301";
        File.WriteAllText(run.SettingsPath, """{"AutoInstallUpdates": true}""");
        app = run.Start("--capture-image");
        Assert.True(run.WaitForTrace("selection finished"), run.Trace);
        Assert.True(ClipFrogRun.WaitFor(() => run.VisibleWindowNames().Contains("ClipFrog update")), "No Update / Later prompt over the capture.");
        // Neither the marker nor an exit may appear, since the install has to wait on the prompt.
        Assert.False(File.Exists(marker) || app.HasExited, "The update quit over the capture.");
    }

    /// <summary>A feed offering 99.0.0 whose AppImage touches a marker; the program runs from an older AppImage.</summary>
    private static (string AppImage, string Marker, string Script) NewerAppImage(ClipFrogRun run, string settings)
    {
        var site = Path.Combine(run.Root, "site", "clipfrog");
        Directory.CreateDirectory(site);
        var marker = Path.Combine(run.Root, "new-started");
        // The first test compares this exact text with the installed file.
        var script = $"#!/bin/sh\ntouch '{marker}'\n";
        File.WriteAllText(Path.Combine(site, "ClipFrog-x86_64.AppImage"), script);
        File.WriteAllText(Path.Combine(site, "latest.json"), """{"version": "99.0.0", "notes": "", "appImageUrl": "ClipFrog-x86_64.AppImage"}""");
        // The parent folder is served, so the feed and AppImage sit under a "clipfrog" path.
        run.ServeDownloads(Path.GetDirectoryName(site)!);
        var appImage = Path.Combine(run.Root, "ClipFrog.AppImage");
        File.WriteAllText(appImage, "old");
        run.Environment["APPIMAGE"] = appImage;
        Directory.CreateDirectory(Path.Combine(run.ConfigHome, "ClipFrog"));
        File.WriteAllText(run.SettingsPath, settings);
        return (appImage, marker, script);
    }

    private string Xdotool(params string[] args)
    {
        var process = DesktopHost.Spawn("xdotool", args, new Dictionary<string, string> { ["DISPLAY"] = host.Display });
        // All output is read before WaitForExit, so a full pipe cannot block xdotool.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}

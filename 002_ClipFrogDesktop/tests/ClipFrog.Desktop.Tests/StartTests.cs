using System.Text.Json;
using ClipFrog.Desktop.Services;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Tests;

/// <summary>Start, single instance, tray, Settings, start at login and quit, on the built program.</summary>
[Collection("desktop")]
public sealed class StartTests(DesktopHost host)
{
    // Offsets of Settings' controls from its left edge and bottom once scrolled to its end (no tray notice).
    private static readonly (int FromLeft, int FromBottom) Save = (467, 38), Quit = (186, 38), Reset = (448, 219),
        Fps = (340, 753), Scale = (340, 713), Login = (46, 529);

    [Fact]
    public void HelpAndVersionAnswerAndVersionNamesTheRunningInstance()
    {
        using var run = new ClipFrogRun(host);
        var help = run.Run("--help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("--capture-image", help.Output);

        Assert.DoesNotContain("Running instance", run.Run("--version").Output);
        run.StartResident("--tray");
        Assert.True(ClipFrogRun.WaitFor(() => run.Run("--version").Output.Contains("Running instance: ClipFrog " + AppVersion.Build)));
    }

    [Fact]
    public void WithoutATrayHostSettingsShowsAndStaysWhenClosed()
    {
        using var run = new ClipFrogRun(host);
        var resident = run.StartResident("--tray");

        // No tray to reopen it from: the tray start shows Settings after all, and closing it does not hide it.
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is not null));
        DesktopInput.RequestClose(host, DesktopInput.FindSettings(host)!);
        Thread.Sleep(1000);
        Assert.NotNull(DesktopInput.FindSettings(host));
        Assert.False(resident.HasExited);
    }

    [Fact]
    public void SecondLaunchesReachTheRunningInstanceAndADifferentBuildReplacesIt()
    {
        using var run = new ClipFrogRun(host);
        using var tray = new TrayHost(host);
        var resident = run.StartResident("--tray");
        Thread.Sleep(1500);
        Assert.Null(DesktopInput.FindSettings(host));

        Assert.Equal(0, run.Run("--settings").ExitCode);
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is not null));
        DesktopInput.RequestClose(host, DesktopInput.FindSettings(host)!);
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is null));
        Assert.Equal(0, run.Run().ExitCode);
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is not null));

        Assert.Equal(0, run.Run("--quit").ExitCode);
        Assert.True(resident.WaitForExit(10000));
        Assert.False(File.Exists(run.SocketPath));

        // A newer copy asks the running one for its build and, as it differs, has it step down.
        resident = run.StartResident("--tray");
        var saved = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", run.RuntimeDir);
        try
        {
            var running = LinuxInstanceChannel.QueryBuild(1500);
            Assert.Equal(AppVersion.Build, running);
            Assert.True(InstanceHandshake.ShouldReplace(running!, "99.0.0+newer", LaunchAction.Show));
            Assert.True(LinuxInstanceChannel.StopRunning(8000));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", saved);
        }

        Assert.True(resident.WaitForExit(10000));
    }

    [Fact]
    public void TrayIconCarriesTheChordsAndItsMenuOpensSettingsAndTheClipsFolderAndQuits()
    {
        using var run = new ClipFrogRun(host);
        using var tray = new TrayHost(host);
        var opened = Path.Combine(run.Root, "opened.txt");
        var bin = Directory.CreateDirectory(Path.Combine(run.Root, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        run.Environment["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
        var resident = run.StartResident("--tray");

        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.HasTrayItem(host)));
        Assert.Contains("Image: Ctrl+Shift+A", DesktopInput.TrayTitle(host));
        Assert.Contains("Motion: Ctrl+Shift+R", DesktopInput.TrayTitle(host));

        DesktopInput.ClickTrayIcon(host);
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is not null));
        DesktopInput.RequestClose(host, DesktopInput.FindSettings(host)!);
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is null));
        Assert.False(resident.HasExited);

        DesktopInput.ClickTrayMenu(host, "Settings…");
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is not null));

        DesktopInput.ClickTrayMenu(host, "Open clips folder");
        Assert.True(ClipFrogRun.WaitFor(() => File.Exists(opened)));
        Assert.Equal(Path.Combine(run.DataHome, "ClipFrog", "clips"), File.ReadAllText(opened).Trim());

        DesktopInput.ClickTrayMenu(host, "Quit ClipFrog");
        Assert.True(resident.WaitForExit(10000));
        Assert.False(File.Exists(run.SocketPath));
    }

    [Fact]
    public void SettingsSaveWritesEveryValueBroughtIntoRangeAndARestartReadsThemBack()
    {
        using var run = new ClipFrogRun(host);
        using var tray = new TrayHost(host);
        var saved = new Dictionary<string, object>
        {
            ["ImageHotkey"] = "Ctrl+Alt+1", ["MotionHotkey"] = "Super+F9", ["MotionOutput"] = "mp4",
            ["MaxDurationSeconds"] = 5, ["Fps"] = 24, ["ScaleWidth"] = 480, ["CaptureCursor"] = false,
            ["AutoDeleteTempFiles"] = false, ["CheckForUpdatesOnStartup"] = false, ["AutoInstallUpdates"] = true,
            ["ShowUpdatePopup"] = false, ["SaveFolder"] = Path.Combine(run.Root, "saves"), ["ChromeColor"] = "#123456",
        };
        run.WriteSettings(saved);
        var resident = run.StartResident();
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is not null));

        // Chords are read from the keys pressed in their boxes at the top, Enter and the text box's own Ctrl+Z among them.
        Thread.Sleep(1000);
        var top = DesktopInput.Geometry(host, DesktopInput.FindSettings(host)!);
        DesktopInput.Xdotool(host, "mousemove", $"{top["X"] + 340}", $"{top["Y"] + 180}", "click", "1", "sleep", "0.3", "key", "ctrl+Return");
        DesktopInput.Xdotool(host, "mousemove", $"{top["X"] + 340}", $"{top["Y"] + 220}", "click", "1", "sleep", "0.3", "key", "ctrl+shift+1", "ctrl+z");
        (saved["ImageHotkey"], saved["MotionHotkey"]) = ("Ctrl+Enter", "Ctrl+Z");

        // Save as loaded: every other value comes back as it was.
        DesktopInput.ClickSettings(host, Save);
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is null), "Save did not hide Settings.");
        var written = run.ReadSettings();
        foreach (var (key, value) in saved)
        {
            Assert.Equal(JsonSerializer.Serialize(value), JsonSerializer.Serialize(written.GetProperty(key)));
        }

        // Typed values out of range are brought into range; Reset puts the default colour back.
        DesktopInput.ClickTrayMenu(host, "Settings…");
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is not null));
        foreach (var (box, text) in new[] { (Fps, "500"), (Scale, "5") })
        {
            DesktopInput.ClickSettings(host, box);
            DesktopInput.Xdotool(host, "key", "ctrl+a");
            DesktopInput.Xdotool(host, "type", text);
        }

        DesktopInput.ClickSettings(host, Reset);
        DesktopInput.ClickSettings(host, Save);
        Assert.True(ClipFrogRun.WaitFor(() => run.ReadSettings().GetProperty("Fps").GetInt32() == 60));
        written = run.ReadSettings();
        Assert.Equal(64, written.GetProperty("ScaleWidth").GetInt32());
        Assert.Equal("#8CD154", written.GetProperty("ChromeColor").GetString());

        // A restart reads the saved file back.
        Assert.Equal(0, run.Run("--quit").ExitCode);
        Assert.True(resident.WaitForExit(10000));
        run.StartResident("--tray");
        Assert.Equal(0, run.Run("--settings").ExitCode);
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is not null));
        DesktopInput.ClickSettings(host, Save);
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is null));
        Assert.Equal(written.GetRawText(), run.ReadSettings().GetRawText());
    }

    [Fact]
    public void StartAtLoginWritesAndRemovesTheAutostartEntryAndAStaleOneIsRepaired()
    {
        using var run = new ClipFrogRun(host);
        using var tray = new TrayHost(host);
        var entry = Path.Combine(run.ConfigHome, "autostart", LinuxLauncher.DesktopFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
        File.WriteAllText(entry, "[Desktop Entry]\nType=Application\nExec=/nonexistent/clipfrog --tray\n");

        var resident = run.StartResident();
        Assert.True(ClipFrogRun.WaitFor(() => File.ReadAllText(entry).Contains("Exec=" + ClipFrogRun.AppPath + " --tray")));
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is not null));

        // The box shows the entry: saving as shown keeps it; unticking and saving removes it.
        DesktopInput.ClickSettings(host, Save);
        Assert.True(ClipFrogRun.WaitFor(() => File.Exists(run.SettingsPath)));
        Assert.True(run.ReadSettings().GetProperty("StartAtLogin").GetBoolean());
        Assert.True(File.Exists(entry));

        DesktopInput.ClickTrayMenu(host, "Settings…");
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is not null));
        DesktopInput.ClickSettings(host, Login);
        DesktopInput.ClickSettings(host, Save);
        Assert.True(ClipFrogRun.WaitFor(() => !File.Exists(entry)));

        // Quit in Settings ends the program and removes its socket.
        DesktopInput.ClickTrayMenu(host, "Settings…");
        Assert.True(ClipFrogRun.WaitFor(() => DesktopInput.FindSettings(host) is not null));
        DesktopInput.ClickSettings(host, Quit);
        Assert.True(resident.WaitForExit(10000));
        Assert.False(File.Exists(run.SocketPath));
    }
}

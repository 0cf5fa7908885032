namespace ClipFrog.Desktop.Tests;

[Collection("desktop")]
public sealed class GlobalHotkeyTests(DesktopHost host)
{
    [Fact]
    public void HeldImageChordStartsOneImageCapture()
    {
        using var run = Resident("Ctrl+Shift+A", "Ctrl+Shift+M");
        Assert.True(run.WaitForTrace("hotkeys registered"), run.Trace);

        Xdotool("keydown", "ctrl+shift+a");
        Thread.Sleep(1500);
        Xdotool("keyup", "ctrl+shift+a");

        // Presses reach the program in order: once the first started the capture, the rest follow at once.
        Assert.True(run.WaitForTrace("capture start Image"), run.Trace);
        Thread.Sleep(1500);
        Assert.Single(run.Trace.Split('\n'), line => line == "hotkey image");
    }

    [Fact]
    public void ChordAnotherClientHoldsIsNamedAndTheOtherChordStillFires()
    {
        using var holder = Resident("Ctrl+Shift+B", "Ctrl+Shift+1");
        Assert.True(holder.WaitForTrace("hotkeys registered"), holder.Trace);

        using var run = Resident("Ctrl+Shift+B", "Ctrl+Shift+N");
        Assert.True(run.WaitForTrace("hotkeys Already taken: Ctrl+Shift+B."), run.Trace);

        Xdotool("key", "ctrl+shift+n");
        Assert.True(run.WaitForTrace("capture start Motion"), run.Trace);
    }

    private ClipFrogRun Resident(string image, string motion)
    {
        var run = new ClipFrogRun(host);
        Directory.CreateDirectory(Path.Combine(run.ConfigHome, "ClipFrog"));
        File.WriteAllText(
            run.SettingsPath,
            $$"""{"ImageHotkey":"{{image}}","MotionHotkey":"{{motion}}"}""");
        run.StartResident("--tray");
        return run;
    }

    private void Xdotool(string command, string chord) =>
        DesktopHost.Spawn("xdotool", [command, chord], new Dictionary<string, string> { ["DISPLAY"] = host.Display }).WaitForExit();
}

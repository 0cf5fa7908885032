namespace ClipFrog.Desktop.Tests;

[Collection("desktop")]
public sealed class StartTests(DesktopHost host)
{
    [Fact]
    public void HelpAndVersionAnswerAndVersionNamesTheRunningInstance()
    {
        using var run = new ClipFrogRun(host);
        var help = run.Run("--help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("--capture-image", help.Output);

        Assert.DoesNotContain("Running instance", run.Run("--version").Output);
        run.StartResident("--tray");
        var version = run.Run("--version");
        Assert.Equal(0, version.ExitCode);
        Assert.Contains("Running instance: ClipFrog " + ClippingTool.Services.AppVersion.Build, version.Output);
    }
}

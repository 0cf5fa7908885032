/*
 * Checks the pure rules behind the instance handshake, version comparison and autostart desktop
 * entries, each with fixed strings and no real processes or files.
 */
using ClippingTool.Services;

namespace ClippingTool.Core.Tests;

/// <summary>Rules that the start, the single instance and autostart rest on.</summary>
public sealed class InstanceRulesTests
{
    [Fact]
    public void HandshakeCarriesTheBuildAndADifferentBuildReplacesUnlessQuitting()
    {
        // A reply carrying a build parses back without its trailing newline; a bare "ok" yields an
        // empty build.
        Assert.Equal("0.6.2+abc1234", InstanceHandshake.ParseReply(InstanceHandshake.Reply("0.6.2+abc1234") + "\n"));
        Assert.Equal("", InstanceHandshake.ParseReply("ok"));
        // A different build replaces the running instance, the same build does not, and Quit never
        // replaces.
        Assert.True(InstanceHandshake.ShouldReplace("0.6.1", "0.6.2", LaunchAction.Show));
        Assert.False(InstanceHandshake.ShouldReplace("0.6.2", "0.6.2", LaunchAction.CaptureImage));
        Assert.False(InstanceHandshake.ShouldReplace("0.6.1", "0.6.2", LaunchAction.Quit));
        // The commit part after + is cut to seven characters: abc1234def5678 becomes abc1234.
        Assert.Equal("0.6.2+abc1234", AppVersion.ShortBuild("0.6.2+abc1234def5678"));
        // Pre-release and build suffixes are ignored, so 0.7.0 is newer than 0.6.2; an equal or
        // unparsable version is not newer.
        Assert.True(AppVersion.IsNewer("0.7.0-pre.3+sha", new Version(0, 6, 2)));
        Assert.False(AppVersion.IsNewer("0.6.2", new Version(0, 6, 2)));
        Assert.False(AppVersion.IsNewer("latest", new Version(0, 6, 2)));
    }

    [Fact]
    public void AutostartExecQuotingRoundTripsAndStaleProgramsAreFound()
    {
        // A path with spaces and a percent sign must survive quoting into an Exec line and back.
        const string path = "/home/a b/Apps/ClipFrog 100%.AppImage";
        var exec = LinuxDesktopEntry.QuoteExecArg(path) + " --tray";
        Assert.Equal(path, LinuxDesktopEntry.ExecProgram(exec));
        Assert.Equal("/usr/bin/clipfrog", LinuxDesktopEntry.ExecProgram("/usr/bin/clipfrog --tray"));
        // A single quote becomes close-quote, escaped quote, reopen.
        Assert.Equal("'it'\\''s'", LinuxDesktopEntry.ShellQuote("it's"));

        // A program under a /tmp/.mount_ folder counts as stale even when the file check says it
        // exists; a missing file or blank line is stale, a bare command name is not.
        Assert.True(LinuxDesktopEntry.IsStaleExec("/tmp/.mount_ClipFrXYZ/usr/bin/clipfrog --tray", _ => true));
        Assert.True(LinuxDesktopEntry.IsStaleExec("/opt/gone/clipfrog --tray", _ => false));
        Assert.True(LinuxDesktopEntry.IsStaleExec(" ", _ => true));
        Assert.False(LinuxDesktopEntry.IsStaleExec(exec, p => p == path));
        Assert.False(LinuxDesktopEntry.IsStaleExec("clipfrog --tray", _ => false));
    }
}

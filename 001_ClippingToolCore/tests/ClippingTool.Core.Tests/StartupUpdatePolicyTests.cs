/*
 * Checks StartupUpdatePolicy.Decide over six combinations of its four flags.
 */
using ClippingTool.Services;

namespace ClippingTool.Core.Tests;

public sealed class StartupUpdatePolicyTests
{
    [Fact]
    public void NewerBuildInstallsWhenItCanOtherwisePromptsOrStaysQuiet()
    {
        // With the first flag false nothing happens; with first, second and fourth true and third
        // false it installs, and when not installing, a true third flag prompts and otherwise
        // nothing happens.
        Assert.Equal(StartupUpdateAction.None, StartupUpdatePolicy.Decide(false, true, true, true));
        Assert.Equal(StartupUpdateAction.AutoInstall, StartupUpdatePolicy.Decide(true, true, false, true));
        Assert.Equal(StartupUpdateAction.Prompt, StartupUpdatePolicy.Decide(true, true, true, false));
        Assert.Equal(StartupUpdateAction.None, StartupUpdatePolicy.Decide(true, true, false, false));
        Assert.Equal(StartupUpdateAction.Prompt, StartupUpdatePolicy.Decide(true, false, true, true));
        Assert.Equal(StartupUpdateAction.None, StartupUpdatePolicy.Decide(true, false, false, true));
    }
}

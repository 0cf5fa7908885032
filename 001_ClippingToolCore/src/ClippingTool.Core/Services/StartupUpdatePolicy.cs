/*
 * Decides what start-up does when the feed offers a newer build, and builds the text of the update
 * prompt. Decide depends only on its flags, while QuietInstallSupported supplies the last of them
 * from whether this process runs from an AppImage.
 */
namespace ClippingTool.Services;

public enum StartupUpdateAction
{
    None,
    AutoInstall,
    Prompt,
}

/// <summary>What the start-up update check does with a newer build.</summary>
public static class StartupUpdatePolicy
{
    /// <summary>Only an AppImage can replace itself without a package manager.</summary>
    public static bool QuietInstallSupported => UpdateService.CurrentLinuxAppImage is not null;

    public static StartupUpdateAction Decide(bool updateAvailable, bool autoInstall, bool showPopupWhenNotAuto, bool quietInstallSupported)
    {
        if (!updateAvailable)
        {
            return StartupUpdateAction.None;
        }

        // A quiet install needs both the setting and an AppImage; otherwise the popup setting
        // decides, e.g. auto-install on, no AppImage and popup off gives None.
        if (autoInstall && quietInstallSupported)
        {
            return StartupUpdateAction.AutoInstall;
        }

        return showPopupWhenNotAuto ? StartupUpdateAction.Prompt : StartupUpdateAction.None;
    }

    public static string PromptMessage(UpdateFeed feed)
    {
        ArgumentNullException.ThrowIfNull(feed);
        var text = $"ClipFrog {feed.Version} is available (this is {AppVersion.Informational}).";
        // Release notes follow a blank line only when they are not blank.
        return string.IsNullOrWhiteSpace(feed.Notes) ? text : text + "\n\n" + feed.Notes.Trim();
    }
}

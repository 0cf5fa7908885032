using System;

namespace ClippingTool.Services;

/// <summary>
/// Wire rules for the single-instance handshake: when a launched binary finds
/// a socket owner, it asks the running instance for its build version over the
/// <c>hello</c> request — and when that build differs from its own, it asks the
/// owner to step down so the new binary can take over. Kept free of any socket,
/// process or UI types so the replacement policy is unit-testable.
/// </summary>
public static class InstanceHandshake
{
    /// <summary>
    /// "What build are you?" — answered with one line by any instance that owns
    /// the channel, so a newer binary learns what it is replacing.
    /// </summary>
    public const string Hello = "hello";

    /// <summary>The answer to <see cref="Hello"/> — carries one build version.</summary>
    public static string Reply(string build) => "build " + build;

    /// <summary>
    /// Build carried by a hello reply, or <c>""</c> if the line is something
    /// else entirely.
    /// </summary>
    public static string ParseReply(string? reply)
    {
        string line = reply?.Trim() ?? "";
        return line.StartsWith("build ", StringComparison.Ordinal) ? line[6..].Trim() : "";
    }

    /// <summary>
    /// Whether an owner running <paramref name="runningBuild" /> should be
    /// replaced by a newcomer of build <paramref name="ownBuild" />. A newcomer
    /// carrying <see cref="LaunchAction.Quit"/> is telling the owner to leave,
    /// so it never replaces it.
    /// </summary>
    public static bool ShouldReplace(string runningBuild, string ownBuild, LaunchAction action) =>
        action != LaunchAction.Quit
        && !string.Equals(runningBuild, ownBuild, StringComparison.Ordinal);
}

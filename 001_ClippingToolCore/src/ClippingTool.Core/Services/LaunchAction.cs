/*
 * Converts between command-line arguments, single text lines and LaunchAction values. Parse is the
 * one reader: StartsHidden and FromWire both go through it, and ToWire emits tokens that Parse
 * accepts, so capture actions and Quit round-trip unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClippingTool.Services;

/// <summary>What a launch asks of ClipFrog. Show is a plain launch, Exit a newer build asking the running one to step down, Unknown a line the channel does not know.</summary>
public enum LaunchAction
{
    None,
    CaptureImage,
    CaptureMotion,
    ShowSettings,
    Quit,
    Show,
    Exit,
    Unknown,
}

public static class LaunchCommand
{
    public static LaunchAction Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        foreach (string arg in args)
        {
            // Each argument is trimmed, stripped of leading dashes and slashes, and lowercased, so
            // "--Image" and "/image" match alike. The first recognized argument wins, unknown ones
            // are skipped, and "show" maps to ShowSettings, not Show.
            switch (arg.Trim().TrimStart('-', '/').ToLowerInvariant())
            {
                case "capture-image":
                case "image": return LaunchAction.CaptureImage;
                case "capture-motion":
                case "motion": return LaunchAction.CaptureMotion;
                case "settings":
                case "show": return LaunchAction.ShowSettings;
                case "quit": return LaunchAction.Quit;
            }
        }
        return LaunchAction.None;
    }

    public static bool StartsHidden(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The tray flag is compared whole and untrimmed, so "-tray" or " --tray" do not count,
        // while a capture launch starts hidden even without it.
        bool startsHidden = args.Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase)
            || string.Equals(a, "/tray", StringComparison.OrdinalIgnoreCase));
        if (!startsHidden)
        {
            var action = Parse(args);
            startsHidden = action is LaunchAction.CaptureImage or LaunchAction.CaptureMotion;
        }
        return startsHidden;
    }

    /// <summary>
    /// Exit goes out as "quit", and None, Show, ShowSettings and Unknown all go out as "settings".
    /// </summary>
    public static string ToWire(LaunchAction action) => action switch
    {
        LaunchAction.CaptureImage => "capture-image",
        LaunchAction.CaptureMotion => "capture-motion",
        LaunchAction.Quit or LaunchAction.Exit => "quit",
        _ => "settings",
    };

    /// <summary>
    /// Blank lines read as None and unrecognized lines as Unknown; Parse never yields Show or Exit,
    /// so neither can come from here.
    /// </summary>
    public static LaunchAction FromWire(string line) =>
        string.IsNullOrWhiteSpace(line) ? LaunchAction.None
            : Parse(new[] { line }) is var action && action != LaunchAction.None ? action : LaunchAction.Unknown;
}

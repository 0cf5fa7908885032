using System;
using System.Collections.Generic;
using System.IO;

namespace ClippingTool.Services;

public readonly record struct LinuxClipboardCommand(string FileName, string Arguments);

/// <summary>
/// Copying a clip must put it on the system clipboard so it can be pasted
/// elsewhere. Selection ownership is held by a process, so the clipboard tool
/// has to stay running to serve the paste — which is why this names the tool
/// to run deliberately.
/// </summary>
public static class LinuxClipboardPlan
{
    /// <summary>What to say when no tool can hold the clipboard.</summary>
    public const string MissingToolMessage =
        "Could not copy. Install wl-clipboard (Wayland) or xclip (X11) so ClipFrog can use the clipboard. "
        + "Arch / CachyOS: sudo pacman -S --needed wl-clipboard xclip";

    /// <summary>The representation a saved clip is offered as.</summary>
    public static string OfferType(string path) =>
        string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase)
            ? "image/png"
            : "text/uri-list";

    /// <summary>
    /// Tools to try, in order, for this session. When both a Wayland and an X
    /// display are present, both tools are listed so a failed attempt can fall
    /// back to the other.
    /// </summary>
    public static IReadOnlyList<LinuxClipboardCommand> Commands(LinuxDesktopSession session, string mime, Func<string, bool> hasCommand)
    {
        ArgumentNullException.ThrowIfNull(hasCommand);
        var commands = new List<LinuxClipboardCommand>();
        // wl-copy is listed first, so it is tried before xclip. A whitespace-only WaylandDisplay
        // counts as absent.
        if (!string.IsNullOrWhiteSpace(session.WaylandDisplay) && hasCommand("wl-copy"))
            commands.Add(new LinuxClipboardCommand("wl-copy", "--type " + mime));
        // Listed only when the xclip command is reported available, so a session with an X display
        // can still get no entry here.
        if (session.HasXDisplay && hasCommand("xclip"))
            commands.Add(new LinuxClipboardCommand("xclip", "-selection clipboard -t " + mime + " -i"));
        // Empty when no display in the session has its tool available.
        return commands;
    }
}

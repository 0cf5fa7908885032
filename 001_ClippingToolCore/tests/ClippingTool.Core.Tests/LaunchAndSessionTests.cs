/*
 * Checks how launch actions cross the wire between instances and how LinuxDesktopSession reads the
 * session from the values it is given.
 */
using ClippingTool.Services;

namespace ClippingTool.Core.Tests;

public sealed class LaunchAndSessionTests
{
    [Fact]
    public void LaunchActionsCrossTheWireAsThePeerUnderstandsThem()
    {
        // These four actions survive the round trip unchanged.
        foreach (var action in new[] { LaunchAction.CaptureImage, LaunchAction.CaptureMotion, LaunchAction.Quit, LaunchAction.ShowSettings })
        {
            Assert.Equal(action, LaunchCommand.FromWire(LaunchCommand.ToWire(action)));
        }

        // Exit arrives as Quit, and Show as ShowSettings.
        Assert.Equal(LaunchAction.Quit, LaunchCommand.FromWire(LaunchCommand.ToWire(LaunchAction.Exit)));
        Assert.Equal(LaunchAction.ShowSettings, LaunchCommand.FromWire(LaunchCommand.ToWire(LaunchAction.Show)));
        // An unknown word is Unknown, while a blank line is None.
        Assert.Equal(LaunchAction.Unknown, LaunchCommand.FromWire("reboot"));
        Assert.Equal(LaunchAction.None, LaunchCommand.FromWire(" "));
        // Only a capture argument starts without showing a window; --settings does not.
        Assert.True(LaunchCommand.StartsHidden(["--capture-motion"]));
        Assert.False(LaunchCommand.StartsHidden(["--settings"]));
    }

    [Fact]
    public void SessionIsReadFromTheGivenVariables()
    {
        // Arguments in order: an X display, a Wayland display, a session type and a desktop list.
        var kde = new LinuxDesktopSession(":0", "wayland-0", "wayland", "KDE");
        Assert.Equal((true, true, false, true), (kde.IsWayland, kde.IsKde, kde.IsGnome, kde.HasXDisplay));
        Assert.Equal("KDE on Wayland", kde.CompositorLabel);

        // The desktop list is colon-separated, so "ubuntu:GNOME" counts as GNOME; a null X display
        // means none.
        var gnome = new LinuxDesktopSession(null, "wayland-0", null, "ubuntu:GNOME");
        Assert.Equal((true, false, true, false), (gnome.IsWayland, gnome.IsKde, gnome.IsGnome, gnome.HasXDisplay));

        // A session type of x11 wins over a set Wayland display; an empty desktop list gives the
        // unknown label.
        var x11 = new LinuxDesktopSession(":99", "wayland-0", "x11", "");
        Assert.Equal((false, true), (x11.IsWayland, x11.HasXDisplay));
        Assert.Equal("an unknown desktop on X11", x11.CompositorLabel);
    }
}

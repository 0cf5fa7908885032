/*
 * Checks HotkeySpec's modifier rule, its display text and the trigger text it builds for the
 * portal, and that display text parses back to the same chord.
 */
using ClippingTool.Models;

namespace ClippingTool.Core.Tests;

public sealed class HotkeySpecTests
{
    [Fact]
    public void AModifierIsRequiredExceptForPrintScreen()
    {
        // A letter with no modifier is refused, whether built from a key or parsed.
        Assert.False(HotkeySpec.TryFromKey(HotkeyKey.A, HotkeyModifiers.None, out _));
        Assert.False(HotkeySpec.TryParse("Q", out _));

        // PrintScreen alone is the one key accepted without a modifier, and its display text
        // round-trips.
        Assert.True(HotkeySpec.TryFromKey(HotkeyKey.PrintScreen, HotkeyModifiers.None, out var print));
        Assert.True(HotkeySpec.TryParse(print.ToDisplay(), out var read));
        Assert.Equal(print, read);

        Assert.True(HotkeySpec.TryFromKey(HotkeyKey.A, HotkeyModifiers.Shift | HotkeyModifiers.Control, out var chord));
        // Display order is fixed, Ctrl before Shift, whatever order the flags are combined in.
        Assert.Equal("Ctrl+Shift+A", chord.ToDisplay());
    }

    [Fact]
    public void DisplayTextParsesBackToTheSameChord()
    {
        Assert.True(HotkeySpec.TryFromKey(HotkeyKey.D7, HotkeyModifiers.Win | HotkeyModifiers.Alt, out var chord));
        Assert.Equal("Alt+Super+7", chord.ToDisplay());
        // Parsing trims spaces, ignores case and accepts WIN for the Super modifier.
        Assert.True(HotkeySpec.TryParse(" alt + WIN + 7 ", out var read));
        Assert.Equal(chord, read);
        // Two keys, or modifiers without a key, are refused.
        Assert.False(HotkeySpec.TryParse("Ctrl+A+B", out _));
        Assert.False(HotkeySpec.TryParse("Ctrl+Shift", out _));
        Assert.Equal("", default(HotkeySpec).ToDisplay());
    }

    /// <summary>
    /// Trigger text uses upper-case modifier names with LOGO for Super, and key names such as
    /// lower-case letters, Print and space.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Shift+A", "CTRL+SHIFT+a")]
    [InlineData("Super+PrintScreen", "LOGO+Print")]
    [InlineData("Alt+Shift+7", "SHIFT+ALT+7")]
    [InlineData("Ctrl+F12", "CTRL+F12")]
    [InlineData("Ctrl+Space", "CTRL+space")]
    public void PortalTriggerUsesTheShortcutsSpecNames(string display, string trigger)
    {
        Assert.True(HotkeySpec.TryParse(display, out var spec));
        Assert.Equal(trigger, spec.ToPortalTrigger());
    }
}

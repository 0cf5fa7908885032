/*
 * Models a global hotkey as one key plus modifier flags and converts it between settings text such
 * as "Ctrl+Shift+A" and the portal trigger syntax. TryParse splits the text on '+', maps modifier
 * words to flags and takes at most one key, then defers to TryFromKey for the modifier rule.
 * ToDisplay and ToPortalTrigger both go through Join, which writes modifiers in a fixed order, so
 * output is canonical whatever order the input used.
 */
namespace ClippingTool.Models;

/// <summary>Keys a global hotkey can use. Each run (letters, digits, F keys) is contiguous.</summary>
public enum HotkeyKey
{
    None,
    /// <summary>
    /// The conversions compute letters and digits as offsets from A and D0, so a member inserted
    /// inside a run would shift every later mapping.
    /// </summary>
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    D0, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    PrintScreen,
    Space,
    Enter,
    NumpadEnter,
    Escape,
    Tab,
}

[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
    Win = 8,
    /// <summary>
    /// Super shares Win's bit, so "win", "super" and "meta" all set and test the same flag.
    /// </summary>
    Super = Win,
}

/// <summary>
/// A global hotkey chord. <see cref="ToDisplay"/> is the text stored in the
/// settings and shown in Settings; <see cref="TryParse"/> reads it back.
/// </summary>
public readonly record struct HotkeySpec(HotkeyKey Key, HotkeyModifiers Modifiers)
{
    /// <summary>A modifier is required, except Print Screen.</summary>
    public static bool TryFromKey(HotkeyKey key, HotkeyModifiers modifiers, out HotkeySpec spec)
    {
        spec = default;
        // A bare key is rejected unless it is Print Screen, e.g. "A" alone fails while
        // "PrintScreen" alone succeeds.
        if (key == HotkeyKey.None || (modifiers == HotkeyModifiers.None && key != HotkeyKey.PrintScreen))
        {
            return false;
        }

        spec = new HotkeySpec(key, modifiers);
        return true;
    }

    public static bool TryParse(string? text, out HotkeySpec spec)
    {
        spec = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var modifiers = HotkeyModifiers.None;
        var key = HotkeyKey.None;
        // Trimming and dropping empty parts let " ctrl + a " and "Ctrl++A" parse; a repeated
        // modifier just sets its bit again.
        foreach (var part in text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control":
                    modifiers |= HotkeyModifiers.Control;
                    break;
                case "shift":
                    modifiers |= HotkeyModifiers.Shift;
                    break;
                case "alt":
                    modifiers |= HotkeyModifiers.Alt;
                    break;
                case "super" or "win" or "meta":
                    modifiers |= HotkeyModifiers.Super;
                    break;
                default:
                    // A second key token or an unknown name fails the whole parse, e.g.
                    // "Ctrl+A+B".
                    if (key != HotkeyKey.None || !TryParseKey(part, out key))
                    {
                        return false;
                    }

                    break;
            }
        }

        return TryFromKey(key, modifiers, out spec);
    }

    /// <summary>
    /// Digits display as "0".."9" rather than the enum names, e.g. Control|Shift with D5 gives
    /// "Ctrl+Shift+5".
    /// </summary>
    public string ToDisplay() => Join(
        ["Ctrl", "Shift", "Alt", "Super"],
        Key is >= HotkeyKey.D0 and <= HotkeyKey.D9 ? ((char)('0' + (Key - HotkeyKey.D0))).ToString() : Key.ToString());

    /// <summary>The chord in the XDG shortcuts trigger syntax of the GlobalShortcuts portal, e.g. <c>CTRL+SHIFT+a</c>, <c>LOGO+Print</c>.</summary>
    public string ToPortalTrigger() => Join(
        ["CTRL", "SHIFT", "ALT", "LOGO"],
        Key switch
        {
            >= HotkeyKey.A and <= HotkeyKey.Z => ((char)('a' + (Key - HotkeyKey.A))).ToString(),
            >= HotkeyKey.D0 and <= HotkeyKey.D9 => ((char)('0' + (Key - HotkeyKey.D0))).ToString(),
            HotkeyKey.PrintScreen => "Print",
            HotkeyKey.Space => "space",
            HotkeyKey.Enter => "Return",
            HotkeyKey.NumpadEnter => "KP_Enter",
            _ => Key.ToString(),
        });

    /// <summary>The modifiers' names (Control, Shift, Alt, Super order) and the key's, joined by '+'; "" for no key.</summary>
    private string Join(string[] modifierNames, string keyName)
    {
        if (Key == HotkeyKey.None)
        {
            return "";
        }

        var modifiers = Modifiers;
        HotkeyModifiers[] order = [HotkeyModifiers.Control, HotkeyModifiers.Shift, HotkeyModifiers.Alt, HotkeyModifiers.Super];
        // Each set flag yields its name and each clear one null; OfType drops the nulls and the
        // key name is appended, e.g. Shift|Control with A gives "Ctrl+Shift+A".
        return string.Join('+', order.Select((flag, i) => modifiers.HasFlag(flag) ? modifierNames[i] : null).OfType<string>().Append(keyName));
    }

    private static bool TryParseKey(string name, out HotkeyKey key)
    {
        if (name.Length == 1 && char.IsAsciiDigit(name[0]))
        {
            // A single digit maps by offset, e.g. "7" gives D7.
            key = HotkeyKey.D0 + (name[0] - '0');
            return true;
        }

        // Text starting with a digit is refused here, so numeric strings like "12" cannot select
        // an enum member by value; "None" is refused as well.
        return Enum.TryParse(name, ignoreCase: true, out key) && key != HotkeyKey.None && !char.IsAsciiDigit(name[0]);
    }
}

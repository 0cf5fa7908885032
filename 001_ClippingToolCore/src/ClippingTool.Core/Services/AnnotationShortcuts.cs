using System;

namespace ClippingTool.Services;

/// <summary>
/// Shortcuts while annotating: Ctrl+C copy, Ctrl+S save, Ctrl+Z undo,
/// Escape cancel. Plain letters stay available to tools — never fire without Control.
/// </summary>
public static class AnnotationShortcuts
{
    public static AnnotationShortcut Resolve(
        string? key,
        string? physicalKey,
        bool control,
        bool shift,
        bool alt,
        bool meta,
        bool editingText,
        bool selecting)
    {
        // Escape is checked first so it cancels regardless of modifiers, text editing or
        // selection.
        if (string.Equals(key, "Escape", StringComparison.Ordinal))
        {
            return AnnotationShortcut.Cancel;
        }

        // Exactly Control is required; any extra modifier, text editing or an active selection
        // yields None.
        if (editingText || selecting || !control || shift || alt || meta)
        {
            return AnnotationShortcut.None;
        }

        // The logical key wins. The physical key is used only when the logical name is not a
        // single ASCII letter.
        var letter = Letter(key) ?? Letter(physicalKey);
        return letter switch
        {
            'C' => AnnotationShortcut.Copy,
            'S' => AnnotationShortcut.Save,
            'Z' => AnnotationShortcut.Undo,
            _ => AnnotationShortcut.None,
        };
    }

    /// <summary>Normalizes Avalonia and platform key names to a single ASCII letter.</summary>
    private static char? Letter(string? name)
    {
        if (name is null)
        {
            return null;
        }

        // Strips a "Key" prefix, so "KeyC" becomes "C"; longer names are left unchanged.
        if (name.Length == 4 && name.StartsWith("Key", StringComparison.Ordinal))
        {
            name = name.Substring(3);
        }

        return name.Length == 1 && char.IsAsciiLetter(name[0])
            ? char.ToUpperInvariant(name[0])
            : null;
    }
}

public enum AnnotationShortcut
{
    None,
    Cancel,
    Copy,
    Save,
    Undo,
}

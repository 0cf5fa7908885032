using ClippingTool.Geometry;
using ClippingTool.Models;
using System;

namespace ClippingTool.Services;

/// <summary>
/// Pure geometry for committing text edits and moving an editable text box.
/// </summary>
public static class AnnotationTextEdit
{
    public const double MinWidth = 80;
    public const double FallbackHeight = 28;
    public const double DragThreshold = 3;

    /// <summary>
    /// True when the pointer sits inside the editor. Must not combine with
    /// virtual-desktop origin — the editor frame is expressed in the same
    /// still-frame DIP space as ink.
    /// </summary>
    public static bool HitsEditor(DipRect editor, DipPoint pointer)
    {
        // An empty or zero-size editor is never hit, so every pointer press commits.
        if (editor.IsEmpty || editor.Width <= 0 || editor.Height <= 0)
        {
            return false;
        }

        return editor.Contains(pointer);
    }

    /// <summary>Outside a visible editor: save whatever is in the box.</summary>
    public static bool ShouldCommitOnPointer(DipRect editor, DipPoint pointer) =>
        !HitsEditor(editor, pointer);

    /// <summary>Enter and Escape commit the edit.</summary>
    public static bool ShouldCommitOnKey(HotkeyKey key)
    {
        return key == HotkeyKey.Enter || key == HotkeyKey.Escape;
    }

    /// <summary>Press position versus pointer-up decides move versus focus.</summary>
    public static bool PassedDragThreshold(DipPoint start, DipPoint current) =>
        System.Math.Abs(current.X - start.X) >= DragThreshold ||
        System.Math.Abs(current.Y - start.Y) >= DragThreshold;

    /// <summary>
    /// Applies the raw pointer delta with no clamping; ClampToFrame is separate.
    /// </summary>
    public static DipPoint Move(DipPoint originAtStart, DipPoint pointerAtStart, DipPoint pointerNow) =>
        new(originAtStart.X + (pointerNow.X - pointerAtStart.X),
            originAtStart.Y + (pointerNow.Y - pointerAtStart.Y));

    /// <summary>Keep the whole editor inside the still frame.</summary>
    public static DipPoint ClampToFrame(DipPoint origin, DipSize editorSize, DipRect frame)
    {
        if (frame.IsEmpty || frame.Width <= 0 || frame.Height <= 0)
        {
            return origin;
        }

        // Sizes of 1 or less fall back to 80×28, the same rule Bounds uses.
        var width = editorSize.Width > 1 ? editorSize.Width : MinWidth;
        var height = editorSize.Height > 1 ? editorSize.Height : FallbackHeight;

        // Example: frame 0,0,400×300 with editor 120×28 gives a max origin of (280,272). An editor
        // larger than the frame is pinned to the frame origin.
        var x = frame.X + System.Math.Max(0, frame.Width - width);
        var y = frame.Y + System.Math.Max(0, frame.Height - height);
        return new DipPoint(
            System.Math.Clamp(origin.X, frame.X, System.Math.Max(frame.X, x)),
            System.Math.Clamp(origin.Y, frame.Y, System.Math.Max(frame.Y, y)));
    }

    /// <summary>Editor bounds in still-frame DIP space.</summary>
    public static DipRect Bounds(DipPoint origin, DipSize size)
    {
        var width = size.Width > 1 ? size.Width : MinWidth;
        var height = size.Height > 1 ? size.Height : FallbackHeight;
        return new DipRect(origin.X, origin.Y, width, height);
    }

    /// <summary>Text glyphs inset from the box origin (padding inside the editor card).</summary>
    public static DipPoint LabelOrigin(DipPoint hostOrigin, double insetX, double insetY)
    {
        return new DipPoint(hostOrigin.X + insetX, hostOrigin.Y + insetY);
    }
}

/*
 * Computes where two pieces of chrome go around a captured image: a tool rail and an action bar.
 * It also handles resizing and clamping the capture frame inside a bounding rectangle. Place
 * builds candidate points next to and inside the image for each piece. It scores every
 * non-overlapping pair and keeps the highest score, or the previous placement when that still fits
 * and scores close enough. When no pair avoids collision, it falls back to nudging or stacking the
 * action bar. ResizeFrame moves the dragged edges, normalizes flipped edges, then clamps the
 * result to the bounds and a minimum side length.
 */
using ClippingTool.Geometry;
using System;
using System.Collections.Generic;

namespace ClippingTool.Services;

public static class AnnotationChromeLayout
{
    /// <summary>
    /// Gap is the spacing between image and chrome and pads the TryAddNear radius. Inset offsets
    /// the candidates that sit inside the image edge and widens the NearImage tolerance.
    /// MinFrameLength is the default smallest side a resized frame keeps.
    /// </summary>
    public const double Gap = 10;
    public const double Inset = 8;
    public const double MinFrameLength = 8;

    public static ChromePlacement Place(
        DipRect image,
        DipSize toolSize,
        DipSize actionSize,
        DipRect bounds,
        ChromePlacement? previous = null)
    {
        // Candidate lists are already fitted or clamped into bounds and deduplicated, so pairs
        // below only need an overlap check.
        var toolCandidates = ToolCandidates(image, toolSize, bounds);
        var actionCandidates = ActionCandidates(image, actionSize, bounds);
        ChromePlacement? best = null;
        double bestScore = double.NegativeInfinity;
        foreach (var tool in toolCandidates)
        {
            var toolRect = new DipRect(tool, toolSize);
            foreach (var action in actionCandidates)
            {
                var actionRect = new DipRect(action, actionSize);
                if (Overlaps(toolRect, actionRect))
                {
                    continue;
                }

                // The strict greater-than keeps the earliest pair on a tie, so candidate list
                // order acts as the tie-break preference.
                var score = Score(image, toolRect, actionRect);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = new ChromePlacement(tool, action, ToolRailOpensRight(tool.X, toolSize.Width, image));
                }
            }
        }

        // The previous placement is tried before the new best, so a held layout wins even when a
        // slightly higher score exists. This happens when the best scores at most 36 more.
        if (previous is { } held && TryHoldPrevious(image, toolSize, actionSize, bounds, held, bestScore, out var retained))
        {
            return retained;
        }

        if (best is { } chosen)
        {
            return chosen;
        }

        // Reached only when every candidate pair overlaps or a list is empty, because best stays
        // null.
        return PlaceWithoutCollision(image, toolSize, actionSize, bounds, toolCandidates, actionCandidates);
    }

    public static DipPoint PlaceToolRail(DipRect image, DipSize chrome, DipRect bounds)
    {
        // Runs the full pair search with a fixed action bar size and returns only the tool
        // position.
        return Place(image, chrome, new DipSize(300, 52), bounds).Tool;
    }

    public static DipPoint PlaceActionBar(DipRect image, DipSize chrome, DipRect bounds)
    {
        // Mirror of PlaceToolRail: uses a fixed tool size and returns only the action bar
        // position.
        return Place(image, new DipSize(72, 248), chrome, bounds).Action;
    }

    public static bool ToolRailOpensRight(double toolLeft, double toolWidth, DipRect image)
    {
        // Compares the rail's horizontal center with the image's. For example, image X=100 and
        // width 200 give a center of 200. A rail with left 310 and width 72 has its center at 346,
        // so it opens right.
        return toolLeft + toolWidth / 2 > image.X + image.Width / 2;
    }

    public static bool Overlaps(DipRect a, DipRect b)
    {
        // Empty or non-positive rectangles never count as overlapping, so degenerate chrome is
        // never rejected for collision.
        if (a.IsEmpty || b.IsEmpty || a.Width <= 0 || a.Height <= 0 || b.Width <= 0 || b.Height <= 0)
        {
            return false;
        }

        // Strict comparisons mean rectangles that only share an edge do not overlap.
        return a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;
    }

    public static DipPoint Clamp(double x, double y, DipSize chrome, DipRect bounds)
    {
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            // Without usable bounds, only negative coordinates are pulled back to zero.
            return new DipPoint(Math.Max(0, x), Math.Max(0, y));
        }

        var maxX = bounds.X + Math.Max(0, bounds.Width - chrome.Width);
        var maxY = bounds.Y + Math.Max(0, bounds.Height - chrome.Height);
        // Chrome larger than the bounds pins to the bounds origin via the outer Max. For example,
        // bounds 0..1920 with width 72 give maxX 1848, so x=1900 becomes 1848.
        return new DipPoint(Math.Clamp(x, bounds.X, Math.Max(bounds.X, maxX)), Math.Clamp(y, bounds.Y, Math.Max(bounds.Y, maxY)));
    }

    public static DipRect ClampFrame(DipRect frame, DipRect bounds)
    {
        // Frames under one unit in either side are returned untouched, without any clamping.
        if (frame.Width < 1 || frame.Height < 1)
        {
            return frame;
        }

        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return new DipRect(Math.Max(0, frame.X), Math.Max(0, frame.Y), frame.Width, frame.Height);
        }

        var maxX = bounds.X + Math.Max(0, bounds.Width - frame.Width);
        var maxY = bounds.Y + Math.Max(0, bounds.Height - frame.Height);
        // Only the position moves; width and height are kept even if they exceed the bounds.
        return new DipRect(
            Math.Clamp(frame.X, bounds.X, Math.Max(bounds.X, maxX)),
            Math.Clamp(frame.Y, bounds.Y, Math.Max(bounds.Y, maxY)),
            frame.Width,
            frame.Height);
    }

    public static DipRect ResizeFrame(
        DipRect start,
        DipPoint pointerOrigin,
        DipPoint pointerNow,
        FrameResizeEdges edges,
        DipRect bounds,
        double minLength = MinFrameLength)
    {
        // With no edge grabbed, the frame is just kept inside bounds at its current size.
        if (edges == FrameResizeEdges.None)
        {
            return ClampFrame(start, bounds);
        }

        // A minimum below 1 is raised to 1, so the frame never collapses to zero width or height.
        minLength = Math.Max(1, minLength);
        var dx = pointerNow.X - pointerOrigin.X;
        var dy = pointerNow.Y - pointerOrigin.Y;
        var left = start.Left;
        var top = start.Top;
        var right = start.Right;
        var bottom = start.Bottom;

        // Edges are tested independently, so a corner drag combines one horizontal and one
        // vertical flag.
        if (Has(edges, FrameResizeEdges.Left))
        {
            left += dx;
        }

        if (Has(edges, FrameResizeEdges.Right))
        {
            right += dx;
        }

        if (Has(edges, FrameResizeEdges.Top))
        {
            top += dy;
        }

        if (Has(edges, FrameResizeEdges.Bottom))
        {
            bottom += dy;
        }

        // Example: start 100,100,50x50 with the Right edge dragged by dx=-70 gives right 80, left
        // 100. Normalizing swaps them to left 80, width 20.
        return ClampResizedFrame(NormalizeResizedEdges(left, top, right, bottom), bounds, minLength);
    }

    public static DipRect NormalizeResizedEdges(double left, double top, double right, double bottom)
    {
        // Swapping lets a drag cross the opposite edge and continue as a resize from the other
        // side instead of producing a negative width.
        if (right < left)
        {
            (left, right) = (right, left);
        }

        if (bottom < top)
        {
            (top, bottom) = (bottom, top);
        }

        return new DipRect(left, top, right - left, bottom - top);
    }

    public static DipRect ClampResizedFrame(DipRect frame, DipRect bounds, double minLength = MinFrameLength)
    {
        minLength = Math.Max(1, minLength);
        // These raised sizes are used only in the no-bounds branch. The bounded path recomputes
        // size from the clamped edges.
        var width = Math.Max(minLength, frame.Width);
        var height = Math.Max(minLength, frame.Height);
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return new DipRect(Math.Max(0, frame.X), Math.Max(0, frame.Y), width, height);
        }

        // Each edge is clamped separately, so a frame partly outside the bounds is cut to the
        // visible part rather than shifted.
        var left = Math.Clamp(frame.Left, bounds.Left, bounds.Right);
        var top = Math.Clamp(frame.Top, bounds.Top, bounds.Bottom);
        var right = Math.Clamp(frame.Right, bounds.Left, bounds.Right);
        var bottom = Math.Clamp(frame.Bottom, bounds.Top, bounds.Bottom);

        if (right - left < minLength)
        {
            // Grows rightward when there is room. Otherwise it anchors on the right edge and grows
            // leftward. For example, bounds 0..100, left 97, right 99 and minimum 8 give left 91,
            // right 99.
            if (left + minLength <= bounds.Right)
            {
                right = left + minLength;
            }
            else
            {
                left = Math.Max(bounds.Left, right - minLength);
                // If the bounds are narrower than the minimum, right is capped at the bounds edge
                // and the span ends up shorter than the minimum.
                right = Math.Min(bounds.Right, left + minLength);
            }
        }

        if (bottom - top < minLength)
        {
            if (top + minLength <= bounds.Bottom)
            {
                bottom = top + minLength;
            }
            else
            {
                top = Math.Max(bounds.Top, bottom - minLength);
                bottom = Math.Min(bounds.Bottom, top + minLength);
            }
        }

        // The final floor of 1 guarantees a positive size even when the bounds themselves are
        // thinner than the minimum.
        return new DipRect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Flag test for FrameResizeEdges; any overlapping bit counts as a match.
    /// </summary>
    public static bool Has(FrameResizeEdges edges, FrameResizeEdges flag) => (edges & flag) != 0;

    private static ChromePlacement PlaceWithoutCollision(
        DipRect image,
        DipSize toolSize,
        DipSize actionSize,
        DipRect bounds,
        IReadOnlyList<DipPoint> tools,
        IReadOnlyList<DipPoint> actions)
    {
        // When there are no tool candidates, the rail is clamped to the right of the image at its
        // top.
        var tool = tools.Count > 0 ? tools[0] : Clamp(image.X + image.Width + Gap, image.Y, toolSize, bounds);
        var toolRect = new DipRect(tool, toolSize);
        foreach (var action in actions)
        {
            // Each action candidate is tried in list order after nudging. The first one clear of
            // the rail wins.
            var candidate = NudgeAway(action, actionSize, toolRect, bounds);
            var rect = new DipRect(candidate, actionSize);
            if (!Overlaps(toolRect, rect))
            {
                return new ChromePlacement(tool, candidate, ToolRailOpensRight(tool.X, toolSize.Width, image));
            }
        }

        // Stacking is the final step and always returns a point, though it is not rechecked for
        // overlap with the image.
        var stacked = StackBeside(toolRect, actionSize, bounds);
        return new ChromePlacement(tool, stacked, ToolRailOpensRight(tool.X, toolSize.Width, image));
    }

    /// <summary>
    /// Order sets tie preference: outside right, then left, at top then bottom; then above or below
    /// aligned to either side; finally just inside the top corners.
    /// </summary>
    private static List<DipPoint> ToolCandidates(DipRect image, DipSize chrome, DipRect bounds)
    {
        var rail = new List<DipPoint>();
        TryAddNear(rail, image.X + image.Width + Gap, image.Y, chrome, bounds);
        TryAddNear(rail, image.X - Gap - chrome.Width, image.Y, chrome, bounds);
        TryAddNear(rail, image.X + image.Width + Gap, image.Y + image.Height - chrome.Height, chrome, bounds);
        TryAddNear(rail, image.X - Gap - chrome.Width, image.Y + image.Height - chrome.Height, chrome, bounds);
        TryAddNear(rail, image.X, image.Y - Gap - chrome.Height, chrome, bounds);
        TryAddNear(rail, image.X, image.Y + image.Height + Gap, chrome, bounds);
        TryAddNear(rail, image.X + image.Width - chrome.Width, image.Y - Gap - chrome.Height, chrome, bounds);
        TryAddNear(rail, image.X + image.Width - chrome.Width, image.Y + image.Height + Gap, chrome, bounds);
        TryAddNear(rail, image.X + image.Width - chrome.Width - Inset, image.Y, chrome, bounds);
        TryAddNear(rail, image.X + Inset, image.Y, chrome, bounds);
        return rail;
    }

    /// <summary>
    /// Order prefers below the image, then above, aligned left then right, then beside at the
    /// bottom or top, and finally just inside the left edge.
    /// </summary>
    private static List<DipPoint> ActionCandidates(DipRect image, DipSize chrome, DipRect bounds)
    {
        var actions = new List<DipPoint>();
        TryAddNear(actions, image.X, image.Y + image.Height + Gap, chrome, bounds);
        TryAddNear(actions, image.X, image.Y - Gap - chrome.Height, chrome, bounds);
        TryAddNear(actions, image.X + image.Width - chrome.Width, image.Y + image.Height + Gap, chrome, bounds);
        TryAddNear(actions, image.X + image.Width - chrome.Width, image.Y - Gap - chrome.Height, chrome, bounds);
        TryAddNear(actions, image.X + image.Width + Gap, image.Y + image.Height - chrome.Height, chrome, bounds);
        TryAddNear(actions, image.X - Gap - chrome.Width, image.Y + image.Height - chrome.Height, chrome, bounds);
        TryAddNear(actions, image.X + image.Width + Gap, image.Y, chrome, bounds);
        TryAddNear(actions, image.X - Gap - chrome.Width, image.Y, chrome, bounds);
        TryAddNear(actions, image.X, image.Y + image.Height - chrome.Height - Inset, chrome, bounds);
        TryAddNear(actions, image.X, image.Y + Inset, chrome, bounds);
        return actions;
    }

    private static void TryAddNear(List<DipPoint> list, double x, double y, DipSize chrome, DipRect bounds)
    {
        var rect = new DipRect(x, y, chrome.Width, chrome.Height);
        // Points that fit are added as computed. Others are clamped and kept only if the clamp
        // moved them no farther than the larger chrome side plus Gap. For example, chrome 72x248
        // gives a radius of 258.
        if (Fits(rect, bounds))
        {
            AddUnique(list, new DipPoint(x, y));
            return;
        }

        var clamped = Clamp(x, y, chrome, bounds);
        var radius = Math.Max(chrome.Width, chrome.Height) + Gap;
        if (Distance(new DipPoint(x, y), clamped) <= radius)
        {
            AddUnique(list, clamped);
        }
    }

    private static void AddUnique(List<DipPoint> list, DipPoint point)
    {
        foreach (var existing in list)
        {
            // Points within half a unit on both axes are treated as the same candidate, so
            // clamping several ideals onto one spot yields one entry.
            if (Math.Abs(existing.X - point.X) < 0.5 && Math.Abs(existing.Y - point.Y) < 0.5)
            {
                return;
            }
        }

        list.Add(point);
    }

    private static bool Fits(DipRect rect, DipRect bounds)
    {
        // Half-unit slack absorbs rounding. Empty bounds reject every rectangle, so TryAddNear
        // then relies on the clamp path.
        return !bounds.IsEmpty &&
               rect.X >= bounds.Left - 0.5 &&
               rect.Y >= bounds.Top - 0.5 &&
               rect.Right <= bounds.Right + 0.5 &&
               rect.Bottom <= bounds.Bottom + 0.5;
    }

    private static bool TryHoldPrevious(
        DipRect image,
        DipSize toolSize,
        DipSize actionSize,
        DipRect bounds,
        ChromePlacement previous,
        double bestScore,
        out ChromePlacement held)
    {
        var toolRect = new DipRect(previous.Tool, toolSize);
        var actionRect = new DipRect(previous.Action, actionSize);
        held = previous;
        // The previous layout is dropped when it no longer fits the bounds, collides, or has
        // drifted away from the image.
        if (!Fits(toolRect, bounds) || !Fits(actionRect, bounds) || Overlaps(toolRect, actionRect) ||
            !NearImage(toolRect, image) || !NearImage(actionRect, image))
        {
            return false;
        }

        // The margin of 36 lets the previous layout stay unless the new best scores clearly
        // higher. If no pair was found, bestScore is negative infinity, so a valid previous layout
        // is always kept.
        if (Score(image, toolRect, actionRect) + 36 < bestScore)
        {
            return false;
        }

        // ToolOpensRight is recomputed because the image may have moved relative to the held rail.
        held = previous with { ToolOpensRight = ToolRailOpensRight(previous.Tool.X, toolSize.Width, image) };
        return true;
    }

    public static bool NearImage(DipRect chrome, DipRect image)
    {
        if (chrome.IsEmpty || image.IsEmpty)
        {
            return false;
        }

        // Near means overlapping the image grown by the chrome size plus Gap and Inset, so chrome
        // just beside the image qualifies.
        var tolerance = image.Inflate(chrome.Width + Gap + Inset, chrome.Height + Gap + Inset);
        return Overlaps(chrome, tolerance);
    }

    private static double Score(DipRect image, DipRect tool, DipRect action)
    {
        double score = 0;
        // Each piece gains 200 for not covering the image, which outweighs every side bonus
        // combined.
        if (!Overlaps(tool, image))
        {
            score += 200;
        }

        if (!Overlaps(action, image))
        {
            score += 200;
        }

        // The rail earns more fully right of the image than fully left; the action bar earns more
        // below than above.
        if (tool.X >= image.Right - 0.5)
        {
            score += 40;
        }
        else if (tool.Right <= image.X + 0.5)
        {
            score += 24;
        }

        if (action.Y >= image.Bottom - 0.5)
        {
            score += 40;
        }
        else if (action.Bottom <= image.Y + 0.5)
        {
            score += 28;
        }

        // Example: rail at image.Right+Gap on the image top and bar at image.Bottom+Gap on the
        // image left, both outside the image, score 200+200+40+40 = 480 with no distance penalty.
        score -= Distance(tool.TopLeft, new DipPoint(image.Right + Gap, image.Y)) * 0.2;
        score -= Distance(action.TopLeft, new DipPoint(image.X, image.Bottom + Gap)) * 0.2;
        if (!NearImage(tool, image))
        {
            // Chrome placed far from the image loses 400 per piece, pushing such pairs below any
            // nearby pair.
            score -= 400;
        }

        if (!NearImage(action, image))
        {
            score -= 400;
        }

        return score;
    }

    private static double Distance(DipPoint a, DipPoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        // Plain Euclidean distance, used both for the scoring penalty and the TryAddNear radius
        // check.
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static DipPoint NudgeAway(DipPoint action, DipSize actionSize, DipRect tool, DipRect bounds)
    {
        // An action point already clear of the rail is returned unchanged.
        if (!Overlaps(new DipRect(action, actionSize), tool))
        {
            return action;
        }

        // Spots around the rail come first (below, above, right, left, right-bottom), then bounds
        // corners. Each is clamped and the first that clears the rail is taken.
        foreach (var p in new[]
        {
            new DipPoint(tool.X, tool.Bottom + Gap),
            new DipPoint(tool.X, tool.Y - Gap - actionSize.Height),
            new DipPoint(tool.Right + Gap, tool.Y),
            new DipPoint(tool.X - Gap - actionSize.Width, tool.Y),
            new DipPoint(tool.Right + Gap, tool.Bottom - actionSize.Height),
            new DipPoint(bounds.Left, bounds.Bottom - actionSize.Height),
            new DipPoint(bounds.Right - actionSize.Width, bounds.Top),
            new DipPoint(bounds.Left, bounds.Top)
        })
        {
            var clamped = Clamp(p.X, p.Y, actionSize, bounds);
            if (!Overlaps(new DipRect(clamped, actionSize), tool))
            {
                return clamped;
            }
        }

        // If no spot clears the rail, the clamped original is returned even though it still
        // overlaps.
        return Clamp(action.X, action.Y, actionSize, bounds);
    }

    private static DipPoint StackBeside(DipRect tool, DipSize actionSize, DipRect bounds)
    {
        // A shorter list of spots than NudgeAway: below or right of the rail, then two bounds
        // corners.
        foreach (var p in new[]
        {
            new DipPoint(tool.X, tool.Bottom + Gap),
            new DipPoint(tool.Right + Gap, tool.Y),
            new DipPoint(bounds.Left, bounds.Bottom - actionSize.Height),
            new DipPoint(bounds.Right - actionSize.Width, bounds.Top)
        })
        {
            var clamped = Clamp(p.X, p.Y, actionSize, bounds);
            if (!Overlaps(new DipRect(clamped, actionSize), tool))
            {
                return clamped;
            }
        }

        // The last resort is the bottom-left corner of the bounds, clamped, with no overlap check.
        return Clamp(bounds.Left, bounds.Bottom - actionSize.Height, actionSize, bounds);
    }
}

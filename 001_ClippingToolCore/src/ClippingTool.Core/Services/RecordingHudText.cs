/*
 * Pure helpers for the recording HUD and the export trim bar: timer text with an optional limit,
 * the auto-stop test, mapping between seconds and bar positions, thumb hit-testing, and turning a
 * drag into a new trim range. Throughout, a limit of zero or less means no limit.
 */
namespace ClippingTool.Services;

/// <summary>The recording HUD's timer text and auto-stop rule.</summary>
public static class RecordingHudText
{
    /// <summary>"0:07" while recording until stopped, "0:07 / 0:10" with a limit.</summary>
    public static string FormatTimer(TimeSpan elapsed, int maxSeconds)
    {
        var text = Clock(elapsed);
        return maxSeconds > 0 ? $"{text} / {Clock(TimeSpan.FromSeconds(maxSeconds))}" : text;
    }

    /// <summary>
    /// With a limit of 10, stopping starts once elapsed reaches exactly 10.0 seconds.
    /// </summary>
    public static bool ShouldAutoStop(TimeSpan elapsed, int maxSeconds) =>
        maxSeconds > 0 && elapsed.TotalSeconds >= maxSeconds;

    private static string Clock(TimeSpan time)
    {
        // Truncates to whole seconds and floors negatives at zero, e.g. 67.9 s becomes 67 and then
        // "1:07".
        var seconds = Math.Max(0, (int)time.TotalSeconds);
        return $"{seconds / 60}:{seconds % 60:D2}";
    }
}

/// <summary>Pointer rules for the export window's trim bar.</summary>
public static class TrimRangeInteraction
{
    public enum Thumb
    {
        None,
        Start,
        End,
        Span,
    }

    /// <summary>How near a thumb (in DIPs) a press grabs it.</summary>
    public const double ThumbReach = 8;

    /// <summary>
    /// A zero duration or width maps to 0 instead of dividing by zero, and out-of-range input is
    /// clamped to the bar's ends.
    /// </summary>
    public static double XAt(double seconds, double width, double duration) =>
        duration > 0 && width > 0 ? Math.Clamp(seconds / duration, 0, 1) * width : 0;

    public static double SecondsAt(double x, double width, double duration) =>
        duration > 0 && width > 0 ? Math.Clamp(x / width, 0, 1) * duration : 0;

    public static Thumb HitTest(double x, double startX, double endX)
    {
        var toStart = Math.Abs(x - startX);
        var toEnd = Math.Abs(x - endX);
        if (toStart <= ThumbReach || toEnd <= ThumbReach)
        {
            // When both thumbs are in reach the nearer one wins; on a tie, such as thumbs lying
            // together, a press left of the start takes Start and any other takes End, so a
            // collapsed range can widen either way.
            return toStart < toEnd || (toStart == toEnd && x < startX) ? Thumb.Start : Thumb.End;
        }

        return x > startX && x < endX ? Thumb.Span : Thumb.None;
    }

    /// <summary>The range after dragging <paramref name="thumb"/> to <paramref name="seconds"/>; a span drag keeps its length.</summary>
    public static ClipTrimRange Drag(Thumb thumb, ClipTrimRange range, double seconds, double spanGrab)
    {
        var duration = range.SourceDurationSeconds;
        switch (thumb)
        {
            case Thumb.Start:
                // The start is held at least MinLengthSeconds before the current end.
                return ClipTrimRange.Create(Math.Min(seconds, range.EndSeconds - ClipTrimRange.MinLengthSeconds), range.EndSeconds, duration);
            case Thumb.End:
                return ClipTrimRange.Create(range.StartSeconds, seconds, duration);
            case Thumb.Span:
                var length = range.LengthSeconds;
                // spanGrab is the press's offset from the range start, and clamping keeps the
                // whole span inside the clip, e.g. duration 10, length 3, seconds 9, grab 1 gives
                // start 7, not 8.
                var start = Math.Clamp(seconds - spanGrab, 0, Math.Max(0, duration - length));
                return ClipTrimRange.Create(start, start + length, duration);
            default:
                return range;
        }
    }
}

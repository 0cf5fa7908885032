namespace ClippingTool.Services;

/// <summary>
/// Filters key auto-repeat: a press counts only when the key is not still held
/// from a recent press, and does not come straight after its own release — the
/// release/press pair an auto-repeat comes wrapped in. Pressing the same key
/// again after a gap is therefore honoured as a distinct press.
/// </summary>
public sealed class KeyRepeatFilter
{
    /// <summary>
    /// A press of the key already recorded as down only counts as a repeat
    /// within this window — so a release that never arrived cannot leave that
    /// key wedged as "down" and swallow every later press.
    /// </summary>
    public const long StaleAfterMs = 1000;

    /// <summary>
    /// A press that follows the release of the same key within this many
    /// milliseconds is treated as the release/press pair of an auto-repeat.
    /// </summary>
    public const long RepeatPairMs = 2;

    private readonly System.Collections.Generic.Dictionary<uint, long> _down = new();
    private readonly System.Collections.Generic.Dictionary<uint, long> _released = new();

    /// <summary>Record a key press; <c>true</c> when it is not a repeat.</summary>
    public bool Press(uint keycode, long timeMs)
    {
        bool held = _down.TryGetValue(keycode, out long downAt) && timeMs - downAt >= 0 && timeMs - downAt < StaleAfterMs;
        bool repeat = !held
            && _released.TryGetValue(keycode, out var releasedAt)
            && timeMs - releasedAt >= 0 && timeMs - releasedAt <= RepeatPairMs;
        _released.Remove(keycode);
        _down[keycode] = timeMs;
        return !held && !repeat;
    }

    /// <summary>Record a key release.</summary>
    public void Release(uint keycode, long timeMs)
    {
        _down.Remove(keycode);
        _released[keycode] = timeMs;
    }
}

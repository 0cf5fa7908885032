namespace ClippingTool.Services;

/// <summary>
/// X11 window type and state hints for the capture backdrop. On KDE the backdrop is
/// retyped to an on-screen-display / utility window after mapping; other desktops
/// keep their default type.
/// </summary>
public static class CaptureWindowHints
{
  public const string Utility = "_NET_WM_WINDOW_TYPE_UTILITY";
  public const string Normal = "_NET_WM_WINDOW_TYPE_NORMAL";
  public const string KdeOnScreenDisplay = "_KDE_NET_WM_WINDOW_TYPE_ON_SCREEN_DISPLAY";
  public const string StateAbove = "_NET_WM_STATE_ABOVE";
  /// <summary>
  /// EWMH source indication 2 marks the request as coming from a pager; both client messages use
  /// it.
  /// </summary>
  public const long SourcePager = 2;
  /// <summary>
  /// _NET_WM_STATE actions per EWMH: 0 removes, 1 adds.
  /// </summary>
  public const long StateRemove = 0;
  public const long StateAdd = 1;

  /// <summary>Window type atoms for the backdrop; a non-empty override list wins.</summary>
  public static IReadOnlyList<string> WindowTypes(LinuxDesktopSession session, string? overrideList = null)
  {
    // A non-blank override wins on every desktop; whitespace alone counts as no override.
    if (!string.IsNullOrWhiteSpace(overrideList))
    {
      return ParseList(overrideList);
    }

    // EWMH reads the type list in order of preference, so Utility is tried before Normal.
    return session.IsKde
      ? [Utility, Normal]
      : [];
  }

  /// <summary>
  /// Post-map plan for the backdrop: the window types to retype to, whether to reassert
  /// the above state, and activation. An override of "none" disables retyping.
  /// </summary>
  public static CaptureRaisePlan RaisePlan(
    LinuxDesktopSession session,
    string? raisedOverride = null)
  {
    // "none" (any case) yields an empty list, which also turns off reasserting Above; Activate is
    // always true.
    IReadOnlyList<string> retypeTo = !string.IsNullOrWhiteSpace(raisedOverride)
      ? (string.Equals(raisedOverride.Trim(), "none", StringComparison.OrdinalIgnoreCase)
        ? []
        : ParseList(raisedOverride))
      : session.IsKde
        ? [KdeOnScreenDisplay, Utility]
        : [];

    return new CaptureRaisePlan(retypeTo, retypeTo.Count > 0, Activate: true);
  }

  /// <summary>_NET_WM_STATE add / remove for the shown backdrop.</summary>
  public static long[] WmStateMessage(long action, long firstAtom, long secondAtom = 0)
  {
    // EWMH layout: action, first property, second property, source indication, then an unused
    // zero.
    return [action, firstAtom, secondAtom, SourcePager, 0];
  }

  /// <summary>_NET_ACTIVE_WINDOW client message data for the capture window, sent as a pager.</summary>
  public static long[] ActiveWindowMessage(long timestamp = 0, long currentActive = 0)
  {
    // EWMH layout: source indication, timestamp, the requester's currently active window, then two
    // unused zeros.
    return [SourcePager, timestamp, currentActive, 0, 0];
  }

  /// <summary>
  /// Entries are trimmed and blanks dropped, so " a, ,b " gives ["a", "b"].
  /// </summary>
  private static string[] ParseList(string list) =>
    list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

/// <summary>
/// Post-map X11 retype/state/focus steps for the capture backdrop.
/// </summary>
public sealed record CaptureRaisePlan(
  IReadOnlyList<string> RetypeTo,
  bool ReassertAbove,
  bool Activate);

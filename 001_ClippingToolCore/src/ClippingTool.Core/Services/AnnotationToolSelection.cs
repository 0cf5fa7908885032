namespace ClippingTool.Services;

/// <summary>
/// Pure rules for the launch-time annotation tool picker. Pick a graphic tool before
/// capture to draw from the first drag; with no graphic armed, a drag inside the
/// frame moves that frame instead.
/// </summary>
public static class AnnotationToolSelection
{
  /// <summary>
  /// Starting at None means interior drags move the frame until a graphic tool is picked.
  /// </summary>
  public static AnnotationDrawTool Default => AnnotationDrawTool.None;

  public static bool TryParseTag(string? tag,
    out AnnotationDrawTool tool)
  {
    // Matching is case-sensitive, and a parsed "None" is rejected so a tag can never arm the
    // no-graphic state.
    if (tag is not null
      && Enum.TryParse(tag, false, out tool)
      && tool != AnnotationDrawTool.None)
    {
      return true;
    }

    // Reset here because Enum.TryParse may already have written a value that was then rejected.
    tool = AnnotationDrawTool.None;
    return false;
  }

  /// <summary>
  /// Click a graphic tool to arm it; click the same tool again to return to None. None
  /// is only the Frame icon, never a graphic option.
  /// </summary>
  public static AnnotationDrawTool Toggle(
    AnnotationDrawTool current,
    AnnotationDrawTool clicked) =>
    clicked == AnnotationDrawTool.None
      ? AnnotationDrawTool.None
      : current == clicked
        ? AnnotationDrawTool.None
        : clicked;

  /// <summary>
  /// With no graphic armed, a drag inside the overlay frame moves that frame.
  /// </summary>
  public static bool InteriorDragMovesFrame(AnnotationDrawTool tool) =>
    tool == AnnotationDrawTool.None;

  /// <summary>
  /// With a graphic armed, dragging anywhere inside the frame draws.
  /// </summary>
  public static bool InteriorDragDraws(AnnotationDrawTool tool) =>
    tool != AnnotationDrawTool.None;
}

public enum AnnotationDrawTool
{
  None,
  Pen,
  Highlighter,
  Arrow,
  Rectangle,
  Text,
}

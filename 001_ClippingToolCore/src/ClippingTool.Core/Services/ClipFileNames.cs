namespace ClippingTool.Services;

/// <summary>
/// File names for clips saved by ClipFrog.
/// </summary>
public static class ClipFileNames
{
  /// <summary>Basename for ClipFrog's own clip saves.</summary>
  public static string SavedClip(string stamp, string extension)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(stamp);
    if (string.IsNullOrWhiteSpace(extension))
    {
      throw new ArgumentException("An extension is required.", nameof(extension));
    }

    // Accepts "png" or ".png"; both give "ClipFrog-<stamp>.png".
    string ext = extension.StartsWith('.') ? extension : "." + extension;
    return $"ClipFrog-{stamp}{ext}";
  }

  public static string Timestamp(DateTime? now = null) =>
    (now ?? DateTime.Now).ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
}

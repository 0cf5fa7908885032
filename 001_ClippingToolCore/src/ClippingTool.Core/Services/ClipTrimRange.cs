using System.Globalization;
using System.Text.RegularExpressions;

namespace ClippingTool.Services;

/// <summary>
/// Pure seconds range for trimming a saved motion clip.
/// </summary>
public readonly record struct ClipTrimRange
{
  /// <summary>Minimum non-empty trim length after clamping.</summary>
  public const double MinLengthSeconds = 0.1;

  /// <summary>Within this tolerance the range is treated as the full clip.</summary>
  public const double FullClipEpsilonSeconds = 0.04;

  public double StartSeconds { get; init; }
  public double EndSeconds { get; init; }
  public double SourceDurationSeconds { get; init; }

  public double LengthSeconds => Math.Max(0, EndSeconds - StartSeconds);

  /// <summary>
  /// A zero or unset duration counts as full, so no seek arguments are emitted. With 10 s, start
  /// 0.03 and end 9.97 is still full.
  /// </summary>
  public bool IsFullClip =>
    SourceDurationSeconds <= 0
    || (StartSeconds <= FullClipEpsilonSeconds
      && EndSeconds >= SourceDurationSeconds - FullClipEpsilonSeconds);

  /// <summary>Full clip from 0 to <paramref name="sourceDurationSeconds"/>.</summary>
  public static ClipTrimRange Full(double sourceDurationSeconds)
  {
    double duration = Sanitize(sourceDurationSeconds);
    return new ClipTrimRange
    {
      StartSeconds = 0,
      EndSeconds = duration,
      SourceDurationSeconds = duration,
    };
  }

  /// <summary>
  /// Clamps start/end into the source, enforcing at least <see cref="MinLengthSeconds"/>
  /// from <c>0</c> through <paramref name="sourceDurationSeconds"/>.
  /// </summary>
  public static ClipTrimRange Create(
    double startSeconds,
    double endSeconds,
    double sourceDurationSeconds)
  {
    double duration = Sanitize(sourceDurationSeconds);
    if (duration <= 0)
    {
      // default has every field at zero, which IsFullClip treats as the full clip.
      return default;
    }

    // Clips shorter than 0.1 s use their whole length as the minimum span.
    double minSpan = Math.Min(MinLengthSeconds, duration);
    // Start is clamped first to leave room for the span. With 10 s, start 9.98 and end 5 give
    // start 9.9 and end 10.
    double start = Math.Clamp(startSeconds, 0, Math.Max(0, duration - minSpan));
    double end = Math.Clamp(endSeconds, start + minSpan, duration);
    return new ClipTrimRange
    {
      StartSeconds = start,
      EndSeconds = end,
      SourceDurationSeconds = duration,
    };
  }

  /// <summary>
  /// ffmpeg seek args when not Full: <c>-ss S -to E </c> (trailing space).
  /// </summary>
  public string ToSeekArguments()
  {
    if (IsFullClip)
    {
      return "";
    }

    // The trailing space lets the caller append the next argument directly.
    return $"-ss {FormatSeconds(StartSeconds)} -to {FormatSeconds(EndSeconds)} ";
  }

  /// <summary>Clock label for trim handles, e.g. <c>1:56.4</c> or <c>0:12.7</c>.</summary>
  public static string FormatClock(double seconds)
  {
    TimeSpan time = TimeSpan.FromSeconds(Sanitize(seconds));
    if (time.TotalHours >= 1)
    {
      // Hour-long labels drop tenths: 3725.4 s shows as "1:02:05".
      return time.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture);
    }

    // Tenths are truncated, not rounded: 12.79 s shows as "0:12.7", and 116.4 s as "1:56.4".
    int tenths = time.Milliseconds / 100;
    return $"{(int)time.TotalMinutes}:{time.Seconds:D2}.{tenths}";
  }

  /// <summary>Round-trip seconds without culture commas, for ffmpeg arguments.</summary>
  public static string FormatSeconds(double seconds) =>
    Sanitize(seconds).ToString("0.###", CultureInfo.InvariantCulture);

  private static readonly Regex DurationRegex = new(
    @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)",
    RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  /// <summary>Parses the first ffmpeg-style <c>Duration: HH:MM:SS.ss</c> line.</summary>
  public static bool TryParseDuration(string? ffmpegOutput, out double seconds)
  {
    seconds = 0;
    if (string.IsNullOrWhiteSpace(ffmpegOutput))
    {
      return false;
    }

    Match match = DurationRegex.Match(ffmpegOutput);
    if (!match.Success)
    {
      return false;
    }

    int hours = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
    int minutes = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
    double secs = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
    // "Duration: 00:01:56.40" gives 116.4.
    double total = (hours * 3600) + (minutes * 60) + secs;
    // A zero duration is reported as failure, like a missing one.
    if (total <= 0 || double.IsNaN(total) || double.IsInfinity(total))
    {
      return false;
    }

    seconds = total;
    return true;
  }

  private static double Sanitize(double value)
  {
    // NaN, infinities and negatives all become 0, so callers get an empty span instead of an
    // exception.
    if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
    {
      return 0;
    }

    return value;
  }
}

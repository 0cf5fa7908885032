using System.Reflection;

namespace ClippingTool.Services;

/// <summary>
/// Version and User-Agent identity. The informational version attribute carries the git build
/// suffix (e.g. 0.6.2+abc1234) so <see cref="Build"/> reports it while
/// <see cref="Current"/> stays a plain version for update comparisons.
/// </summary>
public static class AppVersion
{
  /// <summary>Informational version with prerelease and build metadata stripped, e.g. 0.6.2.</summary>
  public static string Informational
  {
    get
    {
      string? info = typeof(AppVersion).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
      if (!string.IsNullOrWhiteSpace(info))
      {
        // Cuts at the first '+' or '-', so "0.6.2-pre.3+abc1234" becomes "0.6.2".
        return StripBuildMetadata(info);
      }

      Version? assemblyVersion = typeof(AppVersion).Assembly.GetName().Version;
      return assemblyVersion?.ToString(3) ?? "0.0.0";
    }
  }

  /// <summary>Short build label for the UI: "0.6.2+abc1234" (full SHA trimmed).</summary>
  public static string Build
  {
    get
    {
      // Reads the raw attribute so the +sha survives; the Informational fallback never contains a
      // '+'.
      string info = typeof(AppVersion).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Informational;
      return ShortBuild(info);
    }
  }

  /// <summary>Trim a long +sha suffix to seven characters for About / tray labels.</summary>
  public static string ShortBuild(string informational)
  {
    ArgumentNullException.ThrowIfNull(informational);
    int plus = informational.IndexOf('+');
    if (plus < 0)
    {
      return informational.Trim();
    }

    string meta = informational[(plus + 1)..].Trim();
    // "0.6.2+abc1234def" becomes "0.6.2+abc1234"; a suffix of seven or fewer characters is kept
    // whole.
    string metaShort = meta.Length > 7 ? meta[..7] : meta;
    return informational[..plus].Trim() + "+" + metaShort;
  }

  /// <summary>Version for update checks (strips -pre.run and +sha).</summary>
  public static Version Current
  {
    get
    {
      return TryParse(Informational, out Version? v) ? v : new Version(0, 0, 0);
    }
  }

  public static string UserAgent => "ClipFrog/" + Informational;

  public static string StripBuildMetadata(string value)
  {
    ArgumentNullException.ThrowIfNull(value);
    // Either separator ends the version, so a hyphen anywhere truncates from that point.
    int cut = value.IndexOfAny(['+', '-']);
    return (cut < 0 ? value : value[..cut]).Trim();
  }

  /// <summary>
  /// Parse version strings, tolerating -pre.run prereleases and +sha.
  /// </summary>
  public static bool TryParse(string? value, out Version version)
  {
    version = new Version(0, 0, 0);
    if (string.IsNullOrWhiteSpace(value))
    {
      return false;
    }

    string core = StripBuildMetadata(value);
    if (Version.TryParse(core, out Version? parsed))
    {
      version = parsed;
      return true;
    }

    // Version.TryParse needs at least major.minor, so a bare "1" is retried as "1.0".
    if (Version.TryParse(core + ".0", out parsed))
    {
      version = parsed;
      return true;
    }

    return false;
  }

  public static bool IsNewer(string? remote, Version current)
  {
    ArgumentNullException.ThrowIfNull(current);
    // A missing or unparseable remote version never counts as newer.
    return TryParse(remote, out Version newer) && newer > current;
  }
}

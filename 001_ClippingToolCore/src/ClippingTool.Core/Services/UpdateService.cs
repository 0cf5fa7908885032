namespace ClippingTool.Services;

/// <summary>A build offered by the update feed.</summary>
public sealed record UpdateFeed(string Version, string Notes, string AppImageUrl);

public sealed record UpdateCheckResult(bool UpdateAvailable, UpdateFeed? Feed, string Message);

public readonly record struct UpdateDownloadProgress(string Message, double? Percent);

/// <summary>Checks the update feed and installs a newer AppImage.</summary>
public static class UpdateService
{
    private const string UpdateIssue = "Updates and FFmpeg download, against a local stand-in server";

    /// <summary>The AppImage this process runs from (<c>APPIMAGE</c> names an existing file), or null.</summary>
    public static string? CurrentLinuxAppImage =>
        Environment.GetEnvironmentVariable("APPIMAGE") is { Length: > 0 } path && File.Exists(path) ? path : null;

    public static Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken) =>
        throw new NotImplementedException(UpdateIssue);

    public static Task<string> DownloadSetupAsync(UpdateFeed feed, IProgress<UpdateDownloadProgress> progress, CancellationToken cancellationToken) =>
        throw new NotImplementedException(UpdateIssue);

    public static void LaunchLinuxUpdate(string appImage) => throw new NotImplementedException(UpdateIssue);
}

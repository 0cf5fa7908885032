using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace ClippingTool.Services;

/// <summary>A build offered by the update feed; <see cref="AppImageUrl"/> may be relative to the feed.</summary>
public sealed record UpdateFeed(string Version, string Notes, string AppImageUrl);

public sealed record UpdateCheckResult(bool UpdateAvailable, UpdateFeed? Feed, string Message);

public readonly record struct UpdateDownloadProgress(string Message, double? Percent);

/// <summary>Checks the update feed and installs a newer AppImage.</summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new() { DefaultRequestHeaders = { { "User-Agent", AppVersion.UserAgent } } };

    /// <summary>The download site; <c>CLIPFROG_DOWNLOADS</c> names another base address.</summary>
    internal static string DownloadsBase =>
        (Environment.GetEnvironmentVariable("CLIPFROG_DOWNLOADS") is { Length: > 0 } url ? url : "https://downloads.example").TrimEnd('/');

    /// <summary>The feed: <c>{"version": "...", "notes": "...", "appImageUrl": "..."}</c>.</summary>
    internal static string FeedUrl => DownloadsBase + "/clipfrog/latest.json";

    /// <summary>The AppImage this process runs from (<c>APPIMAGE</c> names an existing file), or null.</summary>
    public static string? CurrentLinuxAppImage =>
        Environment.GetEnvironmentVariable("APPIMAGE") is { Length: > 0 } path && File.Exists(path) ? path : null;

    /// <summary>Reads the feed; throws when it cannot be reached or read.</summary>
    public static async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        var feed = await Http.GetFromJsonAsync<UpdateFeed>(FeedUrl, new JsonSerializerOptions(JsonSerializerDefaults.Web), cancellationToken)
            ?? throw new InvalidDataException("The update feed is empty.");
        return AppVersion.IsNewer(feed.Version, AppVersion.Current)
            ? new UpdateCheckResult(true, feed, $"ClipFrog {feed.Version} is available.")
            : new UpdateCheckResult(false, feed, $"ClipFrog is up to date: this build ({AppVersion.Build}) is current.");
    }

    /// <summary>Downloads the feed's AppImage over the one this process runs from and returns its path.</summary>
    public static async Task<string> DownloadAppImageAsync(UpdateFeed feed, IProgress<UpdateDownloadProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(feed);
        var appImage = CurrentLinuxAppImage ?? throw new InvalidOperationException("This copy of ClipFrog is not an AppImage.");
        await DownloadAsync(new Uri(new Uri(FeedUrl), feed.AppImageUrl), appImage, $"ClipFrog {feed.Version}",
            p => progress.Report(new UpdateDownloadProgress(p.Message, p.Percent)), cancellationToken);
        return appImage;
    }

    /// <summary>Starts the AppImage in its own session; it takes over from this instance.</summary>
    public static void LaunchLinuxUpdate(string appImage)
    {
        using var process = Process.Start(new ProcessStartInfo("setsid", [appImage]) { UseShellExecute = false })
            ?? throw new InvalidOperationException("The new ClipFrog did not start.");
    }

    /// <summary>
    /// Downloads <paramref name="url"/> to a temporary name beside <paramref name="path"/>, marks it
    /// executable and moves it into place once complete; on failure or cancel nothing is left behind.
    /// </summary>
    internal static async Task DownloadAsync(Uri url, string path, string what, Action<FfmpegProgress> report, CancellationToken cancellationToken)
    {
        var temp = Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + ".download");
        try
        {
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = File.Create(temp);
                var buffer = new byte[81920];
                long received = 0;
                for (int read; (read = await source.ReadAsync(buffer, cancellationToken)) > 0;)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    report(total is > 0
                        ? new FfmpegProgress($"Downloading {what}… {received / 1048576.0:0.0} of {total / 1048576.0:0.0} MB", received * 100.0 / total, received, total)
                        : new FfmpegProgress($"Downloading {what}… {received / 1048576.0:0.0} MB", null, received, total));
                }
            }

            FfmpegService.TryMakeExecutable(temp);
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            FfmpegService.TryDelete(temp);
            // HttpClient's own timeout is an OperationCanceledException too, but no cancel.
            if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
            {
                throw;
            }

            throw new IOException($"Could not download {what}: {ex.Message}", ex);
        }
    }
}

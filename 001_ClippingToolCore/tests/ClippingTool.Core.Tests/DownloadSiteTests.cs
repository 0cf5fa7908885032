/*
 * Runs the update check, the AppImage replacement and the FFmpeg download against a local Python
 * download server that serves files from a temporary folder. The constructor creates the site
 * folders, finds stubs/download-server.py by walking up from the test binary folder, starts it
 * with python3 and puts the first line it prints into CLIPFROG_DOWNLOADS as the base address. Each
 * test writes the feed or binary under the site folder before calling a service. Dispose stops the
 * server, restores the saved variables and deletes the folder. The "environment" collection runs
 * these tests apart from SettingsTests, which also changes variables.
 */
using System.Diagnostics;
using ClippingTool.Services;

namespace ClippingTool.Core.Tests;

/// <summary>Tests that change the process environment run alone.</summary>
[CollectionDefinition("environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;

/// <summary>The update check, the AppImage update and the FFmpeg download against the stand-in download site.</summary>
[Collection("environment")]
public sealed class DownloadSiteTests : IDisposable
{
    /// <summary>
    /// The variables the tests change; each one is saved on construction and put back in Dispose.
    /// </summary>
    private static readonly string[] Variables = ["CLIPFROG_DOWNLOADS", "APPIMAGE", "XDG_DATA_HOME"];
    /// <summary>
    /// Captured in the field initializer, before the constructor body sets CLIPFROG_DOWNLOADS; an
    /// unset variable is stored as null, and restoring null removes it again.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty root and site.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("clipfrog-downloads-").FullName;
    private readonly Process _server;

    public DownloadSiteTests()
    {
        Directory.CreateDirectory(Site("clipfrog"));
        Directory.CreateDirectory(Site("ffmpeg/linux-x64"));
        var repository = AppContext.BaseDirectory;
        // The loop's only exit is finding the script; at the filesystem root GetDirectoryName
        // gives null and the next Path.Combine throws.
        while (!File.Exists(Path.Combine(repository, "stubs", "download-server.py")))
        {
            repository = Path.GetDirectoryName(repository)!;
        }

        // Site("") is the site folder itself, so the server's root holds clipfrog/ and
        // ffmpeg/linux-x64/.
        var info = new ProcessStartInfo("python3", [Path.Combine(repository, "stubs", "download-server.py"), Site("")])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        _server = Process.Start(info)!;
        // Standard error is read in the background so the server can't stall on a full pipe;
        // standard output is read just once, below.
        _server.BeginErrorReadLine();
        // Blocks until the server prints its first line.
        Environment.SetEnvironmentVariable("CLIPFROG_DOWNLOADS", _server.StandardOutput.ReadLine());
    }

    [Fact]
    public async Task CheckSaysCurrentOrOffersTheNewerBuildAndFailsWhenTheSiteIsDown()
    {
        // A feed naming the running build must be reported as current.
        WriteFeed(AppVersion.Informational);
        var current = await UpdateService.CheckAsync(CancellationToken.None);
        Assert.False(current.UpdateAvailable);
        Assert.Contains("this build", current.Message);
        Assert.Contains("is current", current.Message);

        WriteFeed("99.1.0");
        // With APPIMAGE unset there is no running AppImage, so no AppImage path is found and quiet
        // install is not supported.
        Environment.SetEnvironmentVariable("APPIMAGE", null);
        var newer = await UpdateService.CheckAsync(CancellationToken.None);
        Assert.True(newer.UpdateAvailable);
        Assert.Equal(new UpdateFeed("99.1.0", "Faster.", "ClipFrog-x86_64.AppImage"), newer.Feed);
        Assert.Null(UpdateService.CurrentLinuxAppImage);
        Assert.False(StartupUpdatePolicy.QuietInstallSupported);

        var appImage = Path.Combine(_root, "ClipFrog.AppImage");
        File.WriteAllText(appImage, "old");
        // Pointing APPIMAGE at an existing file turns on both the AppImage path and quiet install.
        Environment.SetEnvironmentVariable("APPIMAGE", appImage);
        Assert.Equal(appImage, UpdateService.CurrentLinuxAppImage);
        Assert.True(StartupUpdatePolicy.QuietInstallSupported);

        // Nothing is expected to listen on loopback port 9, so the check fails with the HTTP
        // exception instead of reporting current.
        Environment.SetEnvironmentVariable("CLIPFROG_DOWNLOADS", "http://127.0.0.1:9");
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateService.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task AppImageUpdateReplacesTheRunningFileAndStartsIt()
    {
        var marker = Path.Combine(_root, "started");
        // A shell script that creates the marker when run, padded with 300,000 comment characters
        // so the download spans more than one progress report.
        var script = $"#!/bin/sh\ntouch '{marker}'\n" + new string('#', 300_000) + "\n";
        File.WriteAllText(Site("clipfrog/ClipFrog-x86_64.AppImage"), script);
        var appImage = Path.Combine(_root, "ClipFrog.AppImage");
        File.WriteAllText(appImage, "old");
        Environment.SetEnvironmentVariable("APPIMAGE", appImage);
        var reports = new List<UpdateDownloadProgress>();

        var path = await UpdateService.DownloadAppImageAsync(
            new UpdateFeed("99.1.0", "", "ClipFrog-x86_64.AppImage"), new SyncProgress<UpdateDownloadProgress>(reports.Add), CancellationToken.None);

        Assert.Equal(appImage, path);
        Assert.Equal(script, File.ReadAllText(appImage));
        Assert.True(reports.Count > 1);
        Assert.Equal(100, reports[^1].Percent);
        Assert.Contains("ClipFrog 99.1.0", reports[0].Message);
        // GetFiles lists files only, not the site folder, so this proves the download leaves
        // nothing beside the replaced file.
        Assert.Single(Directory.GetFiles(_root));
        UpdateService.LaunchLinuxUpdate(path);
        // Launching runs the new file as a script; the test waits up to 10 seconds for the marker
        // it creates.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(marker), 10000));
    }

    [Fact]
    public async Task FfmpegDownloadIsStoredExecutableAndFoundNextTimeWhileFailureAndCancelLeaveNothing()
    {
        // Redirects the data folder under the root so DownloadedPath points inside the temporary
        // tree.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        var folder = Path.GetDirectoryName(FfmpegService.DownloadedPath)!;

        // No ffmpeg file is on the site yet, so the server answers 404 and the message must carry
        // that status.
        var missing = await Assert.ThrowsAsync<IOException>(() => new FfmpegService().EnsureAsync(new SyncProgress<FfmpegProgress>(_ => { }), CancellationToken.None));
        Assert.Contains("404", missing.Message);
        Assert.Empty(Directory.GetFiles(folder));

        // A million padding characters make the download long enough for a cancel to land
        // mid-transfer and for several reports.
        var binary = "#!/bin/sh\necho ffmpeg\n" + new string('#', 1_000_000) + "\n";
        File.WriteAllText(Site("ffmpeg/linux-x64/ffmpeg"), binary);
        using var cancel = new CancellationTokenSource();
        // The first progress report cancels the token, so the download stops partway and must
        // leave no partial file.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new FfmpegService().EnsureAsync(new SyncProgress<FfmpegProgress>(_ => cancel.Cancel()), cancel.Token));
        Assert.Empty(Directory.GetFiles(folder));

        var ffmpeg = new FfmpegService();
        var reports = new List<FfmpegProgress>();
        await ffmpeg.EnsureAsync(new SyncProgress<FfmpegProgress>(reports.Add), CancellationToken.None);
        Assert.Equal(FfmpegService.DownloadedPath, ffmpeg.CurrentPath);
        Assert.True(ffmpeg.IsReady);
        Assert.Equal(binary, File.ReadAllText(FfmpegService.DownloadedPath));
        // The stored download must be marked user-executable.
        Assert.True(new FileInfo(FfmpegService.DownloadedPath).UnixFileMode.HasFlag(UnixFileMode.UserExecute));
        Assert.Equal([FfmpegService.DownloadedPath], Directory.GetFiles(folder));
        Assert.True(reports.Count > 2);
        Assert.Equal(100, reports[^1].Percent);
        // The text is ASCII, so its character count equals the byte count the download reports.
        Assert.Equal(binary.Length, reports[^1].TotalBytes);
        Assert.Contains("Downloading FFmpeg", reports[0].Message);
        // A fresh service finds the stored file without downloading again.
        Assert.Equal(FfmpegService.DownloadedPath, new FfmpegService().FindExisting());
    }

    public void Dispose()
    {
        // The server is killed and awaited before the folder it serves is deleted.
        _server.Kill();
        _server.WaitForExit();
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        Directory.Delete(_root, recursive: true);
    }

    private string Site(string path) => Path.Combine(_root, "site", path);

    /// <summary>
    /// The $$ raw string makes single braces literal JSON and {{version}} the interpolation.
    /// </summary>
    private void WriteFeed(string version) => File.WriteAllText(
        Site("clipfrog/latest.json"), $$"""{"version": "{{version}}", "notes": "Faster.", "appImageUrl": "ClipFrog-x86_64.AppImage"}""");

    /// <summary>Reports on the downloading thread, so a test sees every report in order.</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Calls the delegate directly; Progress&lt;T&gt; would post reports to the captured
        /// context or thread pool, where they could arrive out of order or after the await returns.
        /// </summary>
        public void Report(T value) => report(value);
    }
}

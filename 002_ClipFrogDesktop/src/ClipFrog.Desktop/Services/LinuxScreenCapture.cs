/*
 * Freezes the whole Linux virtual screen as one bitmap. CaptureVirtualScreenAsync checks which
 * tools are on PATH and whether a session bus address is set, asks LinuxCapturePlan for an order
 * of still backends, and passes each in turn to FirstWorkingAsync, which calls GrabAsync until one
 * succeeds. GrabAsync has the backend write a PNG into a fresh temporary folder through RunAsync,
 * or asks the portal for a file. It loads that PNG into a FreezeCapture, then deletes the file and
 * the folder. Only the x11grab path sets a nonzero origin.
 */
using System.Diagnostics;
using Avalonia.Media.Imaging;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Services;

/// <summary>A still of the whole virtual screen and where it lies.</summary>
public sealed class FreezeCapture
{
    public FreezeCapture(Bitmap bitmap, int originX, int originY)
    {
        Bitmap = bitmap;
        OriginX = originX;
        OriginY = originY;
    }

    public Bitmap Bitmap { get; }

    public int OriginX { get; }

    public int OriginY { get; }

    /// <summary>
    /// Width and height are read from the bitmap each time rather than stored.
    /// </summary>
    public int PixelWidth => Bitmap.PixelSize.Width;

    public int PixelHeight => Bitmap.PixelSize.Height;
}

/// <summary>Freezes the whole virtual screen with the first still backend of <c>LinuxCapturePlan</c> that works.</summary>
public static class LinuxScreenCapture
{
    /// <remarks><paramref name="area"/> is the union of the monitors in pixels: x11grab takes just it, not the root window's unused rest.</remarks>
    public static Task<FreezeCapture> CaptureVirtualScreenAsync(LinuxDesktopSession session, CancellationToken cancellationToken, string? ffmpegPath, Avalonia.PixelRect area)
    {
        // A missing or null ffmpegPath falls back to a PATH lookup; when both fail, ffmpeg stays
        // null and Ffmpeg is reported unavailable.
        var ffmpeg = File.Exists(ffmpegPath) ? ffmpegPath : LinuxProcess.FindCommand("ffmpeg");
        // The portal counts as available only when DBUS_SESSION_BUS_ADDRESS is set and non-empty.
        var tools = new LinuxToolAvailability(
            Ffmpeg: ffmpeg is not null,
            Grim: LinuxProcess.FindCommand("grim") is not null,
            Spectacle: LinuxProcess.FindCommand("spectacle") is not null,
            GnomeScreenshot: LinuxProcess.FindCommand("gnome-screenshot") is not null,
            PortalBus: !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS")));
        return FirstWorkingAsync(
            LinuxCapturePlan.StillOrder(session, tools),
            backend => GrabAsync(backend, session, ffmpeg, area, cancellationToken),
            CapturePermissionCopy.Still(session),
            cancellationToken);
    }

    /// <summary>Tries each backend in order; a failure falls through to the next (a cancelled portal dialog ends the capture), none working throws <paramref name="failure"/>.</summary>
    internal static async Task<T> FirstWorkingAsync<T>(
        IEnumerable<LinuxStillBackend> order, Func<LinuxStillBackend, Task<T>> attempt, string failure, CancellationToken cancellationToken)
    {
        foreach (var backend in order)
        {
            // Checked before each attempt, so a cancellation between backends starts no further
            // tool.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return await attempt(backend);
            }
            catch (PortalException ex) when (ex.Cancelled)
            {
                // Cancel in the portal's dialog: no other backend grabs the screen the user declined to share.
                throw new OperationCanceledException(ex.Message, ex);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter lets errors raised after cancellation propagate unchanged; any other
                // failure is only traced, and the loop moves on.
                TestHooks.Trace($"still backend {backend} failed: {ex.Message}");
            }
        }

        // An empty order or a run of failures ends here; cancellation still wins over the failure
        // message.
        cancellationToken.ThrowIfCancellationRequested();
        throw new InvalidOperationException(failure);
    }

    private static async Task<FreezeCapture> GrabAsync(LinuxStillBackend backend, LinuxDesktopSession session, string? ffmpeg, Avalonia.PixelRect area, CancellationToken cancellationToken)
    {
        // A folder only this user can read: the still shows the whole screen.
        var folder = Directory.CreateTempSubdirectory("clipfrog-freeze-").FullName;
        var path = Path.Combine(folder, "freeze.png");
        // Grim, Spectacle, gnome-screenshot and portal stills are taken to start at 0,0.
        var origin = default(Avalonia.PixelPoint);
        try
        {
            switch (backend)
            {
                case LinuxStillBackend.X11Grab:
                    // For an area at 640,0 of 800x600, this passes "-video_size 800x600" and the
                    // input "<display>+640,0", so the grab covers just that rectangle and origin
                    // becomes 640,0.
                    await RunAsync(ffmpeg!, cancellationToken, "-loglevel", "error", "-y", "-f", "x11grab", "-draw_mouse", "0",
                        "-video_size", $"{area.Width}x{area.Height}", "-i", $"{session.X11Display}+{area.X},{area.Y}", "-frames:v", "1", path);
                    origin = new Avalonia.PixelPoint(area.X, area.Y);
                    break;
                case LinuxStillBackend.Grim:
                    await RunAsync("grim", cancellationToken, path);
                    break;
                case LinuxStillBackend.Spectacle:
                    await RunAsync("spectacle", cancellationToken, "--background", "--nonotify", "--fullscreen", "--output", path);
                    break;
                case LinuxStillBackend.GnomeScreenshot:
                    await RunAsync("gnome-screenshot", cancellationToken, "--file=" + path);
                    break;
                case LinuxStillBackend.Portal:
                    using (var portal = await XdgPortal.ConnectAsync())
                    {
                        // The portal returns a file URI. Path now names the portal's file, so the
                        // finally deletes that file rather than one in the temporary folder.
                        path = new Uri(await portal.ScreenshotAsync(false, cancellationToken)).LocalPath;
                    }
                    break;
            }

            TestHooks.Trace($"still backend {backend}");
            // The PNG is decoded here, before the finally removes the file.
            await using var stream = File.OpenRead(path);
            return new FreezeCapture(new Bitmap(stream), origin.X, origin.Y);
        }
        finally
        {
            FfmpegService.TryDelete(path);
            Directory.Delete(folder, recursive: true);
        }
    }

    private static async Task RunAsync(string file, CancellationToken cancellationToken, params string[] args)
    {
        // Standard error is redirected so a failed exit can report its text.
        var info = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardError = true };
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        using var process = Process.Start(info) ?? throw new InvalidOperationException(file + " did not start.");
        // Reading starts before the wait so a full stderr pipe cannot stall the child. It takes
        // CancellationToken.None, so the read still completes after a kill.
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the tool and all its children are killed before the exception is
            // rethrown.
            process.Kill(entireProcessTree: true);
            throw;
        }

        if (process.ExitCode != 0)
        {
            // A nonzero exit becomes an exception carrying the tool name, exit code and trimmed
            // stderr, which FirstWorkingAsync traces.
            throw new InvalidOperationException($"{Path.GetFileName(file)} exited with code {process.ExitCode}: {(await error).Trim()}");
        }
    }
}

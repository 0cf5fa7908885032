using System.Diagnostics;
using System.Runtime.InteropServices;
using ClippingTool.Models;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Services;

/// <summary>Records a screen region to a raw MP4 with the first backend <c>LinuxCapturePlan.MotionOrder</c> names that works.</summary>
public static class LinuxMotionRecorder
{
    /// <summary>
    /// Signal 2 on Linux. wf-recorder and gst-launch finish their output on it as they would on
    /// Ctrl+C.
    /// </summary>
    private const int SIGINT = 2;

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    /// <summary>
    /// Records until the recorder ends by itself (a <c>-t</c> limit) or until cancelled; cancelling asks the
    /// recorder to finish the file, then throws <see cref="OperationCanceledException"/>.
    /// </summary>
    public static async Task RecordAsync(
        ScreenRegion region,
        IReadOnlyList<(int X, int Y, int Width, int Height)> monitors,
        AppSettings settings,
        string rawPath,
        FfmpegService ffmpeg,
        CancellationToken cancellationToken)
    {
        var session = LinuxDesktopSession.FromEnvironment();
        // Null when FFmpeg is not ready. The X11Grab and portal branches below need a path.
        var ffmpegPath = ffmpeg.IsReady ? ffmpeg.CurrentPath : null;
        var tools = new LinuxToolAvailability(
            Ffmpeg: ffmpegPath is not null,
            WfRecorder: LinuxProcess.FindCommand("wf-recorder") is not null,
            GstPipeWire: LinuxProcess.FindCommand("gst-launch-1.0") is not null,
            PortalBus: Tmds.DBus.Protocol.Address.Session is not null);
        foreach (var backend in LinuxCapturePlan.MotionOrder(session, tools))
        {
            // A cancel that arrives after a failed backend starts no further backend.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                TestHooks.Trace($"record {backend}");
                switch (backend)
                {
                    case LinuxMotionBackend.X11Grab:
                        using (var recorder = Start(ffmpegPath!, FfmpegCaptureArguments.LinuxX11Grab(region, settings, rawPath, session.X11Display!)))
                        {
                            // FFmpeg ends on "q" from standard input and finishes the MP4.
                            await RunRecorderAsync(recorder, () => recorder.StandardInput.Write('q'), cancellationToken);
                        }

                        break;
                    case LinuxMotionBackend.WfRecorder:
                        using (var recorder = Start("wf-recorder", FfmpegCaptureArguments.WfRecorder(region, settings, rawPath)))
                        {
                            await RunRecorderAsync(recorder, () => kill(recorder.Id, SIGINT), cancellationToken);
                        }

                        break;
                    default:
                        await RecordPortalAsync(region, monitors, settings, rawPath, ffmpegPath!, cancellationToken);
                        break;
                }

                // The first backend that completes ends the search. Failures move on to the next
                // one.
                return;
            }
            catch (PortalException ex) when (ex.Cancelled)
            {
                // Cancel in the screen-share chooser ends the capture; no other backend records.
                throw new OperationCanceledException(ex.Message, ex);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other failure is traced and the next backend is tried. Cancellation passes
                // through untouched.
                TestHooks.Trace($"record {backend} failed: {ex.Message}");
            }
        }

        // A cancel during the last attempt surfaces as cancellation, not as the permission
        // message.
        cancellationToken.ThrowIfCancellationRequested();
        throw new InvalidOperationException(CapturePermissionCopy.Motion(session, tools));
    }

    /// <summary>The ScreenCast portal shares a monitor; GStreamer reads its PipeWire node and FFmpeg crops the region from it.</summary>
    private static async Task RecordPortalAsync(
        ScreenRegion region,
        IReadOnlyList<(int X, int Y, int Width, int Height)> monitors,
        AppSettings settings,
        string rawPath,
        string ffmpegPath,
        CancellationToken cancellationToken)
    {
        using var portal = await XdgPortal.ConnectAsync();
        var handle = await portal.CreateSessionAsync("org.freedesktop.portal.ScreenCast", cancellationToken);
        try
        {
            // ScreenCast cursor modes are bit flags: 1 is hidden and 2 is embedded.
            uint cursor = settings.CaptureCursor ? 2u : 1u;
            try
            {
                var modes = await portal.GetUInt32PropertyAsync("org.freedesktop.portal.ScreenCast", "AvailableCursorModes");
                // The requested mode is kept only if the portal advertises it. It becomes 0 when
                // the portal does not, or when the property cannot be read.
                cursor = (modes & cursor) != 0 ? cursor : 0;
            }
            catch (Exception)
            {
                cursor = 0;
            }

            var (streams, _) = await portal.StartScreenCastAsync(handle, cursor, null, cancellationToken);
            // Only the first shared stream is recorded.
            var stream = streams[0];
            var index = stream is { HasPosition: true, HasSize: true }
                ? LinuxCapturePlan.MonitorForStream(monitors, stream.X, stream.Y, stream.Width, stream.Height)
                : -1;
            if (index < 0)
            {
                // Unknown geometry: the shared screen is taken to be the one the region lies on.
                index = LinuxCapturePlan.MonitorFor(region, monitors);
            }

            if (index < 0)
            {
                // Thrown so that RecordAsync moves on to the next backend.
                throw new InvalidOperationException("The shared screen could not be matched to a monitor.");
            }

            var monitor = monitors[index];
            // Throws when the region is not within this monitor, which also moves on to the next
            // backend.
            var crop = LinuxCapturePlan.CropWithin(region, monitor.X, monitor.Y, monitor.Width, monitor.Height);
            using var remote = await portal.OpenPipeWireRemoteAsync(handle);
            // Stays -1 when the portal gives no remote.
            var fd = -1;
            if (remote is not null)
            {
                // Must be inheritable so that gst-launch can read the PipeWire node through this
                // descriptor.
                XdgPortal.AllowInherit(remote);
                fd = (int)remote.DangerousGetHandle();
            }

            using var gst = Start("gst-launch-1.0", FfmpegCaptureArguments.GstPipeWireToY4m(stream.NodeId, fd, settings.Fps), output: true);
            // The child now holds its own copy, so this process closes its copy right away.
            remote?.Dispose();
            // Drains GStreamer's error output so it never blocks on a full pipe.
            _ = gst.StandardError.ReadToEndAsync(CancellationToken.None);
            using var encoder = Start(ffmpegPath, FfmpegCaptureArguments.LinuxY4mCrop(crop, settings, rawPath));
            // Copies GStreamer's Y4M into the encoder. Closing the encoder's input when the copy
            // ends, however it ends, lets the encoder finish the file.
            var pump = gst.StandardOutput.BaseStream.CopyToAsync(encoder.StandardInput.BaseStream).ContinueWith(
                _ =>
                {
                    try
                    {
                        encoder.StandardInput.Close();
                    }
                    catch (IOException)
                    {
                        // The encoder has already ended.
                    }
                },
                TaskScheduler.Default);
            try
            {
                // The encoder finishes the file once GStreamer, stopped with SIGINT, ends the stream.
                await RunRecorderAsync(encoder, () => kill(gst.Id, SIGINT), cancellationToken);
            }
            finally
            {
                // GStreamer is stopped even when the encoder failed. The continuation never
                // faults, so awaiting the pump cannot hide the first error.
                await StopAsync(gst, () => kill(gst.Id, SIGINT));
                await pump;
            }
        }
        finally
        {
            // Runs on every path, including a cancel in the chooser.
            await portal.CloseSessionAsync(handle);
        }
    }

    /// <summary>
    /// Waits for a recorder to end by itself or be cancelled. A recorder that ends with an error
    /// throws, so the next backend is tried; cancelling calls <paramref name="stop"/> so the file is finished.
    /// </summary>
    private static async Task RunRecorderAsync(Process process, Action stop, CancellationToken cancellationToken)
    {
        // Reading starts before the wait so a full error pipe cannot stall the recorder. The text
        // also feeds the failure message.
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        // Asked at the cancel itself: on Quit the dispatcher ends before the catch below runs.
        using var stopAtCancel = cancellationToken.Register(() => AskToStop(process, stop));
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Already asked to finish: wait for it, or kill it.
            await StopAsync(process, () => { });
            throw;
        }

        if (process.ExitCode != 0)
        {
            // The last three non-empty error lines are joined into one line.
            var tail = (await error).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(3);
            throw new InvalidOperationException($"{process.StartInfo.FileName} failed (exit code {process.ExitCode}): {string.Join(' ', tail)}");
        }
    }

    /// <summary>Asks a recorder to finish; kills it when it has not ended within a few seconds.</summary>
    private static async Task StopAsync(Process process, Action stop)
    {
        if (!AskToStop(process, stop))
        {
            return;
        }

        // Gives the recorder 5 seconds to finish the file before it is killed.
        using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await process.WaitForExitAsync(grace.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None);
        }
    }

    /// <summary>Calls <paramref name="stop"/> unless the recorder has ended; false when it had.</summary>
    private static bool AskToStop(Process process, Action stop)
    {
        try
        {
            // A recorder that has already ended is not asked again. False tells StopAsync there is
            // nothing to wait for.
            if (process.HasExited)
            {
                return false;
            }

            stop();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // Its input is already closed: it is ending.
        }

        // True even when stop threw, because the recorder is then ending and is still waited for.
        return true;
    }

    /// <summary>
    /// Input is always redirected so "q" can be written. Error is always redirected, so every
    /// caller must read it. Output is redirected only for the GStreamer pipe.
    /// </summary>
    private static Process Start(string command, string arguments, bool output = false) =>
        Process.Start(new ProcessStartInfo(command, arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = output,
            RedirectStandardError = true,
            UseShellExecute = false,
        }) ?? throw new InvalidOperationException(command + " did not start.");
}

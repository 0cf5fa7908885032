using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Services;

/// <summary>
/// One instance per user session, listening on a Unix socket in
/// <c>$XDG_RUNTIME_DIR</c>. <c>LaunchCommand</c> is the wire format; the
/// directory is private to the login.
///
/// If a stale socket file is left behind (crash, kill -9), the connect
/// attempt fails and we delete and take over.
/// </summary>
public sealed class LinuxInstanceChannel : IDisposable
{
    private readonly Socket _listener;
    private readonly CancellationTokenSource _stop = new();

    public event Action<LaunchAction>? Received;

    /// <remarks>
    /// The fallback is per-uid so two accounts cannot collide once
    /// $XDG_RUNTIME_DIR is gone.
    /// </remarks>
    public static string SocketPath
    {
        get
        {
            var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            if (!string.IsNullOrWhiteSpace(runtime) && System.IO.Directory.Exists(runtime))
                return System.IO.Path.Combine(runtime, "clipfrog.sock");
            return System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), $"clipfrog-{getuid()}.sock");
        }
    }

    /// <summary>User id for the fallback socket name.</summary>
    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern uint getuid();

    /// <summary>
    /// Sends one launch command to the running instance and waits for its
    /// acknowledgement. False when nothing answered or the command was refused.
    /// </summary>
    public static bool TrySend(LaunchAction action, int timeoutMs = 1500)
    {
        var path = SocketPath;
        if (!File.Exists(path)) return false;

        try
        {
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            client.SendTimeout = timeoutMs;
            client.ReceiveTimeout = timeoutMs;
            client.Connect(new UnixDomainSocketEndPoint(path));
            client.Send(Encoding.UTF8.GetBytes(LaunchCommand.ToWire(action) + "\n"));
            var buffer = new byte[16];
            var n = client.Receive(buffer);
            return n > 0 && Encoding.UTF8.GetString(buffer, 0, n).StartsWith("ok", StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// What a launcher finds of a running peer, over the channel it would
    /// send on anyway. Null when nothing answered: no socket, or one left
    /// behind by a crash.
    /// </summary>
    public static string? QueryBuild(int timeoutMs = 1500)
    {
        var path = SocketPath;
        if (!File.Exists(path)) return null;

        try
        {
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            client.SendTimeout = timeoutMs;
            client.ReceiveTimeout = timeoutMs;
            client.Connect(new UnixDomainSocketEndPoint(path));
            client.Send(Encoding.UTF8.GetBytes(InstanceHandshake.Hello + "\n"));
            var buffer = new byte[128];
            var n = client.Receive(buffer);
            return InstanceHandshake.ParseReply(Encoding.UTF8.GetString(buffer, 0, Math.Max(0, n)));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Asks the peer for its exit verb and waits for the channel to go
    /// away. False means the peer kept the channel open within the timeout.
    /// </summary>
    public static bool StopRunning(int timeoutMs = 8000)
    {
        // An unacknowledged exit still counts as success when nothing is listening any more.
        if (!TrySend(LaunchAction.Exit)) return !AnotherInstanceIsListening();

        var deadline = Environment.TickCount64 + timeoutMs;
        // With the 8000 ms default and 100 ms sleeps this makes up to about 80 probes.
        while (Environment.TickCount64 < deadline)
        {
            if (!AnotherInstanceIsListening()) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>
    /// Whether another instance is currently bound to the channel: a
    /// connect on the same socket <see cref="TrySend"/> opens.
    /// </summary>
    public static bool AnotherInstanceIsListening()
    {
        var path = SocketPath;
        if (!System.IO.File.Exists(path)) return false;

        try
        {
            using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            // A connect succeeds only while a listener is bound; a file left by a crash refuses
            // it.
            probe.Connect(new UnixDomainSocketEndPoint(path));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static LinuxInstanceChannel? TryListen()
    {
        var path = SocketPath;
        try
        {
            // The file is deleted only after a connect failed, so a live instance's socket is
            // never removed; Bind would fail while the file exists.
            if (AnotherInstanceIsListening()) return null;
            if (File.Exists(path)) File.Delete(path);

            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            // Keep the socket itself owner-only, since any connect is a
            // launch request into this session.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // Listen follows the mode change; until then a connect is refused, so none is accepted
            // before the file is owner-only.
            listener.Listen(8);

            var channel = new LinuxInstanceChannel(listener);
            _ = channel.AcceptLoopAsync();
            return channel;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        try
        {
            _listener.Dispose();
            System.IO.File.Delete(SocketPath);
        }
        catch (Exception)
        {
            // Best-effort cleanup.
        }
    }

    private LinuxInstanceChannel(Socket listener) => _listener = listener;

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            Socket client;
            // Dispose cancels the token, which makes AcceptAsync throw and ends the loop.
            try { client = await _listener.AcceptAsync(_stop.Token); }
            catch (Exception)
            {
                break;
            }
            // Not awaited, so a slow client cannot hold up the next accept; each handler is capped
            // at 2 seconds.
            _ = HandleAsync(client);
        }
    }

    private async Task HandleAsync(Socket client)
    {
        using (client)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(2000);

                var buffer = new byte[128];
                var n = await client.ReceiveAsync(buffer, SocketFlags.None, timeout.Token);
                // One receive of at most 128 bytes; Trim drops the newline the senders append.
                var request = Encoding.UTF8.GetString(buffer, 0, n).Trim();

                if (request == InstanceHandshake.Hello)
                {
                    await client.SendAsync(
                        Encoding.UTF8.GetBytes(InstanceHandshake.Reply(AppVersion.Build) + "\n"),
                        SocketFlags.None, timeout.Token);
                    return;
                }

                var action = LaunchCommand.FromWire(request);
                // The acknowledgement goes out before the UI post, so the sender's wait does not
                // depend on the UI thread.
                await client.SendAsync(
                    Encoding.UTF8.GetBytes(action == LaunchAction.Unknown ? "no\n" : "ok\n"),
                    SocketFlags.None, timeout.Token);

                if (action != LaunchAction.Unknown)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => Received?.Invoke(action));
            }
            catch (Exception)
            {
                // A dropped or timed-out client is ignored.
            }
        }
    }
}

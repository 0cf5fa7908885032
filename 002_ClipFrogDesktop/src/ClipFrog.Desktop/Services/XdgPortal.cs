/*
 * Talks to the XDG desktop portal over the D-Bus session bus by building raw method calls with
 * Tmds.DBus.Protocol. ConnectAsync opens one connection, which every later call shares, and then
 * tries to register the app id with the host registry. Request-style calls (screenshot, session
 * creation, screencast selection and start, shortcut binding) all go through RequestAsync. It
 * subscribes to the Response signal, makes the call, waits with a timeout and turns the response
 * code into a result or a PortalException. The session handle from CreateSessionAsync is what
 * StartScreenCastAsync, OpenPipeWireRemoteAsync, BindShortcutsAsync, WatchShortcutsAsync and
 * CloseSessionAsync take. AllowInherit prepares the returned PipeWire descriptor for a child
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Tmds.DBus.Protocol;

namespace ClipFrog.Desktop.Services;

/// <summary>
/// The few <c>org.freedesktop.portal.Desktop</c> calls ClipFrog needs, spoken directly over the
/// session bus.
/// </summary>
public sealed class XdgPortal : IDisposable
{
    /// <summary>
    /// Sent as the first argument of the host registry Register call in TryRegisterHostAppAsync.
    /// </summary>
    public const string AppId = "app.mivitra.ClipFrog";

    private const string Service = "org.freedesktop.portal.Desktop";
    private const string DesktopPath = "/org/freedesktop/portal/desktop";
    /// <summary>
    /// fcntl command number passed by AllowInherit to overwrite a descriptor's flags.
    /// </summary>
    private const int F_SETFD = 2;
    /// <summary>
    /// Static, so it is shared by every instance in the process; NewToken increments it atomically
    /// so two concurrent requests never get the same token.
    /// </summary>
    private static int s_tokenCounter;

    /// <summary>
    /// Owned by this instance: Dispose disposes it, and the Connection property hands out the same
    /// object.
    /// </summary>
    private readonly Connection _connection;

    private XdgPortal(Connection connection) => _connection = connection;

    /// <summary>Connects to the session bus and registers the app id; throws when unreachable.</summary>
    public static async Task<XdgPortal> ConnectAsync()
    {
        // Address.Session is null when no session bus address is set; failing here means no
        // connection object is ever created.
        string address = Address.Session
            ?? throw new PortalException("No D-Bus session bus (DBUS_SESSION_BUS_ADDRESS is not set).", 2u);
        var connection = new Connection(address);
        // If connecting fails the connection is disposed before the original exception is
        // rethrown, so a failed ConnectAsync leaves nothing open.
        try
        {
            await connection.ConnectAsync();
        }
        catch
        {
            connection.Dispose();
            throw;
        }

        var portal = new XdgPortal(connection);
        // Registration swallows its own errors, so after a successful connect ConnectAsync always
        // returns a portal.
        await portal.TryRegisterHostAppAsync();
        return portal;
    }

    public Connection Connection => _connection;

    public void Dispose() => _connection.Dispose();

    /// <summary>True when the well-known name has an owner; false when the peer isn't on the bus.</summary>
    public async Task<bool> NameHasOwnerAsync(string name)
    {
        // Asks the bus daemon itself rather than the portal, so this works even when no portal
        // service is running.
        var message = Build(
            "org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "NameHasOwner",
            "s", (ref MessageWriter body) => body.WriteString(name));

        return await _connection.CallMethodAsync(message, static (Message m, object? _) => m.GetBodyReader().ReadBool());
    }

    /// <summary>
    /// Reads the interface's version property through Properties.Get; any D-Bus error, such as the
    /// interface not existing, becomes 0, which StartScreenCastAsync treats as below every feature
    /// threshold.
    /// </summary>
    public async Task<uint> GetVersionAsync(string portalInterface)
    {
        try
        {
            var message = Build(
                Service, DesktopPath, "org.freedesktop.DBus.Properties", "Get",
                "ss", (ref MessageWriter body) => { body.WriteString(portalInterface); body.WriteString("version"); });

            return await _connection.CallMethodAsync(
                message,
                static (Message m, object? _) => m.GetBodyReader().ReadVariantValue().GetUInt32());
        }
        catch (DBusException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Same Properties.Get call as GetVersionAsync, but D-Bus errors propagate to the caller
    /// instead of becoming 0.
    /// </summary>
    public async Task<uint> GetUInt32PropertyAsync(string portalInterface, string property)
    {
        var message = Build(
            Service, DesktopPath, "org.freedesktop.DBus.Properties", "Get",
            "ss", (ref MessageWriter body) => { body.WriteString(portalInterface); body.WriteString(property); });

        return await _connection.CallMethodAsync(
            message,
            static (Message m, object? _) => m.GetBodyReader().ReadVariantValue().GetUInt32());
    }

    /// <summary>Screenshot portal; returns the file URI of the capture.</summary>
    public async Task<string> ScreenshotAsync(bool interactive, CancellationToken cancellationToken)
    {
        // The same token goes into handle_token and into the request path that RequestAsync
        // predicts, so both must use this one value.
        string token = NewToken();
        var results = await RequestAsync(
            "org.freedesktop.portal.Screenshot", "Screenshot",
            "sa{sv}", token,
            (ref MessageWriter writer) =>
            {
                // The leading string is the portal's parent-window argument, left empty because no
                // window identifier is passed.
                writer.WriteString("");
                writer.WriteDictionary(new Dictionary<string, Variant>
                {
                    ["handle_token"] = token,
                    ["interactive"] = interactive,
                    ["modal"] = false
                });
            },
            TimeSpan.FromMinutes(2),
            cancellationToken);

        // A successful response without a "uri" entry still counts as a failure and is reported
        // with code 2.
        return results.TryGetValue("uri", out var uri)
            ? uri.GetString()
            : throw new PortalException("The screenshot portal did not return a file.", 2u);
    }

    /// <summary>
    /// The call carries only an options dictionary; session_handle_token gets a second fresh token,
    /// separate from the request's handle_token.
    /// </summary>
    public async Task<string> CreateSessionAsync(string portalInterface, CancellationToken cancellationToken)
    {
        string token = NewToken();
        var results = await RequestAsync(
            portalInterface, "CreateSession",
            "a{sv}", token,
            (ref MessageWriter writer) => writer.WriteDictionary(new Dictionary<string, Variant>
            {
                ["handle_token"] = token,
                ["session_handle_token"] = NewToken()
            }),
            TimeSpan.FromSeconds(30),
            cancellationToken);

        // The returned handle is the session object path every other session method expects.
        if (!results.TryGetValue("session_handle", out var handle))
        {
            throw new PortalException("The portal did not create a session.", 2u);
        }

        // Current portal implementations return a string; the spec asks for an object path.
        return handle.Type == VariantValueType.ObjectPath ? handle.GetObjectPath() : handle.GetString();
    }

    /// <summary>Negotiates the shared screen; the Start response carries the PipeWire stream node ids.</summary>
    public async Task<(IReadOnlyList<PortalStream> Streams, string? RestoreToken)> StartScreenCastAsync(
        string session,
        uint cursorMode,
        string? restoreToken,
        CancellationToken cancellationToken)
    {
        // Read first because the persistence options below are only added for interface version 4
        // or later; a failed lookup gives 0 and skips them.
        uint version = await GetVersionAsync("org.freedesktop.portal.ScreenCast");

        // SelectSources must finish before Start; its results are discarded, and only a cancel,
        // denial or timeout matters, which RequestAsync throws.
        string selectToken = NewToken();
        await RequestAsync(
            "org.freedesktop.portal.ScreenCast", "SelectSources",
            "oa{sv}", selectToken,
            (ref MessageWriter writer) =>
            {
                writer.WriteObjectPath(session);
                // types 1u with multiple false asks for a single monitor source, per the portal's
                // source-type bitmask.
                var options = new Dictionary<string, Variant>
                {
                    ["handle_token"] = selectToken,
                    ["types"] = 1u,
                    ["multiple"] = false
                };

                // A cursor mode of 0 leaves the option out so the portal uses its own default.
                if (cursorMode != 0)
                {
                    options["cursor_mode"] = cursorMode;
                }

                if (version >= 4)
                {
                    // 2 = the portal may restore a previously selected screen instead of asking again.
                    options["persist_mode"] = 2u;

                    // A blank restore token is never sent, so the first run always shows the
                    // picker.
                    if (!string.IsNullOrWhiteSpace(restoreToken))
                    {
                        options["restore_token"] = restoreToken;
                    }
                }

                writer.WriteDictionary(options);
            },
            TimeSpan.FromSeconds(30),
            cancellationToken);

        // Start has its own token and request; the empty string is again the parent-window
        // argument, and the longer timeout leaves room for the user to pick a screen.
        string startToken = NewToken();
        var results = await RequestAsync(
            "org.freedesktop.portal.ScreenCast", "Start",
            "osa{sv}", startToken,
            (ref MessageWriter writer) =>
            {
                writer.WriteObjectPath(session);
                writer.WriteString("");
                writer.WriteDictionary(new Dictionary<string, Variant> { ["handle_token"] = startToken });
            },
            TimeSpan.FromMinutes(3),
            cancellationToken);

        // A missing or empty streams array means nothing was shared and is reported as a failure.
        if (!results.TryGetValue("streams", out VariantValue streams) || streams.Count < 1)
        {
            throw new PortalException("The screencast portal did not share a screen.", 2u);
        }

        var list = new List<PortalStream>();
        // Each stream is a (u a{sv}) struct: item 0 is the PipeWire node id, item 1 its properties
        // dictionary.
        for (int i = 0; i < streams.Count; i++)
        {
            VariantValue stream = streams.GetItem(i);
            uint nodeId = stream.GetItem(0).GetUInt32();
            VariantValue properties = stream.GetItem(1);

            // The has-flags tell an absent position or size apart from a real value of zero.
            int x = 0, y = 0, width = 0, height = 0;
            bool hasPosition = false, hasSize = false;
            for (int p = 0; p < properties.Count; p++)
            {
                var entry = properties.GetDictionaryEntry(p);
                string key = entry.Key.GetString();
                VariantValue value = Unwrap(entry.Value);
                // Values are (ii) pairs wrapped in a variant; for a size of (1920, 1080) width
                // becomes 1920 and height 1080. Pairs that do not have exactly two items are
                // ignored and leave the flag false.
                if (key == "position" && value.Count == 2)
                {
                    x = value.GetItem(0).GetInt32();
                    y = value.GetItem(1).GetInt32();
                    hasPosition = true;
                }
                else if (key == "size" && value.Count == 2)
                {
                    width = value.GetItem(0).GetInt32();
                    height = value.GetItem(1).GetInt32();
                    hasSize = true;
                }
            }

            list.Add(new PortalStream(nodeId, x, y, width, height, hasPosition, hasSize));
        }

        // Present only when the portal agreed to persist the selection; passing it back as
        // restoreToken on the next call lets the portal skip asking again.
        string? newRestoreToken = results.TryGetValue("restore_token", out VariantValue token)
            ? token.GetString()
            : null;

        return (list, newRestoreToken);
    }

    /// <summary>The dedicated PipeWire remote; without it GStreamer's default pipewiresrc can't see portal nodes.</summary>
    public async Task<SafeFileHandle?> OpenPipeWireRemoteAsync(string session)
    {
        // Unlike the request methods this answers directly, with a Unix file descriptor in the
        // reply.
        try
        {
            var message = Build(
                Service, DesktopPath, "org.freedesktop.portal.ScreenCast", "OpenPipeWireRemote",
                "oa{sv}",
                (ref MessageWriter body) =>
                {
                    body.WriteObjectPath(session);
                    body.WriteDictionary(new Dictionary<string, Variant>());
                });

            // The descriptor comes back wrapped in a SafeFileHandle that the caller then owns; a
            // D-Bus error returns null instead of throwing.
            return await _connection.CallMethodAsync(
                message,
                static (Message m, object? _) => m.GetBodyReader().ReadHandle<SafeFileHandle>());
        }
        catch (DBusException)
        {
            return null;
        }
    }

    /// <summary>Closes the portal session so the compositor ends sharing and drops its indicator.</summary>
    public async Task CloseSessionAsync(string session)
    {
        try
        {
            // Close is called on the session's own object path with no body; every exception is
            // swallowed, so closing an already-closed session does not throw.
            var message = Build(Service, session, "org.freedesktop.portal.Session", "Close", signature: null, body: null);
            await _connection.CallMethodAsync(message);
        }
        catch (Exception)
        {
            // Already gone, or the portal went away; nothing to clean up then.
        }
    }

    /// <summary>Registers the hotkeys; the compositor may let the user change the preferred triggers.</summary>
    public async Task<IReadOnlyDictionary<string, string>> BindShortcutsAsync(
        string session,
        IReadOnlyList<(string Id, string Description, string Trigger)> shortcuts,
        CancellationToken cancellationToken)
    {
        // Shortcuts are sent as an array of (sa{sv}) structs, each an id plus a properties
        // dictionary.
        string token = NewToken();
        var results = await RequestAsync(
            "org.freedesktop.portal.GlobalShortcuts", "BindShortcuts",
            "oa(sa{sv})sa{sv}", token,
            (ref MessageWriter writer) =>
            {
                writer.WriteObjectPath(session);
                // The array start marker must be passed back to WriteArrayEnd so the writer can
                // fill in the array length.
                ArrayStart shortcutList = writer.WriteArrayStart(DBusType.Struct);
                foreach ((string id, string description, string trigger) in shortcuts)
                {
                    writer.WriteStructureStart();
                    writer.WriteString(id);
                    var properties = new Dictionary<string, Variant> { ["description"] = description };
                    // preferred_trigger is added only for a nonblank trigger; the description is
                    // always sent.
                    if (!string.IsNullOrWhiteSpace(trigger))
                    {
                        properties["preferred_trigger"] = trigger;
                    }

                    writer.WriteDictionary(properties);
                }

                writer.WriteArrayEnd(shortcutList);
                // Empty parent-window argument, followed by the request options carrying the
                // handle token.
                writer.WriteString("");
                writer.WriteDictionary(new Dictionary<string, Variant> { ["handle_token"] = token });
            },
            TimeSpan.FromMinutes(3),
            cancellationToken);

        // Maps each bound id to the portal's trigger_description, using ordinal comparison; if the
        // response lacks "shortcuts" the map is returned empty.
        var bound = new Dictionary<string, string>(StringComparer.Ordinal);
        if (results.TryGetValue("shortcuts", out VariantValue list))
        {
            for (int i = 0; i < list.Count; i++)
            {
                VariantValue entry = list.GetItem(i);
                string id = entry.GetItem(0).GetString();
                VariantValue properties = entry.GetItem(1);
                // Stays empty when the portal gives no trigger_description for that id.
                string trigger = "";
                for (int p = 0; p < properties.Count; p++)
                {
                    var property = properties.GetDictionaryEntry(p);
                    if (property.Key.GetString() == "trigger_description")
                    {
                        trigger = Unwrap(property.Value).GetString();
                    }
                }

                // A repeated id overwrites the earlier entry, so the last one wins.
                bound[id] = trigger;
            }
        }

        return bound;
    }

    /// <summary>Activations of the session's shortcuts.</summary>
    public ValueTask<IDisposable> WatchShortcutsAsync(string session, Action<string> activated)
    {
        // Matches every Activated signal on the desktop path; sessions are told apart by the
        // signal's first argument, not by the rule.
        var rule = new MatchRule
        {
            Type = MessageType.Signal,
            Interface = "org.freedesktop.portal.GlobalShortcuts",
            Member = "Activated",
            Path = DesktopPath
        };

        return _connection.AddMatchAsync(
            rule,
            static (Message m, object? _) =>
            {
                Reader reader = m.GetBodyReader();
                // Only the session path and shortcut id are read; the remaining signal arguments
                // are left unread.
                string path = reader.ReadObjectPathAsString().ToString();
                string shortcutId = reader.ReadString();
                return (path, shortcutId);
            },
            (Exception? exception, (string Path, string ShortcutId) value, object? _, object? _) =>
            {
                // Activations for other sessions are ignored, and errors delivered by the match
                // are dropped without calling activated.
                if (exception is null && value.Path == session)
                {
                    activated(value.ShortcutId);
                }
            },
            null,
            null,
            false,
            ObserverFlags.None);
    }

    /// <summary>
    /// Tells the portal host which .desktop file this process is.
    /// Failures are ignored: a working screencast never depends on it.
    /// </summary>
    private async Task TryRegisterHostAppAsync()
    {
        // Called once from ConnectAsync before the portal is returned; every exception is
        // swallowed.
        try
        {
            var message = Build(
                Service, DesktopPath, "org.freedesktop.host.portal.Registry", "Register",
                "sa{sv}",
                (ref MessageWriter body) =>
                {
                    body.WriteString(AppId);
                    body.WriteDictionary(new Dictionary<string, Variant>());
                });

            await _connection.CallMethodAsync(message);
        }
        catch (Exception)
        {
            // Older portal implementations don't carry the host.portal.Registry interface.
        }
    }

    /// <summary>
    /// The unique bus name without its leading colon and with dots turned into underscores, e.g.
    /// ":1.42" becomes "1_42", matching the sender part of the portal's request path.
    /// </summary>
    private string SenderPathElement => _connection.UniqueName.TrimStart(':').Replace('.', '_');

    /// <summary>
    /// With process id 1234 and counter 5 this yields "clipfrog1234_5"; it contains only letters,
    /// digits and underscores, so it is valid as an object path element.
    /// </summary>
    private static string NewToken() => $"clipfrog{Environment.ProcessId}_{Interlocked.Increment(ref s_tokenCounter)}";

    /// <summary>Properties dicts are a{sv} of v; peel one variant layer before indexing into them.</summary>
    private static VariantValue Unwrap(VariantValue value) => value.Type == VariantValueType.Variant ? value.GetItem(0) : value;

    /// <summary>
    /// Portal methods answer immediately with a Request object path and report the outcome as a
    /// Response signal on that path. Subscribe under a predicted path first, then cross-check the
    /// handle the call returns: different portal backends may substitute their own token.
    /// </summary>
    private async Task<Dictionary<string, VariantValue>> RequestAsync(
        string portalInterface,
        string method,
        string signature,
        string token,
        BodyWriter writeBody,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // With unique name ":1.42" and token "clipfrog1234_5" this predicts
        // "/org/freedesktop/portal/desktop/request/1_42/clipfrog1234_5".
        string expected = $"{DesktopPath}/request/{SenderPathElement}/{token}";
        // Continuations run asynchronously so code awaiting the response does not run inline
        // inside the connection's signal handler.
        var response = new TaskCompletionSource<(uint Code, Dictionary<string, VariantValue> Results)>(TaskCreationOptions.RunContinuationsAsynchronously);

        using IDisposable expectedWatch = await WatchResponseAsync(expected, response);
        // Holds the second subscription, made only when the returned handle differs from the
        // predicted path.
        IDisposable? actualWatch = null;
        try
        {
            // The watch on the predicted path is already in place here, so a Response that arrives
            // before the call returns is not missed.
            var message = Build(Service, DesktopPath, portalInterface, method, signature, writeBody);
            string handle = await _connection.CallMethodAsync(
                message,
                static (Message m, object? _) => m.GetBodyReader().ReadObjectPathAsString().ToString());

            // Both watches complete the same TaskCompletionSource; TrySetResult means whichever
            // Response arrives first wins and the other is ignored.
            if (!string.Equals(handle, expected, StringComparison.Ordinal))
            {
                actualWatch = await WatchResponseAsync(handle, response);
            }

            // Linked so either the caller's token or the timeout ends the wait, and the two can be
            // told apart afterwards.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout);
            try
            {
                (uint code, Dictionary<string, VariantValue> results) = await response.Task.WaitAsync(timeoutCts.Token);
                // Response code 0 is success and 1 is a user cancel; any other code is treated as
                // denial or failure, and the code is kept in the exception.
                return code switch
                {
                    0 => results,
                    1 => throw new PortalException($"The {ShortName(portalInterface)} request was cancelled.", code),
                    _ => throw new PortalException($"The {ShortName(portalInterface)} request was denied or failed.", code)
                };
            }
            catch (OperationCanceledException)
            {
                // The Request is closed so the portal can dismiss any dialog it still shows. The
                // caller's own cancellation is rethrown as is; otherwise the linked token fired
                // from the timeout.
                await CloseRequestAsync(handle);
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                throw new PortalException($"The {ShortName(portalInterface)} request timed out.", 2u);
            }
        }
        catch (DBusException ex)
        {
            // A D-Bus error from the call or the match becomes a PortalException with code 2;
            // PortalExceptions thrown above are not DBusExceptions and pass through unchanged.
            throw new PortalException($"{ShortName(portalInterface)} portal: {ex.ErrorMessage ?? ex.ErrorName}", 2u);
        }
        finally
        {
            // The extra watch is disposed here and the predicted one by its using, so both
            // subscriptions end whatever the outcome.
            actualWatch?.Dispose();
        }
    }

    /// <summary>
    /// Parses the Response body as a u code followed by an a{sv} results dictionary; errors from
    /// the match fault the shared TaskCompletionSource instead.
    /// </summary>
    private ValueTask<IDisposable> WatchResponseAsync(
        string path,
        TaskCompletionSource<(uint Code, Dictionary<string, VariantValue> Results)> response)
    {
        var rule = new MatchRule
        {
            Type = MessageType.Signal,
            Interface = "org.freedesktop.portal.Request",
            Member = "Response",
            Path = path
        };

        return _connection.AddMatchAsync(
            rule,
            static (Message m, object? _) =>
            {
                Reader reader = m.GetBodyReader();
                uint code = reader.ReadUInt32();
                Dictionary<string, VariantValue> results = reader.ReadDictionaryOfStringToVariantValue();
                return (code, results);
            },
            (Exception? exception, (uint Code, Dictionary<string, VariantValue> Results) value, object? _, object? _) =>
            {
                if (exception is not null)
                {
                    response.TrySetException(exception);
                }
                else
                {
                    response.TrySetResult(value);
                }
            },
            null,
            null,
            false,
            ObserverFlags.None);
    }

    /// <summary>
    /// Every exception is ignored, so this can run after the request has already answered or the
    /// portal has gone away.
    /// </summary>
    private async Task CloseRequestAsync(string handle)
    {
        try
        {
            var message = Build(Service, handle, "org.freedesktop.portal.Request", "Close", signature: null, body: null);
            await _connection.CallMethodAsync(message);
        }
        catch (Exception)
        {
            // The request may have answered already.
        }
    }

    /// <summary>Builds a method call by hand.</summary>
    private MessageBuffer Build(string destination, string path, string iface, string member, string? signature, BodyWriter? body)
    {
        // The writer comes from the connection and is disposed in finally even if the body
        // delegate throws. A null signature and null body produce a call with no arguments.
        MessageWriter writer = _connection.GetMessageWriter();
        try
        {
            // The header is written before the body delegate runs, so the arguments it writes must
            // follow the signature given here.
            writer.WriteMethodCallHeader(destination, path, iface, member, signature);
            body?.Invoke(ref writer);
            return writer.CreateMessage();
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// "org.freedesktop.portal.ScreenCast" becomes "ScreenCast"; a name with no dot gives
    /// LastIndexOf -1 and so returns the whole string.
    /// </summary>
    private static string ShortName(string portalInterface) =>
        portalInterface[(portalInterface.LastIndexOf('.') + 1)..];

    /// <summary>Clears FD_CLOEXEC on a descriptor we are about to hand to a child process.</summary>
    public static void AllowInherit(SafeFileHandle handle)
    {
        // Setting the descriptor flags to 0 clears FD_CLOEXEC so the descriptor survives exec. A
        // nonzero return becomes an IOException carrying the errno captured through SetLastError.
        if (fcntl((int)handle.DangerousGetHandle(), F_SETFD, 0) != 0)
        {
            throw new IOException($"Could not share the PipeWire descriptor with GStreamer (errno {Marshal.GetLastPInvokeError()}).");
        }
    }

    /// <summary>glibc fcntl, vararg third parameter left as an int: F_SETFD takes the flag value directly.</summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int fcntl(int fd, int cmd, int arg);
}

using System.Diagnostics;

namespace ClipFrog.Desktop.Tests;

/// <summary>
/// The built program run as a user runs it, on the shared display and bus, with
/// its own HOME and XDG folders. Each start is its own login session (setsid),
/// so runs of different tests never meet through the single-instance mutex.
/// </summary>
public sealed class ClipFrogRun : IDisposable
{
    private readonly DesktopHost _host;
    private readonly List<Process> _started = [];
    private TrayHost? _tray;

    public ClipFrogRun(DesktopHost host)
    {
        _host = host;
        Root = Directory.CreateTempSubdirectory("clipfrog-test-").FullName;
        foreach (var dir in new[] { Home, ConfigHome, DataHome, RuntimeDir })
        {
            Directory.CreateDirectory(dir);
        }

        File.SetUnixFileMode(RuntimeDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment = new Dictionary<string, string>
        {
            ["DISPLAY"] = host.Display,
            ["WAYLAND_DISPLAY"] = "",
            ["XDG_SESSION_TYPE"] = "x11",
            ["XDG_CURRENT_DESKTOP"] = "",
            ["DBUS_SESSION_BUS_ADDRESS"] = host.BusAddress,
            ["HOME"] = Home,
            ["XDG_CONFIG_HOME"] = ConfigHome,
            ["XDG_DATA_HOME"] = DataHome,
            ["XDG_RUNTIME_DIR"] = RuntimeDir,
            ["CLIPFROG_TRACE"] = TracePath,
            // No run reaches the product's download site: a closed local port.
            ["CLIPFROG_DOWNLOADS"] = "http://127.0.0.1:9",
        };
    }

    public static string AppPath => Path.Combine(AppContext.BaseDirectory, "ClipFrog");

    public string Root { get; }

    public string Home => Path.Combine(Root, "home");

    public string ConfigHome => Path.Combine(Root, "config");

    public string DataHome => Path.Combine(Root, "data");

    public string RuntimeDir => Path.Combine(Root, "run");

    public string TracePath => Path.Combine(Root, "trace.log");

    public string SocketPath => Path.Combine(RuntimeDir, "clipfrog.sock");

    public string SettingsPath => Path.Combine(ConfigHome, "ClipFrog", "settings.json");

    public void WriteSettings(IReadOnlyDictionary<string, object> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(values));
    }

    public System.Text.Json.JsonElement ReadSettings() =>
        System.Text.Json.JsonDocument.Parse(File.ReadAllText(SettingsPath)).RootElement;

    /// <summary>The variables every start gets; a test may add or change them first.</summary>
    public Dictionary<string, string> Environment { get; }

    /// <summary>Runs a tray host for as long as this run lasts.</summary>
    public void UseTrayHost() => _tray ??= new TrayHost(_host);

    /// <summary>Starts the program and leaves it running.</summary>
    public Process Start(params string[] args)
    {
        var process = DesktopHost.Spawn("setsid", ["-w", AppPath, .. args], Environment);
        _started.Add(process);
        return process;
    }

    /// <summary>Runs the program to its exit and returns its code and standard output.</summary>
    public (int ExitCode, string Output) Run(params string[] args)
    {
        var process = Start(args);
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(20000))
        {
            DesktopHost.Stop(process);
            throw new TimeoutException("clipfrog " + string.Join(' ', args) + " did not exit.");
        }

        return (process.ExitCode, output.Result);
    }

    /// <summary>Starts a resident instance and waits for its instance socket.</summary>
    public Process StartResident(params string[] args)
    {
        var process = Start(args);
        Assert.True(WaitFor(Answers), "The instance socket did not answer.");
        return process;
    }

    /// <summary>Whether the instance socket answers the build handshake.</summary>
    public bool Answers()
    {
        try
        {
            using var client = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Unspecified);
            client.ReceiveTimeout = 1000;
            client.Connect(new System.Net.Sockets.UnixDomainSocketEndPoint(SocketPath));
            client.Send("hello\n"u8);
            var buffer = new byte[64];
            return client.Receive(buffer) > 0;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
    }

    /// <summary>Serves <paramref name="folder"/> as the download site (the stand-in in stubs/) and points the program at it.</summary>
    public void ServeDownloads(string folder)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "download-server.py")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        var server = DesktopHost.Spawn("python3", [Path.Combine(root, "stubs", "download-server.py"), folder], null);
        _started.Add(server);
        server.BeginErrorReadLine();
        Environment["CLIPFROG_DOWNLOADS"] = server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The download site did not start.");
    }

    public string Trace => File.Exists(TracePath) ? File.ReadAllText(TracePath) : "";

    public bool WaitForTrace(string text, int timeoutMs = 20000) => WaitFor(() => Trace.Contains(text), timeoutMs);

    /// <summary>Names of the visible top-level windows on the display.</summary>
    public IReadOnlyList<string> VisibleWindowNames() =>
        DesktopInput.Xdotool(_host, "search", "--onlyvisible", "--name", ".").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(id => DesktopInput.Xdotool(_host, "getwindowname", id)).ToList();

    public static bool WaitFor(Func<bool> condition, int timeoutMs = 20000)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            if (condition())
            {
                return true;
            }

            Thread.Sleep(100);
        }

        return condition();
    }

    public void Dispose()
    {
        foreach (var process in _started)
        {
            DesktopHost.Stop(process);
        }

        _tray?.Dispose();

        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
            // A file still held open; the temp folder is cleaned later.
        }
    }
}

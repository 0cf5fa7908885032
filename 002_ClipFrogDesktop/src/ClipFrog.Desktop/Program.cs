using Avalonia;
using ClipFrog.Desktop.Services;
using ClippingTool.Services;
using Avalonia.Logging;
using System;
using System.Linq;
using System.Windows.Input;

namespace ClipFrog.Desktop;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Drop every file descriptor the AppImage runtime leaked (most importantly the lock + mount from the prior generation) before any work binds or spawns.
        LinuxProcess.SealAppImageDescriptors();

        // --version / --help must answer and exit without firing an action into the instance the user was only asking about.
        if (args.Any(a => a == "--version" || a == "-v"))
        {
            Console.WriteLine($"ClipFrog {AppVersion.Build} ({LinuxLauncher.AppImage ?? Environment.ProcessPath ?? "clipfrog"})"); // The binary path shows which copy is installed.

            // Null means nothing answered within 1.5 s, so only this copy's build is printed.
            string? runningBuild = LinuxInstanceChannel.QueryBuild(1500);

            if (runningBuild is not null)
            {
                // An empty reply comes from an older build that sends no build line.
                Console.WriteLine($"Running instance: {(runningBuild.Length > 0 ? $"ClipFrog {runningBuild}" : "an older ClipFrog")}");
            }

            return 0;
        }

        if (args.Any(a => a == "--help" || a == "-h"))
        {
            Console.WriteLine("Usage: clipfrog [--tray] [--capture-image | --capture-motion | --settings | --quit]\n" +
                              "  --tray            start hidden in the tray\n" +
                              "  --capture-image   freeze, select and annotate (sent to the running instance)\n" +
                              "  --capture-motion  select and record a GIF / MP4 (sent to the running instance)\n" +
                              "  --settings        open Settings\n" +
                              "  --quit            quit the running instance\n" +
                              "Bind --capture-image / --capture-motion as custom shortcuts on Wayland desktops.");

            return 0; // Handled without a GUI.
        }

        // Parsed only after --version and --help have returned, so those flags never become an
        // action.
        LaunchAction action = LaunchCommand.Parse(args);

        // A plain launch (no flags) is how the desktop shortcut and login autostart start ClipFrog: it must show itself when no instance runs and ignore a second click otherwise, so it goes
        // through the instance path below rather than spawning a copy. An explicit --tray start stays bare.
        if (action == LaunchAction.None && !LaunchCommand.StartsHidden(args))
        {
            action = LaunchAction.Show;
        }

        string? runningInstanceBuild = LinuxInstanceChannel.QueryBuild(1500); // Null when nothing answers; empty when an older build (no build line) answers; the build otherwise.

        // A newer build with something to do replaces an older resident instead of being handed the action. A resident that will not quit still receives the action.
        // Without a display this copy could not take over (see below), so the resident stays and gets the action.
        if (runningInstanceBuild is not null && InstanceHandshake.ShouldReplace(runningInstanceBuild, AppVersion.Build, action)
            && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            Console.Error.WriteLine($"ClipFrog {AppVersion.Build}: replacing the running instance ({(runningInstanceBuild.Length > 0 ? $"ClipFrog {runningInstanceBuild}" : "an older ClipFrog")}).");

            // Waits up to 8 s for the resident to exit. On failure nothing is aborted: the action
            // still goes through TrySend below, which reaches the resident that stayed.
            if (!LinuxInstanceChannel.StopRunning(8000))
            {
                Console.Error.WriteLine("The running ClipFrog did not quit; sending the action to it instead.");
            }
        }

        // This is the only place an action is handed over. A failed send (nothing answering within
        // 1.5 s) falls through, so this process starts its own UI.
        if (action != LaunchAction.None && LinuxInstanceChannel.TrySend(action, 1500))
        {
            return 0; // The running instance (tray included) honours the action; do not also open a second window.
        }

        // Reached only when the send failed, so a quit never starts a new instance.
        if (action == LaunchAction.Quit)
        {
            return 0; // No instance was running, so there is nothing to quit.
        }

        // No display means no window or tray can ever appear: the process would idle forever as an invisible zombie that also holds the instance lock, so nothing could start afterwards either.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            Console.Error.WriteLine("ClipFrog needs an X11 display (DISPLAY is not set). On Wayland, enable XWayland (Arch / CachyOS: sudo pacman -S xorg-xwayland) and sign in again.");

            return 1;
        }

        // Returns the exit code once the desktop lifetime shuts down.
        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Avalonia's designer tooling looks this method up by name, so it stays public, static and
    /// free of side effects.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
    }
}

/// <summary>
/// Small command implementation for tray menus.
/// </summary>
public sealed class SimpleCommand : ICommand
{
    private readonly Action _execute;

    public SimpleCommand(Action execute)
    {
        // Throwing here surfaces a missing handler when the menu is built, not on the first click.
        ArgumentNullException.ThrowIfNull(execute);

        _execute = execute;
    }

    /// <summary>
    /// Empty accessors are enough because CanExecute never changes; they also keep no subscriber
    /// list, so bound menu items hold no handler on this command.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Tray entries are always enabled.
    /// </summary>
    public bool CanExecute(object? parameter)
    {
        return true;
    }

    public void Execute(object? parameter)
    {
        _execute();
    }
}

/// <summary>
/// Commands bound by the Linux appindicator menu.
/// </summary>
public sealed class TrayCommands
{
    public TrayCommands(App app)
    {
        ArgumentNullException.ThrowIfNull(app);

        CaptureImageCommand = new SimpleCommand(app.OnImageHotkey);
        CaptureMotionCommand = new SimpleCommand(app.OnMotionHotkey);
        OpenSettingsCommand = new SimpleCommand(app.ShowSettings);
        OpenClipsCommand = new SimpleCommand(app.OpenClipsFolder);
        CheckUpdatesCommand = new SimpleCommand(app.CheckForUpdates);
        QuitCommand = new SimpleCommand(app.Quit);
    }

    public ICommand CaptureImageCommand { get; }

    public ICommand CaptureMotionCommand { get; }

    public ICommand OpenSettingsCommand { get; }

    public ICommand OpenClipsCommand { get; }

    public ICommand CheckUpdatesCommand { get; }

    public ICommand QuitCommand { get; }
}

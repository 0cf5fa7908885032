using System;
using System.IO;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Services;

/// <summary>
/// Resolves the command that starts the current build on Linux and writes
/// the freedesktop entry that launches it.
/// </summary>
public static class LinuxLauncher
{
    public const string DesktopFileName = "app.mivitra.ClipFrog.desktop";

    /// <summary>The AppImage this process runs from, or null.</summary>
    public static string? AppImage => UpdateService.CurrentLinuxAppImage;

    /// <summary>
    /// The AppImage when there is one; otherwise the bare command name for a
    /// packaged install that is on PATH, else the running executable.
    /// </summary>
    public static string Command
    {
        get
        {
            var appImage = AppImage;
            if (appImage is not null)
                return appImage;

            // With no known process path the bare command name is used.
            var exe = Environment.ProcessPath ?? "clipfrog";
            // The bare name is used only when it is on PATH and this executable sits under /usr or
            // /opt; a build run from anywhere else keeps its absolute path.
            if (LinuxProcess.FindCommand("clipfrog") is not null && IsPackagedBinary(exe))
                return "clipfrog";
            return exe;
        }
    }

    /// <returns>The command, shell-quoted so it stays one word.</returns>
    public static string QuotedCommand => LinuxDesktopEntry.ShellQuote(Command);

    /// <returns>The path quoted for a desktop entry's Exec key.</returns>
    public static string ExecCommand(string path) => LinuxDesktopEntry.QuoteExecArg(path);

    private static bool IsPackagedBinary(string exe)
    {
        // A package installs under /usr or /opt.
        return exe.StartsWith("/usr/", StringComparison.Ordinal)
            || exe.StartsWith("/opt/", StringComparison.Ordinal);
    }

    public static string DesktopEntry(string exec, bool autostart) => string.Concat(
        "[Desktop Entry]\n",
        "Type=Application\n",
        "Name=ClipFrog\n",
        "Comment=Freeze the screen, frame a region, annotate or record, then copy or save\n",
        // `--tray` for autostart so a login does not open a window; menu
        // entries keep `%U`.
        "Exec=", exec, autostart ? " --tray" : " %U", "\n",
        "Icon=clipfrog\n",
        "Terminal=false\n",
        "Categories=Utility;Graphics;\n",
        // Matches the running window back to this launcher.
        "StartupWMClass=ClipFrog\n",
        autostart ? "X-GNOME-Autostart-enabled=true\n" : "",
        // Captures straight from the launcher's context menu.
        "Actions=CaptureImage;CaptureMotion;\n\n",
        "[Desktop Action CaptureImage]\n",
        "Name=Capture image\n",
        $"Exec={exec} --capture-image\n\n",
        "[Desktop Action CaptureMotion]\n",
        "Name=Capture motion\n",
        $"Exec={exec} --capture-motion\n");

    /// <summary>
    /// When running from an AppImage, writes its menu entry (unless an
    /// identical one is already there) and the icon it names.
    /// </summary>
    public static void EnsureAppImageDesktopEntry()
    {
        var appImage = AppImage;
        if (appImage is null) return;

        try
        {
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Falls back to the XDG default of ~/.local/share when the variable is unset or blank.
            if (string.IsNullOrWhiteSpace(dataHome))
                dataHome = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");

            var entryPath = Path.Combine(dataHome, "applications", DesktopFileName);
            var entry = DesktopEntry(ExecCommand(appImage), false);
            // The Exec line embeds the AppImage path, so moving the AppImage changes the text and
            // the entry is rewritten; an identical one is left untouched.
            if (File.Exists(entryPath) && File.ReadAllText(entryPath) == entry)
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(entryPath)!);
            File.WriteAllText(entryPath, entry);

            var iconPath = Path.Combine(dataHome, "icons", "hicolor", "256x256", "apps", "clipfrog.png");
            var bundledIcon = Path.Combine(AppContext.BaseDirectory, "clipfrog.png");
            // An icon already present is never replaced, even by a different bundled one.
            if (!File.Exists(iconPath) && File.Exists(bundledIcon))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(iconPath)!);
                File.Copy(bundledIcon, iconPath);
            }
        }
        catch (Exception)
        {
            // Best effort: a missing menu entry does not stop the app.
        }
    }
}

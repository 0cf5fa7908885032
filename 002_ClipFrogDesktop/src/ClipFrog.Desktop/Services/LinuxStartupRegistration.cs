using ClippingTool.Services;

namespace ClipFrog.Desktop.Services;

/// <summary>
/// The login autostart entry, <c>$XDG_CONFIG_HOME/autostart/app.mivitra.ClipFrog.desktop</c>.
/// </summary>
public static class LinuxStartupRegistration
{
    public static string EntryPath =>
        Path.Combine(SettingsStore.XdgHome("XDG_CONFIG_HOME", ".config"), "autostart", LinuxLauncher.DesktopFileName);

    public static bool IsEnabled() => File.Exists(EntryPath);

    /// <summary>Writes the entry that starts <paramref name="command"/> hidden at login, or removes it.</summary>
    public static void SetEnabled(bool enabled, string command)
    {
        if (!enabled)
        {
            if (IsEnabled())
            {
                File.Delete(EntryPath);
            }

            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(EntryPath)!);
        File.WriteAllText(EntryPath, LinuxLauncher.DesktopEntry(LinuxLauncher.ExecCommand(command), autostart: true));
    }

    /// <summary>Rewrites an entry whose program no longer exists so it starts <paramref name="command"/>.</summary>
    public static void RepairIfStale(string command)
    {
        try
        {
            if (!IsEnabled())
            {
                return;
            }

            var exec = File.ReadLines(EntryPath)
                .FirstOrDefault(line => line.StartsWith("Exec=", StringComparison.Ordinal))?[5..];
            if (LinuxDesktopEntry.IsStaleExec(exec, File.Exists))
            {
                SetEnabled(true, command);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Settings shows the entry as it is.
        }
    }
}

using System.Runtime.InteropServices;

namespace ClipFrog.Desktop.Services;

/// <summary>Process-level helpers: inherited descriptors and command lookup.</summary>
public static class LinuxProcess
{
    private const int F_SETFD = 2;
    private const int FD_CLOEXEC = 1;

    [DllImport("libc", SetLastError = true)]
    private static extern int fcntl(int fd, int cmd, int arg);

    /// <summary>
    /// Under an AppImage, marks every descriptor above stderr close-on-exec, so
    /// none that the runtime leaked (the previous generation's lock and mount)
    /// reaches a child this process starts.
    /// </summary>
    public static void SealAppImageDescriptors()
    {
        // Outside an AppImage nothing is touched; descriptors are sealed only when the APPIMAGE
        // variable is set and non-empty.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPIMAGE")))
        {
            return;
        }

        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries("/proc/self/fd"))
            {
                // Descriptors 0–2 stay inheritable so children keep their standard streams.
                // Entries that are not numbers are skipped.
                if (int.TryParse(Path.GetFileName(entry), out var fd) && fd > 2)
                {
                    // The result is not checked: a descriptor that closed after the listing, such
                    // as the one used to enumerate this directory, only makes this call fail.
                    fcntl(fd, F_SETFD, FD_CLOEXEC);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No /proc: nothing to seal.
        }
    }

    /// <summary>The full path of <paramref name="name"/> on <c>PATH</c>, or null.</summary>
    public static string? FindCommand(string name)
    {
        // Empty PATH segments are dropped, so an empty entry never resolves to the current
        // directory.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var path = Path.Combine(dir, name);
            // Any one execute bit is enough, not just the current user's. File.Exists rejects
            // directories, and the first match in PATH order wins.
            if (File.Exists(path) && (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0)
            {
                return path;
            }
        }

        return null;
    }
}

using System.Diagnostics;
using Avalonia.Media.Imaging;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Services;

/// <summary>Saves captures and puts them on the clipboard with the tools <c>LinuxClipboardPlan</c> names.</summary>
public static class LinuxClipboardService
{
    /// <summary>
    /// True when wl-copy goes first: it must get focus to take the Wayland clipboard, so the
    /// capture window hides before the copy. An X11 tool after it needs the window back.
    /// </summary>
    public static bool WaylandToolFirst => Commands("image/png") is [{ FileName: "wl-copy" }, ..];

    /// <summary>Saves <paramref name="image"/> as <c>prefix-stamp.png</c> in <paramref name="folder"/>, never over an existing file.</summary>
    public static string SavePng(Bitmap image, string folder, string prefix)
    {
        Directory.CreateDirectory(folder);
        var name = $"{prefix}-{ClipFileNames.Timestamp()}";
        var path = Path.Combine(folder, name + ".png");
        for (var n = 2; File.Exists(path); n++)
        {
            path = Path.Combine(folder, $"{name}-{n}.png");
        }

        image.Save(path);
        return path;
    }

    public static Task CopyImageAsync(Bitmap image, string path, Func<Task> restoreForX11)
    {
        using var png = new MemoryStream();
        image.Save(png);
        return CopyAsync(png.ToArray(), LinuxClipboardPlan.OfferType(path), restoreForX11);
    }

    /// <summary>Offers a saved file as <c>text/uri-list</c>.</summary>
    public static Task CopyFileAsync(string path) =>
        CopyAsync(System.Text.Encoding.UTF8.GetBytes(new Uri(Path.GetFullPath(path)).AbsoluteUri + "\r\n"),
            LinuxClipboardPlan.OfferType(path), () => Task.CompletedTask);

    private static IReadOnlyList<LinuxClipboardCommand> Commands(string mime) =>
        LinuxClipboardPlan.Commands(LinuxDesktopSession.FromEnvironment(), mime, name => LinuxProcess.FindCommand(name) is not null);

    /// <summary>
    /// Starts the tools in order with the data on stdin. They keep running to serve the paste,
    /// so only a tool that fails at once counts as failed, and the next is tried.
    /// </summary>
    private static async Task CopyAsync(byte[] data, string mime, Func<Task> restoreForX11)
    {
        var commands = Commands(mime);
        if (commands.Count == 0)
        {
            throw new InvalidOperationException(LinuxClipboardPlan.MissingToolMessage);
        }

        Exception? failure = null;
        foreach (var command in commands)
        {
            if (command.FileName == "xclip")
            {
                await restoreForX11();
            }

            try
            {
                var info = new ProcessStartInfo(command.FileName, command.Arguments) { UseShellExecute = false, RedirectStandardInput = true };
                using var process = Process.Start(info) ?? throw new InvalidOperationException(command.FileName + " did not start.");
                await process.StandardInput.BaseStream.WriteAsync(data);
                process.StandardInput.Close();
                using var settle = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
                await process.WaitForExitAsync(settle.Token).ContinueWith(_ => { }, TaskScheduler.Default);
                if (process.HasExited && process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"{command.FileName} exited with code {process.ExitCode}.");
                }

                TestHooks.Trace($"clipboard {command.FileName} {mime}");
                return;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
            {
                failure = ex;
            }
        }

        throw failure!;
    }
}

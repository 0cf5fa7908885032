using Avalonia.Media.Imaging;

namespace ClipFrog.Desktop.Services;

/// <summary>Saves captures and puts them on the clipboard with the tools <c>LinuxClipboardPlan</c> names.</summary>
public static class LinuxClipboardService
{
    private const string ImageIssue = "Capture image: freeze the screen, frame a region, annotate, then Copy / Save / Cancel";
    private const string MotionIssue = "Capture motion: frame a region, record with the HUD, then trim and export GIF / MP4";

    public static bool WaylandToolFirst => false;

    public static string SavePng(Bitmap image, string folder, string prefix) => throw new NotImplementedException(ImageIssue);

    public static Task CopyImageAsync(Bitmap image, string path, Func<Task> restoreForX11) => throw new NotImplementedException(ImageIssue);

    public static Task CopyFileAsync(string path) => throw new NotImplementedException(MotionIssue);
}

using Avalonia;
using Avalonia.Controls;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Services;

/// <summary>Screens, scale and X11 window hints for the capture windows.</summary>
public static class LinuxDisplay
{
    private const string Issue = "Capture image: freeze the screen, frame a region, annotate, then Copy / Save / Cancel";

    public static PixelRect Virtual(Window window) => throw new NotImplementedException(Issue);

    public static DisplaySpace VirtualSpace(Window window) => throw new NotImplementedException(Issue);

    public static double ReadScale(Window window) => throw new NotImplementedException(Issue);

    public static IReadOnlyList<(int X, int Y, int Width, int Height)> Monitors(Window window) => throw new NotImplementedException(Issue);

    public static void CoverVirtualScreen(Window window) => throw new NotImplementedException(Issue);

    public static bool CoversVirtualScreen(Window window) => throw new NotImplementedException(Issue);

    public static void MarkCaptureSurface(Window window) => throw new NotImplementedException(Issue);

    public static void RaiseCaptureSurface(Window window) => throw new NotImplementedException(Issue);

    public static void SkipCloseAnimation(Window window) => throw new NotImplementedException(Issue);
}

using Avalonia.Media.Imaging;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Services;

/// <summary>A still of the whole virtual screen and where it lies.</summary>
public sealed class FreezeCapture
{
    public FreezeCapture(Bitmap bitmap, int originX, int originY)
    {
        Bitmap = bitmap;
        OriginX = originX;
        OriginY = originY;
    }

    public Bitmap Bitmap { get; }

    public int OriginX { get; }

    public int OriginY { get; }

    public int PixelWidth => Bitmap.PixelSize.Width;

    public int PixelHeight => Bitmap.PixelSize.Height;
}

public static class LinuxScreenCapture
{
    public static Task<FreezeCapture> CaptureVirtualScreenAsync(LinuxDesktopSession session, CancellationToken cancellationToken, string? ffmpegPath) =>
        throw new NotImplementedException("Capture image: freeze the screen, frame a region, annotate, then Copy / Save / Cancel");
}

using Avalonia;
using ClippingTool.Geometry;

namespace ClipFrog.Desktop.Views;

/// <summary>
/// Conversion helpers between Avalonia's Point and our DipPoint.
/// </summary>
internal static class AvaloniaDipExtensions
{
    /// <summary>
    /// No scaling needed, since Avalonia layout coordinates are already device-independent pixels.
    /// </summary>
    public static DipPoint ToDip(this Avalonia.Point point) => new(point.X, point.Y);

    public static Avalonia.Point ToAv(this DipPoint point) => new(point.X, point.Y);
}

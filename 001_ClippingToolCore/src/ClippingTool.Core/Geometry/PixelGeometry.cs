namespace ClippingTool.Geometry;

/// <summary>A point in physical pixels.</summary>
public readonly record struct PixelPoint(int X, int Y);

/// <summary>A rectangle in physical pixels.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height);

/// <summary>An opaque colour.</summary>
public readonly record struct RgbColor(byte R, byte G, byte B);

/*
 * Places the two barbs of an arrowhead: each lies HeadLength back from the tip, turned
 * HeadHalfAngle to either side of the shaft.
 */
using ClippingTool.Geometry;

namespace ClippingTool.Services;

/// <summary>The head of an annotation arrow: a triangle whose point is the arrow's end.</summary>
public static class AnnotationArrow
{
    public const double HeadLength = 18;
    public const double HeadHalfAngle = Math.PI / 7;

    public static void Head(DipPoint start, DipPoint end, out DipPoint barbA, out DipPoint barbB, out DipPoint tip)
    {
        tip = end;
        // For a rightward shaft the angle is 0, giving barbs near (end.X − 16.2, end.Y ± 7.8); a
        // zero-length shaft also gets angle 0.
        var angle = Math.Atan2(end.Y - start.Y, end.X - start.X);
        barbA = new DipPoint(end.X - HeadLength * Math.Cos(angle - HeadHalfAngle), end.Y - HeadLength * Math.Sin(angle - HeadHalfAngle));
        barbB = new DipPoint(end.X - HeadLength * Math.Cos(angle + HeadHalfAngle), end.Y - HeadLength * Math.Sin(angle + HeadHalfAngle));
    }
}

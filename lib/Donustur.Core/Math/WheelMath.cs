namespace Donustur.Core.Math;

public readonly record struct WheelPoint(double X, double Y);

/// <summary>
/// Angles are in degrees, 0 at the top, growing clockwise in screen coordinates (y down), so the
/// wheel's arcs drawn clockwise from start to start + sweep match them.
/// </summary>
public static class WheelMath
{
    /// <summary>Segment 0 is centred at the top; the others follow clockwise.</summary>
    public static double GetSegmentCenterAngle(int index, int count) => count <= 0 ? 0 : index * 360.0 / count;

    public static WheelPoint GetPointOnCircle(double cx, double cy, double r, double angleDeg)
    {
        double radians = angleDeg * System.Math.PI / 180.0;
        return new WheelPoint(cx + r * System.Math.Sin(radians), cy - r * System.Math.Cos(radians));
    }

    /// <summary>
    /// The segment under a point given relative to the wheel's centre, or -1 in the hub (closer than
    /// innerRadius), outside the ring (farther than outerRadius) or when there are no segments.
    /// </summary>
    public static int GetSegmentIndexAt(double dx, double dy, int count, double innerRadius, double outerRadius)
    {
        double distance = System.Math.Sqrt(dx * dx + dy * dy);
        if (count <= 0 || distance < innerRadius || distance > outerRadius) return -1;

        double angle = System.Math.Atan2(dx, -dy) * 180.0 / System.Math.PI;
        double sweep = 360.0 / count;
        // Shifting by half a sweep makes each segment's range start at its left edge.
        double shifted = ((angle + sweep / 2) % 360 + 360) % 360;
        return (int)(shifted / sweep) % count;
    }
}

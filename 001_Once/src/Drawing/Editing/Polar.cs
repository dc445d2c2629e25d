using SkiaSharp;

namespace Once.Drawing.Editing;

/// <summary>
/// Converts between proportional offsets and an angle in degrees with a distance from the origin.
/// </summary>
public static class Polar
{
    /// <summary>
    /// The angle and distance of a proportional offset from the origin, with the vertical offset
    /// divided by the canvas's aspect.
    /// </summary>
    public static (float angleDeg, float distance) ToPolar(SKPoint relOffset, float aspect)
    {
        float dx = relOffset.X;
        // Dividing by aspect makes the distance even in both directions; a zero aspect gives
        // infinity or NaN here.
        float dy = relOffset.Y / aspect;
        return (
            (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI),
            MathF.Sqrt(dx * dx + dy * dy));
    }

    /// <summary>
    /// The inverse of <see cref="ToPolar"/>, scaling the vertical offset back by the canvas's aspect.
    /// </summary>
    public static SKPoint FromPolar(float angleDeg, float dist, float aspect)
    {
        // Double precision keeps round trips through ToPolar close; the aspect multiply undoes the
        // division there.
        double rad = angleDeg * Math.PI / 180.0;
        return new SKPoint(
            (float)(Math.Cos(rad) * dist),
            (float)(Math.Sin(rad) * dist * aspect));
    }
}

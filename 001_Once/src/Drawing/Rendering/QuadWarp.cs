using SkiaSharp;

namespace Once.Drawing.Rendering;

/// <summary>
/// Warps an image to fill an arbitrary screen quadrilateral by solving the 3x3 homography that
/// carries a rectangle onto it.
/// <para>
/// The unit square maps to the quad with the closed form of Heckbert's "Fundamentals of Texture
/// Mapping and Image Warping": with the edge sum <c>E = P0 - P1 + P2 - P3</c>, the square-to-quad
/// map is affine precisely when <c>E = 0</c> (a parallelogram), and projective otherwise. Collinear
/// points degenerate it, so callers test <see cref="IsUsableQuad"/> and skip the layer otherwise
/// rather than use a singular or exploding matrix.
/// </para>
/// </summary>
public static class QuadWarp
{
    /// <summary>Magnitude below which an intermediate value is treated as exactly zero.</summary>
    private const float Epsilon = 1e-4f;

    /// <summary>Quad area (shoelace, in square pixels) below which the quad no longer encloses anything the renderer can draw.</summary>
    private const float MinimumArea = 1f;

    /// <summary>
    /// Whether the quad is safe to warp an image into: four finite corners within
    /// <paramref name="maxCoordinate"/>, turning consistently in one direction, with no three
    /// consecutive corners collinear and a usable area.
    /// </summary>
    public static bool IsUsableQuad(ReadOnlySpan<SKPoint> quad, float maxCoordinate)
    {
        // A homography needs exactly four corners; any other count cannot describe a
        // quadrilateral.
        if (quad.Length != 4)
        {
            return false;
        }

        foreach (var point in quad)
        {
            if (!float.IsFinite(point.X) || !float.IsFinite(point.Y))
            {
                return false;
            }

            // Coordinates beyond the bound are refused before the cross products, whose squared
            // magnitudes could otherwise overflow float.
            if (Math.Abs(point.X) > maxCoordinate || Math.Abs(point.Y) > maxCoordinate)
            {
                return false;
            }
        }

        // Zero means no turn direction has been seen yet; the first corner's sign fixes it for the
        // rest.
        var turn = 0;
        for (var i = 0; i < 4; i++)
        {
            // Each corner triple wraps round with modulo 4, so all four turns are checked,
            // including those through the last and first corners.
            var cross = Orientation(quad[i], quad[(i + 1) % 4], quad[(i + 2) % 4]);
            // A near-zero cross product means three consecutive corners are collinear, which makes
            // the projective solve singular.
            if (Math.Abs(cross) < Epsilon)
            {
                return false;
            }

            var sign = Math.Sign(cross);
            if (turn == 0)
            {
                turn = sign;
            }
            else if (turn != sign)
            {
                return false;
            }
        }

        // A convex quad can still be a sliver; below one square pixel nothing drawable remains.
        return Math.Abs(PolygonArea(quad)) >= MinimumArea;
    }

    /// <summary>
    /// The matrix carrying <paramref name="rect"/> onto <paramref name="quad"/> (corners in
    /// top-left, top-right, bottom-right, bottom-left order): the unit-square homography composed
    /// with the rectangle's own normalization. Returns false for a degenerate quad.
    /// </summary>
    public static bool TryRectToQuad(SKRect rect, ReadOnlySpan<SKPoint> quad, out SKMatrix matrix)
    {
        matrix = SKMatrix.Identity;
        if (quad.Length != 4 || rect.Width <= 0f || rect.Height <= 0f)
        {
            return false;
        }

        if (!TryUnitSquareToQuad(quad, out var squareToQuad))
        {
            return false;
        }

        // Maps the rectangle to the unit square; for example a 200 by 100 rect at (50, 20) sends
        // (250, 120) to (1, 1).
        var normalize = SKMatrix.Concat(
            SKMatrix.CreateScale(1f / rect.Width, 1f / rect.Height),
            SKMatrix.CreateTranslation(-rect.Left, -rect.Top));

        // Applied to a point, `normalize` runs first and `squareToQuad` second.
        matrix = SKMatrix.Concat(squareToQuad, normalize);
        return true;
    }

    private static bool TryUnitSquareToQuad(ReadOnlySpan<SKPoint> q, out SKMatrix m)
    {
        m = SKMatrix.Identity;

        var p0 = q[0];
        var p1 = q[1];
        var p2 = q[2];
        var p3 = q[3];

        // E = P0 - P1 + P2 - P3 is zero exactly for a parallelogram, which selects the affine
        // branch below.
        var sumX = p0.X - p1.X + p2.X - p3.X;
        var sumY = p0.Y - p1.Y + p2.Y - p3.Y;

        float scaleX, skewX, originX;
        float skewY, scaleY, originY;
        float p, r;

        // Both components must be near zero; one alone still leaves a perspective term.
        if (Math.Abs(sumX) < Epsilon && Math.Abs(sumY) < Epsilon)
        {
            // Parallelogram: the square-to-quad map is affine.
            scaleX = p1.X - p0.X;
            // The unit square's y axis runs from P0 to P3, so P3 - P0 gives the column for y.
            skewX = p3.X - p0.X;
            originX = p0.X;
            skewY = p1.Y - p0.Y;
            scaleY = p3.Y - p0.Y;
            originY = p0.Y;
            p = 0f;
            r = 0f;
        }
        else
        {
            var diffX1 = p1.X - p2.X;
            var diffX2 = p3.X - p2.X;
            var diffY1 = p1.Y - p2.Y;
            var diffY2 = p3.Y - p2.Y;

            // Determinant of the two edges meeting at P2; near zero means those edges are parallel
            // and the perspective terms have no solution.
            var denominator = diffX1 * diffY2 - diffX2 * diffY1;
            if (Math.Abs(denominator) < Epsilon)
            {
                return false;
            }

            // Cramer's rule for the two perspective coefficients, which the matrix stores as
            // Persp0 and Persp1.
            p = (sumX * diffY2 - diffX2 * sumY) / denominator;
            r = (diffX1 * sumY - sumX * diffY1) / denominator;

            // Each column gains the perspective term times its corner so that, after division by
            // the w row, (1,0) lands on P1 and (0,1) on P3.
            scaleX = p1.X - p0.X + p * p1.X;
            skewX = p3.X - p0.X + r * p3.X;
            originX = p0.X;
            skewY = p1.Y - p0.Y + p * p1.Y;
            scaleY = p3.Y - p0.Y + r * p3.Y;
            originY = p0.Y;
        }

        // A tiny but nonzero denominator can still push terms to infinity or NaN, so the finished
        // values are checked before use.
        if (!float.IsFinite(scaleX) || !float.IsFinite(skewX) || !float.IsFinite(skewY) || !float.IsFinite(scaleY)
            || !float.IsFinite(p) || !float.IsFinite(r))
        {
            return false;
        }

        m = new SKMatrix
        {
            ScaleX = scaleX,
            SkewX = skewX,
            TransX = originX,
            SkewY = skewY,
            ScaleY = scaleY,
            TransY = originY,
            Persp0 = p,
            Persp1 = r,
            Persp2 = 1f
        };
        return true;
    }

    /// <summary>
    /// Positive for a counter-clockwise turn from a through b to c in y-up axes; only the sign and
    /// the near-zero case are used.
    /// </summary>
    private static float Orientation(SKPoint a, SKPoint b, SKPoint c)
        => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    /// <summary>Twice the signed area, halved — the standard shoelace formula.</summary>
    private static float PolygonArea(ReadOnlySpan<SKPoint> poly)
    {
        var doubled = 0f;
        for (var i = 0; i < poly.Length; i++)
        {
            var current = poly[i];
            var next = poly[(i + 1) % poly.Length];
            // The modulo closes the polygon from the last vertex back to the first.
            doubled += current.X * next.Y - next.X * current.Y;
        }

        // The sign follows winding, so callers compare the absolute value.
        return doubled * 0.5f;
    }
}

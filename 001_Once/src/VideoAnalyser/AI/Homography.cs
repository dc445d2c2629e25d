using System;

namespace Once.VideoAnalyser.AI;

/// <summary>
/// Plane-to-plane homography maths: the normalised direct linear transform over four or more
/// point pairs, point mapping and inversion. A homography is the row-major 3x3 matrix as 9 values.
/// </summary>
internal static class Homography
{
    /// <summary>The homography taking each src point to its dst point (least squares for more than
    /// four pairs); null for fewer than four pairs or a degenerate (e.g. collinear) configuration.</summary>
    public static double[]? Fit(ReadOnlySpan<(double x, double y)> src, ReadOnlySpan<(double x, double y)> dst)
    {
        int n = Math.Min(src.Length, dst.Length);
        if (n < 4) return null;

        // Hartley normalisation: both point sets are centred and scaled to a mean distance of sqrt 2.
        var ts = Normaliser(src[..n]);
        var td = Normaliser(dst[..n]);
        if (ts is null || td is null) return null;

        // Normal matrix A^T A of the DLT system; the homography is its eigenvector of the smallest eigenvalue.
        var ata = new double[9, 9];
        Span<double> r1 = stackalloc double[9], r2 = stackalloc double[9];
        for (int i = 0; i < n; i++)
        {
            var (x, y) = Apply(ts, src[i]);
            var (u, v) = Apply(td, dst[i]);
            r1[0] = -x; r1[1] = -y; r1[2] = -1; r1[3] = 0; r1[4] = 0; r1[5] = 0; r1[6] = u * x; r1[7] = u * y; r1[8] = u;
            r2[0] = 0; r2[1] = 0; r2[2] = 0; r2[3] = -x; r2[4] = -y; r2[5] = -1; r2[6] = v * x; r2[7] = v * y; r2[8] = v;
            for (int a = 0; a < 9; a++)
                for (int b = 0; b < 9; b++)
                    ata[a, b] += r1[a] * r1[b] + r2[a] * r2[b];
        }

        var (values, vectors) = JacobiEigen(ata);
        int min = 0, next = -1;
        for (int k = 1; k < 9; k++)
            if (values[k] < values[min]) min = k;
        for (int k = 0; k < 9; k++)
            if (k != min && (next < 0 || values[k] < values[next])) next = k;
        // A second (near) zero eigenvalue means the pairs do not fix one homography.
        double largest = 0;
        foreach (var value in values) largest = Math.Max(largest, Math.Abs(value));
        if (values[next] <= 1e-10 * largest)
            return null;

        var hn = new double[9];
        for (int k = 0; k < 9; k++) hn[k] = vectors[k, min];

        // Denormalised: H = Td^-1 * Hn * Ts.
        var h = Multiply(Multiply(Invert(td)!, hn), ts);
        if (Math.Abs(h[8]) > 1e-12)
            for (int k = 0; k < 9; k++) h[k] /= h[8];
        foreach (var value in h)
            if (!double.IsFinite(value)) return null;
        return Invert(h) is null ? null : h;
    }

    public static (double x, double y) Apply(double[] h, (double x, double y) p)
    {
        double w = h[6] * p.x + h[7] * p.y + h[8];
        return ((h[0] * p.x + h[1] * p.y + h[2]) / w, (h[3] * p.x + h[4] * p.y + h[5]) / w);
    }

    /// <summary>The projective denominator of p: its sign tells on which side of the horizon p lies.</summary>
    public static double Depth(double[] h, (double x, double y) p) => h[6] * p.x + h[7] * p.y + h[8];

    public static double[]? Invert(double[] m)
    {
        double a = m[4] * m[8] - m[5] * m[7], b = m[5] * m[6] - m[3] * m[8], c = m[3] * m[7] - m[4] * m[6];
        double det = m[0] * a + m[1] * b + m[2] * c;
        if (Math.Abs(det) < 1e-15 || !double.IsFinite(det)) return null;
        return new[]
        {
            a / det, (m[2] * m[7] - m[1] * m[8]) / det, (m[1] * m[5] - m[2] * m[4]) / det,
            b / det, (m[0] * m[8] - m[2] * m[6]) / det, (m[2] * m[3] - m[0] * m[5]) / det,
            c / det, (m[1] * m[6] - m[0] * m[7]) / det, (m[0] * m[4] - m[1] * m[3]) / det,
        };
    }

    private static double[] Multiply(double[] a, double[] b)
    {
        var r = new double[9];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                r[i * 3 + j] = a[i * 3] * b[j] + a[i * 3 + 1] * b[3 + j] + a[i * 3 + 2] * b[6 + j];
        return r;
    }

    private static double[]? Normaliser(ReadOnlySpan<(double x, double y)> points)
    {
        double cx = 0, cy = 0;
        foreach (var p in points) { cx += p.x; cy += p.y; }
        cx /= points.Length; cy /= points.Length;
        double d = 0;
        foreach (var p in points) d += Math.Sqrt((p.x - cx) * (p.x - cx) + (p.y - cy) * (p.y - cy));
        d /= points.Length;
        if (!(d > 1e-12)) return null;
        double s = Math.Sqrt(2) / d;
        return new[] { s, 0, -s * cx, 0, s, -s * cy, 0, 0, 1 };
    }

    /// <summary>Eigenvalues and eigenvectors (columns) of a symmetric matrix by cyclic Jacobi rotations.</summary>
    private static (double[] values, double[,] vectors) JacobiEigen(double[,] input)
    {
        int n = input.GetLength(0);
        var a = (double[,])input.Clone();
        var v = new double[n, n];
        for (int i = 0; i < n; i++) v[i, i] = 1;
        for (int sweep = 0; sweep < 100; sweep++)
        {
            double off = 0;
            for (int p = 0; p < n; p++)
                for (int q = p + 1; q < n; q++) off += a[p, q] * a[p, q];
            if (off < 1e-30) break;
            for (int p = 0; p < n; p++)
                for (int q = p + 1; q < n; q++)
                {
                    if (Math.Abs(a[p, q]) < 1e-300) continue;
                    double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                    double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                    for (int k = 0; k < n; k++)
                    {
                        double akp = a[k, p], akq = a[k, q];
                        a[k, p] = c * akp - s * akq;
                        a[k, q] = s * akp + c * akq;
                    }
                    for (int k = 0; k < n; k++)
                    {
                        double apk = a[p, k], aqk = a[q, k];
                        a[p, k] = c * apk - s * aqk;
                        a[q, k] = s * apk + c * aqk;
                    }
                    for (int k = 0; k < n; k++)
                    {
                        double vkp = v[k, p], vkq = v[k, q];
                        v[k, p] = c * vkp - s * vkq;
                        v[k, q] = s * vkp + c * vkq;
                    }
                }
        }
        var values = new double[n];
        for (int i = 0; i < n; i++) values[i] = a[i, i];
        return (values, v);
    }
}

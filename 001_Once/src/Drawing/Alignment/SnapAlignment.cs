using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Once.Drawing.Alignment;

/// <summary>
/// One guide line: where it lies on its axis, the extent it is drawn over, and
/// the extents of the moving box and of the target it joins.
/// </summary>
public readonly record struct Guide(
    bool Vertical,
    float At,
    float From,
    float To,
    float MovingFrom,
    float MovingTo,
    float TargetFrom,
    float TargetTo,
    bool TargetIsCanvas);

/// <summary>
/// A correction to add to the drawing's geometry, and the lines it produced.
/// </summary>
public readonly record struct SnapResult(SKPoint Correction, IReadOnlyList<Guide> Guides)
{
    /// <summary>
    /// One shared instance with an empty guide list; callers should not expect a new list per call.
    /// </summary>
    public static readonly SnapResult None = new(SKPoint.Empty, Array.Empty<Guide>());
}

/// <summary>
/// Snap alignment: a drawing's edges and middles are pulled onto those of other
/// objects or of the canvas.
/// <para>Pure: it reads boxes and returns a correction, and the caller applies it.</para>
/// </summary>
public static class SnapAlignment
{
    /// <summary>
    /// How many headings <see cref="Heading"/> lays between two neighbouring axes
    /// by default.
    /// </summary>
    public const int DefaultHeadingDivisions = 1;

    /// <summary>
    /// Step, relative to the pointer's magnitude when that exceeds 1, used to measure each
    /// side's rate numerically, and the tolerance for whether a side landed on its line.
    /// </summary>
    private const float Probe = 0.0001f;
    /// <summary>
    /// Bit flags for the lines of one axis, matching Line's index 0, 1, 2 as bits 1 &lt;&lt; index.
    /// </summary>
    private const int FirstEdge = 1;
    private const int Centre = 2;
    private const int SecondEdge = 4;
    private const int AllLines = 7;

    /// <summary>
    /// Picks the drawing's own edge, middle or other edge on each axis that comes
    /// within tolerance of a neighbour's edge or the canvas's, and returns how far
    /// to move it and what to draw.
    ///
    /// <para>When <paramref name="along"/> is given the move is held to that
    /// direction: an axis it has no component on is not snapped, and the
    /// correction is scaled along it from the axis that snapped (the smaller one,
    /// relative to its tolerance, when both did).</para>
    /// </summary>
    /// <param name="tolerance">How far apart two lines may be before snap pulls them together, per axis.</param>
    /// <param name="margin">How close a moved line must lie to a target's line for a guide to be drawn, per axis.</param>
    public static SnapResult Move(
        IReadOnlyList<SKRect> moving,
        IReadOnlyList<SKRect> targets,
        SKRect canvas,
        SKPoint tolerance,
        SKPoint margin,
        SKPoint? along = null)
    {
        // An axis is snapped only when the constraint direction has a component on it; with no
        // constraint both axes are free.
        bool moveX = !along.HasValue || along.Value.X != 0;
        bool moveY = !along.HasValue || along.Value.Y != 0;
        bool snappedX = false, snappedY = false;
        float dx = moveX ? Nearest(moving, targets, canvas, vertical: true, tolerance.X, out snappedX) : 0,
              dy = moveY ? Nearest(moving, targets, canvas, vertical: false, tolerance.Y, out snappedY) : 0;
        if (!snappedX && !snappedY) return SnapResult.None;

        var correction = new SKPoint(dx, dy);
        if (along is SKPoint movingAlong)
        {
            if (snappedX && snappedY)
            {
                // When both axes snapped, the one whose correction is smaller relative to its
                // tolerance decides the move. A dx of 2 with tolerance 8 (0.25) beats a dy of 3
                // with tolerance 6 (0.5).
                if (Math.Abs(dx) / tolerance.X <= Math.Abs(dy) / tolerance.Y) snappedY = false;
                else snappedX = false;
            }
            // The snapped axis is non-zero in movingAlong, so the division is defined; the
            // correction is rescaled to lie on the constraint line. With along (2, 1) and dx 4,
            // ratio 2 gives (4, 2).
            float ratio = snappedX ? dx / movingAlong.X : dy / movingAlong.Y;
            correction = new SKPoint(ratio * movingAlong.X, ratio * movingAlong.Y);
        }

        var guides = new List<Guide>();
        foreach (var box in moving)
        {
            var moved = box;
            // Guides are collected at the corrected position so they match what is drawn after the
            // move.
            moved.Offset(correction);
            if (snappedX) Collect(guides, moved, targets, canvas, vertical: true, margin.X, AllLines);
            if (snappedY) Collect(guides, moved, targets, canvas, vertical: false, margin.Y, AllLines);
        }
        return new SnapResult(correction, guides);
    }

    /// <summary>
    /// Holds a pointer movement to the nearest of a set of headings: the two axes
    /// and <paramref name="divisions"/> equally spaced headings between each pair
    /// of neighbouring axes, measured after the horizontal part is scaled by
    /// <paramref name="aspect"/>.
    /// </summary>
    /// <param name="direction">The unit heading chosen, in the unscaled space.</param>
    /// <returns><paramref name="delta"/> projected onto the chosen heading.</returns>
    public static SKPoint Heading(SKPoint delta, float aspect, int divisions, out SKPoint direction)
    {
        float x = delta.X * aspect;
        float y = delta.Y;
        // Divisions below 0 still give one heading per quarter, which is the axes alone.
        int perQuarter = Math.Max(1, divisions + 1);
        double step = Math.PI / 2 / perQuarter;
        // Rounds the angle to the nearest heading index; the next line folds negative indices into
        // 0 to 2·perQuarter−1. With divisions 1, step is 45°, and an angle of −30° rounds to −1
        // and folds to 3.
        int index = (int)Math.Round(Math.Atan2(y, x) / step);
        // Only the half plane is indexed because the projection length below is signed, so
        // opposite headings share an index.
        index = (index % (2 * perQuarter) + 2 * perQuarter) % (2 * perQuarter);
        bool onAxis = index % perQuarter == 0;
        // Axis headings use exact 0 and 1 so axis-held moves have no floating drift in the other
        // component.
        float cos = onAxis ? (index == 0 ? 1f : 0f) : (float)Math.Cos(index * step);
        float sin = onAxis ? (index == 0 ? 0f : 1f) : (float)Math.Sin(index * step);
        float length = x * cos + y * sin;
        // Dividing X by aspect undoes the earlier scaling, returning to the unscaled space.
        direction = new SKPoint(cos / aspect, sin);
        return new SKPoint(length * cos / aspect, length * sin);
    }

    /// <summary>
    /// The correction to the pointer that brings a resize's moving sides onto the
    /// nearest line of a target or of the canvas, and the guides it lays down.
    /// </summary>
    /// <remarks>
    /// How fast each side of the previewed box moves with the pointer is probed
    /// along each axis. Each axis follows its nearest line; where both do,
    /// <see cref="Together"/> settles them. A correction whose preview does not
    /// land on its line is dropped.
    /// </remarks>
    /// <param name="pointer">The cursor's reading; the correction is added to it.</param>
    /// <param name="preview">The box the drawing would have for a given pointer position.</param>
    /// <param name="targets">The boxes a drawing may snap onto.</param>
    /// <param name="canvas">The picture's edges.</param>
    /// <param name="tolerance">How far the pointer may be moved to snap, per axis.</param>
    /// <param name="margin">How close a side must lie to a target's line for a guide to be drawn, per axis.</param>
    public static SnapResult Resize(
        SKPoint pointer,
        Func<SKPoint, SKRect> preview,
        IReadOnlyList<SKRect> targets,
        SKRect canvas,
        SKPoint tolerance,
        SKPoint margin)
    {
        var at = preview(pointer);
        Span<float> rates = stackalloc float[4];
        Span<float> rates1 = stackalloc float[4];
        // Each side's movement per unit of pointer movement on X and on Y is found by finite
        // difference, so any resize handle and aspect lock in preview is handled without knowing
        // it.
        float probeX = pointer.X + Probe * Math.Max(1f, Math.Abs(pointer.X));
        float probeY = pointer.Y + Probe * Math.Max(1f, Math.Abs(pointer.Y));
        Rates(at, preview(new SKPoint(probeX, pointer.Y)), rates);
        Rates(at, preview(new SKPoint(pointer.X, probeY)), rates1);
        for (int e = 0; e < 4; e++)
        {
            rates[e] *= Probe / (probeX - pointer.X);
            rates1[e] *= Probe / (probeY - pointer.Y);
        }

        float run = Follow(at, rates, targets, canvas, tolerance.X, out int edge, out float line);
        float run1 = Follow(at, rates1, targets, canvas, tolerance.Y, out int edge1, out float line1);
        // Edge −1 means no line within tolerance on that axis.
        if (edge < 0 && edge1 < 0) return SnapResult.None;

        if (edge >= 0 && edge1 >= 0)
            Together(at, rates, rates1, targets, canvas, tolerance, ref run, ref run1, ref edge, ref edge1, ref line, ref line1);

        // The preview is re-run because a correction on one axis may move sides along the other,
        // for example under an aspect lock.
        var grown = preview(new SKPoint(pointer.X + run, pointer.Y + run1));
        bool need = edge >= 0 && !Landed(grown, edge, line);
        bool need1 = edge1 >= 0 && !Landed(grown, edge1, line1);
        if (need || need1)
        {
            // An axis whose correction did not land is dropped and the other is retried alone; if
            // that still misses, no snap is returned.
            if (need) { run = 0; edge = -1; }
            if (need1) { run1 = 0; edge1 = -1; }
            if (edge < 0 && edge1 < 0) return SnapResult.None;

            grown = preview(new SKPoint(pointer.X + run, pointer.Y + run1));
            if ((edge >= 0 && !Landed(grown, edge, line)) || (edge1 >= 0 && !Landed(grown, edge1, line1)))
                return SnapResult.None;
        }

        int lines = 0;
        int lines1 = 0;
        if (edge >= 0)
        {
            // A pointer axis can move sides on both box axes, so guides come from the sides each
            // kept axis actually moves.
            lines |= Following(rates, 0);
            lines1 |= Following(rates, 2);
        }
        if (edge1 >= 0)
        {
            lines |= Following(rates1, 0);
            lines1 |= Following(rates1, 2);
        }
        var guides = new List<Guide>();
        if (lines != 0) Collect(guides, grown, targets, canvas, vertical: true, margin.X, lines);
        if (lines1 != 0) Collect(guides, grown, targets, canvas, vertical: false, margin.Y, lines1);
        return new SnapResult(new SKPoint(run, run1), guides);
    }

    /// <summary>
    /// Settles a resize where both axes found a line: solves for a correction that
    /// meets both, and otherwise keeps only one axis's.
    /// </summary>
    private static void Together(
        SKRect at,
        ReadOnlySpan<float> ratesX, ReadOnlySpan<float> ratesY,
        IReadOnlyList<SKRect> targets, SKRect canvas,
        SKPoint tolerance,
        ref float dx, ref float dy,
        ref int edgeX, ref int edgeY,
        ref float lineX, ref float lineY)
    {
        // If the two cannot be met together, the axis with the smaller correction
        // relative to its tolerance is kept.
        bool first = Math.Abs(dx) / tolerance.X <= Math.Abs(dy) / tolerance.Y;

        // A two-by-two linear system for the two sides' rates; it is solvable only for different
        // sides.
        if (edgeX != edgeY && Solve(at, ratesX, ratesY, tolerance, edgeX, edgeY, lineX, lineY, out float px, out float py))
        {
            dx = px; dy = py;
            return;
        }

        // Both axes followed the same side: pair it with the nearest line of a side
        // of the other kind, on each axis in turn.
        if (edgeX == edgeY)
        {
            // Excludes sides of the same kind, so the partner is on the other box axis.
            Follow(at, ratesY, targets, canvas, tolerance.Y, out int edge, out float line, exclude: edgeX);
            if (edge >= 0 && Solve(at, ratesX, ratesY, tolerance, edgeX, edge, lineX, line, out px, out py))
            {
                dx = px; dy = py; edgeY = edge; lineY = line;
                return;
            }
            Follow(at, ratesX, targets, canvas, tolerance.X, out edge, out line, exclude: edgeY);
            if (edge >= 0 && Solve(at, ratesX, ratesY, tolerance, edge, edgeY, line, lineY, out px, out py))
            {
                dx = px; dy = py; edgeX = edge; lineX = line;
                return;
            }
        }

        // No joint correction was found: the axis with the smaller relative correction is kept and
        // the other is cleared.
        if (first) { dy = 0; edgeY = -1; }
        else { dx = 0; edgeX = -1; }
    }

    /// <summary>
    /// The pointer correction that brings side <paramref name="edgeX"/> of
    /// <paramref name="at"/> to <paramref name="lineX"/> and side
    /// <paramref name="edgeY"/> to <paramref name="lineY"/> at once, from how fast
    /// each side moves with the pointer on each axis. False when the two cannot be
    /// solved together or the correction exceeds tolerance.
    /// </summary>
    private static bool Solve(SKRect at, ReadOnlySpan<float> ratesX, ReadOnlySpan<float> ratesY,
        SKPoint tolerance, int edgeX, int edgeY, float lineX, float lineY,
        out float px, out float py)
    {
        float ax = ratesX[edgeX], ay = ratesY[edgeX], bx = ratesX[edgeY], by = ratesY[edgeY];
        float det = ax * by - ay * bx;
        px = py = 0;
        // A zero determinant means the two sides move together and cannot be set independently.
        if (det == 0) return false;

        float k = lineX - Edge(at, edgeX), m = lineY - Edge(at, edgeY);
        px = (k * by - ay * m) / det;
        py = (ax * m - bx * k) / det;
        return Math.Abs(px) <= tolerance.X && Math.Abs(py) <= tolerance.Y;
    }

    private static float Edge(SKRect box, int e) => e switch
    {
        0 => box.Left,
        1 => box.Right,
        2 => box.Top,
        _ => box.Bottom,
    };

    /// <summary>
    /// Probe is the landing tolerance, which absorbs rounding from the rate estimate.
    /// </summary>
    private static bool Landed(SKRect box, int edge, float line) => Math.Abs(Edge(box, edge) - line) <= Probe;

    /// <summary>
    /// How far each of the four sides of <paramref name="probed"/> has moved from
    /// the same sides of <paramref name="at"/>, per unit of displacement.
    /// </summary>
    private static void Rates(SKRect at, SKRect probed, Span<float> rates)
    {
        for (int e = 0; e < 4; e++)
            rates[e] = (Edge(probed, e) - Edge(at, e)) / Probe;
    }

    /// <summary>
    /// Which lines of an axis a pair of moving sides offers: the first edge when
    /// the first side moves, the second edge when the second does.
    /// </summary>
    private static int Following(ReadOnlySpan<float> rates, int first)
        => (rates[first] != 0 ? 1 : 0) | (rates[first + 1] != 0 ? 4 : 0);

    /// <summary>
    /// The smallest pointer correction, within <paramref name="tolerance"/>, that
    /// brings a moving side of <paramref name="at"/> onto a line of a target or of
    /// the canvas. <paramref name="edge"/> and <paramref name="line"/> report which
    /// side and which line; <paramref name="edge"/> is -1 when there is none.
    /// </summary>
    private static float Follow(SKRect at, ReadOnlySpan<float> rates, IReadOnlyList<SKRect> targets,
        SKRect canvas, float tolerance, out int edge, out float line, int exclude = -1)
    {
        float run = 0;
        float delta = 0;
        edge = -1;
        line = 0;
        foreach (var (box, ofCanvas) in Boxes(targets, canvas))
            for (int e = 0; e < 4; e++)
            {
                float rate = rates[e];
                if (rate == 0) continue;
                // Skip sides of the same kind as the excluded one.
                if (exclude >= 0 && (e < 2) == (exclude < 2)) continue;
                bool horizontal = e < 2;
                int n = LineCount(box, horizontal);
                for (int i = 0; i < n; i++)
                {
                    float value = Line(box, horizontal, i);
                    // The pointer movement needed for this side to reach the line; a side moving
                    // at rate 2 reaches a line 6 away after 3.
                    float unit = (value - Edge(at, e)) / rate;
                    float away = Math.Abs(unit);
                    if (away > tolerance) continue;
                    // The first match is accepted, then only a strictly nearer one replaces it, so
                    // ties keep the earliest target and the canvas loses ties to targets.
                    if (edge < 0 || away < delta) { run = unit; delta = away; edge = e; line = value; }
                }
            }
        return run;
    }

    private static float Line(SKRect box, bool vertical, int k) => k switch
    {
        0 => vertical ? box.Left : box.Top,
        1 => vertical ? box.MidX : box.MidY,
        _ => vertical ? box.Right : box.Bottom,
    };

    /// <summary>1 for a box with no extent on the axis, 3 for one that has.</summary>
    private static int LineCount(SKRect box, bool vertical) => (vertical ? box.Width : box.Height) > 0 ? 3 : 1;

    private static IEnumerable<(SKRect box, bool ofCanvas)> Boxes(IReadOnlyList<SKRect> targets, SKRect canvas)
    {
        foreach (var box in targets) yield return (box, false);
        // The canvas is yielded last, so any target line at the same distance wins over the
        // canvas.
        yield return (canvas, true);
    }

    /// <summary>
    /// The signed distance, on the vertical-line (<c>true</c>) or horizontal-line
    /// (<c>false</c>) axis, from the closest line of the moving boxes to a line of
    /// a target or of the canvas within tolerance; <paramref name="snapped"/> tells
    /// whether any was found.
    /// </summary>
    private static float Nearest(IReadOnlyList<SKRect> moving, IReadOnlyList<SKRect> targets, SKRect canvas,
        bool vertical, float tolerance, out bool snapped)
    {
        float best = 0, distance = 0;
        snapped = false;

        foreach (var (box, _) in Boxes(targets, canvas))
            for (int i = 0, n = LineCount(box, vertical); i < n; i++)
            {
                float value = Line(box, vertical, i);
                foreach (var own in moving)
                    for (int k = 0, m = LineCount(own, vertical); k < m; k++)
                    {
                        float away = value - Line(own, vertical, k);
                        float off = Math.Abs(away);
                        if (off > tolerance) continue;
                        // The sign is kept so the correction moves the moving boxes toward the
                        // target line.
                        if (!snapped || off < distance) { best = away; distance = off; snapped = true; }
                    }
            }

        return best;
    }

    /// <summary>
    /// Adds a guide for each line of a target or of the canvas that one of the
    /// moving box's offered lines lies within <paramref name="margin"/> of.
    /// <paramref name="lines"/> is a mask of the moving box's lines on the axis:
    /// first edge, centre and second edge.
    /// </summary>
    private static void Collect(List<Guide> guides, SKRect moving, IReadOnlyList<SKRect> targets, SKRect canvas,
        bool vertical, float margin, int lines)
    {
        var (from, to) = Extent(moving, vertical);
        int count = LineCount(moving, vertical);
        // A moving box with no extent has only its single line to match.
        if (count == 1) lines = FirstEdge;
        foreach (var (box, ofCanvas) in Boxes(targets, canvas))
        {
            var (lo, hi) = Extent(box, vertical);
            for (int k = 0, n = LineCount(box, vertical); k < n; k++)
            {
                float value = Line(box, vertical, k);
                bool landed = false;
                for (int line = 0; line < count && !landed; line++)
                    landed = (lines & 1 << line) != 0 && Math.Abs(value - Line(moving, vertical, line)) <= margin;
                if (!landed) continue;
                // The guide spans both boxes so it is drawn from one to the other.
                guides.Add(new Guide(vertical, value, Math.Min(from, lo), Math.Max(to, hi), from, to, lo, hi, ofCanvas));
            }
        }
    }

    private static (float from, float to) Extent(SKRect box, bool vertical)
        => vertical ? (box.Top, box.Bottom) : (box.Left, box.Right);
}

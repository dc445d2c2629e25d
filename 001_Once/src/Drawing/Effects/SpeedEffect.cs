using System;
using System.Collections.Generic;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Effects;

/// <summary>
/// Displays each tracked subject's current motion speed. It derives from the
/// shared <see cref="MeasureLabelEffectBase"/>, attaches to
/// <see cref="IMotionSubjects"/> owners and emits one text per subject.
/// </summary>
[DrawingEffectType("speed", "Speed")]
public sealed class SpeedEffect : MeasureLabelEffectBase
{
    public const double MinSmoothingSeconds = 0.1;
    public const double MaxSmoothingSeconds = 3.0;

    /// <summary>Smoothing window in seconds.</summary>
    private double _smoothingSeconds = 0.5;

    protected override string PreviewSample => "12 km/h";

    /// <summary>
    /// Stored unclamped; readers clamp it to the allowed range.
    /// </summary>
    public double SmoothingSeconds { get => _smoothingSeconds; set => SetField(ref _smoothingSeconds, value); }

    public override bool CanAttach(DrawingSymbol owner) => owner is IMotionSubjects;

    public override IDrawingEffect Clone()
    {
        var copy = new SpeedEffect { _smoothingSeconds = _smoothingSeconds };
        CopyLabelStateTo(copy);
        return copy;
    }

    public override IEnumerable<EditProperty> GetEditProperties()
    {
        const double SmoothingMin = MinSmoothingSeconds, SmoothingMax = MaxSmoothingSeconds;
        yield return new NumberEditProperty("smoothing", "Smoothing (s)",
            () => (float)Math.Clamp(SmoothingSeconds, SmoothingMin, SmoothingMax),
            v => SmoothingSeconds = Math.Clamp((double)v, SmoothingMin, SmoothingMax),
            min: (float)SmoothingMin, max: (float)SmoothingMax)
        { LabelKey = "DrawSidebar_Smoothing" };
        foreach (var p in base.GetEditProperties())
            yield return p;
    }

    protected override SKPoint DefaultOffset(int index) => new(0f, -0.06f);

    protected override IReadOnlyList<(SKPoint, string)> Anchors(
        DrawingSymbol owner, RenderContext ctx)
    {
        if (owner is not IMotionSubjects subjects) return Array.Empty<(SKPoint, string)>();
        int count = subjects.SubjectCount;
        if (count == 0) return Array.Empty<(SKPoint, string)>();

        double now = owner.MotionClockFor(ctx);
        // The resolved value is clamped here, because the stored value may lie outside the allowed
        // range.
        double smooth = Math.Clamp(ResolveFloat(ctx, owner, "smoothing", (float)_smoothingSeconds), MinSmoothingSeconds, MaxSmoothingSeconds);

        // One entry per subject, so label indices line up with subject indices even when the text
        // is empty.
        var result = new (SKPoint, string)[count];
        for (int i = 0; i < count; i++)
        {
            var anchor = subjects.SubjectPosition(i, ctx);
            // Subjects without motion, or not active right now, show no speed.
            bool hasMotion = subjects.SubjectHasMotion(i) && subjects.SubjectActive(i, new TimelineTime(now, ctx.Now.Pause), ctx.FrameSeconds);
            result[i] = (anchor, hasMotion ? SpeedText(ctx, subjects, i, now, smooth) : "");
        }
        return result;
    }

    /// <summary>
    /// Speed is the mapped displacement over a window ending at <paramref name="now"/>,
    /// divided by the window's length. The window is clamped into the subject's
    /// active life; time lost at its start is made up after <paramref name="now"/>
    /// while the subject is still active. Too little active time reads as 0.
    /// Without a field mapping the text is the "no map" speed; when a position
    /// cannot be mapped it is the unmappable speed.
    /// </summary>
    public static string SpeedText(RenderContext ctx, IMotionSubjects subjects, int index, double now, double smoothingSeconds)
    {
        bool Active(double x) => subjects.SubjectActive(index, x, ctx.FrameSeconds);

        var field = ctx.FieldMapping;
        if (field is null)
            return ctx.Units.NoMapSpeed;

        // Despite its name this is the full window length, at least 0.1 s.
        double halfWindow = Math.Max(MinSmoothingSeconds, smoothingSeconds);
        double t0 = now - halfWindow;
        double t1 = now;
        // Pull each edge back to the latest/earliest actual motion so the
        // window only covers active time.
        if (!Active(t0))
        {
            double lo0 = t0, hi0 = now;
            for (int i = 0; i < 24; i++)
            {
                double mid = (lo0 + hi0) / 2.0;
                // Assumes activity is contiguous: active at mid means the start lies at or before
                // mid.
                if (Active(mid)) hi0 = mid; else lo0 = mid;
            }
            t0 = hi0;
        }
        // Time lost at the start is added after now so the window keeps its full length where
        // possible.
        double shift = halfWindow - (t1 - t0);
        if (shift > 1e-9)
        {
            double advanced = t1 + shift;
            if (Active(advanced))
                t1 = advanced;
            else
            {
                // Binary search for the last active time in [now, now + shift]; the window is cut
                // short when the subject stops.
                double lo1 = t1, hi1 = advanced;
                for (int i = 0; i < 24; i++)
                {
                    double mid = (lo1 + hi1) / 2.0;
                    if (Active(mid)) lo1 = mid; else hi1 = mid;
                }
                t1 = lo1;
            }
        }
        double window = t1 - t0;

        // Too little active time in the window to sample twice: at rest, so 0.0.
        if (window < MinSmoothingSeconds)
            return ctx.Units.FormatSpeed(0.0);

        // Both ends must map onto the field; if either fails, the unmappable text is shown instead
        // of a partial distance.
        if (!subjects.SubjectMotionPoint(index, t1, t1, field, out var p1)
            || !subjects.SubjectMotionPoint(index, t0, t0, field, out var p0))
            return ctx.Units.UnmappableSpeed;

        double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
        // Straight-line distance between the window ends in field units, so any path travelled in
        // between is not counted.
        double metres = Math.Sqrt(dx * dx + dy * dy);
        return ctx.Units.FormatSpeed(metres / window);
    }
}

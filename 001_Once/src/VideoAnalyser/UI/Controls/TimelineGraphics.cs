using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Input;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Controls;
using Once.Drawing.Timeline;
using SkiaSharp;
using System.Collections.Generic;
using System;
using ReactiveUI;
using StorageInterfaces;
using System.Linq;
using Once.VideoAnalyser.UI.ViewModels;
using Once.Drawing;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Skia.Helpers;
using Once.Drawing.Effects;
using Avalonia.Controls.Metadata;
using Avalonia.Threading;
using Avalonia.Animation;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>One place for every colour the timeline paints, so the row tint, render bands,
/// strips, key dots and interpolated-curve glyphs can never drift from each other.
///
/// Bands are not one green: slow splits-yellow (#F0E37A) and fast motion-accent (#B9A3FF),
/// lifted to near-white so they read on the near-black shell. Each band has a base, a light
/// and a dark glyph colour.</summary>
internal static class TimelineColors
{
    public static readonly SKColor Background = SKColor.Parse("#1C1D1E");            // design-base-100
    public static readonly SKColor RowAlt = SKColor.Parse("#202123");                // one step lighter than Background; 50/50 stripes so each clip is one colour across
    public static readonly SKColor RowSeparator = SKColor.Parse("#34363A");          // clip-soft-stroke at half alpha; thin divider, the stripes carry the grouping
    public static readonly SKColor RulerRail = SKColor.Parse("#272829");             // one pinch between the Background track and the ruler
    public static readonly SKColor Border = SKColor.Parse("#3D3F43");                // design-outline, card/palette stroke line
    public static readonly SKColor OutsideAxis = SKColor.Parse("#111213");           // ruler and footer, darker than the tracks
    public static readonly SKColor Tick = SKColor.Parse("#575A60");                  // ruler major-tick line
    public static readonly SKColor RowSeparatorSelected = Tick;                      // ruler-tick pair of the selection axis outline; used once a hover or selection is wanted past that line
    public static readonly SKColor ToolHover = SKColor.Parse("#232426");             // hover tint behind a transport tool; a notch above the stripe tones
    public static readonly SKColor RowSelected = Background;                         // stripe-fill for a selected row: sits a hair into the background tone reads as "empty" without needing any stroke edge; bolder than a tooltip's dark edge
    public static readonly SKColor RowSelectedDetail = SKColor.Parse("#B0FFFFFF");   // white at the detail-only-when-active opacity: the row stroke/name label only appear once the tool is on or hovered
    public static readonly SKColor ToolOn = SKColor.Parse("#006B3C");                // design-success-dimmed, the toggled-on state and its burst stroke
    public static readonly SKColor ToolIcon = SKColor.Parse("#A6ABAE");              // on-surface-variant, the transport tool and zoom-stepper glyphs
    public static readonly SKColor Text = new(0xBB, 0xBB, 0xBB);                     // text-disabled gray, row labels
    public static readonly SKColor Playhead = new(0xFF, 0x4D, 0x4D);                 // playhead-red, line and head
    public static readonly SKColor Clip = new(0x23, 0xD1, 0x86);                     // Design system effect-accent = CSS clip-accent, clip rows AND effect elements: one family on purpose, effects belong to clips and read as clip-family (NB this green is the effect identity; the motion-accent green #23CA58, SKColor 35,202,88, is body-geometry green only, never for UI chrome)
    public static readonly SKColor ClipBar = SKColor.Parse("#22BB79");               // one step darker than Clip for the body bar, not the generic clip; the foreground line stays Clip
    public static readonly SKColor TrackingBar = SKColor.Parse("#E37C07");
    public static readonly SKColor TrackingBarInPause = SKColor.Parse("#A35D0E");
    public static readonly SKColor TrackingOutline = SKColor.Parse("#6B3900");       // tracking outline, normal 200%
    public static readonly SKColor TrackingOutlineInPause = SKColor.Parse("#52300A");// tracking outline, in pause 150%
    public static readonly SKColor TrackingOutlineHover = SKColor.Parse("#FFC482");  // pale dead-center when hovering the body
    public static readonly SKColor TrackingDataRange = SKColor.Parse("#FF8904").WithAlpha(46); // base #FF8904 at clip-data-range's 18%, in the kind's own hue instead of green
    public static readonly SKColor ClipOutline = ToolOn;
    public static readonly SKColor ClipOutlineHover = new(0x91, 0xE8, 0xC2);         // design-success-pale, the clip band hover outline
    public static readonly SKColor SnapGuide = new(0x2A, 0xD4, 0xD4);                // Design teal: snap lines through the timeline while a drag is aligned with something, in every shell
    public static readonly SKColor RegularKey = new(0xFF, 0xD5, 0x4A);               // normal point-time, its golds in #FFD54A fill / #530 core
    public static readonly SKColor CollapsedKey = new(0x4D, 0x9E, 0xFF);             // hide-until, its blues in #4D9EFF fill / #142C62 core
    public static readonly SKColor StepKey = SKColor.Parse("#3BC8C8");               // Design keyframe-step-fill/-key-step-core: easing inside FROM this key is stepped
    public static readonly SKColor BezierKey = SKColor.Parse("#BC72E0");             // Design keyframe-bezier-fill/-key-bezier-core
    public static readonly SKColor EaseInKey = SKColor.Parse("#E05C5C");             // Design keyframe-ease_in-fill/-key-ease_in-core: easing INTO this key is normal (a held value left rising back to normal)
    public static readonly SKColor EaseOutKey = SKColor.Parse("#5BC96B");            // Design keyframe-ease_out-fill/-key-ease_out-core: easing INTO this key is gentle (ease-out)
    public static readonly SKColor RubberFill = new(0x23, 0xD1, 0x86, 0x33);         // clip-accent @ rubber-band fill's 20%
    public static readonly SKColor RubberStroke = new(0x23, 0xD1, 0x86, 0xAA);       // clip-accent @ rubber-band stroke's 67%
    public static readonly SKColor ClipEffect = SKColor.Parse("#E566CB");
    public static readonly SKColor ClipEffectCorner = SKColor.Parse("#A55595");      // the effect fill at the body bar's 65% lift-then-45%-darker recipe, so the second tier holds against a light lane
    public static readonly SKColor EffectRange = SKColor.Parse("#E566CB").WithAlpha(46); // base #E566CB at clip-data-range's 18%
    public static readonly SKColor DataRange = SKColor.Parse("#23D186").WithAlpha(46); // base #23D186 at clip-data-range's 18%; sits on the Background track, not on a drawn clip body, so no outline
    public static readonly SKColor Backdrop = SKColor.Parse("#282828");              // card-surface-mid; a normal effect card's backing, so a second tier's stacked backing reads through without a second fill
    public static readonly SKColor DarkInk = SKColor.Parse("#202020");               // near-black glyph ink; the effect card's on-light numbers meter
    public static readonly SKColor ClipInk = SKColor.Parse("#C0FFFFFF");             // clip-ink + design rows are white text on the green fills, never the black of Background: maximum green-vs-black contrast, compositing is just paint order
    public static readonly SKColor ClipEdgePart = SKColor.Parse("#70000000");        // divider between two render parts of one clip: a cut end (70% Background) or an overlap end (50% Background)
    public static readonly SKColor PauseBandRulerMerging = SKColor.Parse("#F0C8E4FF"); // blue readout text while two default pauses would merge (white with the Regular-pause 0.3 blue mix at the readout's 94%)
    public static readonly SKColor PauseBandLabel = SKColor.Parse("#D0FFFFFF");       // the PAUSE band label: white at the band fill's 82%, so the label reads without competing with the segment-cut guides running behind it
    public static readonly SKColor PauseBandGlyph = SKColor.Parse("#2A5FA8");        // legacy name, now the default pause band fill's dark end: a simple vertical linear gradient from this to PauseBandLight covers the whole band
    public static readonly SKColor PauseBandLight = SKColor.Parse("#6EB4FF");        // the default pause band fill's light end, paired with PauseBandGlyph
    public static readonly SKColor PlayheadLine = SKColor.Parse("#F2F3F5");          // playhead-line, near-white vertical line; the red playhead-handle remains the marker outside
    public static readonly SKColor PauseHole = SKColor.Parse("#1B2E4D");             // the default pause's slot: Background lifted 81% toward Normal (Regular's 0.3/0.69 blue mix)
    public static readonly SKColor PauseHoleEdge = SKColor.Parse("#0E1829");         // the slot outline: the hole's fill at the clip outline's Regular darken
    public static readonly SKColor PauseHoleFill = SKColor.Parse("#3F7AD6");         // the default pause's slot idle fill (Regular blue with porcelain, in host SrgbBlue): blue says default, palettes say which
    public static readonly SKColor PauseHoleShade = SKColor.Parse("#B3000000");      // black at the pause hole's 70% unselected shade
    public static readonly SKColor PauseHoleInk = SKColor.Parse("#EAF1FB");          // near-porcelain glyph ink for the slot frame and the generic timer mark
    public static readonly SKColor[] PauseShadow = [SKColor.Parse("#733F7AD6"), SKColor.Parse("#2E3F7AD6"), SKColor.Parse("#143F7AD6")]; // the default pause's drop shadow, 45/18/8%
    public static readonly float[] PauseShadowStops = [0f, 0.4f, 1f];
    public static readonly SKColor PauseShadowEdge = SKColor.Parse("#4A7FD1");       // Regular blue at 0.65 toward white: the flat outset frame's rim against the shadow
    public static readonly SKColor PauseGrip = SKColor.Parse("#7FA8E6");             // the default pause's two-post grip (Regular blue at 0.55 to white); palettes recolour it like the band edge
    public static readonly SKColor PauseGripSelected = SKColor.Parse("#CFE3FF");     // the grip's selected rendition: Regular blue at 0.82 toward white, the "lifted disc" lightness family shared with every palette's selected grip
    public static readonly SKColor StripPauseGripRows = PauseGrip.WithAlpha(80);     // the band grip burned into the speed strips' top inset: the default pause's grip at 31%
    public static readonly SKColor StripPauseGripRowsSelected = PauseGripSelected.WithAlpha(80); // the selected band's grip burned into the strips
    public static readonly SKColor ReadOnlyRow = SKColor.Parse("#888888");           // effect-accent at 55% over Background (timeline-shell, the linked-elsewhere photo control): locked reads "another control owns this" without alarm, against the saturated clip green
    public static readonly SKColor HoverPill = SKColor.Parse("#E61A1A1A");           // black at 90% + neutral-1 glass, solid enough to read the row's own text
    public static readonly SKColor SlowBase = SKColor.Parse("#F0E37A");              // design-accent-splits-yellow, t-shirt 300: the broad washes yellow where it is below normal speed
    public static readonly SKColor SlowLight = SKColor.Parse("#F7EEAA");             // the 200 light pair
    public static readonly SKColor SlowGlyph = SKColor.Parse("#5E5310");             // Dark: the curve glyph and strip ink, dark domain: the yellow broad goes BEHIND controls where green-on-black disappeared (control beats data)
    public static readonly SKColor FastBase = SKColor.Parse("#B9A3FF");              // design-motion-accent, t-shirt 200
    public static readonly SKColor FastLight = SKColor.Parse("#DCD1FF");
    public static readonly SKColor FastGlyph = SKColor.Parse("#2E1F6B");
    // the row header speed badge, both custom-drawn states:
    public static readonly SKColor StripSpeedLabelSelected = SKColor.Parse("#F2F3F5");

    /// <summary>
    /// Only the tracking bar and tracking outline have a darker in-pause variant; every other
    /// colour comes back unchanged, so callers can pass any colour through this without checking
    /// its kind first.
    /// </summary>
    public static SKColor InPause(SKColor colour) => colour switch
    {
        _ when colour == TrackingBar => TrackingBarInPause,
        _ when colour == TrackingOutline => TrackingOutlineInPause,
        _ => colour,
    };

    /// <summary>Base fill of one speed band's strip. Each band has its own base: slow yellow,
    /// fast violet.</summary>
    public static SKColor StripSpeed(BandKind kind) => kind is BandKind.Fast ? FastBase : SlowBase;

    /// <summary>One speed band's colours: the base at its dim, top, bottom and broad alphas,
    /// the light end, the curve stroke and the key paint.</summary>
    public static (SKColor Dim, SKColor BaseTop, SKColor BaseBottom, SKColor Broad, SKColor LightTop, SKColor Curve, SKColor Key) Band(BandKind kind)
        => kind switch
        {
            BandKind.Slow => Recipe(SlowBase, SlowLight, SlowGlyph),
            BandKind.Fast => Recipe(FastBase, FastLight, FastGlyph),
            _ => Recipe(CollapsedKey, PauseBandLight, PauseBandGlyph),
        };

    /// <summary>
    /// Every band uses the same alpha steps, so slow, fast and pause bands differ only in hue: dim
    /// 46 (about 18%), base top 120, base bottom 85, broad 200 and light top 230 out of 255, while
    /// the curve stroke stays at full opacity.
    /// </summary>
    private static (SKColor Dim, SKColor BaseTop, SKColor BaseBottom, SKColor Broad, SKColor LightTop, SKColor Curve, SKColor Key) Recipe(SKColor baseColour, SKColor light, SKColor glyph) => (
        baseColour.WithAlpha(46), baseColour.WithAlpha(120), baseColour.WithAlpha(85),
        baseColour.WithAlpha(200), light.WithAlpha(230), baseColour, glyph);
}

/// <summary>The speed-range bands on their own timeline row, one per SpeedSegment: their kind,
/// the presented span they are drawn over, the rate label, stepping and parsing of rates, and
/// the edges a drag can snap to.</summary>
internal static class Bands
{
    /// <summary>
    /// A rate of exactly 1 would classify as Fast; callers rely on ParseRate returning null for 1x
    /// so a normal-speed segment is not created through that path.
    /// </summary>
    public static BandKind KindOf(SpeedSegment segment) => segment.Rate < 1 ? BandKind.Slow : BandKind.Fast;

    /// <summary>Where this band sits in presented time. The start is the segment's video time
    /// presented, past any pause at that time; the end is the segment's end presented.</summary>
    public static (double Start, double End) Extent(PauseTimeline pauses, SpeedSegment segment) => (
        pauses.ToPresentation(new TimelineTime(segment.Video, 0)) + (pauses.At(segment.Video)?.Duration ?? 0),
        pauses.ToPresentation(new TimelineTime(pauses.SegmentEnd(segment.Id), 0)));

    /// <summary>Label: the segment's rate as a readout.</summary>
    public static string Label(SpeedSegment segment) => Label(segment.Rate);

    /// <summary>The "0.5x"/"2x" readout shared by every place a rate can be read, so two
    /// labels can never say the same rate differently.</summary>
    public static string Label(double rate) => rate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x";

    /// <summary>The speed ladder rung above or below <paramref name="rate"/>. Past the ends it
    /// is the rate itself; 1x is not on the ladder, the ladder steps over it.</summary>
    public static double StepRate(double rate, int direction)
    {
        // Stepping up takes the first rung strictly above the rate, with 1e-9 of slack so a rate
        // that is a rung up to float error does not step onto itself; for example 0.5 steps to
        // 0.75, and 1 steps to 1.25 because 1 is not on the ladder.
        if (direction > 0)
        {
            // The ladder must stay sorted ascending for this first-match scan to find the next
            // rung up.
            foreach (var r in RateLadder) if (r > rate + 1e-9) return r;
            // At or above the top rung (4), stepping up leaves the rate unchanged rather than
            // wrapping or growing further.
            return rate;
        }
        // Stepping down scans from the top rung, so it finds the nearest rung below; for example
        // 1.25 steps to 0.75, and 0.25 or anything lower stays where it is.
        for (var i = RateLadder.Length - 1; i >= 0; i--)
            if (RateLadder[i] < rate - 1e-9) return RateLadder[i];
        return rate;
    }

    public static double? ParseRate(string text)
    {
        // Accepts readouts such as "2x", " 1,5 × " or "0.5X": null becomes empty, trailing x/X/×
        // marks are trimmed and a comma decimal becomes a point, so text copied from Label parses
        // back to the same value.
        var t = (text ?? "").Trim().TrimEnd('x', 'X', '×').Trim().Replace(',', '.');
        // Empty, non-numeric, infinite, NaN, zero and negative input all return null; anything
        // else is clamped to 0.1..32, so "100" gives 32 and "0.01" gives 0.1.
        return double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
            && double.IsFinite(v) && v > 0
            ? Math.Abs(Math.Clamp(v, SpeedSegment.MinRate, SpeedSegment.MaxRate) - 1) < 1e-9 ? null : Math.Clamp(v, SpeedSegment.MinRate, SpeedSegment.MaxRate)
            : null;
    }

    /// <summary>
    /// 1x is left out on purpose so stepping always lands on a real slow or fast rate; StepRate
    /// depends on this array being in ascending order.
    /// </summary>
    public static readonly double[] RateLadder = [0.25, 0.5, 0.75, 1.25, 1.5, 1.75, 2, 4];

    /// <summary>Both edges of every pause and every segment's start and end.</summary>
    public static IEnumerable<double> Edges(PauseTimeline pauses)
    {
        // Pause edges are its start in presented time and that start plus its duration, which is
        // where the frozen span ends.
        foreach (var p in pauses.Pauses)
        {
            var start = pauses.ToPresentation(new TimelineTime(p.Video, 0));
            yield return start;
            yield return start + p.Duration;
        }
        // Segment edges come from Extent, so a segment that begins at a pause snaps at the pause's
        // far edge and the pause's end is yielded twice; TimelineSnap copes with duplicates
        // because it keeps only the first of equally near targets.
        foreach (var s in pauses.Segments)
        {
            var (start, end) = Extent(pauses, s);
            yield return start;
            yield return end;
        }
    }

}

/// <summary>An ICustomDrawOperation that hands the Skia canvas to one draw callback, so the
/// whole timeline is one canvas rather than a control per row. HitTest always hits and Equals
/// never matches, so every frame is drawn anew.</summary>
internal sealed class TimelineDrawOperation(Rect bounds, Action<SKCanvas> draw) : ICustomDrawOperation, IEquatable<ICustomDrawOperation>, IDisposable
{
    public Rect Bounds { get; } = bounds;
    /// <summary>
    /// Hit-testing always succeeds so pointer input over the whole bounds reaches the owning
    /// control instead of being filtered per draw operation.
    /// </summary>
    public bool HitTest(Point point) => true;
    /// <summary>
    /// Never reporting equality stops the renderer from reusing the previous frame's operation, so
    /// each invalidate redraws with current state.
    /// </summary>
    public bool Equals(ICustomDrawOperation? other) => false;

    public void Render(ImmediateDrawingContext context)
    {
        // Without a Skia lease, as on a non-Skia backend, nothing is drawn for this frame instead
        // of throwing.
        var lease = context.PlatformImpl.GetFeature<ISkiaSharpApiLeaseFeature>();
        if (lease is null)
        {
            return;
        }
        // The canvas is valid only while the lease is held; the draw callback must not keep the
        // SKCanvas past this call.
        using var _ = lease.Lease();
        draw(_.SkCanvas);
    }

    /// <summary>
    /// Nothing is owned here: the draw callback and bounds belong to the caller.
    /// </summary>
    public void Dispose() { }
}

/// <summary>Where a dragged endpoint wants to land: pulled onto the nearest target time within
/// the snap threshold, or unchanged when snapping is off or nothing is near.</summary>
internal static class TimelineSnap
{
    /// <summary>The snap threshold in pixels; converted to seconds at the current zoom when no
    /// pixel mapping is given.</summary>
    internal const double ThresholdPx = 8;

    public static (double Time, double? SnappedTo) Apply(double time, double pixelsPerSecond, bool enabled, IEnumerable<double> targets, Func<double, double>? toX = null)
    {
        if (!enabled) return (time, null);
        // With a pixel mapping, distances are compared in pixels (8 px); without one, 8 px is
        // converted to seconds, e.g. 8 / 100 px/s gives 0.08 s. A zero or negative zoom is floored
        // at 1e-9 to avoid dividing by zero.
        var maximum = toX is not null ? ThresholdPx : ThresholdPx / Math.Max(1e-9, pixelsPerSecond);
        var x = toX is null ? 0.0 : toX(time);
        double? best = null;
        foreach (var target in targets)
        {
            // Each hit shrinks the threshold to its distance, so the closest target wins; because
            // the comparison is strict, an equally near later target does not replace an earlier
            // one, and one exactly at the threshold does not snap.
            var d = toX is null ? Math.Abs(target - time) : Math.Abs(toX(target) - x);
            if (d < maximum) { maximum = d; best = target; }
        }
        // SnappedTo is non-null only on a hit, which lets callers draw the snap guide just while a
        // drag is aligned.
        return best is { } hit ? (hit, hit) : (time, null);
    }
}

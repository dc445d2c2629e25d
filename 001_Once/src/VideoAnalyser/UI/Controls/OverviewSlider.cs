using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using SkiaSharp;
using AvRect = Avalonia.Rect;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Two draggable caps plus a draggable bar between them — the whole-clip overview. Cap drags are
/// published as pixel travel; a bar drag moves both fractions itself and publishes the move.
/// </summary>
internal sealed class OverviewSlider : UserControl
{
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    private static readonly Cursor SizeAcrossCursor = new(StandardCursorType.SizeWestEast);
    private static readonly Cursor SizeDownCursor = new(StandardCursorType.SizeNorthSouth);
    private double _start;
    private double _end = 1.0;
    private double? _mark;
    private IReadOnlyList<ColorMark> _colorMarks = Array.Empty<ColorMark>();
    private double _lastAlongPx = -1;

    /// <summary>Inset of the rail from the control's edges, in logical px.</summary>
    private const float EdgePaddingPx = 5f;
    private const float GripMinThicknessPx = 10f;

    /// <summary>Long axis — the bar fills it; the caps sit at each end, on its centre line.</summary>
    public Orientation Orientation { get; init; }

    /// <summary>Which part the press landed on, fixed at press time — what splits a grab into
    /// <see cref="CapDragged"/> and <see cref="BodyDragged"/>.</summary>
    private GrabKind _grab;

    /// <summary>Where the left cap sits along the long axis, as 0..1. Clamped to
    /// <c>[0, EndFraction]</c>.</summary>
    public double StartFraction
    {
        get => _start;
        set
        {
            // Clamping against the current end means a start written above the end lands on the
            // end, so the two fractions never cross. A value below zero lands on 0.
            var v = Math.Clamp(value, 0, _end);
            if (v == _start) return;
            _start = v;
            InvalidateVisual();
        }
    }

    /// <summary>Where the right cap sits, as 0..1 of the long axis. Clamped to
    /// <c>[StartFraction, 1]</c>.</summary>
    public double EndFraction
    {
        get => _end;
        set
        {
            // Mirrors the start setter. An end written below the start lands on the start, so
            // moving both caps must write them in the order the bar drag uses.
            var v = Math.Clamp(value, _start, 1.0);
            if (v == _end) return;
            _end = v;
            InvalidateVisual();
        }
    }

    /// <summary>The playback position, as 0..1 of the long axis, or null.</summary>
    public double? MarkFraction
    {
        get => _mark;
        set
        {
            if (_mark == value) return;
            _mark = value;
            InvalidateVisual();
        }
    }

    /// <summary>Coloured marks drawn over the rail.</summary>
    public IReadOnlyList<ColorMark> ColorMarks
    {
        get => _colorMarks;
        set
        {
            // An equal list is a no-op and needs no redraw. A null value would throw here, so
            // callers pass an empty list rather than null.
            if (_colorMarks.SequenceEqual(value)) return;
            _colorMarks = value;
            InvalidateVisual();
        }
    }

    private double MainPx => Orientation == Orientation.Horizontal ? Bounds.Width : Bounds.Height;

    private double CrossPx => Orientation == Orientation.Horizontal ? Bounds.Height : Bounds.Width;

    /// <summary>Where a grab or a mark draws and hit-tests — inset at each end by
    /// <see cref="EdgePaddingPx"/> plus half this control's short-edge thickness.</summary>
    public double UsablePx => Math.Max(1e-9, MainPx - 2 * (EdgePaddingPx + CrossPx / 2));

    /// <summary>An event's raw position along the long axis — <c>Y</c> on a vertical variant,
    /// <c>X</c> on a horizontal one — read once so <see cref="PartAt"/> and <see cref="OnPressed"/>
    /// both measure the same way.</summary>
    private double Along(Point point) => Orientation == Orientation.Horizontal ? point.X : point.Y;

    /// <summary>The long-axis position a fraction resolves to — what a cap centre and a mark
    /// share.</summary>
    private double AlongFromFraction(double fraction) =>
        UsablePx * fraction + (EdgePaddingPx + CrossPx / 2);

    /// <summary>What under this point along the long axis can be grabbed, or <see
    /// cref="GrabKind.None"/>. A point within reach of a cap counts as that cap; the end cap wins
    /// where both are in reach.</summary>
    private GrabKind PartAt(double along)
    {
        // Reach is 1.4 times the cap radius, and never under 4 px before that factor. A 20 px
        // thick control gives max(4, 5) * 1.4 = 7 px either side of a cap centre.
        var reach = Math.Max(4, CrossPx / 2 - EdgePaddingPx) * 1.4;
        var startAt = AlongFromFraction(_start);
        var endAt = AlongFromFraction(_end);
        // The end cap is tested first, so when the caps overlap at equal fractions a press grows
        // the span from the end. A start cap pinned there could not be dragged out.
        if (Math.Abs(along - endAt) <= reach) return GrabKind.End;
        if (Math.Abs(along - startAt) <= reach) return GrabKind.Start;
        // The strict bounds keep the exact cap centres out of the bar, though reach already covers
        // them.
        if (along > startAt && along < endAt) return GrabKind.Bar;
        return GrabKind.None;
    }

    /// <summary>The cursor a point over this control should show, without changing any state.</summary>
    private Cursor CursorOf(GrabKind part) => part switch
    {
        GrabKind.Start or GrabKind.End => Orientation == Orientation.Horizontal ? SizeAcrossCursor : SizeDownCursor,
        GrabKind.Bar => HandCursor,
        _ => Cursor.Default,
    };

    public OverviewSlider()
    {
        Focusable = false;
        PointerPressed += OnPressed;
        PointerMoved += OnMoved;
        // Leaving the control resets the hover cursor. During a captured drag, pointer moves keep
        // updating it only when no grab is active.
        PointerExited += (_, _) => Cursor = Cursor.Default;
        PointerReleased += (_, e) =>
        {
            _grab = GrabKind.None;
            // Releasing capture on every release ends the gesture even if the press never
            // captured.
            e.Pointer.Capture(null);
        };
        // Losing capture from outside, such as a focus change, also ends the drag, so later moves
        // only update the cursor.
        PointerCaptureLost += (_, _) => _grab = GrabKind.None;
    }

    /// <summary>Decides once, on the press point, what this gesture drags.</summary>
    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        var along = Along(e.GetPosition(this));
        _grab = PartAt(along);
        // The press point seeds the delta base. Each move reports its travel from the previous
        // event, not from the press.
        _lastAlongPx = along;
        if (_grab == GrabKind.None) return;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    private void OnMoved(object? sender, PointerEventArgs e)
    {
        var along = Along(e.GetPosition(this));
        if (_grab == GrabKind.None)
        {
            Cursor = CursorOf(PartAt(along));
            return;
        }
        // The delta is per event, so listeners add up small steps. Start-cap travel is negated
        // because moving the start toward lower positions widens the span.
        var deltaPx = along - _lastAlongPx;
        _lastAlongPx = along;
        switch (_grab)
        {
            case GrabKind.Start:
                CapDragged?.Invoke(this, new CapTravel(EndCap: false, TravelPx: -deltaPx));
                break;
            case GrabKind.End:
                CapDragged?.Invoke(this, new CapTravel(EndCap: true, TravelPx: deltaPx));
                break;
            case GrabKind.Bar:
                // Pixels become a rail fraction. For example, 17 px on a 170 px rail gives 0.1.
                var moveFraction = deltaPx / UsablePx;
                // Bound the whole span to the rail — the largest move that keeps both caps
                // in it. A move clamped to zero is no drag at all.
                if (moveFraction + _start < 0) moveFraction = -_start;
                else if (moveFraction + _end > 1) moveFraction = 1 - _end;
                if (moveFraction != 0)
                {
                    // Order the writes to match the direction so neither transiently crosses
                    // the other cap (which would clamp the second to equality).
                    if (moveFraction < 0)
                    {
                        StartFraction = _start + moveFraction;
                        EndFraction = _end + moveFraction;
                    }
                    else
                    {
                        EndFraction = _end + moveFraction;
                        StartFraction = _start + moveFraction;
                    }
                    // This raises the event with the clamped move, which is what the fractions
                    // actually shifted by.
                    BodyDragged?.Invoke(this, moveFraction);
                }
                break;
        }
        e.Handled = true;
    }

    /// <summary>A draggable cap was moved along the long axis, in logical px — positive for a
    /// move that widens the span, negative for one that narrows it.</summary>
    public readonly record struct CapTravel(bool EndCap, double TravelPx);

    public event EventHandler<CapTravel>? CapDragged;

    /// <summary>The whole span was moved along the long axis, in fraction of the rail
    /// — negative for a move toward a lower position.</summary>
    public event EventHandler<double>? BodyDragged;

    /// <summary>One coloured mark at a fraction of the rail.</summary>
    public readonly record struct ColorMark(double Fraction, SKColor Color);

    public override void Render(DrawingContext context)
    {
        var vertical = Orientation == Orientation.Vertical;
        var bounds = Bounds;
        // State is copied into locals because the draw callback may run later, off this call. It
        // must see one consistent snapshot even if the properties change in between.
        var capturedStart = _start;
        var capturedEnd = _end;
        var capturedMark = _mark;
        var capturedColorMarks = _colorMarks;
        var capturedWidthPx = (float)bounds.Width;
        var capturedMainPx = (float)MainPx;
        var capturedCrossPx = (float)CrossPx;
        var capturedVertical = vertical;
        context.Custom(new TimelineDrawOperation(
            new AvRect(0, 0, bounds.Width, bounds.Height),
            canvas =>
        {
            // Drawn along the canvas's x axis; the vertical variant turns the canvas a
            // quarter turn first.
            canvas.DrawColor(TimelineColors.RulerRail, SKBlendMode.SrcOver);
            canvas.Save();
            if (capturedVertical)
            {
                // Translating by the width and then rotating 90 degrees maps canvas x onto the
                // control's height. The horizontal drawing code then serves both orientations.
                canvas.Translate(capturedWidthPx, 0);
                canvas.RotateDegrees(90);
            }
            var halfCrossPx = capturedCrossPx / 2;
            // This is the same formula as UsablePx, but without its lower bound, because only
            // drawing uses it.
            var usablePx = capturedMainPx - (2 * EdgePaddingPx) - (2 * halfCrossPx);
            using var rail = new SKPaint { IsAntialias = true, Color = TimelineColors.Background };
            canvas.DrawRoundRect(
                new SKRect(EdgePaddingPx, EdgePaddingPx, capturedMainPx - EdgePaddingPx,
                    capturedCrossPx - EdgePaddingPx),
                halfCrossPx, halfCrossPx, rail);
            using var bar = new SKPaint
            { IsAntialias = true, Color = TimelineColors.Tick };
            // The bar begins a quarter-thickness after the start cap's centre offset and ends a
            // quarter-thickness past the end cap's. It therefore reaches under both caps' faces.
            var barRect = new SKRect(
                (float)(EdgePaddingPx + (halfCrossPx / 2) + (usablePx * capturedStart)),
                EdgePaddingPx,
                (float)(EdgePaddingPx + (capturedCrossPx * 3 / 4) + (usablePx * capturedEnd)),
                capturedCrossPx - EdgePaddingPx);
            canvas.DrawRoundRect(barRect, halfCrossPx, halfCrossPx, bar);
            float CapAlong(double fraction) =>
                (float)((usablePx * fraction) + EdgePaddingPx + halfCrossPx);
            using var cap = new SKPaint { IsAntialias = true, Color = TimelineColors.Text };
            // Never smaller than 3 px, so caps stay visible on a thin control.
            var capRadius = Math.Max(3, halfCrossPx - EdgePaddingPx);
            canvas.DrawCircle(CapAlong(capturedStart), halfCrossPx, capRadius, cap);
            canvas.DrawCircle(CapAlong(capturedEnd), halfCrossPx, capRadius, cap);
            // Grip lines appear only when the thickness minus 10 reaches 10, which means a control
            // at least 20 px thick.
            var gripThicknessPx = capturedCrossPx - GripMinThicknessPx;
            if (gripThicknessPx >= GripMinThicknessPx)
            {
                using var grip = new SKPaint
                    { IsAntialias = true, StrokeWidth = 1f, Color = TimelineColors.Background };
                var gripTop = EdgePaddingPx + (gripThicknessPx * 0.3f);
                var gripBottom = capturedCrossPx - EdgePaddingPx - (gripThicknessPx * 0.3f);
                void GripLines(float alongPx, int lines)
                {
                    for (var index = 0; index < lines; index++)
                    {
                        // Lines are centred on alongPx, 3 px apart. Snapping to whole pixels and
                        // adding 0.5 puts each 1 px stroke on a single pixel column. For example,
                        // two lines sit at -1.5 and +1.5.
                        var grippedX = MathF.Round(alongPx + ((index - ((lines - 1) / 2f)) * 3f)) + 0.5f;
                        canvas.DrawLine(grippedX, gripTop, grippedX, gripBottom, grip);
                    }
                }
                GripLines(CapAlong(capturedStart), 2);
                GripLines(CapAlong(capturedEnd), 2);
                grip.Color = TimelineColors.Text;
                // The bar gets its centre grip only when it is longer than six thicknesses, so it
                // never crowds the cap grips.
                if (barRect.Width > 6 * capturedCrossPx)
                {
                    GripLines(barRect.MidX, 3);
                }
            }
            void DrawMark(double fraction, SKColor color)
            {
                // The cap paint is reused and recoloured. Marks are drawn after every cap, so
                // changing its colour here cannot tint them.
                cap.Color = color;
                // The fraction is clamped so a mark outside 0..1 sits at the rail's end instead of
                // off the rail.
                var along = CapAlong(Math.Clamp(fraction, 0, 1));
                canvas.DrawRect(
                    new SKRect(along - 1f, 2, along + 1f, capturedCrossPx - 2),
                    cap);
            }
            foreach (var mark in capturedColorMarks)
                DrawMark(mark.Fraction, mark.Color);
            // The playhead is drawn after the coloured marks, so it stays on top where they
            // coincide.
            if (capturedMark is { } markFraction)
                DrawMark(markFraction, TimelineColors.Playhead);
            canvas.Restore();
        }));
    }

    private enum GrabKind
    {
        None,
        Start,
        End,
        Bar,
    }
}

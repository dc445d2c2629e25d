/*
 * Draws a single clip bar on the timeline canvas, along with the rail icons, the selected-row rail
 * and the hover pill, and also holds the small press and scope objects that gesture handling
 * reads. DrawClipBar paints in layers. First comes the fill, then the paused shade over stretches
 * inside pauses, then fades and grips clipped to the rounded bar, then the outline with its own
 * paused shade, and finally the label. Open pause edges go either below the grips and outline or
 * on top of everything, depending on the clip's state. All the Painter methods share one paint
 * object, so each sets its colour and style before drawing and switches back to Fill after
 * stroking. The window hosts the shared view and forwards unhandled keys to it until Detach is
 * called.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Once.Drawing;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SymbolsTimelineView : UserControl
{
    internal enum DragMode { None, Scrub, Move, TrimLeft, TrimRight, MoveKeys, PauseMove, PauseResize, SegmentMove, SegmentTrimLeft, SegmentTrimRight, Rubber, Pan, RowDrag, EffectMove, EffectTrimLeft, EffectTrimRight, EffectRowDrag, IntroEdge, OutroEdge, BandMove, BandResize }

    /// <summary>Which half of the ruler a press started on: the seek half, or the
    /// resize strip.</summary>
    internal enum RulerPress { None, Seek, Resize }

    /// <summary>Which part of the footprint strip a press started on.</summary>
    internal enum FootPart { None, Seek, Resize, SegmentTrimLeft, SegmentTrimRight, SegmentBody, SegmentSelect, SegmentMove }

    /// <summary>What a press in the pause band owns: nothing, a pause's head, its
    /// body, or its resize edge.</summary>
    internal enum PauseBandPress { Outside, Head, Body, Resize, Playhead, Others }

    /// <summary>Whether a row group's toggle shows its rows as shown or hidden.</summary>
    private enum RowsToggleState { None, Shown, Hidden, NoEffects }

    // Paints the pieces of one repaint onto its canvas: the clip bars, the row
    // rail's icons, the selected row's rail and the hover pill.
    private sealed partial class Painter
    {
        /// <summary>
        /// With alone set, only the fill, the paused stretches and the open pause edges are drawn
        /// before returning early. alone also caps the corner radius at half the bar height, so a 6
        /// px tall bar gets radius 3 instead of 5.
        /// </summary>
        internal void DrawClipBar(ClipSnap clip, SKRect rect, bool alone = false)
        {
            SKColor barColour = BarColour(clip.Color);
            paint.Color = SelectedBarFill(barColour, clip.Selected, owner.Options.SelectedBarShade);
            if (clip.Locked)
            {
                // A locked clip keeps its hue but drops to alpha 90 of 255, so its fill looks
                // dimmed.
                paint.Color = paint.Color.WithAlpha(90);
            }
            float radius = alone ? Math.Min(5f, rect.Height / 2f) : 5f;
            canvas.DrawRoundRect(rect, radius, radius, paint);
            // The stretches of the bar that sit inside a pause take the paused shade.
            SKColor pausedColour = TimelineColors.InPause(barColour);
            // InPause can return the same colour, and then there is no paused shade to draw.
            if (pausedColour != barColour)
            {
                foreach (var (from, to) in InPauseParts(rect.Left, rect.Right, openBoxes))
                {
                    paint.Color = SelectedBarFill(pausedColour, clip.Selected, owner.Options.SelectedBarShade);
                    canvas.Save();
                    // Each pause stretch is clipped and the whole rounded rect is redrawn inside
                    // it, so the shade keeps the bar's rounded corners only where the stretch
                    // reaches a bar end.
                    canvas.ClipRect(new SKRect((float)from, rect.Top, (float)to, rect.Bottom), SKClipOperation.Intersect, false);
                    canvas.DrawRoundRect(rect, radius, radius, paint);
                    canvas.Restore();
                }
            }
            // This choice decides the layering: pause edges are drawn here, beneath grips and
            // outline, or at the end, slightly enlarged and over the outline.
            bool edgesUnderGrips = PauseEdgesUnderGrips(clip.Selected, clip.Hovered);
            if (edgesUnderGrips || alone)
            {
                DrawOpenPauseEdges(rect, radius);
            }
            if (alone)
            {
                return;
            }
            // A fade is drawn only if the intro or outro is at least one pixel wide; a side of
            // width 0 adds an empty rect.
            bool fades = clip.IntroPx >= 1d || clip.OutroPx >= 1d;
            bool grips = ShowsGrips(rect.Width, owner.Options.Look == TimelineLook.Basic, clip.Hovered, clip.Selected);
            if (fades || grips)
            {
                using SKRoundRect rounded = new(rect, 5f, 5f);
                canvas.Save();
                canvas.ClipRoundRect(rounded, SKClipOperation.Intersect, true);
                if (fades)
                {
                    DrawEdgeFade(new SKRect(rect.Left, rect.Top, rect.Left + (float)clip.IntroPx, rect.Bottom), true);
                    DrawEdgeFade(new SKRect(rect.Right - (float)clip.OutroPx, rect.Top, rect.Right, rect.Bottom), false);
                }
                if (grips)
                {
                    paint.Color = TimelineColors.ClipInk;
                    // With CutEndGrips, the grips are clamped to the visible area between the rail
                    // and the canvas width. A bar starting at -40 with a 120 px rail gets its left
                    // grip at 120 to 127, so it stays reachable.
                    float gripLeft = owner.CutEndGrips ? Math.Max(rect.Left, (float)owner.RailWidthPx) : rect.Left;
                    float gripRight = owner.CutEndGrips ? Math.Min(rect.Right, widthPx) : rect.Right;
                    canvas.DrawRect(new SKRect(gripLeft, rect.Top, gripLeft + 7f, rect.Bottom), paint);
                    canvas.DrawRect(new SKRect(gripRight - 7f, rect.Top, gripRight, rect.Bottom), paint);
                }
                canvas.Restore();
            }
            // The shared paint switches to stroke here and goes back to Fill after the outline,
            // because the label and any later fill rely on it.
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = 2f;
            paint.Color = OutlineColour(IsTrackingBar(clip), clip.Selected, clip.Hovered, owner.Options.Look == TimelineLook.Basic);
            if (clip.Locked)
            {
                paint.Color = paint.Color.WithAlpha(90);
            }
            canvas.DrawRoundRect(rect, 5f, 5f, paint);
            SKColor pausedOutline = TimelineColors.InPause(paint.Color);
            if (pausedOutline != paint.Color)
            {
                foreach (var (from, to) in InPauseParts(rect.Left, rect.Right, openBoxes))
                {
                    paint.Color = pausedOutline;
                    canvas.Save();
                    // Where a pause stretch reaches a bar end, the clip extends 2 px past that
                    // end, and 2 px above and below, so the part of the 2 px stroke lying outside
                    // the rect is not cut off.
                    canvas.ClipRect(new SKRect(
                        from <= rect.Left ? rect.Left - 2f : (float)from, rect.Top - 2f,
                        to >= rect.Right ? rect.Right + 2f : (float)to, rect.Bottom + 2f),
                        SKClipOperation.Intersect, false);
                    canvas.DrawRoundRect(rect, 5f, 5f, paint);
                    canvas.Restore();
                }
            }
            paint.Style = SKPaintStyle.Fill;
            // The label starts past whichever is wider, the 7 px grip or the intro fade, plus 3
            // px. With IntroPx 20 it starts at rect.Left + 23, and with no fade at rect.Left + 10.
            float labelLeft = rect.Left + (float)Math.Max(7d, clip.IntroPx) + 3f;
            float labelRight = rect.Right - (float)Math.Max(7d, clip.OutroPx) - 1f;
            // Nothing is drawn when the insets leave no room or the label is empty; the clip then
            // trims long labels at labelRight.
            if (labelRight > labelLeft && clip.Label.Length > 0)
            {
                paint.Color = TimelineColors.DarkInk;
                canvas.Save();
                canvas.ClipRect(new SKRect(labelLeft, rect.Top, labelRight, rect.Bottom), SKClipOperation.Intersect, false);
                canvas.DrawText(clip.Label, labelLeft, rect.MidY + 4f, SKTextAlign.Left, font, paint);
                canvas.Restore();
            }
            if (!edgesUnderGrips)
            {
                // The rect is inflated by 1 px with radius 6 so the edges drawn last sit over the
                // outline rather than inside it.
                DrawOpenPauseEdges(SKRect.Inflate(rect, 1f, 1f), 6f);
            }
        }

        internal void DrawRowsToggle(float midY, bool open, bool dimmed)
        {
            DrawRailIcon(open ? owner._rowsOpenPath : owner._rowsClosedPath, midY, dimmed);
        }

        /// <summary>
        /// Icon paths are treated as 24-unit boxes: they are shifted by -12 to centre them, scaled
        /// by 2/3 to 16 px, and centred 13 px left of the rail's right edge at midY.
        /// </summary>
        internal void DrawRailIcon(SKPath icon, float midY, bool dimmed)
        {
            paint.Color = dimmed ? TimelineColors.ReadOnlyRow : TimelineColors.Text;
            canvas.Save();
            canvas.Translate((float)owner.RailWidthPx - 13f, midY);
            canvas.Scale(2f / 3f);
            canvas.Translate(-12f, -12f);
            canvas.DrawPath(icon, paint);
            canvas.Restore();
        }

        /// <summary>
        /// The longer side of the path's tight bounds is scaled to sizePx and centred on the given
        /// point. A 48 by 24 path with sizePx 12 is scaled by 0.25. An empty path has extent 0 and
        /// is skipped, which avoids dividing by zero.
        /// </summary>
        internal void DrawIcon(SKPath icon, float centerX, float centerY, float sizePx, SKColor color)
        {
            SKRect bounds = icon.TightBounds;
            float extent = Math.Max(bounds.Width, bounds.Height);
            if (extent <= 0f)
            {
                return;
            }
            paint.Color = color;
            canvas.Save();
            canvas.Translate(centerX, centerY);
            canvas.Scale(sizePx / extent);
            canvas.Translate(-bounds.MidX, -bounds.MidY);
            canvas.DrawPath(icon, paint);
            canvas.Restore();
        }

        /// <summary>
        /// The highlight spans the whole rail width; only looks other than Basic add a 3 px
        /// clip-coloured strip at the left edge.
        /// </summary>
        internal void DrawSelectedRowRail(float top, float height)
        {
            paint.Color = TimelineColors.RowSelected;
            canvas.DrawRect(new SKRect(0f, top, (float)owner.RailWidthPx, top + height), paint);
            if (owner.Options.Look == TimelineLook.Basic)
            {
                return;
            }
            paint.Color = TimelineColors.Clip;
            canvas.DrawRect(new SKRect(0f, top, 3f, top + height), paint);
        }

        /// <summary>
        /// Draws a filled pill, then a 1 px outline, then white text inset 5 px from the left and 4
        /// px above the bottom, and ends in Fill style.
        /// </summary>
        internal void DrawHoverPill(SKRect pill, string pillText)
        {
            paint.Color = TimelineColors.HoverPill;
            canvas.DrawRoundRect(pill, 4f, 4f, paint);
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = 1f;
            paint.Color = TimelineColors.RegularKey;
            canvas.DrawRoundRect(pill, 4f, 4f, paint);
            paint.Style = SKPaintStyle.Fill;
            paint.Color = SKColors.White;
            canvas.DrawText(pillText, pill.Left + 5f, pill.Bottom - 4f, SKTextAlign.Left, font, paint);
        }
    }

    // A press in the pause band, with what its handling reads.
    private sealed class PausePress
    {
        public SymbolsTimelineView Owner;
        public PauseTimeline Pauses;
        public PointerPressedEventArgs Args;
        public Point Point;

        /// <summary>
        /// The pause becomes the only selection: items are cleared first, then its id is stored as
        /// the selected band. The duration at grab falls back to 0 when the id is not found. A
        /// resize start is asked of the host only for PauseResize, and is null when the host has no
        /// handler. The snapshot is taken before the drag mode is set and the pointer is captured.
        /// </summary>
        internal void BeginPauseGrab(DragMode mode, Guid id)
        {
            Owner.ClearItemSelection(false, false, false);
            Owner.SelectedBandId = id;
            Owner._pauseDurationAtGrab = Pauses.Find(id)?.Duration ?? 0d;
            Owner._pauseResizeStart = mode == DragMode.PauseResize ? Owner._host.BeginPauseResize?.Invoke(id) : null;
            Owner._pauseResizeGrabDx = 0d;
            Owner.TakeGestureSnapshot();
            Owner._drag = mode;
            Owner.Capture(Args);
            Owner.RequestRedraw();
        }

        /// <summary>
        /// Only the key is checked for membership in the selection; the track half of the pair is
        /// not read.
        /// </summary>
        internal bool IsSelectedKey((PropertyTrack Track, PropertyKeyFrame Key) item)
        {
            return Owner._selectedKeys.Contains(item.Key);
        }

        internal bool IsSelectedKeyAlso((PropertyTrack Track, PropertyKeyFrame Key) item)
        {
            return Owner._selectedKeys.Contains(item.Key);
        }
    }

    // Measures how far a ruler grip sits from the pressed point.
    private sealed class RulerGripPress
    {
        public double WidthPx;
        public PausePress Press;

        /// <summary>
        /// Measures the horizontal distance from the press to the centre of the grip's span, which
        /// RulerGripSpan works out from the frame, the last head span and the width.
        /// </summary>
        internal double GripDistance((Guid Id, double Frame) grip)
        {
            var (left, right, _) = RulerGripSpan(grip.Frame, Press.Owner._lastHeadSpan, WidthPx);
            return Math.Abs(Press.Point.X - (left + right) / 2d);
        }
    }

    private struct PauseScope
    {
        public PauseTimeline Pauses;
        public SymbolsTimelineView Owner;
    }

    private struct SymbolScope
    {
        public DrawingSymbol Symbol;
    }

    private struct RowSpanScope
    {
        public double Start;
        public double End;
        public Dictionary<string, Row> RowByKey;
    }

    private struct ClipGrabScope
    {
        public double ClipStart;
        public double FromAtGrab;
    }
}

/// <summary>
/// The timeline as its own window, over the shared view.
/// </summary>
public class SymbolsTimelineWindow : Window
{
    internal SymbolsTimelineView View { get; }

    /// <summary>
    /// The window opens at 900 by 520 and can shrink to 500 by 170; the view is its only content.
    /// </summary>
    internal SymbolsTimelineWindow(SymbolsTimelineView view)
    {
        Title = "Drawing timeline";
        Width = 900;
        Height = 520;
        MinWidth = 500;
        MinHeight = 170;
        Background = TimelineUi.PanelGrey;
        View = view;
        Content = View;
        // Keys reach the view for as long as the window holds it.
        KeyDown += (_, e) =>
        {
            // Keys reach the view only while the window still holds it, and only if nothing
            // earlier marked them handled.
            if (_holdsView && !e.Handled) View.HandleKey(e);
        };
    }

    // Lets go of the view: the window stops forwarding keys and drops its content.
    internal void Detach()
    {
        // The flag is cleared first so that no key is forwarded afterwards. Clearing Content
        // releases the view from this window, since an Avalonia control can have only one visual
        // parent.
        _holdsView = false;
        Content = null;
    }

    private bool _holdsView = true;
}

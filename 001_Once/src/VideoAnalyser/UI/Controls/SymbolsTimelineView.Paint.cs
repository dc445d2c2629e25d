using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

partial class SymbolsTimelineView
{
    /// <summary>
    /// Paints one snapshot: the ruler with its ticks and bands, then row by row the rail, the clip
    /// bar with its keys and the effect clips, then the snap line, the rubber band and the playhead.
    /// </summary>
    private void PaintSnapshot(SKCanvas canvas, Snapshot snap)
    {
        using var paint = new SKPaint { IsAntialias = true };
        var painter = new Painter
        {
            owner = this,
            canvas = canvas,
            paint = paint,
            font = LabelFont,
            widthPx = (float)snap.Width,
            openBoxes = OpenPauseEdges(Options.PauseInRuler, snap.Bands, RailWidthPx).Select(band => (band.X0, band.X1)).ToList(),
        };
        canvas.Clear(TimelineColors.Background);
        float width = (float)snap.Width, height = (float)snap.Height, ruler = (float)RulerHeightPx, rail = (float)RailWidthPx;

        // The ruler: its strip, the ticks with their labels and the pause and speed bands.
        paint.Color = TimelineColors.OutsideAxis;
        canvas.DrawRect(new SKRect(0, 0, width, ruler), paint);
        foreach (var (x, text) in snap.Ticks)
        {
            paint.Color = TimelineColors.Tick;
            canvas.DrawRect(new SKRect((float)x, ruler - 6, (float)x + 1, ruler), paint);
            paint.Color = TimelineColors.Text;
            canvas.DrawText(text, (float)x + 2, ruler - 8, SKTextAlign.Left, LabelFont, paint);
        }
        foreach (var band in snap.Bands.Where(band => !band.Collapsed))
        {
            var colour = TimelineColors.Band(band.Kind);
            var rect = new SKRect((float)band.X0, (float)TickStripHeightPx, (float)band.X1, ruler);
            paint.Color = band.Selected ? colour.Broad : colour.BaseTop;
            canvas.DrawRect(rect, paint);
            TimelineUi.DrawBandGlyph(canvas, band.Kind, rect, colour.Key, paint);
        }

        // The rows, below the ruler, scrolled.
        canvas.Save();
        canvas.ClipRect(new SKRect(0, ruler, width, height));
        float rowHeight = (float)snap.RowHeight;
        for (int i = 0; i < snap.Rows.Count; i++)
        {
            var row = snap.Rows[i];
            float top = ruler + i * rowHeight - (float)snap.ScrollY;
            if (top > height || top + rowHeight < ruler) continue;
            paint.Color = i % 2 == 0 ? TimelineColors.Background : TimelineColors.RowAlt;
            canvas.DrawRect(new SKRect(0, top, width, top + rowHeight), paint);
            if (row.Lit) painter.DrawSelectedRowRail(top, rowHeight);
            paint.Color = TimelineColors.RowSeparator;
            canvas.DrawRect(new SKRect(0, top + rowHeight - 1, width, top + rowHeight), paint);
            if (row.Clip is { } clip)
            {
                var bar = new SKRect((float)clip.X0, top + 4, (float)clip.X1, top + rowHeight - 4);
                if (bar.Width > 0) painter.DrawClipBar(clip, bar);
                paint.Color = TimelineColors.Text;
                canvas.DrawText(clip.Detail.Length > 0 ? clip.Detail : clip.Label, 6, top + rowHeight / 2 + 4, SKTextAlign.Left, LabelFont, paint);
            }
            foreach (var effect in row.EffectClips ?? []) // only effect rows have effect clips
            {
                paint.Color = effect.Selected ? TimelineColors.ClipEffect : TimelineColors.ClipEffectCorner;
                canvas.DrawRect(new SKRect((float)effect.X0, top + rowHeight - 6, (float)effect.X1, top + rowHeight - 3), paint);
            }
            foreach (var key in row.Keys)
            {
                float mid = top + rowHeight / 2, r = 4;
                paint.Color = key.Selected ? SKColors.White : TimelineColors.RegularKey;
                using var diamond = new SKPath();
                diamond.MoveTo((float)key.X, mid - r);
                diamond.LineTo((float)key.X + r, mid);
                diamond.LineTo((float)key.X, mid + r);
                diamond.LineTo((float)key.X - r, mid);
                diamond.Close();
                canvas.DrawPath(diamond, paint);
            }
        }
        canvas.Restore();

        // The speed band at the foot: each speed segment's lines outside the open pauses, and its label.
        if (Options.PauseInRuler && SpeedBandHeightPx > 0)
        {
            paint.Color = TimelineColors.OutsideAxis;
            canvas.DrawRect(new SKRect(0, (float)(height - SpeedBandHeightPx), width, height), paint);
        }
        foreach (var speed in snap.Speeds)
        {
            paint.Color = TimelineColors.Band(speed.Band.Kind).Key;
            foreach (var (x0, x1) in speed.Lines)
                canvas.DrawRect(SpeedLine(x0, x1, height, speed.Band.Selected), paint);
            if (speed.Label is { } label)
                canvas.DrawText(label.Text, (float)(label.Item2 - label.Item3), (float)SpeedBaseline(height, speed.Band.Selected), SKTextAlign.Left, HeadMeasureFont, paint);
        }

        // The rail's edge, the snap guide, the rubber band, the hover pill and the playhead on top.
        paint.Color = TimelineColors.Border;
        canvas.DrawRect(new SKRect(rail - 1, 0, rail, height), paint);
        if (snap.SnapX is double snapX)
        {
            paint.Color = TimelineColors.SnapGuide;
            canvas.DrawRect(new SKRect((float)snapX, 0, (float)snapX + 1, height), paint);
        }
        if (snap.Rubber is { } rubber)
        {
            var rect = new SKRect((float)Math.Min(rubber.X0, rubber.X1), (float)Math.Min(rubber.Y0, rubber.Y1),
                (float)Math.Max(rubber.X0, rubber.X1), (float)Math.Max(rubber.Y0, rubber.Y1));
            paint.Color = TimelineColors.RubberFill;
            canvas.DrawRect(rect, paint);
            paint.Style = SKPaintStyle.Stroke;
            paint.Color = TimelineColors.RubberStroke;
            canvas.DrawRect(rect, paint);
            paint.Style = SKPaintStyle.Fill;
        }
        if (snap.Hover is { } hover)
        {
            float pillWidth = LabelFont.MeasureText(hover.Text) + 10;
            painter.DrawHoverPill(new SKRect((float)hover.X, (float)hover.Y - 18, (float)hover.X + pillWidth, (float)hover.Y), hover.Text);
        }
        paint.Color = TimelineColors.Playhead;
        canvas.DrawRect(new SKRect((float)snap.PlayheadX - 1, 0, (float)snap.PlayheadX + 1, height), paint);
        if (snap.PlayheadLabel.Length > 0)
            canvas.DrawText(snap.PlayheadLabel, (float)snap.PlayheadX + 4, 12, SKTextAlign.Left, LabelFont, paint);
    }

    /// <summary>The painter's state for one repaint, and the bar details it draws.</summary>
    private sealed partial class Painter
    {
        public SymbolsTimelineView owner;
        public SKCanvas canvas;
        public SKPaint paint;
        public SKFont font;
        public float widthPx;
        public List<(double X0, double X1)> openBoxes;

        /// <summary>The open pauses' edges across a bar, as thin dark lines.</summary>
        internal void DrawOpenPauseEdges(SKRect rect, float radius)
        {
            paint.Color = TimelineColors.OutsideAxis;
            foreach (var (from, to) in InPauseParts(rect.Left, rect.Right, openBoxes))
            {
                if (from > rect.Left) canvas.DrawRect(new SKRect((float)from, rect.Top, (float)from + 1, rect.Bottom), paint);
                if (to < rect.Right) canvas.DrawRect(new SKRect((float)to - 1, rect.Top, (float)to, rect.Bottom), paint);
            }
        }

        /// <summary>An intro (left) or outro (right) fade over a bar: a gradient from the backdrop to clear.</summary>
        internal void DrawEdgeFade(SKRect rect, bool intro)
        {
            if (rect.Width < 1) return;
            var dark = TimelineColors.Backdrop.WithAlpha(170);
            using var shader = SKShader.CreateLinearGradient(new SKPoint(rect.Left, 0), new SKPoint(rect.Right, 0),
                intro ? [dark, SKColors.Transparent] : [SKColors.Transparent, dark], SKShaderTileMode.Clamp);
            using var fade = new SKPaint { Shader = shader, IsAntialias = true };
            canvas.DrawRect(rect, fade);
        }

        /// <summary>Whether a clip's bar is a tracking bar (its colour is the tracking one).</summary>
        internal bool IsTrackingBar(ClipSnap clip) => clip.Color is { } colour && colour == TimelineColors.TrackingBar;
    }
}

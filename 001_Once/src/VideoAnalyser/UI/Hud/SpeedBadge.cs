using Once.Drawing.Timeline;
using Once.VideoAnalyser.UI.Controls;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Hud;

/// <summary>
/// The badge in the video's top right corner that shows a slow or fast segment is playing, with
/// its rate and the segment kind's colour when asked for.
/// </summary>
internal static class SpeedBadge
{
    private const float TextRel = 0.03f;

    /// <summary>The speed segment under the video time, or null where the video plays at its own speed.</summary>
    public static SpeedSegment? SegmentShown(PauseTimeline pauses, double video)
    {
        var segment = pauses.SegmentAt(video);
        return segment is null || segment.Rate == 1d ? null : segment;
    }

    public static void Draw(SKCanvas canvas, SKSize hud, SpeedSegment segment, bool withValue, bool withColor)
    {
        float size = hud.Height * TextRel;
        var kind = Bands.KindOf(segment);
        string text = withValue ? Bands.Label(segment) : kind == BandKind.Slow ? "◀◀" : "▶▶";
        using var font = new SKFont { Size = size };
        using var paint = new SKPaint { Color = withColor ? TimelineColors.Band(kind).Key : SKColors.White, IsAntialias = true };
        using var back = new SKPaint { Color = withColor ? TimelineColors.StripSpeed(kind) : new SKColor(0, 0, 0, 170), IsAntialias = true };
        float width = font.MeasureText(text) + size;
        float margin = size * 0.6f;
        var rect = new SKRect(hud.Width - margin - width, margin, hud.Width - margin, margin + size * 1.6f);
        canvas.DrawRoundRect(rect, size * 0.3f, size * 0.3f, back);
        canvas.DrawText(text, rect.MidX, rect.Top + size * 1.15f, SKTextAlign.Center, font, paint);
    }
}

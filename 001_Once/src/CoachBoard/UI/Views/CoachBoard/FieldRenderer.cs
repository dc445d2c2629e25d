/*
 * Paints a training's field into a new bitmap of the requested size, which the caller then owns.
 * When FieldLines is "custom", it stretches the decoded picture over the whole bitmap, or returns
 * null if there is none. Otherwise it fills a green background, optionally striped, and strokes
 * the pitch markings, each placed as a fraction of the size.
 */
using System;
using System.IO;
using Once.CoachBoard.Infrastructure.DatabaseModels;
using SkiaSharp;

namespace Once.CoachBoard.UI.Views.CoachBoard;

/// <summary>Paints a training's field: its custom picture, or a pitch of its background design.</summary>
public static class FieldRenderer
{
    public static SKBitmap? Render(DBTraining training, SKSizeI size)
    {
        var bitmap = new SKBitmap(size.Width, size.Height);
        using var canvas = new SKCanvas(bitmap);
        if (training.FieldLines == "custom")
        {
            using var picture = LoadPicture(training.FieldCustomImage);
            if (picture == null)
            {
                // The bitmap is freed here because the caller gets null, not a blank field.
                bitmap.Dispose();
                return null;
            }
            canvas.DrawBitmap(picture, new SKRect(0, 0, size.Width, size.Height));
            return bitmap;
        }

        bool grass = training.BackgroundValue == "grass";
        canvas.Clear(grass ? new SKColor(0x3A, 0x8D, 0x3F) : new SKColor(0x2E, 0x6B, 0x3A));
        if (grass || training.FieldStripes)
        {
            using var stripe = new SKPaint { Color = new SKColor(255, 255, 255, 18) };
            // The field is cut into fourteen equal columns, and every other one is lightened: at
            // width 1330 each column is 95 px, giving seven stripes.
            float w = size.Width / 14f;
            for (int i = 0; i < 14; i += 2)
                canvas.DrawRect(i * w, 0, w, size.Height, stripe);
        }

        using var line = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 3, IsAntialias = true };
        // The margin is 5% of the height: at 1330 x 720 the pitch spans 36..1294 by 36..684, so h
        // is 648 and the centre circle's radius is about 87.
        float m = size.Height * 0.05f, left = m, top = m, right = size.Width - m, bottom = size.Height - m;
        float cx = size.Width / 2f, cy = size.Height / 2f, h = bottom - top;
        canvas.DrawRect(left, top, right - left, h, line);
        canvas.DrawLine(cx, top, cx, bottom, line);
        canvas.DrawCircle(cx, cy, h * 0.135f, line);
        // Penalty and goal areas at the pitch's proportions (105 x 68 m).
        float length = right - left;
        foreach (var (x, dir) in new[] { (left, 1f), (right, -1f) })
        {
            // Math.Min keeps the width positive: on the right, dir is -1, so each box starts at
            // right minus its depth and ends at the touchline.
            canvas.DrawRect(Math.Min(x, x + dir * length * 0.157f), cy - h * 0.296f, length * 0.157f, h * 0.593f, line);
            canvas.DrawRect(Math.Min(x, x + dir * length * 0.052f), cy - h * 0.135f, length * 0.052f, h * 0.269f, line);
        }
        return bitmap;
    }

    /// <summary>A picture file, or the picture itself as base64.</summary>
    private static SKBitmap? LoadPicture(string source)
    {
        if (string.IsNullOrEmpty(source))
            return null;
        // An existing file path is tried before base64; if SKBitmap.Decode returns null, that
        // gives the same null as a missing picture.
        if (File.Exists(source))
            return SKBitmap.Decode(source);
        try
        {
            return SKBitmap.Decode(Convert.FromBase64String(source));
        }
        catch (FormatException)
        {
            // Only text that is not valid base64 is caught here.
            return null;
        }
    }
}

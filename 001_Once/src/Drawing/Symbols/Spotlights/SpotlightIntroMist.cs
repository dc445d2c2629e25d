/*
 * Draws one blurred ring at the ground center that widens to five times radiusPx and fades out
 * over intro frames 15 to 35, and draws nothing once the eased progress reaches 0.99.
 */
using System;
using Once.Drawing.Animation;
using Once.Drawing.Rendering;
using SkiaSharp;

namespace Once.Drawing.Symbols.Spotlights;

/// <summary>
/// The spotlights' little intro mist — one blurred, expanding and fading
/// ring around the ground center, drawn over whatever the calling design
/// already drew.
/// </summary>
internal static class SpotlightIntroMist
{
    public static void Draw(RenderContext ctx, SKPoint groundCenter, float radiusPx, SKColor color, float introFrame)
    {
        // Progress starts at intro frame 15 and spans 20 frames; the clamp keeps it within 0..1
        // before easing.
        float t = Easing.InOutCubic(Math.Clamp((introFrame - 15) / 20f, 0f, 1f));
        if (t >= 0.99f) return;
        // The ring's alpha replaces the color's own alpha and falls as the ring grows: t = 0.5
        // gives alpha 127 and a radius of 2.5 × radiusPx.
        byte mistAlpha = (byte)Math.Max(0, 255 * (1 - t));
        float mistRadius = radiusPx * t * 5f;

        using var mistFilter = SKImageFilter.CreateBlur(50, 50, SKShaderTileMode.Decal);
        using var mistPaint = new SKPaint
        {
            Color = color.WithAlpha(mistAlpha),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = radiusPx * 0.5f,
            ImageFilter = mistFilter,
        };
        var mistRect = new SKRect(
            groundCenter.X - mistRadius, groundCenter.Y - mistRadius,
            groundCenter.X + mistRadius, groundCenter.Y + mistRadius);
        // Half the stroke width plus three times the blur amount of 50 keeps the blurred ring
        // inside the area passed to SoftBlur.Draw.
        mistRect.Inflate(radiusPx * 0.25f + 3 * 50, radiusPx * 0.25f + 3 * 50);
        SoftBlur.Draw(ctx.Canvas, mistRect, 50, c => c.DrawCircle(groundCenter, mistRadius, mistPaint));
    }
}

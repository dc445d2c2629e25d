using SkiaSharp;

namespace Once.Drawing.Editing;

/// <summary>
/// How a bitmap that is not the canvas's own shape fits it, a proportional rectangle's
/// width and height as fractions of the canvas's rather than as pixels.
/// </summary>
public static class ImageFit
{
    /// <summary>
    /// Used when the canvas's own shape is unknown.
    /// </summary>
    private const float ImageAspectFallback = 16f / 9f;

    /// <summary>
    /// The largest rectangle of a bitmap's shape that fits a canvas, on whichever axis runs short.
    /// </summary>
    public static SKSize Contain(float pixelAspect, float canvasAspect)
    {
        return Fit(pixelAspect, canvasAspect, cover: false);
    }

    /// <summary>
    /// The smallest rectangle of a bitmap's shape that fills a canvas, overrunning it on the other axis.
    /// </summary>
    public static SKSize Cover(float pixelAspect, float canvasAspect)
    {
        return Fit(pixelAspect, canvasAspect, cover: true);
    }

    /// <summary>
    /// The fitted size, full on one axis and proportionally shorter (or, when covering, longer) on
    /// the other. A non-positive canvas aspect falls back to 16:9, and a non-positive bitmap aspect
    /// to the canvas's own, which fills it exactly.
    /// </summary>
    private static SKSize Fit(float pixelAspect, float canvasAspect, bool cover)
    {
        // A zero or negative canvas aspect would divide by zero below.
        float canvas = canvasAspect > 0f ? canvasAspect : ImageAspectFallback;
        // Falling back to the canvas's aspect gives a ratio of 1, a full 1 by 1 fit on both paths.
        float bitmap = pixelAspect > 0f ? pixelAspect : canvas;

        // If bitmap is wider than the canvas (bAspect >= canvasAspect)
        bool isWiderThanCanvasOrHasNoCanvas = bitmap >= canvas;

        // Containing a wider bitmap and covering a narrower one both keep full width; with a 16:9
        // canvas and a 4:3 bitmap, contain gives (0.75, 1) and cover gives (1, 1.333).
        if (cover != isWiderThanCanvasOrHasNoCanvas)
        {
            return new(1f, canvas / bitmap);
        }

        return new(bitmap / canvas, 1f);
    }
}

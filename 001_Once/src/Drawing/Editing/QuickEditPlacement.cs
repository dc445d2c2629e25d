/*
 * Places floating controls beside a box on the canvas. Place puts a bar below the box when it
 * fits, otherwise above, and clamps it inside the canvas. Sides gives left and right button
 * positions at the box's vertical middle.
 */
using SkiaSharp;

namespace Once.Drawing.Editing;

public static class QuickEditPlacement
{
    public static SKPoint Place(SKRect box, SKSize bar, SKSize canvas, float gap)
    {
        var below = box.Bottom + gap;
        // When the bar is taller than the canvas, the Max(0, …) bound keeps the clamp range valid
        // and pins the bar to 0.
        var y = below + bar.Height <= canvas.Height ? below : box.Top - gap - bar.Height;
        return new SKPoint(
            Math.Clamp(box.Left, 0f, Math.Max(0f, canvas.Width - bar.Width)),
            Math.Clamp(y, 0f, Math.Max(0f, canvas.Height - bar.Height)));
    }

    // Both flanks, for pills the caller parks on whichever lies fully on canvas.
    public static (SKPoint Left, SKPoint Right) Sides(SKRect box, SKSize button, SKSize canvas, float gap)
    {
        var maxX = Math.Max(0f, canvas.Width - button.Width);
        var midY = Math.Clamp(box.MidY - button.Height / 2f, 0f, Math.Max(0f, canvas.Height - button.Height));
        return (
            new SKPoint(Math.Clamp(box.Left - gap - button.Width, 0f, maxX), midY),
            new SKPoint(Math.Clamp(box.Right + gap, 0f, maxX), midY));
    }
}

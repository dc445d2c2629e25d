namespace Once.Drawing.Rendering;

using SkiaSharp;
/// <summary>
/// Soft blur at a fixed, zoom independent, scale made by drawing into a downsampled bitmap then upsampling it. 
/// </summary>
/// <remarks>
/// Falls back to drawing directly when the downsampling step would be under two device pixels.
/// </remarks>
public static class SoftBlur
{
    /// <summary>Downsampled pixels per blur sigma.</summary>
    public const float PixelsPerSigma = 2f;
    
    public static void Draw(SKCanvas canvas, SKRect bounds, float sigma, Action<SKCanvas> draw)
    {
        SKMatrix fullTransform = canvas.TotalMatrix;
        // Linear scale of the transform, taken from its determinant.
        float determinantScale = MathF.Sqrt(MathF.Abs(fullTransform.ScaleX * fullTransform.ScaleY - fullTransform.SkewX * fullTransform.SkewY));
        // One downsampled pixel covers blurScale device pixels, e.g. sigma 4 at 2x zoom gives
        // 4*2/2 = 4.
        int blurScale = (int)(sigma * determinantScale / PixelsPerSigma);
        if (blurScale < 2)
        {
            // Below two device pixels per sample the blur would be barely visible, so content is
            // drawn sharp.
            draw(canvas);
            return;
        }
        // Bounds clipped to what's visible & aligned to the image grid
        SKRect clip = fullTransform.MapRect(bounds);
        SKRectI clipBounds = canvas.DeviceClipBounds;
        // Clip widened by one block so partly visible edge pixels still sample content just
        // outside the view.
        clip.Intersect(new SKRect(clipBounds.Left - blurScale, clipBounds.Top - blurScale, clipBounds.Right + blurScale, clipBounds.Bottom + blurScale));
        if (clip.IsEmpty)
        {
            return;
        }
        // Snapping the origin to a multiple of blurScale keeps the sample grid fixed as the view
        // pans, so the blur does not shimmer.
        int snappedLeft = (int)MathF.Floor(clip.Left / blurScale) * blurScale;
        int snappedTop = (int)MathF.Floor(clip.Top / blurScale) * blurScale;
        int bitmapWidth = (int)MathF.Ceiling((clip.Right - snappedLeft) / blurScale);
        int bitmapHeight = (int)MathF.Ceiling((clip.Bottom - snappedTop) / blurScale);
        clip = new SKRect(snappedLeft, snappedTop, snappedLeft + bitmapWidth * blurScale, snappedTop + bitmapHeight * blurScale); // Wider for alignment

        // 1px padding of transparent around so nothing else is pulled in at the edges.
        using SKBitmap bitmap = new(bitmapWidth + 2, bitmapHeight + 2, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
        using (SKCanvas bitmapCanvas = new(bitmap))
        {
            bitmapCanvas.Clear(SKColors.Transparent);
            bitmapCanvas.ClipRect(new SKRect(1, 1, 1 + bitmapWidth, 1 + bitmapHeight));
            // Order matters: device transform, then shift to the snapped origin, then shrink, then
            // step past the padding.
            bitmapCanvas.SetMatrix(fullTransform.PostConcat(SKMatrix.CreateTranslation(-snappedLeft, -snappedTop)).PostConcat(SKMatrix.CreateScale(1f / blurScale, 1f / blurScale)).PostConcat(SKMatrix.CreateTranslation(1f, 1f)));
            draw(bitmapCanvas);
        }
        bitmap.SetImmutable(); // Snapshot, no longer altered

        using SKImage image = SKImage.FromBitmap(bitmap);
        int stateCount = canvas.Save();
        // Destination clip is in device pixels, so the canvas matrix is cleared before drawing and
        // restored after.
        canvas.SetMatrix(SKMatrix.Identity);
        canvas.DrawImage(image, new SKRect(1, 1, 1 + bitmapWidth, 1 + bitmapHeight), clip, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), null!);
        canvas.RestoreToCount(stateCount);
    }
}

/*
 * Shows a bitmap, loaded by path through ImageCache, in a box symbol that can rotate about its
 * center and can keep its aspect ratio while being resized. Size and Position are fractions of the
 * canvas, so the box's shape in pixels depends on the canvas aspect, which is recorded each time
 * the symbol draws. DrawMain records the canvas, the effective rotation and the effective aspect
 * lock. Hit tests, drawn bounds, resizing, handles and context actions then read those recorded
 * values, so the gizmos match the last frame drawn. Before any draw they use a 1920×1080 canvas
 * and the authored rotation and lock.
 */
using System.Text.Json.Serialization;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Symbols.Images;

[DrawingSymbolType("Image")]
public class ImageSymbol : TrackedBoxSymbol, IOverlayable, IRotatable
{
    /// <summary>
    /// With the constructor's 0.25 width this gives a height of 0.25 × 16/9 ≈ 0.444 of the canvas
    /// height, which on a 16:9 canvas is a square in pixels.
    /// </summary>
    public const float DefaultAspect = 16f / 9f;

    /// <summary>
    /// Bounds for the larger size fraction PlaceAt gives a newly placed image.
    /// </summary>
    public const float PlaceMinFraction = 0.2f;
    public const float PlaceMaxFraction = 0.5f;

    /// <summary>
    /// Smallest width or height fraction allowed when resizing, used through MinSize.
    /// </summary>
    public const float MinFraction = 0.05f;

    private string _imagePath = "";
    private bool _aspectLocked = true;
    private float _rotation;
    /// <summary>
    /// Keeps a canvas size and its width÷height aspect together, so the two are always replaced at
    /// once.
    /// </summary>
    private sealed record DrawnCanvas(SKSize Size, float Aspect);
    /// <summary>
    /// Until the first draw or PlaceAt, every aspect calculation assumes a 1920×1080 canvas.
    /// </summary>
    private DrawnCanvas _drawnCanvas = new(new SKSize(1920F, 1080F), DefaultAspect);
    /// <summary>
    /// Image width÷height in pixels; zero or less means not yet known.
    /// </summary>
    private float _pixelAspect;

    /// <summary>
    /// Distance, as a fraction of the canvas height, that the rotate handle sits above the box's
    /// top edge before rotation.
    /// </summary>
    private const float RotateHandleLift = 0.03f;

    private static readonly SKSamplingOptions Sampling = new(SKFilterMode.Linear, SKMipmapMode.Linear);

    private SKImage? _image;
    private bool _imageResolved;

    /// <summary>
    /// NaN and null mean nothing has been drawn yet, so DrawnRotation and DrawnLocked fall back to
    /// the authored values.
    /// </summary>
    private float _drawnRotation = float.NaN;
    private bool? _drawnLocked;

    public ImageSymbol()
    {
        Size = new SKSize(0.25F, 0.25F * DefaultAspect);
        Intro.Style = "none";
    }

    public string ImagePath
    {
        get => _imagePath;
        // A null path is stored as an empty string. The cached image is dropped only when SetField
        // reports a change, and the next read of Image loads the new path.
        set { if (SetField(ref _imagePath, value ?? "")) InvalidateImage(); }
    }

    public bool AspectLocked
    {
        get => _aspectLocked;
        set => SetField(ref _aspectLocked, value);
    }

    public float Rotation
    {
        get => _rotation;
        // Stored in (-180, 180], so 370 becomes 10 and -190 becomes 170.
        set => SetField(ref _rotation, NormalizeDeg(value));
    }

    public override IEnumerable<DragValue> DragValues()
    {
        foreach (var drag in base.DragValues()) yield return drag;
        // Lets rotation be dragged like the base class's values; writes go through the Rotation
        // setter and are normalized.
        yield return new DragValue("rotation", () => PropertyValue.Of(Rotation), value => Rotation = value.Float);
    }

    /// <summary>
    /// Not serialized; it is rebuilt from the image when it loads, or set by PlaceAt.
    /// </summary>
    [JsonIgnore]
    public float PixelAspect
    {
        get => _pixelAspect;
        set => SetField(ref _pixelAspect, value);
    }

    /// <summary>
    /// The box's width÷height aspect in device pixels, given the canvas it's placed on.
    /// </summary>
    public float CurrentPixelAspect() => CurrentPixelAspect(_drawnCanvas.Aspect);
    /// <summary>
    /// Converts the box's fractions into a pixel ratio. Example: 0.5 × 0.5 on a 16:9 canvas gives
    /// 0.5 × 1.778 ÷ 0.5 ≈ 1.78. A zero height falls back to the stored pixel aspect.
    /// </summary>
    private float CurrentPixelAspect(float canvasAspect) =>
        Size.Height > 0 ? Size.Width * canvasAspect / Size.Height : _pixelAspect;

    /// <summary>
    /// Makes the pixel aspect follow the loaded image. Does nothing without an image.
    /// </summary>
    public void ResetAspectToImage()
    {
        var image = Image;
        // Goes through the property rather than the field, so the change is reported.
        if (image != null && image.Height > 0) PixelAspect = (float)image.Width / image.Height;
    }

    // Decoded once through ImageCache and shared between copies of the symbol, so never Dispose it.
    [JsonIgnore]
    public SKImage? Image { get { EnsureImage(); return _image; } }

    /// <summary>
    /// Makes the next read of Image ask ImageCache again.
    /// </summary>
    private void InvalidateImage()
    {
        _image = null;
        _imageResolved = false;
    }

    private void EnsureImage()
    {
        // Once resolved, a missing image is not looked up again until the path changes.
        if (_imageResolved) return;
        _image = ImageCache.Get(_imagePath);
        // The image fills in the pixel aspect only when none is known, so a value already set by
        // PlaceAt or by a copy is kept. The field is written directly here, so no change is
        // reported.
        if (_image != null && _image.Height > 0 && _pixelAspect <= 0) _pixelAspect = (float)_image.Width / _image.Height;
        _imageResolved = true;
    }

    protected override SKSize MinSize => new(MinFraction, MinFraction);

    public override bool HasNaturalIntro => false;

    /// <summary>
    /// Only the center is clamped, so a box centered on an edge still hangs half off the canvas.
    /// </summary>
    protected override SKPoint ConstrainCenter(SKPoint drawnCenter) => new(
        Math.Clamp(drawnCenter.X, 0F, 1F),
        Math.Clamp(drawnCenter.Y, 0F, 1F));

    /// <summary>The canvas aspect the size was last drawn with.</summary>
    protected float LastAspect => _drawnCanvas.Aspect;

    protected SKSize LastCanvas => _drawnCanvas.Size;
    /// <summary>
    /// The rotation actually drawn last, which may differ from the authored value; hit tests and
    /// handles use it so they line up with the screen.
    /// </summary>
    protected float DrawnRotation => float.IsNaN(_drawnRotation) ? _rotation : _drawnRotation;
    protected void NoteDrawnRotation(float rotation) => _drawnRotation = rotation;
    private bool DrawnLocked => _drawnLocked ?? _aspectLocked;

    /// <summary>
    /// Sizes the box for its image and places its center, all on the layout's fractions. The size is the image's
    /// pixels as a fraction of the canvas, then scaled so its larger side falls between 20% and 50% of the canvas:
    /// nothing drops in bigger than half the canvas, nor smaller than a fifth of it, and an image already within
    /// that range keeps its natural size.
    /// </summary>
    public void PlaceAt(SKPoint centerRel, SKSize canvasPx, int imageWidth, int imageHeight)
    {
        // A degenerate canvas falls back to 1920×1080 so the divisions below stay finite.
        if (canvasPx.Width <= 0 || canvasPx.Height <= 0) canvasPx = new SKSize(1920F, 1080F);
        var canvasAspect = canvasPx.Width / canvasPx.Height;
        _drawnCanvas = new DrawnCanvas(canvasPx, canvasAspect);
        if (imageWidth > 0 && imageHeight > 0) _pixelAspect = (float)imageWidth / imageHeight;
        // Width and height are fractions of different axes. Example on 1920×1080: a 3840×2160
        // image gives 2 × 2, which is scaled by 0.25 to 0.5 × 0.5. A 200×100 image gives 0.104 ×
        // 0.093, which is scaled by about 1.92 to 0.2 × 0.178. An unknown size falls back to 0.25
        // × 0.444, which stays as it is.
        var naturalW = imageWidth > 0 ? imageWidth / canvasPx.Width : 0.25F;
        var naturalH = imageHeight > 0 ? imageHeight / canvasPx.Height : 0.25F * canvasAspect;
        var natural = Math.Max(naturalW, naturalH);
        var scale = natural > PlaceMaxFraction ? PlaceMaxFraction / natural
            : natural < PlaceMinFraction ? PlaceMinFraction / natural : 1F;
        Size = new SKSize(naturalW * scale, naturalH * scale);
        Position = ConstrainCenter(centerRel);
    }

    public override void DrawMain(RenderContext ctx)
    {
        // Has to run before anything reads the drawn canvas or the lock for this frame.
        NoteFrame(ctx);
        var center = CenterAbs(ctx);
        var half = HalfSizePx(ctx);
        // The rotation falls back to the authored value. It is recorded so that handles and hit
        // tests match this frame.
        var rotation = EffectiveFloat("rotation", ctx, _rotation);
        _drawnRotation = rotation;
        var rect = new SKRect(center.X - half.X, center.Y - half.Y, center.X + half.X, center.Y + half.Y);

        // Saving and restoring keeps the rotation from carrying over to whatever is drawn next.
        var save = ctx.Canvas.Save();
        if (rotation != 0F) ctx.Canvas.RotateDegrees(rotation, center.X, center.Y);
        DrawImageRect(ctx.Canvas, rect);
        ctx.Canvas.RestoreToCount(save);
    }

    protected void NoteFrame(RenderContext ctx)
    {
        _drawnLocked = EffectiveBool("aspectLock", ctx, _aspectLocked);
        var canvas = ctx.CanvasSize;
        // Skips degenerate sizes and unchanged ones, so the recorded canvas is replaced only when
        // the canvas really changes.
        if (canvas.Width <= 0 || canvas.Height <= 0 || canvas == _drawnCanvas.Size) return;
        _drawnCanvas = new DrawnCanvas(canvas, canvas.Width / canvas.Height);
    }

    protected void DrawImageRect(SKCanvas canvas, SKRect rect)
    {
        var image = Image;
        if (image != null)
        {
            using var imagePaint = new SKPaint { IsAntialias = true };
            // The image is stretched to the rectangle, so the box's shape decides the drawn
            // aspect, not the image's own.
            canvas.DrawImage(image, rect, Sampling, imagePaint);
        }
        else
        {
            // No picture to show — a plain box reminding you the symbol is there.
            using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = new SKColor(64, 64, 64, 160) };
            using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2F, Color = SKColors.White.WithAlpha(200) };
            canvas.DrawRect(rect, fill);
            canvas.DrawRect(rect, stroke);
            canvas.DrawLine(rect.Left, rect.Top, rect.Right, rect.Bottom, stroke);
            canvas.DrawLine(rect.Left, rect.Bottom, rect.Right, rect.Top, stroke);
        }
    }

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        var image = Image;
        if (image is { Width: > 0, Height: > 0 })
        {
            const float inset = 0.88F;
            // Keeps the image's own aspect inside 88% of the preview and centers it. Example: a
            // 200×100 image in a 100×100 preview has scale min(0.44, 0.88) = 0.44, so it is drawn
            // 88×44 at (6, 28).
            var scale = Math.Min(size.Width * inset / image.Width, size.Height * inset / image.Height);
            var dest = SKRect.Create(
                size.Width / 2F - image.Width * scale / 2F,
                size.Height / 2F - image.Height * scale / 2F,
                image.Width * scale,
                image.Height * scale);
            using var paint = new SKPaint { IsAntialias = true };
            canvas.DrawImage(image, dest, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
        }
        else
        {
            using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Rendering.Preview.Px(size, 2F), Color = SKColors.White };
            using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = SKColors.White };

            // Without an image, the preview draws a framed picture icon: a sun circle over a
            // mountain outline.
            var frame = new SKRect(size.Width * 0.15F, size.Height * 0.2F, size.Width * 0.85F, size.Height * 0.8F);
            canvas.DrawRect(frame, stroke);
            canvas.DrawCircle(frame.Left + frame.Width * 0.30F, frame.Top + frame.Height * 0.30F, frame.Height * 0.10F, fill);
            using var mountain = new SKPath();
            mountain.MoveTo(frame.Left, frame.Bottom);
            mountain.LineTo(frame.Left + frame.Width * 0.40F, frame.Top + frame.Height * 0.45F);
            mountain.LineTo(frame.Left + frame.Width * 0.60F, frame.Top + frame.Height * 0.70F);
            mountain.LineTo(frame.Left + frame.Width * 0.75F, frame.Top + frame.Height * 0.55F);
            mountain.LineTo(frame.Right, frame.Bottom);
            mountain.Close();
            canvas.DrawPath(mountain, fill);
        }
    }

    public override bool MeetsBox(SKRect box)
    {
        var rotation = DrawnRotation;
        // An unrotated box is tested as a rectangle. A rotated one is tested as the polygon of its
        // rotated corners.
        if (rotation == 0F) return GizmoMath.RectsMeet(GetBoundingBox(), box);
        Span<SKPoint> corners = [default, default, default, default];
        DrawnCorners(GetBoundingBox(), rotation, corners);
        return GizmoMath.PolygonMeetsRect(corners, box);
    }

    public override SKRect GetDrawnBox()
    {
        var box = GetBoundingBox();
        var rotation = DrawnRotation;
        if (rotation == 0F) return box;
        Span<SKPoint> corners = [default, default, default, default];
        DrawnCorners(box, rotation, corners);
        // Axis-aligned bounds of the rotated corners, which is larger than the box itself whenever
        // rotation is not zero.
        var left = float.MaxValue;
        var top = float.MaxValue;
        var right = float.MinValue;
        var bottom = float.MinValue;
        foreach (var point in corners)
        {
            left = Math.Min(left, point.X);
            right = Math.Max(right, point.X);
            top = Math.Min(top, point.Y);
            bottom = Math.Max(bottom, point.Y);
        }
        return new SKRect(left, top, right, bottom);
    }

    /// <summary>
    /// Rotates about Position using the drawn canvas aspect. The corners are filled in order
    /// top-left, top-right, bottom-right, bottom-left, so they form a closed outline for the
    /// polygon test.
    /// </summary>
    private void DrawnCorners(SKRect box, float rotation, Span<SKPoint> corners)
    {
        var aspect = _drawnCanvas.Aspect;
        corners[0] = GizmoMath.RotateRel(new SKPoint(box.Left, box.Top), Position, rotation, aspect);
        corners[1] = GizmoMath.RotateRel(new SKPoint(box.Right, box.Top), Position, rotation, aspect);
        corners[2] = GizmoMath.RotateRel(new SKPoint(box.Right, box.Bottom), Position, rotation, aspect);
        corners[3] = GizmoMath.RotateRel(new SKPoint(box.Left, box.Bottom), Position, rotation, aspect);
    }

    public override void GrowBy(SKSize delta)
    {
        var box = GetBoundingBox();
        // When locked, the width change alone decides the height change, so the box keeps its
        // fraction ratio. Example: a 0.4 × 0.2 box grown by 0.1 in width grows by 0.05 in height,
        // and the requested height change is ignored. The width guard avoids dividing by zero.
        if (DrawnLocked && box.Width > 1e-6f) delta = new SKSize(delta.Width, delta.Width * box.Height / box.Width);
        base.GrowBy(delta);
    }

    public override IEnumerable<EditHandle> GetHandles()
    {
        var center = Position;
        var rotation = DrawnRotation;
        var aspect = _drawnCanvas.Aspect;
        // Handles are built from the unrotated box. Points are rotated about the center to show
        // them on screen, and rotated back before a drag is applied.
        var commit = BeginBoxEdit();
        return FrameHandles(GetBoundingBox(), center, aspect, rotation != 0F, center,
            local => GizmoMath.RotateRel(local, center, rotation, aspect),
            authored => GizmoMath.RotateRel(authored, center, -rotation, aspect),
            local =>
            {
                // Resizing from a fixed edge moves the box's middle within the unrotated frame,
                // while the drawn box turns about the old center. Rotating the new middle about
                // that center and shifting the box by the difference keeps the fixed edge still on
                // screen. With no rotation the shift is zero.
                var middle = new SKPoint(local.MidX, local.MidY);
                var moved = GizmoMath.RotateRel(middle, center, rotation, aspect);
                local.Offset(moved.X - middle.X, moved.Y - middle.Y);
                commit(local);
            });
    }

    protected IEnumerable<EditHandle> FrameHandles(
        SKRect localBox, SKPoint pivot, float aspect, bool rotated, SKPoint? onScreen,
        Func<SKPoint, SKPoint> toAuthored, Func<SKPoint, SKPoint?> fromAuthored, Action<SKRect> applyLocal)
    {
        // When the lock is on, the handles receive the box's current width÷height, so edge drags
        // can keep it.
        var edgeAspect = DrawnLocked && localBox.Height > 0 ? localBox.Width / localBox.Height : (float?)null;
        foreach (var ring in BoxHandles.For(localBox, MinSize, false, applyLocal, edgeAspect))
        {
            var inner = ring;
            Func<SKPoint, SKRect>? drawn = null;
            if (onScreen != null && ring.Preview != null)
            {
                // The handle's relative spot in the box, from 0 to 1 on each axis. The preview
                // uses it to find that same spot on the resized box and rotate it onto the screen.
                var fx = localBox.Width > 0 ? (ring.Position.X - localBox.Left) / localBox.Width : 0.5F;
                var fy = localBox.Height > 0 ? (ring.Position.Y - localBox.Top) / localBox.Height : 0.5F;
                drawn = dragged =>
                {
                    // If the dragged point cannot be taken back into the unrotated frame, the
                    // preview shows the box unchanged.
                    var local = fromAuthored(dragged) is { } authored ? inner.Preview!(authored) : localBox;
                    return rotated ? AsPoint(toAuthored(new SKPoint(local.Left + fx * local.Width, local.Top + fy * local.Height))) : local;
                };
            }
            yield return new EditHandle(inner.Kind, toAuthored(inner.Position), dragged =>
            {
                // Drags that cannot be taken back into the unrotated frame are ignored.
                if (fromAuthored(dragged) is { } authored) inner.OnDrag(authored);
            }, inner.Id, preview: drawn);
        }

        var rotateAuthored = new SKPoint(localBox.MidX, localBox.Top - RotateHandleLift);
        // Both values are captured when the handles are built. The dragged point is taken back
        // into the same unrotated frame, and only the change in its angle is added. Example: a
        // start rotation of 10 with the pointer turned 30 degrees past the start angle gives 40,
        // so the box does not jump when the drag begins.
        var startRotation = DrawnRotation;
        var startAngle = GizmoMath.AngleDegRel(pivot, rotateAuthored, aspect);
        yield return new EditHandle(HandleKind.Rotate, toAuthored(rotateAuthored), dragged =>
        {
            if (fromAuthored(dragged) is { } authored)
                Rotation = startRotation + GizmoMath.AngleDegRel(pivot, authored, aspect) - startAngle;
        }, "rotate", false, null, onScreen);
    }

    /// <summary>
    /// C# remainder keeps the sign, so the two corrections move any result into (-180, 180].
    /// Example: 540 gives 180, -180 gives 180, and 190 gives -170.
    /// </summary>
    private static float NormalizeDeg(float deg)
    {
        deg %= 360F;
        if (deg > 180F) deg -= 360F;
        else if (deg <= -180F) deg += 360F;
        return deg;
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        yield return new NumberEditProperty("rotation", "Rotation", () => Rotation, v => Rotation = v, -180F, 180F)
            { Unit = NumberUnit.Degrees, LabelKey = "DrawSidebar_Rotation", Group = EditGroup.Image, Placement = true };
        yield return new EditProperty<bool>(EditPropertyKind.Toggle, "aspectLock", "Lock aspect ratio", () => AspectLocked, v => AspectLocked = v)
            { LabelKey = "ImageSymbol_MenuItem_LockAspectRatio", Group = EditGroup.Image };
    }

    public override IEnumerable<ActionEditProperty> GetContextActions()
    {
        foreach (var action in base.GetContextActions()) yield return action;
        yield return new ActionEditProperty("center", "Center image", () => Position = new SKPoint(0.5F, 0.5F)) { LabelKey = "ImageSymbol_MenuItem_CenterImage", Group = EditGroup.Image };
        yield return new ActionEditProperty("fit", "Fit to canvas", () => FitBox(cover: false)) { LabelKey = "ImageSymbol_MenuItem_FitToCanvas", Group = EditGroup.Image, AffectedKeys = ["size"] };
        yield return new ActionEditProperty("fill", "Fill canvas", () => FitBox(cover: true)) { LabelKey = "ImageSymbol_MenuItem_FillCanvas", Group = EditGroup.Image, AffectedKeys = ["size"] };
        // The label follows the lock actually drawn, so it describes what is on screen.
        yield return DrawnLocked
            ? new ActionEditProperty("aspectLock", "Unlock aspect ratio", () => AspectLocked = false) { LabelKey = "ImageSymbol_MenuItem_UnLockAspectRatio", Group = EditGroup.Image, AffectedKeys = ["aspectLock"] }
            : new ActionEditProperty("aspectLock", "Lock aspect ratio", () => AspectLocked = true) { LabelKey = "ImageSymbol_MenuItem_LockAspectRatio", Group = EditGroup.Image, AffectedKeys = ["aspectLock"] };
        yield return new ActionEditProperty("resetAspect", "Reset aspect ratio", ResetAspect) { LabelKey = "ImageSymbol_MenuItem_ResetAspect", Group = EditGroup.Image, AffectedKeys = ["size"] };
    }

    private void ResetAspect()
    {
        ResetAspectToImage();
        if (Image is null || _pixelAspect <= 0F) return;
        // Keeps the width and derives the height so the box's pixel aspect equals the image's.
        // Example: width 0.5 on 16:9 with a 2:1 image gives a height of 0.5 × 1.778 ÷ 2 ≈ 0.444.
        Size = new SKSize(Size.Width, Size.Width * _drawnCanvas.Aspect / _pixelAspect);
    }

    private void FitBox(bool cover)
    {
        var aspect = _drawnCanvas.Aspect;
        // Works from the box's current pixel aspect rather than the image's, then centers the box.
        var pixelAspect = CurrentPixelAspect(aspect);
        Size = cover ? ImageFit.Cover(pixelAspect, aspect) : ImageFit.Contain(pixelAspect, aspect);
        Position = new SKPoint(0.5F, 0.5F);
    }

    /// <summary>
    /// The copy made by Clone keeps the runtime type only when a subclass overrides this method.
    /// </summary>
    protected virtual ImageSymbol CreateSibling() => new();

    protected void CopyImageStateTo(ImageSymbol target)
    {
        CopyBoxStateTo(target);
        // Copies the fields directly, skipping change notifications. The recorded canvas, rotation
        // and lock are not copied, so the copy uses its defaults until it is drawn.
        target._imagePath = _imagePath;
        target._aspectLocked = _aspectLocked;
        target._rotation = _rotation;
        target._pixelAspect = _pixelAspect;
        // share the decoded image with it, rather than decoding afresh
        target._image = _image;
        // Copying the resolved flag along with the image stops the target from asking ImageCache
        // again.
        target._imageResolved = _imageResolved;
    }

    /// <summary>A copy of this image as a terrain image, copying all but the kind.</summary>
    public TerrainImageSymbol ToTerrain()
    {
        var terrain = new TerrainImageSymbol();
        CopyImageStateTo(terrain);
        return terrain;
    }

    /// <summary>A copy of this image as a regular one — <see cref="ToTerrain"/> the other way.</summary>
    public ImageSymbol ToRegular()
    {
        var image = new ImageSymbol();
        CopyImageStateTo(image);
        return image;
    }

    public override DrawingSymbol Clone()
    {
        var clone = CreateSibling();
        CopyImageStateTo(clone);
        return clone;
    }
}

/*
 * Provides three Avalonia controls, drawn with SkiaSharp, for choosing a color: a hue slider, a
 * transparency slider and an eyedropper that samples a pixel from a rendered control. The two
 * sliders share an abstract base that turns pointer presses and drags into calls to the subclass's
 * SetColorToPosition. That method maps the x coordinate onto the hue or alpha of a shared
 * HsvColor, redraws and raises ColorChange. Each render caches the width used by that mapping,
 * then draws the track and then the cursor. The eyedropper must first get a subject control and an
 * overlay canvas through LoadEyeDrop; its button then captures the subject into a bitmap, the
 * overlay draws a magnifier that follows the pointer, and releasing the pointer reads the pixel
 * under it into PickedColor and raises its own ColorChange.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Base for the horizontal sliders: it owns the HsvColor being edited, the pointer-drag state and
/// the track insets, and leaves the position-to-color mapping and the drawing to subclasses.
/// </summary>
internal abstract class CustomColorSlider : UserControl
{
    /// <summary>
    /// Backing store of HsvColor; subclass Value setters write it directly and call
    /// InvalidateVisual themselves.
    /// </summary>
    internal HsvColor hsvColor;
    /// <summary>
    /// Cached by Render from Bounds.Width, so the pointer mapping in SetColorToPosition uses the
    /// width from the most recent render.
    /// </summary>
    internal float localWidth;
    internal float localHeight;
    /// <summary>
    /// Set from a left-button press until release; drags only change the color while it is set, and
    /// the preview bubble is only drawn while it is set.
    /// </summary>
    internal bool isPointerPressed;

    public abstract double Value { get; set; }

    internal abstract void SetColorToPosition(float x);

    internal abstract void DrawBackground(SKCanvas canvas);

    internal abstract void DrawCursor(SKCanvas canvas);

    public int ColorPickerCornerRadius { get; set; } = 10;
    /// <summary>
    /// Track inset from the top and bottom edges; with the 28 pixel height the track is 12 pixels
    /// tall.
    /// </summary>
    internal int MargineVertical = 8;
    /// <summary>
    /// Track inset from the left and right; pointer x is clamped into the span between these
    /// insets.
    /// </summary>
    internal int MargineHorizontal = 15;

    public CustomColorSlider()
    {
        // Starts at opaque red, hue 0.
        this.HsvColor = new HsvColor(Avalonia.Media.Colors.Red);

        Focusable = false;
        this.PointerMoved += this.Slider_PointerMoved;

        this.PointerPressed += this.Slider_PointerPressed;

        this.PointerReleased += this.Slider_PointerReleased;

        // Fixed height; Render reads localHeight from Height, not from Bounds.
        this.Height = 28;
        this.ClipToBounds = true;
    }

    /// <summary>
    /// Raised when the selected color changes.
    /// </summary>
    public event EventHandler<EventArgs>? ColorChange;

    internal void RaiseEventHandler(object? sender)
    {
        // Handlers receive null in place of EventArgs.
        this.ColorChange?.Invoke(sender, null!);
    }

    private void Slider_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Ending the drag turns clipping back on, which hides the preview bubble drawn above the
        // track; the release position is applied as the final value.
        this.isPointerPressed = false;
        this.ClipToBounds = true;
        PointerPoint point = e.GetCurrentPoint(this);
        this.SetColorToPosition((float)point.Position.X);
    }

    private void Slider_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(this);
        if (point.Properties.IsLeftButtonPressed)
        {
            this.isPointerPressed = true;
            // Clipping is lifted during a drag because the preview bubble is centred 30 pixels
            // above the track centre: with the 28 pixel height the centre is at 14, so the bubble
            // sits at -16, outside the control.
            this.ClipToBounds = false;
            this.SetColorToPosition((float)point.Position.X);
        }
    }

    private void Slider_PointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves without a held button are ignored.
        if (this.isPointerPressed)
        {
            PointerPoint point = e.GetCurrentPoint(this);
            this.SetColorToPosition((float)point.Position.X);
        }
    }

    /// <summary>
    /// Gets or sets a value in HsvColor structure.
    /// </summary>
    public HsvColor HsvColor
    {
        get       => this.hsvColor;
        // Assigning the whole color redraws but does not raise ColorChange; only pointer-driven
        // changes raise it.
        set
        {
            this.hsvColor = value;
            this.InvalidateVisual();
        }
    }

    /// <summary>
    /// When false, the enlarged bubble above the cursor is never drawn during a drag.
    /// </summary>
    public bool DrawPreview = true;

    public override void Render(DrawingContext context)
    {
        // Caches the sizes for the drawing code and for SetColorToPosition, which has no other
        // access to the layout size.
        this.localWidth = (float)this.Bounds.Width;
        this.localHeight = (float)this.Height;

        // Defers the Skia drawing to RenderToCanvas through a custom draw operation over the
        // control's rectangle.
        context.Custom(new CustomDrawOp(new Rect(0, 0, this.Bounds.Width, this.Height), this.RenderToCanvas));
    }

    public void RenderToCanvas(SKCanvas? canvas)
    {
        // Track first, then cursor, so the cursor sits on top.
        this.DrawBackground(canvas);

        this.DrawCursor(canvas);
    }

}

/// <summary>
/// Slider that edits the hue of HsvColor, mapping the track's left edge to 0 and its right edge to
/// just under 360 degrees.
/// </summary>
internal class HueSlider : CustomColorSlider
{
    /// <summary>
    /// 21 fully saturated colors at hues 0, 18, ..., 360, used as gradient stops for the track.
    /// </summary>
    private SKColor[] spectrum;

    /// <summary>
    /// Gradient stop positions that match spectrum: 0, 0.05, ..., 1.
    /// </summary>
    private float[] increment;

    public override double Value
    {
        get       => this.hsvColor.H;
        set
        {
            // Setting the hue also forces alpha to 1 and keeps saturation and value; no
            // ColorChange is raised.
            this.hsvColor = new HsvColor(1, value, this.hsvColor.S, this.hsvColor.V);
            this.InvalidateVisual();
        }
    }

    public HueSlider()
    {
        this.SetupColorSpectrum();
    }

    private void SetupColorSpectrum()
    {
        int numColors = 20;
        this.spectrum = new SKColor[numColors + 1];
        this.increment = new float[numColors + 1];
        for (int i = 0; i <= numColors; i++)
        {
            // Alpha 1, saturation 1 and lightness 0.5 give the pure hue; i from 0 to 20 times 18
            // degrees spans the full circle, including 360.
            HslColor colori = new HslColor(1, i * (360f / numColors), 1, 0.5);
            this.spectrum[i] = new SKColor(colori.ToRgb().ToUInt32());
            this.increment[i] = i * (1f / numColors);
        }
    }

    internal override void SetColorToPosition(float x)
    {
        // Clamping the pointer to the track means dragging past either end pins the hue at that
        // end.
        if (x < this.MargineHorizontal)
        {
            x = this.MargineHorizontal;
        }

        if (x > this.localWidth - this.MargineHorizontal)
        {
            x = this.localWidth - this.MargineHorizontal;
        }

        x -= this.MargineHorizontal;
        // Fraction along the track. Example: a width of 230 and an inset of 15 give a 200 pixel
        // track; x 130 becomes 115 / 200 = 0.575, which is hue 207.
        float color = x / (this.localWidth - (2 * this.MargineHorizontal));
        // At the right end the fraction is exactly 1; nudging it to 0.9999 keeps the hue below 360
        // (359.964).
        if (color == 1)
        {
            color -= 0.0001F;
        }

        color *= 360;
        // Keeps the current saturation and value and sets alpha to 1; the setter redraws.
        this.HsvColor = new HsvColor(1, color,                                               this.HsvColor.S, this.HsvColor.V);
        this.InvalidateVisual();

        // Passes the slider itself as sender.
        this.RaiseEventHandler(this);
    }

    internal override void DrawBackground(SKCanvas canvas)
    {
        // Draw the hueSLider rectangle

        SKRect skRect = new SKRect(this.MargineHorizontal, this.MargineVertical, this.localWidth - this.MargineHorizontal, this.localHeight - this.MargineVertical);

        // The track is rounded with ColorPickerCornerRadius.
        SKRoundRect skRectStroke = new SKRoundRect(skRect, this.ColorPickerCornerRadius);

        // The gradient spans exactly the track width, so hue stop positions line up with the x
        // mapping in SetColorToPosition and with the cursor position.
        var paintBackground = new SKPaint
                              {
                                  Style = SKPaintStyle.Fill,
                                  Shader = SKShader.CreateLinearGradient(
                                                                         new SKPoint(skRect.Left, skRect.Top),
                                                                         new SKPoint(skRect.Right, skRect.Top),
                                                                         this.spectrum, this.increment, SKShaderTileMode.Repeat)
                              };
        canvas.DrawRoundRect(skRectStroke, paintBackground);
    }

    internal override void DrawCursor(SKCanvas canvas)
    {
        SKRect skRect = new SKRect(this.MargineHorizontal, this.MargineVertical, this.localWidth - this.MargineHorizontal, this.localHeight - this.MargineVertical);

        // Inverse of SetColorToPosition: hue 180 on a 200 pixel track puts the cursor at 100 + 15
        // = 115.
        float centerOfCursor = (float)this.HsvColor.H / 360f * skRect.Width + this.MargineHorizontal;
        // Vertical centre of the track, which is 14 with the default height and insets.
        float middle = (skRect.Height / 2) + this.MargineVertical;
        //Preview circle
        float previewRadius = 10;

        // The cursor and bubble show the pure hue and ignore the current saturation and value.
        HslColor color = new HslColor(1, this.hsvColor.H, 1, 0.5);
        var    paintCirclePreview = new SKPaint()
                                    {
                                        Style = SKPaintStyle.Fill,
                                        Color = new SKColor(color.ToRgb().ToUInt32()),
                                    };

        // The bubble is 1.5 times the cursor radius (15) and is centred 15 pixels left of and 30
        // pixels above the cursor centre.
        float previewOffsetX = centerOfCursor - previewRadius * 1.5F;
        float previewOffsetY = middle         - previewRadius * 3F;
        float previewScale = previewRadius * 1.5F;

        // Each circle is drawn in three passes: fill, a 2 pixel black ring, then a 1.5 pixel white
        // ring on top, so a thin black edge shows on both sides of the white ring.
        if (this.DrawPreview && this.isPointerPressed)
            canvas.DrawCircle(previewOffsetX,
                              previewOffsetY,
                              previewScale,
                              paintCirclePreview);

        canvas.DrawCircle(centerOfCursor, middle, previewRadius, paintCirclePreview);

        //Black Stroke
        var paintStrokeBlack = new SKPaint()
                               {
                                   StrokeWidth = 2,
                                   Style = SKPaintStyle.Stroke,
                                   Color = SKColors.Black,
                                   IsAntialias = true,
                               };
        if (this.DrawPreview && this.isPointerPressed)
            canvas.DrawCircle(previewOffsetX,
                              previewOffsetY,
                              previewScale,
                              paintStrokeBlack);

        canvas.DrawCircle(centerOfCursor, middle, previewRadius, paintStrokeBlack);
        //White Stroke
        paintStrokeBlack.StrokeWidth = 1.5F;
        // The same paint is reused for the white ring drawn over the black one.
        paintStrokeBlack.Color = SKColors.White;
        if (this.DrawPreview && this.isPointerPressed)
            canvas.DrawCircle(previewOffsetX,
                              previewOffsetY,
                              previewScale,
                              paintStrokeBlack);

        canvas.DrawCircle(centerOfCursor, middle, previewRadius, paintStrokeBlack);
    }

}

/// <summary>
/// Slider that edits the alpha of HsvColor, from 0 at the track's left end to just under 1 at its
/// right end, drawn over a checkerboard that shows transparency.
/// </summary>
internal class TransparencySlider : CustomColorSlider
{
    /// <summary>
    /// 8 pixel checker tile behind the track.
    /// </summary>
    private SKBitmap BackgroundTileTexture;
    /// <summary>
    /// 20 pixel checker tile that fills the cursor.
    /// </summary>
    private SKBitmap CursorTileTexture;

    public override double Value
    {
        // Alpha in the 0 to 1 range.
        get       => this.hsvColor.A;
        set
        {
            // Setting alpha keeps hue, saturation and value; no ColorChange is raised.
            this.hsvColor = new HsvColor(value, this.hsvColor.H, this.hsvColor.S, this.hsvColor.V);
            this.InvalidateVisual();
        }
    }

    public TransparencySlider()
    {
        this.BackgroundTileTexture = this.GenerateTileImage(8);
        this.CursorTileTexture = this.GenerateTileImage(20);
    }

    private SKBitmap GenerateTileImage(int imageSize)
    {
        // Builds a two-by-two checker: a white background with light grey top-left and
        // bottom-right quarters. imageSize / 2 is integer division, so size 8 gives 4 pixel
        // squares.
        var tileImage = new SKBitmap(imageSize, imageSize);
        using (var canvas = new SKCanvas(tileImage))
        using (var paint = new SKPaint())
        {
            paint.Color = new SKColor(229, 229, 229);

            canvas.Clear(SKColors.White);
            canvas.DrawRect(new SKRect(0, 0, (float)(imageSize / 2), (float)(imageSize / 2)), paint);
            canvas.DrawRect(new SKRect((float)(imageSize / 2), (float)(imageSize / 2), (float)imageSize, (float)imageSize),
                            paint);
        }

        return tileImage;
    }

    internal override void SetColorToPosition(float x)
    {
        if (x < this.MargineHorizontal)
        {
            x = this.MargineHorizontal;
        }

        if (x > this.localWidth - this.MargineHorizontal)
        {
            x = this.localWidth - this.MargineHorizontal;
        }

        x -= this.MargineHorizontal;
        // Same clamping and mapping as HueSlider, but the fraction is used directly as alpha; the
        // right end gives 0.9999.
        float color = x / (this.localWidth - (2 * this.MargineHorizontal));
        if (color == 1)
        {
            color -= 0.0001F;
        }

        // Keeps hue, saturation and value from the current color.
        this.HsvColor = new HsvColor(color,                                                  this.HsvColor.H, this.HsvColor.S, this.HsvColor.V);
        this.InvalidateVisual();

        this.RaiseEventHandler(this);
    }

    internal override void DrawBackground(SKCanvas canvas)
    {
        // Draw the transparency slider rectangle

        SKRect skRect = new SKRect(this.MargineHorizontal, this.MargineVertical, this.localWidth - this.MargineHorizontal, this.localHeight - this.MargineVertical);

        SKRoundRect skRectStroke = new SKRoundRect(skRect, this.ColorPickerCornerRadius);

        //Draw background transparency
        {
            var paintBackground = new SKPaint
                                  {
                                      Style = SKPaintStyle.Fill,
                                      Shader = SKShader.CreateBitmap(this.BackgroundTileTexture, SKShaderTileMode.Repeat,
                                                                     SKShaderTileMode.Repeat),
                                  };
            // The checkerboard goes down first so it shows through the gradient drawn over it
            // where alpha is low.
            canvas.DrawRoundRect(skRectStroke, paintBackground);
            // The current color running from fully transparent to fully opaque; WithAlpha
            // overrides whatever alpha the current color has.
            SKColor[] colors =
            {
                new SKColor(this.hsvColor.ToRgb().ToUInt32()).WithAlpha(0),
                new SKColor(this.hsvColor.ToRgb().ToUInt32()).WithAlpha(255),
            };
            float[] increment =
            {
                0f, 1f,
            };

            // The paint is reused with a gradient across the track width, so alpha along the track
            // matches the x mapping.
            paintBackground.Shader = SKShader.CreateLinearGradient(
                                                                   new SKPoint(skRect.Left, skRect.Top),
                                                                   new SKPoint(skRect.Right, skRect.Top),
                                                                   colors, increment, SKShaderTileMode.Repeat);
            canvas.DrawRoundRect(skRectStroke, paintBackground);
        }
    }

    internal override void DrawCursor(SKCanvas canvas)
    {
        //Draw cursor
        SKRect skRect = new SKRect(this.MargineHorizontal, this.MargineVertical, this.localWidth - this.MargineHorizontal, this.localHeight - this.MargineVertical);

        // Alpha 0.5 on a 200 pixel track puts the cursor at 100 + 15 = 115.
        float centerOfCursor = (float)this.HsvColor.A * skRect.Width + this.MargineHorizontal;
        float middle = (skRect.Height / 2) + this.MargineVertical;

        //Preview circle
        float previewRadius = 10;

        // Opaque version of the current color; the bitmap shader on the same paint supplies the
        // checker pattern for this first fill.
        var color = new HsvColor(1, this.hsvColor.H, this.hsvColor.S, this.hsvColor.V);
        var paintCirclePreview = new SKPaint()
                                 {
                                     Style = SKPaintStyle.Fill,
                                     Color = new SKColor(color.ToRgb().ToUInt32()),
                                     Shader = SKShader.CreateBitmap(this.CursorTileTexture, SKShaderTileMode.Repeat,
                                                                    SKShaderTileMode.Repeat),
                                 };
        float previewOffsetX = centerOfCursor - previewRadius * 1.5F;
        float previewOffsetY = middle         - previewRadius * 3F;
        float previewScale = previewRadius * 1.5F;

        if (this.DrawPreview && this.isPointerPressed)
            canvas.DrawCircle(previewOffsetX,
                              previewOffsetY,
                              previewScale,
                              paintCirclePreview);


        // The first pass paints the checker under the cursor and the bubble.
        canvas.DrawCircle(centerOfCursor, middle, previewRadius, paintCirclePreview);
        
        // The second pass drops the shader and fills with the current color, alpha included, so
        // the checker shows through in proportion to the transparency.
        paintCirclePreview.Shader = null;
        paintCirclePreview.Color = new SKColor(this.hsvColor.ToRgb().ToUInt32());
        
        if (this.DrawPreview && this.isPointerPressed)
            canvas.DrawCircle(previewOffsetX,
                              previewOffsetY,
                              previewScale,
                              paintCirclePreview);
        
        canvas.DrawCircle(centerOfCursor, middle, previewRadius, paintCirclePreview);
        //Black Stroke
        var paintStrokeBlack = new SKPaint()
                               {
                                   StrokeWidth = 2,
                                   Style = SKPaintStyle.Stroke,
                                   Color = SKColors.Black,
                                   IsAntialias = true,
                               };

        // Black rings and then white rings, as in the hue slider.
        if (this.DrawPreview && this.isPointerPressed)
            canvas.DrawCircle(previewOffsetX,
                              previewOffsetY,
                              previewScale,
                              paintStrokeBlack);

        canvas.DrawCircle(centerOfCursor, middle, previewRadius, paintStrokeBlack);
        //White Stroke
        paintStrokeBlack.StrokeWidth = 1.5F;
        paintStrokeBlack.Color = SKColors.White;

        if (this.DrawPreview && this.isPointerPressed)
            canvas.DrawCircle(previewOffsetX,
                              previewOffsetY,
                              previewScale,
                              paintStrokeBlack);

        canvas.DrawCircle(centerOfCursor, middle, previewRadius, paintStrokeBlack);
    }

}

/// <summary>
/// Button that, after LoadEyeDrop, lets the user pick the color of any pixel in a subject control
/// by hovering over an overlay canvas with a magnifier and releasing the pointer.
/// </summary>
public class EyeDropColorPicker : UserControl
{
    /// <summary>
    /// Raised after a pixel has been picked, with this control as sender and null arguments.
    /// </summary>
    public event EventHandler<EventArgs>? ColorChange;

    /// <summary>
    /// Path data parsed once into the button's icon geometry.
    /// </summary>
    private String SVGIconData =
        "M42,10.9a6.3,6.3,0,0,0-1.7-4.2,6,6,0,0,0-8.4,0l-6.7,6.7-1.1-1a2,2,0,0,0-2.8,2.8l1,1L4.6,34A2,2,0,0,0,4,35.4V41a2,2,0,0,0,2,2h5.6a2,2,0,0,0,1.4-.6L30.7,24.7l1.1,1a1.9,1.9,0,0,0,2.8,0,1.9,1.9,0,0,0,0-2.8l-1-1.1,6.7-6.7A5.9,5.9,0,0,0,42,10.9ZM10.7,39H8V36.3L25.2,19.1l2.7,2.7Z";

    /// <summary>
    /// Snapshot of the subject taken when picking starts; it is null until the capture completes
    /// and again after a pick.
    /// </summary>
    private SKBitmap?           image;
    /// <summary>
    /// Control that is captured for sampling; pointer positions are taken relative to it.
    /// </summary>
    private UserControl?        visualPointer;
    /// <summary>
    /// Last pointer position in visualPointer's coordinates, used both as the bitmap pixel index
    /// and as the drawing position on the overlay.
    /// </summary>
    private SKPoint             currentMousePoint;
    private SkiaCanvas?         overlayCanvasContro;
    /// <summary>
    /// True from the button click until a release or Escape; it gates the overlay drawing and the
    /// input handling.
    /// </summary>
    private bool                isOverlayActive;
    private GeometryDrawing     icon;
    /// <summary>
    /// Idle icon brush, replaced by the IconColor setter.
    /// </summary>
    private SolidColorBrush     iconColor = new SolidColorBrush(Color.Parse("#EFEFEF"), 1);
    private SolidColorBrush     iconColorHover = new SolidColorBrush(Avalonia.Media.Colors.White, 1);

    private Color pickedColor;

    /// <summary>
    /// Gets the color picked with the eyedropper.
    /// </summary>
    public Color PickedColor => this.pickedColor;

    /// <summary>
    /// Write-only; parses the string with Color.Parse and applies the brush to the icon at once.
    /// </summary>
    public string IconColor
    {
        set
        {
            this.iconColor = new SolidColorBrush(Color.Parse(value),1);
            this.icon.Brush = iconColor;
        }
    }
    /// <summary>
    /// Write-only; takes effect the next time the pointer enters the button.
    /// </summary>
    public string IconColorHover
    {
        set
        {
            this.iconColorHover = new SolidColorBrush(Color.Parse(value),1);
        }
    }

    public EyeDropColorPicker()
    {
        this.icon = new GeometryDrawing
                    {
                        Brush = this.iconColor,
                        Geometry = StreamGeometry.Parse(this.SVGIconData),
                    };

        var   mainButton  = new Button
                            {
                               Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
                            };
        var buttonImage = new Image {
                              Margin = new Thickness(4),
                              HorizontalAlignment = HorizontalAlignment.Stretch,
                              VerticalAlignment = VerticalAlignment.Stretch,
                          }; 
        buttonImage.Source = new DrawingImage(icon);
        mainButton.Content = buttonImage;
        mainButton.Click += this.MainButton_Click;
        this.Content = mainButton;
        // Stays disabled until LoadEyeDrop supplies the subject and the overlay.
        this.IsEnabled = false;

        // Flip icon color
        mainButton.PointerEntered += (s, e) =>
                                     {
                                         // A new DrawingImage is assigned so the image picks up
                                         // the changed brush.
                                         this.icon.Brush = this.iconColorHover;
                                         buttonImage.Source = new DrawingImage(icon);
                                     }; 
        
        mainButton.PointerExited += (s, e) =>
                                     {
                                         this.icon.Brush = this.iconColor;
                                         buttonImage.Source = new DrawingImage(icon);
                                     };
    }
        /// <summary>
        /// Binds the picker to the subject control to sample and to the overlay canvas that shows
        /// the magnifier and receives the picking input; call it before the button is used.
        /// </summary>
        public void LoadEyeDrop(UserControl subject, SkiaCanvas overlayCanvas)
        {
            // Detaches handlers from any previous overlay so they are not attached twice.
            this.UnloadEyeDrop();
            this.IsEnabled = true;
            this.visualPointer = subject;

            this.overlayCanvasContro = overlayCanvas;
            this.overlayCanvasContro.PointerReleased += this.EyeDropColorPicker_PointerReleased;
            this.overlayCanvasContro.PointerPressed += this.EyeDropColorPicker_PointerPressed;
            // The overlay's drawing callback becomes the magnifier.
            this.overlayCanvasContro.RenderToCanvas = this.RenderZoomPixel;
            this.overlayCanvasContro.PointerMoved += this.EyeDropColorPicker_PointerMoved;
            this.overlayCanvasContro.KeyDown += this.EyeDropColorPicker_KeyDown;
            // A transparent background makes the whole overlay area respond to hit testing once
            // IsHitTestVisible is on.
            this.overlayCanvasContro.Background = Brushes.Transparent;
            // Raised above sibling controls so it covers them while picking.
            this.overlayCanvasContro.ZIndex = 300;
            // Made focusable so it can receive the Escape key after the button click focuses it.
            this.overlayCanvasContro.Focusable = true;
        }

        /// <summary>
        /// Detaches the input handlers, turns off hit testing on the overlay and disables the
        /// button; the overlay steps are skipped if none was loaded.
        /// </summary>
        public void UnloadEyeDrop()
        {
            if (this.overlayCanvasContro != null)
            {
                this.overlayCanvasContro.PointerReleased -= this.EyeDropColorPicker_PointerReleased;
                this.overlayCanvasContro.PointerPressed -= this.EyeDropColorPicker_PointerPressed;
                this.overlayCanvasContro.PointerMoved -= this.EyeDropColorPicker_PointerMoved;
                this.overlayCanvasContro.KeyDown -= this.EyeDropColorPicker_KeyDown;
                this.overlayCanvasContro.IsHitTestVisible = false;
            }

            this.IsEnabled = false;
        }

        private void UpdateImage(UserControl visual)
        {
            // Captures off the calling thread; GetBitmap moves the rendering itself onto the UI
            // thread.
            Task.Run(async () =>
                     {
                         this.image = await this.GetBitmap(visual);
                         // If the pick has already ended, no redraw is requested.
                         if (this.isOverlayActive)
                             await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                                                                                      {
                                                                                          this.overlayCanvasContro
                                                                                              .InvalidateVisual();
                                                                                      });
                     });
        }

        /// <summary>
        /// Draws a 3x magnified circle of the captured image centred on the pointer, a centre
        /// marker and a swatch of the pixel under the pointer; it draws nothing until the capture
        /// has arrived.
        /// </summary>
        private void RenderZoomPixel(SKCanvas canvas)
        {
            if (!this.isOverlayActive || this.image == null)
                return;

            float radius = 35;
            float magnification = 3f; // 3x zoom

            // Save and the later Restore limit the circular clip to the magnified image.
            canvas.Save();

            //Zoom
            float pivotX = this.currentMousePoint.X * (magnification - 1);
            // The pivot keeps the pixel under the pointer in place: at (100, 50) the image is
            // scaled 3x and shifted by (200, 100), so image point (100, 50) lands at (300 - 200,
            // 150 - 100) = (100, 50).
            float pivotY = this.currentMousePoint.Y * (magnification - 1);
            // Define destination rect relative to the center
            var destRect = new SKRect(
                                      -pivotX,
                                      -pivotY,
                                      (this.image.Width * magnification) - pivotX,
                                      (this.image.Height * magnification) - pivotY
                                     );
            // Create Clip path
            var clipPath = new SKPath();
            clipPath.AddCircle(this.currentMousePoint.X, this.currentMousePoint.Y, radius);
            // Only the 35 pixel circle around the pointer shows the magnified image.
            canvas.ClipPath(clipPath, SKClipOperation.Intersect);
            //Draw 
            canvas.DrawBitmap(this.image, destRect);
            canvas.Restore();

            // Ring around the magnifier, with 3 and 2 pixel strokes.
            this.DrawStyleCircle(canvas, this.currentMousePoint, radius, 3, 2);

            //Center circle
            this.DrawStyleCircle(canvas, this.currentMousePoint, 5);


            // The sample swatch appears only while the pointer lies inside the captured bitmap.
            if (this.image != null &&
                this.currentMousePoint.X >= 0 && this.currentMousePoint.X < this.image.Width &&
                this.currentMousePoint.Y >= 0 && this.currentMousePoint.Y < this.image.Height)
            {
                using (var paint = new SKPaint { Style = SKPaintStyle.Fill, Color = this.image.GetPixel((int)this.currentMousePoint.X, (int)this.currentMousePoint.Y), IsAntialias = true })
                {
                    float offsetX = 40;
                    float offsetY = 40;

                    // The swatch sits 40 pixels right of and below the pointer, and flips to the
                    // other side within 60 pixels of the right or bottom edge; with width 800 and
                    // x 760 it is drawn at 720.
                    if (this.image.Width - this.currentMousePoint.X < 60)
                    {
                        offsetX = -offsetX;
                    }
                    if (this.image.Height - this.currentMousePoint.Y < 60)
                    {
                        offsetY = -offsetY;
                    }
                    SKPoint colorSamplePos = new SKPoint(this.currentMousePoint.X + offsetX, this.currentMousePoint.Y + offsetY);

                    canvas.DrawCircle(colorSamplePos, 15, paint);
                    this.DrawStyleCircle(canvas, colorSamplePos, 15);
                }
            }
        }

        /// <summary>
        /// Draws a black ring, then a narrower white ring over it at the same radius, leaving a
        /// thin black edge on both sides.
        /// </summary>
        private void DrawStyleCircle(SKCanvas canvas,SKPoint point, float radius, float StrokeWidthA = 2, float StrokeWidthB = 1.5f)
        {
            using var paintBlack = new SKPaint
                                   {
                                       StrokeWidth = StrokeWidthA,
                                       Style = SKPaintStyle.Stroke,
                                       Color = SKColors.Black,
                                       IsAntialias = true,
                                   };

            canvas.DrawCircle(point.X, point.Y, radius, paintBlack);
            paintBlack.StrokeWidth = StrokeWidthB;
            paintBlack.Color = SKColors.White;
            canvas.DrawCircle(point.X, point.Y, radius, paintBlack);
        }

        /// <summary>
        /// Renders the subject into a bitmap at one pixel per unit and returns it decoded as a Skia
        /// bitmap.
        /// </summary>
        private async Task<SKBitmap> GetBitmap(UserControl visual)
        {
            // The size is rounded up and kept at least 1, so empty or fractional bounds still give
            // a valid bitmap.
            var width = Math.Max(1, (int)Math.Ceiling(visual.Bounds.Width));
            var height = Math.Max(1, (int)Math.Ceiling(visual.Bounds.Height));

            //Using UI thread to render, not best way but if I could get Canvas working with DrawingContext it 
            //would be better but that would require huge refactoring
            var pixelSize = new PixelSize(width, height);
            // At 96 DPI one pixel matches one device-independent unit, so pointer coordinates
            // index the bitmap directly.
            var dpi = new Vector(96, 96);
            var rtb = new RenderTargetBitmap(pixelSize, dpi);

            // Rendering a visual must happen on the UI thread.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => rtb.Render(visual));

            using var ms = new MemoryStream();
            // Encodes the rendered bitmap into memory; the stream is rewound so SkiaSharp decodes
            // it from the start.
            rtb.Save(ms);
            ms.Seek(0, SeekOrigin.Begin);
            using var adaptorStream = new SKManagedStream(ms);
            return SKBitmap.Decode(adaptorStream);
        }

        private void EyeDropColorPicker_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Swallows the press so it does not reach controls under the overlay.
            e.Handled = true;
        }

        private void EyeDropColorPicker_KeyDown(object? sender, KeyEventArgs e)
        {
            // Keys pass through when no pick is in progress.
            if (!this.isOverlayActive)
                return;

            e.Handled = true;
            // Escape cancels the pick: no color is read and ColorChange is not raised.
            if (e.Key is Key.Escape)
            {
                this.isOverlayActive = false;
                this.overlayCanvasContro.IsHitTestVisible = false;
                this.overlayCanvasContro.InvalidateVisual();
            }
        }

        /// <summary>
        /// Starts picking: the overlay takes hit tests and focus, and a fresh snapshot of the
        /// subject is requested.
        /// </summary>
        private void MainButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            e.Handled = true;
            // Start capturing the entire UI surface
            this.isOverlayActive = true;
            this.overlayCanvasContro.IsHitTestVisible = true;
            this.overlayCanvasContro.Focus();
            this.UpdateImage(this.visualPointer);
            // Redraws now; the magnifier stays blank until UpdateImage's capture completes and
            // requests another redraw.
            this.overlayCanvasContro.InvalidateVisual();
        }

        /// <summary>
        /// Ends the pick on release and reads the pixel under the pointer.
        /// </summary>
        private void EyeDropColorPicker_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (!this.isOverlayActive)
                return;

            e.Handled = true;
            // Finish: Get the color we clicked on
            this.isOverlayActive = false;
            this.overlayCanvasContro.IsHitTestVisible = false;
            this.overlayCanvasContro.InvalidateVisual();

            // If the capture has not finished yet, the pick ends without a color.
            if (this.image == null)
                return;

            if (this.currentMousePoint.X >= 0 && this.currentMousePoint.X < this.image.Width &&
                this.currentMousePoint.Y >= 0 && this.currentMousePoint.Y < this.image.Height)
            {
                var skColor = this.image.GetPixel((int)this.currentMousePoint.X, (int)this.currentMousePoint.Y);
                // The picked color is always opaque, whatever alpha was sampled.
                this.pickedColor = new Color(255, skColor.Red, skColor.Green, skColor.Blue);

                this.ColorChange?.Invoke(this, null!);
            }

            // The snapshot is released; the next click captures a new one.
            this.image.Dispose();
            this.image = null;
        }

        private void EyeDropColorPicker_PointerMoved(object? sender, PointerEventArgs e)
        {
            // The position is taken relative to the subject, not the overlay, so it matches the
            // captured bitmap; it is tracked even when no pick is running, so the magnifier starts
            // at the right spot.
            var point = e.GetCurrentPoint(this.visualPointer);
            e.Handled = true;
            this.currentMousePoint = new SKPoint((float)point.Position.X, (float)point.Position.Y);

            if (this.isOverlayActive)
                this.overlayCanvasContro.InvalidateVisual();
        }
}

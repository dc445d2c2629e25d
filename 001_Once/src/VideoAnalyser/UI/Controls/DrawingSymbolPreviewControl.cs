using Avalonia;
using Avalonia.Media;
using Once.Drawing;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// A drawing's preview tile: the symbol (or a template's prototype) drawn to fit the control,
/// faded when it is dimmed (not available).
/// </summary>
public class DrawingSymbolPreviewControl : SkiaCanvas
{
    private const byte DimmedAlpha = 90;

    /// <summary>The drawing shown: a <see cref="DrawingSymbol"/> or a <see cref="SymbolTemplate"/>.</summary>
    public static readonly StyledProperty<object?> SymbolProperty =
        AvaloniaProperty.Register<DrawingSymbolPreviewControl, object?>(nameof(Symbol));

    public static readonly StyledProperty<bool> DimmedProperty =
        AvaloniaProperty.Register<DrawingSymbolPreviewControl, bool>(nameof(Dimmed));

    static DrawingSymbolPreviewControl()
    {
        AffectsRender<DrawingSymbolPreviewControl>(SymbolProperty, DimmedProperty);
    }

    // The values drawn are taken here, on the UI thread: the draw itself runs on the render thread.
    public override void Render(DrawingContext context)
    {
        var (symbol, dimmed, size) = (Symbol, Dimmed, new SKSize((float)Bounds.Width, (float)Bounds.Height));
        RenderToCanvas = canvas => DrawSymbol(canvas, symbol, dimmed, size);
        base.Render(context);
    }

    public object? Symbol
    {
        get => GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public bool Dimmed
    {
        get => GetValue(DimmedProperty);
        set => SetValue(DimmedProperty, value);
    }

    private static void DrawSymbol(SKCanvas canvas, object? shown, bool dimmed, SKSize size)
    {
        var symbol = shown switch
        {
            DrawingSymbol drawing => drawing,
            SymbolTemplate template => template.Prototype,
            _ => null,
        };
        if (symbol is null || size.Width <= 0 || size.Height <= 0) return;
        using var dim = new SKPaint { Color = SKColors.White.WithAlpha(DimmedAlpha) };
        int saved = dimmed ? canvas.SaveLayer(dim) : canvas.Save();
        canvas.ClipRect(new SKRect(0, 0, size.Width, size.Height));
        symbol.DrawPreview(canvas, size);
        canvas.RestoreToCount(saved);
    }
}

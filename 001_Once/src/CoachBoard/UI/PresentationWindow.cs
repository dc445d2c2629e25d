using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Nornevia.Controls;
using SkiaSharp;

namespace Once.CoachBoard.UI;

/// <summary>
/// A second window (e.g. on a projector) that repeats a drawing: the owner hands over how to draw
/// it and its size; the window scales it to fit and redraws it 30 times a second while shown.
/// </summary>
public class PresentationWindow : Window
{
    private Action<SKCanvas>? render;
    private int width, height;
    private readonly DispatcherTimer timer;
    // The drawing is shown by the window's content: the window's own Render lies under the black
    // background of its template.
    private readonly Surface surface;

    public PresentationWindow(string title)
    {
        Title = title;
        Width = 1280;
        Height = 720;
        Background = Brushes.Black;
        Content = surface = new Surface(this);
        timer = new DispatcherTimer(TimeSpan.FromSeconds(1 / 30.0), DispatcherPriority.Render, (_, _) => surface.InvalidateVisual());
        Opened += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();
    }

    public void SetRenderingStuff(Action<SKCanvas> render, int width, int height)
    {
        this.render = render;
        this.width = width;
        this.height = height;
        surface.InvalidateVisual();
    }

    private sealed class Surface(PresentationWindow window) : Control
    {
        public override void Render(DrawingContext context)
        {
            var (render, width, height) = (window.render, window.width, window.height);
            if (render == null || width <= 0 || height <= 0)
                return;
            double scale = Math.Min(Bounds.Width / width, Bounds.Height / height);
            float x = (float)((Bounds.Width - width * scale) / 2), y = (float)((Bounds.Height - height * scale) / 2);
            // Drawn at its own size on a bitmap first, since the drawing may set the canvas matrix.
            var frame = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(frame))
                render(canvas);
            var target = new SKRect(x, y, x + (float)(width * scale), y + (float)(height * scale));
            context.Custom(new CustomDrawOp(new Rect(Bounds.Size), canvas => canvas.DrawBitmap(frame, target)));
        }
    }
}

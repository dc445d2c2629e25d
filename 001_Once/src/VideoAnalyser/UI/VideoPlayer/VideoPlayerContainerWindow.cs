/*
 * Shows a player's frames in a resizable window. Each frame from OnPixelsRefreshed is kept and
 * drawn at the origin of the control's canvas, while a Viewbox scales the control to fit the
 * window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;
using System;

namespace Once.VideoAnalyser.UI.VideoPlayer;

public class VideoPlayerContainerWindow : Window
{
    private readonly VideoPlayerControl VideoPlayerControl;
    public readonly VideoPlayer VideoPlayer;

    private SKBitmap? Bitmap = null;

    public VideoPlayerContainerWindow(string title, VideoPlayer videoPlayer)
    {
        VideoPlayer = videoPlayer;

        Title = title;
        Background = new SolidColorBrush(Colors.Black);
        Height = 360;
        Width = 640;
        CanResize = true;

        var viewbox = new Viewbox {
            Stretch = Avalonia.Media.Stretch.Uniform,
            Focusable = true,
        };
        VideoPlayerControl = new VideoPlayerControl
        {
            Name = "player",
        };
        viewbox.Child = VideoPlayerControl;
        Content = viewbox;

        // Double-tap toggles between full screen and the normal window state.
        DoubleTapped += (a, b) =>
        {
            if (WindowState != WindowState.FullScreen)
            {
                WindowState = WindowState.FullScreen;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
        };
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Wiring happens in OnOpened, so frames raised before the window opens are not shown.
        VideoPlayerControl.RenderToCanvas = RenderToCanvas;
        VideoPlayer.OnPixelsRefreshed += (a, b) =>
        {
            // The control is resized only when the frame size changes, for example on the first
            // frame or after a resolution switch.
            if (Bitmap is null || Bitmap.Width != b.Item1.Width || Bitmap.Height != b.Item1.Height)
            {
                VideoPlayerControl.SetSize(b.Item1.Width, b.Item1.Height);
            }
            // Only the reference is kept, so the bitmap remains the player's ring slot.
            Bitmap = b.Item1;
            VideoPlayerControl.Refresh();
        };
    }

    private void RenderToCanvas(SKCanvas canvas)
    {
        if (canvas is null)
        {
            return;
        }

        if(Bitmap is not null)
        {
            canvas.DrawBitmap(Bitmap, new SKPoint(0, 0));
        }
    }
}

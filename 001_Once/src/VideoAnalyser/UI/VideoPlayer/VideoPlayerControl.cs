/*
 * Provides a custom-drawn surface that passes RenderToCanvas to a custom draw operation and keeps
 * requesting new renders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Threading;
using SkiaSharp;
using System;
using Nornevia.Controls;

namespace Once.VideoAnalyser.UI.VideoPlayer;

public class VideoPlayerControl : UserControl
{
    public Action<SKCanvas> RenderToCanvas;
    public void Refresh()
    {
    }

    public void SetSize(int width, int height)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
           Width = width; Height = height;
        });
    }

    public override void Render(DrawingContext context)
    {
            context.Custom(new CustomDrawOp(Bounds, RenderToCanvas));

        // Posting InvalidateVisual at Background priority after each render schedules the next
        // one, so new frames appear even though Refresh does nothing.
        Dispatcher.UIThread.Post(InvalidateVisual, DispatcherPriority.Background);
    }
}

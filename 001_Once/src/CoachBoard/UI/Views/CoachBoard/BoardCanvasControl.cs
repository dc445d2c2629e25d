using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Nornevia.Controls;
using Once.CoachBoard.Infrastructure.DatabaseModels;
using SkiaSharp;

namespace Once.CoachBoard.UI.Views.CoachBoard;

/// <summary>
/// Shows the current board, scaled to fit the control with its aspect kept. An element can be
/// dragged to another place; the training is saved when it is let go.
/// </summary>
public class BoardCanvasControl(CoachBoardViewModel viewModel) : Control
{
    private DBDrawingElement? dragged;

    public SKBitmap? GetDrawingBitmap() => viewModel.GetFieldBitmap();

    private SKRect Target()
    {
        var size = CoachBoardViewModel.BoardSize;
        double scale = Math.Min(Bounds.Width / size.Width, Bounds.Height / size.Height);
        float x = (float)((Bounds.Width - size.Width * scale) / 2), y = (float)((Bounds.Height - size.Height * scale) / 2);
        return new SKRect(x, y, x + (float)(size.Width * scale), y + (float)(size.Height * scale));
    }

    /// <summary>A point of the control as a fraction of the board.</summary>
    private SKPoint ToBoard(PointerEventArgs e)
    {
        var p = e.GetPosition(this);
        var target = Target();
        return new SKPoint(((float)p.X - target.Left) / target.Width, ((float)p.Y - target.Top) / target.Height);
    }

    public override void Render(DrawingContext context)
    {
        var size = CoachBoardViewModel.BoardSize;
        var target = Target();
        if (target.Width <= 0 || target.Height <= 0)
            return;
        // The drawing library sets the canvas matrix itself, so the board is drawn on its own
        // bitmap first and that is scaled into the control.
        var board = new SKBitmap(size.Width, size.Height);
        using (var canvas = new SKCanvas(board))
            viewModel.DrawBoard(canvas, viewModel.CurrentBoard);
        context.Custom(new CustomDrawOp(new Rect(Bounds.Size), canvas => canvas.DrawBitmap(board, target)));
    }

    /// <summary>Takes the element nearest to the pointer, within 3% of the board's width.</summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var at = ToBoard(e);
        dragged = viewModel.CurrentBoard?.DrawingElements
            .Where(d => d.Properties.ContainsKey("Position"))
            .Select(d => (Element: d, Distance: SKPoint.Distance(d.GetPointOrDefault("Position"), at)))
            .Where(d => d.Distance < 0.03f)
            .OrderBy(d => d.Distance)
            .Select(d => d.Element)
            .FirstOrDefault();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (dragged == null)
            return;
        dragged.SetPoint("Position", ToBoard(e));
        InvalidateVisual();
    }

    protected override async void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (dragged == null)
            return;
        dragged = null;
        viewModel.CurrentBoard!.ModifiedDate = DateTime.Now;
        await viewModel.Common.SaveAsync();
    }
}

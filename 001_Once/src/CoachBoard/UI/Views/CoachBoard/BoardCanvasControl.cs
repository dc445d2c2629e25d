using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Nornevia.Controls;
using SkiaSharp;

namespace Once.CoachBoard.UI.Views.CoachBoard;

/// <summary>Shows the current board, scaled to fit the control with its aspect kept.</summary>
public class BoardCanvasControl(CoachBoardViewModel viewModel) : Control
{
    public SKBitmap? GetDrawingBitmap() => viewModel.GetFieldBitmap();

    public override void Render(DrawingContext context)
    {
        var size = CoachBoardViewModel.BoardSize;
        double scale = System.Math.Min(Bounds.Width / size.Width, Bounds.Height / size.Height);
        if (scale <= 0)
            return;
        // The drawing library sets the canvas matrix itself, so the board is drawn on its own
        // bitmap first and that is scaled into the control.
        var board = new SKBitmap(size.Width, size.Height);
        using (var canvas = new SKCanvas(board))
            viewModel.DrawBoard(canvas, viewModel.CurrentBoard);
        double x = (Bounds.Width - size.Width * scale) / 2, y = (Bounds.Height - size.Height * scale) / 2;
        var target = new SKRect((float)x, (float)y, (float)(x + size.Width * scale), (float)(y + size.Height * scale));
        context.Custom(new CustomDrawOp(new Rect(Bounds.Size), canvas => canvas.DrawBitmap(board, target)));
    }
}

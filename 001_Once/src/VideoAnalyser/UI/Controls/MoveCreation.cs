using System;

using Once.Drawing;
using Once.Drawing.Symbols.Players;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;

using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// How a new move is shaped before its second point is laid down: either over the
/// box a player was detected in, or roughly player-sized where the press landed.
/// </summary>
internal static class MoveCreation
{
    /// <summary>
    /// A new move, covering <paramref name="detectedBox"/> of the map when there is one.
    /// </summary>
    public static PlayerMoveSymbol Begin(DrawingSymbol? style, SKPoint press, SKRect? detectedBox, SKSize canvasSize)
    {
        // A style that is missing or not a move falls back to a plain move.
        var move = (style != null ? SymbolTemplate.Instantiate(style) : null) as PlayerMoveSymbol ?? new PlayerMoveSymbol();
        if (detectedBox is { } box)
        {
            move.Size = new SKSize(box.Width, box.Height);
            move.Position = new SKPoint(box.MidX, box.MidY);
        }
        else
        {
            // 75 by 150 pixels, in units of the canvas
            move.Size = new SKSize(75f / Math.Max(1f, canvasSize.Width), 150f / Math.Max(1f, canvasSize.Height));
            // Half the height above the press, so the press lands at the bottom of the box, where
            // the feet would be.
            move.Position = new SKPoint(press.X, press.Y - move.Size.Height / 2f);
        }
        // The destination starts as the source, with no turn and no distance, until the second
        // point is laid down.
        move.DestSize = move.Size;
        move.DAngle = 0;
        move.DDist = 0;
        return move;
    }
}

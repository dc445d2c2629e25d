using SkiaSharp;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Players;

namespace Once.Drawing.Symbols.Compounds;

/// <summary>
/// An <c>N</c>-man group built on the noded-polyline base, with a
/// <see cref="PlayerCircleSymbol"/> as the default look of every node.
/// </summary>
[DrawingSymbolType("PlayerFormation")]
public sealed class FormationSymbol : NodedPolyBase
{
    public FormationSymbol()
    {
        // five men.
        SetCenters(new[]
        {
            new SKPoint(0.4f, 0.45f), new SKPoint(0.5f, 0.45f), new SKPoint(0.6f, 0.45f),
            new SKPoint(0.45f, 0.58f), new SKPoint(0.55f, 0.58f)
        });
        // default node look = a player circle, not an anonymous dot.
        NodeTemplate = new PlayerCircleSymbol();
        IsChromaKeyOn = true;
    }

    /// <summary>Open chain — the two ends are formation corners, not a ring.</summary>
    protected override bool ClosedChain => false;

    public override DrawingSymbol Clone()
    {
        var copy = new FormationSymbol();
        // Only the shared noded state is copied; this class keeps no fields of its own.
        CopyNodedStateTo(copy);
        return copy;
    }
}

using SkiaSharp;

namespace Once.Drawing.Animation;

/// <summary>
/// Holds a fixed position for the whole timeline.
/// </summary>
public sealed class StaticAnimation : AnimationBase
{
    /// <summary>
    /// The clock reference, irrelevant as it only ever returns its base position.
    /// </summary>
    public TimeReference Reference { get; set; }

    /// <inheritdoc />
    public override TimeReference TimeReference => Reference;

    /// <inheritdoc />
    public override SKPoint GetPosition(double clock, SKPoint basePosition)
    {
        // Clock and reference never affect the result.
        return basePosition;
    }

    /// <inheritdoc />
    public override IReadOnlyList<KeyFrame> Frames => null!;

    /// <inheritdoc />
    public override IAnimation Clone()
    {
        return new StaticAnimation { Reference = Reference };
    }
}

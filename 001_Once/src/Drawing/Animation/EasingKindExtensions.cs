/*
 * Maps each EasingKind member to its function on Easing, which reshapes a segment's linear 0..1
 * progress before KeyframeAnimation interpolates between two key frames.
 */
namespace Once.Drawing.Animation;

/// <summary>
/// Pairs an <see cref="EasingKind"/> with its function.
/// </summary>
public static class EasingKindExtensions
{
    /// <summary>
    /// Applies the member's easing function to a normalised t value.
    /// </summary>
    public static float Apply(this EasingKind kind, float t)
    {
        // KeyframeAnimation passes (clock - previous.Time) / span here, so at clock 1.5 between
        // frames at 1 and 2 the input is 0.5, and the returned value scales the positional
        // difference. Any kind without an arm, such as an integer cast to EasingKind outside its
        // members, reaches the discard arm and gets t back unchanged rather than throwing.
        return kind switch
        {
            EasingKind.Linear => Easing.Linear(t),

            // General.
            EasingKind.InCubic => Easing.InCubic(t),
            EasingKind.OutCubic => Easing.OutCubic(t),
            EasingKind.InOutCubic => Easing.InOutCubic(t),

            // Standard.
            EasingKind.InSine => Easing.InSine(t),
            EasingKind.OutSine => Easing.OutSine(t),
            EasingKind.InOutSine => Easing.InOutSine(t),
            EasingKind.InQuad => Easing.InQuad(t),
            EasingKind.OutQuad => Easing.OutQuad(t),
            EasingKind.InExpo => Easing.InExpo(t),
            EasingKind.OutExpo => Easing.OutExpo(t),
            EasingKind.InOutExpo => Easing.InOutExpo(t),
            EasingKind.InCirc => Easing.InCirc(t),
            EasingKind.OutCirc => Easing.OutCirc(t),
            EasingKind.InOutCirc => Easing.InOutCirc(t),
            EasingKind.InQuint => Easing.InQuint(t),
            EasingKind.OutQuint => Easing.OutQuint(t),
            EasingKind.InOutQuint => Easing.InOutQuint(t),
            EasingKind.InBack => Easing.InBack(t),
            EasingKind.OutBack => Easing.OutBack(t),
            EasingKind.InOutBack => Easing.InOutBack(t),
            EasingKind.InElastic => Easing.InElastic(t),
            EasingKind.OutElastic => Easing.OutElastic(t),
            EasingKind.InOutElastic => Easing.InOutElastic(t),
            EasingKind.InBounce => Easing.InBounce(t),
            EasingKind.OutBounce => Easing.OutBounce(t),
            _ => t,
        };
    }
}

/*
 * Maps a normalised progress t to an eased progress through the usual In, Out and InOut curve
 * families. EasingKind names the same curves, with one member for each method here. Every curve is
 * a pure function with no state. Most expect t in 0..1, and several pin their ends or clamp t so
 * they return exactly 0 or 1 there.
 */
using System;

namespace Once.Drawing.Animation;

/// <summary>The easing kinds a keyframed animation can ease its segments by.</summary>
public enum EasingKind
{
    Linear,
    InCubic, OutCubic, InOutCubic,
    InSine, OutSine, InOutSine,
    InQuad, OutQuad,
    InExpo, OutExpo, InOutExpo,
    InCirc, OutCirc, InOutCirc,
    InQuint, OutQuint, InOutQuint,
    InBack, OutBack, InOutBack,
    InElastic, OutElastic, InOutElastic,
    InBounce, OutBounce,
}

/// <summary>
/// The standard easing curves over a normalised t: each maps 0 to 0 and 1 to 1; Back and
/// Elastic overshoot in between.
/// </summary>
public static class Easing
{
    /// <summary>
    /// C1 sets the Back overshoot, C2 scales it for InOutBack, and C3 is C1 + 1 so InBack reaches 1
    /// at t = 1; C4 and C5 are the sine frequencies of the Elastic curves.
    /// </summary>
    const float C1 = 1.70158f, C2 = C1 * 1.525f, C3 = C1 + 1, C4 = 2 * MathF.PI / 3, C5 = 2 * MathF.PI / 4.5f;

    public static float Linear(float t) => t;

    public static float InQuad(float t) => t * t;
    public static float OutQuad(float t) => 1 - (1 - t) * (1 - t);

    public static float InCubic(float t) => t * t * t;
    public static float OutCubic(float t) => 1 - MathF.Pow(1 - t, 3);
    /// <summary>
    /// Both halves meet at t = 0.5: 4 × 0.125 = 0.5 and 1 − 1/2 = 0.5.
    /// </summary>
    public static float InOutCubic(float t) => t < 0.5f ? 4 * t * t * t : 1 - MathF.Pow(-2 * t + 2, 3) / 2;

    public static float InQuint(float t) => t * t * t * t * t;
    public static float OutQuint(float t) => 1 - MathF.Pow(1 - t, 5);
    public static float InOutQuint(float t) => t < 0.5f ? 16 * MathF.Pow(t, 5) : 1 - MathF.Pow(-2 * t + 2, 5) / 2;

    public static float InSine(float t) => 1 - MathF.Cos(t * MathF.PI / 2);
    public static float OutSine(float t) => MathF.Sin(t * MathF.PI / 2);
    public static float InOutSine(float t) => -(MathF.Cos(MathF.PI * t) - 1) / 2;

    /// <summary>
    /// Without the guard, t = 0 would give 2^-10, about 0.001, instead of 0.
    /// </summary>
    public static float InExpo(float t) => t <= 0 ? 0 : MathF.Pow(2, 10 * t - 10);
    public static float OutExpo(float t) => t >= 1 ? 1 : 1 - MathF.Pow(2, -10 * t);
    public static float InOutExpo(float t) => t <= 0 ? 0 : t >= 1 ? 1
        : t < 0.5f ? MathF.Pow(2, 20 * t - 10) / 2 : (2 - MathF.Pow(2, -20 * t + 10)) / 2;

    /// <summary>
    /// Clamping keeps the square root's argument non-negative, so a t outside 0..1 does not yield
    /// NaN.
    /// </summary>
    public static float InCirc(float t) => 1 - MathF.Sqrt(1 - MathF.Pow(Math.Clamp(t, 0, 1), 2));
    public static float OutCirc(float t) => MathF.Sqrt(1 - MathF.Pow(Math.Clamp(t, 0, 1) - 1, 2));
    public static float InOutCirc(float t) => t < 0.5f
        ? (1 - MathF.Sqrt(1 - MathF.Pow(2 * t, 2))) / 2
        : (MathF.Sqrt(1 - MathF.Pow(-2 * t + 2, 2)) + 1) / 2;

    /// <summary>
    /// At t = 1 this is C3 − C1 = 1; for small t it dips below 0 before rising.
    /// </summary>
    public static float InBack(float t) => C3 * t * t * t - C1 * t * t;
    public static float OutBack(float t) => 1 + C3 * MathF.Pow(t - 1, 3) + C1 * MathF.Pow(t - 1, 2);
    public static float InOutBack(float t) => t < 0.5f
        ? MathF.Pow(2 * t, 2) * ((C2 + 1) * 2 * t - C2) / 2
        : (MathF.Pow(2 * t - 2, 2) * ((C2 + 1) * (t * 2 - 2) + C2) + 2) / 2;

    /// <summary>
    /// The ends are returned outright so the curve hits 0 and 1 exactly.
    /// </summary>
    public static float InElastic(float t) => t <= 0 ? 0 : t >= 1 ? 1
        : -MathF.Pow(2, 10 * t - 10) * MathF.Sin((t * 10 - 10.75f) * C4);
    public static float OutElastic(float t) => t <= 0 ? 0 : t >= 1 ? 1
        : MathF.Pow(2, -10 * t) * MathF.Sin((t * 10 - 0.75f) * C4) + 1;
    public static float InOutElastic(float t) => t <= 0 ? 0 : t >= 1 ? 1 : t < 0.5f
        ? -(MathF.Pow(2, 20 * t - 10) * MathF.Sin((20 * t - 11.125f) * C5)) / 2
        : MathF.Pow(2, -20 * t + 10) * MathF.Sin((20 * t - 11.125f) * C5) / 2 + 1;

    /// <summary>
    /// This mirrors OutBounce, so the bounces happen at the start instead of the end.
    /// </summary>
    public static float InBounce(float t) => 1 - OutBounce(1 - t);
    public static float OutBounce(float t)
    {
        const float n1 = 7.5625f, d1 = 2.75f;
        // The curve is four parabola pieces split at fractions of d1. In each piece, "t -=" shifts
        // t before its second read, so the piece is n1 times the squared offset. At t = 1 the last
        // piece gives 7.5625 × (0.125/2.75)² + 0.984375 = 1.
        if (t < 1 / d1) return n1 * t * t;
        if (t < 2 / d1) return n1 * (t -= 1.5f / d1) * t + 0.75f;
        if (t < 2.5f / d1) return n1 * (t -= 2.25f / d1) * t + 0.9375f;
        return n1 * (t -= 2.625f / d1) * t + 0.984375f;
    }
}

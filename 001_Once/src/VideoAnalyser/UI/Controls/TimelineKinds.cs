namespace Once.VideoAnalyser.UI.Controls;

/// <summary>The kinds of time band on the timeline: a pause, a slow-motion and a fast-motion segment.</summary>
public enum BandKind { Pause, Slow, Fast }

/// <summary>The easing of a timeline animation.</summary>
public enum EaseKind { InOut, EaseIn, EaseOut }

/// <summary>The small tolerances the timeline compares times and scales with.</summary>
internal static class MathEx
{
    public const double Epsilon6 = 1e-6;
    public const double Epsilon9 = 1e-9;
}

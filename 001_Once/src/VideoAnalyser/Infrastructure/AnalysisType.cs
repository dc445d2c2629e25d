namespace Once.VideoAnalyser.Infrastructure;

/// <summary>
/// Kinds of analysis kept in <c>DBVideoAnalysis.Type</c>; the numbers match
/// <c>DBVideoAnalysis.TYPE_LIVE</c> (Empty), <c>TYPE_DRAW</c> (Draw), <c>TYPE_COMBINED</c> (OnlyDraw) and
/// <c>VaType.LiveAnalysis</c> (CapturedVideoAnalysis).
/// </summary>
public enum AnalysisType
{
    Empty = 0,
    Draw = 1,
    OnlyDraw = 2,
    CapturedVideoAnalysis = 3
}

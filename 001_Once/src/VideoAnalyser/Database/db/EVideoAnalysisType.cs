namespace Once.VideoAnalyser.Database.db;

/// <summary>
/// Values of <see cref="DBVideoAnalysis.Type" /> as the analysis import names them: an analysis opens in
/// the live-analysis view, a coach-board analysis keeps a video path on each action.
/// </summary>
public static class EVideoAnalysisType
{
    public const int Analyser = DBVideoAnalysis.TYPE_LIVE;
    public const int CoachBoard = DBVideoAnalysis.TYPE_COMBINED;
}

namespace Once.VideoAnalyser.Infrastructure.Enums;

/// <summary>
/// The category of a tagged action; stored by name in analysis and configuration files. The numbers
/// are the statistics' category ids (AnalysisStatistics: 1 attacking, 2 defending, 3 other).
/// </summary>
public enum ActionType
{
    Attacking = 1,
    Defending = 2,
    Other = 3
}

namespace Once.VideoAnalyser.Infrastructure.Enums;

/// <summary>
/// The category of a tagged action; stored by name in analysis and configuration files, and as its
/// number in the statistics page.
/// </summary>
public enum ActionType
{
    Attacking,
    Defending,
    Other
}

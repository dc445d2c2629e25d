namespace Once.VideoAnalyser.Infrastructure.Enums;

/// <summary>
/// How an action template records an action; stored by name in configuration files.
/// </summary>
public enum ActionRecordingType
{
    Singleclick,
    Continuous,
    ClickTwice,
    StartStop,
    AddPast,
    FromTagging
}

namespace Once.VideoAnalyser.Infrastructure.Enums;

/// <summary>
/// How an action template records an action; stored by name in configuration files. A template
/// either tags a clip around the current time (Singleclick) or records from start to stop
/// (Continuous); ClickTwice, AddPast, StartStop and FromTagging are other names of these two, so
/// files that hold them still read back.
/// </summary>
public enum ActionRecordingType
{
    Singleclick,
    Continuous,
    FromTagging = Continuous,
    ClickTwice = Singleclick,
    StartStop = Continuous,
    AddPast = Singleclick
}

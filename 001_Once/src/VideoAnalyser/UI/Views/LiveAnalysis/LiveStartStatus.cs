namespace Once.VideoAnalyser.UI.Views.LiveAnalysis;

/// <summary>
/// Outcome of starting a live recording session; failures are split by whether opening or attaching
/// failed.
/// </summary>
public enum LiveStartStatus
{
    Pending,
    Opened,
    OpenFailed,
    AttachFailed,
    Cancelled,
    SourceNotReady
}

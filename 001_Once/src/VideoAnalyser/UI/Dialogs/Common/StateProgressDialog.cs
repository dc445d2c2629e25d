namespace Once.VideoAnalyser.UI.Dialogs.Common;

/// <summary>How a task run behind a progress dialog ended.</summary>
public enum StateProgressDialog
{
    Completed,
    Faulted,
    Canceled
}

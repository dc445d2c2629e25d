namespace Once.VideoAnalyser.Infrastructure.Events;

/// <summary>
/// Sent after navigation; the views are given by their view models.
/// </summary>
public class OnViewChangedEventArgs : EventArgs
{
    public object PreviousView { get; set; }
    public object CurrentView { get; set; }
}

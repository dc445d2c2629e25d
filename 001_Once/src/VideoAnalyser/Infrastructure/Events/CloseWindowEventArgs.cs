namespace Once.VideoAnalyser.Infrastructure.Events;

/// <summary>
/// Sent when a window asks to close; DataContext is the view model of the closing window.
/// </summary>
public class CloseWindowEventArgs : EventArgs
{
    public object DataContext { get; set; }
}

namespace Once.VideoAnalyser.UI;

/// <summary>
/// The user interface a download-and-install run talks to: a confirmation and a progress display.
/// </summary>
public interface IUpdaterUI
{
    Task<bool> ConfirmAsync(string message, string title);
    void ProgressStart(string title, string message, CancellationTokenSource cts);
    void ProgressUpdate(int percent);
    void ProgressDone();
}

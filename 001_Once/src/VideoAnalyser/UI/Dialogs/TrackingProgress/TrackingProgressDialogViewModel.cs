/*
 * Holds tracking progress as a fraction from 0 to 1 and notifies both it and its percentage text
 * on each change.
 */
using Once.VideoAnalyser.UI.Common;


namespace Once.VideoAnalyser.UI.Dialogs.TrackingProgress;

public class TrackingProgressDialogViewModel : ViewModelBase
{
    private double progress = 0;

    public double Progress
    {
        get => progress;
        set
        {
            progress = value;
            OnPropertyChanged("Progress");
            OnPropertyChanged("ProgressText");
        }
    }

    public string ProgressText
    {
        // Ceiling rounds up, so 0.421 shows "43 %" and only exactly 0 shows "0 %".
        get { return Math.Ceiling(progress * 100).ToString("0") + " %"; }
    }

    public EventHandler OnStopButtonClicked { get; set; }
}

/*
 * Keeps the state of a queue of video exports and feeds a progress dialog. A loop started on the
 * thread pool by the constructor dequeues the tasks that EnqueueTask adds. It runs them one at a
 * time with the current cancellation token and sets ExportFinished once the queue drains.
 * CancelAllExports cancels that token, after which the loop drops the remaining tasks and starts
 * over with a new token. Derived properties such as ProgressText, QueueLength and
 * ShowCloudLinkWhileExporting are re-notified from the setters that affect them. Controls stored
 * through the Get* methods let CopyToClipboardCommand read the generated link and find the
 * window's clipboard.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Once.VideoAnalyser.UI.Common;
using Avalonia.Input.Platform;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Dialogs.VideoExportProgress;

public class VideoExportProgressDialogViewModel : ViewModelBase
{
    /// <summary>
    /// These dialog controls are stored by the Get* methods below rather than created here.
    /// </summary>
    private Grid generatedURLGrid;
    private TextBlock generatedURLPlaintext;
    private Grid copyToClipboardGrid;
    private ToolbarToggleButton copyToClipboardControl;
    private bool isButtonPressed;
    /// <summary>
    /// Stage number matching VideoExportProgressState, where 1 is EXPORTING.
    /// </summary>
    private int exportType = 1;
    private string shortLink;
    private String progressTitle = Labels.GetLabel("VideoExportProgressDialog_ExportingVideo");
    private double progress;
    private bool exportFinished;
    private bool failed;
    private string numberOfVideosText;
    private String VideoExportProgressDialog_CopyToClipboard_tooltipText = Labels.GetLabel("VideoExportProgressDialog_CopyToClipboard");
    private string urlGenerated;
    private String exportOptionsDialog_DisplayedTextForLinkShare = Labels.GetLabel("ExportOptionsDialog_DisplayedTextForLinkShare");
    /// <summary>
    /// RunTaskLoop replaces this on each pass of its outer loop, and CancelAllExports cancels
    /// whichever instance is current.
    /// </summary>
    private CancellationTokenSource CancellationTokenSource;
    /// <summary>
    /// It is checked only at the top of the outer loop, so it takes effect only after the current
    /// token has been cancelled.
    /// </summary>
    private bool StopTaskLoop;
    /// <summary>
    /// Tuple order is file path, cloud link, short cloud link and whether chroma keying was
    /// skipped, as filled by AddExportedVideoInfo.
    /// </summary>
    private ObservableCollection<(string, string, string, bool)> exportedVideos = new();

    /// <summary>
    /// A concurrent queue, because EnqueueTask adds from the caller's thread while RunTaskLoop
    /// dequeues on a thread-pool thread.
    /// </summary>
    private readonly ConcurrentQueue<Func<CancellationToken, Task>> ExportTasks = new();

    public Command CopyToClipboardCommand { get; set; }

    public VideoExportProgressDialogViewModel()
    {
        CopyToClipboardCommand = new CopyToClipboardCommand(this);
        // Starts the queue loop on the thread pool; the returned task is not awaited.
        var task = Task.Run(RunTaskLoop);
    }

    ~VideoExportProgressDialogViewModel()
    {
        // Cancelling ends the inner loop, and the flag keeps the outer loop from creating a new
        // token.
        CancellationTokenSource.Cancel();
        StopTaskLoop = true;
    }

    public bool IsButtonPressed
    {
        get => isButtonPressed;
        set
        {
            isButtonPressed = value;
            OnPropertyChanged("IsButtonPressed");
        }
    }

    public string ShortLink
    {
        get => shortLink;
        set
        {
            shortLink = value;
            OnPropertyChanged("ShortLink");
        }
    }

    /// <summary>
    /// A percentage from 0 to 100 with out-of-range values clamped, so 120 is stored as 100 and -5
    /// as 0.
    /// </summary>
    public double Progress
    {
        get => progress;
        set
        {
            // Clamping.
            progress = Math.Max(0, Math.Min(100, value));

            OnPropertyChanged("Progress");
            OnPropertyChanged("ProgressText");
        }
    }

    public int ExportType
    {
        get { return exportType; }
        set
        {
            exportType = value;
            OnPropertyChanged("ExportType");
            // The queue-length texts and the cloud-link flag are re-notified whenever the stage
            // changes.
            OnPropertyChanged("QueueLengthText");
            OnPropertyChanged("QueueLength");
            OnPropertyChanged("ShowCloudLinkWhileExporting");
        }
    }

    /// <summary>
    /// True once a URL is set; ClearAllStates makes it false again by setting an empty string.
    /// </summary>
    public bool ShowCloudLinkWhileExporting => (!string.IsNullOrEmpty(URLGenerated));

    /// <summary>
    /// Counts only the waiting tasks, because the running task has already been dequeued.
    /// </summary>
    public int QueueLength => ExportTasks.Count;
    public static string VideoExportProgressDialog_Title => Labels.GetLabel("VideoExportProgressDialog_Title");

    public string ProgressTitle
    {
        get => progressTitle;
        set
        {
            progressTitle = value;
            OnPropertyChanged("ProgressTitle");
        }
    }

    public static string VideoExportProgressDialog_Text => Labels.GetLabel("VideoExportProgressDialog_Text");

    public string VideoExportProgressDialog_CopyToClipboard
    {
        get => VideoExportProgressDialog_CopyToClipboard_tooltipText;
        set
        {
            // Raises a notification only when the text actually changes.
            if (VideoExportProgressDialog_CopyToClipboard_tooltipText != value)
            {
                VideoExportProgressDialog_CopyToClipboard_tooltipText = value;
                OnPropertyChanged("VideoExportProgressDialog_CopyToClipboard");
            }
        }
    }

    public string ExportOptionsDialog_DisplayedTextForLinkShare
    {
        get => exportOptionsDialog_DisplayedTextForLinkShare;
        set
        {
            exportOptionsDialog_DisplayedTextForLinkShare = value;
            OnPropertyChanged("ExportOptionsDialog_DisplayedTextForLinkShare");
        }
    }

    public Grid GeneratedURLGrid => generatedURLGrid;

    public TextBlock GeneratedURLPlaintext => generatedURLPlaintext;

    public Grid CopyToClipboardGrid => copyToClipboardGrid;

    public ToolbarToggleButton CopyToClipboardControl => copyToClipboardControl;

    public ObservableCollection<(string, string, string, bool)> ExportedVideos
    {
        get => exportedVideos;
        set
        {
            exportedVideos = value;
            OnPropertyChanged("ExportedVideos");
        }
    }

    public void AddExportedVideoInfo(string filePath, string cloudLink = "", string cloudLinkShort = "",
        bool chromaKeyingSkipped = false)
    {
        // ShowExportResult depends on the count, so it is re-notified with the collection.
        ExportedVideos.Add((filePath, cloudLink, cloudLinkShort, chromaKeyingSkipped));
        OnPropertyChanged("ExportedVideos");
        OnPropertyChanged("ShowExportResult");
    }

    public bool ShowExportResult => ExportedVideos != null && ExportedVideos.Count > 0;

    public bool ExportFinished
    {
        get => exportFinished;
        set
        {
            // The early return skips notifications when RunTaskLoop assigns the same value again.
            if (value == exportFinished)
                return;

            exportFinished = value;
            OnPropertyChanged("ProgressText");
            OnPropertyChanged("ExportFinished");
        }
    }

    public bool Failed
    {
        get => failed;
        set
        {
            failed = value;
            OnPropertyChanged("ProgressText");
            OnPropertyChanged("Failed");
        }
    }

    public string QueueLengthText => QueueLength.ToString();

    public string NumberOfVideosText
    {
        get => numberOfVideosText;
        set
        {
            numberOfVideosText = value;
            OnPropertyChanged("NumberOfVideosText");
            OnPropertyChanged("NumberOfVideosText");
        }
    }

    public string ProgressText
    {
        get
        {
            // Once finished, the text switches from the percentage to a finished or failed label,
            // and Failed picks which.
            if (ExportFinished)
                return Labels.GetLabel(Failed
                    ? "VideoExportProgressDialog_ProgressFailed"
                    : "VideoExportProgressDialog_ProgressFinished");

            // Math.Round rounds halves to even by default, so 42.5 shows "42 %" and 43.5 shows "44
            // %".
            return Math.Round(progress).ToString("0") + " %";
        }
    }

    public string URLGenerated
    {
        get => urlGenerated;
        set
        {
            urlGenerated = value;
            OnPropertyChanged("URLGenerated");
            OnPropertyChanged("ShowCloudLinkWhileExporting");
        }
    }

    public void CancelAllExports()
    {
        CancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Stores the control passed in, which GeneratedURLGrid later returns.
    /// </summary>
    public void GetGeneratedURLGrid(Grid generatedURLGrid)
    {
        this.generatedURLGrid = generatedURLGrid;
    }

    public void GetGeneratedURLPlaintext(TextBlock generatedURLPlaintext)
    {
        this.generatedURLPlaintext = generatedURLPlaintext;
    }

    public void GetCopyToClipboardGrid(Grid grid)
    {
        copyToClipboardGrid = grid;
    }

    public void GetCopyToClipboardControl(ToolbarToggleButton toggleButton)
    {
        copyToClipboardControl = toggleButton;
    }

    /// <summary>The stages an export goes through; ExportType counts them from EXPORTING on.</summary>
    public enum VideoExportProgressState
    {
        /// <summary>
        /// COMPLETE takes the next value, 2.
        /// </summary>
        EXPORTING = 1,
        COMPLETE
    }

    /// <summary>
    /// Any ExportType of 2 or more counts as complete, and anything lower, 0 included, counts as
    /// exporting.
    /// </summary>
    public VideoExportProgressState CurrentState =>
        ExportType >= (int)VideoExportProgressState.COMPLETE ? VideoExportProgressState.COMPLETE : VideoExportProgressState.EXPORTING;

    /// <summary>Marks the running export as past its last stage.</summary>
    public void Complete()
    {
        ExportType = (int)VideoExportProgressState.COMPLETE;
    }

    /// <summary>Resets the stage, progress and link of a finished export for the next one.</summary>
    public void ClearAllStates()
    {
        // Going through the property setters raises each dependent notification.
        ExportType = (int)VideoExportProgressState.EXPORTING;
        Progress = 0;
        URLGenerated = string.Empty;
        ShortLink = string.Empty;
    }

    public void EnqueueTask(Func<CancellationToken, Task> task)
    {
        // A task added after a finished batch clears the failure flag, so the next batch does not
        // show the failed label.
        if (ExportFinished)
            Failed = false;

        ExportTasks.Enqueue(task);

        // Marks the queue as busy so ProgressText shows the percentage again.
        ExportFinished = false;

        OnPropertyChanged("QueueLength");
        OnPropertyChanged("QueueLengthText");
    }

    private async Task RunTaskLoop()
    {
        while (!StopTaskLoop)
        {
            // A fresh source is created on each pass, since a cancelled source cannot be reset.
            CancellationTokenSource = new CancellationTokenSource();
            while (!CancellationTokenSource.IsCancellationRequested)
            {
                // Takes one task at a time, and each is awaited to completion before the next is
                // dequeued.
                if (ExportTasks.TryDequeue(out var task))
                {
                    try
                    {
                        // When the token is cancelled, the task's OperationCanceledException is
                        // swallowed below and the loop carries on.
                        await task(CancellationTokenSource.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Ignoring the cancel exception, no need to panic.
                    }
                    finally
                    {
                        // Finished only when nothing is left queued, so with two tasks queued the
                        // first completion leaves it false.
                        ExportFinished = ExportTasks.IsEmpty;

                        OnPropertyChanged("QueueLength");
                        OnPropertyChanged("QueueLengthText");
                    }
                }

                // Waits 64 ms between polls, both while idle and between tasks.
                await Task.Delay(64);
            }

            // Reached only after cancellation, so a cancel discards every task still waiting and
            // then reports the queue as finished.
            ExportTasks.Clear();

            ExportFinished = ExportTasks.IsEmpty;

            OnPropertyChanged("QueueLength");
            OnPropertyChanged("QueueLengthText");
        }
    }
}

public class CopyToClipboardCommand : Command
{
    private readonly VideoExportProgressDialogViewModel viewModel;

    public CopyToClipboardCommand(VideoExportProgressDialogViewModel viewModel)
    {
        this.viewModel = viewModel;
    }

    public override bool CanExecute(object parameter)
    {
        return true;
    }

    /// <summary>
    /// The caller does not await this: it shows the copied label, copies the link, and after 750 ms
    /// restores the label and the pressed state.
    /// </summary>
    public override async void Execute(object parameter)
    {
        viewModel.VideoExportProgressDialog_CopyToClipboard =
            Labels.GetLabel("VideoExportProgressDialog_CopyToClipboard");

        viewModel.IsButtonPressed = true;
        viewModel.VideoExportProgressDialog_CopyToClipboard = Labels.GetLabel("VideoExportProgressDialog_LinkIsCopied");

        // The clipboard is found through the window hosting the stored link text; if no window is
        // found, nothing is copied but the feedback still runs.
        var clipboard = TopLevel.GetTopLevel(viewModel.GeneratedURLPlaintext)?.Clipboard;

        if (clipboard != null)
            await clipboard.SetTextAsync(viewModel.GeneratedURLPlaintext.Text).ConfigureAwait(false);

        // Keeps the "link is copied" feedback visible for 750 ms.
        await Task.Delay(750).ConfigureAwait(false);

        viewModel.IsButtonPressed = false;
        viewModel.VideoExportProgressDialog_CopyToClipboard =
            Labels.GetLabel("VideoExportProgressDialog_CopyToClipboard");
    }
}

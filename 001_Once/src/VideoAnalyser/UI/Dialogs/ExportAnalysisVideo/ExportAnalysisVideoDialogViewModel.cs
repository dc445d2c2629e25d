/*
 * Holds the state of a two-step video export dialog as notifying properties for data binding: the
 * export type, bitrate, framerate, overlay options and the actions to export. NextCommand opens
 * the action-ordering step only for a single-file export with sorting enabled and more than one
 * action; in every other case it calls Close, and BackCommand returns to type selection. The
 * ordering step works on SortedActionList, a copy of ActionVideos that the two sort flags rebuild
 * and MoveAction rearranges. The size estimate multiplies the summed export seconds of the actions
 * by the selected bitrate.
 */
using System.Collections.ObjectModel;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Dialogs.ExportAnalysisVideo;

public class ExportAnalysisVideoDialogViewModel : DialogViewModelBase
{
    private ExportStep exportStep;
    public Command NextCommand { get; private set; }
    public Command BackCommand { get; private set; }
    public Command CloseDialogCommand { get; private set; }

    private VideoExportType exportType;
    private string bitrate;
    /// <summary>
    /// Total export length in seconds, filled on the first read of EstimatedBytes and reused on
    /// later reads.
    /// </summary>
    private double? exportSeconds;

    private string framerate;

    private bool isSortingEnabled;
    private List<DBVideoAction> actionVideos;
    /// <summary>
    /// Starts null so that the getter of SortedActionList builds it from ActionVideos on its first
    /// read.
    /// </summary>
    private ObservableCollection<DBVideoAction> sortedActionList = null;
    private bool _sortActionsByTime;
    private bool _sortActionsByType;
    private bool isUploadToCloudOptionSelected;

    /// <summary>
    /// Audio copying starts on; every include and show flag below starts off.
    /// </summary>
    private bool copyAudioIfAvailable = true;
    private bool includeNameOfCategory;
    private bool includeNameOfAction;
    private bool includeActionNumber;
    private bool includeNotes;
    private bool includeLabels;
    private bool showSpeed;
    private bool showSpeedValue;
    private bool showSpeedColor;

    public ExportStep ExportStep
    {
        get => exportStep;
        set
        {
            exportStep = value;
            // Raised on every assignment, even of the same step; the dialog listens for this name
            // to swap its view.
            OnPropertyChanged(nameof(ExportStep));
        }
    }

    public VideoExportType ExportType
    {
        get => exportType;
        set
        {
            if (exportType != value)
            {
                exportType = value;
                OnPropertyChanged(nameof(ExportType));
            }
        }
    }

    public bool IsUploadToServerOptionVisible
    {
        get
        {
            // IsUploadToCloudOptionSelected uses this to refuse a true value for any other export
            // type.
            return ExportType == VideoExportType.SingleVideoFile;
        }
    }

    public ExportAnalysisVideoDialogViewModel()
    {
        NextCommand = new RelayCommand<object>((o) =>
        {
            // Only single-file exports with sorting enabled and at least two actions get the
            // ordering step; with one action there is nothing to order.
            if (ExportStep == ExportStep.SelectExportType)
            {
                if (ExportType == VideoExportType.SingleVideoFile && IsSortingEnabled && IsMultipleActionsForExport)
                {
                    ExportStep = ExportStep.SetupActionsExport;
                }
                else
                {
                    Close();
                }
            }
            else
            {
                // From the action-ordering step, Next ends the dialog.
                Close();
            }
        });

        BackCommand = new RelayCommand<object>((o) =>
        {
            ExportStep = ExportStep.SelectExportType;
        });

        CloseDialogCommand = new CloseDialogCommand(this);

        // The dialog also reads this initial step itself when it is created.
        ExportStep = ExportStep.SelectExportType;
    }

    public string Bitrate
    {
        get
        {
            // A null or empty value falls back to "9M" and is stored without a change
            // notification.
            if (string.IsNullOrEmpty(bitrate))
                bitrate = "9M";
            return bitrate;
        }
        set
        {
            if (value != null && bitrate != value)
            {
                bitrate = value;
                OnPropertyChanged(nameof(Bitrate));
                // EstimatedSize is computed from the bitrate, so bound size labels must refresh
                // too.
                OnPropertyChanged(nameof(EstimatedSize));
            }
        }
    }

    public long EstimatedBytes
    {
        get
        {
            if (!exportSeconds.HasValue)
                exportSeconds = ActionVideos?.Sum(VideoManager.VideoExportManager.ExportSeconds) ?? 0;
            // TrimEnd removes the trailing M, so "12M" parses as 12; anything that isn't a whole
            // number returns 0, which EstimatedSize shows as an empty string.
            if (!long.TryParse(Bitrate.TrimEnd('M'), out var mbps))
                return 0L;
            // Megabits per second times seconds, turned into bytes: 60 s at "9M" gives 60 × 9 ×
            // 1,000,000 / 8 = 67,500,000 bytes.
            return (long)(exportSeconds.Value * mbps * 1_000_000 / 8);
        }
    }

    public string EstimatedSize =>
        EstimatedBytes > 0 ? "~" + CloudLimitsViewModel.FormatBytes(EstimatedBytes) : "";

    public string Framerate
    {
        get
        {
            // A null or empty value falls back to "25 FPS" and is stored without a change
            // notification.
            if (string.IsNullOrEmpty(framerate))
                framerate = "25 FPS";
            return framerate;
        }
        set
        {
            if (value != null && framerate != value)
            {
                framerate = value;
                OnPropertyChanged(nameof(Framerate));
            }
        }
    }

    /// <summary>
    /// Bitrate and framerate choices are shown only when exactly one action is exported.
    /// </summary>
    public bool ShowBitRateOptionsInOptionsView => actionVideos.Count == 1;
    public bool ShowFrameRateOptionsInOptionsView => actionVideos.Count == 1;

    /// <summary>
    /// A new list is built on each read, so callers may change it freely.
    /// </summary>
    public static List<string> BitrateOptions =>
    [
        "6M", "9M", "12M", "13M", "15M", "20M", "25M", "30M"
    ];

    public static List<string> FramerateOptions =>
    [
        "25 FPS",
        "30 FPS"
    ];

    public bool CopyAudioIfAvailable
    {
        get => copyAudioIfAvailable;
        set
        {
            copyAudioIfAvailable = value;
            OnPropertyChanged(nameof(CopyAudioIfAvailable));
        }
    }

    public bool IsSortingEnabled
    {
        get => isSortingEnabled;
        set
        {
            isSortingEnabled = value;
            OnPropertyChanged(nameof(IsSortingEnabled));
        }
    }

    public List<DBVideoAction> ActionVideos
    {
        get => actionVideos;
        set
        {
            actionVideos = value;
            OnPropertyChanged(nameof(ActionVideos));
            // IsMultipleActionsForExport is derived from this list, so it is raised as well.
            OnPropertyChanged(nameof(IsMultipleActionsForExport));
        }
    }

    public ObservableCollection<DBVideoAction> SortedActionList
    {
        get
        {
            // Copies ActionVideos in their original order on first read; this copy is what the
            // sort flags replace and MoveAction rearranges.
            if (sortedActionList == null)
            {
                sortedActionList = new ObservableCollection<DBVideoAction>(ActionVideos);
            }

            return sortedActionList;
        }
        set
        {
            sortedActionList = value;
            OnPropertyChanged(nameof(SortedActionList));
        }
    }


    public bool SortActionsByTime
    {
        get => _sortActionsByTime;
        set
        {
            if (_sortActionsByTime != value)
            {
                _sortActionsByTime = value;

                // Only turning the flag on reorders; turning it off keeps SortedActionList as it
                // is.
                if (value)
                {
                    // Built from ActionVideos rather than from the current sorted list, so any
                    // earlier MoveAction changes are replaced.
                    SortedActionList = new ObservableCollection<DBVideoAction>(
                        ActionVideos.OrderBy(a => a.StartTime));
                }

                OnPropertyChanged(nameof(SortActionsByTime));
            }
        }
    }

    public bool SortActionsByType
    {
        get => _sortActionsByType;
        set
        {
            if (_sortActionsByType != value)
            {
                _sortActionsByType = value;

                if (value)
                {
                    // Within each ActionType, actions are grouped by ActionName in order of first
                    // appearance and each name's actions are ordered by StartTime: names X at 5, Y
                    // at 1, X at 2 give X 2, X 5, Y 1.
                    var groupedByTypeActions = ActionVideos.GroupBy(a => a.ActionType, (key, g) =>
                            g.GroupBy(a => a.ActionName).SelectMany(f => f.OrderBy(w => w.StartTime)).ToList())
                        .ToList();


                    // OrderBy is stable, so ordering the flattened groups by ActionType keeps the
                    // name and time order inside each type.
                    SortedActionList = new ObservableCollection<DBVideoAction>(groupedByTypeActions
                        .SelectMany(f => f)
                        .OrderBy(b => b.ActionType));
                }

                OnPropertyChanged(nameof(SortActionsByType));
                OnPropertyChanged(nameof(ActionVideos));
            }
        }
    }

    public bool IsUploadToCloudOptionSelected
    {
        get => isUploadToCloudOptionSelected;
        set
        {
            isUploadToCloudOptionSelected = value;

            // Any type other than a single file forces the option off, whatever value was
            // assigned.
            if (!IsUploadToServerOptionVisible)
            {
                isUploadToCloudOptionSelected = false;
            }

            // Raised even when the value was forced back, so a bound checkbox shows the stored
            // false.
            OnPropertyChanged(nameof(IsUploadToCloudOptionSelected));
        }
    }

    public bool IncludeCategoryName
    {
        get => includeNameOfCategory;
        set
        {
            if (includeNameOfCategory != value)
            {
                includeNameOfCategory = value;
                OnPropertyChanged(nameof(IncludeCategoryName));
            }
        }
    }

    public bool IncludeActionName
    {
        get => includeNameOfAction;
        set
        {
            if (includeNameOfAction != value)
            {
                includeNameOfAction = value;
                OnPropertyChanged(nameof(IncludeActionName));
            }
        }
    }

    public bool IncludeActionNumber
    {
        get => includeActionNumber;
        set
        {
            if (includeActionNumber != value)
            {
                includeActionNumber = value;
                OnPropertyChanged(nameof(IncludeActionNumber));
            }
        }
    }

    public bool IncludeNotes
    {
        get => includeNotes;
        set
        {
            if (includeNotes != value)
            {
                includeNotes = value;
                OnPropertyChanged(nameof(IncludeNotes));
            }
        }
    }

    public bool IncludeLabels
    {
        get => includeLabels;
        set
        {
            if (includeLabels != value)
            {
                includeLabels = value;
                OnPropertyChanged(nameof(IncludeLabels));
            }
        }
    }

    public bool ShowSpeed
    {
        get => showSpeed;
        set
        {
            if (showSpeed != value)
            {
                showSpeed = value;
                OnPropertyChanged(nameof(ShowSpeed));
            }
        }
    }

    public bool ShowSpeedValue
    {
        get => showSpeedValue;
        set
        {
            if (showSpeedValue != value)
            {
                showSpeedValue = value;
                OnPropertyChanged(nameof(ShowSpeedValue));
            }
        }
    }

    public bool ShowSpeedColor
    {
        get => showSpeedColor;
        set
        {
            if (showSpeedColor != value)
            {
                showSpeedColor = value;
                OnPropertyChanged(nameof(ShowSpeedColor));
            }
        }
    }

    /// <summary>
    /// Null or a single action counts as not multiple, which keeps NextCommand from opening the
    /// ordering step.
    /// </summary>
    public bool IsMultipleActionsForExport => ActionVideos != null && ActionVideos.Count > 1;
    /// <summary>
    /// Each localized text is looked up by the property's own name on every read.
    /// </summary>
    public static string ExportTypeDialog_Title => Labels.GetLabel(nameof(ExportTypeDialog_Title));

    public static string ExportTypeDialog_Text => Labels.GetLabel(nameof(ExportTypeDialog_Text));

    public static string ExportTypeDialog_Label_SingleFile => Labels.GetLabel(nameof(ExportTypeDialog_Label_SingleFile));

    public static string ExportTypeDialog_Label_SingleFolder =>
        Labels.GetLabel(nameof(ExportTypeDialog_Label_SingleFolder));

    public static string ExportTypeDialog_Label_MultipleFolders =>
        Labels.GetLabel(nameof(ExportTypeDialog_Label_MultipleFolders));

    public static string ExportOptionsDialog_Button_OK => Labels.GetLabel(nameof(ExportOptionsDialog_Button_OK));

    public static string ExportOptionsDialog_Button_Cancel =>
        Labels.GetLabel(nameof(ExportOptionsDialog_Button_Cancel));

    public static string ExportOptionsDialog_UploadToCloudOption =>
        Labels.GetLabel(nameof(ExportOptionsDialog_UploadToCloudOption));

    public static string ExportOptionsDialog_Bitrate => Labels.GetLabel(nameof(ExportOptionsDialog_Bitrate));

    public static string
        ExportOptionsDialog_Framerate => Labels.GetLabel(nameof(ExportOptionsDialog_Framerate));

    /// <summary>
    /// Moves actionToMove to the index of actionToMoveAt, shifting the items between them: in [a,
    /// b, c], MoveAction(a, c) moves index 2 to 0 and gives [c, a, b].
    /// </summary>
    public void MoveAction(DBVideoAction actionToMoveAt, DBVideoAction actionToMove)
    {
        var currentIndex = SortedActionList.IndexOf(actionToMove);
        var newIndex = SortedActionList.IndexOf(actionToMoveAt);

        // An action missing from the list gives -1 and the move is skipped.
        if (currentIndex > -1 && newIndex > -1 && currentIndex < SortedActionList.Count &&
            newIndex < SortedActionList.Count)
        {
            SortedActionList.Move(currentIndex, newIndex);
        }
    }
}

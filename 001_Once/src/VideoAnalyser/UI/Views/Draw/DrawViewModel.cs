/*
 * Holds the draw view's playback, filter, playlist, drawing-tool and frame-pipeline state,
 * declares the commands the view binds to, and wires them to handlers and enable checks in
 * InitializeCommands. Most enable checks are lambdas that read IsInEditMode, Analysis,
 * FilteredActions or the undo/redo flags each time they run, so they follow the current state
 * rather than a captured value. The export handlers read the analysis title, show a save dialog on
 * the UI thread, and write a file only when the dialog returns a non-empty path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using SkiaSharp;
using Once.CoachBoard.UI;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Infrastructure.Statistics;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Draw.Controls;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using Once.VideoAnalyser.UI.Views.LiveAnalysis.Controls;

namespace Once.VideoAnalyser.UI.Views.Draw;

public partial class DrawViewModel : ViewModelBase
{
    private bool _playlistPlayNextDisabled;
    private bool _playlistPlayPreviousDisabled;
    /// <summary>
    /// Regex character class matching any one of / [ ] : | &lt; &gt; + = ; ? * and the double
    /// quote; the backslashes are regex escapes inside a C# string.
    /// </summary>
    private const string unsupportedNamingCharactersPattern = "[\\/[\\]\\:\\|\\<>\\+\\=\\;\\?\\*\"]";
    public Action OnVideoPlayerReady;
    private DispatcherTimer _filterApplyTimer;
    private ToolbarToggleButtonControl coachBoradOptionsButton;
    private DBVideoAnalysis analysis;
    public bool isEditNodeVisible;
    private bool isSearchDialogVisible;
    private Panel modalContainer;
    private VideoPlayer.VideoPlayer videoPlayer;
    public double lastVideoPlayerTime;
    /// <summary>
    /// Volatile so a write on one thread is seen by reads on another without a lock; volatile does
    /// not make a check-then-set sequence on these two fields atomic.
    /// </summary>
    private volatile bool _isFramePostPending;
    private volatile PendingFrame _latestPendingFrame;
    private double currentVideoTime;
    private string currentVideoFilepath;
    private SKPoint currentVideoSize;
    private double videoPlayerSpeed;
    private bool isActionsFilterOn;
    private bool isPlayersFilterOn;
    private bool _isGoodFilterOn;
    private bool _isBadFilterOn;
    private bool _hasDrawingsFilterOn;
    private bool _isFavoriteFilterOn;
    private bool _isRemarkFilterOn;
    private bool _playsPlaylists;
    private IEnumerable<VideoActionViewModel> filteredActions;
    private bool _refreshingPlaylistFilters;
    private List<VideoActionViewModel> currentPlaylist;
    private VideoActionViewModel currentVideoAction;
    /// <summary>
    /// Internal string keys, visible to other types in the same assembly.
    /// </summary>
    internal const string ShowSpeedKey = "DrawSpeedBadge.Shown";
    internal const string ShowSpeedValueKey = "DrawSpeedBadge.Value";
    internal const string ShowSpeedColorKey = "DrawSpeedBadge.Color";
    /// <summary>
    /// Nullable, so besides true and false each of these can hold no value at all.
    /// </summary>
    private bool? showSpeed;
    private bool? showSpeedValue;
    private bool? showSpeedColor;
    private DrawingToolCategory selectedDrawingToolCategory;
    private DrawingToolCategory lastSelectedCategory;
    /// <summary>
    /// Volatile for the same cross-thread visibility reason as the frame-post fields above.
    /// </summary>
    private volatile bool _suppressEditPanelAutoHide;
    private bool _editTimeSwitchInProgress;
    public PresentationWindow PresentationWindow;
    public DrawingCanvasControl DCC;
    private const int MaxRecentSymbols = 20;
    private DrawnStyle drawnStyle;
    /// <summary>
    /// Public delegate field; subscribers receive a bitmap paired with a double.
    /// </summary>
    public EventHandler<(SKBitmap, double)> OnNewBitmap;
    public Action OtherCleanUp;
    /// <summary>
    /// Volatile, so a write on one thread is visible to reads on other threads without a lock.
    /// </summary>
    private volatile bool linkSourceProducedFrame;
    private int zeroFrameEndedRetries;
    private int openEpoch;
    private const int ZeroFrameRetryCapLink = 3;
    private const int ZeroFrameRetryCapLocal = 10;

    /// <summary>
    /// InitializeCommands assigns most of these; a private setter limits replacement to this class,
    /// while the properties with a public set can be replaced by other code.
    /// </summary>
    public Command GoBackCommand { get; private set; }
    public Command ExportAnalysisCommand { get; private set; }
    public Command ExportAnalysisStatisticsCommand { get; private set; }
    public Command ExportAnalysisVideoCommand { get; private set; }
    public Command SaveAnalysisCommand { get; private set; }
    public Command CoachBoardOptionsCommand { get; private set; }
    public Command NextActionVideoCommand { get; set; }
    public Command PreviousActionVideoCommand { get; set; }
    public Command VideoPlayerStepBackwardCommand { get; private set; }
    public Command VideoPlayerFrameStepBackwardCommand { get; private set; }
    public Command VideoPlayerStepForwardCommand { get; private set; }
    public Command VideoPlayerFrameStepForwardCommand { get; private set; }
    public Command VideoPlayerSetVideoSpeedCommand { get; private set; }
    public Command VideoPlayerTogglePlayCommand { get; set; }
    public Command ShowHelpPopupCommand { get; private set; }
    public Command PlaylistAddActionAndPlayCommand { get; private set; }
    public Command PlaylistAddActionGroupAndPlayCommand { get; private set; }
    public Command PlayPlaylistCommand { get; set; }
    public Command PlaylistPlayNextActionCommand { get; set; }
    public Command PlaylistPlayPreviousActionCommand { get; set; }
    public Command VideoActionToggleIsGoodCommand { get; private set; }
    public Command VideoActionToggleIsBadCommand { get; private set; }
    public Command VideoActionToggleIsFavoriteCommand { get; private set; }
    public Command VideoActionPlayCommand { get; private set; }
    public Command VideoActionPlayWithoutDrawingsCommand { get; private set; }
    public Command VideoActionEditTimeCommand { get; private set; }
    public Command VideoActionDeleteCommand { get; set; }
    public Command VideoActionDeleteDrawingsCommand { get; set; }
    public Command ShowRenameActionDialogCommand { get; private set; }
    public Command LaunchEditTaggedActionDialog { get; private set; }
    public Command ToggleDrawingToolCommand { get; private set; }
    public Command DeleteSymbolCommand { get; set; }
    public Command CopySymbolCommand { get; set; }
    public Command CutSymbolCommand { get; set; }
    public Command SelectAllSymbolsCommand { get; set; }
    public Command MakeScreenshotCommand { get; private set; }
    public Command ImportImageCommand { get; set; }
    public Command ShowPreviousVideoDrawingCommand { get; private set; }
    public Command ShowNextVideoDrawingCommand { get; private set; }
    public Command EditPlaylistNameCommand { get; private set; }
    public Command CreateNewPlaylistCommand { get; private set; }
    public Command DeletePlaylistCommand { get; private set; }
    public Command CopyPlaylistCommand { get; private set; }
    public Command AddVideoActionToPlaylistCommand { get; private set; }
    public Command PlaylistDuplicateVideoActionCommand { get; private set; }
    public Command AddSelectedVideoActionToPlaylistCommand { get; private set; }
    public Command DeleteVideoActionFromPlaylistCommand { get; private set; }
    public Command ShowVideoActionsInPlaylistCommand { get; private set; }
    public Command PlayActionPlaylistCommand { get; private set; }
    public Command ActionPlaylistPlayFromActionCommand { get; private set; }
    public Command UndoSymbolOperationCommand { get; private set; }
    public Command RedoSymbolOperationCommand { get; private set; }
    public Command ToggleSnapCommand { get; private set; }
    public Command SearchVideoActionCommand { get; set; }
    public Command AddMediaFromDiskToActionGroupCommand { get; private set; }
    public Command AddMediaFromDiskToPlaylistCommand { get; private set; }

    /// <summary>
    /// Builds every RelayCommand from an execute delegate and an enable check; a check of () =&gt;
    /// true or _ =&gt; true always leaves the command enabled, and the others are evaluated again
    /// each time the command asks whether it can run.
    /// </summary>
    private void InitializeCommands()
    {
        GoBackCommand = new RelayCommand(ExecuteGoBack, () => true);
        ExportAnalysisCommand = new RelayCommand(ExecuteExportAnalysis, () => true);
        ExportAnalysisStatisticsCommand = new RelayCommand(ExecuteExportAnalysisStatistics, CanExecuteExportAnalysisStatistics);
        ExportAnalysisVideoCommand = new RelayCommand<object>(ExecuteExportAnalysisVideo, _ => true);
        SaveAnalysisCommand = new RelayCommand(ExecuteSaveAnalysis, () => true);
        // Coach board options are enabled only while IsInEditMode is true.
        CoachBoardOptionsCommand = new RelayCommand(ExecuteCoachBoardOptions, () => IsInEditMode);
        PlaylistAddActionAndPlayCommand = new RelayCommand<object>(ExecutePlaylistAddActionAndPlay, _ => true);
        PlaylistAddActionGroupAndPlayCommand = new RelayCommand<object>(ExecutePlaylistAddActionGroupAndPlay, _ => true);
        PlayPlaylistCommand = new RelayCommand<object>(ExecutePlayPlaylist, _ => true);
        PlaylistPlayPreviousActionCommand = new RelayCommand<object>(ExecutePlaylistPlayPreviousAction, CanExecutePlaylistPlayPreviousAction);
        PlaylistPlayNextActionCommand = new RelayCommand<object>(ExecutePlaylistPlayNextAction, CanExecutePlaylistPlayNextAction);
        VideoPlayerTogglePlayCommand = new RelayCommand<object>(ExecuteVideoPlayerTogglePlay, _ => true);
        VideoPlayerStepBackwardCommand = new RelayCommand<object>(ExecuteVideoPlayerStepBackward, _ => true);
        VideoPlayerFrameStepBackwardCommand = new RelayCommand<object>(ExecuteVideoPlayerFrameStepBackward, _ => true);
        VideoPlayerStepForwardCommand = new RelayCommand<object>(ExecuteVideoPlayerStepForward, _ => true);
        VideoPlayerFrameStepForwardCommand = new RelayCommand<object>(ExecuteVideoPlayerFrameStepForward, _ => true);
        VideoPlayerSetVideoSpeedCommand = new RelayCommand<object>(ExecuteVideoPlayerSetVideoSpeed, _ => true);
        VideoActionToggleIsGoodCommand = new RelayCommand<object>(ExecuteVideoActionToggleIsGood, _ => true);
        VideoActionToggleIsBadCommand = new RelayCommand<object>(ExecuteVideoActionToggleIsBad, _ => true);
        VideoActionToggleIsFavoriteCommand = new RelayCommand<object>(ExecuteVideoActionToggleIsFavorite, _ => true);
        VideoActionPlayCommand = new RelayCommand<object>(ExecuteVideoActionPlay, _ => true);
        VideoActionPlayWithoutDrawingsCommand = new RelayCommand<object>(ExecuteVideoActionPlayWithoutDrawings, _ => true);
        // Editing an action's time needs a loaded analysis, so the command stays disabled while
        // Analysis is null.
        VideoActionEditTimeCommand = new RelayCommand<object>(ExecuteVideoActionEditTime, _ => Analysis != null);
        VideoActionDeleteCommand = new RelayCommand<object>(ExecuteVideoActionDelete, CanExecuteVideoActionDelete);
        VideoActionDeleteDrawingsCommand = new RelayCommand<object>(ExecuteVideoActionDeleteDrawings, _ => true);
        // An ActionGroupNode is tested first and the return keeps it from reaching the second
        // test; a parameter of any other type, including null, does nothing.
        ShowRenameActionDialogCommand = new RelayCommand<object>(parameter => {
            if (parameter is ActionGroupNode groupNode) {
                RenameActionGroup(groupNode);
                return;
            }
            if (parameter is VideoActionViewModel videoAction) {
                RenameVideoAction(videoAction);
            }
        }, null);
        LaunchEditTaggedActionDialog = new RelayCommand<VideoActionViewModel>(videoAction => {
            // Always true here, so the player is always paused before the dialog opens.
            bool requestPause = true;
            // The state is captured before Pause, so the close callback can tell whether playback
            // was running when the dialog was opened.
            VideoPlayerState playerState = VideoPlayer.GetCurrentState();
            if (requestPause) {
                VideoPlayer.Pause();
            }
            // Scans every stored configuration for the analysis's ActionConfigurationId;
            // FirstOrDefault yields null when none matches.
            DBActionConfiguration actionConfiguration = VideoAnalyserApplication.ActionConfigRepo.GetAll()
                .Where(i => i.Id == Analysis.ActionConfigurationId)
                .FirstOrDefault();
            // Starts empty, so with no matching configuration the panel gets no player names
            // instead of null.
            IEnumerable<string> playerNames = Array.Empty<string>();
            if (actionConfiguration != null) {
                playerNames = actionConfiguration.PlayersAndLabels.Select(pol => pol.Name);
            }
            // The close callback closes the dialog, resumes playback only if the player was
            // PLAYING when the dialog opened, and then saves. With no configuration found, the
            // null-conditional passes null as the configured actions to
            // ResolveConfiguredActionLabels.
            var panel = new TaggedActionFullPanelControl(videoAction, playerNames, () => {
                VideoAnalyserApplication.DialogService.CloseDialog(null);
                if (requestPause && playerState == VideoPlayerState.PLAYING) {
                    VideoPlayer.Play();
                }
                SaveChanges();
            }, null, TaggedActionFullPanelControl.ResolveConfiguredActionLabels(videoAction, actionConfiguration?.Actions)) {
                // Prefixes each panel log message so its entries can be told apart in the shared
                // log.
                Log = s => Logger.LogInfo("[TaggedActionFullPanelControl] " + s)
            };
            VideoAnalyserApplication.DialogService.ShowDialog(panel, true, null);
        }, null);
        EditPlaylistNameCommand = new RelayCommand<object>(ExecuteEditPlaylistName, _ => true);
        CreateNewPlaylistCommand = new RelayCommand<object>(ExecuteCreateNewPlaylist, _ => true);
        DeletePlaylistCommand = new RelayCommand<object>(ExecuteDeletePlaylist, _ => true);
        CopyPlaylistCommand = new RelayCommand<object>(ExecuteCopyPlaylist, _ => true);
        AddVideoActionToPlaylistCommand = new RelayCommand<object>(ExecuteAddVideoActionToPlaylist, _ => true);
        // Enabled only when FilteredActions exists and at least one of its actions is selected;
        // Any stops at the first selected action.
        AddSelectedVideoActionToPlaylistCommand = new RelayCommand<object>(ExecuteAddSelectedVideoActionToPlaylist,
            _ => FilteredActions != null && FilteredActions.Any(action => action.IsSelected));
        PlaylistDuplicateVideoActionCommand = new RelayCommand<object>(ExecutePlaylistDuplicateVideoAction, _ => true);
        DeleteVideoActionFromPlaylistCommand = new RelayCommand<object>(ExecuteDeleteVideoActionFromPlaylist, _ => true);
        ShowVideoActionsInPlaylistCommand = new RelayCommand<object>(ExecuteShowVideoActionsInPlaylist, CanExecuteShowVideoActionsInPlaylist);
        PlayActionPlaylistCommand = new RelayCommand<object>(ExecutePlayActionPlaylist, CanExecutePlayActionPlaylist);
        ActionPlaylistPlayFromActionCommand = new RelayCommand<object>(ExecuteActionPlaylistPlayFromAction, _ => true);
        // Drawing tools, symbol deletion, copy, cut, select-all, screenshots and image import are
        // all enabled only in edit mode.
        ToggleDrawingToolCommand = new RelayCommand<object>(ExecuteToggleDrawingTool, _ => IsInEditMode);
        DeleteSymbolCommand = new RelayCommand<object>(ExecuteDeleteSymbol, _ => IsInEditMode);
        // The null-conditional on DCC turns these into no-ops while no canvas is attached.
        CopySymbolCommand = new RelayCommand<object>(_ => DCC?.CopySelectionNew(), _ => IsInEditMode);
        CutSymbolCommand = new RelayCommand<object>(_ => DCC?.CutSelectionNew(), _ => IsInEditMode);
        SelectAllSymbolsCommand = new RelayCommand<object>(_ => DCC?.SelectVisibleNew(), _ => IsInEditMode);
        MakeScreenshotCommand = new RelayCommand(ExecuteMakeScreenshot, () => IsInEditMode);
        ImportImageCommand = new RelayCommand<object>(ImportImage, _ => IsInEditMode);
        ShowPreviousVideoDrawingCommand = new RelayCommand<object>(ExecuteShowPreviousVideoDrawing, CanExecuteShowPreviousVideoDrawing);
        ShowNextVideoDrawingCommand = new RelayCommand<object>(ExecuteShowNextVideoDrawing, CanExecuteShowNextVideoDrawing);
        UndoSymbolOperationCommand = new RelayCommand<object>(ExecuteUndoSymbolOperation, _ => IsUndoEnabled);
        // The execute delegate checks IsRedoEnabled again, so a direct Execute call while redo is
        // disabled does nothing; DCC is used without a null check, so a call made while redo is
        // enabled and DCC is null throws NullReferenceException.
        RedoSymbolOperationCommand = new RelayCommand<object>(_ => {
            if (IsRedoEnabled) {
                DCC.RedoNew();
            }
        }, _ => IsRedoEnabled);
        ToggleSnapCommand = new RelayCommand<object>(_ => DCC?.ToggleSnap(), _ => true);
        SearchVideoActionCommand = new RelayCommand(ExecuteSearchVideoAction, () => true);
        AddMediaFromDiskToActionGroupCommand = new RelayCommand<ActionGroupNode>(PickFromDisk, null);
        // Returns without saving when the picker yields null or no actions. Otherwise each created
        // action is added to the playlist in order, and SaveChanges runs once after the loop
        // rather than once per action.
        AddMediaFromDiskToPlaylistCommand = new RelayCommand<ActionPlaylistViewModel>(async playlist => {
            List<VideoActionViewModel> createdActions = await PickAndCreateVideoActionsFromDiskAsync();
            if (createdActions == null || createdActions.Count == 0) {
                return;
            }
            foreach (VideoActionViewModel createdAction in createdActions) {
                playlist.AddVideoActionToPlaylist(createdAction, false, null);
            }
            SaveChanges();
        }, null);
    }

    /// <summary>
    /// Passes null to NavigationService.GoBack.
    /// </summary>
    private void ExecuteGoBack()
    {
        NavigationService.GoBack(null);
    }

    /// <summary>
    /// Reads Analysis.Title before dispatching, so the dialog's suggested file name reflects the
    /// analysis at the moment the command ran.
    /// </summary>
    private void ExecuteExportAnalysis()
    {
        string fileName = Analysis.Title;
        // InvokeAsync is not awaited, so this method returns before the dialog closes.
        Dispatcher.UIThread.InvokeAsync(async () => {
            string path = await DialogService.ShowExportAnalysisToXmlDialog(Labels.GetLabel("AnalysisExportXmlDialog_Title"), fileName);
            // A null or empty path, for example from a cancelled dialog, skips the save. Analysis
            // is read again after the await, so the file is written from the analysis current when
            // the dialog closes.
            if (!string.IsNullOrEmpty(path)) {
                AnalysisRepository.SaveAnalysisToLocalFile(Analysis, path);
            }
        });
    }

    /// <summary>
    /// Statistics export needs a loaded analysis whose Type is not 1; with a null Analysis the
    /// &amp;&amp; stops before Type is read.
    /// </summary>
    private bool CanExecuteExportAnalysisStatistics()
    {
        return Analysis != null && Analysis.Type != 1;
    }

    /// <summary>
    /// Follows the same dialog-then-save pattern as the XML export: the title is taken up front,
    /// the dialog runs on the UI thread without being awaited, and a null or empty path writes
    /// nothing.
    /// </summary>
    private void ExecuteExportAnalysisStatistics()
    {
        string fileName = Analysis.Title;
        Dispatcher.UIThread.InvokeAsync(async () => {
            string path = await DialogService.ShowExportAnalysisStatisticsDialog(fileName);
            if (!string.IsNullOrEmpty(path)) {
                var statistics = new AnalysisStatistics();
                // Create builds the statistics from Analysis as it is after the dialog closes, and
                // SaveAs writes them to the chosen path.
                statistics.Create(Analysis).SaveAs(path);
            }
        });
    }
}

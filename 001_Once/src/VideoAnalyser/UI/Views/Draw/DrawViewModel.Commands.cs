/*
 * Runs the draw view's commands: playing, editing and deleting video actions, managing action
 * playlists, choosing drawing tools, deleting symbols, stepping between drawing moments, taking
 * screenshots and reading images from the clipboard. The handlers share state held on the view
 * model: CurrentVideoAction, CurrentPlaylist, PlaysPlaylists, the edit-panel and slider flags, the
 * VideoPlayer, and the drawing canvas control exposed as DCC. Changes to actions or playlists are
 * made in both the view-model collections and the DBVideoAnalysis behind them, and are then
 * persisted with SaveChanges. Dialogs go through DialogService and are usually queued on the UI
 * thread with Dispatcher.UIThread.InvokeAsync, so the command returns before the user answers.
 */
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Once.CoachBoard;
using Once.Drawing;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.DrawingSymbols.Migration;
using Once.VideoAnalyser.UI.Dialogs;
using Once.VideoAnalyser.UI.Dialogs.EditPlaylistName;
using Once.VideoAnalyser.UI.Dialogs.NewActionPlaylist;
using Once.VideoAnalyser.UI.Dialogs.SearchAction;
using Once.VideoAnalyser.UI.Dialogs.TrackingProgress;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Draw.Controls;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using StorageInterfaces;
using Once.VideoAnalyser.UI.VideoPlayer;

namespace Once.VideoAnalyser.UI.Views.Draw;

public partial class DrawViewModel : ViewModelBase
{

    public CoachBoardOptionsDialog PreloadedCoachBoardOptionsDialog { get; set; }
    public Once.VideoAnalyser.UI.Views.Draw.Controls.ToolbarToggleButtonControl CoachBoardOptionsButton => coachBoradOptionsButton;
    #region Initialisations

    public override string Title => Analysis.Title;

    public DBVideoAnalysis Analysis
    {
        get { return analysis; }
        // The setter writes the _playsPlaylists field directly rather than going through the
        // PlaysPlaylists property, so loading a new analysis always starts outside playlist
        // playback. It raises IsFilterVisible together with Analysis so that bindings on both are
        // refreshed.
        set
        {
            analysis = value;
            _playsPlaylists = false;
            OnPropertyChanged(nameof(Analysis));
            OnPropertyChanged(nameof(IsFilterVisible));
        }
    }

    public event EventHandler ActionPlaylistsChanged;
    public event EventHandler EnableHotkeysEvent;
    public event EventHandler DisableHotkeysEvent;

    /// <summary>
    /// Any state other than PLAYING counts as edit mode. This includes a null VideoPlayer, because
    /// null compared with PLAYING is unequal.
    /// </summary>
    public bool IsInEditMode => VideoPlayer?.GetCurrentState() != VideoPlayerState.PLAYING;
    /// <summary>
    /// Undo and redo are offered only while not playing and only when a canvas exists. Otherwise
    /// they report false.
    /// </summary>
    public bool IsUndoEnabled => IsInEditMode ? (DCC?.CanUndoNew ?? false) : false;
    public bool IsRedoEnabled => IsInEditMode ? (DCC?.CanRedoNew ?? false) : false;

    #endregion

    public event EventHandler IsEditVideoActionVisibleChanged;
    public event EventHandler EditSliderRestartRequested;

    // *******************************************
    // * loading VideoActions into playerlist    *
    // *******************************************

    private void ExecuteVideoActionPlayWithoutDrawings(object parameter)
    {
        VideoActionViewModel action = parameter as VideoActionViewModel;
        if (action == null)
            return;

        // The playlist flag depends on whether this single clip belongs to a playlist.
        // CurrentPlaylist is then replaced by a one-element list, so playback covers only this
        // action.
        PlaysPlaylists = IsPlaylistClip(action);

        CurrentPlaylist = new List<VideoActionViewModel> { action };
        CurrentVideoAction = CurrentPlaylist.First();
        PlayCurrentVideoAction(false);
    }

    private async void ExecuteVideoActionEditTime(object parameter)
    {
        // This guard blocks re-entry while an earlier call is still awaiting OpenVideo. Without
        // it, a second click could switch CurrentVideoAction in the middle of a load. The flag is
        // set only when switching and is always cleared in the finally block.
        if (_editTimeSwitchInProgress)
            return;

        // A switch happens only when a parameter is given and it differs from the current action.
        // A null parameter, or the action that is already current, takes the pause-and-toggle path
        // instead.
        bool switchingAction = parameter != null && CurrentVideoAction != parameter as VideoActionViewModel;
        if (switchingAction)
        {
            CurrentVideoAction = parameter as VideoActionViewModel;
            _editTimeSwitchInProgress = true;
        }
        var loadFailed = false;
        if (switchingAction)
        {
            // Auto-hiding of the edit panel stays suppressed while the new source loads. It is
            // released about 10 seconds later by the DispatcherTimer below. The timer callback
            // returns false, which stops the timer, so it runs only once.
            _suppressEditPanelAutoHide = true;
            try
            {
                string sourceFile = Analysis.VideoFilePath;
                // An action's own VideoFilepath takes precedence. The analysis file is used only
                // when that path is null or empty.
                if (!string.IsNullOrEmpty(CurrentVideoAction.VideoFilepath))
                    sourceFile = CurrentVideoAction.VideoFilepath;

                await OpenVideo(sourceFile);
                ShowDrawingsDuringPlay = true;
                // This plays the action's start-to-end window. The completion callback pauses the
                // player at the end, so editing starts from a paused frame.
                VideoPlayer.Play(CurrentVideoAction.StartTime, CurrentVideoAction.EndTime, null, null, () =>
                {
                    VideoPlayer.Pause(null);
                });
            }
            catch (Exception ex)
            {
                loadFailed = true;
                // On failure no timer is scheduled, so the suppression is lifted right away. The
                // edit panel is then left in its previous state by the early return below.
                _suppressEditPanelAutoHide = false;
                Logger?.LogInfo("[ExecuteVideoActionEditTime] source load failed: " + ex);
            }
            finally
            {
                _editTimeSwitchInProgress = false;
            }
            if (!loadFailed)
            {
                DispatcherTimer.Run(() =>
                {
                    _suppressEditPanelAutoHide = false;
                    return false;
                }, TimeSpan.FromSeconds(10));
            }
        }
        else
        {
            // When the same action is edited again, no reload is needed. Pausing is enough before
            // the panel is toggled.
            VideoPlayer.Pause(null);
        }
        if (loadFailed)
            return;
        // When already editing, clicking Edit on a different action only needs to switch
        // the loaded source/window/anchor — the edit panel stays where it is, intentionally,
        // so an edit doesn't get visually lost. Everything else takes the regular toggle.
        if (switchingAction && IsEditVideoActionVisible)
        {
            EditSliderRestartRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            // The slider is shown exactly when the edit panel is hidden. The two flags are always
            // flipped together here.
            IsEditVideoActionVisible = !IsEditVideoActionVisible;
            IsVideoSliderVisible = !IsEditVideoActionVisible;
        }
    }

    // Keep at least ONE action per group. The currently-open action can only
    // be deleted when its group still has another member.
    private bool CanExecuteVideoActionDelete(object parameter)
    {
        // Example: if the current action's group holds only itself, the count is 1 and deletion is
        // refused. Any action other than the current one can always be deleted.
        return !(CurrentVideoAction == parameter as VideoActionViewModel)
            || SelectedSiblingsOf(CurrentVideoAction).Count > 1;
    }

    // Deleting a VideoAction
    private async void ExecuteVideoActionDelete(object parameter)
    {
        var action = parameter as VideoActionViewModel;
        VideoActionViewModel nextAction = null;
        if (action != null)
        {
            // A replacement action is chosen only when the deleted action is the current one.
            // Deleting any other action leaves playback where it is.
            if (CurrentVideoAction == action)
            {
                if (CurrentVideoAction.IsPlaying)
                    CurrentVideoAction.IsPlaying = false;

                if (VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
                    VideoPlayer.Pause();

                if (IsEditVideoActionVisible)
                {
                    IsEditVideoActionVisible = false;
                    IsVideoSliderVisible = true;
                }

                int indexOfRemovedItem = -1;
                // The successor is the next item, or the previous item when the deleted one is
                // last. Example: in [A,B,C], deleting A gives B and deleting C gives B. With a
                // single-item playlist, the same rule is applied to the action's sibling group.
                if (CurrentPlaylist.Count > 1)
                {
                    indexOfRemovedItem = CurrentPlaylist.IndexOf(action);
                    if (CurrentPlaylist.Count > indexOfRemovedItem + 1)
                    {
                        nextAction = CurrentPlaylist.ElementAt(indexOfRemovedItem + 1);
                    }
                    else
                    {
                        if (indexOfRemovedItem > 0 && CurrentPlaylist.Count > indexOfRemovedItem - 1)
                        {
                            nextAction = CurrentPlaylist.ElementAt(indexOfRemovedItem - 1);
                        }
                    }
                }
                else
                {
                    var group = SelectedSiblingsOf(action);
                    indexOfRemovedItem = group.IndexOf(action);
                    if (group.Count > indexOfRemovedItem + 1)
                        nextAction = group.ElementAt(indexOfRemovedItem + 1);
                    else if (indexOfRemovedItem > 0 && group.Count > indexOfRemovedItem - 1)
                        nextAction = group.ElementAt(indexOfRemovedItem - 1);
                }
            }

            // The action is removed from both the view-model list and the analysis's DB
            // collection, so the saved data matches what is displayed.
            Actions.Remove(action);
            Analysis.VideoActions.Remove(action.DBVideoAction);

            await Task.Delay(100); // force render ListBox

            // The filtered list, action list, player list and group filters are rebuilt before the
            // action is removed from CurrentPlaylist. SaveChanges runs only after all collections
            // are updated.
            ResetFilteredActions();
            RefreshActions();
            ClearPlayerList();
            ResetActionGroupsForFilter();
            CurrentPlaylist.Remove(action);
            SaveChanges();

            if (nextAction != null)
            {
                CurrentVideoAction = nextAction;

                await Task.Delay(100); // force render ListBox

                string sourceFile = Analysis.VideoFilePath;
                if (!string.IsNullOrEmpty(nextAction.VideoFilepath))
                    sourceFile = nextAction.VideoFilepath;

                // If the next action is in the file that is already loaded, a seek to its start is
                // enough. Otherwise the file is opened and the action's window is played, pausing
                // at its end.
                if (sourceFile == CurrentVideoFilepath)
                    // Same file: just move to the start of the next action.
                    VideoPlayerSetTime(nextAction.StartTime);
                else
                {
                    await OpenVideo(sourceFile);
                    VideoPlayer.Play(nextAction.StartTime, nextAction.EndTime, null, null, () =>
                    {
                        VideoPlayer.Pause(null);
                    });
                }
            }
        }
    }

    private void ExecuteVideoActionDeleteDrawings(object parameter)
    {
        var action = parameter as VideoActionViewModel;
        if (action == null) return;

        // Nothing is done when the action has no DB record or its drawing document is already
        // empty. This avoids a pointless call to DeleteAllPreference.
        if (action.DBVideoAction == null || Once.VideoAnalyser.UI.DrawingSymbols.Migration.ActionDocument.IsEmpty(action.DBVideoAction)) return;

        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await DeleteAllPreference(action.DBVideoAction);
        });
    }


    // Edit button
    private void ExecuteEditPlaylistName(object parameter)
    {
        var playlist = parameter as ActionPlaylistViewModel;
        if (playlist != null)
        {
            // The dialog edits this vm instance. A non-null result is treated as confirmation, and
            // the name is then read back from vm.
            var vm = new EditPlaylistNameDialogViewModel();
            vm.PlaylistName = playlist.PlaylistName;

            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                EditPlaylistNameDialogViewModel dialogresult = await DialogService.ShowEditPlaylistNameDialog(vm) as EditPlaylistNameDialogViewModel;

                if (dialogresult != null)
                {
                    playlist.PlaylistName = vm.PlaylistName;
                    SaveChanges();
                    RefreshRemarkVisibility();
                }
            });
        }
    }

    private void ExecuteCreateNewPlaylist(object parameter)
    {
        var vm = new NewActionPlaylistDialogViewModel();
        vm.PlaylistName = "";

        if (parameter == null && Actions != null && Actions.Count > 0)
        {
            parameter = Actions.FirstOrDefault(a => a.ContextMenuOpened);
        }

        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            NewActionPlaylistDialogViewModel dialogresult = await DialogService.ShowNewActionPlaylistDialog(vm) as NewActionPlaylistDialogViewModel;

            if (dialogresult != null)
            {
                // The new playlist receives both the entered name and the AddDescription value
                // from the dialog result.
                AddNewActionPlaylist(dialogresult.PlaylistName, dialogresult.AddDescription);
            }
        });
    }

    // Delete button
    private void ExecuteDeletePlaylist(object parameter)
    {
        var playlist = parameter as ActionPlaylistViewModel;
        if (playlist == null) return;

        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Nothing is removed unless the user confirms the yes/no prompt.
            bool confirmation = await DialogService.ShowYesNoDialog(Labels.GetLabel("ActionPlaylist_DeleteConfirmation_Message"));
            if (!confirmation) return;

            // The playlist is removed from both the view-model collection and the analysis's DB
            // collection.
            ActionPlaylists.Remove(playlist);
            Analysis.ActionPlaylists.Remove(playlist.DBPlaylist);

            // After removing the selected playlist, if no playlist remains selected,
            // exit playlist playback so normal VideoActions mode is restored.
            bool keepPlaysPlaylists = ActionPlaylists.Any(p => p.IsSelected);
            if (!keepPlaysPlaylists)
                PlaysPlaylists = false;

            // Playlists are refreshed after the PlaysPlaylists decision and saved last.
            UpdatePlaylists();
            SaveChanges();
        });
    }


    private async void ExecuteCopyPlaylist(object parameter)
    {
        ActionPlaylistViewModel playlist = parameter as ActionPlaylistViewModel;
        if (playlist == null || playlist.DBPlaylist == null)
            return;

        // CreateCopy may return null, in which case no copy is added.
        DBActionPlaylist dB_VideoPlaylist = DBActionPlaylist.CreateCopy(playlist.DBPlaylist);
        if (dB_VideoPlaylist == null)
            return;

        // The copy's name gets a suffix, so a playlist named "Attack" is copied as "Attack_copy".
        dB_VideoPlaylist.PlaylistName = dB_VideoPlaylist.PlaylistName + "_copy";

        // The copy uses the same ActionFilterPredicate(true) filter that other playlists are given
        // when they are built.
        ActionPlaylistViewModel copyPlaylist = new ActionPlaylistViewModel(dB_VideoPlaylist)
        {
            ActionFilter = ActionFilterPredicate(true)
        };

        // gives come time to save DBPlaylist in database
        await Task.Delay(100);

        AddActionPlaylistToAnalisys(copyPlaylist);
    }

    private void ExecuteAddVideoActionToPlaylist(object parameter)
    {
        // The parameter must be a two-element tuple with the playlist first and the action second.
        // Any other shape, or elements of the wrong type, are ignored.
        if (!(parameter is System.Runtime.CompilerServices.ITuple tuple) || tuple.Length != 2)
        {
            return;
        }

        var playlist = tuple[0] as ActionPlaylistViewModel;
        if (playlist == null) return;

        var action = tuple[1] as VideoActionViewModel;
        if (action == null) return;

        if (action == null || playlist == null)
            return;

        playlist.AddVideoActionToPlaylist(action);
        // PlaylistGotClip is called after the add so the playlist's new content is handled before
        // saving.
        PlaylistGotClip(playlist);

        SaveChanges();
    }

    private void ExecuteAddSelectedVideoActionToPlaylist(object parameter)
    {
        if (parameter == null)
            return;

        // Only actions that pass the current filter and are selected are added. Selected actions
        // hidden by the filter are not included.
        var selectedActions = FilteredActions.Where(a => a.IsSelected).ToList();

        if (selectedActions != null && selectedActions.Count > 0)
        {
            ActionPlaylistViewModel playlist = parameter as ActionPlaylistViewModel;
            playlist.AddVideoActionsToPlaylist(selectedActions);
            PlaylistGotClip(playlist);

            SaveChanges();
        }
    }

    private void ExecutePlaylistDuplicateVideoAction(object parameter)
    {
        var action = parameter as VideoActionViewModel;
        if (action == null)
            return;

        // Find the playlist when the action is...
        ActionPlaylistViewModel playlist = ActionPlaylists.Where(p => p.Actions.Any(oo => oo == action)).FirstOrDefault();

        playlist?.AddVideoActionToPlaylist(action, true);
        ResetFilteredActions();

        SaveChanges();
    }


    private async void ExecuteDeleteVideoActionFromPlaylist(object parameter)
    {
        var playlistItemAction = parameter as VideoActionViewModel;
        if (playlistItemAction == null)
            return;

        // The DB action is detached from its DB playlist first. The matching view-model playlist
        // is then found by its DBPlaylist reference, and the item is removed from it too.
        DBVideoAction action = playlistItemAction.DBVideoAction;
        if (action != null && action.Playlist != null)
        {
            DBActionPlaylist dbPlaylist = action.Playlist;
            dbPlaylist.VideoActions.Remove(action);

            ActionPlaylistViewModel playlist = ActionPlaylists.Where(a => a.DBPlaylist == dbPlaylist).First();
            playlist?.RemoveAction(playlistItemAction);
            SaveChanges();
        }
    }

    private bool CanExecuteShowVideoActionsInPlaylist(object parameter)
    {
        // The play and show commands are enabled only for a playlist that has actions.
        if (parameter != null && parameter is ActionPlaylistViewModel && (parameter as ActionPlaylistViewModel).HasActions)
            return true;

        return false;
    }

    private void ExecuteShowVideoActionsInPlaylist(object parameter)
    {
        if (parameter != null)
        {
            (parameter as ActionPlaylistViewModel).ShowActions = !(parameter as ActionPlaylistViewModel).ShowActions;
        }
    }

    private bool CanExecutePlayActionPlaylist(object parameter)
    {
        bool result = parameter is ActionPlaylistViewModel &&
                      (parameter as ActionPlaylistViewModel).HasActions;
        return result;
    }

    private void ExecutePlayActionPlaylist(object parameter)
    {
        if (parameter == null)
            return;

        ActionPlaylistViewModel playlist = (ActionPlaylistViewModel)parameter;
        // CanExecute checks HasActions, while this check uses FilteredActions. A playlist whose
        // actions are all filtered out therefore does nothing.
        if (!playlist.FilteredActions.Any())
            return;

        // All playlists are deselected before this one is selected. Reversing the order would
        // clear the selection just made.
        DeselectAllPlaylists(null);

        playlist.IsSelected = true;
        playlist.ShowActions = true;
        PlaysPlaylists = true;

        // Playback is delegated to PlayPlaylistCommand, but only if it can run with a null
        // parameter.
        if (PlayPlaylistCommand.CanExecute(null))
        {
            PlayPlaylistCommand.Execute(null);
        }
    }

    /// <summary>
    /// Start playing a playlist but at the time of an action.
    /// </summary>
    private void ExecuteActionPlaylistPlayFromAction(object parameter)
    {
        var videoActionVM = parameter as VideoActionViewModel;
        if (videoActionVM == null)
            return;

        var playlistVM = ActionPlaylists?.Where(p => p.FilteredActions.Contains(videoActionVM)).FirstOrDefault();
        if (playlistVM == null)
            return;

        // Unlike ExecutePlayActionPlaylist, this method selects the playlist first and then passes
        // it to DeselectAllPlaylists. The action itself is handed to PlayPlaylistCommand so that
        // playback can begin at it.
        if (playlistVM.IsSelected == false)
            playlistVM.IsSelected = true;
        if (playlistVM.ShowActions == false)
            playlistVM.ShowActions = true;

        DeselectAllPlaylists(playlistVM);
        PlaysPlaylists = true;

        if (PlayPlaylistCommand.CanExecute(parameter))
        {
            PlayPlaylistCommand.Execute(parameter);
        }
    }

    /// <summary>
    /// Selects a drawing tool by its category name; selecting the active tool again
    /// deselects (Selection tool) or toggles its options popup.
    /// </summary>
    private void ExecuteToggleDrawingTool(object parameter)
    {
        // The licence key is "Tool-" followed by the tool name, so "Selection" checks
        // "Tool-Selection". An unlicensed tool shows the upgrade message and leaves the current
        // tool unchanged.
        CloseAnyModalDialogIfOpened();

        if (!FeatureGate.Licensed("Tool-" + (parameter as string)))
        {
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await DialogService.ShowLicenceUpgradeMessage();
            });
            return;
        }

        string name = parameter as string;
        DrawingToolCategory category = DrawingToolCategories.FirstOrDefault(c => c.Name == name);
        if (category == null)
            return;

        // The category is first cleared to null and then set again. This way the setter sees a
        // change even when the same category is chosen a second time.
        DrawingToolCategory previousCategory = SelectedDrawingToolCategory;
        SelectedDrawingToolCategory = null;
        SelectedDrawingToolCategory = category;

        // Choosing the active tool again either deselects all canvas symbols (for Selection) or
        // sets the options popup's visibility from the category's IsConfigurable.
        if (previousCategory == category)
        {
            if (previousCategory.Name == "Selection")
            {
                DCC?.Deselect();
                return;
            }
            IsPopupVisible = category.IsConfigurable;
        }
    }

    /// <summary>
    /// Deletes through the unified delete entry of the drawing canvas.
    /// </summary>
    private void ExecuteDeleteSymbol(object parameter)
    {
        // DCC is read once into a local variable, so the null check and the call use the same
        // canvas.
        var dcc = DCC;
        if (dcc != null)
            DeleteNative(dcc);
    }

    /// <summary>
    /// Unified delete entry. Three layers; nothing is deleted when the canvas
    /// cannot be edited:
    ///   1. selection → drop the selected symbols
    ///   2. band editing → drop the selected band
    ///   3. otherwise → wipe all visible symbols, guarded in the yes/no prompt
    /// </summary>
    private void DeleteNative(DrawingCanvasControl dcc)
    {
        if (!dcc.CanEdit)
            return; // deletion disabled entirely, no prompt
        if (dcc.HasSelectionNew)
        {
            dcc.DeleteSelectedNew();
            return;
        }
        // DeleteSelectedBand returns true when it removed a band, which ends the delete. Otherwise
        // the wipe step follows.
        if (dcc.DeleteSelectedBand())
            return;
        if (dcc.VisibleNew().Count == 0)
            return; // nothing visible to wipe — deleting nothing has no point
        // The prompt is asynchronous. After it returns, the current DCC property is used rather
        // than the dcc argument, and nothing happens if DCC is null by then.
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            bool confirmed = await DialogService.ShowYesNoDialog(Labels.GetLabel("DeleteSymbolCommand_DeleteMessage"));
            if (confirmed)
                DCC?.DeleteVisibleNew();
        });
    }

    /// <summary>
    /// Shows a tracking-progress dialog with a Stop button. Returns an updater + close
    /// delegate pair; the Stop button cancels <paramref name="cancellation"/>.
    /// </summary>
    internal (Action<double> Update, Action Close) ShowTrackingProgress(CancellationTokenSource cancellation)
    {
        // The dialog call is not awaited, so this method returns while the dialog is still open.
        // The caller must invoke the returned Close delegate, and Update only sets the dialog's
        // Progress.
        var dialog = new Dialogs.TrackingProgress.TrackingProgressDialogViewModel();
        dialog.OnStopButtonClicked += (_, _) => cancellation.Cancel();
        DialogService.ShowTrackingProgressDialog(dialog); // closed via CloseDialog
        return (share => dialog.Progress = share, () => DialogService.CloseDialog());
    }

    /// <summary>
    /// Writes the current video frame (with all drawings) to a user-chosen PNG.
    /// </summary>
    private async void ExecuteMakeScreenshot()
    {
        // Screenshots are taken only while paused and only when the canvas has a video frame.
        if (!IsInEditMode)
            return;
        if (DCC == null || DCC.VideoFrameAsSkia == null)
            return;

        string filename = await DialogService.ShowSaveImageDialog(
            Labels.GetLabel("Toolbar_ToolScreenshot_Tooltip"), Analysis.Title);
        if (string.IsNullOrEmpty(filename))
            return;

        // The bitmap matches the video frame's pixel size. RenderToCanvas draws the frame and its
        // drawings into it before the PNG encode.
        var bitmap = new SkiaSharp.SKBitmap(DCC.VideoFrameAsSkia.Width,
                                            DCC.VideoFrameAsSkia.Height,
                                            SkiaSharp.SKColorType.Rgba8888,
                                            SkiaSharp.SKAlphaType.Premul);
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            DCC.RenderToCanvas(canvas);
            var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            // A name already ending in ".png" is kept as it is. Otherwise the extension is
            // appended, so "frame" becomes "frame.png".
            string path = filename.EndsWith(".png") ? filename : filename + ".png";
            using (var stream = File.Create(path))
                data.SaveTo(stream);
        }
    }

    /// <summary>
    /// Reads the current mouse position in canvas coordinates when it is currently over the drawing surface.
    /// </summary>
    /// <param name="position">Mouse position mapped to the unit square of the drawing canvas.</param>
    /// <returns>True when the pointer is currently over the canvas.</returns>
    private bool TryGetCursorCanvasPosition(out SkiaSharp.SKPoint position)
    {
        // The position counts only inside the unit square, edges included. A null canvas or
        // pointer, or a point such as (1.2, 0.5), returns false with a default point.
        SkiaSharp.SKPoint? point = DCC?.LastPointerCanvasPosition;
        if (point.HasValue && point.Value.X >= 0f && point.Value.X <= 1f && point.Value.Y >= 0f && point.Value.Y <= 1f)
        {
            position = point.Value;
            return true;
        }

        position = default;
        return false;
    }

    /// <summary>
    /// Reads a supported image file copied to the clipboard.
    /// </summary>
    /// <param name="clipboard">Platform clipboard.</param>
    /// <returns>Absolute image file path, or an empty string when the clipboard has no image file.</returns>
    private static async Task<string> TryGetImageFileFromClipboardAsync(IClipboard clipboard)
    {
        Avalonia.Platform.Storage.IStorageItem[] items = await ClipboardExtensions.TryGetFilesAsync(clipboard);
        if (items == null)
            return string.Empty;

        // The first item that has a local path and passes IsSupportedImageFile wins. Items without
        // a local path are skipped.
        foreach (Avalonia.Platform.Storage.IStorageItem item in items)
        {
            string path = item.TryGetLocalPath();
            if (!string.IsNullOrEmpty(path) && IsSupportedImageFile(path))
                return path;
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads a raw clipboard bitmap and converts it to base64 PNG text for the import flow.
    /// </summary>
    /// <param name="clipboard">Platform clipboard.</param>
    /// <returns>Base64 PNG text, or an empty string when the clipboard has no bitmap.</returns>
    private static async Task<string> TryGetClipboardBitmapBase64Async(IClipboard clipboard)
    {
        // The bitmap is disposed after encoding. When there is no bitmap, the empty string signals
        // to callers that there is nothing to import.
        using (Bitmap bitmap = await ClipboardExtensions.TryGetBitmapAsync(clipboard))
        {
            if (bitmap == null)
                return string.Empty;

            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }

    /// <summary>
    /// Checks whether a clipboard file path points to a supported image type.
    /// </summary>
    /// <param name="filePath">Candidate file path.</param>
    /// <returns>True for png, jpg, and jpeg files.</returns>
    private static bool IsSupportedImageFile(string filePath)
    {
        // The file must exist on disk. The extension check ignores case, so "a.JPG" is accepted
        // while ".gif" is rejected.
        if (!File.Exists(filePath))
            return false;

        string extension = Path.GetExtension(filePath).ToLowerInvariant();

        return extension == ".png" || extension == ".jpg" || extension == ".jpeg";
    }

    #region Movements in VideoPlayer

    private bool CanExecuteShowPreviousVideoDrawing(object parameter)
    {
        // Both stepping commands are disabled during playback. CanExecute recomputes the drawing
        // moments from the canvas document on every query.
        if (VideoPlayerState.PLAYING == this.VideoPlayer.GetCurrentState())
            return false;
        return GetPreviousDrawingTime() != null;
    }

    private void ExecuteShowPreviousVideoDrawing(object parameter)
    {
        var moment = GetPreviousDrawingTime();
        if (moment == null) return;
        // The target moment is passed to Pause, and lastVideoPlayerTime is set to 1,000,000 once
        // the pause completes.
        VideoPlayer.Pause(moment, () =>
        {
            lastVideoPlayerTime = 1000 * 1000;
        });
    }

    /// <summary>
    /// Finds the nearest drawing moment strictly behind the current playback time.
    /// </summary>
    /// <returns>Target time in seconds or null when no previous moment exists.</returns>
    private double? GetPreviousDrawingTime()
    {
        if (CurrentVideoAction == null || DCC == null) return null;
        // Key moments are built from the canvas's symbols and pause data. The canvas's moment
        // tolerance is applied when searching backwards from CurrentVideoTime.
        var (symbols, pause) = DCC.DocumentNew();
        var moments = DocumentMoments.KeyMoments(symbols, pause);
        return DocumentMoments.Previous(moments, CurrentVideoTime, DCC.MomentToleranceNew);
    }

    private bool CanExecuteShowNextVideoDrawing(object parameter)
    {
        if (VideoPlayerState.PLAYING == this.VideoPlayer.GetCurrentState())
            return false;
        return GetNextDrawingTime() != null;
    }

    private void ExecuteShowNextVideoDrawing(object parameter)
    {
        var moment = GetNextDrawingTime();
        if (moment == null) return;
        // Unlike the backward step, this resets lastVideoPlayerTime to 0 first, then pauses and
        // seeks in two separate calls.
        lastVideoPlayerTime = 0;
        VideoPlayer.Pause(null);
        VideoPlayerSetTime(moment.Value);
    }

    /// <summary>
    /// Finds the nearest drawing moment strictly ahead of the current playback time.
    /// </summary>
    /// <returns>Target time in seconds or null when no next moment exists.</returns>
    private double? GetNextDrawingTime()
    {
        if (CurrentVideoAction == null || DCC == null) return null;
        var (symbols, pause) = DCC.DocumentNew();
        var moments = DocumentMoments.KeyMoments(symbols, pause);
        // Same moment list as the backward search, searched forwards from CurrentVideoTime with
        // the same tolerance.
        return DocumentMoments.Next(moments, CurrentVideoTime, DCC.MomentToleranceNew);
    }

    #endregion


    /// <summary>
    /// Undoes the last symbol operation
    /// </summary>
    private void ExecuteUndoSymbolOperation(object parameter)
    {
        DCC?.UndoNew();
    }

    // *******************************************
    // * popups and dialogs                      *
    // *******************************************

    private async void ExecuteSearchVideoAction()
    {
        // A second invocation while the dialog is open closes it. Otherwise the dialog is shown
        // with this view model, and the flag is cleared when the dialog's task completes.
        if (IsSearchDialogVisible)
        {
            IsSearchDialogVisible = false;
            DialogService.CloseDialog();
        }
        else
        {
            IsSearchDialogVisible = true;
            SearchActionDialogViewModel dialogVM = new SearchActionDialogViewModel(this);
            await DialogService.ShowSearchActionDialog(dialogVM);
            IsSearchDialogVisible = false;
        }
    }

}

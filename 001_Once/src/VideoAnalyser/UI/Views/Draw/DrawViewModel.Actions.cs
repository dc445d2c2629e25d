/*
 * Handles the draw view's commands for exporting analysis videos and for playing, stepping,
 * seeking and rating video actions. An export starts in ExecuteExportAnalysisVideo, which picks
 * the actions from the command parameter. ProcessDBVideoActions then shows the export dialog, asks
 * for a target path, connects a new VideoExportManager to the shared ProgressDialogViewModel and
 * queues the static Export, which runs the chosen export type and reports success or failure on
 * the UI thread. The playback commands share CurrentPlaylist, CurrentVideoAction and VideoPlayer:
 * ExecutePlayPlaylist builds the playlist from the selected actions, and the next and previous
 * commands move through SelectedToStepThrough while flags block a second press. The seek and speed
 * commands keep the player inside the current action's range or the list of available speeds.
 */
#nullable enable
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs.ExportAnalysisVideo;
using Once.VideoAnalyser.UI.Dialogs.VideoExportProgress;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Draw.Controls;
using Once.VideoAnalyser.VideoManager;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using static Once.VideoAnalyser.UI.Dialogs.VideoExportProgress.VideoExportProgressDialogViewModel;

namespace Once.VideoAnalyser.UI.Views.Draw
{
    /// <summary>
    /// Command handlers and player/action helpers for <see cref="DrawViewModel"/>.
    /// </summary>
    public partial class DrawViewModel : ViewModelBase
    {
        #region -- Actions --
        /// <summary>
        /// Works out which actions to export, and the drawings option, from the command parameter.
        /// A two-element tuple of an action view model and a string exports that one action. An
        /// ExportFromSource takes the source actions for its Playlists value and passes its
        /// Drawings value on. Anything else exports the default source actions and passes the
        /// parameter through unchanged. The flow is posted to the UI thread and not awaited, so the
        /// command returns at once.
        /// </summary>
        private void ExecuteExportAnalysisVideo(object parameter)
        {
            IEnumerable<DBVideoAction> videos;
            object param;
            if (parameter is ITuple tuple && tuple.Length == 2 && tuple[0] is VideoActionViewModel actionVm && tuple[1] is string actionDrawings)
            {
                videos = new[] { actionVm.DBVideoAction };
                param = actionDrawings;
            }
            else if (parameter is ExportFromSource fromSource)
            {
                // ToList fixes the chosen actions now, before the dispatcher runs the export flow.
                videos = SourceActions(fromSource.Playlists).Select(a => a.DBVideoAction).ToList();
                param = fromSource.Drawings;
            }
            else
            {
                videos = SourceActions().Select(a => a.DBVideoAction).ToList();
                // Export later treats this value as drawings only when it is exactly the string
                // "drawings".
                param = parameter;
            }

            Dispatcher.UIThread.InvokeAsync(async () => await ProcessDBVideoActions(videos, param));
        }

        /// <summary>
        /// Runs the interactive part of an export. It fills the dialog view model from this view
        /// model's settings, shows the dialog, asks for an output file or folder, applies fallbacks
        /// for bitrate and framerate, connects the manager's events to the progress dialog and
        /// queues the export. An early return at any dialog step happens before the progress window
        /// is shown and before anything is queued.
        /// </summary>
        private async Task ProcessDBVideoActions(IEnumerable<DBVideoAction> videos, object parameter)
        {
            var vm = new ExportAnalysisVideoDialogViewModel()
            {
                ActionVideos = videos.ToList()
            };

            // With no actions to export, only an error message box appears, and the export dialog
            // never opens.
            if (vm.ActionVideos == null || vm.ActionVideos.Count == 0)
            {
                await DialogService.ShowOkMessageBox("", Labels.GetLabel("PreviewExportActionsErrors"));
                return;
            }
            // Sorting is offered only when no action belongs to a playlist, so a single playlist
            // clip among many turns sorting off for the whole export.
            bool hasPlaylists = vm.ActionVideos.Any(v => v.Playlist != null);
            vm.IsSortingEnabled = !hasPlaylists;
            vm.SortActionsByType = !hasPlaylists;

            vm.Bitrate = DeafultBitrate();
            vm.Framerate = DefaultFramerate();
            // Each text overlay option is copied only when action video remarks are enabled. With
            // remarks off, all five options start false, whatever their own settings are.
            var enabled = IsActionVideoRemarkEnabled;
            vm.IncludeNotes = enabled && IncludeActionVideoNote;
            vm.IncludeCategoryName = enabled && IncludeActionVideoCategoryName;
            vm.IncludeActionName = enabled && IncludeActionVideoActionName;
            vm.IncludeActionNumber = enabled && IncludeActionVideoActionNumber;
            vm.IncludeLabels = enabled && IncludeLabels;
            vm.ShowSpeed = ShowSpeed;
            vm.ShowSpeedValue = ShowSpeedValue;
            vm.ShowSpeedColor = ShowSpeedColor;

            var dlg = new ExportAnalysisVideoDialog(vm);
            // A null result means the dialog was dismissed, so nothing is exported.
            var res = await DialogService.ShowDialogTask(dlg, false);
            if (res == null)
            {
                return;
            }

            string filepath = string.Empty;
            // The export type decides the path prompt. A single file asks for a video file path,
            // while both folder types ask for a parent folder and then add a subfolder name. Any
            // other type leaves the path empty, which ends the flow below.
            switch (vm.ExportType)
            {
                case VideoExportType.SingleVideoFile:
                    filepath = await DialogService.ShowVideoFilepathSelectionDialog("Export Video To");
                    break;
                case VideoExportType.SingleVideoFolder:
                case VideoExportType.MultipleVideoFolders:
                    filepath = await DialogService.ShowFolderBrowserDialog("Export Video To");

                    if (!String.IsNullOrEmpty(filepath))
                    {
                        // The subfolder name is the trimmed analysis title cut to at most 30
                        // characters, then an underscore and the creation date. For example, a
                        // 45-character title keeps only its first 30 characters, and a
                        // 12-character title is kept whole.
                        string folderName = $"{Analysis.Title.Trim()[..Math.Min(30, Analysis.Title.Trim().Length)]}_{Analysis.CreationDate:dd.MM.yyy}";
                        filepath = Path.Combine(filepath, folderName);
                    }
                    break;
                default:
                    break;
            }

            // A cancelled file or folder prompt leaves the path empty and ends the flow here.
            if (String.IsNullOrEmpty(filepath))
            {
                return;
            }

            // An empty bitrate falls back to 9M and an empty framerate to 25 FPS, the same values
            // the defaults give for videos lower than 1080.
            string bitrate = vm.Bitrate;
            if (string.IsNullOrEmpty(bitrate))
            {
                bitrate = "9M";
            }

            string framerate = vm.Framerate;
            if (string.IsNullOrEmpty(framerate))
            {
                framerate = "25 FPS";
            }
            // Only the text before the first space is parsed, so "25 FPS" gives 25.0. double.Parse
            // throws if that part is not a number.
            string[] parts = framerate.Split(" ");
            double framerateDouble = double.Parse(parts[0]);

            // A new manager is created for each export, so the handlers below are attached only to
            // this run.
            var vem = new VideoExportManager();

            // Configure speed overlay from VM (source of truth)
            vem.ShowSpeed = vm.ShowSpeed;
            vem.ShowSpeedValue = vm.ShowSpeedValue;
            vem.ShowSpeedColor = vm.ShowSpeedColor;
            // The video count text and the progress value reported by the manager are copied
            // straight into the shared progress dialog view model.
            vem.NumberOfVideosChanged += (object o, string e) =>
            {
                ProgressDialogViewModel.NumberOfVideosText = e;
            };

            vem.ProgressChanged += (object o, double e) =>
            {
                ProgressDialogViewModel.Progress = e;
            };

            // Each export type change moves the dialog's ExportType counter forward while the
            // dialog is not complete. Once the dialog is complete, its states are cleared on the
            // UI thread instead.
            vem.ExportTypeChanged += (object o, int e) =>
            {
                if (ProgressDialogViewModel.CurrentState != VideoExportProgressState.COMPLETE)
                {
                    ProgressDialogViewModel.ExportType++;
                }

                if (ProgressDialogViewModel.CurrentState == VideoExportProgressState.COMPLETE)
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ProgressDialogViewModel.ClearAllStates();
                    });
                }
            };

            VideoAnalyserApplication.DialogService.ShowVideoExportProgressWindow(ProgressDialogViewModel);

            // Every action in the dialog's sorted list has its number refreshed before the export
            // is queued, in the same order the export will receive.
            foreach (DBVideoAction videoAction in vm.SortedActionList)
            {
                videoAction.RefreshActionNumber();
            }

            // The queued task checks for cancellation first. It then passes a copy of the sorted
            // list and two callbacks that run on the UI thread: one shows a message box, the other
            // completes the progress dialog.
            ProgressDialogViewModel.EnqueueTask(
async (CancellationToken cancellationToken) =>
{
    if (cancellationToken.IsCancellationRequested)
    {
        return;
    }

    await Export(vm.SortedActionList.ToList(), vem, vm.ExportType, filepath,
     bitrate, vm.IsUploadToCloudOptionSelected, framerateDouble,
     this, (title, message) =>
     {
         // Show error message (UI thread)
         return Dispatcher.UIThread.InvokeAsync(async () =>
         {
             await DialogService.ShowOkMessageBox(title, message);
         });
     }, () =>
     {
         // Close progress dialog (UI thread)
         Dispatcher.UIThread.InvokeAsync(() => ProgressDialogViewModel.Complete());
     },
     parameter as string == "drawings", vm.CopyAudioIfAvailable, cancellationToken);
});
        }

        /// <summary>
        /// Runs one export of the given type and reports the result. The method is static, so it
        /// reaches this view model only through the viewModel argument and reaches the progress
        /// dialog through the static ProgressDialogViewModel. Every failure calls closeDialog
        /// before showMessage. A successful run logs the time and type, saves any cloud link and
        /// adds the output location to the progress dialog.
        /// </summary>
        private static async Task Export(List<DBVideoAction> videos, VideoExportManager vem,
            VideoExportType exportType, string outputPath,
            string bitrate, bool isUploadToCloudOptionSelected,
            double framerate, DrawViewModel viewModel, Func<string, string, Task> showMessage, Action closeDialog,
            bool includeDrawings, bool copyAudioIfAvailable,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Cloud upload is only available for single-file exports.
            if (exportType != VideoExportType.SingleVideoFile)
            {
                isUploadToCloudOptionSelected = false;
            }

            // The stopwatch times the whole export for the success log entry.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            bool success;
            switch (exportType)
            {
                case VideoExportType.SingleVideoFile:
                    // If any action's source file equals the output path, the export stops before
                    // the manager is called, for example when an action's own clip is chosen as
                    // the target file.
                    foreach (DBVideoAction video in videos)
                    {
                        if (video.VideoFilepath == outputPath)
                        {
                            closeDialog();
                            await showMessage("Invalid File Path", "Output and action video paths cannot be same.");
                            return;
                        }
                    }

                    success = await vem.ExportToSingleFile(videos, framerate, bitrate,
                        isUploadToCloudOptionSelected, outputPath,
                        includeDrawings, copyAudioIfAvailable, cancellationToken);
                    break;
                case VideoExportType.SingleVideoFolder:
                    // check output path for invalid characters - those specific to MacOS.
                    if (System.Text.RegularExpressions.Regex.IsMatch(outputPath.Substring(outputPath.LastIndexOf(Path.DirectorySeparatorChar) + 1), unsupportedNamingCharactersPattern))
                    {
                        // replace known restricted chars with _
                        outputPath = ResolvePathNameForUnsupportedCharacters(outputPath);
                    }
                    success = await vem.ExportToSingleFolder(videos, framerate, bitrate,
                        outputPath, includeDrawings, copyAudioIfAvailable, cancellationToken);
                    break;
                case VideoExportType.MultipleVideoFolders:
                    // check output path for invalid characters - those specific to MacOS.
                    if (System.Text.RegularExpressions.Regex.IsMatch(outputPath.Substring(outputPath.LastIndexOf(Path.DirectorySeparatorChar) + 1), unsupportedNamingCharactersPattern))
                    {
                        // replace known restricted chars with _
                        outputPath = ResolvePathNameForUnsupportedCharacters(outputPath);
                    }
                    success = await vem.ExportToMultipleFolders(videos, framerate, bitrate,
                        outputPath, includeDrawings, copyAudioIfAvailable, cancellationToken);
                    break;
                // An unknown type closes the dialog and reports the problem before success is ever
                // set.
                default:
                    closeDialog();
                    await showMessage("Video Export", "Invalid export type.");
                    return;
            }
            // close export progress dialog
            closeDialog();

            // On failure, the manager's error message is used when present. Without one, a cloud
            // export that produced no token gets the connection hint, and every other case gets
            // the generic localised message with each literal \n turned into a real line break.
            // The remote log records the export type with the message, or with "unknown".
            if (!success)
            {
                string errorMessage = vem.ErrorMessage;
                if (vem.Logger != null)
                {
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        vem.Logger.LogToRemote("VideoExport.Error", exportType.ToString() + ", " + errorMessage);
                    }
                    else
                    {
                        vem.Logger.LogToRemote("VideoExport.Error", exportType.ToString() + ", unknown");
                    }
                }
                if (string.IsNullOrEmpty(errorMessage))
                {
                    if (isUploadToCloudOptionSelected && string.IsNullOrEmpty(vem.generatedToken))
                    {
                        errorMessage = Labels.GetLabel("VideoExport_ErrorMessage_CheckInternetConnection");
                    }
                    else
                    {
                        errorMessage = Labels.GetLabel("VideoExport_ErrorMessage").Replace("\\n", Environment.NewLine);
                    }
                }
                // Mark the progress state as failed since conversion failed
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The failed flag and the cleared links are set on the UI thread before the
                    // error message is shown.
                    VideoExportProgressDialogViewModel vm = ProgressDialogViewModel;
                    vm.Failed = true;
                    vm.URLGenerated = string.Empty;
                    vm.ShortLink = string.Empty;
                });

                await showMessage("Video Export", errorMessage);
                return;
            }
            else
            {
                // Success is logged only when the manager has a logger. The remote entry adds "
                // (+clipshare)" for cloud uploads, which the earlier reset limits to single-file
                // exports.
                if (vem.Logger != null)
                {
                    vem.Logger.LogInfo($"Export finished in {sw.Elapsed.TotalSeconds:F2} [s]");

                    string exportTypeText = exportType.ToString();
                    if (isUploadToCloudOptionSelected)
                    {
                        exportTypeText = exportTypeText + " (+clipshare)";
                    }

                    vem.Logger.LogToRemote("VideoExport", exportTypeText);
                }

                // Skipped chroma keying is reported as its own remote entry, after the general
                // success entry.
                if (vem.ChromaKeyingSkipped)
                {
                    vem.Logger?.LogToRemote("VideoExport.ChromaKeyingSkipped", exportType.ToString());
                }

                // The generated URL is saved through the view model that was passed in, because
                // this static method has no instance of its own.
                if (isUploadToCloudOptionSelected)
                {
                    viewModel.SaveGeneratedLink(vem.generatedURL);
                }
            }

            // The location shown to the user is a folder. A folder export shows the output path
            // itself, and a single-file export shows the file's directory, so a file named
            // clip.mp4 inside a folder named Exports shows Exports.
            string url = outputPath;
            if (exportType == VideoExportType.SingleVideoFile)
            {
                url = Path.GetDirectoryName(outputPath);
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ProgressDialogViewModel.AddExportedVideoInfo(url, vem.generatedURL, vem.shortLink, vem.ChromaKeyingSkipped);

                // When the dialog already held a URL and this run also produced one, the dialog's
                // URL and short link are cleared after the export info is added.
                if (!string.IsNullOrEmpty(ProgressDialogViewModel.URLGenerated) && !string.IsNullOrEmpty(vem.generatedURL))
                {
                    ProgressDialogViewModel.URLGenerated = string.Empty;
                    ProgressDialogViewModel.ShortLink = string.Empty;
                }
            });
        }

        /// <summary>
        /// Splits the path at the last directory separator and removes every match of
        /// unsupportedNamingCharactersPattern from the final segment only, leaving the parent
        /// folders untouched. With no separator, LastIndexOf gives -1, so the whole string is
        /// treated as the name and the prefix is empty.
        /// </summary>
        private static string ResolvePathNameForUnsupportedCharacters(string outputFilePath)
        {
            string filename = outputFilePath.Substring(outputFilePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            string pathname = outputFilePath.Substring(0, outputFilePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);

            string fixedFilename = System.Text.RegularExpressions.Regex.Replace(filename, unsupportedNamingCharactersPattern, String.Empty, System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            return pathname + fixedFilename;
        }

        /// <summary>
        /// Picks the default bitrate from the Y size of the current video. Below 1080 gives 9M,
        /// 1080 up to but not including 2000 gives 13M, and 2000 or more gives 25M. For example, a
        /// height of 1440 gets 13M and 2160 gets 25M.
        /// </summary>
        private string DeafultBitrate()
        {
            string defaultBitrate = "9M";

            if (this != null)
            {
                float height = this.CurrentVideoSize.Y;

                if (height >= 1080 && height < 2000)
                {
                    defaultBitrate = "13M";
                }
                else if (height >= 2000)
                {
                    defaultBitrate = "25M";
                }
            }
            return defaultBitrate;
        }
        private string DefaultFramerate()
        {
            return "25 FPS";
        }

        private void ExecuteSaveAnalysis()
        {
            VideoAnalyserApplication.AnalysisRepo.SaveAll();
        }


        /// <summary>
        /// Toggles the coach board options panel. Opening clears the drawing tool category and adds
        /// the preloaded dialog to ModalContainer, offset 100 units right of the button's left edge
        /// and level with the button's top. Closing calls CloseAnyModalDialogIfOpened and clears
        /// the flag.
        /// </summary>
        private void ExecuteCoachBoardOptions()
        {
            if (IsCoachBoardOptionsIsSelected == false)
            {
                IsCoachBoardOptionsIsSelected = true;

                SelectedDrawingToolCategory = null;

                ToolbarToggleButtonControl CoachBoardOptionsButton = this.CoachBoardOptionsButton;

                // We can't just set the view model directly, since then the dialogue would remain open and we wouldn't
                // be able to have multiple panels opened at once.
                this.PreloadedCoachBoardOptionsDialog.RenderTransform = new TranslateTransform(CoachBoardOptionsButton.Bounds.Left + 100, CoachBoardOptionsButton.Bounds.Top);

                // When ModalContainer is null, the selected flag stays set but no dialog is added.
                ModalContainer?.Children?.Add(PreloadedCoachBoardOptionsDialog);
            }
            else
            {
                CloseAnyModalDialogIfOpened();
                IsCoachBoardOptionsIsSelected = false;
            }
        }

        /// <summary>
        /// Plays one action from the library or from a playlist. The action is marked selected,
        /// whether it is a playlist clip is recorded, and then the play command receives the action
        /// so that playback starts with it.
        /// </summary>
        private void ExecutePlaylistAddActionAndPlay(object parameter)
        {
            if (parameter == null)
            {
                return;
            }
            if (parameter is not VideoActionViewModel videoAction)
                return;

                                // Mark the video/action as selected so it's highlighted in the playlist
                videoAction.IsSelected = true;

            PlaysPlaylists = IsPlaylistClip(videoAction);

            if (PlayPlaylistCommand.CanExecute(parameter))
            {
                PlayPlaylistCommand.Execute(parameter);
            }
        }

        /// <summary>
        /// Selects the library group and starts playback of its first action (or the first action of its first child group).
        /// </summary>
        private void ExecutePlaylistAddActionGroupAndPlay(object parameter)
        {
            if (parameter is not ActionGroupNode node)
                return;

            node.IsSelected = true;

            PlaysPlaylists = false;
            // When the node has no direct actions, or an empty list of them, playback falls back
            // to the first action of the first child group, for example for a group that holds
            // only subgroups.
            VideoActionViewModel? first = node.Actions?.FirstOrDefault() ?? node.Children?.FirstOrDefault()?.Actions?.FirstOrDefault();
            if (first != null && PlayPlaylistCommand.CanExecute(first))
                PlayPlaylistCommand.Execute(first);
        }

        /// <summary>
        /// Builds the playlist from every selected playable action and plays either the action
        /// passed in or the first selected one. With nothing selected, CurrentPlaylist is still
        /// replaced by the empty list before the method returns.
        /// </summary>
        private async void ExecutePlayPlaylist(object parameter)
        {
            CurrentPlaylist = PlayableActions.Where(a => a.IsSelected).ToList();
            if (!CurrentPlaylist.Any())
                return;

            if (parameter is VideoActionViewModel specificVideoAction)
                CurrentVideoAction = specificVideoAction;
            else
                CurrentVideoAction = CurrentPlaylist.First();

            // The action's file is opened first, and only then does playback run over the action's
            // start-to-end range.
            await OpenVideo(CurrentVideoAction.VideoFilepath);
            VideoPlayer.Play(CurrentVideoAction.StartTime, CurrentVideoAction.EndTime);
        }

        /// <summary>
        /// Previews a whole source. When none of its actions is selected, it selects all of them,
        /// either every playlist that has filtered actions or all library actions through
        /// IsSelectedAll, and then plays the selection. An empty source does nothing, and an
        /// existing selection is kept as it is.
        /// </summary>
        public void PreviewSource(bool playlists)
        {
            var videoActions = SourceActions(playlists);
            if (videoActions.Count == 0)
            {
                return;
            }
            // Select all videos in source
            if (!videoActions.Any(c => c.IsSelected))
            {
                if (playlists)
                {							// also select all playlists
                    foreach (ActionPlaylistViewModel playlist in ActionPlaylists.Where(p => p.FilteredActions.Any()))
                    {
                        playlist.IsSelected = true;
                    }
                }
                else
                {
                    IsSelectedAll = true;
                }
            }
            PlaysPlaylists = playlists;

            // Start playback of selected video(s) from source
            if (PlayPlaylistCommand.CanExecute(null))
            {
                PlayPlaylistCommand.Execute(null);
            }
        }

        /// <summary>
        /// Next is allowed only while no next step is running, there are at least two actions to
        /// step through, and the current action is not the last one.
        /// </summary>
        private bool CanExecutePlaylistPlayNextAction(object parameter)
        {
            if (_playlistPlayNextDisabled)
                return false;

            List<Once.VideoAnalyser.UI.ViewModels.VideoActionViewModel> videoActions = SelectedToStepThrough();

            return videoActions.Count > 1 && videoActions[videoActions.Count - 1] != CurrentVideoAction;
        }
        /// <summary>
        /// Moves to the next action in the step list and wraps from the last to the first. An
        /// action missing from the list has index -1, so it moves to the first. For example, with 3
        /// actions and index 2, the new index is 0.
        /// </summary>
        private async void ExecutePlaylistPlayNextAction(object parameter)
        {
            List<Once.VideoAnalyser.UI.ViewModels.VideoActionViewModel> videoActions = SelectedToStepThrough();

            if (videoActions.Count == 0)
                return;

            int index = videoActions.IndexOf(CurrentVideoAction);
            int newIndex = (index >= videoActions.Count - 1 ? 0 : index + 1);

            // The command is disabled while the next clip loads, so a repeated press cannot start
            // a second move. It is enabled again after playback starts.
            _playlistPlayNextDisabled = true;
            PlaylistPlayNextActionCommand.RaiseCanExecuteChanged();

            // The old path is read before CurrentVideoAction changes, so the old and new sources
            // can be compared.
            string? currentVideoFilepath = CurrentVideoAction?.VideoFilepath;
            CurrentVideoAction = videoActions[newIndex];
            // The file is reopened only when the source changes. Clips from the same file reuse
            // the open player, which avoids a reload. When there is no previous path, the file is
            // opened.
            if (string.IsNullOrEmpty(currentVideoFilepath) || currentVideoFilepath != CurrentVideoAction.VideoFilepath)
            {
                await OpenVideo(CurrentVideoAction.VideoFilepath);
            }
            else
            {
                PrepareForSameSourceClip();
            }
            VideoPlayer.Play(CurrentVideoAction.StartTime, CurrentVideoAction.EndTime);

            _playlistPlayNextDisabled = false;
            PlaylistPlayNextActionCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Previous is allowed only while no previous step is running, there are at least two
        /// actions, and the current action is not the first.
        /// </summary>
        private bool CanExecutePlaylistPlayPreviousAction(object parameter)
        {
            if (_playlistPlayPreviousDisabled)
                return false;

            List<Once.VideoAnalyser.UI.ViewModels.VideoActionViewModel> videoActions = SelectedToStepThrough();

            return videoActions.Count > 1 && videoActions[0] != CurrentVideoAction;
        }
        /// <summary>
        /// Moves back one action without wrapping. An action missing from the list, or one that is
        /// already first, leaves everything unchanged.
        /// </summary>
        private async void ExecutePlaylistPlayPreviousAction(object parameter)
        {
            List<Once.VideoAnalyser.UI.ViewModels.VideoActionViewModel> videoActions = SelectedToStepThrough();

            int index = videoActions.IndexOf(CurrentVideoAction);
            if (index == -1)
                return;

            if (index == 0)
                return;

            _playlistPlayPreviousDisabled = true;
            PlaylistPlayPreviousActionCommand.RaiseCanExecuteChanged();

            string? currenVideoFilepath = CurrentVideoAction?.VideoFilepath;
            CurrentVideoAction = videoActions[index - 1];
            // The file is reopened only when a previous path exists and differs from the new one.
            // With no previous path, the same-source preparation runs instead.
            if (!string.IsNullOrEmpty(currenVideoFilepath) && currenVideoFilepath != CurrentVideoAction.VideoFilepath)
            {
                await OpenVideo(CurrentVideoAction.VideoFilepath);
            }
            else
            {
                PrepareForSameSourceClip();
            }
            VideoPlayer.Play(CurrentVideoAction.StartTime, CurrentVideoAction.EndTime);

            _playlistPlayPreviousDisabled = false;
            PlaylistPlayPreviousActionCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Callback consulted before the play toggle resumes playback. Returning true cancels the resume.
        /// </summary>
        public Func<bool>? PlayToggleInterceptor { get; set; }

        /// <summary>
        /// Set by the drawing-layer view to report whether playback is currently running.
        /// </summary>
        public Func<bool>? IsPlayheadPlaying { get; set; }

        /// <summary>
        /// Re-raise the play-state PropertyChangedEvents so the play/pause glyph is refreshed.
        /// </summary>
        public void NotifyPlayheadChanged()
        {
            OnPropertyChanged(nameof(IsVideoPlaying));
            OnPropertyChanged(nameof(PlayPauseToolTip));
        }

        /// <summary>
        /// Toggles between play and pause. If the action editor is open, it is first hidden and the
        /// slider is shown again.
        /// </summary>
        private void ExecuteVideoPlayerTogglePlay(object parameter)
        {
            if (IsEditVideoActionVisible)
            {
                IsEditVideoActionVisible = false;
                IsVideoSliderVisible = true;
            }

            VideoPlayerState state = VideoPlayer.GetCurrentState();

            // The player reports ENDED once a range is reached. Only treat the playhead as past
            // the range end when it lies at least one frame beyond it.
            bool isPastActionEnd = false;
            if (state == VideoPlayerState.ENDED)
            {
                double framerate = VideoPlayer.GetFramerate();
                // The one-frame tolerance is 1/framerate seconds, for example 0.04 at 25 fps. A
                // framerate of 0 passes 0.
                isPastActionEnd = PauseController.PastActionEnd(
                    CurrentVideoTime, CurrentVideoEndTime, framerate > 0 ? 1 / framerate : 0);
            }

            // Give the drawing-layer view a chance to cancel the resume (Q-during-write rule).
            // Bypass when ENDED + past end — that path always wants to loop the range regardless.
            if (!isPastActionEnd && (PlayToggleInterceptor?.Invoke() ?? false))
                return;

            // Paused or stopped within 0.05 s of the range end restarts the range from its start,
            // so pressing play at the end loops. Otherwise playback resumes at the current time.
            // PLAYING pauses, and ENDED always replays the range.
            switch (state)
            {
                case VideoPlayerState.PAUSED:
                case VideoPlayerState.STOPPED:
                    // CurrentVideoAction.EndTime appears to be rounded to 6dp but CurrentVideoTime
                    // is genuine (and rounded to 15-digits). Tiny tolerance covers the gap.
                    if (CurrentVideoTime > CurrentVideoEndTime - 0.05)
                        VideoPlayer.Play(CurrentVideoStartTime, CurrentVideoEndTime);
                    else
                        VideoPlayer.Play();
                    break;
                case VideoPlayerState.PLAYING:
                    VideoPlayer.Pause();
                    break;
                case VideoPlayerState.ENDED:
                    VideoPlayer.Play(CurrentVideoStartTime, CurrentVideoEndTime);
                    break;
            }
        }

        /// <summary>
        /// Seeks back by the parameter in seconds, which may be a double, a float or an
        /// invariant-culture string. Any other type, or a string that fails to parse, gives 0 and
        /// so no move. The result never goes before the action's start, so time 12.0 with step 5
        /// and start 10 gives 10.
        /// </summary>
        private void ExecuteVideoPlayerStepBackward(object parameter)
        { 
            double number = 0.0;
            if (parameter is double || parameter is float)
                number = Convert.ToDouble(parameter);
            if (parameter is string)
                double.TryParse((string)parameter, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number);

            double result = Math.Max(CurrentVideoTime - number, CurrentVideoAction.StartTime);

            // The programmatic SetCurrentTime below doesn't fire the slider's ValueChanged, so set
            // the drag flag ourselves.
            DCC?.PlayerSliderSeek();
            VideoPlayer.SetCurrentTime(result);
        }

        /// <summary>
        /// Pauses if playing, then steps back by at least 1.2 frame durations when a file is open
        /// and its framerate is known. At 25 fps that minimum is 0.048 s, so a requested 0.01
        /// becomes 0.048. The result is clamped at the action's start.
        /// </summary>
        private void ExecuteVideoPlayerFrameStepBackward(object parameter)
        {
            if (VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
                VideoPlayer.Pause();

            double step = 0.0;
            if (parameter is double || parameter is float)
                step = Convert.ToDouble(parameter);
            if (parameter is string)
                double.TryParse((string)parameter, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out step);

            if (VideoPlayer.IsOpen() && VideoPlayer.GetFramerate() > 0 && step < (1.2 / VideoPlayer.GetFramerate()))
                step = 1.2 / VideoPlayer.GetFramerate();

            VideoPlayer.SetCurrentTime(Math.Max(CurrentVideoTime - step, CurrentVideoAction.StartTime));
        }

        /// <summary>
        /// Works like the backward step but adds the parsed amount and clamps at the action's end,
        /// so time 58 with step 5 and end 60 gives 60.
        /// </summary>
        private void ExecuteVideoPlayerStepForward(object parameter)
        {
            double number = 0.0;
            if (parameter is double || parameter is float)
                number = Convert.ToDouble(parameter);
            if (parameter is string)
                double.TryParse((string)parameter, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number);

            double result = Math.Min(CurrentVideoTime + number, CurrentVideoAction.EndTime);

            DCC?.PlayerSliderSeek();
            VideoPlayer.SetCurrentTime(result);
        }

        /// <summary>
        /// Unlike the backward frame step, this enforces no minimum step, so a missing or zero
        /// parameter only pauses.
        /// </summary>
        private void ExecuteVideoPlayerFrameStepForward(object parameter)
        {
            if (VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
                VideoPlayer.Pause();

            double step = 0.0;
            if (parameter is double || parameter is float)
                step = Convert.ToDouble(parameter);
            if (parameter is string)
                double.TryParse((string)parameter, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out step);

            VideoPlayer.SetCurrentTime(Math.Min(CurrentVideoTime + step, CurrentVideoAction.EndTime));
        }

        /// <summary>
        /// Sets the video player speed from either explicit values, or the relative up/down speed directions.
        /// </summary>
        /// <param name="parameter">The requested video speed. Can either be "-1", "1", or an absolute speed value.</param>
        private void ExecuteVideoPlayerSetVideoSpeed(object parameter)
        {
            double videoSpeed;
            if (parameter is string)
            {
                string paramText = parameter as string;

                // IndexOf gives -1 when the current speed is not in the list. Then front and back
                // are both 0, so either direction jumps to the first listed speed. With speeds
                // 0.25, 0.5, 1 and 2 and a current speed of 1, "-1" gives 0.5 and any other string
                // gives 2. At 2, a faster request stays at 2.
                int index = AvailableVideoSpeedValues.IndexOf(VideoPlayerSpeed);
                int front = Math.Max(0, index - 1);               // don't reduce speed below the slowest available value
                int back = Math.Min(AvailableVideoSpeedValues.Count - 1, index + 1);   // don't increase speed above the fastest available value

                if (paramText == "-1")
                {
                    VideoPlayerSpeed = AvailableVideoSpeedValues[front];
                }
                else
                {
                    VideoPlayerSpeed = AvailableVideoSpeedValues[back];
                }
            }
            else
            {
                // A non-string parameter is unboxed as a double, so only a boxed double is
                // accepted here; a boxed float or int throws InvalidCastException.
                videoSpeed = (double)parameter;
                VideoPlayerSpeed = videoSpeed;
            }
        }

        /// <summary>
        /// Good and bad cannot both be set. Turning good on clears bad, while turning good off
        /// leaves bad as it was, and the change is saved at once.
        /// </summary>
        private void ExecuteVideoActionToggleIsGood(object parameter)
        {
            VideoActionViewModel videoActionViewModel = (parameter as VideoActionViewModel)!;
            videoActionViewModel.IsGood = !videoActionViewModel.IsGood;
            if (videoActionViewModel.IsGood)
            {
                videoActionViewModel.IsBad = false;
            }
            SaveChanges();
        }
        /// <summary>
        /// Same rule in reverse: turning bad on clears good, and the change is saved at once.
        /// </summary>
        private void ExecuteVideoActionToggleIsBad(object parameter)
        {
            VideoActionViewModel videoActionViewModel = (parameter as VideoActionViewModel)!;
            videoActionViewModel.IsBad = !videoActionViewModel.IsBad;
            if (videoActionViewModel.IsBad)
            {
                videoActionViewModel.IsGood = false;
            }
            SaveChanges();
        }
        /// <summary>
        /// A parameter that is not an action is ignored, and favourite is set independently of good
        /// and bad.
        /// </summary>
        private void ExecuteVideoActionToggleIsFavorite(object parameter)
        {
            if (parameter is VideoActionViewModel videoActionViewModel)
            {
                videoActionViewModel.IsFavorite = !videoActionViewModel.IsFavorite;
                SaveChanges();
            }
        }
        /// <summary>
        /// Plays a single action on its own: the playlist becomes just that action, unlike
        /// ExecutePlayPlaylist, which gathers every selected action.
        /// </summary>
        private void ExecuteVideoActionPlay(object parameter)
        {
            if (parameter is not VideoActionViewModel videoActionViewModel)
                return;
            PlaysPlaylists = IsPlaylistClip(videoActionViewModel);
            CurrentPlaylist = new() { videoActionViewModel };
            CurrentVideoAction = CurrentPlaylist.First();
            PlayCurrentVideoAction();
        }
        #endregion // Actions
    }
}

/*
 * Handles the draw view's video export, deleting an action's drawings, creating an action playlist
 * and adding video actions made from file paths. For export, it builds an options dialog model and
 * a VideoExportManager, wires the manager's progress reports into the shared
 * ProgressDialogViewModel, and hands that view model a save-path callback and a local export
 * function to run. When the dialog reports Completed, it copies the dialog's choices into the
 * current configuration and saves it. While exporting, the overlay settings of the sorted actions
 * follow the dialog. After a successful export they are set again from this view model's
 * action-video flags. The playlist and path handlers end the same way: they rebuild the filtered
 * action view and call SaveChanges.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Once.VideoAnalyser.Communication.Mobile.Uploaders;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.GoogleAnalytics;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Dialogs.Common;
using Once.VideoAnalyser.UI.Dialogs.ExportOptions;
using Once.VideoAnalyser.UI.Dialogs.ExportAnalysisVideo;
using Once.VideoAnalyser.UI.Dialogs.NewActionPlaylist;
using Once.VideoAnalyser.UI.DrawingSymbols.Migration;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.VideoManager;
using Once.VideoAnalyser.VideoManager.ExportAPI;

namespace Once.VideoAnalyser.UI.Views.Draw
{
    public partial class DrawViewModel : ViewModelBase
    {
        /// <summary>
        /// The parameter "drawings" turns on the drawings flag passed to Export, and "NormalExport"
        /// picks which exported flag is stored. Any other value, null included, is stored as a
        /// drawn-elements export.
        /// </summary>
        async void BtnExport_Click(object parameter)
        {
            // The dialog opens with cloud upload unselected and the export type preset to enum
            // value 2.
            var vm = new ExportOptionsDialogViewModel()
            {
                ExportType = (VideoExportType)2,
                IsUploadToCloudOptionSelected = false
            };

            var vem = new VideoExportManager(new IExportAPI(), new CloudNotesUploader());

            // This runs on every progress report. A value of 0 switches the title to uploading.
            // The link fields are filled only once the manager holds a non-empty generated token;
            // otherwise they are blanked so no link shows without a token.
            vem.ProgressChanged += (o, e) =>
               {
                   if (e == 0)
                   {
                       ProgressDialogViewModel.ProgressTitle = Labels.GetLabel("VideoExportProgressDialog_UploadingVideo");
                   }

                   if (!string.IsNullOrEmpty(vem.generatedToken))
                   {
                       // The progress value itself, cast to int, is written into ExportType.
                       ProgressDialogViewModel.ExportType = (int)e;
                       ProgressDialogViewModel.URLGenerated = vem.generatedURL;
                       ProgressDialogViewModel.ShortLink = vem.shortLink;
                   }
                   else
                   {
                       ProgressDialogViewModel.ExportOptionsDialog_DisplayedTextForLinkShare = string.Empty;
                       ProgressDialogViewModel.URLGenerated = string.Empty;
                       ProgressDialogViewModel.ShortLink = string.Empty;
                   }
               };

            // The save-dialog lambda passed to the progress dialog assigns filepath, and
            // ExportProcessFunc reads it through the same closure, so the export uses whatever
            // path that lambda last stored.
            var filepath = string.Empty;
            // Start values only; bitrate and frame rate are read again from the dialog when the
            // export runs, and the overlay flags are read live.
            var bitrate = vm.Bitrate;
            var framerateDouble = vm.Framerate;

            // Runs under the progress dialog's cancellation token. If cancellation was already
            // requested, it returns before any overlay setting is touched.
            async Task ExportProcessFunc(CancellationToken cancellationToken)
            {
                if (cancellationToken.IsCancellationRequested) return;

                // Reading these again means the Codec saved after completion comes from the
                // bitrate actually used for this export.
                bitrate = vm.Bitrate;
                framerateDouble = vm.Framerate;

                ProgressDialogViewModel.ProgressTitle = Labels.GetLabel("VideoExportProgressDialog_ExportingVideo");

                // Each action is reset first and then given the dialog's five include flags, so
                // every sorted action carries this run's overlay choices.
                foreach (var item in vm.SortedActionList)
                {
                    item.ResetOverlaySettings();
                }

                foreach (var item in vm.SortedActionList)
                {
                    item.IncludeActionName = vm.IncludeActionName;
                    item.IncludeActionNumber = vm.IncludeActionNumber;
                    item.IncludeCategoryName = vm.IncludeCategoryName;
                    item.IncludeNotes = vm.IncludeNotes;
                    item.IncludeLabels = vm.IncludeLabels;
                }

                await Task.Delay(100);

                try
                {
                    // Export gets a copy of the sorted list. The message-box callback shows the
                    // box directly on the UI thread and otherwise marshals to it. An empty action
                    // is passed as the other callback.
                    await Export(vm.SortedActionList.ToList(), vem, vm.ExportType, filepath, bitrate, vm.IsUploadToCloudOptionSelected, framerateDouble, this, async (title, message) =>
                    {
                        if (Dispatcher.UIThread.CheckAccess())
                        {
                            await DialogService.ShowOkMessageBox(title, message);
                        }
                        else
                        {
                            await Dispatcher.UIThread.InvokeAsync(async () => await DialogService.ShowOkMessageBox(title, message));
                        }
                    }, () => { }, parameter as string == "drawings", vm.CopyAudioIfAvailable, cancellationToken);
                }
                finally
                {
                    // The manager is disposed whether Export finishes, throws or is cancelled. An
                    // exception still propagates, so the restore loop below runs only after a
                    // normal return.
                    vem.Dispose();
                }

                // Overlays are restored from this view model's action-video settings when remarks
                // are enabled, and cleared otherwise. Note that labels come from this view model's
                // IncludeLabels, not from the dialog's.
                foreach (var item in vm.SortedActionList)
                {
                    if (IsActionVideoRemarkEnabled)
                    {
                        item.SetOverlaySettings(IncludeActionVideoCategoryName, IncludeActionVideoActionName, IncludeActionVideoNote, IncludeLabels, IncludeActionVideoActionNumber);
                    }
                    else
                    {
                        item.ResetOverlaySettings();
                    }
                }
            }

            // The save-path callback blocks on the file dialog through .Result and stores its
            // local path, which is null if the dialog result is null. The returned state selects
            // which of the branches below runs.
            var status = await ProgressDialogViewModel.ShowExportOptionsDialogViewModel_ProcessFilePathAsync(vm, dialogType => filepath = DialogService.ShowSaveFileDialog(dialogType).Result?.LocalPath, ExportProcessFunc);

            // store values only if the export process was not cancelled

            if (status == StateProgressDialog.Completed)
            {
                // Only the Completed branch writes configuration. Faulted and Canceled just send
                // analytics.
                AnalyticsProvider.Instance.SendEvent("BtnExport", "Play Draw Video Success", ExportOptionsDialogViewModel.GetExportTypeString(vm.ExportType), true);

                AnalysisService.GetCurrentConfiguration().IncludeActionNumber = vm.IncludeActionNumber;
                AnalysisService.GetCurrentConfiguration().IncludeActionName = vm.IncludeActionName;
                AnalysisService.GetCurrentConfiguration().IncludeCategoryName = vm.IncludeCategoryName;
                AnalysisService.GetCurrentConfiguration().IncludeActionVideoActionNumber = vm.IncludeActionVideoActionNumber;
                AnalysisService.GetCurrentConfiguration().IncludeActionVideoActionName = vm.IncludeActionVideoActionName;
                AnalysisService.GetCurrentConfiguration().IncludeActionVideoCategoryName = vm.IncludeActionVideoCategoryName;
                AnalysisService.GetCurrentConfiguration().IncludeNotes = vm.IncludeNotes;
                AnalysisService.GetCurrentConfiguration().IncludeActionVideoNote = vm.IncludeActionVideoNote;
                AnalysisService.GetCurrentConfiguration().IncludeLabels = vm.IncludeLabels;
                // The codec is taken from the bitrate read when the export ran.
                AnalysisService.GetCurrentConfiguration().Codec = bitrate.Codec;

                // save exported elements state
                if (parameter as string == "NormalExport")
                {
                    AnalysisService.GetCurrentConfiguration().DrawnElementsVideoExported = false;
                    AnalysisService.GetCurrentConfiguration().VideoExported = true;
                }
                else
                {
                    AnalysisService.GetCurrentConfiguration().DrawnElementsVideoExported = true;
                    AnalysisService.GetCurrentConfiguration().VideoExported = false;
                }

                // This uses this view model's IsActionVideoRemarkEnabled, read before the dialog's
                // value is stored in the configuration below.
                AnalysisService.KeyViewModel.LastVideoExportSuccessfull = !IsActionVideoRemarkEnabled;

                if (vm.LinkShared)
                {
                    AnalyticsProvider.Instance.SendEvent("BtnExport", "Upload Video Success");
                    AnalysisService.KeyViewModel.IsAlreadyOpened = false;
                }

                AnalysisService.GetCurrentConfiguration().IsActionVideoRemarkEnabled = vm.IsActionVideoRemarkEnabled;

                // persist changes
                AnalysisService.Save();
            }
            else if (status == StateProgressDialog.Faulted)
            {
                // LinkShared is sent as the text "True" or "False"; nothing is saved.
                AnalyticsProvider.Instance.SendEvent("BtnExport", "Play Draw Video Failed", vm.LinkShared ? "True" : "False", true);
            }
            else if (status == StateProgressDialog.Canceled)
            {
                AnalyticsProvider.Instance.SendEvent("BtnExport", "Play Draw Video Interrupted", vm.LinkShared ? "True" : "False", true);
            }
        }

        /// <summary>
        /// After confirmation it first tries the new-format clear through DCC. If that does not
        /// return true, including when DCC is null, it clears the old document store and saves, and
        /// reloads the new document only when the cleared action is the one currently shown. The
        /// list refresh is posted to the UI thread in both cases.
        /// </summary>
        private async Task DeleteAllPreference(DBVideoAction action)
        {
            if (await DialogService.ShowYesNoDialog(Labels.GetLabel("PreviewDeleteDrawingConfirm")))
            {
                if (DCC?.ClearDocumentNew(action) != true)
                {
                    // old - old support for old drawings
                    ActionDocument.Clear(action);
                    SaveChanges();

                    // A reference comparison, so only the same instance as the current action
                    // triggers a reload.
                    if (ReferenceEquals(action, CurrentVideoAction?.DBVideoAction))
                    {
                        DCC?.ReloadDocumentNew();
                    }
                }

                Dispatcher.UIThread.Post(() =>
                {
                    ResetFilteredActions();
                    RefreshActions();
                });
            }
        }

        /// <summary>
        /// The playlist is made only when the dialog returns non-null, and its filter is taken from
        /// ActionFilterPredicate(true). A VideoActionViewModel parameter adds that one action and
        /// closes its context menu; "Selected" adds every selected filtered action; null adds
        /// nothing. SaveChanges runs whenever a playlist was created.
        /// </summary>
        private async void BtnCreateActionPlaylist_Click(object parameter)
        {
            var vm = new NewActionPlaylistDialogViewModel(Labels.GetLabel("SearchCriteria_Filter_Name"));

            var result = await DialogService.ShowNewActionPlaylistDialog(vm);

            if (result != null)
            {
                var actionPlaylist = new ActionPlaylistViewModel(vm.PlaylistName)
                {
                    ActionFilter = ActionFilterPredicate(true),
                    PauseVideoPlayer = () =>
                    {
                        // action playlist playlist mode can disturb normal mode when active
                        if (VideoPlayer != null && VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
                        {
                            VideoPlayer.Pause();
                        }
                    }
                };

                AddActionPlaylistToAnalisys(actionPlaylist);

                // for single video actions
                if (parameter != null)
                {
                    if (parameter is VideoActionViewModel)
                    {
                        var vavm = parameter as VideoActionViewModel;
                        vavm.ContextMenuOpened = false;
                        actionPlaylist.AddVideoActionToPlaylist(vavm);
                    }

                    if (parameter is string && parameter as string == "Selected")
                    {
                        var actions = FilteredActions.Where(a => a.IsSelected).ToList();

                        if (actions != null && actions.Count > 0)
                        {
                            actionPlaylist.AddVideoActionsToPlaylist(actions);
                        }
                    }
                }

                SaveChanges();
            }
        }

        internal async Task CreateActionsFromPaths(string[] paths, ActionType? overrideActionType = null, ActionGroupNode node = null, string overrideActionName = null)
        {
            var vavms = await CreateVideoActionsFromPathsAsync(paths);

            if (vavms != null && vavms.Count > 0)
            {
                // The first non-null value wins: the override, then the node's type, then the type
                // of the node's first action. With no override and a null node, the result is
                // ActionType.Other.
                var actionType = overrideActionType ?? node?.ActionType ?? node?.Actions?.FirstOrDefault()?.ActionType ?? ActionType.Other;
                // With no override and no first action, actionName is null and each action keeps
                // its own name.
                var actionName = overrideActionName ?? node?.Actions?.FirstOrDefault()?.ActionName;

                foreach (var item in vavms)
                {
                    item.DBVideoAction.ActionType = actionType;

                    if (actionName != null)
                    {
                        item.DBVideoAction.ActionName = actionName;
                    }

                    // Each new action is selected, subscribed to property changes, and added to
                    // both the view's list and the analysis model. The view state is rebuilt once
                    // after the loop and saved, and nothing happens when no actions were created.
                    item.IsSelected = true;
                    item.PropertyChanged += Vavm_PropertyChanged;
                    Actions.Add(item);
                    Analysis.VideoActions.Add(item.DBVideoAction);
                }

                ResetFilteredActions();
                RefreshActions();
                ClearPlayerList();
                ResetActionGroupsForFilter();

                SaveChanges();
            }
        }
    }
}

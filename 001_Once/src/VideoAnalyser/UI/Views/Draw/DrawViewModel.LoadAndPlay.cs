using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Infrastructure.Statistics;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.VideoPlayer;
using Once.VideoAnalyser.VideoManager;

namespace Once.VideoAnalyser.UI.Views.Draw;

/// <summary>
/// Loading an analysis into the view, saving, opening and playing clips, and the playlist
/// edits the view's drag and drop asks for.
/// </summary>
public partial class DrawViewModel : ViewModelBase
{
    /// <summary>Raised whenever another clip becomes the current one.</summary>
    public event EventHandler CurrentVideoActionChanged;

    /// <summary>Disposed when the view closes: the view's own teardown.</summary>
    public IDisposable DisposableBeforeClosing { get; set; }

    /// <summary>The date range of the favourite marks filter in the extra options.</summary>
    public DateTimeOffset? FavMarksFromDate { get; set; }
    public DateTimeOffset? FavMarksToDate { get; set; }

    private static readonly string[] SharedAccentColorNames = { "OnceColor-Green", "OnceColor-Blue", "OnceColor-Orange", "OnceColor-Red", "OnceColor-Yellow" };
    private int sharedAccentColorIndex = -1;

    /// <summary>The accent colour the next new playlist is shown with.</summary>
    public string SharedAccentColorName { get; set; } = SharedAccentColorNames[0];

    public string NextSharedAccentColorName()
    {
        sharedAccentColorIndex = (sharedAccentColorIndex + 1) % SharedAccentColorNames.Length;
        return SharedAccentColorNames[sharedAccentColorIndex];
    }

    /// <summary>The clips shown on the seek bar as markers.</summary>
    public IEnumerable<VideoActionViewModel> VideoActionsListCollection => FilteredActions ?? Enumerable.Empty<VideoActionViewModel>();

    /// <summary>
    /// Parameters are the analysis, optionally followed by the clip to open first (as the live
    /// analysis passes them); a view type or none means the view is returned to.
    /// </summary>
    public override void OnNavigatedTo(object parameters = null)
    {
        var list = parameters as IEnumerable<object> ?? (parameters != null ? new[] { parameters } : Array.Empty<object>());
        var analysis = list.OfType<DBVideoAnalysis>().FirstOrDefault();
        if (analysis == null)
        {
            return;
        }

        if (!ReferenceEquals(analysis, Analysis))
        {
            actions = null;
            actionPlaylists = null;
            Analysis = analysis;
            ResetFilteredActions();
            ClearPlayerList();
            ResetActionGroupsForFilter();
            RefreshActions();
            UpdatePlaylists();
            OnPropertyChanged(nameof(Actions));
        }

        var start = list.OfType<VideoActionViewModel>().FirstOrDefault();
        var clip = start == null ? Actions?.FirstOrDefault() : Actions?.FirstOrDefault(a => a.DBVideoAction == start.DBVideoAction) ?? start;
        if (clip != null)
        {
            ShowClip(clip);
        }
    }

    /// <summary>Makes the clip the current one and parks the video at its start.</summary>
    private async void ShowClip(VideoActionViewModel clip)
    {
        CurrentPlaylist = new List<VideoActionViewModel> { clip };
        CurrentVideoAction = clip;
        await OpenVideo(clip.VideoFilepath);
        // Playing the clip's window and pausing at once leaves the player parked on its first frame.
        VideoPlayer.Play(clip.StartTime, clip.EndTime, null, null, () => VideoPlayer.Pause(null));
    }

    /// <summary>Leaving the view: its teardown runs and the video is closed.</summary>
    public override void Dispose()
    {
        DisposableBeforeClosing?.Dispose();
        DisposableBeforeClosing = null;
        OtherCleanUp?.Invoke();
        videoPlayer?.CloseVideo();
    }

    /// <summary>The clips of the current source: the playlists' while they play, else the action list's.</summary>
    public List<VideoActionViewModel> SourceActions() => SourceActions(PlaysPlaylists);

    /// <summary>The clip editor closed: the clip's new times are kept.</summary>
    public void ScissorsClosed()
    {
        SaveChanges();
        RefreshActions();
        OnPropertyChanged(nameof(CurrentVideoStartTime));
        OnPropertyChanged(nameof(CurrentVideoEndTime));
    }

    /// <summary>Once the editor has let go, the playhead lands inside the edited clip.</summary>
    public void ScissorsSnapped(VideoActionViewModel clip)
    {
        if (clip != null)
        {
            DCC?.ScissorsLand(clip.StartTime, clip.EndTime);
        }
    }

    /// <summary>The tool buttons take the colours of the selected tool again.</summary>
    private void ApplyToolbarColors() => OnPropertyChanged(nameof(SelectedDrawingToolCategory));

    /// <summary>An uploaded export's link joins the list of shared links the settings show.</summary>
    internal void SaveGeneratedLink(string url) => DAL.Repositories.AnalysisRepository.SaveGeneratedLink(url);

    private void RenameActionGroup(ActionGroupNode groupNode) => RenameActions(groupNode.GetAllActions().ToList(), groupNode.GetAllActions().FirstOrDefault()?.ActionName);

    private void RenameVideoAction(VideoActionViewModel videoAction) => RenameActions(new List<VideoActionViewModel> { videoAction }, videoAction.ActionName);

    /// <summary>Asks for a name and gives it to the actions.</summary>
    private async void RenameActions(List<VideoActionViewModel> renamed, string currentName)
    {
        if (renamed.Count == 0)
        {
            return;
        }

        var dialog = new Dialogs.EditPlaylistName.EditPlaylistNameDialogViewModel { PlaylistName = currentName };
        if (await DialogService.ShowEditPlaylistNameDialog(dialog) == null || string.IsNullOrWhiteSpace(dialog.PlaylistName))
        {
            return;
        }

        foreach (var action in renamed)
        {
            action.ActionName = dialog.PlaylistName.Trim();
        }
        SaveChanges();
        ResetFilteredActions();
        ResetActionGroupsForFilter();
        RefreshActions();
    }

    public void SaveChanges()
    {
        VideoAnalyserApplication.AnalysisRepo?.SaveAll();
    }

    /// <summary>Rebuilds the grouped action list and the playlists' filtered clips.</summary>
    public void RefreshActions()
    {
        actionGroups = null;
        OnPropertyChanged(nameof(ActionGroups));
        OnPropertyChanged(nameof(FilteredActions));
        OnPropertyChanged(nameof(VideoActionsListCollection));
        RefreshPlaylistFilters();
    }

    public void RefreshRemarkVisibility() => OnPropertyChanged(nameof(IsNoteContainerVisible));

    public static bool IsPlaylistClip(VideoActionViewModel action) => action?.DBVideoAction?.Playlist != null;

    private void Vavm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(VideoActionViewModel.IsSelected))
        {
            OnPropertyChanged(nameof(IsSelectedAll));
            AddSelectedVideoActionToPlaylistCommand?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Opens a clip's source; an empty path means the analysis video.</summary>
    private async Task OpenVideo(string source)
    {
        if (string.IsNullOrEmpty(source))
        {
            source = Analysis?.VideoFilePath;
        }

        Interlocked.Increment(ref openEpoch);
        linkSourceProducedFrame = false;
        Interlocked.Exchange(ref zeroFrameEndedRetries, 0);
        CurrentVideoFilepath = source;
        await VideoPlayer.OpenVideo(source);
        if (VideoPlayer.IsOpen())
        {
            OnVideoPlayerReady?.Invoke();
        }
    }

    /// <summary>A clip of the open source starts: its retry count starts afresh.</summary>
    private void PrepareForSameSourceClip()
    {
        Interlocked.Exchange(ref zeroFrameEndedRetries, 0);
    }

    public async void PlayCurrentVideoAction(bool showDrawings = true)
    {
        var clip = CurrentVideoAction;
        if (clip == null)
        {
            return;
        }

        ShowDrawingsDuringPlay = showDrawings;
        string source = string.IsNullOrEmpty(clip.VideoFilepath) ? Analysis?.VideoFilePath : clip.VideoFilepath;
        if (source != CurrentVideoFilepath || !VideoPlayer.IsOpen())
        {
            await OpenVideo(source);
        }
        else
        {
            PrepareForSameSourceClip();
        }

        VideoPlayer.Play(clip.StartTime, clip.EndTime);
    }

    public void SeekToActionPosition(double seconds)
    {
        var clip = FilteredActions?.FirstOrDefault(a => a.StartTime <= seconds && seconds <= a.EndTime);
        if (clip != null && clip != CurrentVideoAction)
        {
            CurrentVideoAction = clip;
        }

        VideoPlayerSetTime(seconds);
    }

    private bool TryBeginLinkRecovery()
    {
        return linkRecovery.TryBegin(async stillCurrent =>
        {
            int ticket = Volatile.Read(ref openEpoch);
            VideoPlayer.CloseVideo();
            if (stillCurrent())
            {
                await OpenVideo(CurrentVideoFilepath);
            }
            if (!VideoPlayer.IsOpen() && ticket + 1 == Volatile.Read(ref openEpoch))
            {
                VideoPlayer.CloseVideo();
            }
        }, status => Logger.LogInfo(status), msg => Logger.LogInfo(msg));
    }

    /// <summary>Tells the user once that a link could not be opened again, then leaves the view.</summary>
    private void ShowLinkRecoveryFailed(string failedPath, int ticket, bool goBack)
    {
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (!linkRecovery.IsCurrent(ticket))
            {
                return;
            }

            string resourceKey = Infrastructure.YtDlpManager.IsResolverInstalledFast
                ? "LinkRecovery_FailedContactSupport"
                : Infrastructure.YtDlpManager.MissingResolverMessageKey;
            await DialogService.ShowOkMessageBox(VideoAnalyserApplication.Name,
                string.Format(Labels.GetLabel(resourceKey), failedPath, Infrastructure.Resources.ResourceManager.GetLogPath()));
            if (goBack)
            {
                NavigationService.GoBack();
            }
        });
    }

    /// <summary>
    /// A clip ended without a frame: it is played again after a short delay, up to a cap; then a
    /// link is reopened and a local file stays as it is.
    /// </summary>
    private void HandleFramelessEnded()
    {
        if (linkRecovery.State == LinkOpenRecovery.Phase.Recovering)
        {
            return;
        }

        string source = CurrentVideoFilepath;
        bool isLink = !linkSourceProducedFrame && LinkOpenRecovery.IsRecoverableLink(source);
        int cap = isLink ? ZeroFrameRetryCapLink : ZeroFrameRetryCapLocal;
        if (Volatile.Read(ref zeroFrameEndedRetries) >= cap)
        {
            if (isLink && !TryBeginLinkRecovery() && linkRecovery.TryMarkReported(out int ticket))
            {
                ShowLinkRecoveryFailed(source, ticket, true);
            }
            return;
        }

        Interlocked.Increment(ref zeroFrameEndedRetries);
        var clip = CurrentVideoAction;
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            // A frame that came meanwhile (the held last frame) means the clip did show.
            if (clip != CurrentVideoAction || VideoPlayer.GetCurrentState() != VideoPlayerState.ENDED || VideoPlayer.CurrentPlaybackProducedFrame)
            {
                return;
            }
            VideoPlayer.Play(clip?.StartTime ?? 0, clip?.EndTime ?? 50000);
        });
    }

    private void AddNewActionPlaylist(string playlistName, bool addDescription)
    {
        var playlist = new ActionPlaylistViewModel(playlistName)
        {
            ActionFilter = ActionFilterPredicate(true),
            PauseVideoPlayer = () =>
            {
                if (VideoPlayer != null && VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
                {
                    VideoPlayer.Pause();
                }
            }
        };
        AddActionPlaylistToAnalisys(playlist);
    }

    public void ModifiedItem(object item)
    {
        SaveChanges();
    }

    /// <summary>A clip is copied into the playlist it is dropped on, before the clip it is dropped on.</summary>
    public void CopyActionToPlaylist(VideoActionViewModel action, object dropTarget)
    {
        var (playlist, index) = PlaylistAndIndexOf(dropTarget);
        if (action == null || playlist == null)
        {
            return;
        }

        playlist.AddVideoActionToPlaylist(action, false, index);
        PlaylistGotClip(playlist);
        SaveChanges();
        UpdatePlaylists();
    }

    /// <summary>A playlist clip moves within its playlist, or into another playlist.</summary>
    public void MovePlaylistItem(VideoActionViewModel action, object dropTarget)
    {
        var (playlist, index) = PlaylistAndIndexOf(dropTarget);
        var source = ActionPlaylists?.FirstOrDefault(p => p.Actions.Contains(action));
        if (action == null || playlist == null || source == null)
        {
            return;
        }

        if (source == playlist)
        {
            playlist.MoveActionToIndex(action, Math.Min(index ?? playlist.Actions.Count - 1, playlist.Actions.Count - 1));
        }
        else
        {
            source.RemoveAction(action);
            playlist.AddVideoActionToPlaylist(action, false, index);
            PlaylistGotClip(playlist);
        }

        SaveChanges();
        UpdatePlaylists();
    }

    /// <summary>The dragged playlist takes the place of the one it is dropped on.</summary>
    public void MovePlaylist(ActionPlaylistViewModel dragged, ActionPlaylistViewModel target)
    {
        if (dragged == null || target == null || dragged == target || ActionPlaylists == null)
        {
            return;
        }

        int from = ActionPlaylists.IndexOf(dragged);
        int to = ActionPlaylists.IndexOf(target);
        if (from < 0 || to < 0)
        {
            return;
        }

        ActionPlaylists.Move(from, to);
        Analysis.ActionPlaylists.Move(Analysis.ActionPlaylists.IndexOf(dragged.DBPlaylist), Analysis.ActionPlaylists.IndexOf(target.DBPlaylist));
        SaveChanges();
        UpdatePlaylists();
    }

    private (ActionPlaylistViewModel, int?) PlaylistAndIndexOf(object dropTarget)
    {
        if (dropTarget is ActionPlaylistViewModel playlist)
        {
            return (playlist, null);
        }

        if (dropTarget is VideoActionViewModel clip)
        {
            var owner = ActionPlaylists?.FirstOrDefault(p => p.Actions.Contains(clip));
            return (owner, owner?.Actions.IndexOf(clip));
        }

        return (null, null);
    }

    /// <summary>Asks for media files and makes one clip of each.</summary>
    private async Task<List<VideoActionViewModel>> PickAndCreateVideoActionsFromDiskAsync()
    {
        var paths = await DialogService.ShowOpenVideoDialog(Labels.GetLabel("ActionPlaylist_AddMediaFromDisk"), true);
        if (paths == null || paths.Length == 0)
        {
            return null;
        }

        return await CreateVideoActionsFromPathsAsync(paths);
    }

    /// <summary>
    /// One clip per readable media file, spanning the whole file (4 seconds for a picture);
    /// files whose length cannot be read are left out.
    /// </summary>
    public async Task<List<VideoActionViewModel>> CreateVideoActionsFromPathsAsync(string[] paths)
    {
        var created = new List<VideoActionViewModel>();
        if (paths == null || Analysis == null)
        {
            return created;
        }

        using var manager = new VideoExportManager();
        foreach (var path in paths.Where(p => !string.IsNullOrEmpty(p)))
        {
            bool ok;
            double duration;
            if (VideoExportManager.IsImageExtension(path))
            {
                (ok, duration) = (true, 4.0);
            }
            else
            {
                (ok, duration) = await manager.GetVideoDuration(path);
            }

            if (!ok)
            {
                Logger.LogInfo($"* Media skipped, its length could not be read: {path}");
                continue;
            }

            var action = new DBVideoAction
            {
                Id = Guid.NewGuid().ToString(),
                Analysis = Analysis,
                VideoFilepath = path,
                ActionName = Path.GetFileNameWithoutExtension(path),
                ActionType = ActionType.Other,
                StartTime = 0,
                EndTime = duration
            };
            created.Add(new VideoActionViewModel(action));
        }

        return created;
    }

    /// <summary>Writes the statistics of the shown actions, or of the playlists' clips, to a spreadsheet.</summary>
    public async void ExportPlaylistActionsStatistics(bool playlists)
    {
        var clips = SourceActions(playlists);
        if (clips.Count == 0)
        {
            return;
        }

        string fileName = await DialogService.ShowExportAnalysisStatisticsDialog(Analysis.Title);
        if (string.IsNullOrEmpty(fileName))
        {
            return;
        }

        // Copies in a stand-alone analysis, so the clips themselves keep their ids and owners.
        var playlistAnalysis = new DBVideoAnalysis { Title = Analysis.Title, ActionConfigurationId = Analysis.ActionConfigurationId };
        foreach (var clip in clips)
        {
            playlistAnalysis.VideoActions.Add(DBVideoAction.CreateCopy(clip.DBVideoAction, false));
        }
        new AnalysisStatistics().Create(playlistAnalysis).SaveAs(fileName);
    }
}

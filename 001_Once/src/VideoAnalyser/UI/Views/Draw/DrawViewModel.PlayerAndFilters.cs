/*
 * Exposes video player state, action filters and the lists of actions to play or step through for
 * the drawing view. Player properties wrap a VideoPlayer that is created on first use. Filter
 * setters either defer refiltering to ResetFilterTimer or, for FilterText and SetFilterInBulk,
 * rebuild groups, filtered actions and playlist filters at once. Play and step lists come from
 * FilteredActions or from all playlists' FilteredActions, narrowed to selected items. ActionGroups
 * builds a two-level tree from FilteredActions and caches it until it is found empty, and
 * HasDrawings caches symbol counts per drawing document.
 */
using System.Linq;
using StorageInterfaces;
using System.Collections.Generic;
using Avalonia.Controls;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.VideoPlayer;
using SkiaSharp;
using System.Runtime.CompilerServices;
using ReactiveUI;
using System;
using Once.Drawing.Serialization;

namespace Once.VideoAnalyser.UI.Views.Draw
{
    public partial class DrawViewModel : ViewModelBase
    {
        /// <summary>
        /// Refreshes the undo/redo flags and symbol presence, then makes the undo, redo and
        /// next/previous drawing commands re-query CanExecute so bound controls match the edited
        /// document.
        /// </summary>
        public void OnNativeDocumentChanged()
        {
            OnPropertyChanged(nameof(IsUndoEnabled));
            OnPropertyChanged(nameof(IsRedoEnabled));
            OnPropertyChanged(nameof(CurrentVideoActionHasDrawingSymbols));
            UndoSymbolOperationCommand.RaiseCanExecuteChanged();
            RedoSymbolOperationCommand.RaiseCanExecuteChanged();
            ShowNextVideoDrawingCommand.RaiseCanExecuteChanged();
            ShowPreviousVideoDrawingCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// If a DrawingDocument exists it alone decides, so a document with zero symbols returns
        /// false even when legacy DrawingElements are present.
        /// </summary>
        bool HasDrawings(DBVideoAction action)
        {
            // A drawing document, when present, decides; otherwise the legacy
            // DrawingElements do.
            bool legacy = action.DrawingElements != null && action.DrawingElements.Count > 0;
            if (action.DrawingDocument is not { } doc)
                return legacy;
            // An action's drawings are immutable while filtering, so each document is
            // counted from JSON once and cached against that document.
            if (!documentSymbolCounts.TryGetValue(doc, out var count))
            {
                // StrongBox wraps the int so the count can be held in the cache; a document with 3
                // symbols yields 3, so the method returns true.
                count = new StrongBox<int>(SymbolJson.SymbolCount(doc));
                documentSymbolCounts.AddOrUpdate(doc, count);
            }
            return count.Value > 0;
        }

        /// <summary>
        /// The setter only stores the value and raises no property change.
        /// </summary>
        public bool IsEditNodeVisible { get => isEditNodeVisible; set { isEditNodeVisible = value; } }
        /// <summary>
        /// Opening or closing the search dialog changes whether SearchVideoActionCommand can run,
        /// so its CanExecute is re-raised here.
        /// </summary>
        public bool IsSearchDialogVisible { get => isSearchDialogVisible; set { isSearchDialogVisible = value; SearchVideoActionCommand.RaiseCanExecuteChanged(); } }

        /// <summary>
        /// Needs a current action, a remark on it and remarks enabled; this computed value raises
        /// no notification of its own.
        /// </summary>
        public bool IsNoteContainerVisible => CurrentVideoAction != null && CurrentVideoAction.HasRemark && IsActionVideoRemarkEnabled;

        public Panel ModalContainer { get { return this.modalContainer; } }

        /// <summary>
        /// Mirrors the command's CanExecute with a null parameter, so the flag and the command
        /// never disagree.
        /// </summary>
        public bool IsAddSelectedActionsToPlaylistEnabled
        {
            get
            {
                return this.AddSelectedVideoActionToPlaylistCommand.CanExecute(null);
            }
        }

        /// <summary>
        /// The getter creates a player the first time it is read; the setter can replace that
        /// instance.
        /// </summary>
        public VideoPlayer.VideoPlayer VideoPlayer
        {
            get
            {
                if (videoPlayer == null)
                {
                    this.videoPlayer = new VideoPlayer.VideoPlayer();
                }
                return this.videoPlayer;
            }
            set
            {
                this.videoPlayer = value;
            }
        }

        /// <summary>
        /// Reads 0 when no action is current, and the same holds for the end time below.
        /// </summary>
        public double CurrentVideoStartTime
        {
            get
            {
                if (CurrentVideoAction == null) return 0;
                return CurrentVideoAction.StartTime;
            }
        }

        public double CurrentVideoEndTime
        {
            get
            {
                if (CurrentVideoAction == null) return 0;
                return CurrentVideoAction.EndTime;
            }
        }

        /// <summary>
        /// Exact double comparison skips notification when the same time is set again.
        /// </summary>
        public double CurrentVideoTime
        {
            get => currentVideoTime;
            set
            {
                if (currentVideoTime == value)
                {
                    return;
                }
                currentVideoTime = value;
                OnPropertyChanged(nameof(CurrentVideoTime));
            }
        }

        public string CurrentVideoFilepath
        {
            get => currentVideoFilepath;
            set
            {
                currentVideoFilepath = value;
                OnPropertyChanged(nameof(CurrentVideoFilepath));
            }
        }

        public SKPoint CurrentVideoSize
        {
            get => currentVideoSize;
            set
            {
                currentVideoSize = value;
                OnPropertyChanged(nameof(CurrentVideoSize));
            }
        }

        public void VideoPlayerSetTime(double time, Action onProcessed = null)
        {
            // Forwards the time and optional callback; the third argument is always passed as null
            // here.
            this.VideoPlayer.SetCurrentTime(time, onProcessed, null);
        }

        public bool IsVideoPlaying
        {
            get
            {
                if (this.VideoPlayer == null)
                {
                    return false;
                }

                // When IsPlayheadPlaying is unset the null-conditional yields null, and the
                // player's own state decides whether it counts as playing.
                var playhead = IsPlayheadPlaying?.Invoke();
                return playhead ?? this.VideoPlayer.GetCurrentState() == Infrastructure.Enums.VideoPlayerState.PLAYING;
            }
        }
        /// <summary>
        /// While playing, the tooltip offers pause; otherwise it offers play.
        /// </summary>
        public string PlayPauseToolTip => IsVideoPlaying
                ? Labels.GetLabel("VideoPlayer_ToolTip_PauseVideo")
                : Labels.GetLabel("VideoPlayer_ToolTip_PlayVideo");

        /// <summary>
        /// Every assignment, even of the same value, raises a change for all properties via a null
        /// name; the players filter below does the same.
        /// </summary>
        public bool IsActionsFilterOn
        {
            get => isActionsFilterOn;
            set
            {
                isActionsFilterOn = value;
                OnPropertyChanged(null);
            }
        }
        public bool IsPlayersFilterOn
        {
            get => isPlayersFilterOn;
            set
            {
                isPlayersFilterOn = value;
                OnPropertyChanged(null);
            }
        }

        /// <summary>
        /// Only a real change notifies and resets groups; refiltering is left to ResetFilterTimer,
        /// unlike FilterText and SetFilterInBulk. The bad, drawings, favorite and remark filters
        /// follow the same pattern.
        /// </summary>
        public bool IsGoodFilterOn
        {
            get => _isGoodFilterOn;
            set
            {
                if (_isGoodFilterOn != value)
                {
                    _isGoodFilterOn = value;
                    OnPropertyChanged(nameof(IsGoodFilterOn));
                    ResetActionGroupsForFilter();
                    ResetFilterTimer();
                }
            }
        }

        public bool IsBadFilterOn
        {
            get => _isBadFilterOn;
            set
            {
                if (_isBadFilterOn != value)
                {
                    _isBadFilterOn = value;
                    OnPropertyChanged(nameof(IsBadFilterOn));
                    ResetActionGroupsForFilter();
                    ResetFilterTimer();
                }
            }
        }

        public bool HasDrawingsFilterOn
        {
            get => _hasDrawingsFilterOn;
            set
            {
                if (_hasDrawingsFilterOn != value)
                {
                    _hasDrawingsFilterOn = value;
                    OnPropertyChanged(nameof(HasDrawingsFilterOn));
                    ResetActionGroupsForFilter();
                    ResetFilterTimer();
                }
            }
        }

        public bool IsFavoriteFilterOn
        {
            get => _isFavoriteFilterOn;
            set
            {
                if (_isFavoriteFilterOn != value)
                {
                    _isFavoriteFilterOn = value;
                    OnPropertyChanged(nameof(IsFavoriteFilterOn));
                    ResetActionGroupsForFilter();
                    ResetFilterTimer();
                }
            }
        }

        public bool IsRemarkFilterOn
        {
            get => _isRemarkFilterOn;
            set
            {
                if (_isRemarkFilterOn != value)
                {
                    _isRemarkFilterOn = value;
                    OnPropertyChanged(nameof(IsRemarkFilterOn));
                    ResetActionGroupsForFilter();
                    ResetFilterTimer();
                }
            }
        }

        /// <summary>
        /// Volume is read live from the player, and the setter pushes it to the player before
        /// notifying.
        /// </summary>
        public double VideoPlayerVolume
        {
            get
            {
                if (this.VideoPlayer == null)
                {
                    return 0;
                }
                return this.VideoPlayer.GetVolume();
            }
            set
            {
                if (this.VideoPlayer == null) return;
                this.VideoPlayer.SetVolume(value);
                OnPropertyChanged(nameof(VideoPlayerVolume));
            }
        }

        /// <summary>
        /// The speed is cached: when the cache is 0 and the player reports a positive speed, that
        /// speed is taken. Once nonzero, the cached value is returned without asking the player
        /// again, and only the setter changes it.
        /// </summary>
        public double VideoPlayerSpeed
        {
            get
            {
                if (this.VideoPlayer == null)
                {
                    videoPlayerSpeed = 0;
                }
                else if (this.videoPlayerSpeed == 0)
                {
                    if (this.VideoPlayer.GetSpeed() > 0)
                        this.videoPlayerSpeed = this.VideoPlayer.GetSpeed();
                }
                return this.videoPlayerSpeed;
            }
            set
            {
                if (this.VideoPlayer == null) return;
                this.VideoPlayer.SetSpeed(value);
                this.videoPlayerSpeed = value;
                OnPropertyChanged(nameof(VideoPlayerSpeed));
            }
        }

        /// <summary>
        /// With no DCC the lifted comparison of null with 0 is false, so no symbols are reported.
        /// </summary>
        public bool CurrentVideoActionHasDrawingSymbols => this.DCC?.DocumentNew().Item1.Count > 0;

        public bool PlaysPlaylists
        {
            get => _playsPlaylists;
            set
            {
                // Unchanged values return early; a change makes the playlist next/previous
                // commands re-query.
                if (value == _playsPlaylists) return;
                _playsPlaylists = value;
                OnPropertyChanged(nameof(PlaysPlaylists));
                PlaylistPlayNextActionCommand.RaiseCanExecuteChanged();
                PlaylistPlayPreviousActionCommand.RaiseCanExecuteChanged();
            }
        }

        public IEnumerable<VideoActionViewModel> PlayableActions
        {
            get
            {
                // Playlist clips are used only when playing playlists and at least one clip is
                // selected; otherwise FilteredActions is returned, even if it holds no selected
                // actions.
                if (PlaysPlaylists && ActionPlaylists != null)
                {
                    var clips = ActionPlaylists.SelectMany(p => p.FilteredActions).ToList();
                    if (clips.Any(c => c.IsSelected)) return clips;  
                }
                return FilteredActions;
            }
        }

        /// <summary>
        /// A null source becomes an empty list. With 5 actions of which 2 are selected the result
        /// is those 2, and with none selected it is all 5.
        /// </summary>
        public List<VideoActionViewModel> SourceActions(bool playlists)
        {
            List<VideoActionViewModel> actions;
            if (!playlists)
                actions = (FilteredActions?.ToList()) ?? new List<VideoActionViewModel>();
            else
                actions = (ActionPlaylists?.SelectMany(p => p.FilteredActions).ToList()) ?? new List<VideoActionViewModel>();
            var filtered = actions.Where(a => a.IsSelected).ToList();
            return filtered.Count > 0 ? filtered : actions;
        }

        public int SourcePlaylistCount()
        {
            // The hash set speeds lookup; a playlist counts once if any of its filtered clips is
            // in the source set.
            var clips = SourceActions(true).ToHashSet();
            return ActionPlaylists?.Count(p => p.FilteredActions.Any(clips.Contains)) ?? 0;
        }

        /// <summary>
        /// False when there are no playlists or none has a filtered clip.
        /// </summary>
        public bool HasPlaylistClips => (ActionPlaylists?.Any(p => p.FilteredActions.Any())) ?? false;

        /// <summary>
        /// Unlike SourceActions there is no fallback: when nothing is selected the list is empty.
        /// </summary>
        List<VideoActionViewModel> SelectedPlayableActions()
            => PlayableActions?.Where(a => a.IsSelected).ToList() ?? new List<VideoActionViewModel>();

        // next/previous follow the shown set: once clips from playlists play, stepping also
        // moves within their playlists
        List<VideoActionViewModel> SelectedToStepThrough()
            => IsPlaylistClip(CurrentVideoAction) ? SelectedSiblingsOf(CurrentVideoAction) : SelectedPlayableActions();

        List<VideoActionViewModel> SelectedSiblingsOf(VideoActionViewModel action)
        {
            // actions outside any playlist step through the plain player, not a playlist
            var source = IsPlaylistClip(action)
                ? ActionPlaylists?.SelectMany(p => p.FilteredActions)
                : FilteredActions;
            // Selected clips are gathered across all playlists, not only the one holding the
            // action; a null source gives an empty list.
            return source?.Where(a => a.IsSelected).ToList() ?? new List<VideoActionViewModel>();
        }

        // Apply a whole filter set at once without debouncing, so the results are
        // refreshed immediately.
        public void SetFilterInBulk(bool isGoodFilterOn, bool isBadFilterOn, bool isFavoritesFilterOn, bool isRemarkFilterOn, bool isHasDrawingsFilterOn, string filterText)
        {
            // Backing fields are written directly to bypass the setters, so no per-filter
            // notification or timer reset happens, and one refresh runs at the end only if
            // something differed.
            var changed = false;
            if (IsGoodFilterOn != isGoodFilterOn)
            {
                _isGoodFilterOn = isGoodFilterOn;
                changed = true;
            }
            if (IsBadFilterOn != isBadFilterOn)
            {
                _isBadFilterOn = isBadFilterOn;
                changed = true;
            }
            if (IsFavoriteFilterOn != isFavoritesFilterOn)
            {
                _isFavoriteFilterOn = isFavoritesFilterOn;
                changed = true;
            }
            if (IsRemarkFilterOn != isRemarkFilterOn)
            {
                _isRemarkFilterOn = isRemarkFilterOn;
                changed = true;
            }
            if (HasDrawingsFilterOn != isHasDrawingsFilterOn)
            {
                _hasDrawingsFilterOn = isHasDrawingsFilterOn;
                changed = true;
            }
            // Ordinal string inequality, so null versus an empty string counts as a change.
            if (FilterText != filterText)
            {
                _filterText = filterText;
                changed = true;
            }
            // Groups are reset before the filtered actions and playlist filters are rebuilt, then
            // a null property name refreshes every binding.
            if (changed)
            {
                ResetActionGroupsForFilter();
                ResetFilteredActions();
                RefreshPlaylistFilters();
                OnPropertyChanged(null);
            }
        }

        public string FilterText
        {
            get => _filterText;
            set
            {
                // Same immediate refresh sequence as SetFilterInBulk, run only when the text
                // actually changes.
                if (_filterText != value)
                {
                    _filterText = value;
                    ResetActionGroupsForFilter();
                    ResetFilteredActions();
                    RefreshPlaylistFilters();
                    OnPropertyChanged(null); // updates FilteredActions
                }
            }
        }

        public bool IsFilterVisible
        {
            get
            {
                // A null Analysis compares as not equal to 1, so the filter stays visible; only
                // type 1 hides it.
                return Analysis?.Type != 1;
            }
        }

        /// <summary>
        /// Backed by the showSettings field.
        /// </summary>
        public bool ShowExtraOptions
        {
            get
            {
                return showSettings;
            }
            set
            {
                showSettings = value;
                OnPropertyChanged(nameof(ShowExtraOptions));
            }
        }

        public List<ActionGroupNode> ActionGroups
        {
            get
            {
                // The tree is rebuilt only when null or empty, otherwise the cached list is
                // returned; an empty FilteredActions leaves an empty list, so the next read tries
                // again.
                if (actionGroups == null || actionGroups.Count == 0)
                {
                    if (FilteredActions == null || FilteredActions.Count() == 0)
                    {
                        actionGroups = new List<ActionGroupNode>();
                    }
                    else
                    {
                        if (actionGroups == null)
                            actionGroups = new List<ActionGroupNode>();
                        var grouped = FilteredActions.GroupBy(a => a.ActionType)
                                       .ToDictionary(g => g.Key, g => g.AsEnumerable());

                        // Groups appear in the fixed order Attacking, Defending, Other; actions of
                        // any other ActionType are left out.
                        foreach (var kind in new[] { ActionType.Attacking, ActionType.Defending, ActionType.Other })
                        {
                            if (grouped.TryGetValue(kind, out var items) && items.Any())
                            {
                                // Children group by ActionName: three actions named "Pass" give
                                // the title "Pass (3)", selected or favorite only if all three
                                // are.
                                var children = items.GroupBy(a => a.ActionName)
                                    .Select(g => new ActionGroupNode
                                    {
                                        Title       = $"{g.Key} ({g.Count()})",
                                        Actions     = g,
                                        IsSelected  = g.All(a => a.IsSelected),
                                        IsFavorite  = g.All(a => a.IsFavorite)
                                    })
                                    .ToList();

                                // The group title is the upper-cased type label plus its action
                                // count, and the group counts as selected only when every action
                                // in it is.
                                var group = new ActionGroupNode
                                {
                                    Title      = $"{ActionTypeHelper.GetActionTypeListLabel(kind, Analysis?.ActionConfigurationId).ToUpper()} ({items.Count()})",
                                    IsSelected = items.All(a => a.IsSelected),
                                    ActionType = kind,
                                    Children   = children
                                };

                                // Removing the handler before adding it keeps a group from being
                                // subscribed twice.
                                group.PropertyChanged -= ActionGroup_PropertyChanged;
                                group.PropertyChanged += ActionGroup_PropertyChanged;
                                actionGroups.Add(group);
                            }
                        }
                    }
                }
                return actionGroups;
            }
        }

        /// <summary>
        /// Only top-level groups are subscribed, so only their IsSelected changes re-raise
        /// IsSelectedAll; other property changes are ignored.
        /// </summary>
        private void ActionGroup_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ActionGroupNode.IsSelected))
                OnPropertyChanged(nameof(IsSelectedAll));
        }
    }
}

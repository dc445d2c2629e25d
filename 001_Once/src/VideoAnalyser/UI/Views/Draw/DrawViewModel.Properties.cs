/*
 * Builds and caches the action, playlist and recent-symbol collections from the loaded Analysis
 * and filters actions through one shared predicate. It keeps the playlist next/previous commands'
 * CanExecute in step with selection, filtering and the current action. Overlay include flags are
 * stored on the view model and copied onto CurrentVideoAction only while the remark overlay is
 * enabled. Speed badge flags are read lazily from app settings and written back when they change.
 * Cached fields such as filteredActions, actions, actionPlaylists and pinnedRecentSymbols are
 * built on first read and rebuilt only after being set back to null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using NLog;
using Once.CoachBoard;
using Once.Drawing;
using Once.VideoAnalyser.Database;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.DAL;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Once.VideoAnalyser.UI.Views;
using Once.VideoAnalyser.UI.Views.Draw;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using Once.VideoAnalyser.UI.ViewModels;
using ReactiveUI;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Views.Draw;

public partial class DrawViewModel : ViewModelBase
{
    /// <summary>
    /// Drops the filter-side collections and raises change notifications so bound views re-read
    /// ActionGroupsForFilter and PlayerList.
    /// </summary>
    public void ResetActionGroupsForFilter() {
        videoActionsForFilter = new();
        playerList = null;
        actionGroupsForFilter = [];
        OnPropertyChanged(nameof(ActionGroupsForFilter));
        OnPropertyChanged(nameof(PlayerList));
    }

    /// <summary>
    /// Computed once and cached; while Actions is null the result is null and nothing is cached, so
    /// each read retries. Uses the non-playlist predicate, so the action-group UseInFilter check
    /// applies, and sorts by ActionType then ActionName.
    /// </summary>
    public IEnumerable<VideoActionViewModel> FilteredActions {
        get {
            if (filteredActions is not null) return filteredActions;
            return filteredActions = Actions?
                .Where(ActionFilterPredicate())
                .OrderBy(a => a.ActionType)
                .ThenBy(a => a.ActionName)
                .ToList();
        }
    }

    /// <summary>
    /// Recomputes each playlist's cached filtered list. filterText /
    /// players / ActionGroup flag changes must call this before the next frame.
    /// Reentrancy-guarded: filtering a playlist clamps its FilteredIndex, refilling the
    /// active one, and those fills must not re-enter this walk.
    /// </summary>
    public void RefreshPlaylistFilters() {
        // Without an Analysis there are no playlists to refilter.
        if (ActionPlaylists is null) return;
        // While set, ActionPlaylist_PropertyChanged ignores notifications, so the commands are
        // re-queried once below instead of once per playlist.
        _refreshingPlaylistFilters = true;
        try {
            foreach (var playlist in ActionPlaylists)
                playlist.RefreshFilteredActions();
        }
        finally {
            // Reset in finally so a throwing playlist refresh cannot leave the handler muted.
            _refreshingPlaylistFilters = false;
        }

        // Refiltering may clamp FilteredIndex, so re-pull the playlist commands' CanExecute.
        PlaylistPlayNextActionCommand.RaiseCanExecuteChanged();
        PlaylistPlayPreviousActionCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The returned closure reads FilterText, PlayerList and the flags each time it runs, not when
    /// it is created, so a predicate stored on a playlist follows later filter changes. All checks
    /// must pass, except good and bad, which are alternatives.
    /// </summary>
    public Func<VideoActionViewModel, bool> ActionFilterPredicate(bool forPlaylist = false) => a => {
        var filter = FilterText;
        // Rebuilt for every action tested; a null or empty selection means no player filtering.
        var selectedPlayers = PlayerList?.Where(p => p.IsChecked).ToList();

        var hasDrawingsFilter = HasDrawingsFilterOn;
        var favoriteFilter = IsFavoriteFilterOn;
        var remarkFilter = IsRemarkFilterOn;
        var goodFilter = IsGoodFilterOn;
        var badFilter = IsBadFilterOn;
        // Playlists skip the action-group filter. Elsewhere it applies only when at least one
        // action has UseInFilter, so with none ticked nothing is hidden by it.
        var useActionGroupFilter = !forPlaylist && Actions?.Any(l => l.UseInFilter) == true;
        // Case-insensitive substring match against the tooltip text; a null or empty filter
        // matches every action.
        if (!string.IsNullOrEmpty(filter)) {
            if (!a.VideoActionToolTipInfo.Contains(filter, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        // Passes if any of the action's player names equals any checked player's name, compared as
        // exact strings.
        if (selectedPlayers?.Count > 0 && !a.Players.Any(player => selectedPlayers.Select(p => p.Name).Contains(player)))
            return false;

        if (useActionGroupFilter && !a.UseInFilter)
            return false;

        // Asks HasDrawings on the DB action only when the drawings filter is on.
        if (hasDrawingsFilter) {
            if (!HasDrawings(a.DBVideoAction))
                return false;
        }

        if (favoriteFilter && !a.IsFavorite)
            return false;

        if (remarkFilter && !a.HasRemark)
            return false;

        // With both flags on, an action that is good or bad passes. With only good on, an action
        // with IsGood false and IsBad true fails. With both off, this check is skipped.
        if ((goodFilter || badFilter)) {
            var passesGood = goodFilter && a.IsGood;
            var passesBad  = badFilter  && a.IsBad;
            if (!passesGood && !passesBad)
                return false;
        }

        // Reached only when every enabled filter accepted the action.
        return true;
    };

    /// <summary>
    /// Returns a lazy query, so selection changes show on the next enumeration; null when
    /// FilteredActions is null.
    /// </summary>
    public IEnumerable<VideoActionViewModel> SelectedActions {
        get {
            var filteredActions = FilteredActions;
            if (filteredActions == null) return null;
            return filteredActions.Where(a => a.IsSelected);
        }
    }

    ObservableCollection<ActionPlaylistViewModel> actionPlaylists;

    /// <summary>
    /// Built once from Analysis.ActionPlaylists and then reused. Each wrapper gets the playlist
    /// predicate, a pause callback and both change handlers; null without an Analysis.
    /// </summary>
    public ObservableCollection<ActionPlaylistViewModel> ActionPlaylists {
        get {
            if (Analysis is null) return null;
            if (actionPlaylists == null) {
                var list = new ObservableCollection<ActionPlaylistViewModel>();
                foreach (var playlist in Analysis.ActionPlaylists) {
                    var actionPlaylist = new ActionPlaylistViewModel(playlist);
                    // forPlaylist true, so the action-group filter does not restrict playlist
                    // contents.
                    actionPlaylist.ActionFilter = ActionFilterPredicate(true);
                    // Pauses only while the player reports PLAYING; in any other state, or with no
                    // player, the callback does nothing.
                    actionPlaylist.PauseVideoPlayer = () => {
                        if (VideoPlayer != null && VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING) {
                            VideoPlayer.Pause();
                        }
                    };
                    list.Add(actionPlaylist);
                    actionPlaylist.PropertyChanged += ActionPlaylist_PropertyChanged;
                    actionPlaylist.IsSelectedSet += ActionPlaylist_IsSelectedSet;
                }
                actionPlaylists = list;
            }
            return actionPlaylists;
        }
    }

    /// <summary>
    /// Re-queries the playlist commands when a playlist's selection or filtered contents change,
    /// except during RefreshPlaylistFilters, which does it once at the end.
    /// </summary>
    private void ActionPlaylist_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (_refreshingPlaylistFilters) return;
        if (e.PropertyName == nameof(ActionPlaylistViewModel.IsSelected)
            || e.PropertyName == nameof(ActionPlaylistViewModel.FilteredActions)) {
            PlaylistPlayNextActionCommand.RaiseCanExecuteChanged();
            PlaylistPlayPreviousActionCommand.RaiseCanExecuteChanged();
        }
    }

    private void ActionPlaylist_IsSelectedSet(ActionPlaylistViewModel playlist) {
        // True only if some selected playlist has at least one filtered action; a selected but
        // empty playlist does not turn playlist playback on.
        PlaysPlaylists = ActionPlaylists?.Any(p => p.IsSelected && p.FilteredActions.Any()) == true;
    }

    /// <summary>
    /// Can only turn PlaysPlaylists on, and only for a selected playlist; turning it off is left to
    /// ActionPlaylist_IsSelectedSet.
    /// </summary>
    private void PlaylistGotClip(ActionPlaylistViewModel playlist) {
        if (playlist.IsSelected) {
            PlaysPlaylists = true;
        }
    }

    /// <summary>
    /// Reuses the wrapper's DB playlist or creates one from its name, adds it to the Analysis and
    /// to the view list with the same two handlers the ActionPlaylists getter wires, then saves and
    /// notifies listeners.
    /// </summary>
    public void AddActionPlaylistToAnalisys(ActionPlaylistViewModel playlist) {
        if (Analysis is not null && playlist is not null) {
            var dbPlaylist = playlist.DBPlaylist ?? DBActionPlaylist.CreateNew(playlist.PlaylistName);
            Analysis.ActionPlaylists.Add(dbPlaylist);
            playlist.PropertyChanged += ActionPlaylist_PropertyChanged;
            playlist.IsSelectedSet += ActionPlaylist_IsSelectedSet;
            ActionPlaylists.Add(playlist);
            SaveChanges();
            UpdatePlaylists();
        }
    }

    /// <summary>
    /// Raises both the property notification and the ActionPlaylistsChanged event.
    /// </summary>
    public void UpdatePlaylists() {
        OnPropertyChanged(nameof(ActionPlaylists));
        ActionPlaylistsChanged?.Invoke(this, EventArgs.Empty);
    }

    ObservableCollection<VideoActionViewModel> actions;

    /// <summary>
    /// Built once from Analysis.VideoActions with every action initially selected and subscribed to
    /// Vavm_PropertyChanged, then sorted by ActionType then ActionName, the same order
    /// FilteredActions uses.
    /// </summary>
    public ObservableCollection<VideoActionViewModel> Actions {
        get {
            if (Analysis is null) return null;
            if (actions == null) {
                var list = new List<VideoActionViewModel>();
                foreach (var a in Analysis.VideoActions) {
                    var vm = new VideoActionViewModel(a);
                    vm.IsSelected = true;
                    list.Add(vm);
                    vm.PropertyChanged += Vavm_PropertyChanged;
                }
                list = list.OrderBy(a => a.ActionType).ThenBy(a => a.ActionName).ToList();
                actions = new(list);
            }
            return actions;
        }
    }


    /// <summary>
    /// Setting it re-queries the next/previous playlist commands before notifying bindings.
    /// </summary>
    public List<VideoActionViewModel> CurrentPlaylist {
        get {
            return currentPlaylist;
        }
        set {
            currentPlaylist = value;
            PlaylistPlayNextActionCommand.RaiseCanExecuteChanged();
            PlaylistPlayPreviousActionCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CurrentPlaylist));
        }
    }

    /// <summary>
    /// Moves the IsPlaying mark from the previous action to the new one. The value must be
    /// non-null, because the setter writes to it straight away.
    /// </summary>
    public VideoActionViewModel CurrentVideoAction {
        get {
            return currentVideoAction;
        }
        set {
            if (currentVideoAction != null) {
                currentVideoAction.IsPlaying = false;
            }
            currentVideoAction = value;
            currentVideoAction.IsPlaying = true;
            OnPropertyChanged(nameof(CurrentVideoAction));

            // With the overlay on, the five stored include flags are copied onto the new action;
            // otherwise its overlay is switched off through SetOverlayStatus(false).
            if (IsActionVideoRemarkEnabled) {
                currentVideoAction.IncludeActionName = IncludeActionVideoActionName;
                currentVideoAction.IncludeActionNumber = IncludeActionVideoActionNumber;
                currentVideoAction.IncludeCategoryName = IncludeActionVideoCategoryName;
                currentVideoAction.IncludeNote = IncludeActionVideoNote;
                currentVideoAction.IncludeLabels = IncludeLabels;
            } else {
                currentVideoAction.SetOverlayStatus(IsActionVideoRemarkEnabled);
            }

            // These properties depend on the current action, so they are re-read after the swap.
            OnPropertyChanged(nameof(IsNoteContainerVisible));
            OnPropertyChanged(nameof(CurrentVideoStartTime));
            OnPropertyChanged(nameof(CurrentVideoEndTime));

            PlaylistPlayNextActionCommand.RaiseCanExecuteChanged();
            PlaylistPlayPreviousActionCommand.RaiseCanExecuteChanged();
            // Raised last, after IsPlaying, overlay flags, notifications and command states are
            // all updated.
            CurrentVideoActionChanged?.Invoke(this, EventArgs.Empty);
        }

    }

    /// <summary>
    /// True when every filtered action is selected; setting it selects or deselects them all
    /// </summary>
    public bool IsSelectedAll {
        get {
            // A null or empty filtered list reads as not all selected, so an empty view never
            // shows the box as checked.
            if (FilteredActions == null || FilteredActions.Count() == 0) return false;
            return !FilteredActions.Where(a => a.IsSelected == false).Any();
        }
        set {
            // The user is building a manual selection list; selected ActionPlaylists would
            // otherwise take precedence over it.
            PlaysPlaylists = false;
            // Only filtered actions are toggled; actions hidden by the filter keep their
            // selection.
            foreach (var a in FilteredActions)
                // Silent: the user is bulk-toggling, and CurrentPlaylist is rebuilt below.
                a.SetIsSelectedNoNotification(value);
            // The rebuild is queued on the UI thread at Background priority after a 1 ms delay, so
            // it runs after this setter has returned.
            Dispatcher.UIThread.InvokeAsync(async () => {
                await Task.Delay(1);
                if (ActionGroups != null) {
                    RefreshActions();
                }
                // One rebuild for the whole batch, sourced from ActionGroups.
                CurrentPlaylist = ActionGroups
                    .SelectMany(a => a.GetAllActions())
                    .Where(b => b.IsSelected)
                    .ToList();
            }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// With no argument every selected playlist is cleared; otherwise the playlist whose
    /// DBPlaylist.Id matches the argument's stays selected. ToList snapshots the matches before any
    /// IsSelected change runs its handlers.
    /// </summary>
    public void DeselectAllPlaylists(ActionPlaylistViewModel? selectedPlaylist = null) {
        if (ActionPlaylists != null && ActionPlaylists.Any()) {
            if (selectedPlaylist is null) {
                ActionPlaylists.Where(p => p.IsSelected).ToList().ForEach(p => p.IsSelected = false);
            } else {
                ActionPlaylists.Where(p => p.IsSelected && p.DBPlaylist.Id != selectedPlaylist.DBPlaylist.Id).ToList().ForEach(p => p.IsSelected = false );
            }
        }
    }

    bool isActionVideoRemarkEnabled;

    /// <summary>
    /// The flag is stored first. Turning it on copies all five include flags onto the current
    /// action, and turning it off hides that action's overlay; both notifications are raised even
    /// with no current action.
    /// </summary>
    public bool IsActionVideoRemarkEnabled {
        get {
            return isActionVideoRemarkEnabled;
        }
        set {
            isActionVideoRemarkEnabled = value;

            if (CurrentVideoAction != null) {
                if (value) {
                    CurrentVideoAction.IncludeNote = IncludeActionVideoNote;
                    CurrentVideoAction.IncludeActionName = IncludeActionVideoActionName;
                    CurrentVideoAction.IncludeActionNumber = IncludeActionVideoActionNumber;
                    CurrentVideoAction.IncludeCategoryName = IncludeActionVideoCategoryName;
                    CurrentVideoAction.IncludeLabels = IncludeLabels;

                } else {
                    CurrentVideoAction.SetOverlayStatus(value);
                }
            }

            OnPropertyChanged(nameof(IsActionVideoRemarkEnabled));
            OnPropertyChanged(nameof(IsNoteContainerVisible));
        }
    }

    bool includeActionVideoNote;

    /// <summary>
    /// The value is always stored but pushed to the current action only while the overlay is
    /// enabled; otherwise it is applied when the overlay is turned on or the action changes. The
    /// four Include setters below follow the same pattern.
    /// </summary>
    public bool IncludeActionVideoNote {
        get {
            return includeActionVideoNote;
        }
        set {
            includeActionVideoNote = value;
            if (CurrentVideoAction != null && IsActionVideoRemarkEnabled) {
                CurrentVideoAction.IncludeNote = value;
            }
            OnPropertyChanged(nameof(IncludeActionVideoNote));
        }
    }

    bool includeLabels;

    public bool IncludeLabels {
        get {
            return includeLabels;
        }
        set {
            includeLabels = value;
            if (CurrentVideoAction != null && IsActionVideoRemarkEnabled) {
                CurrentVideoAction.IncludeLabels = value;
            }
            OnPropertyChanged(nameof(IncludeLabels));
        }
    }

    bool includeActionVideoCategoryName;

    public bool IncludeActionVideoCategoryName {
        get {
            return includeActionVideoCategoryName;
        }
        set {
            includeActionVideoCategoryName = value;
            if (CurrentVideoAction != null && IsActionVideoRemarkEnabled) {
                CurrentVideoAction.IncludeCategoryName = value;
            }
            OnPropertyChanged(nameof(IncludeActionVideoCategoryName));
        }
    }

    bool includeActionVideoActionName;

    public bool IncludeActionVideoActionName {
        get {
            return includeActionVideoActionName;
        }
        set {
            includeActionVideoActionName = value;
            if (CurrentVideoAction != null && IsActionVideoRemarkEnabled) {
                CurrentVideoAction.IncludeActionName = value;
            }
            OnPropertyChanged(nameof(IncludeActionVideoActionName));
        }
    }

    bool includeActionVideoActionNumber;

    public bool IncludeActionVideoActionNumber {
        get {
            return includeActionVideoActionNumber;
        }
        set {
            includeActionVideoActionNumber = value;
            if (CurrentVideoAction != null && IsActionVideoRemarkEnabled) {
                CurrentVideoAction.IncludeActionNumber = value;
            }
            OnPropertyChanged(nameof(IncludeActionVideoActionNumber));
        }
    }

    /// <summary>
    /// True only for text bool.TryParse reads as true, such as "True" or "true"; null, "1" or "yes"
    /// give false.
    /// </summary>
    internal static bool SpeedSettingOf(string? stored)
        => bool.TryParse(stored, out var flag) && flag;

    /// <summary>
    /// Any exception while reading the setting counts as false.
    /// </summary>
    private static bool SpeedSetting(string key) {
        try {
            return SpeedSettingOf(AppSettings.Get(key));
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Does nothing when the cached value already equals the new one. Because the cache is bool?,
    /// the first set on an unread cache always stores. The cache is updated before storing, so the
    /// in-memory value holds even if the store fails; CallerMemberName supplies the property name
    /// to notify, for example ShowSpeed.
    /// </summary>
    private void PutSpeedSetting(ref bool? field, bool value, string key, [CallerMemberName] string? property = null) {
        if (field == value) return;
        field = value;
        // A badge setting that cannot be stored (permission, disk) is logged and the
        // refresh proceeds.
        try {
            StoreSpeedSetting(key, value.ToString());
        } catch (Exception ex) {
            LogManager.GetLogger("NewDrawing").Warn("SPEED badge setting " + key + " not stored: " + ex.Message);
        }
        OnPropertyChanged(property);
    }

    public bool ShowSpeed {
        // A null cache means not yet read; the setting is loaded once and then served from the
        // field.
        get => showSpeed ?? (showSpeed = SpeedSetting(ShowSpeedKey)).Value;
        set => PutSpeedSetting(ref showSpeed, value, ShowSpeedKey);
    }

    public bool ShowSpeedValue {
        get => showSpeedValue ?? (showSpeedValue = SpeedSetting(ShowSpeedValueKey)).Value;
        set => PutSpeedSetting(ref showSpeedValue, value, ShowSpeedValueKey);
    }

    public bool ShowSpeedColor {
        get => showSpeedColor ?? (showSpeedColor = SpeedSetting(ShowSpeedColorKey)).Value;
        set => PutSpeedSetting(ref showSpeedColor, value, ShowSpeedColorKey);
    }

    List<DrawingToolCategory> drawingToolCategories;

    public List<DrawingToolCategory> DrawingToolCategories {
        get {
            return drawingToolCategories;
        }
        set {
            drawingToolCategories = value;
            OnPropertyChanged(nameof(DrawingToolCategories));
        }
    }



    /// <summary>
    /// The modal container is cleared only when switching to a different non-null category.
    /// Reselecting the same one or setting null keeps it; since null does not reset
    /// lastSelectedCategory, going Selection, null, Selection does not clear it either.
    /// </summary>
    public DrawingToolCategory SelectedDrawingToolCategory {
        get {
            return selectedDrawingToolCategory;
        }
        set {
            selectedDrawingToolCategory = value;
            OnPropertyChanged(nameof(SelectedDrawingToolCategory));

            // Clear modal container on categeory change
            if (value != null && !ReferenceEquals(value, lastSelectedCategory)) {
                lastSelectedCategory = value;
                ModalContainer?.Children?.Clear();
            }
            // Autodetection depends on the selected category, so it is re-read after every change.
            OnPropertyChanged(nameof(IsAutodetectionEnabled));

            // Draw tool changed — the active draw-button color changes; re-apply.
            ApplyToolbarColors();
        }
    }

    bool isPopupVisible = false;

    public bool IsPopupVisible {
        get {
            return isPopupVisible;
        }
        set {
            isPopupVisible = value;
            OnPropertyChanged(nameof(IsPopupVisible));
        }
    }


    /// <summary>
    /// False outside edit mode or with no category selected; otherwise the selected category's
    /// Detects.
    /// </summary>
    public bool IsAutodetectionEnabled {
        get {
            if (IsInEditMode == false) return false;
            return SelectedDrawingToolCategory?.Detects ?? false;
        }
    }

    // The edit popovers ask this for each button's display style.
    public Once.Drawing.DrawingSymbol ToolbarStyleOf(string categoryName)
        => CategoryNamed(categoryName)?.Current;

    // The popovers read this for the SNAP ON/OFF switch state.
    public bool IsSnapOn => DCC?.SnapOn ?? false;

    // The popovers call this after the snap switch is flipped; this lights the
    // toolbar's SNAP button to match.
    public void OnSnapChanged() => OnPropertyChanged(nameof(IsSnapOn));

    bool isFieldMappingActive;
    public bool IsFieldMappingActive {
        get { return isFieldMappingActive; }
        set {
            isFieldMappingActive = value;
            OnPropertyChanged(nameof(IsFieldMappingActive));
        }
    }

    bool isEditVideoActionVisible;

    /// <summary>
    /// The IsEditVideoActionVisibleChanged event is raised with null arguments before the property
    /// notification.
    /// </summary>
    public bool IsEditVideoActionVisible {
        get {
            return isEditVideoActionVisible;
        }
        set {
            isEditVideoActionVisible = value;
            IsEditVideoActionVisibleChanged?.Invoke(this, null);
            OnPropertyChanged(nameof(IsEditVideoActionVisible));
        }
    }

    bool isVideoSliderVisible = true;

    public bool IsVideoSliderVisible {
        get {
            return isVideoSliderVisible;
        }
        set {
            isVideoSliderVisible = value;
            OnPropertyChanged(nameof(IsVideoSliderVisible));
        }
    }

    bool isCoachBoardOptionsIsSelected;

    public bool IsCoachBoardOptionsIsSelected {
        get {
            return isCoachBoardOptionsIsSelected;
        }
        set {
            isCoachBoardOptionsIsSelected = value;
            OnPropertyChanged(nameof(IsCoachBoardOptionsIsSelected));
        }
    }


    /// <summary>
    /// Also makes sure a tool category is active by falling back to the one named "Selection"; that
    /// fallback is null if no category has that name.
    /// </summary>
    public void CloseAnyModalDialogIfOpened() {
        IsCoachBoardOptionsIsSelected = false;
        if (SelectedDrawingToolCategory == null) {
            SelectedDrawingToolCategory = DrawingToolCategories.FirstOrDefault(x => x.Name == "Selection");
        }
        if (ModalContainer?.Children?.Count > 0) {
            ModalContainer?.Children?.Clear();
        }
    }

    /// <summary>
    /// Records the frame time. An action whose end time exactly equals its start time is skipped at
    /// once through the next-action command, without the drawing update.
    /// </summary>
    void ProcessFrame(SKBitmap bitmap, double time) {
        if (VideoPlayer == null || Analysis == null)
            return;
        CurrentVideoTime = time;
        if (CurrentVideoEndTime - CurrentVideoStartTime == 0.0) {
            Logger.LogInfo("* PlaylistPlayNextActionCommand.Execute @ player.OnTimeChanged, actionDuration == 0.0");
            PlaylistPlayNextActionCommand.Execute(null);
            return;
        }

        OnTimeUpdate();
    }

    /// <summary>
    /// Throttles drawing-navigation refreshes to moves of more than 200 ms in either direction.
    /// With the last refresh at 10.0 s, 10.15 s gives 150 ms and nothing happens; 10.25 s gives 250
    /// ms, refreshes and moves the reference to 10.25 s.
    /// </summary>
    void OnTimeUpdate() {
        if (CurrentVideoAction == null || Analysis == null) {
            return;
        }
        var showDrawingsDuringPlay = ShowDrawingsDuringPlay;
        if (!showDrawingsDuringPlay)
            return;
        var diff = 1000.0 * Math.Abs(CurrentVideoTime - lastVideoPlayerTime);
        if (diff > 200) {
            lastVideoPlayerTime = CurrentVideoTime;
            ShowNextVideoDrawingCommand.RaiseCanExecuteChanged();
            ShowPreviousVideoDrawingCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CurrentVideoActionHasDrawingSymbols));
        }
    }

    ObservableCollection<SymbolTemplate> pinnedRecentSymbols;

    /// <summary>
    /// Loaded on first read; Refresh nulls the field so the next read resolves the pins again.
    /// </summary>
    public ObservableCollection<SymbolTemplate> PinnedRecentSymbols {
        get {
            pinnedRecentSymbols ??= new ObservableCollection<SymbolTemplate>(LoadPinnedTemplates());
            return pinnedRecentSymbols;
        }
    }

    /// <summary>
    /// Each stored pin is resolved by its category name; pins whose category is not found are
    /// logged and left out of the result.
    /// </summary>
    private List<SymbolTemplate> LoadPinnedTemplates() {
        var templates = new List<SymbolTemplate>();
        foreach (var pin in PinnedRecentSymbolsStore.Load()) {
            var category = CategoryNamed(pin.Category);
            if (category != null) {
                // A prototype the category would not produce is shown as an empty sample instead.
                templates.Add(category.Offers(pin.Prototype)
                    ? pin
                    : new SymbolTemplate(pin.Category, pin.Prototype, false));
            } else {
                NLog.LogManager.GetLogger("NewDrawing")
                    .Info("PINS pin of unknown category '" + pin.Category + "' dropped");
            }
        }
        return templates;
    }

    /// <summary>
    /// Rebuilds the catalog for the current licence before looking up the "Selection" default in
    /// it, and invalidates the cached pins so they are resolved against the new categories.
    /// </summary>
    public override void Refresh() {
        DrawingToolCategories = ToolbarCatalog.Build(FeatureGate.Licensed);
        pinnedRecentSymbols = null;
        SelectedDrawingToolCategory = DrawingToolCategories.FirstOrDefault(x => x.Name == "Selection");
        base.Refresh();
    }

    SymbolTemplate selectedRecentSymbol;

    /// <summary>
    /// Reference comparison: setting the same instance again raises no notification, while an equal
    /// but distinct template does.
    /// </summary>
    public SymbolTemplate SelectedRecentSymbol {
        get {
            return selectedRecentSymbol;
        }
        set {
            if (!ReferenceEquals(selectedRecentSymbol, value)) {
                selectedRecentSymbol = value;
                OnPropertyChanged(nameof(SelectedRecentSymbol));
            }
        }
    }

    /// <summary>
    /// Forwards to the two-argument overload with null as the second argument.
    /// </summary>
    public bool AddRecentSymbol(SymbolTemplate template) => AddRecentSymbol(template, null);
}

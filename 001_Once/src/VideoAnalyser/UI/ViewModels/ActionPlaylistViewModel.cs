/*
 * Wraps one stored playlist of video clips for the UI, keeping an observable list of clip view
 * models at the same positions as the playlist's stored list of clip records. Each add, insert,
 * remove, move or sort changes both lists in step, so a position in one list names the same clip
 * in the other. An optional filter narrows the visible clips. Playlist selection is its own flag
 * combined with the state of every filtered clip, and changes to the collection or filter re-raise
 * the derived Title, FilteredActions and IsSelected.
 */
using System.Collections.ObjectModel;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.ViewModels;

public class ActionPlaylistViewModel : ViewModelBase {
    private readonly DBActionPlaylist _dbPlaylist;
    /// <summary>
    /// The playlist's own selection flag, held apart from the clips' own selection state.
    /// </summary>
    private bool _isSelected;

    public DBActionPlaylist DBPlaylist => _dbPlaylist;

    public string PlaylistName {
        get => _dbPlaylist.PlaylistName;
        set {
            _dbPlaylist.PlaylistName = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Title));
        }
    }

    public override string Title {
        // Counts the clips that pass the filter on every read, so a playlist "A" with three
        // passing clips reads "A (3)".
        get => $"{PlaylistName} ({FilteredActions.Count()})";
    }

    /// <summary>
    /// A null filter lets every clip through.
    /// </summary>
    public Func<VideoActionViewModel, bool>? ActionFilter { get; set; }
    public event Action<ActionPlaylistViewModel>? IsSelectedSet;

    public Action? PauseVideoPlayer { get; set; }

    public ActionPlaylistViewModel(string playlistName) : this(DBActionPlaylist.CreateNew(playlistName)) { }

    private bool _showActions = true;

    public ActionPlaylistViewModel(DBActionPlaylist? playlist) {
        _dbPlaylist = playlist ?? throw new ArgumentNullException(nameof(playlist));

        // A missing stored list gives an empty collection rather than a failure.
        Actions = new ObservableCollection<VideoActionViewModel>(
            _dbPlaylist.VideoActions?.Select(a => new VideoActionViewModel(a)) ?? []);

        Actions.CollectionChanged += (_, _) => {
            RefreshFilteredActions();
            OnPropertyChanged(nameof(HasActions));
        };

        // The ActionFilter auto-property raises no notification itself, so this refresh runs only
        // when a change naming it is raised.
        PropertyChanged += (_, e) => {
            if (e.PropertyName == nameof(ActionFilter)) {
                RefreshFilteredActions();
            }
        };
    }

    public bool IsSelected {
        // Needs both the flag and every filtered clip selected; with no filtered clips, All is
        // true and the flag alone decides.
        get => _isSelected && FilteredActions.All(a => a.IsSelected);
        set {
            // Returns early only when both the raw flag and the combined value already match.
            if (_isSelected == value && IsSelected == value) {
                return;
            }

            _isSelected = value;

            // Selecting reaches only the clips that pass the filter, while clearing reaches every
            // clip.
            foreach (VideoActionViewModel a in value ? FilteredActions : Actions) {
                a.SetIsSelectedNoNotification(value);
            }

            OnPropertyChanged();
            IsSelectedSet?.Invoke(this);
        }
    }

    public ObservableCollection<VideoActionViewModel> Actions { get; }
    public IEnumerable<VideoActionViewModel> FilteredActions {
        get {
            var source = Actions ?? [];
            if (ActionFilter == null) {
                return source;
            }
            return source.Where(ActionFilter);
        }
    }

    public void RefreshFilteredActions() {
        OnPropertyChanged(nameof(FilteredActions));
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(Title));
    }

    public bool HasActions => Actions?.Any() == true;

    public bool ShowActions {
        get => _showActions;
        set {
            _showActions = value;
            OnPropertyChanged();
        }
    }

    public void AddVideoActionToPlaylist(VideoActionViewModel action, bool renameAction = false, int? index = null) {
        var copy = DBVideoAction.CreateCopy(action.DBVideoAction, true, renameAction);

        // The index must be valid for both lists; otherwise the copy is appended, so index 5 on a
        // three-clip playlist adds it at the end.
        if (index is int i && i >= 0 && i <= Actions.Count && i <= _dbPlaylist.VideoActions.Count) {
            _dbPlaylist.VideoActions.Insert(i, copy);
            Actions.Insert(i, NewClip(copy));
            return;
        }

        _dbPlaylist.VideoActions.Add(copy);
        Actions.Add(NewClip(copy));
    }

    private VideoActionViewModel NewClip(DBVideoAction copy) {
        var vm = new VideoActionViewModel(copy);
        // A new clip takes the playlist's selection so a selected playlist still reads as selected
        // afterwards.
        if (_isSelected) {
            vm.SetIsSelectedNoNotification(true);
        }

        return vm;
    }

    public void AddVideoActionsToPlaylist(List<VideoActionViewModel> actions) {
        if (actions is null || actions.Count == 0) {
            return;
        }

        foreach (VideoActionViewModel sourceAction in actions) {
            DBVideoAction action = DBVideoAction.CreateCopy(sourceAction.DBVideoAction, true, false);
            DBPlaylist.VideoActions.Add(action);
            Actions.Add(NewClip(action));
        }

        OnPropertyChanged(nameof(HasActions));
    }

    public void RemoveAction(VideoActionViewModel action) {
        Actions.Remove(action);
        _dbPlaylist.VideoActions.Remove(action.DBVideoAction);
    }

    public void MoveActionToIndex(VideoActionViewModel action, int index) {
        var currentIndex = Actions.IndexOf(action);
        if (currentIndex == -1 || currentIndex == index) {
            return;
        }

        Actions.Move(currentIndex, index);
        _dbPlaylist.VideoActions.Move(currentIndex, index);
    }

    /// <summary>
    /// Each pass moves the clip that belongs at that position into place; for start times 30, 10,
    /// 20, pass 0 gives 10, 30, 20 and pass 1 gives 10, 20, 30.
    /// </summary>
    public void SortActions(bool byName) {
        var sorted = byName
            ? Actions.OrderBy(a => a.ActionName).ToList()
            : Actions.OrderBy(a => a.StartTime).ToList();

        for (var index = 0; index < sorted.Count; index++) {
            var currentIndex = Actions.IndexOf(sorted[index]);
            if (currentIndex != index) {
                Actions.Move(currentIndex, index);
            }

            // Looked up by its own index, so the stored list ends up sorted even if its order
            // differed from the view list.
            var currentDbIndex = _dbPlaylist.VideoActions.IndexOf(sorted[index].DBVideoAction);
            if (currentDbIndex != index) {
                _dbPlaylist.VideoActions.Move(currentDbIndex, index);
            }
        }
    }
}

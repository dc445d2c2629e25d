/*
 * Serves as one node in a tree of clip groups, holding its own clips and child nodes and three
 * shared flags: selected, favourite and used in the filter. Setting a flag on a node pushes the
 * same value to each of its clips and children. When a clip or child raises a change for one of
 * these flags, the node recomputes its own value from all of them and raises its own change, which
 * its parent hears in turn. Changes therefore flow down through the setters and back up through
 * the reconcile methods.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.ViewModels;

namespace Once.VideoAnalyser.UI.Views.Draw;

public class ActionGroupNode : INotifyPropertyChanged {
    private string? title;
    private bool isExpanded = true;
    private bool showActions = true;
    private bool isSelected;
    private bool isFavorite;
    private bool useInFilter;
    /// <summary>
    /// Starts empty and the setter swaps null for empty, so Actions is not null after setup.
    /// </summary>
    private IEnumerable<VideoActionViewModel> actions = [];
    /// <summary>
    /// Null or empty means the node is a leaf.
    /// </summary>
    private List<ActionGroupNode>? children;

    /// <summary>The group of the action tree this node shows, if it shows one.</summary>
    public ActionGroup? Source { get; set; }

    /// <summary>The node this one is listed under.</summary>
    public ActionGroupNode? Parent { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The caller's member name is used as the property name when none is given.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public string? Title {
        get => title;
        set {
            title = value;
            OnPropertyChanged();
        }
    }
    public bool IsExpanded {
        get => isExpanded;
        set {
            isExpanded = value;
            OnPropertyChanged();
        }
    }
    public bool ShowActions {
        get => showActions;
        set {
            showActions = value;
            OnPropertyChanged();
        }
    }
    public bool IsSelected {
        get => isSelected;
        set {
            // Without this check, setting an unchanged value would still push it to every clip and
            // child.
            if (isSelected == value) {
                return;
            }

            isSelected = value;

            foreach (var a in Actions) {
                // The handler is detached while writing, so this node does not reconcile halfway
                // through the loop. With it attached, the first clip's change would find the other
                // clips not yet updated and flip the node's flag back.
                a.PropertyChanged -= Action_PropertyChanged;
                a.IsSelected = value;
                a.PropertyChanged += Action_PropertyChanged;
            }
            if (Children is not null) {
                foreach (var c in Children) {
                    c.PropertyChanged -= Child_PropertyChanged;
                    c.IsSelected = value;
                    c.PropertyChanged += Child_PropertyChanged;
                }
            }
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Pushes the value down the same way as IsSelected, with handlers detached during the writes.
    /// </summary>
    public bool IsFavorite {
        get => isFavorite;
        set {
            if (isFavorite == value) {
                return;
            }

            isFavorite = value;

            foreach (var a in Actions) {
                a.PropertyChanged -= Action_PropertyChanged;
                a.IsFavorite = value;
                a.PropertyChanged += Action_PropertyChanged;
            }
            if (Children is not null) {
                foreach (var c in Children) {
                    c.PropertyChanged -= Child_PropertyChanged;
                    c.IsFavorite = value;
                    c.PropertyChanged += Child_PropertyChanged;
                }
            }
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Pushes the value down the same way as IsSelected.
    /// </summary>
    public bool UseInFilter {
        get => useInFilter;
        set {
            if (useInFilter == value) {
                return;
            }

            useInFilter = value;

            foreach (var a in Actions) {
                a.PropertyChanged -= Action_PropertyChanged;
                a.UseInFilter = value;
                a.PropertyChanged += Action_PropertyChanged;
            }
            if (Children is not null) {
                foreach (var c in Children) {
                    c.PropertyChanged -= Child_PropertyChanged;
                    c.UseInFilter = value;
                    c.PropertyChanged += Child_PropertyChanged;
                }
            }
            OnPropertyChanged();
        }
    }

    public ActionType? ActionType { get; set; }
    public IEnumerable<VideoActionViewModel> Actions {
        get => actions;
        set {
            // Handlers are removed from the old clips so a replaced list no longer drives this
            // node.
            if (actions is not null) {
                foreach (var old in actions) {
                    old.PropertyChanged -= Action_PropertyChanged;
                }
            }

            actions = value ?? [];

            foreach (var a in actions) {
                // Removing before adding keeps a clip that appears in both the old and new lists
                // from getting the handler twice.
                a.PropertyChanged -= Action_PropertyChanged;
                a.PropertyChanged += Action_PropertyChanged;
            }

            OnPropertyChanged();
        }
    }
    public List<ActionGroupNode>? Children {
        get => children;
        set {
            if (children is not null) {
                foreach (var old in children) {
                    old.PropertyChanged -= Child_PropertyChanged;
                }
            }

            children = value;

            if (children is not null) {
                foreach (var c in children) {
                    // Removing before adding keeps each child subscribed once, even if it was
                    // already in the old list.
                    c.PropertyChanged -= Child_PropertyChanged;
                    c.PropertyChanged += Child_PropertyChanged;
                }
            }

            OnPropertyChanged();
        }
    }

    public bool HasChildren => Children is not null && Children.Count > 0;

    /// <summary>
    /// Walks the tree depth first and lazily, giving this node's clips first and then each child's
    /// clips in order.
    /// </summary>
    public IEnumerable<VideoActionViewModel> GetAllActions() {
        if (Actions is not null) {
            foreach (var a in Actions) {
                yield return a;
            }
        }
        if (Children is not null) {
            foreach (var c in Children) {
                foreach (var a in c.GetAllActions()) {
                    yield return a;
                }
            }
        }
    }

    private void Action_PropertyChanged(object? sender, PropertyChangedEventArgs e) {
        // The incoming property name is matched by string, so clip properties with these exact
        // names trigger the matching reconcile.
        if (e.PropertyName == nameof(IsSelected)) {
            ReconcileIsSelected();
        }
        if (e.PropertyName == nameof(IsFavorite)) {
            ReconcileIsFavorite();
        }
        if (e.PropertyName == nameof(UseInFilter)) {
            ReconcileUseInFilter();
        }
    }

    private void Child_PropertyChanged(object? sender, PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(IsSelected)) {
            ReconcileIsSelected();
        }
        if (e.PropertyName == nameof(IsFavorite)) {
            ReconcileIsFavorite();
        }
        if (e.PropertyName == nameof(UseInFilter)) {
            ReconcileUseInFilter();
        }
    }

    /// <summary>
    /// The flag becomes true only when no clip and no child is unselected and the node has at least
    /// one of either. With no clips and two selected children it is true; with no clips and no
    /// children it is false.
    /// </summary>
    private void ReconcileIsSelected() {
        var someNotSelectedAction = Actions?.Where(a => !a.IsSelected);
        var someNotSelectedChild = Children?.Where(c => !c.IsSelected);

        var allTrue = true;

        if (Actions is not null && (someNotSelectedAction?.Any() ?? false)) {
            allTrue = false;
        }
        if (Children is not null && (someNotSelectedChild?.Any() ?? false)) {
            allTrue = false;
        }
        if (Actions is not null && !Actions.Any()) {
            if (Children is null || Children.Count == 0) {
                allTrue = false;
            }
        }

        // The field is set directly, so nothing is pushed back down. The change notification then
        // lets the parent reconcile in turn.
        if (isSelected != allTrue) {
            isSelected = allTrue;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// Favourite is true only when every clip and every child is favourite. With neither, the
    /// result is false.
    /// </summary>
    private void ReconcileIsFavorite() {
        var allTrue = false;

        if (Actions is not null && Actions.Any()) {
            allTrue = !Actions.Any(a => !a.IsFavorite);
        }
        if (Children is not null && Children.Count > 0) {
            // Children count only if the clips were all favourite or there were none. One
            // non-favourite clip with all children favourite gives false; no clips with all
            // children favourite gives true.
            allTrue = (allTrue || Actions is null || !Actions.Any()) && !Children.Any(c => !c.IsFavorite);
        }

        if (isFavorite != allTrue) {
            isFavorite = allTrue;
            OnPropertyChanged(nameof(IsFavorite));
        }
    }

    /// <summary>
    /// Same rule as favourite: every clip and every child must be included; empty means false.
    /// </summary>
    private void ReconcileUseInFilter() {
        var allTrue = false;

        if (Actions is not null && Actions.Any()) {
            allTrue = !Actions.Any(a => !a.UseInFilter);
        }
        if (Children is not null && Children.Count > 0) {
            // Combines clips and children the same way as favourite: one excluded clip makes the
            // node false whatever its children hold.
            allTrue = (allTrue || Actions is null || !Actions.Any()) && !Children.Any(c => !c.UseInFilter);
        }

        if (useInFilter != allTrue) {
            useInFilter = allTrue;
        }
        OnPropertyChanged(nameof(UseInFilter));
    }
}

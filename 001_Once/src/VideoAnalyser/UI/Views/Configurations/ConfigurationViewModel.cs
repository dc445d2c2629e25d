using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using DynamicData;
using DynamicData.Binding;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.ViewModels;

namespace Once.VideoAnalyser.UI.Views.Configurations;

public class ConfigurationViewModel : ViewModelBase
{
    /// <summary>
    /// method creates a copy of DBActionConfiguration
    /// </summary>
    /// <returns></returns>
    public DBActionConfiguration MakeDBActionConfigurationCopy()
    {
        return DBActionConfiguration.CreateCopy(ActionConfiguration);
    }
    
    public void ExportDBActionConfigurationToFile(string path)
    {
        ActionConfigurationRepository.ExportConfiguration(ActionConfiguration, path);
    }

    public void DeleteDBActionConfigurationFromRepo()
    {
        var repository = VideoAnalyserApplication.ActionConfigRepo;
        // Save must follow Delete for the removal to be persisted.
        repository.Delete(ActionConfiguration);
        repository.Save();
    }
    
    private readonly DBActionConfiguration ActionConfiguration;

    /// <summary>
    /// added ConfigurationName getter and setter for 2 way binding
    /// </summary>
    public string ConfigurationName
    {
        get => ActionConfiguration.Name;
        set
        {
            ActionConfiguration.Name = value;
            OnPropertyChanged();
        }
    }

    public string ConfigurationId => ActionConfiguration.Id;

    public string GetCategoryName(ActionType actionType) => ActionTypeHelper.GetActionTypeLabel(actionType, ActionConfiguration);

    public void SetCategoryName(ActionType actionType, string name)
    {
        // Blank or whitespace names are ignored, so the current category label stays as it is.
        if (string.IsNullOrWhiteSpace(name))
            return;

        ActionConfiguration.SetCategoryName(actionType, name);
        SaveChanges();
    }

    /// <summary>
    /// added NameProperty getter for PageHeader (same as
    /// MatchViewModel.cs
    /// </summary>
    public string NameProperty => AddSpacesToMergedWords(ConfigurationName);
    
    private static string AddSpacesToMergedWords(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        
        // Doubling the capacity covers the worst case, where a space goes before every character.
        var sb = new System.Text.StringBuilder(text.Length * 2);
        sb.Append(text[0]);
        
        for (int i = 1; i < text.Length; i++)
        {
            // && binds tighter than ||, so a digit always gets a space before it, even after an
            // existing space, and each digit of a run is split. Example: "MyConfig2" becomes "My
            // Config 2", and "Team10" becomes "Team 1 0".
            if (char.IsUpper(text[i]) && text[i - 1] != ' ' || char.IsDigit(text[i]))
            {
                sb.Append(' ');
            }
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    // ----- UI-facing collections (UI) -----
    public ReadOnlyObservableCollection<ActionTemplateViewModel> AllActions { get; }
    public ReadOnlyObservableCollection<ActionTemplateViewModel> ActionsAttack { get; }
    public ReadOnlyObservableCollection<ActionTemplateViewModel> ActionsDefend { get; }
    public ReadOnlyObservableCollection<ActionTemplateViewModel> ActionsOther { get; }
    public ReadOnlyObservableCollection<PlayerOrLabelViewModel>  PlayersAndLabels { get; }

    // ----- Internal mutable stores (SourceLists) -----
    private readonly SourceList<ActionTemplateViewModel> _actionsSource = new();
    private readonly SourceList<PlayerOrLabelViewModel>  _playersSource = new();
    
    /// <summary>
    /// Synchronises the internal source lists of actions and players with the current data from the underlying
    /// <see cref="ActionConfiguration"/> object.
    /// </summary>
    private void SyncSourcesFromDbConfiguration()
    {
        _actionsSource.Edit(innerList =>
        {
            var dbIds = new HashSet<string>(ActionConfiguration.Actions.Select(a => a.Id));
            // ToList takes a snapshot so innerList can be changed while it is iterated.
            foreach (var vm in innerList.Where(vm => !dbIds.Contains(vm.Action.Id)).ToList())
            {
                _actionVmCache.Remove(vm.Action.Id);
                innerList.Remove(vm);
            }
            foreach (var dbAction in ActionConfiguration.Actions)
            {
                if (!_actionVmCache.TryGetValue(dbAction.Id, out var vm))
                {
                    vm = new ActionTemplateViewModel(dbAction);
                    _actionVmCache[dbAction.Id] = vm;
                    innerList.Add(vm);
                }
            }
        });

        _playersSource.Edit(innerList =>
        {
            var dbIds = new HashSet<string>(ActionConfiguration.PlayersAndLabels.Select(p => p.Id));
            foreach (var vm in innerList.Where(vm => !dbIds.Contains(vm.DBPlayerOrLabel.Id)).ToList())
            {
                _playerVmCache.Remove(vm.DBPlayerOrLabel.Id);
                innerList.Remove(vm);
            }
            foreach (var dbPlayer in ActionConfiguration.PlayersAndLabels)
            {
                if (!_playerVmCache.TryGetValue(dbPlayer.Id, out var vm))
                {
                    vm = new PlayerOrLabelViewModel(dbPlayer);
                    _playerVmCache[dbPlayer.Id] = vm;
                    innerList.Add(vm);
                }
            }
        });
    }

    private readonly Dictionary<string, ActionTemplateViewModel> _actionVmCache = new();
    private readonly Dictionary<string, PlayerOrLabelViewModel>  _playerVmCache = new();

    public void AddAction(ActionTemplateViewModel a)
    {
        // The DB model, the source list and the cache are updated together so that later moves and
        // syncs find the view model by Id.
        ActionConfiguration.Actions.Add(a.Action);     // update DB model
        _actionsSource.Add(a);                         // update UI
        _actionVmCache[a.Action.Id] = a;
        SaveChanges();
    }
    public void RemoveAction(ActionTemplateViewModel a)
    {
        ActionConfiguration.Actions.Remove(a.Action);
        _actionsSource.Remove(a);
        _actionVmCache.Remove(a.Action.Id);
        SaveChanges();
    }

    public void AddPlayer(PlayerOrLabelViewModel p)
    {
        // The name is normalized in place on the DB object before the guard, so even a rejected
        // player keeps the normalized name.
        p.DBPlayerOrLabel.Name = DBPlayerOrLabel.NormalizeName(p.DBPlayerOrLabel.Name);

        // guard: still empty after normalization → don't add a nameless player
        if (string.IsNullOrEmpty(p.DBPlayerOrLabel.Name))
            return;

        ActionConfiguration.PlayersAndLabels.Add(p.DBPlayerOrLabel);
        _playersSource.Add(p);
        _playerVmCache[p.DBPlayerOrLabel.Id] = p;
        SaveChanges();
    }

    /// <summary>
    /// Adds a player's UI state to UI-only caches WITHOUT persisting to the DB.
    /// Call CommitDraftPlayer() if the user confirms, or DiscardDraftPlayer() on cancel.
    /// </summary>
    public void BeginDraftPlayer(PlayerOrLabelViewModel p)
    {
        _playersSource.Add(p);
        _playerVmCache[p.DBPlayerOrLabel.Id] = p;
    }

    /// <summary>
    /// Commits a draft player to the underlying DB configuration.
    /// </summary>
    public void CommitDraftPlayer(PlayerOrLabelViewModel p)
    {
        p.DBPlayerOrLabel.Name = DBPlayerOrLabel.NormalizeName(p.DBPlayerOrLabel.Name);

        // guard: still empty after normalization → don't add a nameless player
        if (string.IsNullOrEmpty(p.DBPlayerOrLabel.Name))
            return;

        ActionConfiguration.PlayersAndLabels.Add(p.DBPlayerOrLabel);
        SaveChanges();
    }

    /// <summary>
    /// Discards a draft player from the UI-only caches (and source list), without touching the DB.
    /// </summary>
    public void DiscardDraftPlayer(PlayerOrLabelViewModel p)
    {
        _playersSource.Remove(p);
        _playerVmCache.Remove(p.DBPlayerOrLabel.Id);
    }

    public void RemovePlayer(PlayerOrLabelViewModel p)
    {
        ActionConfiguration.PlayersAndLabels.Remove(p.DBPlayerOrLabel);
        _playersSource.Remove(p);
        _playerVmCache.Remove(p.DBPlayerOrLabel.Id);
        SaveChanges();
    }

    #region UI related Properties

    public PlayerOrLabelViewModel? selectedPlayerOrLabel;

    public PlayerOrLabelViewModel? SelectedPlayerOrLabel
    {
        get => selectedPlayerOrLabel;
        set
        {
            selectedPlayerOrLabel = value;
            OnPropertyChanged();
        }
    }

    private bool isInNameEditMode = false;
    public bool IsInNameEditMode
    {
        get => isInNameEditMode;
        set
        {
            isInNameEditMode = value;
            OnPropertyChanged();
        }
    }

    public ActionTemplateViewModel NewAttackAction { get; set; }
    public ActionTemplateViewModel NewDefendAction { get; set; }
    public ActionTemplateViewModel NewOtherAction { get; set; }
    public PlayerOrLabelViewModel NewPlayer { get; set; }

    private string? playerEditName;

    public string? PlayerEditName
    {
        get => playerEditName;
        set
        {
            playerEditName = value;
            OnPropertyChanged(nameof(PlayerEditName));
        }
    }

    #endregion
    
    public void MovePlayer(PlayerOrLabelViewModel source, int boundary)
    {
        if (source == null) return;

        var oldIndex = ActionConfiguration.PlayersAndLabels.IndexOf(source.DBPlayerOrLabel);
        // A boundary equal to Count is allowed and means the end of the list.
        if (oldIndex < 0 || boundary < 0 || boundary > ActionConfiguration.PlayersAndLabels.Count)
            return;
        
        // Boundary is a gap between rows (0 to Count), not a row index. Dropping a row below its
        // own position takes one off, because removing it shifts later rows up. Example: with 5
        // entries, moving index 1 to boundary 4 gives newIndex 3; moving index 3 to boundary 1
        // gives newIndex 1.
        var newIndex = boundary - (oldIndex < boundary ? 1 : 0);
        if (newIndex == oldIndex) return;
        
        // 1. Move in the DB model (drives RealmCollection property change event)
        ActionConfiguration.PlayersAndLabels.Move(oldIndex, newIndex);

        // 2. Rebuild the UI source list in canonical DB order. Moving in-place via IExtendedList.Move would
        //    mark the sorted result set as presorted (IPresortedSortOptions), causing DynamicData's BinaryInsert
        //    to binary-search the stale position instead of scanning — producing visual artifacts in the
        //    destination history. Rebuilding from the DB-confirmed order guarantees a clean, canonical result.
        _playersSource.Edit(innerList =>
        {
            // Every entry in the DB list must have a view model in _playerVmCache, or the indexer
            // throws KeyNotFoundException. Drafts already sit in the cache and source list, so
            // they keep their place only as far as the DB order includes them.
            var ordered = ActionConfiguration.PlayersAndLabels.Select(p => _playerVmCache[p.Id]).ToList();
            innerList.Clear();
            innerList.AddRange(ordered);
        });

        SaveChanges();
    }

    public void MoveAction(ActionTemplateViewModel target, ActionTemplateViewModel source)
    {
        if (target == null || source == null) return;

        var oldIndex = ActionConfiguration.Actions.IndexOf(source.Action);
        var target_index = ActionConfiguration.Actions.IndexOf(target.Action);
        
        if (oldIndex < 0 || target_index < 0 || oldIndex == target_index)
            return;

        // remove then insert and subtract 1 because the index of the source will be off by 1 if the source is before
        // the target
        var newIndex = oldIndex < target_index ? target_index : target_index + 1;  
        
        // 1. Move in the DB model (drives RealmCollection property change event)
        ActionConfiguration.Actions.Move(oldIndex, newIndex);

        // 2. Rebuild the UI source list in canonical DB order. Moving in-place via IExtendedList.Move would
        //    mark the sorted result set as presorted (IPresortedSortOptions), causing DynamicData's BinaryInsert
        //    to binary-search the stale position instead of scanning — producing visual artifacts in the
        //    destination history. Rebuilding from the DB-confirmed order guarantees a clean, canonical result.
        _actionsSource.Edit(innerList =>
        {
            // Relies on every DB action having an entry in _actionVmCache; a missing Id throws
            // KeyNotFoundException.
            var ordered = ActionConfiguration.Actions.Select(a => _actionVmCache[a.Id]).ToList();
            innerList.Clear();
            innerList.AddRange(ordered);
        });

        SaveChanges();
    }

    // ----- Disposables -----
    private readonly CompositeDisposable _cleanup = new();

    // DbContext-less ctor (editor)
    public ConfigurationViewModel(DBActionConfiguration actionConfiguration)
    {
        ActionConfiguration = actionConfiguration;
        
        // blank modells for new entries using the plus button
        NewAttackAction = new ActionTemplateViewModel(DBActionTemplate.CreateNewAction(ActionType.Attacking, ""));
        NewDefendAction = new ActionTemplateViewModel(DBActionTemplate.CreateNewAction(ActionType.Defending, ""));
        NewOtherAction  = new ActionTemplateViewModel(DBActionTemplate.CreateNewAction(ActionType.Other, ""));
        NewPlayer = new PlayerOrLabelViewModel(new DBPlayerOrLabel());

        // Must run before the streams are connected so the first Bind already holds the existing
        // entries.
        SyncSourcesFromDbConfiguration();

        // Shared change stream (so we don't subscribe repeatedly)
        var actionsStream = _actionsSource.Connect().RefCount();

        // Ordered/filtered views for UI
        _cleanup.Add(actionsStream
            .Sort(SortExpressionComparer<ActionTemplateViewModel>.Ascending(vm => vm.Type))
            .Bind(out var bAll)
            .Subscribe());
        AllActions = bAll;

        _cleanup.Add(actionsStream
            .Filter(vm => vm.Type == ActionType.Attacking)
            .Bind(out var bAtt)
            .Subscribe());
        ActionsAttack = bAtt;

        _cleanup.Add(actionsStream
            .Filter(vm => vm.Type == ActionType.Defending)
            .Bind(out var bDef)
            .Subscribe());
        ActionsDefend = bDef;

        _cleanup.Add(actionsStream
            .Filter(vm => vm.Type == ActionType.Other)
            .Bind(out var bOth)
            .Subscribe());
        ActionsOther = bOth;

        _cleanup.Add(_playersSource.Connect()
            .Bind(out var bPlayers)
            .Subscribe());

        PlayersAndLabels = bPlayers;
        
        Refresh();
    }

    public override void Refresh()
    {
        // Refresh language dependent property names
        OnPropertyChanged(null);
    }

    /// <summary>
    /// Saves all Actions, Players and Labels and there changes into the database so that a restart of the application
    /// will load the current state again 
    /// </summary>
    public void SaveChanges()
    {
        var repository = VideoAnalyserApplication.ActionConfigRepo;
        repository.AddOrUpdate(ActionConfiguration);
        repository.Save();
    }

    public override void Dispose()
    {
        // Ends the list subscriptions so the bound collections stop updating.
        _cleanup.Dispose();
        base.Dispose();
    }
}

/*
 * Builds the lists that drive the draw view's action filters: a flat filtered action list, a tree
 * of actions by action type and action name, a checklist of players, and a tree of the current
 * FilteredActions grouped by checked player. The first three are cached in fields and rebuilt on
 * read when the cache is null or empty, and PlayerList and ActionGroupsForFilter both derive from
 * VideoActionsForFilter. Toggling a type node's UseInFilter or a player's IsChecked calls
 * ResetFilterTimer. The private helpers narrow an action sequence by player name text, by selected
 * players or by selected groups.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.Infrastructure;
using System.Linq;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.Localization;
using System.Reactive;
using ReactiveUI;
using DynamicData;
using NLog;
using DynamicData.Cache;

namespace Once.VideoAnalyser.UI.Views.Draw;

public partial class DrawViewModel : ViewModelBase
{
    /// <summary>
    /// Cached in videoActionsForFilter and rebuilt only when that list is null or empty, so an
    /// empty result is recomputed on every read. Filters run in order: text, favorite, drawings,
    /// remark, then good/bad, each narrowing the previous result.
    /// </summary>
    public List<VideoActionViewModel> VideoActionsForFilter
    {
        get
        {
            if (videoActionsForFilter == null || videoActionsForFilter.Count == 0)
            {
                var allActions = Actions.ToList();

                if (!string.IsNullOrEmpty(FilterText))
                {
                    // Both the filter and the tooltip text are lowercased, so the text match
                    // ignores case.
                    var filterText = FilterText.ToLower();
                    allActions = Actions?.Where(a => a.VideoActionToolTipInfo.ToLower().Contains(filterText)).ToList();
                }

                if (IsFavoriteFilterOn)
                    allActions = allActions?.Where(a => a.IsFavorite).ToList();
                if (HasDrawingsFilterOn)
                    allActions = allActions?.Where(a => this.HasDrawings(a.DBVideoAction)).ToList();
                if (IsRemarkFilterOn)
                    allActions = allActions?.Where(a => a.HasRemark).ToList();

                // Good and Bad filter, non-additive
                if (IsGoodFilterOn || IsBadFilterOn)
                {
                    // Good and bad combine as OR rather than narrowing each other: with actions A
                    // (good), B (bad) and C (neither), both filters on gives A and B, and only the
                    // good filter on gives A.
                    IEnumerable<VideoActionViewModel> goodActions = null;
                    IEnumerable<VideoActionViewModel> badActions = null;

                    if (IsGoodFilterOn)
                        goodActions = allActions?.Where(a => a.IsGood);

                    if (IsBadFilterOn)
                        badActions = allActions?.Where(a => a.IsBad);

                    if (goodActions != null && badActions != null)
                        allActions = goodActions.Union(badActions).Distinct().ToList();
                    else if (goodActions != null)
                        allActions = goodActions.ToList();
                    else if (badActions != null)
                        allActions = badActions.ToList();
                }

                // The final list is stored as the cache returned by later reads.
                videoActionsForFilter = allActions.ToList();
            }
            return videoActionsForFilter;

        }



    }

    /// <summary>
    /// One node per action type in the fixed order Attacking, Defending, Other, each with a child
    /// per action name; types with no filtered actions get no node, and any other ActionType value
    /// is left out.
    /// </summary>
    public List<ActionGroupNode> ActionGroupsForFilter
    {
        get
        {
            if (actionGroupsForFilter == null || !actionGroupsForFilter.Any())
            {
                actionGroupsForFilter = new List<ActionGroupNode>();

                if (Actions == null)
                {
                    // Returns a new empty list while the cache stays empty, so the next read tries
                    // the build again.
                    return new List<ActionGroupNode>();
                }

                var actionsGroupsByActionType = VideoActionsForFilter?.GroupBy(a => a.ActionType)
                    .ToDictionary(g => g.Key, g => g.AsEnumerable());

                foreach (var type in new[] { ActionType.Attacking, ActionType.Defending, ActionType.Other })
                {
                    IEnumerable<VideoActionViewModel> actionType = null;
                    if (!actionsGroupsByActionType.TryGetValue(type, out actionType) || !actionType.Any())
                        continue;

                    // A group titled from its name and size, e.g. three actions named Pass give
                    // "Pass (3)". UseInFilter starts true only when every action in the group has
                    // it set.
                    var actionList = actionType.GroupBy(a => a.ActionName)
                        .Select(g => new ActionGroupNode
                        {
                            Title = $"{g.Key} ({g.Count()})",
                            Actions = g,
                            UseInFilter = g.All(a => a.UseInFilter)
                        }).ToList();

                    var actionTypeList = new ActionGroupNode
                    {
                        Title = ActionTypeHelper.GetActionTypeListLabel(type,
                            Analysis?.ActionConfigurationId).ToUpper(),
                        UseInFilter = actionType.All(a => a.UseInFilter),
                        ActionType = type,
                        Children = actionList
                    };

                    // Removing before adding keeps this handler attached at most once to the node.
                    actionTypeList.PropertyChanged -= ActionTypeList_PropertyChanged;
                    actionTypeList.PropertyChanged += ActionTypeList_PropertyChanged;

                    actionGroupsForFilter.Add(actionTypeList);
                }
            }

            return actionGroupsForFilter;
        }
    }

    /// <summary>
    /// Only UseInFilter changes restart the filter timer; other property changes on a type node are
    /// ignored.
    /// </summary>
    private void ActionTypeList_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "UseInFilter")
        {
            ResetFilterTimer();
        }
    }

    /// <summary>
    /// An iterator, so it is re-evaluated on each enumeration. It yields at most one root node, and
    /// none when FilteredActions is null or no player is checked.
    /// </summary>
    public IEnumerable<ActionGroupNode> ActionGroupsByPlayer
    {
        get
        {
            if (FilteredActions == null || !PlayerList.Any(p => p.IsChecked))
                yield break;

            var selectedPlayers = PlayerList
                .Where(p => p.IsChecked)
                .Select(p => p.Name)
                .ToList();

            // Keeps actions listing at least one checked player; this query stays deferred and is
            // enumerated again below.
            var filteredActions = FilteredActions.Where(a => a.Players.Count > 0 && a.Players.Any(player => selectedPlayers.Contains(player)));

            // A configured label takes precedence; the localized label is the fallback.
            var playersLabel = AppSettings.Get("PlayersLabel");
            if (string.IsNullOrEmpty(playersLabel))
                playersLabel = Labels.GetLabel("SettingsPlayers");

            // An action with two checked players appears under both player nodes but is counted
            // once in the root title: an action with players X and Y, both checked, adds 1 to X, 1
            // to Y and 1 to the root.
            var byPlayer = filteredActions
                .SelectMany(a => a.Players.Select(p => new { Player = p, Action = a }))
                .Where(pa => selectedPlayers.Contains(pa.Player))
                .GroupBy(pa => pa.Player)
                .Select(g =>
                {
                    // Distinct stops an action being counted twice when a player name is listed
                    // twice on it.
                    var playerActions = g.Select(pa => pa.Action).Distinct().ToList();

                    var groupedByActionName = playerActions
                        .GroupBy(a => a.ActionName)
                        .Select(ag => new ActionGroupNode
                        {
                            Title = $"{ag.Key} ({ag.Count()})",
                            Actions = ag,
                            IsSelected = ag.All(a => a.IsSelected),
                            IsFavorite = ag.All(a => a.IsFavorite)
                        })
                        .ToList();

                    return new ActionGroupNode
                    {
                        Title = g.Key + " (" + playerActions.Count + ")",
                        Actions = playerActions,
                        IsSelected = playerActions.All(a => a.IsSelected),
                        IsFavorite = playerActions.All(a => a.IsFavorite),
                        Children = groupedByActionName
                    };
                })
                .ToList();

            // The root's Actions is the deferred query, so its contents follow FilteredActions and
            // PlayerList at enumeration time.
            yield return new ActionGroupNode
            {
                Title = $"{playersLabel.ToUpper()} ({filteredActions.Count()})",
                Actions = filteredActions,
                Children = byPlayer
            };
        }
    }


    /// <summary>
    /// An action passes when every comma-separated part is a substring of at least one of its
    /// player names. Parts are trimmed and lowercased, and matched against the lowercased player
    /// name. An empty filter gives zero parts, so every action
    /// passes.
    /// </summary>
    private IEnumerable<VideoActionViewModel> FilterActionsByPlayerName(IEnumerable<VideoActionViewModel> list = null, string filter = "")
    {
        if (list == null)
            yield break;
        else
        {

            // Blank parts are dropped, so "an, ,jo" yields the parts "an" and "jo".
            var filterParts = filter.Split(",")
               .Where(f => f.Trim().Count() > 0)
               .Select(f => f.Trim().ToLower())
               .ToList();

            foreach (var item in list)
            {
                // With the filter "an, jo", players "Anna" and "John" match both parts (2 of 2)
                // and pass; "Anna" alone matches 1 of 2 and fails.
                int found = 0;
                foreach (var filterPart in filterParts)
                {
                    if (item.Players.Any(player => player.ToLower().Contains(filterPart)))
                    {
                        found++;
                    }
                }

                // Each part is counted at most once, so the count equals the number of parts
                // only when every part matched some player.
                if (found == filterParts.Count())
                {
                    yield return item;
                }
            }
        }
    }

    /// <summary>
    /// Keeps actions that list any selected player. A null list or null selection yields nothing,
    /// and so does an empty selection.
    /// </summary>
    private IEnumerable<VideoActionViewModel> FilterActionsByPlayer(IEnumerable<VideoActionViewModel> list = null, List<PlayerOrLabelViewModel> selectedPlayers = null)
    {
        if (list != null && selectedPlayers != null)
        {
            if (!selectedPlayers.Any())
                yield break;

            // The set uses the default string comparer, so names must match exactly, with case.
            var selectedPlayerNames = new HashSet<string>(
                selectedPlayers
                .Select(player => player.Name)
                 );

            foreach (var item in list)
            {
                if (item.Players.Any(player => selectedPlayerNames.Contains(player)))
                {
                    yield return item;
                }
            }

        }
    }

    /// <summary>
    /// Keeps actions that appear in any selected group's GetAllActions result; a null or empty
    /// selection yields nothing.
    /// </summary>
    private IEnumerable<VideoActionViewModel> FilterActionsByActionGroup(IEnumerable<VideoActionViewModel> list = null, List<ActionGroupNode> selectedGroups = null)
    {
        if (list != null && selectedGroups != null)
        {
            if (!selectedGroups.Any())
                yield break;

            var selectedActionTypes = selectedGroups.SelectMany(g => g.GetAllActions()).Distinct().ToList();

            foreach (var item in list)
            {
                if (selectedActionTypes.Contains(item))
                {
                    yield return item;
                }
            }
        }
    }

    /// <summary>
    /// Built from VideoActionsForFilter when the collection is null, or when it is empty and an
    /// Analysis is set. One entry per distinct player in first-seen order, and NumberOfActions
    /// counts the actions listing that player: actions with players [X, Y] and [X] give X = 2, Y =
    /// 1.
    /// </summary>
    public ObservableCollection<PlayerOrLabelViewModel> PlayerList
    {
        get
        {
            if (playerList == null || ((playerList.Count == 0) && Analysis != null))
            {

                if (playerList == null)
                    playerList = new ObservableCollection<PlayerOrLabelViewModel>();

                var playerActions = VideoActionsForFilter?.Where(a => a.HasPlayers)
                    .ToList();

                // Actions without players are excluded above, so only named players get entries.
                if (playerActions != null && playerActions.Count() > 0)
                {
                    List<string> playerNames = new List<string>();
                    foreach (var actionVM in playerActions)
                    {
                        foreach (var player in actionVM.Players)
                        {
                            if (!playerNames.Contains(player))
                            {
                                playerNames.Add(player);

                                int nrActions = playerActions.Count(a => a.Players.Contains(player));

                                var playerofLabelViewModel = new PlayerOrLabelViewModel(player);
                                playerofLabelViewModel.NumberOfActions = nrActions;

                                // Each checkbox toggle restarts the filter timer; the handler is
                                // an anonymous lambda, so it stays attached as long as the entry
                                // exists.
                                playerofLabelViewModel.PropertyChanged += (s, e) =>
                                {
                                    if (e.PropertyName == "IsChecked")
                                    {
                                        ResetFilterTimer();
                                    }
                                };

                                playerList.Add(playerofLabelViewModel);
                            }
                        }
                    }
                }
            }

            return playerList;
        }
    }

    /// <summary>
    /// Empties the collection in place, so bound views keep the same instance and the next read
    /// rebuilds the entries when an Analysis is set.
    /// </summary>
    public void ClearPlayerList()
    {
        PlayerList?.Clear();
        OnPropertyChanged(nameof(PlayerList));
    }

    /// <summary>
    /// Drops the cached groups and filtered actions, then raises the change so bindings read
    /// FilteredActions again.
    /// </summary>
    public void ResetFilteredActions()
    {
        actionGroups = null;
        filteredActions = null;
        OnPropertyChanged(nameof(FilteredActions));
    }
}

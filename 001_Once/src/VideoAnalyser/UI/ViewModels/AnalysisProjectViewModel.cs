/*
 * Holds the import choices for one video analysis: flags for favourites/good/bad/notes, all
 * actions, playlists and drawings. It also wraps the analysis's actions as selected view models
 * grouped by action type. The constructor builds the groups once. The ImportAllActions setter
 * pushes its value to every group, and any group property change recomputes whether all groups are
 * selected. That recomputation updates the flag's field directly, so the flag and the groups stay
 * in step without looping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Views.Draw;

namespace Once.VideoAnalyser.UI.ViewModels
{
    public class AnalysisProjectViewModel : ViewModelBase
    {
        private bool importFavoritesGoodBadNotes;
        private bool importAllActions;
        private bool importPlaylists;
        private bool importDrawings;
        private List<ActionGroupNode> actionGroups;
        private List<VideoActionViewModel> actions;

        public DBVideoAnalysis VideoAnalysis { get; set; }

        public string AnalysisName
        {
            get
            {
                return VideoAnalysis.Title;
            }
        }

        public bool ImportFavoritesGoodBadNotes
        {
            get
            {
                return importFavoritesGoodBadNotes;
            }
            set
            {
                importFavoritesGoodBadNotes = value;

                OnPropertyChanged(nameof(ImportFavoritesGoodBadNotes));
            }
        }

        public bool ImportAllActions
        {
            get
            {
                return importAllActions;
            }
            set
            {
                importAllActions = value;

                // The field is assigned before the groups change, so the group change handler
                // finds the flag already equal and raises no second notification.
                this.ActionGroupListSetIsSelected(value);

                OnPropertyChanged(nameof(ImportAllActions));
            }
        }

        private void ActionGroupListSetIsSelected(bool value)
        {
            // Missing groups are treated as an empty list, so the setter can run before grouping
            // without failing.
            foreach (var i in ActionGroups ?? new List<ActionGroupNode>())
            {
                i.IsSelected = value;
            }
        }

        public bool ImportPlaylists
        {
            get
            {
                return importPlaylists;
            }
            set
            {
                importPlaylists = value;

                OnPropertyChanged(nameof(ImportPlaylists));
            }
        }
        public bool ImportDrawings
        {
            get
            {
                return importDrawings;
            }
            set
            {
                importDrawings = value;

                OnPropertyChanged(nameof(ImportDrawings));
            }
        }

        public List<ActionGroupNode> ActionGroups => actionGroups;

        /// <summary>
        /// Actions are split into lazy filtered sequences over the cached list, and a null list
        /// becomes empty ones. Attacking, defending and other each get a node only when non-empty,
        /// in that order; other action types are left out. Each node's title is the upper-cased
        /// label from the configuration linked to the analysis. A node starts selected only when
        /// all its actions are selected, and starts collapsed.
        /// </summary>
        private void groupActions()
        {
            var attacking = Actions?.Where(a => a.ActionType == ActionType.Attacking) ?? Array.Empty<VideoActionViewModel>();
            var defending = Actions?.Where(a => a.ActionType == ActionType.Defending) ?? Array.Empty<VideoActionViewModel>();
            var other = Actions?.Where(a => a.ActionType == ActionType.Other) ?? Array.Empty<VideoActionViewModel>();

            var actionGroupsList = new List<ActionGroupNode>();

            var config = Infrastructure.Enums.ActionTypeHelper.FindConfiguration(this.VideoAnalysis?.ActionConfigurationId);

            if (attacking.Any())
            {
                var attackingNode = new ActionGroupNode()
                {
                    Title = Infrastructure.Enums.ActionTypeHelper.GetActionTypeListLabel(ActionType.Attacking, config).ToUpper(),
                    Actions = attacking,
                    IsSelected = attacking.All(a => a.IsSelected),
                    ShowActions = false,
                    ActionType = ActionType.Attacking
                };
                actionGroupsList.Add(attackingNode);
            }

            if (defending.Any())
            {
                var defendingNode = new ActionGroupNode()
                {
                    Title = Infrastructure.Enums.ActionTypeHelper.GetActionTypeListLabel(ActionType.Defending, config).ToUpper(),
                    Actions = defending,
                    IsSelected = defending.All(a => a.IsSelected),
                    ShowActions = false,
                    ActionType = ActionType.Defending
                };

                actionGroupsList.Add(defendingNode);
            }

            if (other.Any())
            {
                var otherNode = new ActionGroupNode()
                {
                    Title = Infrastructure.Enums.ActionTypeHelper.GetActionTypeListLabel(ActionType.Other, config).ToUpper(),
                    Actions = other,
                    IsSelected = other.All(a => a.IsSelected),
                    ShowActions = false,
                    ActionType = ActionType.Other
                };

                actionGroupsList.Add(otherNode);
            }

            // Handlers are attached only after the nodes are fully initialised, so setting
            // IsSelected in the initialisers does not trigger them.
            foreach (var i in actionGroupsList)
            {
                i.PropertyChanged += ActionGroup_PropertyChanged;
            }

            this.actionGroups = actionGroupsList;
        }

        private void ActionGroup_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Runs on any property change of any group. An empty group list counts as all
            // selected. A null list yields null, which differs from both true and false, so the
            // flag is then set to false.
            var allSelected = ActionGroups?.All(a => a.IsSelected);
            if (allSelected != importAllActions)
            {
                this.importAllActions = allSelected ?? false;
                OnPropertyChanged(nameof(ImportAllActions));
            }
        }

        public List<VideoActionViewModel> Actions
        {
            get
            {
                // With no analysis there are no actions; the grouping code handles this null.
                if (VideoAnalysis == null)
                {
                    return null;
                }
                // Built once and cached. Every record is wrapped as selected, then the list is
                // sorted by action type and then by name; later changes to the analysis's records
                // are not picked up.
                if (actions == null)
                {
                    List<VideoActionViewModel> actions1 = new List<VideoActionViewModel>();
                    foreach (var action in VideoAnalysis.VideoActions)
                    {
                        var actionVm = new VideoActionViewModel(action) { IsSelected = true };

                        actions1.Add(actionVm);
                    }

                    actions1 = actions1.OrderBy(a => a.ActionType).ThenBy(a => a.ActionName).ToList();
                    this.actions = actions1.ToList();
                }

                return actions;
            }
        }

        public AnalysisProjectViewModel(DBVideoAnalysis analysis)
        {
            this.VideoAnalysis = analysis;
            // The flag is set through its field, not the setter, so no group cascade runs.
            // Grouping then builds nodes from actions that all start selected, so every node
            // starts selected, matching the flag.
            this.OnPropertyChanged(nameof(Actions));
            this.importAllActions = true;
            this.groupActions();
        }
    }
}

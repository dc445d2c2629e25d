/*
 * Holds the search state behind the search box: the typed text, the matching items, the
 * highlighted index and whether the list is open, each raising a change notification. Setting
 * SearchText refilters the candidate items by case-insensitive substring match on their Name.
 * Accepting goes through onAccept, either with a picked item or with typed text resolved to an
 * existing action or created as a new action of type Other in the configuration. A property change
 * on the configuration view model, when there is one at construction, also refilters.
 */
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Configurations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis
{
    public class SearchActionPlayerLabelViewModel : DialogViewModelBase
    {
        /// <summary>
        /// Null until first set. RefreshFilter treats null the same as empty.
        /// </summary>
        private string searchText;
        private ObservableCollection<object> filteredItems = new ObservableCollection<object>();
        private int selectedIndex = -1;
        private bool isPopupOpen;

        private readonly Action<object> onAccept;
        private readonly Action onClose;

        public LiveAnalysisViewModel AnalysisViewModel { get; set; }

        /// <summary>
        /// The candidates are only the actions from ActionList. Players is not merged in, so
        /// searches find actions only.
        /// </summary>
        public IEnumerable<object> MergedActionsPlayersLabels => Actions.Cast<object>();

        public IEnumerable<ActionTemplateViewModel> Actions => AnalysisViewModel.ActionList;

        public IEnumerable<PlayerOrLabelViewModel> Players => AnalysisViewModel.PlayersAndLabelsList;

        public ObservableCollection<object> FilteredItems
        {
            get => filteredItems;
            set { filteredItems = value; OnPropertyChanged(nameof(FilteredItems)); }
        }

        public string SearchText
        {
            get => searchText;
            // The setter refilters on every assignment, even when the value is unchanged.
            set { searchText = value; OnPropertyChanged(nameof(SearchText)); RefreshFilter(); }
        }

        public int SelectedIndex
        {
            get => selectedIndex;
            set { selectedIndex = value; OnPropertyChanged(nameof(SelectedIndex)); }
        }

        public bool IsPopupOpen
        {
            get => isPopupOpen;
            set { isPopupOpen = value; OnPropertyChanged(nameof(IsPopupOpen)); }
        }

        public SearchActionPlayerLabelViewModel(LiveAnalysisViewModel liveAnalysesViewModel, Action<object> onAccept, Action onClose)
        {
            this.AnalysisViewModel = liveAnalysesViewModel;
            this.onAccept = onAccept;
            this.onClose = onClose;

            // No subscription is made when ConfigurationViewModel is null at construction. Any
            // property change on it refreshes the bindings and the filter.
            if (this.AnalysisViewModel.ConfigurationViewModel != null)
            {
                this.AnalysisViewModel.ConfigurationViewModel.PropertyChanged += (s, e) =>
                {
                    OnPropertyChanged(nameof(Players));
                    OnPropertyChanged(nameof(Actions));
                    OnPropertyChanged(nameof(MergedActionsPlayersLabels));
                    RefreshFilter();
                };
            }
        }

        /// <summary>
        /// Example: actions "Pass", "Long pass" and "Shot" with text "PASS" give "Pass" and "Long
        /// pass". If "Shot" was highlighted, it is no longer in the list, so the index becomes -1.
        /// Text "sho" gives one match, which is highlighted at index 0.
        /// </summary>
        public void RefreshFilter()
        {
            var allItems = MergedActionsPlayersLabels;
            if (allItems == null) 
            { 
                FilteredItems.Clear();
                IsPopupOpen = false;
                return; 
            }

            var itemsList = allItems.ToList();

            // Empty or null text shows no suggestions and closes the list, without changing
            // SelectedIndex.
            if (string.IsNullOrEmpty(SearchText))
            {
                FilteredItems.Clear();
                IsPopupOpen = false;
                return;
            }

            var filteredItems = itemsList.Where(a =>
            {
                var nameProperty = a.GetType().GetProperty("Name");
                var name = nameProperty?.GetValue(a, null)?.ToString() ?? "";
                return name.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase);
            }).ToList();

            // The highlighted item is captured before Clear, because the old index means nothing
            // after the collection is refilled.
            var oldSelectedItem = SelectedIndex >= 0 && SelectedIndex < FilteredItems.Count
                ? FilteredItems[SelectedIndex]
                : null;

            FilteredItems.Clear();
            foreach (var item in filteredItems)
            {
                FilteredItems.Add(item);
            }

            // A single match is highlighted automatically, so Enter picks it.
            if (FilteredItems.Count == 1)
            {
                SelectedIndex = 0;
            }
            else if (oldSelectedItem != null)
            {
                // The old item is looked up by Equals in the new matches, so the highlight follows
                // it when it moves. For example, old index 2 can become 0.
                var newIndex = filteredItems.IndexOf(oldSelectedItem);
                SelectedIndex = newIndex >= 0 ? newIndex : -1;
            }
            else
            {
                SelectedIndex = -1;
            }

            // The list opens only when there is at least one match.
            IsPopupOpen = FilteredItems.Count > 0;
        }

        public bool ConfirmSelection()
        {
            // Returns false when nothing is highlighted, so the key handler falls back to
            // AcceptChanges.
            if (SelectedIndex < 0 || SelectedIndex >= FilteredItems.Count)
                return false;

            var selectedItem = FilteredItems[SelectedIndex];
            ProcessSelection(selectedItem);
            return true;
        }

        public void ProcessSelection(object selectedItem)
        {
            // The callback runs first. Clearing SearchText then refilters, which already closes
            // the list.
            onAccept(selectedItem);

            SearchText = string.Empty;
            IsPopupOpen = false;
        }

        public void MoveSelectionUp()
        {
            // With three items, Up from index 0 or -1 goes to 2.
            if (FilteredItems.Count == 0) return;

            if (SelectedIndex <= 0)
            {
                SelectedIndex = FilteredItems.Count - 1;
            }
            else
            {
                SelectedIndex--;
            }
        }

        public void MoveSelectionDown()
        {
            if (FilteredItems.Count == 0) return;

            // With three items, Down goes 2 to 0, and -1 to 0.
            SelectedIndex = (SelectedIndex + 1) % FilteredItems.Count;
        }

        /// <summary>
        /// Empty text calls onAccept(null). Otherwise the name is compared exactly, case included.
        /// The existence check uses the configuration's AllActions, but the action handed to
        /// onAccept is looked up in ActionList. When that lookup finds nothing, onClose is called
        /// instead.
        /// </summary>
        public void AcceptChanges()
        {
            // Captured before AddNewAction, which resets SearchText.
            var newActionName = SearchText;
            if (string.IsNullOrEmpty(newActionName))
            {
                onAccept(null);
                return;
            }

            if (!DoesActionExist(newActionName))
            {
                AddNewAction(newActionName);
                var action = AnalysisViewModel.ActionList.FirstOrDefault(a => a.Name == newActionName && a.Action.ActionType == ActionType.Other);
                if (action != null)
                {
                    onAccept(action);
                    return;
                }
            }
            else
            {
                ActionTemplateViewModel action = AnalysisViewModel.ActionList.FirstOrDefault(a => a.Name == newActionName);
                if (action != null)
                {
                    onAccept(action);
                    return;
                }
            }

            onClose();
        }

        private bool DoesActionExist(string actionName)
        {
            // Returns false when ConfigurationViewModel is null. AddNewAction then adds nothing,
            // and AcceptChanges ends in onClose.
            var action = AnalysisViewModel.ConfigurationViewModel?.AllActions.FirstOrDefault(x => x.Name == actionName);
            return action != null;
        }

        private void AddNewAction(string actionName)
        {
            if (string.IsNullOrWhiteSpace(actionName))
                return;

            var configurationViewModel = AnalysisViewModel.ConfigurationViewModel;
            if (configurationViewModel == null)
                return;

            // Any exception while creating or saving is swallowed. The lookup in AcceptChanges
            // then finds nothing and calls onClose.
            try
            {
                var dbActionTemplate = new Database.db.DBActionTemplate
                {
                    Name = actionName,
                    ActionType = ActionType.Other
                };

                // Ordinal equals the current count, so the action goes last. For example, with 12
                // actions its ordinal is 12.
                var newActionVM = new ActionTemplateViewModel(dbActionTemplate)
                {
                    RecordingType = ActionRecordingType.Continuous,
                    Ordinal = configurationViewModel.AllActions.Count
                };

                var createdAction = newActionVM;
                configurationViewModel.AddAction(createdAction);
                // Saved at once, so the new action exists in the stored configuration before
                // onAccept receives it.
                configurationViewModel.SaveChanges();

                // Resetting to empty and then back to the name makes the filter run again against
                // the updated action list, while the text ends unchanged.
                SearchText = "";
                SearchText = actionName;
            }
            catch
            {
            }
        }
    }
}

/*
 * Holds the search state for the edit-action dialog: the configuration whose Actions are searched,
 * the typed text, the filtered matches, the highlighted index and the popup flag, each raising a
 * change notification for the view's bindings. Setting SearchText reruns RefreshFilter, which
 * rebuilds FilteredItems and picks the highlight. The move methods cycle that index, and
 * ConfirmSelection turns it into SelectedAction. Assigning a non-null SelectedAction immediately
 * executes CloseDialogCommand, so selecting also closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis
{
  public class EditActionDialogViewModel : DialogViewModelBase
  {
      private DBActionTemplate? selectedAction = null;
      private DBActionConfiguration actionConfiguration;
      private string searchText;
      private bool isPopupOpen = false;
      public Command CloseDialogCommand { get; set; }
      /// <summary>
      /// Assigning null only stores the value and notifies, without closing.
      /// </summary>
      public DBActionTemplate? SelectedAction
      {
          get => this.selectedAction;
          set
          {
              this.selectedAction = value;
              this.OnPropertyChanged("SelectedAction");
              if (value != null)
              {
                  this.CloseDialogCommand.Execute(value);
              }
          }
      }
      public DBActionConfiguration ActionConfiguration
      {
          get => actionConfiguration;
          set
          {
              actionConfiguration = value;
              this.OnPropertyChanged("ActionConfiguration");
          }
      }

      public string SearchText
      {
          get => searchText;
          set
          {
              searchText = value;
              OnPropertyChanged("SearchText");
              this.RefreshFilter();
          }
      }

      private ObservableCollection<object> filteredItems = new();
      public ObservableCollection<object> FilteredItems
      {
          get => this.filteredItems;
          set
          {
              filteredItems = value;
              this.OnPropertyChanged("FilteredItems");
          }
      }

      private int selectedIndex = -1;
      public int SelectedIndex
      {
          get => this.selectedIndex;
          set
          {
              selectedIndex = value;
              this.OnPropertyChanged("SelectedIndex");
          }
      }

      public bool IsPopupOpen
      {
          get => isPopupOpen;
          set
          {
              isPopupOpen = value;
              OnPropertyChanged("IsPopupOpen");
          }
      }

      /// <summary>
      /// Default close command; the dialog constructor replaces it with one over its callback.
      /// </summary>
      public EditActionDialogViewModel()
    {
      this.CloseDialogCommand = new CloseDialogCommand(this);
    }
    public void RefreshFilter()
    {
      if (this.ActionConfiguration?.Actions == null)
      {
        this.FilteredItems.Clear();
        this.IsPopupOpen = false;
        return;
      }
      // Cast to object so the items fit the ObservableCollection<object> the list binds to.
      var allItems = this.ActionConfiguration.Actions.Cast<object>().ToList();

      // Empty text hides the list instead of showing every action.
      if (string.IsNullOrEmpty(this.SearchText))
      {
        this.FilteredItems.Clear();
        this.IsPopupOpen = false;
        return;
      }
      // Case-insensitive substring match in the current culture; items without a Name property, or
      // with a null name, never match.
      var filtered = allItems
              .Where(a =>
                  a.GetType()
                      .GetProperty("Name")?
                      .GetValue(a)?
                      .ToString()
                      .Contains(this.SearchText, StringComparison.CurrentCultureIgnoreCase) == true
              )
              .ToList();

      // The highlighted item is captured before the collection is cleared. Example: highlight on
      // "Pass" at index 2, then typing narrows the list to [Shot, Pass], so the index becomes 1;
      // if "Pass" drops out, it becomes -1.
      var previousSelection = this.SelectedIndex >= 0 && this.SelectedIndex < this.FilteredItems.Count
          ? this.FilteredItems[this.SelectedIndex]
          : null;

      this.FilteredItems.Clear();
      foreach (var item in filtered)
      {
        this.FilteredItems.Add(item);
      }

      // A single match is highlighted automatically, so Enter confirms it without an arrow press.
      if (this.FilteredItems.Count == 1)
      {
        this.SelectedIndex = 0;
      }
      else if (previousSelection != null)
      {
        var idx = filtered.IndexOf(previousSelection);
        this.SelectedIndex = idx >= 0 ? idx : -1;
      }
      else
      {
        this.SelectedIndex = -1;
      }

      this.IsPopupOpen = this.FilteredItems.Count > 0;
    }

    /// <summary>
    /// Returns false when nothing valid is highlighted or the item is not a DBActionTemplate. A
    /// true result means the dialog has already been closed through the SelectedAction setter.
    /// </summary>
    public bool ConfirmSelection()
    {
      if (this.SelectedIndex < 0 || this.SelectedIndex >= this.FilteredItems.Count)
      {
        return false;
      }

      var item = this.FilteredItems[this.SelectedIndex];
      if (item is DBActionTemplate dbAction)
      {
        SelectedAction = dbAction;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Wraps upward: with 3 items, both index 0 and no highlight (-1) go to 2.
    /// </summary>
    public void MoveSelectionUp()
    {
      if (this.FilteredItems.Count == 0)
      {
        return;
      }

      if (this.SelectedIndex <= 0)
      {
        this.SelectedIndex = this.FilteredItems.Count - 1;
      }
      else
      {
        this.SelectedIndex--;
      }
    }

    public void MoveSelectionDown()
    {
      if (this.FilteredItems.Count == 0)
      {
        return;
      }
      // With no highlight (-1), the first press selects 0; with 3 items, index 2 wraps to 0.
      this.SelectedIndex = (this.SelectedIndex + 1) % this.FilteredItems.Count;
    }
  }
}

/*
 * Mirrors a DrawViewModel's filter state (search text, five on/off flags, player checkboxes and
 * action-group selections) in a dialog and writes user changes back to it. Flag setters pass each
 * change on at once. Search text is passed on only after 500 ms without further typing, using one
 * reused DispatcherTimer. Players and ActionGroups are filled lazily from the DrawViewModel on
 * first read and listen to each item, so the "select all" booleans follow the single checkboxes.
 * Change notices from the DrawViewModel reset those lists or re-read the filters, so both sides
 * stay in step.
 */
using Avalonia;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Draw;

namespace Once.VideoAnalyser.UI.Dialogs.SearchAction;

public class SearchActionDialogViewModel : DialogViewModelBase
{
  public Command CloseDialogCommand { get; private set; }
  private DrawViewModel? drawViewModel = null;
  /// <summary>
  /// Created on the first text change and kept afterwards; its IsEnabled also tells refreshFilters
  /// that typed text is still waiting to be sent.
  /// </summary>
  private DispatcherTimer? _searchDelayTimer = null;

  private string _searchText = null;
  public string SearchText
  {
    get { return _searchText; }
    set
    {
      if (_searchText != value)
      {
        _searchText = value;
        OnPropertyChanged(nameof(SearchText));
        // Each keystroke restarts the 500 ms wait, so typing "abc" quickly sends FilterText once
        // as "abc" rather than three times.
        if (_searchDelayTimer != null)
        {
          _searchDelayTimer.Stop();
        }
        else
        {
          _searchDelayTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(500) };
          _searchDelayTimer.Tick += OnSearchDelayTimerTick;
        }
        _searchDelayTimer.Start();
      }
    }
  }

  private void OnSearchDelayTimerTick(object sender, EventArgs e)
  {
    // A DispatcherTimer repeats, so it is stopped here to make each pause in typing send the text
    // only once.
    _searchDelayTimer.Stop();
    drawViewModel.FilterText = _searchText;
  }

  private bool _isGoodFilterOn = false;
  public bool IsGoodFilterOn
  {
    get { return _isGoodFilterOn; }
    // All five flags follow this pattern: only a real change is written to the DrawViewModel and
    // announced, so re-reading equal values in refreshFilters writes nothing back.
    set { if (value != _isGoodFilterOn) { _isGoodFilterOn = value; drawViewModel.IsGoodFilterOn = value; OnPropertyChanged(nameof(IsGoodFilterOn)); } }
  }

  private bool _isBadFilterOn = false;
  public bool IsBadFilterOn
  {
    get { return _isBadFilterOn; }
    set { if (value != _isBadFilterOn) { _isBadFilterOn = value; drawViewModel.IsBadFilterOn = value; OnPropertyChanged(nameof(IsBadFilterOn)); } }
  }

  public bool _hasDrawingsFilterOn = false;
  public bool HasDrawingsFilterOn
  {
    get { return _hasDrawingsFilterOn; }
    set { if (value != _hasDrawingsFilterOn) { _hasDrawingsFilterOn = value; drawViewModel.HasDrawingsFilterOn = value; OnPropertyChanged(nameof(HasDrawingsFilterOn)); } }
  }

  private bool _isFavoriteFilterOn = false;
  public bool IsFavoriteFilterOn
  {
    get { return _isFavoriteFilterOn; }
    set { if (value != _isFavoriteFilterOn) { _isFavoriteFilterOn = value; drawViewModel.IsFavoriteFilterOn = value; OnPropertyChanged(nameof(IsFavoriteFilterOn)); } }
  }

  private bool _isRemarkFilterOn = false;
  public bool IsRemarkFilterOn
  {
    get { return _isRemarkFilterOn; }
    set { if (value != _isRemarkFilterOn) { _isRemarkFilterOn = value; drawViewModel.IsRemarkFilterOn = value; OnPropertyChanged(nameof(IsRemarkFilterOn)); } }
  }

  /// <summary>
  /// Starts empty rather than null, so the getter's fill branch runs on the first read and again
  /// after DrawViewModel_PropertyChanged clears it.
  /// </summary>
  ObservableCollection<PlayerOrLabelViewModel>? players = new ObservableCollection<PlayerOrLabelViewModel>();
  public ObservableCollection<PlayerOrLabelViewModel>? Players
  {
    get
    {
      if (players == null || players.Count == 0)
      {
        if (players == null) { players = new ObservableCollection<PlayerOrLabelViewModel>(); }
        if (drawViewModel.PlayerList != null && drawViewModel.PlayerList.Any())
        {
          foreach (var pv in drawViewModel.PlayerList)
          {
            // Removing the handler before adding it keeps it attached once, even if the same item
            // is added again after a refill.
            pv.PropertyChanged -= Player_PropertyChanged;
            pv.PropertyChanged += Player_PropertyChanged;
            players.Add(pv);
          }
        }
        // Column visibility is computed from the count, so it is announced again once the list has
        // been filled.
        OnPropertyChanged(nameof(IsPlayersColumnVisible));
      }
      return players;
    }
  }

  private bool allPlayersIsSelected = false;
  public bool AllPlayersIsSelected
  {
    get { return allPlayersIsSelected; }
    set
    {
      if (allPlayersIsSelected != value)
      {
        allPlayersIsSelected = value;
        // Reading Players may fill the list first, so a select-all made before the first read
        // still reaches every player.
        if (Players != null && Players.Count() > 0)
        {
          foreach (var pv in Players)
          {
            // The handler is detached while writing, so each checkbox does not recompute the
            // all-selected flag partway through the loop; the flag is already set above.
            pv.PropertyChanged -= Player_PropertyChanged;
            pv.IsChecked = value;
            pv.PropertyChanged += Player_PropertyChanged;
          }
        }
        OnPropertyChanged(nameof(AllPlayersIsSelected));
      }
    }
  }

  private void Player_PropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    if (e.PropertyName == "IsChecked")
    {
      checkAndCorrectAllPlayersSelected();
    }
  }

  void checkAndCorrectAllPlayersSelected()
  {
    // True only for a non-empty list with no unchecked player. Three players with one unchecked
    // gives false, and an empty list gives false. The field is set directly, because the setter
    // would rewrite every checkbox.
    var a = players != null && players.Count() > 0 ? !players.Where(a => a.IsChecked == false).Any() : false;
    if (allPlayersIsSelected != a)
    {
      allPlayersIsSelected = a;
      OnPropertyChanged(nameof(AllPlayersIsSelected));
    }
  }

  List<ActionGroupNode>? actionGroups;
  public List<ActionGroupNode>? ActionGroups
  {
    get
    {
      if (actionGroups == null || actionGroups.Any() == false)
      {
        // A new list is built on each fill, which lets the DrawViewModel handler reset it by
        // setting the field to null.
        actionGroups = new List<ActionGroupNode>();
        foreach (var agv in drawViewModel.ActionGroupsForFilter)
        {
          agv.PropertyChanged -= ActionGroup_PropertyChanged;
          agv.PropertyChanged += ActionGroup_PropertyChanged;
          actionGroups.Add(agv);
        }
        OnPropertyChanged(nameof(IsActionGroupsColumnVisible));
      }
      return actionGroups;
    }
  }

  private bool allActionGroupsIsSelected = false;
  public bool AllActionGroupsIsSelected
  {
    get { return allActionGroupsIsSelected; }
    set
    {
      if (allActionGroupsIsSelected != value)
      {
        allActionGroupsIsSelected = value;
        if (ActionGroups != null && ActionGroups.Count() > 0)
        {
          foreach (var pv in ActionGroups)
          {
            pv.PropertyChanged -= ActionGroup_PropertyChanged;
            pv.UseInFilter = value;
            pv.PropertyChanged += ActionGroup_PropertyChanged;
          }
        }
        OnPropertyChanged(nameof(AllActionGroupsIsSelected));
      }
    }
  }

  private void ActionGroup_PropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    if (e.PropertyName == "UseInFilter")
    {
      checkAndCorrectAllActionGroupsSelected();
    }
  }

  void checkAndCorrectAllActionGroupsSelected()
  {
    // Uses the ActionGroups property, so the list is filled first if it has been reset.
    var a = ActionGroups != null && ActionGroups.Count() > 0 ? !ActionGroups.Where(a => a.UseInFilter == false).Any() : false;
    if (allActionGroupsIsSelected != a)
    {
      allActionGroupsIsSelected = a;
      OnPropertyChanged(nameof(AllActionGroupsIsSelected));
    }
  }

  public void ClearAllFilters()
  {
    // Handlers stay attached during these loops, so each change passes through checkAndCorrect and
    // the all-selected flags fall to false.
    if (ActionGroups != null && ActionGroups.Count() > 0)
    {
      foreach (var pv in ActionGroups) { pv.UseInFilter = false; }
    }
    if (Players != null && Players.Count() > 0)
    {
      foreach (var pv in Players) { if (pv.IsChecked == true) { pv.IsChecked = false; } }
    }
    if (actionGroups != null && actionGroups.Count() > 0)
    {
      foreach (var pv in actionGroups)
      {
        foreach (var ch in pv.Children)
        {
          if (ch.UseInFilter == true)
          {
            ch.UseInFilter = false;
          }
        }
      }
    }

    // Backing fields are reset without their setters, so the DrawViewModel is not written once per
    // flag and no debounce timer starts for the text.
    _isGoodFilterOn = false;
    _isBadFilterOn = false;
    _isRemarkFilterOn = false;
    _isFavoriteFilterOn = false;
    _hasDrawingsFilterOn = false;
    _searchText = string.Empty;
    // A null property name tells bindings that every property changed, so all flags and the text
    // are refreshed at once.
    OnPropertyChanged(null);

    // Sends all cleared values in one call instead of six separate property writes.
    drawViewModel.SetFilterInBulk(_isGoodFilterOn, _isBadFilterOn, _isFavoriteFilterOn, _isRemarkFilterOn, _hasDrawingsFilterOn, _searchText);
  }

  public SearchActionDialogViewModel(DrawViewModel drawViewModel)
  {
    CloseDialogCommand = new CloseDialogCommand(this);
    this.drawViewModel = drawViewModel;
    if (this.drawViewModel != null)
    {
      // The first copy is made before subscribing, so values written back to the DrawViewModel
      // during setup do not come back into this handler.
      refreshFilters();
      this.drawViewModel.PropertyChanged += DrawViewModel_PropertyChanged;
    }
  }

  private void DrawViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    if (e.PropertyName == nameof(DrawViewModel.ActionGroupsForFilter))
    {
      // Setting the field to null makes the next read of ActionGroups rebuild it, and the notice
      // makes bindings do that read.
      actionGroups = null;
      OnPropertyChanged(nameof(ActionGroups));
    }
    else if (e.PropertyName == nameof(DrawViewModel.PlayerList))
    {
      // Clearing keeps the same collection instance bound, and the empty count makes the getter
      // refill it on the next read.
      players?.Clear();
      OnPropertyChanged(nameof(Players));
    }
    else if (e.PropertyName == null || e.PropertyName == nameof(DrawViewModel.FilterText) || e.PropertyName.EndsWith("FilterOn"))
    {
      // A change of the DrawViewModel's filters re-reads all flags and text; the setters' equality
      // checks stop values that did not change from being written back. Other changes (the video
      // time of every frame) leave the text being typed alone.
      refreshFilters();
    }
  }

  /// <summary>
  /// These read the fields and not the properties, so checking visibility never starts a fill.
  /// </summary>
  public bool IsPlayersColumnVisible => players != null && players.Count() > 0;
  public bool IsActionGroupsColumnVisible => actionGroups != null && actionGroups.Count() > 0;

  void refreshFilters()
  {
    // While typed text has not yet been sent, the DrawViewModel still holds older text, so copying
    // it back would overwrite what the user is typing.
    if (_searchDelayTimer == null || !_searchDelayTimer.IsEnabled)
    {
      SearchText = drawViewModel.FilterText;
    }
    IsGoodFilterOn = drawViewModel.IsGoodFilterOn;
    IsBadFilterOn = drawViewModel.IsBadFilterOn;
    IsFavoriteFilterOn = drawViewModel.IsFavoriteFilterOn;
    IsRemarkFilterOn = drawViewModel.IsRemarkFilterOn;
    HasDrawingsFilterOn = drawViewModel.HasDrawingsFilterOn;
  }
}

/*
 * Builds one row of an action-template list as an Avalonia Border, in one of two layouts. The
 * live-analysis layout has a main button that fires the action, plus side buttons that toggle
 * good, bad and favorite or open a dialog. The edit layout has no buttons, and a plain click on
 * the row opens settings. Each row keeps its text, icons and recording indicators in step with its
 * ActionTemplateViewModel through bindings and property subscriptions. Both layouts share one
 * pointer state machine: a press records its origin, a move of five pixels or more on either axis
 * starts a drag through caller-supplied hooks, and in edit mode a release near the origin counts
 * as a click. Drag-over, leave and drop events go to optional callbacks, so the owning list
 * decides what a drop means.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.ViewModels;
using ReactiveUI;
using System;
using System.Linq;
using System.Windows.Input;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis;

public class ActionTemplateMiniPanelControl : Border
{
    /// <summary>
    /// The view model this row shows. It is the CommandParameter for the action buttons and the
    /// Source for the name and recording bindings.
    /// </summary>
    internal readonly ActionTemplateViewModel Item;
    private readonly Action<ActionTemplateViewModel> OnActionClicked;
    private readonly Action<ActionTemplateViewModel> OnActionWithDialogClicked;
    private readonly ICommand ToggleIsGoodCommand;
    private readonly ICommand ToggleIsBadCommand;
    private readonly ICommand ToggleIsFavoriteCommand;
    private readonly Action<ActionTemplateMiniPanelControl> OnEditTemplate;
    private readonly bool showCategoryStripe;
    private bool _isDragging = false;
    /// <summary>
    /// Set only while a drag is running, and cleared in the drag's finally block.
    /// </summary>
    private IDataTransfer _dragData = null!;
    /// <summary>
    /// Background captured just before the drag tint is applied, so it can be restored when the
    /// drag ends.
    /// </summary>
    private IBrush _originalBackground = null!;
    /// <summary>
    /// Pointer position of the last left press, relative to this control. Both the drag threshold
    /// and the edit-mode click test measure from it.
    /// </summary>
    private Point _pressOrigin;
    /// <summary>
    /// The press event is kept because DragDrop.DoDragDropAsync needs the pointer event that began
    /// the gesture, not the later move event.
    /// </summary>
    private PointerPressedEventArgs _pressEventArgs = null!;
    /// <summary>
    /// True when the press landed on one of the _noDragButtons or inside one. Such presses never
    /// start a drag, so the small toggle buttons stay clickable.
    /// </summary>
    private bool _pressOnControlButton;

    /// <summary>
    /// Produces the payload for a drag. When it is unset, or it returns null, no drag starts.
    /// </summary>
    public Func<IDataTransfer>? CreateDragData { get; set; }

    /// <summary>
    /// Decides the drag effect while something is dragged over this row. When it is unset, the
    /// event is left for ancestors.
    /// </summary>
    public Func<DragEventArgs, DragDropEffects>? OnDragOverHandler { get; set; }

    public Action? OnDragLeaveHandler { get; set; }

    /// <summary>
    /// Returns true when it consumed the drop. Otherwise the drop keeps bubbling to ancestors.
    /// </summary>
    public Func<DragEventArgs, bool>? OnDropHandler { get; set; }

    /// <summary>
    /// Called after every drag this row started, whether it succeeded or not, once the visual state
    /// has been restored.
    /// </summary>
    public Action? OnDragCompletedHandler { get; set; }

    /// <summary>
    /// Suffix appended to outline icon names. Like the other icon strings, the part after the bar
    /// names a resource brush for the icon's colour.
    /// </summary>
    private String iconOutlineBrush = "|BelroZo-BlueGreyLight";
    private const double DragStartThreshold = 5.0;
    /// <summary>
    /// Set only by the edit-layout constructor. It is what lets OnRowPointerReleased treat a short
    /// left click as a request to open settings.
    /// </summary>
    private readonly bool _rowClickOpensSettings;
    /// <summary>
    /// The side buttons that must not start a drag. In the edit layout it stays empty, so any press
    /// on the row may drag.
    /// </summary>
    private Control[] _noDragButtons = Array.Empty<Control>();
    /// <summary>
    /// True from a left press until release, capture loss or drag start. It stops a move or release
    /// from acting on a press this row never saw.
    /// </summary>
    private bool _pressReceived;
    /// <summary>
    /// Static recording dot, shown when the item is not recording.
    /// </summary>
    private Border _redCircle = null!;
    /// <summary>
    /// Blinking copy of the dot in the same grid cell, shown while the item is recording.
    /// </summary>
    private Border _animatedRedCircle = null!;

    /// <summary>
    /// Live-analysis layout. BuildContent must run before SetupBindings, because BuildContent
    /// assigns _redCircle and _animatedRedCircle, which SetupBindings binds.
    /// </summary>
    public ActionTemplateMiniPanelControl(
      ActionTemplateViewModel item,
      Action<ActionTemplateViewModel> onActionClicked,
      Action<ActionTemplateViewModel> onActionWithDialogClicked,
      ICommand toggleIsGoodCommand,
      ICommand toggleIsBadCommand,
      ICommand toggleIsFavoriteCommand,
      Action<ActionTemplateMiniPanelControl> onEditTemplate = null,
      bool showCategoryStripe = true)
  {
    this.Item = item;
    this.OnActionClicked = onActionClicked;
    this.OnActionWithDialogClicked = onActionWithDialogClicked;
    this.ToggleIsGoodCommand = toggleIsGoodCommand;
    this.ToggleIsBadCommand = toggleIsBadCommand;
    this.ToggleIsFavoriteCommand = toggleIsFavoriteCommand;
    this.OnEditTemplate = onEditTemplate;
    this.showCategoryStripe = showCategoryStripe;
        this.Cursor = new Cursor(StandardCursorType.Hand);
    this.Child = (Control) this.BuildContent();
    this.SetupBindings();
    this.SetupContextMenu();
    this.SetupDragDrop();
  }

  /// <summary>
  /// Edit layout. The toggle commands and OnActionClicked stay null because BuildContentForEdit
  /// creates no buttons. SetupBindings is not called, so the recording dots are not bound to
  /// IsRecording here. editAction is stored as OnActionWithDialogClicked and runs on a plain row
  /// click.
  /// </summary>
  public ActionTemplateMiniPanelControl(
      ActionTemplateViewModel item,
      Action<ActionTemplateViewModel> editAction,
      Action<ActionTemplateMiniPanelControl> onEditTemplate = null,
      bool showCategoryStripe = true)
  {
    this.Item = item;
    this.OnActionWithDialogClicked = editAction;
    this.OnEditTemplate = onEditTemplate;
    this.showCategoryStripe = showCategoryStripe;
    this._rowClickOpensSettings = true;
        this.Cursor = new Cursor(StandardCursorType.Hand);
    this.Child = (Control) this.BuildContentForEdit();
    this.SetupContextMenu();
    this.SetupDragDrop();
  }

  private void SetupDragDrop()
  {
    // The row must accept drops itself for the drag-over and drop handlers below to receive
    // events.
    DragDrop.SetAllowDrop((Interactive) this, true);
    // Tunnel routing with handledEventsToo set to true lets this handler see a press before child
    // buttons handle it and mark it handled. Without both settings, presses on the inner buttons
    // would never record an origin.
    this.AddHandler<PointerPressedEventArgs>(InputElement.PointerPressedEvent, (EventHandler<PointerPressedEventArgs>) ((s, e) =>
    {
      PointerPoint point = e.GetCurrentPoint((Visual) this);
      // Right and middle presses leave the press state untouched, so they cannot start a drag.
      if (!point.Properties.IsLeftButtonPressed)
        return;
      this._pressOrigin = point.Position;
      this._pressEventArgs = e;
      this._pressReceived = true;

      // Walks from the pressed visual up through its ancestors, stopping at this row. It checks
      // whether any visual on the way is one of the side buttons, so a press on an icon inside a
      // button still counts as a press on that button.
      this._pressOnControlButton = e.Source is Visual visual && visual.GetSelfAndVisualAncestors().TakeWhile(a => !ReferenceEquals(a, this)).Any(a => Array.IndexOf(this._noDragButtons, a) >= 0);
    }), RoutingStrategies.Tunnel, true);
    // This is an async lambda on an event, so the awaited drag keeps running after the handler
    // returns. _isDragging blocks a second drag from starting while the first is still in
    // progress.
    this.PointerMoved += (async (s, e) =>
    {
      if (_isDragging || CreateDragData == null)
        return;
      if (!e.GetCurrentPoint((Visual)this).Properties.IsLeftButtonPressed)
        return;
      if (this._pressOnControlButton)
        return;
      if (!this._pressReceived || this._pressEventArgs == null)
        return;
      // Each axis is checked on its own, not by distance. For example, with a press at (10,10), a
      // move to (13,14) gives offsets 3 and 4, so nothing happens. A move to (16,11) gives an X
      // offset of 6, so the drag starts.
      Point vector = e.GetCurrentPoint((Visual) this).Position - this._pressOrigin;
      if (Math.Abs(vector.X) < 5.0 && Math.Abs(vector.Y) < 5.0)
        return;
      this._isDragging = true;
      // Clearing the press flag here means the release that ends the drag is not also taken as a
      // click by OnRowPointerReleased.
      this._pressReceived = false;
      this._dragData = this.CreateDragData();
      if (this._dragData == null)
      {
        // A null payload cancels the drag. The press stays cleared, so this gesture will not try
        // again.
        this._isDragging = false;
      }
      else
      {
        this._originalBackground = (IBrush) this.Background;
        // Darkens the row while it is being dragged.
        this.Background = (IBrush) Brush.Parse("#2A2A2D");
        try
        {
          await DragDrop.DoDragDropAsync(this._pressEventArgs, this._dragData, DragDropEffects.Move | DragDropEffects.Link);
        }
        finally
        {
          this.Background = this._originalBackground;
          this._dragData = null!;
          this._isDragging = false;
          this._pressEventArgs = null!;
          var handler = this.OnDragCompletedHandler;
          if (handler != null)
            handler();
        }
      }
    });
    this.PointerReleased += this.OnRowPointerReleased;
    // Losing capture ends the gesture, so a stale press cannot later trigger a drag or a click.
    this.PointerCaptureLost += ((_, _) =>
    {
      this._pressReceived = false;
      this._pressEventArgs = null!;
    });
    this.AddHandler<DragEventArgs>(DragDrop.DragOverEvent, (EventHandler<DragEventArgs>) ((s, e) =>
    {
      if (this.OnDragOverHandler == (Func<DragEventArgs,DragDropEffects>) null)
        return;
      // The effect returned by the hook becomes the cursor feedback. Marking the event handled
      // stops ancestors from overriding it.
      e.DragEffects = this.OnDragOverHandler(e);
      e.Handled = true;
    }), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
    // The leave event is never marked handled, so containers also see it.
    this.AddHandler<DragEventArgs>(DragDrop.DragLeaveEvent, (EventHandler<DragEventArgs>) ((s, e) =>
    {
      var handler = this.OnDragLeaveHandler;
      if (handler != null)
        handler();
    }), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
    this.AddHandler<DragEventArgs>(DragDrop.DropEvent, (EventHandler<DragEventArgs>) ((s, e) =>
    {
      if (this.OnDropHandler == (Func<DragEventArgs,bool>) null)
        return;
      if (OnDropHandler(e))
        e.Handled = true;
    }), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
  }

  /// <summary>
  /// The columns are: category stripe, label block, visibility eye, settings icon. Both icons have
  /// IsHitTestVisible set to false, so clicks on them reach the row and go through
  /// OnRowPointerReleased. The addTime and addLable flags decide whether the time line and the
  /// label chips are built.
  /// </summary>
  private Grid BuildContentForEdit(bool addTime = true, bool addLable = true)
  {
    Grid child = new Grid()
    {
      ColumnDefinitions = new ColumnDefinitions("auto,*,24,24"),
      Background = (IBrush) Brushes.Transparent,
      Margin = new Thickness(0.0, 0.0, 6.0, 4.0)
    };
    if (this.showCategoryStripe)
    {
      Border border = new Border()
      {
        Background = (IBrush) Brush.Parse(this.Item.Color),
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
        Width = 2.0,
        Margin = new Thickness(0.0, 0.0, 10.0, 0.0),
        CornerRadius = new CornerRadius(0.0)
      };
      Grid.SetColumn((Control) border, 0);
      ((Panel) child).Children.Add((Control) border);
    }
    Control control = this.ContructActionLableInfo(child, addTime, addLable);
    Grid.SetColumn(control, 1);
    ((Panel) child).Children.Add(control);
    int iconSize = 12;
    Once.VideoAnalyser.UI.Controls.ImageControl isActionVisibleImage = new Once.VideoAnalyser.UI.Controls.ImageControl()
    {
      Width = (double) iconSize,
      Height = (double) iconSize,
      IsHitTestVisible = false,
      VerticalAlignment = VerticalAlignment.Center,
      HorizontalAlignment = HorizontalAlignment.Center
    };
    // Visible items show the eye with the shared outline suffix. Hidden items show a crossed eye
    // with a fixed brush.
    Action updateisActionVisibleImageIcon = (Action) (() => {
      if (this.Item.IsVisible)
            isActionVisibleImage.Source = "EyeIconVisible" + iconOutlineBrush;
      else
            isActionVisibleImage.Source = "EyeIconNotVisible|BelroZo-GreyInputBackground";
    });
    updateisActionVisibleImageIcon();

    // ObservableForProperty does not emit the current value, which is why the icon is also set
    // once just above.
    Item.ObservableForProperty<ActionTemplateViewModel, bool>(x => x.IsVisible).Subscribe(_ => updateisActionVisibleImageIcon());

        Grid.SetColumn(isActionVisibleImage, 2);
    ((Panel) child).Children.Add((Control) isActionVisibleImage);
    Once.VideoAnalyser.UI.Controls.ImageControl contextMenuImage = new Once.VideoAnalyser.UI.Controls.ImageControl()
    {
      Source = "SettingsTabIcon" + this.iconOutlineBrush,
      Width = (double) iconSize,
      Height = (double) iconSize,
      IsHitTestVisible = false,
      VerticalAlignment = VerticalAlignment.Center,
      HorizontalAlignment = HorizontalAlignment.Center
    };
    Grid.SetColumn(contextMenuImage, 3);
    ((Panel) child).Children.Add((Control) contextMenuImage);
    return child;
  }

  /// <summary>
  /// Stacks the name line in row 0, the time line in row 1 and the label chips in row 2. The block
  /// ignores hit testing, so the row underneath gets all pointer input.
  /// </summary>
  private Control ContructActionLableInfo(Grid mainGrid, bool addTime, bool addLable)
  {
    Grid child = new Grid()
    {
      IsHitTestVisible = false,
      RowDefinitions = new RowDefinitions("auto,auto,auto"),
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalAlignment = VerticalAlignment.Stretch,
      Margin = new Thickness(0.0, 6.0, 0.0, 6.0)
    };
    // mainGrid is passed down so the name line can react to hovering over the whole row, not just
    // over its own text.
    Grid nameGrid = this.ContructActionLableName(mainGrid);
    ((Panel) child).Children.Add((Control) nameGrid);
    if (addTime)
    {
      Control timeInfo = this.ContructActionTimeInfo(mainGrid);
      Grid.SetRow(timeInfo, 1);
      ((Panel) child).Children.Add(timeInfo);
    }
    if (addLable)
    {
      Control labelChips = this.ContructActionLabels(mainGrid);
      Grid.SetRow(labelChips, 2);
      ((Panel) child).Children.Add(labelChips);
    }
    return (Control) child;
  }

  /// <summary>
  /// Builds the edit-layout name line: recording dot, trimmed name and hotkey. It wires hover on
  /// mainGrid to restyle the whole row and stores the dot in _redCircle.
  /// </summary>
  private Grid ContructActionLableName(Grid mainGrid)
  {
    int fontSize = 12;
    TextBlock hotkeyTextBlock = new TextBlock()
    {
      Text = string.IsNullOrEmpty(this.Item.RecordingHotkey) ? "" : string.Format("({0})", this.Item.RecordingHotkeyDisplay),
      Foreground = Brush.Parse("#DDE0E1"),
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
      Background = (IBrush) Brushes.Transparent,
      MinHeight = 0.0,
      FontSize = (double) fontSize,
      Margin = new Thickness(4.0, 0.0, 0.0, 0.0)
    };
    ToolTip.SetTip((Control) hotkeyTextBlock, Labels.GetLabel("AnalyseWindow_Hotkey_ToolTip"));
    // WhenAnyValue emits at once and on each change of the key or its modifier. A modifier change
    // alone therefore refreshes the bracketed display text.
    this.WhenAnyValue(x => x.Item.RecordingHotkey,
    x => x.Item.RecordingHotKeyModifier)
    .Subscribe(_ => {
        hotkeyTextBlock.Text = string.IsNullOrEmpty(Item.RecordingHotkey) ? "" : string.Format("({0})", Item.RecordingHotkeyDisplay);
    });
    Border div = new Border()
    {
      Background = this.Item.RecordingTypeIsContinuous ? Brush.Parse("#ad4a4a") : (IBrush) Brushes.Transparent,
      Width = 8.0,
      Height = 8.0,
      CornerRadius = new CornerRadius(10.0),
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center
    };
    ToolTip.SetTip((Control) div, Labels.GetLabel("AnalyseWindow_RecordedAction_ToolTip"));
    // When the recording type changes, a continuous item turns pure red if the row is being
    // hovered and the dim red otherwise. A non-continuous item becomes transparent.
    this.Item.ObservableForProperty<ActionTemplateViewModel, bool>(x => x.RecordingTypeIsContinuous).Subscribe(_ => div.Background = !this.Item.RecordingTypeIsContinuous ? (IBrush) Brushes.Transparent : (mainGrid.IsPointerOver ? (IBrush) Brushes.Red : Brush.Parse("#ad4a4a")));
    TextBlock label = new TextBlock()
    {
      TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalAlignment = VerticalAlignment.Center,
      [!TextBlock.TextProperty] = new Binding("Name")
      {
        Source = this.Item,
        Mode = BindingMode.OneWay
      },
      FontSize = (double) fontSize,
      Margin = new Thickness(5.0, 0.0, 0.0, 0.0),
      Foreground = Brush.Parse("#DDE0E1")
    };
    // The name tooltip reads "Name (hotkey)". It is refreshed when RecordingHotkeyDisplay changes.
    ToolTip.SetTip((Control) label, string.Format("{0} ({1})", this.Item.Name, this.Item.RecordingHotkeyDisplay));
    this.Item.ObservableForProperty<ActionTemplateViewModel, string>(x => x.RecordingHotkeyDisplay).Subscribe(_ => ToolTip.SetTip((Control) label, string.Format("{0} ({1})", this.Item.Name, this.Item.RecordingHotkeyDisplay)));
    Grid child = new Grid()
    {
      HorizontalAlignment = HorizontalAlignment.Left,
      ColumnDefinitions = new ColumnDefinitions("15, *, auto")
    };
    Grid.SetColumn((Control) div, 0);
    ((Panel) child).Children.Add((Control) div);
    Grid.SetColumn((Control) label, 1);
    ((Panel) child).Children.Add((Control) label);
    Grid.SetColumn((Control) hotkeyTextBlock, 2);
    ((Panel) child).Children.Add((Control) hotkeyTextBlock);
    mainGrid.PointerEntered += ((s, e) => {
      label.Foreground = (IBrush) Brushes.White;
      // The hover background depends on whether the recording dot is visible, so recording and
      // idle rows are highlighted differently.
      if (div.IsVisible)
        this.Background = (IBrush) Application.Current.FindResource("BelroZo-GreyInputBackground");
      else
        this.Background = Brush.Parse("#212121");
      div.Background = (IBrush) (this.Item.RecordingTypeIsContinuous ? Brushes.Red : Brushes.Transparent);
    });
    mainGrid.PointerExited += ((s, e) =>
    {
      label.Foreground = Brush.Parse("#DDE0E1");
      if (div.IsVisible)
        this.Background = (IBrush) Brushes.Transparent;
      else
        this.Background = Brush.Parse("#19191A");

      // On exit, the dot returns to the dim red for continuous items, so hover is the only time it
      // shows pure red.
      div.Background = this.Item.RecordingTypeIsContinuous ? Brush.Parse("#ad4a4a") : (IBrush) Brushes.Transparent;
    });
    this._redCircle = div;
    return child;
  }

  /// <summary>
  /// Shows either the continuous-mode label or the capture window around the action time. For
  /// example, a DefaultStart of 5 and a DefaultEnd of 10 give "-5 sec • +10 sec".
  /// </summary>
  private Control ContructActionTimeInfo(Grid mainGrid)
  {
    TextBlock timeData = new TextBlock()
    {
      Foreground = Avalonia.Application.Current?.FindResource("BelroZo-GreyLight") as Avalonia.Media.IBrush,
      FontSize = 12.0,
      Margin = new Thickness(20.0, 2.0, 0.0, 0.0)
    };
    Action updateTimeInfo = (Action) (() =>
    {
      if (this.Item.RecordingTypeIsContinuous)
        timeData.Text = Labels.GetLabel("ActionTemplate_EditAction_RecordMode_ContinuousMode");
      else
        timeData.Text = "-" + this.Item.DefaultStart.ToString() + " sec • +" + this.Item.DefaultEnd.ToString() + " sec";
    });
    updateTimeInfo();
    // Any change to the start, the end or the recording type recomputes the text. The subscription
    // also fires once when it is created.
    this.WhenAnyValue(
    x => x.Item.DefaultStart, 
    x => x.Item.DefaultEnd, 
    x => x.Item.RecordingTypeIsContinuous).Subscribe(_ => updateTimeInfo());
    return (Control) timeData;
  }

  /// <summary>
  /// Shows one rounded chip per entry in Item.ExtraLabelsToShow, wrapping onto new lines when the
  /// row is too narrow.
  /// </summary>
  private Control ContructActionLabels(Grid mainGrid)
  {
    WrapPanel wrapPanel = new WrapPanel()
    {
      Margin = new Thickness(20.0, 4.0, 6.0, 0.0),
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalAlignment = VerticalAlignment.Top
    };
    Func<string, Control> costructLable = (Func<string, Control>) (name =>
    {
      TextBlock child = new TextBlock()
      {
        Margin = new Thickness(5.0, 3.0),
        Foreground = Avalonia.Application.Current?.FindResource("BelroZo-GreyLight") as Avalonia.Media.IBrush,
        FontSize = 12.0,
        VerticalAlignment = VerticalAlignment.Center,
        Text = name
      };
      Border border = new Border()
      {
        Child = (Control) child,
        Height = 22.0,
        Margin = new Thickness(0.0, 0.0, 3.0, 2.0),
        CornerRadius = new CornerRadius(10.0),
        BorderBrush = Application.Current?.FindResource("BelroZo-GreyLight") as Avalonia.Media.IBrush,
        BorderThickness = new Thickness(1.0)
      };
      return (Control) border;
    });
    // Rebuilds every chip from scratch, so adds, removes, moves and resets of the collection are
    // all handled the same way.
    Action fillWrapPanel = (Action) (() =>
    {
      ((Panel) wrapPanel).Children.Clear();
      foreach (string extraLabel in this.Item.ExtraLabelsToShow)
        ((Panel) wrapPanel).Children.Add(costructLable(extraLabel));
    });
    fillWrapPanel();
    this.Item.ExtraLabelsToShow.CollectionChanged += ((s, e) => fillWrapPanel());
    return (Control) wrapPanel;
  }

  /// <summary>
  /// Builds the live-analysis layout. The main button holds the stripe, the recording dots and the
  /// name with its hotkey. Four fixed 20-pixel columns hold the good, bad and favorite toggles and
  /// the dialog button. It also records which controls are the dots and which are the non-dragging
  /// buttons.
  /// </summary>
  private Grid BuildContent()
  {
    Border border1 = new Border()
    {
      Background = Brush.Parse(this.Item.Color),
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalAlignment = VerticalAlignment.Stretch,
      Width = 2.0,
      Margin = new Thickness(0.0, 0.0, 10.0, 0.0),
      CornerRadius = new CornerRadius(0.0)
    };
    int fontSize = 12;
    TextBlock hotkeyTextBlock = new TextBlock()
    {
      Text = string.IsNullOrEmpty(this.Item.RecordingHotkey) ? "" : string.Format("({0})", this.Item.RecordingHotkeyDisplay),
      Foreground = Brush.Parse("#DDE0E1"),
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
      Background = Brushes.Transparent,
      MinHeight = 0.0,
      FontSize = (double) fontSize,
      Margin = new Thickness(0.0, 0.0, 5.0, 0.0)
    };
    ToolTip.SetTip((Control) hotkeyTextBlock, Labels.GetLabel("AnalyseWindow_Hotkey_ToolTip"));
    Border div = new Border()
    {
      Background = this.Item.RecordingTypeIsContinuous ? Brush.Parse("#ad4a4a") : (IBrush) Brushes.Transparent,
      Width = 8.0,
      Height = 8.0,
      CornerRadius = new CornerRadius(10.0),
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center
    };
    ToolTip.SetTip((Control) div, Labels.GetLabel("AnalyseWindow_RecordedAction_ToolTip"));
    // A second dot in the same grid cell as div. SetupBindings makes exactly one of the two
    // visible, depending on IsRecording.
    Border border2 = new Border()
    {
      Background = this.Item.RecordingTypeIsContinuous ? Brush.Parse("#ad4a4a") : (IBrush) Brushes.Transparent,
      Width = 8.0,
      Height = 8.0,
      CornerRadius = new CornerRadius(10.0),
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
      IsVisible = false
    };
    Border redCircle = (Border) border2;
    ToolTip.SetTip((Control) redCircle, Labels.GetLabel("AnalyseWindow_RecordedAction_ToolTip"));

    // The blink animation is attached only if the item is continuous when the row is built. A
    // later change of recording type does not add or remove it.
    if (this.Item.RecordingTypeIsContinuous)
      redCircle.Styles.Add((IStyle)AddRecordingStyle());
    
    TextBlock label = new TextBlock()
    {
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalAlignment = VerticalAlignment.Center,
      FontSize = (Double)fontSize,
      Margin = new Thickness(5.0, 0.0, 5.0, 0.0),
      TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
      Foreground = Brush.Parse("#DDE0E1"),
      [!TextBlock.TextProperty] = new Binding("Name")
    {
      Source = this.Item,
      Mode = BindingMode.OneWay
    }
    };
    ToolTip.SetTip((Control) label, string.Format("{0} ({1})", this.Item.Name, this.Item.RecordingHotkeyDisplay));
    this.Item.ObservableForProperty<ActionTemplateViewModel, string>(x => x.RecordingHotkeyDisplay).Subscribe(_ => ToolTip.SetTip((Control) label, string.Format("{0} ({1})", this.Item.Name, this.Item.RecordingHotkeyDisplay)));
    // The columns are: optional category stripe, a 15-pixel cell for the dots, then the name and
    // hotkey.
    Grid child1 = new Grid()
    {
      Background = (IBrush)Brushes.Transparent,
      ColumnDefinitions = new ColumnDefinitions("auto,15,*")
    };
    if (this.showCategoryStripe)
    {
      Grid.SetColumn((Control) border1, 0);
      ((Panel) child1).Children.Add((Control) border1);
    }
    Grid.SetColumn((Control) div, 1);
    Grid.SetColumn((Control) border2, 1);
    ((Panel) child1).Children.Add((Control) div);
    ((Panel) child1).Children.Add((Control) border2);
    Grid child2 = new Grid()
    {
      HorizontalAlignment = HorizontalAlignment.Left,
      ColumnDefinitions = new ColumnDefinitions("*, auto")
    };
    Grid grid1 = child2;
    ((Panel) grid1).Children.Add((Control) label);
    Grid.SetColumn((Control) hotkeyTextBlock, 1);
    ((Panel) grid1).Children.Add((Control) hotkeyTextBlock);
    Grid.SetColumn((Control) grid1, 2);
    ((Panel) child1).Children.Add((Control) grid1);

    Button actionButton = new Button()
    {
      Content = child1,
      CornerRadius = new CornerRadius(5.0, 3.0, 3.0, 5.0),
      Background = (IBrush) Brushes.Transparent,
      Focusable = false,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalAlignment = VerticalAlignment.Stretch,
      HorizontalContentAlignment = HorizontalAlignment.Left,
      Padding = new Thickness(0.0),
      BorderThickness = new Thickness(0.0),
      Command = (ICommand) new RelayCommand<ActionTemplateViewModel>((Action<ActionTemplateViewModel>) (avm => this.OnActionClicked(avm))),
      CommandParameter = this.Item
    };
    Button button1 = actionButton;
    // While the button is hovered, the template's ContentPresenter keeps the button's own
    // transparent background, so the theme's hover fill does not cover the row highlight below.
    button1.Styles.Add((IStyle) new Avalonia.Styling.Style((Func<Selector, Selector>) (x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>()))
    {
      Setters = {
        new Setter((AvaloniaProperty) Button.BackgroundProperty, button1.Background)
      }
    });
    // Each toggle binds its icon to a boolean property path. The filled image is shown when that
    // property is true, and the outline image otherwise.
    Button button2 = this.CreateToggleButton(this.ToggleIsGoodCommand, this.Item, "IsGood", "ThumbsUpFillIcon|BelroZo-Green", "ThumbsUpOutlineIcon" + this.iconOutlineBrush);
    ToolTip.SetTip((Control) button2, Labels.GetLabel("AnalyseWindow_ThumbsUp_ToolTip"));
    Button button3 = this.CreateToggleButton(this.ToggleIsBadCommand, this.Item, "IsBad", "ThumbsDownFillIcon|#EC2310", "ThumbsDownOutlineIcon" + this.iconOutlineBrush);
    ToolTip.SetTip((Control) button3, Labels.GetLabel("AnalyseWindow_ThumbsDown_ToolTip"));
    Button button4 = this.CreateToggleButton(this.ToggleIsFavoriteCommand, this.Item, "IsFavorite", "FavoritesFillIcon|#FFC124", "FavoritesOutlineIcon" + this.iconOutlineBrush);
    ToolTip.SetTip((Control) button4, Labels.GetLabel("AnalyseWindow_Favorite_ToolTip"));
    int iconSize = 12;
    Once.VideoAnalyser.UI.Controls.ImageControl launchActionWithOpenDialogImage = new Once.VideoAnalyser.UI.Controls.ImageControl()
    {
      Source = "PopupIcon" + this.iconOutlineBrush,
      Width = (double) iconSize,
      Height = (double) iconSize,
      VerticalAlignment = VerticalAlignment.Center,
      HorizontalAlignment = HorizontalAlignment.Center
    };

    Button launchActionWithOpenDialogButton = new Button()
    {
      Content = launchActionWithOpenDialogImage,
      Foreground = (IBrush) Brushes.White,
      Background = (IBrush) Brushes.Transparent,
      Focusable = false,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalAlignment = VerticalAlignment.Stretch,
      HorizontalContentAlignment = HorizontalAlignment.Center,
      Padding = new Thickness(0.0),
      Command = (ICommand)new RelayCommand<ActionTemplateViewModel>((Action<ActionTemplateViewModel>)(avm => this.OnActionWithDialogClicked(avm))),
      CommandParameter = this.Item
    };
    // Brightens the popup icon while it is hovered, and restores the outline colour on exit.
    launchActionWithOpenDialogButton.PointerEntered += (EventHandler<PointerEventArgs>) ((s, e) => launchActionWithOpenDialogImage.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("BelroZo-White"));
    launchActionWithOpenDialogButton.PointerExited += (EventHandler<PointerEventArgs>) ((s, e) => launchActionWithOpenDialogImage.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("BelroZo-BlueGreyLight"));
    ToolTip.SetTip((Control) launchActionWithOpenDialogButton, Labels.GetLabel("AnalyseWindow_EditAndTagAction_ToolTip"));
    Grid grid2 = new Grid()
    {
      Background = (IBrush) Brushes.Transparent,
      Margin = new Thickness(0.0, 0.0, 2.0, 0.0)
    };
    // The 6-star first column takes all width left over after the four fixed 20-pixel button
    // columns.
    grid2.ColumnDefinitions.Add(new ColumnDefinition(6.0, GridUnitType.Star));
    for (int index = 0; index < 4; ++index)
      grid2.ColumnDefinitions.Add(new ColumnDefinition(20.0, GridUnitType.Pixel));
    Grid.SetColumn((Control) button1, 0);
    ((Panel) grid2).Children.Add((Control) button1);
    Grid.SetColumn((Control) button2, 1);
    ((Panel) grid2).Children.Add((Control) button2);
    Grid.SetColumn((Control) button3, 2);
    ((Panel) grid2).Children.Add((Control) button3);
    Grid.SetColumn((Control) button4, 3);
    ((Panel) grid2).Children.Add((Control) button4);
    Grid.SetColumn((Control) launchActionWithOpenDialogButton, 4);
    ((Panel) grid2).Children.Add((Control) launchActionWithOpenDialogButton);

    actionButton.PointerEntered += ((s, e) => {
      label.Foreground = (IBrush) Brushes.White;
      // The row background is chosen from whether the static dot is visible, which under the
      // IsRecording binding means the item is not recording.
      if (div.IsVisible)
        this.Background = (IBrush) Avalonia.Application.Current.FindResource("BelroZo-GreyInputBackground");
      else
        this.Background = Brush.Parse("#212121");
      div.Background = (IBrush) (this.Item.RecordingTypeIsContinuous ? Brushes.Red : Brushes.Transparent);
    });
    actionButton.PointerExited += ((s, e) =>
    {
      if ((string)(IConvertible)label.Tag == "")
        label.Foreground = Brush.Parse("#DDE0E1");
      if (div.IsVisible)
        this.Background = (IBrush) Brushes.Transparent;
      else
        this.Background = Brush.Parse("#19191A");

      div.Background = this.Item.RecordingTypeIsContinuous ? Brush.Parse("#ad4a4a") : (IBrush) Brushes.Transparent;
    });
    this._redCircle = div;
    this._animatedRedCircle = redCircle;
    // The main action button is left out on purpose. Dragging from the name area starts a drag,
    // while presses on these four buttons never do.
    this._noDragButtons = new Control[4]{ (Control) button2, (Control) button3, (Control) button4, (Control) launchActionWithOpenDialogButton };
    return grid2;
  }

  /// <summary>
  /// Binds the row background and the two dots to Item.IsRecording. The row becomes dark while
  /// recording. The static dot shows when the item is not recording, and the blinking dot when it
  /// is.
  /// </summary>
  private void SetupBindings()
  {
    this.Bind(BackgroundProperty, new Binding("IsRecording")
    {
      Source = this.Item,
      Converter = (IValueConverter) new FuncValueConverter<bool, IBrush>(b => b ? Brush.Parse("#19191A") : (IBrush) Brushes.Transparent)
    });

    _redCircle.Bind(IsVisibleProperty, new Binding("IsRecording")
    {
      Source = this.Item,
      Converter = (IValueConverter) new FuncValueConverter<bool, bool>(b => !b)
    });

    _animatedRedCircle.Bind(IsVisibleProperty, new Binding("IsRecording")
    {
      Source = this.Item,
      Converter = (IValueConverter) new FuncValueConverter<bool, bool>(b => b)
    });
  }

  /// <summary>
  /// Adds a context menu only when an edit-template callback was given. Without one, right presses
  /// are left alone.
  /// </summary>
  private void SetupContextMenu()
  {
    if (OnEditTemplate == null)
      return;
    ContextMenu contextMenu = new ContextMenu();
    ItemCollection items = (contextMenu).Items;
    MenuItem menuItem = new MenuItem()
    {
      Header = "Edit template",
      Command = (ICommand) new RelayCommand<ActionTemplateMiniPanelControl>((Action<ActionTemplateMiniPanelControl>) (c =>
      {
        var handler = c.OnEditTemplate;
        if (handler != null)
          handler(c);
      })),
      CommandParameter = this
    };
    items.Add(menuItem);
    this.ContextMenu = contextMenu;
    // Opens the menu on the right press itself and marks it handled, so it appears at once instead
    // of waiting for release.
    this.PointerPressed += ((s, e) =>
    {
      if (!(s is Border border) || !e.GetCurrentPoint((Visual) border).Properties.IsRightButtonPressed || border.ContextMenu == null)
        return;
      border.ContextMenu.Open();
      e.Handled = true;
    });
  }

  /// <summary>
  /// Builds a small icon button. Its command and parameter come from the caller. Its image follows
  /// a boolean binding, and hover recolouring applies only while the value is false.
  /// </summary>
  private Button CreateToggleButton(
    ICommand cmd,
    object cmdParam,
    string binding,
    string isCheckedImage,
    string isUncheckedImage)
  {
    Button button = new Button()
    {
      Background = (IBrush) Brushes.Transparent,
      VerticalAlignment = VerticalAlignment.Stretch,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalContentAlignment = VerticalAlignment.Center,
      HorizontalContentAlignment = HorizontalAlignment.Center,
      Command = cmd,
      CommandParameter = cmdParam
    };
    int iconSize = 12;
    Once.VideoAnalyser.UI.Controls.ImageControl imageControl = new Once.VideoAnalyser.UI.Controls.ImageControl()
    {
      Source = null,
      Width = (double) iconSize,
      Height = (double) iconSize
    };
    // The binding has no Source, so its path is resolved against the image control's data context,
    // not against cmdParam.
    imageControl.Bind(Nornevia.Controls.ImageControl.SourceProperty, new Binding(binding)
    {
      Converter = (IValueConverter) new FuncValueConverter<bool, string>((b =>
      {
        try
        {
          // Handlers are always removed first, so repeated conversions never attach them twice.
          button.PointerEntered -= new EventHandler<PointerEventArgs>(ToggleButton_PointerEntered);
          button.PointerExited -= new EventHandler<PointerEventArgs>(ToggleButton_PointerExited);
          // Only unchecked icons get hover recolouring, so a filled icon keeps its own colour
          // under the pointer.
          if (!b)
          {
            button.PointerEntered += new EventHandler<PointerEventArgs>(ToggleButton_PointerEntered);
            button.PointerExited += new EventHandler<PointerEventArgs>(ToggleButton_PointerExited);
          }
          // For example, for IsGood true the image is "ThumbsUpFillIcon|BelroZo-Green", and for
          // false it is the outline icon with the shared outline suffix.
          return b ? isCheckedImage : isUncheckedImage;
        }
        catch
        {
          // Any failure gives an empty source instead of an exception from inside the binding.
          return string.Empty;
        }
      }))
    });
    button.Content = imageControl;
    return button;
  }

  /// <summary>
  /// Shared hover handler. It ignores senders that are not a Button holding an ImageControl.
  /// </summary>
  private static void ToggleButton_PointerEntered(object? sender, PointerEventArgs e)
  {
    if (!(sender is Button button) || !(button.Content is Once.VideoAnalyser.UI.Controls.ImageControl content))
      return;
    content.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("BelroZo-White");
  }

  private static void ToggleButton_PointerExited(object? sender, PointerEventArgs e)
  {
    if (!(sender is Button button) || !(button.Content is Once.VideoAnalyser.UI.Controls.ImageControl content))
      return;
    content.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("BelroZo-BlueGreyLight");
  }

  /// <summary>
  /// Builds a style whose animation swings a Border's background between pure red and dim red. Each
  /// pass takes 0.5 seconds and alternates direction forever, so a full blink cycle lasts one
  /// second.
  /// </summary>
  public static Avalonia.Styling.Style AddRecordingStyle()
  {
    return new Avalonia.Styling.Style((Func<Selector, Selector>) (x => x.OfType<Border>()))
    {
      Animations = {
        new Avalonia.Animation.Animation()
        {
          Duration = TimeSpan.FromSeconds(0.5),
          IterationCount = Avalonia.Animation.IterationCount.Infinite,
          PlaybackDirection = Avalonia.Animation.PlaybackDirection.Alternate,
          Children = {
            new KeyFrame()
            {
              Cue = new Avalonia.Animation.Cue(0.0),
              Setters = {
                (IAnimationSetter) new Setter((AvaloniaProperty)Border.BackgroundProperty, Brushes.Red)
              }
            },
            new KeyFrame()
            {
              Cue = new Avalonia.Animation.Cue(1.0),
              Setters = {
                (IAnimationSetter) new Setter((AvaloniaProperty)Border.BackgroundProperty, Brush.Parse("#ad4a4a"))
              }
            }
          }
        }
      }
    };
  }

  /// <summary>
  /// Handles a click in the edit layout. The press state is always cleared first. Settings open
  /// only when all of these hold: a left press was seen, the row is in edit mode, no drag is
  /// running, a callback exists, and the release is inside the row within 5 pixels of the origin on
  /// each axis. For example, a press at (40,12) and release at (43,15) opens settings, but a
  /// release at (50,12) does not.
  /// </summary>
  private void OnRowPointerReleased(object? sender, PointerReleasedEventArgs e)
  {
    bool wasPress = this._pressReceived;
    this._pressReceived = false;
    this._pressEventArgs = null!;
    if (!(!wasPress || !this._rowClickOpensSettings || this._isDragging || this.OnActionWithDialogClicked == (Action<ActionTemplateViewModel>) null) && e.InitialPressMouseButton == MouseButton.Left) {
      Point position = e.GetCurrentPoint((Visual) this).Position;
      // A release outside the row's bounds cancels the click, even when it is close to the origin.
      if ((new Rect(this.Bounds.Size)).Contains(position)) {
        Point vector = position - this._pressOrigin;
        if (Math.Abs(vector.X) < 5.0 && Math.Abs(vector.Y) < 5.0)
          this.OnActionWithDialogClicked(Item);
      }
    }
  }
}

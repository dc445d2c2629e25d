/*
 * Builds a dialog that lets the user search an action configuration's templates by name and pick
 * one to replace the current action. Typing in the search box writes SearchText into the view
 * model, which refilters and opens a popup list below the box. Arrow keys move the highlight,
 * Enter or the apply button confirm it, and a click on a list row selects that row directly. Each
 * path that ends the dialog runs the view model's CloseDialogCommand, which the constructor wires
 * to the onDone callback; it passes the chosen template, or null on cancel.
 */
#region Usings

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;

using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;

#endregion

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis
{
  public class EditActionDialog : Dialogs.DialogBase
  {
    #region Fields and Properties

    /// <summary>
    /// These three controls are created in CreateSearchTextboxWithPopup, so they stay null until
    /// PopulateDialogContent has run; OnCreated and the bounds subscription check for null
    /// accordingly.
    /// </summary>
    private TextBox? searchTextBox;
    private Popup? popup;
    private ListBox? resultList;

    /// <summary>
    /// Receives the chosen template, or null when the header close button is used; the same
    /// delegate also backs the view model's close command.
    /// </summary>
    private readonly Action<Database.db.DBActionTemplate?>? onDone;
    private readonly EditActionDialogViewModel vm;

    #endregion

    #region Constructors and Destructors

    /// <summary>
    /// The view model's constructor installs its own CloseDialogCommand, which is replaced here by
    /// a RelayCommand over onDone, so every close path of the view model ends in this callback.
    /// </summary>
    public EditActionDialog(Database.db.DBActionConfiguration config, string? title = null, Action<Database.db.DBActionTemplate?>? onDone = null)
      : base(title)
    {
      this.onDone = onDone;
      this.vm = new EditActionDialogViewModel()
      {
        ActionConfiguration = config,
        CloseDialogCommand = new RelayCommand<Database.db.DBActionTemplate?>(onDone)
      };
    }
    #endregion

    #region Eventhandler

    /// <summary>
    /// Lays out one card with a description row above a search row whose four columns hold the
    /// magnifier icon (48), a 1-pixel gap, the stretching search box with its popup, and the
    /// 100-wide apply button.
    /// </summary>
    protected override void PopulateDialogContent(Grid contentGrid)
    {
      if (contentGrid == null)
      {
        return;
      }
      // Row 0 sizes to the card and row 1 takes whatever height remains.
      contentGrid.RowDefinitions = new RowDefinitions(
        "Auto," +
        "*");
      var cardBorder = this.CreateCard();
      cardBorder.SetValue(Grid.RowProperty, 0);
      contentGrid.Children.Add(cardBorder);
      var cardGrid = new Grid()
      {
        RowDefinitions = new RowDefinitions(
          "Auto," +
          "*")
      };
      var searchGrid = new Grid()
      {
        [Grid.RowProperty] = 1,
        ColumnDefinitions = new ColumnDefinitions(
          "48," +
          "1," +
          "*," +
          "100")
      };
      cardBorder.Child = cardGrid;
      cardGrid.Children.Add(searchGrid);
      var descriptionTextBlock = new TextBlock()
      {
        [Grid.RowProperty] = 0,
        FontSize = RegularTextFontSize,
        Foreground = LabelTextBlockForeground,
        FontWeight = DefaultFontWeight,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 0, 0, 20),
        Text = Labels.GetLabel("EditActionDialog_Text")
      };
      cardGrid.Children.Add(descriptionTextBlock);

      var iconBorder = new Border()
      {
        [Grid.ColumnProperty] = 0,
        CornerRadius = new CornerRadius(5, 0, 0, 5),
        Background = InputFieldBackgroud,
        Child = new ImageControl()
        {
          Source = "MagnifierToolIcon|OnceColor-GreyLight",
          HorizontalAlignment = HorizontalAlignment.Center,
          Width = 16
        }
      };
      searchGrid.Children.Add(iconBorder);

      var searchTextBox = this.CreateSearchTextboxWithPopup();
      var searchBorder = new Border()
      {
        [Grid.ColumnProperty] = 2,
        Background = InputFieldBackgroud,
        Child = searchTextBox
      };
      searchGrid.Children.Add(searchBorder);

      // A click confirms the highlighted template like Enter does, so the dialog returns it.
      var applyButton = new Button()
      {
        [Grid.ColumnProperty] = 3,
        Command = new RelayCommand(() => { if (!this.vm.ConfirmSelection()) this.vm.CloseDialogCommand.Execute(this.vm.SelectedAction); }),
        Classes = { "Once-ButtonGreen" },
        Cursor = new Cursor(StandardCursorType.Hand),
        Content = Labels.GetLabel("EditActionDialog_Button_Replace"),
        CornerRadius = new CornerRadius(0, 5, 5, 0)
      };
      searchGrid.Children.Add(applyButton);
      // The handler sits on the whole dialog and listens to bubbling KeyDown, so Enter, arrows and
      // Escape pressed in the focused search box reach it on their way up.
      this.AddHandler(InputElement.KeyDownEvent, this.OnKeyDownEventHandler, RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Stacks the search box and its popup in one grid cell. The popup is placed below the box
    /// rather than laid out by the grid, and its open state, items and highlight all come from view
    /// model bindings.
    /// </summary>
    private Grid CreateSearchTextboxWithPopup()
    {
      Grid mastergrid = new Grid();
      this.searchTextBox = new TextBox
      {
        Classes = { "Once-TextboxDark" },
        Watermark = Labels.GetLabel("EditActionDialog_Placeholder"),
        Padding = new Thickness(15, 0, 0, 0),
        VerticalContentAlignment = VerticalAlignment.Center,
        Foreground = Brushes.White,
        Cursor = new Cursor(StandardCursorType.Ibeam),
        CaretBrush = Brushes.White,
        BorderThickness = new Thickness(0),
        Focusable = true
      };
      // TwoWay so each edit sets SearchText, whose setter reruns the filter and decides whether
      // the popup opens.
      this.searchTextBox.Bind(TextBox.TextProperty, new Binding("SearchText") { Source = this.vm, Mode = BindingMode.TwoWay });
      this.searchTextBox.LostFocus += this.SearchTextBox_LostFocus;
      mastergrid.Children.Add(this.searchTextBox);
      this.popup = new Popup
      {
        IsOpen = false,
        PlacementTarget = this.searchTextBox,
        Placement = PlacementMode.Bottom,
        MaxHeight = 400
      };
      // Keeps the popup exactly as wide as the search box whenever the box is resized, since the
      // grid does not size the popup.
      this.searchTextBox.GetObservable(Visual.BoundsProperty).Subscribe(bounds =>
      {
        if (this.popup != null)
        {
          this.popup.Width = bounds.Width;
        }
      });
      // OneWay: only the view model opens or closes the popup; its own light-dismiss changes are
      // not written back.
      this.popup.Bind(Popup.IsOpenProperty, new Binding("IsPopupOpen") { Source = this.vm, Mode = BindingMode.OneWay });
      var wrapper = new Grid()
      {
        Background = InputFieldBackgroud
      };
      // Not focusable, so clicks and arrow navigation leave keyboard focus in the search box,
      // whose LostFocus handler would otherwise close the popup.
      this.resultList = new ListBox
      {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
        MaxHeight = 300,
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Focusable = false
      };
      ScrollViewer.SetAllowAutoHide(this.resultList, false);

      // Shows each item's Name property read by reflection, or an empty text if there is none,
      // matching how the view model filters.
      this.resultList.ItemTemplate = new FuncDataTemplate<object>((item, _) =>
      {
        var name = item?.GetType().GetProperty("Name")?.GetValue(item)?.ToString() ?? "";
        var tb = new TextBlock
        {
          Text = name,
          Margin = new Thickness(5, 4),
          MaxWidth = 400,
          TextTrimming = TextTrimming.CharacterEllipsis,
          Foreground = Brushes.White
        };
        return tb;
      });
      // Hover-Style
      this.resultList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Descendant().OfType<TextBlock>())
      {
        Setters = { new Setter(TextBlock.FontWeightProperty, FontWeight.Bold) }
      });
      // Gives the highlighted row a solid teal background; together with the bold text it marks
      // the row Enter would confirm.
      this.resultList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected"))
      {
        Setters = { new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#008B8B"), 1.0)) }
      });
      this.resultList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<TextBlock>())
      {
        Setters = { new Setter(TextBlock.FontWeightProperty, FontWeight.Bold) }
      });
      this.resultList.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredItems") { Source = this.vm });
      // TwoWay so index changes from the arrow-key methods in the view model show in the list and
      // list changes flow back.
      this.resultList.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedIndex") { Source = this.vm, Mode = BindingMode.TwoWay });
      // Tunnel and bubble with handledEventsToo let the press be seen even if the list item
      // handles it. A row's DataContext is its template, and setting SelectedAction closes the
      // dialog through the view model's setter.
      this.resultList.AddHandler(InputElement.PointerPressedEvent, (sender, e) =>
      {
        if ((e.Source as Control)?.DataContext is Database.db.DBActionTemplate clickedLine)
        {
          this.vm.SelectedAction = clickedLine;
        }
      }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
      wrapper.Children.Add(this.resultList);
      this.popup.Child = wrapper;
      mastergrid.Children.Add(this.popup);
      return mastergrid;
    }

    /// <summary>
    /// Only hides the popup; the typed text and the filtered list are kept.
    /// </summary>
    private void SearchTextBox_LostFocus(object? sender, RoutedEventArgs e)
    {
      this.vm.IsPopupOpen = false;
    }

    /// <summary>
    /// Enter: a true result means the SelectedAction setter has already closed the dialog;
    /// otherwise it closes with the current SelectedAction, which may be null. Escape works in two
    /// stages: first it clears the search and hides the popup, then it cancels with null.
    /// </summary>
    private void OnKeyDownEventHandler(object? sender, KeyEventArgs e)
    {
      switch (e.Key)
      {
        case Key.Enter:
          if (this.vm.ConfirmSelection())
          {
            e.Handled = true;
          }
          else
          {
            this.vm.CloseDialogCommand.Execute(this.vm.SelectedAction);
            e.Handled = true;
          }
          break;
        case Key.Down:
          this.vm.MoveSelectionDown();
          e.Handled = true;
          break;
        case Key.Up:
          this.vm.MoveSelectionUp();
          e.Handled = true;
          break;
        case Key.Escape:
          if (this.vm.IsPopupOpen)
          {
            this.vm.SearchText = string.Empty;
            this.vm.IsPopupOpen = false;
            e.Handled = true;
          }
          else
          {
            this.vm.CloseDialogCommand.Execute(null);
            e.Handled = true;
          }
          break;
      }
    }
    #endregion

    #region Methods

    /// <summary>
    /// The header close button calls onDone with null directly instead of going through the view
    /// model's command.
    /// </summary>
    protected override void PopulateHeaderContent(Grid headerContentGrid)
    {
      base.PopulateHeaderContent(headerContentGrid);
      this.AddCloseButtonToHeaderContent(() => this.onDone?.Invoke(null));
    }

    /// <summary>
    /// Focus is queued on the UI thread after a 10 ms delay instead of being set inline, so it
    /// happens after creation has finished.
    /// </summary>
    protected override void OnCreated()
    {
      Dispatcher.UIThread.InvokeAsync(async () =>
      {
        await Task.Delay(10);
        this.searchTextBox?.Focus();
      });
    }

    /// <summary>
    /// Only a minimum width is set; the height follows the content.
    /// </summary>
    protected override void SetDialogDimensions()
    {
      this.MinWidth = 400;
    }

    #endregion
  }
}

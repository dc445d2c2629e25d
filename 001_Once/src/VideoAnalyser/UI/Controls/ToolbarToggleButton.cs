/*
 * Builds a toolbar button out of an image control and an optional small triangle, and shows one of
 * five image strings depending on whether it is enabled, checked and hovered. Changes to styled
 * properties reach OnPropertyChanged, which sends them to handlers that either rewrite
 * Image.Source or recompute IsEnabled from the bound command's CanExecute. Pointer handlers and
 * image defaults are set up only when Initialized fires. A press then either runs Command after a
 * short delay or, when no command is bound, flips IsChecked.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Nornevia.Controls;
using System;
using System.Windows.Input;

namespace Once.VideoAnalyser.UI.Controls;

public class ToolbarToggleButton : UserControl
{
  #region Avalonia Properties

  /// <summary>
  /// Registered TwoWay by default, so a binding receives the value when a press flips IsChecked
  /// without a command.
  /// </summary>
  public static readonly StyledProperty<bool> IsCheckedProperty = AvaloniaProperty.Register<ToolbarToggleButton, bool>(nameof(IsChecked), false, false, Avalonia.Data.BindingMode.TwoWay, null, null);

    public bool IsChecked
    {
        get => GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    public static readonly StyledProperty<string> UncheckedImageProperty = AvaloniaProperty.Register<ToolbarToggleButton, string>(nameof(UncheckedImage), null, false, Avalonia.Data.BindingMode.OneWay, null, null);

    public string UncheckedImage
    {
        get => GetValue(UncheckedImageProperty);
        set => SetValue(UncheckedImageProperty, value);
    }

    public static readonly StyledProperty<string> UncheckedHoverImageProperty = AvaloniaProperty.Register<ToolbarToggleButton, string>(nameof(UncheckedHoverImage), null, false, Avalonia.Data.BindingMode.OneWay, null, null);

    public string UncheckedHoverImage
    {
        get => GetValue(UncheckedHoverImageProperty);
        set => SetValue(UncheckedHoverImageProperty, value);
    }

    public static readonly StyledProperty<string> CheckedImageProperty = AvaloniaProperty.Register<ToolbarToggleButton, string>(nameof(CheckedImage), null, false, Avalonia.Data.BindingMode.OneWay, null, null);

    public string CheckedImage
    {
        get => GetValue(CheckedImageProperty);
        set => SetValue(CheckedImageProperty, value);
    }

    public static readonly StyledProperty<string> CheckedHoverImageProperty = AvaloniaProperty.Register<ToolbarToggleButton, string>(nameof(CheckedHoverImage), null, false, Avalonia.Data.BindingMode.OneWay, null, null);

    public string CheckedHoverImage
    {
        get => GetValue(CheckedHoverImageProperty);
        set => SetValue(CheckedHoverImageProperty, value);
    }

    public static readonly StyledProperty<string> DisabledImageProperty = AvaloniaProperty.Register<ToolbarToggleButton, string>(nameof(DisabledImage), null, false, Avalonia.Data.BindingMode.OneWay, null, null);

    public string DisabledImage
    {
        get => GetValue(DisabledImageProperty);
        set => SetValue(DisabledImageProperty, value);
    }

    public static readonly StyledProperty<string> TooltipTextProperty = AvaloniaProperty.Register<ToolbarToggleButton, string>(nameof(TooltipText), null, false, Avalonia.Data.BindingMode.OneWay, null, null);

    public string TooltipText
    {
        get => GetValue(TooltipTextProperty);
        set => SetValue(TooltipTextProperty, value);
    }

    public static readonly StyledProperty<bool> ShowDropdownArrowProperty = AvaloniaProperty.Register<ToolbarToggleButton, bool>(nameof(ShowDropdownArrow), false, false, Avalonia.Data.BindingMode.OneWay, null, null);

    public bool ShowDropdownArrow
    {
        get => GetValue(ShowDropdownArrowProperty);
        set => SetValue(ShowDropdownArrowProperty, value);
    }

    /// <summary>
    /// Setting this subscribes to the command's CanExecuteChanged, so IsEnabled then follows
    /// CanExecute for the current CommandParameter.
    /// </summary>
    public static readonly StyledProperty<ICommand> CommandProperty = AvaloniaProperty.Register<ToolbarToggleButton, ICommand>(nameof(Command), null, false, Avalonia.Data.BindingMode.TwoWay, null, null);

    public ICommand Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public static readonly StyledProperty<object> CommandParameterProperty = AvaloniaProperty.Register<ToolbarToggleButton, object>(nameof(CommandParameter), null, false, Avalonia.Data.BindingMode.TwoWay, null, null);

    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

  #endregion

  /// <summary>
  /// The single visual whose Source every state handler rewrites. It is assigned the image strings
  /// exactly as they are held in the properties.
  /// </summary>
  private readonly ImageControl Image = new ImageControl();

  #region Constructors

  static ToolbarToggleButton()
    {
      // Makes the control redraw whenever IsEnabled changes.
      AffectsRender<ToolbarToggleButton>(IsEnabledProperty);
    }

    public ToolbarToggleButton()
    {
      // The visual tree is built at once. Image defaults and pointer hooks wait for Initialized,
      // which comes after property values set in markup.
      ConstructControl();

      Initialized += ToolbarToggleButton_Initialized;
    }

  #endregion

  #region Avalonia Property Handlers

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);

    if (change.Property == CommandProperty)
    {
      OnCommandPropertyChanged(change);
    }
    else if (change.Property == CommandParameterProperty)
    {
      OnCommandParameterPropertyChanged(change);
    }
    else if (change.Property == IsCheckedProperty)
    {
      // Only the resting image is swapped here. The hover image is not reapplied until the pointer
      // enters again.
      ToggleCheckedState();
    }
    else if (change.Property == IsEnabledProperty)
    {
      OnIsEnabledPropertyChanged();
    }
  }

  #endregion

  private void ConstructControl()
  {
    Grid panel = new Grid()
    {
      Background = Brushes.Transparent,
      Cursor = new Cursor(StandardCursorType.Hand)
    };

    panel.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
    // Row 0 is star-sized and takes the remaining height for the image. Row 1 is auto-sized to the
    // arrow grid, whose 5-unit top margin stays even when the arrow is hidden.
    panel.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });


    Grid imageGrid = new Grid()
    {
      Margin = new Thickness(0)
    };
    Grid.SetRow(imageGrid, 0);
    imageGrid.IsEnabled = false;

    imageGrid.Children.Add(Image);

    Grid dropdownGrid = new Grid()
    {
      Margin = new Thickness(0, 5, 0, 0)
    };
    Grid.SetRow(dropdownGrid, 1);

    Path dropdownPath = new Path()
    {
      Name = "dropdownImage",
      Margin = new Thickness(0),
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
      Data = StreamGeometry.Parse("M 0 0 L 4 4 L 8 0 Z"),
      Fill = new SolidColorBrush(Color.Parse("#a6abae")),
    };

    // The arrow's visibility tracks ShowDropdownArrow on this control.
    dropdownPath.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(ShowDropdownArrow))
    {
      Source = this,
      Mode = Avalonia.Data.BindingMode.TwoWay
    });

    dropdownGrid.Children.Add(dropdownPath);

    panel.Children.Add(imageGrid);
    panel.Children.Add(dropdownGrid);

    // The tooltip sits on the whole panel, so hovering anywhere over image or arrow shows
    // TooltipText.
    panel.Bind(ToolTip.TipProperty, new Avalonia.Data.Binding(nameof(TooltipText))
    {
      Source = this
    });

    Content = panel;
  }
  
  #region Event Handlers

  /// <summary>
  /// Fills in missing images before the first draw. With only UncheckedImage "a" set,
  /// UncheckedHoverImage, CheckedImage and CheckedHoverImage all become "a". DisabledImage is never
  /// filled in.
  /// </summary>
  private void ToolbarToggleButton_Initialized(object sender, EventArgs e)
    {
      //If we don't have a hover image, make one up
      if (UncheckedImage != null && UncheckedHoverImage == null)
      {
        UncheckedHoverImage = UncheckedImage;
      }
      if (CheckedImage != null && CheckedHoverImage == null)
      {
        CheckedHoverImage = CheckedImage;
      }

      // This runs after the hover fallback above, so CheckedHoverImage receives the
      // already-defaulted UncheckedHoverImage rather than null.
      if (UncheckedImage != null && CheckedImage == null)
      {
        CheckedImage = UncheckedImage;
        CheckedHoverImage = UncheckedHoverImage;
      }

      if (Command != null)
      {
        // Rechecks CanExecute with the parameter as it stands now, since CommandParameter may have
        // been set after Command.
        IsEnabled = Command.CanExecute(CommandParameter);
      }

      // Pointer events are handled only once these are attached here, after initialization.
      PointerEntered += ToolbarToggleButton_PointerEnter;
      PointerExited += ToolbarToggleButton_PointerLeave;
      PointerPressed += ToolbarToggleButton_PointerPressed;
      PointerCaptureLost += ToolbarToggleButton_PointerCaptureLost;

      // Draws the starting image from the enabled and checked state that has just been settled.
      RefreshImageSource();
    }

    private void ToolbarToggleButton_PointerCaptureLost(object sender, Avalonia.Input.PointerCaptureLostEventArgs e)
    {
      RefreshImageSource();
    }

    private void ToolbarToggleButton_PointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
    {
      PointerPoint currentPoint = e.GetCurrentPoint(this);

      //Outside the bounds, ignore the click
      if ((currentPoint.Position.X > Bounds.Width) || (currentPoint.Position.Y > Bounds.Height))
      {
        return;
      }

      #region Host Button Pressed By Mouse

      if (Command != null)
      {
        // On this path IsChecked is left unchanged. The command runs on the UI thread 100 ms after
        // the press.
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
          //Artificial click animation
          await System.Threading.Tasks.Task.Delay(100);
          Command.Execute(CommandParameter);
        });
        return;
      }

      // With no command, flipping IsChecked goes through OnPropertyChanged to ToggleCheckedState.
      // That shows the resting image even while the pointer is still over the button.
      IsChecked = !IsChecked;

      #endregion
    }

    private void ToolbarToggleButton_PointerLeave(object sender, Avalonia.Input.PointerEventArgs e)
    {
      RefreshImageSource();
    }

    /// <summary>
    /// Restores the non-hover image for the current state. It is used when the pointer leaves or
    /// loses capture, and after initialization.
    /// </summary>
    private void RefreshImageSource()
    {
      if (IsEnabled)
      {

        if (IsChecked)
        {
          Image.Source = CheckedImage;
        }
        else
        {
          Image.Source = UncheckedImage;
        }
      }
      else
      {
        Image.Source = DisabledImage;
      }
    }

    /// <summary>
    /// Picks the hover image that matches the checked state.
    /// </summary>
    private void ToolbarToggleButton_PointerEnter(object sender, Avalonia.Input.PointerEventArgs e)
    {
      if (IsChecked)
      {
        Image.Source = CheckedHoverImage;
      }
      else
      {
        Image.Source = UncheckedHoverImage;
      }
    }

    /// <summary>
    /// Unlike ToggleCheckedState, this also runs when the control is disabled. Disabling shows
    /// DisabledImage, and re-enabling restores the checked or unchecked image.
    /// </summary>
    private void OnIsEnabledPropertyChanged()
    {
      if (IsEnabled)
      {
        if (IsChecked)
        {
          Image.Source = CheckedImage;
        }
        else
        {
          Image.Source = UncheckedImage;
        }
      }
      else
      {
        Image.Source = DisabledImage;
      }
    }

  /// <summary>
  /// Detaches from the old command first, so a replaced command no longer drives IsEnabled. Setting
  /// Command to null leaves IsEnabled at its last value.
  /// </summary>
  void OnCommandPropertyChanged(AvaloniaPropertyChangedEventArgs e)
  {
    ICommand oldCommand = e.OldValue as ICommand;
    if (oldCommand != null)
    {
      oldCommand.CanExecuteChanged -= Command_CanExecuteChanged;
    }

    ICommand newCommand = e.NewValue as ICommand;

    if (newCommand != null)
    {
      IsEnabled = newCommand.CanExecute(CommandParameter);
      newCommand.CanExecuteChanged += Command_CanExecuteChanged;
    }
  }

  private void OnCommandParameterPropertyChanged(AvaloniaPropertyChangedEventArgs e)
  {
    // A null new parameter or a missing command skips the recheck, so clearing the parameter
    // leaves IsEnabled as it was.
    if (e.NewValue == null || Command == null)
    {
      return;
    }

    IsEnabled = Command.CanExecute(CommandParameter);
  }

  void Command_CanExecuteChanged(object sender, EventArgs e)
  {
    // CanExecuteChanged may be raised off the UI thread. The handler then posts itself to the UI
    // thread and returns, so IsEnabled is only set there.
    if (!Dispatcher.UIThread.CheckAccess())
    {
      Dispatcher.UIThread.Post(() =>
      {
        Command_CanExecuteChanged(sender, e);
      });
      return;
    }

    // Reads the current Command and CommandParameter at the time the handler runs.
    IsEnabled = Command.CanExecute(CommandParameter);
  }
  

  #endregion

  /// <summary>
  /// Does not change IsChecked. It only redraws for the current value, and does nothing while
  /// disabled, which leaves DisabledImage in place.
  /// </summary>
  public void ToggleCheckedState()
    {
      //Toggle between checked and unchecked images

      if (!IsEnabled)
      {
        return;
      }

      if (IsChecked)
      {
        Image.Source = CheckedImage;
      }
      else
      {
        Image.Source = UncheckedImage;
      }
    }
}

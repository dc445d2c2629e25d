/*
 * Builds its parts in code (a rounded Border around a Grid holding an Image) and keeps them in
 * step with IsChecked: each change of that property, whether from ToggleCheckedState in the
 * pointer handler or from a binding, runs UpdateVisualState, which swaps the Border's brush and
 * shows or clears the check mark. The two background brushes are read only at those moments, so
 * changing CheckedBackground or UncheckedBackgroud alone does not repaint the box until IsChecked
 * next changes.
 */
namespace Once.VideoAnalyser.UI.Controls;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;

/// <summary>
/// A square checkbox: a rounded square in the unchecked background which turns to the checked
/// background with a white check mark when checked. Pressing anywhere on the control toggles it,
/// or only the left button when <see cref="UseOnlyLeftButton"/> is set.
/// </summary>
public class CheckboxControl : UserControl
{
  /// <summary>
  /// Built once per control; UpdateVisualState sets it as the image source only while checked and
  /// clears the source otherwise.
  /// </summary>
  private readonly DrawingImage checkmarkImage = new DrawingImage
  {
    Drawing = new GeometryDrawing
    {
      Geometry = StreamGeometry.Parse("M4 12 L9 17 L20 6"),
      Pen = new Avalonia.Media.Pen(Brushes.White, 2, null, PenLineCap.Flat, PenLineJoin.Miter, 10),
    },
  };

  private Border? _background;
  private Image? _checkImage;

  /// <summary>
  /// Two-way by default, so a bound source gets toggles made on the control without the binding
  /// naming a mode.
  /// </summary>
  public static readonly StyledProperty<bool> IsCheckedProperty =
      AvaloniaProperty.Register<CheckboxControl, bool>(nameof(IsChecked), defaultBindingMode: BindingMode.TwoWay);

  public bool IsChecked
  {
    get => GetValue(IsCheckedProperty);
    set => SetValue(IsCheckedProperty, value);
  }

  public static readonly StyledProperty<bool> UseOnlyLeftButtonProperty =
      AvaloniaProperty.Register<CheckboxControl, bool>(nameof(UseOnlyLeftButton), defaultBindingMode: BindingMode.TwoWay);

  public bool UseOnlyLeftButton
  {
    get => GetValue(UseOnlyLeftButtonProperty);
    set => SetValue(UseOnlyLeftButtonProperty, value);
  }

  /// <summary>
  /// The default is looked up in the application resources once, when the property is registered;
  /// with no current application, or a resource that is not an IBrush, the default is null.
  /// </summary>
  public static readonly StyledProperty<IBrush?> CheckedBackgroundProperty =
      AvaloniaProperty.Register<CheckboxControl, IBrush?>(nameof(CheckedBackground), Application.Current?.FindResource("OnceColor-GreenSelected") as IBrush);

  public IBrush? CheckedBackground
  {
    get => GetValue(CheckedBackgroundProperty);
    set => SetValue(CheckedBackgroundProperty, value);
  }

  public static readonly StyledProperty<IBrush?> UncheckedBackgroudProperty =
      AvaloniaProperty.Register<CheckboxControl, IBrush?>(nameof(UncheckedBackgroud), Application.Current?.FindResource("OnceColor-CheckboxUncheckedBackground") as IBrush);

  public IBrush? UncheckedBackgroud
  {
    get => GetValue(UncheckedBackgroudProperty);
    set => SetValue(UncheckedBackgroudProperty, value);
  }

  public CheckboxControl()
  {
    BuildControl();
    PointerPressed += CheckboxControl_PointerPressed;
    PointerPressed += CheckboxControl_PointerPressed;
    UpdateVisualState();
  }

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);
    if (change.Property == IsCheckedProperty)
    {
      UpdateVisualState();
    }
  }

  private void BuildControl()
  {
    // Not hit-testable, so presses land on the grid behind it, whose transparent background keeps
    // the whole box clickable.
    _checkImage = new Image
    {
      Margin = new Thickness(4),
      IsHitTestVisible = false,
    };
    Grid innerGrid = new Grid
    {
      Background = Brushes.Transparent,
      Children =
            {
                _checkImage
            }
    };
    _background = new Border
    {
      CornerRadius = new CornerRadius(5),
      Background = UncheckedBackgroud,
      Cursor = new global::Avalonia.Input.Cursor(StandardCursorType.Hand),
      Child = innerGrid,
    };
    Grid mainGrid = new Grid
    {
      Children =
            {
                _background
            }
    };
    Content = mainGrid;
  }

  private void UpdateVisualState()
  {
    // Covers an IsChecked change arriving before BuildControl has created the parts.
    if (_background == null || _checkImage == null)
    {
      return;
    }

    if (IsChecked)
    {
      _background.Background = CheckedBackground;
      _checkImage.Source = checkmarkImage;
    }
    else
    {
      _background.Background = UncheckedBackgroud;
      _checkImage.Source = null;
    }
  }

  private void CheckboxControl_PointerPressed(object? sender, PointerPressedEventArgs e)
  {
    // Reduces to: any button toggles unless UseOnlyLeftButton is set, and then only a press with
    // the left button down does.
    if (!UseOnlyLeftButton || (UseOnlyLeftButton && e.Properties.IsLeftButtonPressed))
    {
      ToggleCheckedState();
      e.Handled = true;
    }
  }

  /// <summary>Flips <see cref="IsChecked"/>.</summary>
  public void ToggleCheckedState()
  {
    IsChecked = !IsChecked;
  }
}

/*
 * Implements an image-based toggle button that swaps image path strings on its inner image to show
 * checked, unchecked, hover and disabled looks, or dims its border's opacity on hover and press
 * when UseDimHover is set. Property changes go through OnPropertyChanged. Command changes move the
 * CanExecuteChanged subscription and drive IsEnabled, enabled changes pick the normal or disabled
 * image, and image or check-state changes end in ToggleCheckedState, which also collapses or
 * restores the width. Fallback images are filled in once on Initialized, and the pointer handlers
 * are attached at the same point, so hover and press behaviour begins only after initialization.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Animation;

namespace Once.VideoAnalyser.UI.Controls;
public class ToggleButtonControl : UserControl
{
    /// <summary>
    /// Binds two-way by default, so the flip made in OnPointerPressed flows back to a bound source.
    /// </summary>
    public static readonly new StyledProperty<bool> IsCheckedProperty =
        AvaloniaProperty.Register<ToggleButtonControl, bool>(nameof(IsChecked), false, defaultBindingMode: BindingMode.TwoWay);


    public bool IsChecked
    {
        get { return GetValue(IsCheckedProperty); }
        set { SetValue(IsCheckedProperty, value); }
    }

    /// <summary>
    /// When true (the default), a press flips IsChecked before the command runs; when false, only
    /// the command fires and the check state is left to whoever sets it.
    /// </summary>
    public static readonly StyledProperty<bool> IsAutoToggleOnProperty =
       AvaloniaProperty.Register<ToggleButtonControl, bool>(nameof(IsAutoToggleOn), true, defaultBindingMode: BindingMode.TwoWay);

    public bool IsAutoToggleOn
    {
        get { return GetValue(IsAutoToggleOnProperty); }
        set { SetValue(IsAutoToggleOnProperty, value); }
    }


    public static readonly new StyledProperty<string?> UncheckedImageProperty =
      AvaloniaProperty.Register<ToggleButtonControl, string?>(nameof(UncheckedImage));

    public string? UncheckedImage
    {
        get { return GetValue(UncheckedImageProperty); }
        set { SetValue(UncheckedImageProperty, value); }
    }

    public static readonly new StyledProperty<string?> UncheckedHoverImageProperty =
      AvaloniaProperty.Register<ToggleButtonControl, string?>(nameof(UncheckedHoverImage));

    public string? UncheckedHoverImage
    {
        get { return GetValue(UncheckedHoverImageProperty); }
        set { SetValue(UncheckedHoverImageProperty, value); }
    }


    public static readonly new StyledProperty<string?> CheckedImageProperty =
        AvaloniaProperty.Register<ToggleButtonControl, string?>(nameof(CheckedImage));

    public string? CheckedImage
    {
        get { return GetValue(CheckedImageProperty); }
        set { SetValue(CheckedImageProperty, value); }
    }



    public static readonly new StyledProperty<string?> CheckedHoverImageProperty =
        AvaloniaProperty.Register<ToggleButtonControl, string?>(nameof(CheckedHoverImage));

    public string? CheckedHoverImage
    {
        get { return GetValue(CheckedHoverImageProperty); }
        set { SetValue(CheckedHoverImageProperty, value); }
    }



    public static readonly new StyledProperty<string?> DisabledImageProperty =
        AvaloniaProperty.Register<ToggleButtonControl, string?>(nameof(DisabledImage));

    public string? DisabledImage
    {
        get { return GetValue(DisabledImageProperty); }
        set { SetValue(DisabledImageProperty, value); }
    }


    /// <summary>
    /// Chooses between the two hover styles: true dims the whole border through its opacity, while
    /// false swaps to the hover image paths.
    /// </summary>
    public static readonly new StyledProperty<bool> UseDimHoverProperty =
        AvaloniaProperty.Register<ToggleButtonControl, bool>(nameof(UseDimHover));


    public bool UseDimHover
    {
        get { return GetValue(UseDimHoverProperty); }
        set { SetValue(UseDimHoverProperty, value); }
    }

    public static readonly new StyledProperty<ICommand> CommandProperty =
       AvaloniaProperty.Register<ToggleButtonControl, ICommand>(nameof(Command));

    public ICommand Command
    {
        get { return GetValue(CommandProperty); }
        set { SetValue(CommandProperty, value); }
    }

    public static readonly new StyledProperty<object> CommandParameterProperty =
        AvaloniaProperty.Register<ToggleButtonControl, object>(nameof(CommandParameter));

    public object CommandParameter
    {
        get { return GetValue(CommandParameterProperty); }
        set { SetValue(CommandParameterProperty, value); }
    }


    /// <summary>
    /// Holds the child shown inside _contentBorder; its Source receives one of the image path
    /// properties.
    /// </summary>
    readonly ImageControl Image = new ImageControl();
    readonly Border _contentBorder;


    /// <summary>
    /// These opacity levels are used only when UseDimHover is true; full opacity (1) applies when
    /// the pointer is neither over the control nor pressing it.
    /// </summary>
    private const double HoverOpacity = 0.7;
    private const double PressOpacity = 0.5;

    public ToggleButtonControl()
    {
        Initialized += ToggleButtonControl_Initialized;

        // The transparent background makes the whole border area hit-testable for pointer input,
        // not only the drawn pixels. The 50 ms opacity transition smooths the change between the
        // dimmed states.
        _contentBorder = new Border
        {
            Background = Brushes.Transparent,
            Child = Image,
            Transitions =
            [
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(50) },
            ]
        };

        Content = _contentBorder;

        DataContextChanged += ToggleButtonControl_DataContextChanged;

        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>
    /// Command, parameter and enabled changes return early, so they never reach the image refresh
    /// at the end.
    /// </summary>
    override protected void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == CommandProperty)
        {
            OnCommandPropertyChanged(change);
            return;
        }
        else if (change.Property == CommandParameterProperty)
        {
            OnCommandParameterPropertyChanged(change);
            return;
        }
        else if (change.Property == IsEnabledProperty)
        {
            OnIsEnabledChanged();
            return;
        }

        // DisabledImage and UseDimHover are not in this list, so changing either shows only at the
        // next enabled or pointer event.
        if (change.Property == IsCheckedProperty
            || change.Property == UncheckedImageProperty
            || change.Property == UncheckedHoverImageProperty
            || change.Property == CheckedImageProperty
            || change.Property == CheckedHoverImageProperty)
        {
            // Обработка изменения IsChecked
            OnLookChanged(change);
        }
    }

    /// <summary>
    /// Picks the resting image for the new enabled state, falling back to UncheckedImage when no
    /// disabled image is set. In dim mode, opacity is reset to 1 so no hover or press dimming is
    /// left behind.
    /// </summary>
    private void OnIsEnabledChanged()
    {
        if (IsEnabled)
        {
            Image.Source = IsChecked ? CheckedImage : UncheckedImage;
        }
        else
        {
            Image.Source = DisabledImage != null ? DisabledImage : UncheckedImage;
        }

        if (UseDimHover)
        {
            _contentBorder.Opacity = 1;
        }

    }

    /// <summary>
    /// Moves the CanExecuteChanged subscription from the old command to the new one, so only the
    /// current command can change IsEnabled. A null new command returns early and leaves IsEnabled
    /// as it was.
    /// </summary>
    private void OnCommandPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        if (e.OldValue is ICommand oldCommand)
        {
            oldCommand.CanExecuteChanged -= Command_CanExecuteChanged;
        }

        if (e.NewValue is not ICommand command)
        {
            return;
        }

        IsEnabled = command.CanExecute(CommandParameter);
        command.CanExecuteChanged += Command_CanExecuteChanged;
    }

    /// <summary>
    /// A null new parameter is skipped, so IsEnabled keeps the value computed for the previous
    /// parameter.
    /// </summary>
    private void OnCommandParameterPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        if (e.NewValue is null || Command is null)
        {
            return;
        }

        IsEnabled = Command.CanExecute(CommandParameter);
    }

    private void Command_CanExecuteChanged(object? sender, EventArgs e)
    {
        if (Command is not null)
        {
            IsEnabled = Command.CanExecute(CommandParameter);
        }
    }

    /// <summary>
    /// Does not flip IsChecked; it shows the resting image for the current state and then adjusts
    /// the width to match.
    /// </summary>
    public void ToggleCheckedState()
    {
        if (IsChecked)
        {
            Image.Source = CheckedImage;
        }
        else
        {
            Image.Source = UncheckedImage;
        }

        // An empty source collapses the control to zero width; otherwise MaxWidth follows a
        // positive Width, and an unset Width (NaN) lifts a collapsed MaxWidth back to its default.
        if (string.IsNullOrEmpty(Image.Source))
        {
            MaxWidth = 0;
        }
        else
        {
            // Example: with Width 24, MaxWidth becomes 24. With Width unset (NaN), the test fails,
            // and a MaxWidth of 0 left by an earlier empty source is cleared.
            if (Width > 0)
            {
                MaxWidth = Width;
            }
            else if (MaxWidth == 0)
            {
                ClearValue(MaxWidthProperty);
            }
        }
    }


    private void ToggleButtonControl_DataContextChanged(object? sender, EventArgs e)
    {

    }

    /// <summary>
    /// Runs after initialization, once values set in markup are in place. The hover images default
    /// to their base images, a missing checked pair copies the unchecked pair so both states look
    /// alike, and the disabled image defaults to the unchecked one. Assigning these properties
    /// passes back through OnPropertyChanged, which refreshes the shown image.
    /// </summary>
    private void ToggleButtonControl_Initialized(object? sender, EventArgs e)
    {
        if (UncheckedImage != null && UncheckedHoverImage == null)
        {
            UncheckedHoverImage = UncheckedImage;
        }
        if (CheckedImage != null && CheckedHoverImage == null)
        {
            CheckedHoverImage = CheckedImage;
        }


        if (UncheckedImage != null && CheckedImage == null)
        {
            CheckedImage = UncheckedImage;
            CheckedHoverImage = UncheckedHoverImage;
        }

        if (DisabledImage == null)
        {
            DisabledImage = UncheckedImage;
        }

        // Sets the first enabled state for a command assigned before initialization;
        // OnCommandPropertyChanged handles later assignments.
        if (Command != null)
        {
            IsEnabled = Command.CanExecute(CommandParameter);
        }

        // The pointer handlers are attached here rather than in the constructor, so pointer input
        // has no effect before Initialized fires.
        PointerEntered += OnPointerEnter;
        PointerExited += OnPointerLeave;
        PointerPressed += OnPointerPressed;
        PointerReleased += OnPointerReleased;
        PointerCaptureLost += OnPointerCaptureLost;
    }

    /// <summary>
    /// Fills a missing hover image from a newly set base image, then refreshes the display. For an
    /// IsChecked change, it simply shows the image for the new state.
    /// </summary>
    private void OnLookChanged(AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == UncheckedImageProperty && UncheckedHoverImage == null)
        {
            UncheckedHoverImage = UncheckedImage;
        }
        if (e.Property == CheckedImageProperty && CheckedHoverImage == null)
        {
            CheckedHoverImage = CheckedImage;
        }

        ToggleCheckedState();

    }

    /// <summary>
    /// Ends a press that loses capture instead of being released. Opacity goes back to HoverOpacity
    /// if the pointer is still over the control, otherwise to 1, and the resting image for the
    /// enabled and checked state is shown.
    /// </summary>
    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (UseDimHover)
            _contentBorder.Opacity = IsPointerOver ? HoverOpacity : 1;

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
    /// Only undoes the press dimming; the image is left as the press and toggle set it.
    /// </summary>
    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (UseDimHover)
            _contentBorder.Opacity = IsPointerOver ? HoverOpacity : 1;
    }

    /// <summary>
    /// Declared async void because it is an event handler. Right-button presses and points beyond
    /// the right or bottom edge are ignored.
    /// </summary>
    private async void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);

        if (point.Properties.IsRightButtonPressed) return;

        if (point.Position.X > Bounds.Width || point.Position.Y > Bounds.Height)
        {
            return;
        }

        if (UseDimHover)
            _contentBorder.Opacity = PressOpacity;

        if (IsAutoToggleOn)
        {
            IsChecked = !IsChecked;
        }

        if (Command is not null)
        {
            // Example: a press flips IsChecked at once, and the command runs about 100 ms later.
            // Command is read again after the wait and CanExecute is checked again, because either
            // may have changed or been cleared during the delay.
            await Task.Delay(100);
            var command = Command;
            if (command is not null && command.CanExecute(CommandParameter))
            {
                command.Execute(CommandParameter);
            }
        }
    }

    /// <summary>
    /// In dim mode, only the opacity is restored, since no image was swapped on entry. Otherwise,
    /// the resting image for the enabled and checked state replaces the hover image.
    /// </summary>
    private void OnPointerLeave(object? sender, PointerEventArgs e)
    {
        if (UseDimHover)
        {
            _contentBorder.Opacity = 1;
        }
        else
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
    }

    /// <summary>
    /// In dim mode, the button dims only while enabled. Otherwise, it shows the hover image that
    /// matches the current check state.
    /// </summary>
    private void OnPointerEnter(object? sender, PointerEventArgs e)
    {
        if (UseDimHover)
        {
            if (IsEnabled)
                _contentBorder.Opacity = HoverOpacity;
        }
        else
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
    }



}

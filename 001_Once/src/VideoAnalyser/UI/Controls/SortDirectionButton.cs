/*
 * A clickable sort header, built in code, that shows a bold title and a small triangle for the
 * sort direction. Its styled properties are two-way, and the visual tree built in the constructor
 * observes them, so text colour, arrow visibility and arrow fill follow every change. The first
 * pointer press turns sorting on, and each later press flips the direction. The control's
 * IsEnabled follows an optional command's CanExecute, checked again when the command, its
 * parameter or its CanExecuteChanged event changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Reactive;
using System;
using System.Reactive.Linq;
using System.Windows.Input;

namespace Once.VideoAnalyser.UI.Controls;

public class SortDirectionButton : UserControl
{
    /// <summary>
    /// Kept as a field so the Initialized handler can fill in the title text if the binding has not
    /// set it yet.
    /// </summary>
    private TextBlock descrText;

    /// <summary>
    /// Defaults to true, so a new button starts out descending. Two-way binding lets a bound view
    /// model see the toggles that clicks make.
    /// </summary>
    public static readonly StyledProperty<bool> IsSortingDescendingProperty = AvaloniaProperty.Register<SortDirectionButton, bool>(
        nameof(IsSortingDescending),
        true, false, Avalonia.Data.BindingMode.TwoWay,
        null, null, false);

    /// <summary>
    /// Defaults to true. When false, the arrow column is hidden and the title is drawn in white.
    /// </summary>
    public static readonly StyledProperty<bool> IsSortingEnabledProperty = AvaloniaProperty.Register<SortDirectionButton, bool>(
        nameof(IsSortingEnabled),
        true, false, Avalonia.Data.BindingMode.TwoWay,
        null, null, false);

    public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<SortDirectionButton, string>(
        nameof(Title),
        null, false, Avalonia.Data.BindingMode.TwoWay,
        null, null, false);

    public static readonly StyledProperty<ICommand> CommandProperty = AvaloniaProperty.Register<SortDirectionButton, ICommand>(
        nameof(Command),
        null, false, Avalonia.Data.BindingMode.TwoWay,
        null, null, false);

    public static readonly StyledProperty<object> CommandParameterProperty = AvaloniaProperty.Register<SortDirectionButton, object>(
        nameof(CommandParameter),
        null, false, Avalonia.Data.BindingMode.TwoWay,
        null, null, false);

    public bool IsSortingDescending {
        get => GetValue(IsSortingDescendingProperty);
        set => SetValue(IsSortingDescendingProperty, value);
    }

    public bool IsSortingEnabled {
        get => GetValue(IsSortingEnabledProperty);
        set => SetValue(IsSortingEnabledProperty, value);
    }

    public string Title {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public ICommand Command {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object CommandParameter {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public SortDirectionButton() {
        ConstructComponent();

        // The pointer handler is attached only on Initialized, so presses are handled once
        // initialization has run.
        this.Initialized += SortDirectionButton_Initialized;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        base.OnPropertyChanged(change);

        // Only the command and its parameter need extra work here. The other properties reach the
        // visuals through the observables bound in ConstructComponent.
        if (change.Property == CommandProperty) {
            OnCommandPropertyChanged(change);
        } else if (change.Property == CommandParameterProperty) {
            OnCommandParameterPropertyChanged(change);
        }
    }

    private void ConstructComponent() {
        #region Controls

        // The transparent background makes the whole grid, gaps included, hit-testable, so a press
        // anywhere on it reaches the PointerPressed handler.
        Grid __frm = new Grid() {
            Background = Brushes.Transparent,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        {
            // Title/Descr (0) - Sort arrow indicator (1)
            __frm.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            __frm.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            Grid grdTitleDescr = new Grid() {
                Margin = new Thickness(0),
                IsEnabled = false,
            };
            {
                descrText = new TextBlock() {
                    Name = "descrText",
                    Background = Brushes.Transparent,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                };
                descrText.Bind(TextBlock.TextProperty, this.GetObservable(TitleProperty));
                // The brush is chosen per IsSortingEnabled value. False gives white. True gives
                // the application resource "OnceColor-Green" when it resolves to a brush, or the
                // built-in green when there is no application, no resource or an unset value. The
                // same selector is repeated for both arrow fills.
                descrText.Bind(TextBlock.ForegroundProperty, this.GetObservable(IsSortingEnabledProperty).Select(enabled => {
                    if (!enabled) return Brushes.White;

                    if (Application.Current?.FindResource("OnceColor-Green") is not IBrush resRetBrush ||
                        ReferenceEquals(resRetBrush, AvaloniaProperty.UnsetValue)) {
                        return Brushes.Green;
                    }

                    return resRetBrush;
                }));

                grdTitleDescr.Children.Add(descrText);
            }
            Grid.SetColumn(grdTitleDescr, 0);
            __frm.Children.Add(grdTitleDescr);

            Grid grdArrow = new Grid() {
                Margin = new Thickness(5, 0, 0, 0),
            };
            {
                // When sorting is off, the whole arrow grid is hidden, and its Auto-width column
                // collapses to the 5-unit left margin at most.
                grdArrow.Bind(Grid.IsVisibleProperty, this.GetObservable(IsSortingEnabledProperty));
                // Arrows
                Path pthDescArrow = new Path() {
                    Name = "descArrow",
                    Margin = new Thickness(0),
                    Data = Avalonia.Media.StreamGeometry.Parse("M 0 0 L 5 4 L 10 0 Z"),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                };
                // Visible when descending. Its points (0,0), (5,4), (10,0) form a
                // downward-pointing triangle.
                pthDescArrow.Bind(Path.IsVisibleProperty, this.GetObservable(IsSortingDescendingProperty));
                pthDescArrow.Bind(Path.FillProperty, this.GetObservable(IsSortingEnabledProperty).Select(enabled => {
                    if (!enabled) return Brushes.White;

                    if (Application.Current?.FindResource("OnceColor-Green") is not IBrush resRetBrush ||
                        ReferenceEquals(resRetBrush, AvaloniaProperty.UnsetValue)) {
                        return Brushes.Green;
                    }

                    return resRetBrush;
                }));

                Path pthAscArrow = new Path() {
                    Name = "ascArrow",
                    Margin = new Thickness(0),
                    Data = Avalonia.Media.StreamGeometry.Parse("M 0 4 L 5 0 L 10 4 Z"),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                };
                // The negation of the descending arrow's binding, so exactly one of the two
                // stacked arrows in the shared cell is visible at a time.
                pthAscArrow.Bind(Path.IsVisibleProperty, this.GetObservable(IsSortingDescendingProperty).Select(desc => !desc));
                pthAscArrow.Bind(Path.FillProperty, this.GetObservable(IsSortingEnabledProperty).Select(enabled => {
                    if (!enabled) return Brushes.White;

                    if (Application.Current?.FindResource("OnceColor-Green") is not IBrush resRetBrush ||
                        ReferenceEquals(resRetBrush, AvaloniaProperty.UnsetValue)) {
                        return Brushes.Green;
                    }

                    return resRetBrush;
                }));

                grdArrow.Children.Add(pthDescArrow);
                grdArrow.Children.Add(pthAscArrow);
            }
            Grid.SetColumn(grdArrow, 1);
            __frm.Children.Add(grdArrow);
        }

        #endregion

        // The grid becomes the control's single content. Until this line runs, descrText is unset.
        Content = __frm;
    }

    private void SortDirectionButton_Initialized(object? sender, EventArgs e) {
        // Sets the initial enabled state from the command, if there is one, at initialization
        // time.
        if (Command != null) {
            this.IsEnabled = Command.CanExecute(CommandParameter);
        }
        // Falls back to Title only when the bound text is still null or empty.
        if (string.IsNullOrEmpty(descrText.Text)) {
            descrText.Text = Title;
        }

        this.PointerPressed += SortDirectionButton_PointerPressed;
    }

    private void SortDirectionButton_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e) {
        // Example: disabled plus a press gives enabled while keeping the current direction. A
        // second press then flips true to false, and a third flips it back.
        if (IsSortingEnabled) {
            IsSortingDescending = !IsSortingDescending;
        } else {
            IsSortingEnabled = true;
        }
    }

    private void OnCommandPropertyChanged(AvaloniaPropertyChangedEventArgs e) {
        // Unsubscribing keeps a replaced command from still changing IsEnabled through its event.
        if (e.OldValue is ICommand oldCommand) {
            oldCommand.CanExecuteChanged -= Command_CanExecuteChanged;
        }

        // When the command is cleared, IsEnabled keeps whatever value it was last given.
        if (e.NewValue is not ICommand newCommand) {
            return;
        }

        IsEnabled = newCommand.CanExecute(CommandParameter);
        newCommand.CanExecuteChanged += Command_CanExecuteChanged;
    }

    private void OnCommandParameterPropertyChanged(AvaloniaPropertyChangedEventArgs e) {
        // A null parameter does not trigger a new CanExecute check, and neither does a missing
        // command.
        if (e.NewValue != null && Command != null) {
            IsEnabled = Command.CanExecute(CommandParameter);
        }
    }

    private void Command_CanExecuteChanged(object? sender, EventArgs e) {
        // Reads the current Command property rather than the sender, so the check always uses the
        // command that is bound now.
        IsEnabled = Command.CanExecute(CommandParameter);
    }
}

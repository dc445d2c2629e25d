/*
 * A user control that turns left-button presses anywhere on its area into commands: a single click
 * runs SingleClickCommand and a double click runs Command, both with CommandParameter. The
 * constructor makes the whole surface hit-testable and hooks the press handler. The handler picks
 * the command from the click count and runs it only if CanExecute allows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Controls.Presenters;
using System.Windows.Input;


namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// The second press of a double click arrives with ClickCount 2 after a first press with ClickCount
/// 1, so SingleClickCommand runs before Command on a double click.
/// </summary>
public class ClickableContainerControl : UserControl
{
    public static readonly StyledProperty<ICommand?> CommandProperty =
       AvaloniaProperty.Register<ClickableContainerControl, ICommand?>(nameof(Command));
    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public static readonly StyledProperty<object?> CommandParameterProperty =
            AvaloniaProperty.Register<ClickableContainerControl, object?>(nameof(CommandParameter));
    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public static readonly StyledProperty<ICommand?> SingleClickCommandProperty =
       AvaloniaProperty.Register<ClickableContainerControl, ICommand?>(nameof(SingleClickCommand));
    public ICommand? SingleClickCommand
    {
        get => GetValue(SingleClickCommandProperty);
        set => SetValue(SingleClickCommandProperty, value);
    }


    public ClickableContainerControl()
    {
        // Background transparent to capture clicks on the whole area
        Background = Brushes.Transparent;
        Cursor = new Cursor(StandardCursorType.Hand);
        PointerPressed += ClickableContainerControl_PointerPressed;
    }

    private void ClickableContainerControl_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Skips presses that another handler already marked handled, and presses of any button
        // other than the left one.
        if(e.Handled || !e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A ClickCount of 3 or more matches no case, so nothing runs.
        switch (e.ClickCount)
        {
            case 1:
                {
                    if (SingleClickCommand is null)
                    {
                        return;
                    }

                    if (SingleClickCommand.CanExecute(CommandParameter))
                    {
                        SingleClickCommand.Execute(CommandParameter);
                    }
                }
                break;
            case 2:
                {
                    if (Command is null)
                    {
                        return;
                    }

                    if (Command.CanExecute(CommandParameter))
                    {                      
                        Command.Execute(CommandParameter);
                    }
                }
                break;
        }

    }

}

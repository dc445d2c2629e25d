/*
 * Shows bound text in a TextBlock that wraps and ends with an ellipsis when it runs out of room,
 * and runs an optional command when the text is double-tapped. The TextBlock is created with the
 * control, bound to the control's own Text property and set as its content. Callers only set Text,
 * Command and CommandParameter.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Simple Label with automatic Text wrapping
/// </summary>
public class LabelControl : UserControl
{
    public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<LabelControl, string>(nameof(Text));
    public static readonly StyledProperty<ICommand> CommandProperty = AvaloniaProperty.Register<LabelControl, ICommand>(nameof(Command));
    public static readonly StyledProperty<object?> CommandParameterProperty = AvaloniaProperty.Register<LabelControl, object?>(nameof(CommandParameter));

    public string Text
    {
        get { return GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }
    public ICommand Command
    {
        get { return GetValue(CommandProperty); }
        set { SetValue(CommandProperty, value); }
    }
    public object? CommandParameter
    {
        get { return GetValue(CommandParameterProperty); }
        set { SetValue(CommandParameterProperty, value); }
    }

    private readonly TextBlock Label = new()
    {
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
    };
    public LabelControl()
    {
        // Binding with this control as source keeps the label in step with Text; the fallback
        // string appears only if the binding cannot supply a value.
        Label.Bind(TextBlock.TextProperty, new Binding(nameof(Text))
        {
            Source = this,
            FallbackValue = "Test"
        });
        Label.DoubleTapped += OnDoubleTapped;

        Content = Label;
    }

    private void OnDoubleTapped(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // With no command set, a double tap does nothing; otherwise CanExecute is checked with the
        // same parameter before Execute runs.
        if (Command == null) return;
        if (Command.CanExecute(CommandParameter))
            Command.Execute(CommandParameter);
    }
}

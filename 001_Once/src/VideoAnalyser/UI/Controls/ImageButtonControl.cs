/*
 * Shows one of three image sources and runs a bound command on a left press. OnPropertyChanged
 * ties the parts together: setting Command moves the CanExecuteChanged subscription from the old
 * command to the new one, and a change of Command or CommandParameter sets IsEnabled again from
 * CanExecute. A change of any image property or of IsEnabled picks the shown source again, as do
 * pointer enter and exit.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Clickable image: shows Image, HoverImage while the pointer is over it and DisabledImage while
/// disabled (sources as ImageControl takes them). A left press runs Command; the command's
/// CanExecute drives IsEnabled.
/// </summary>
public class ImageButtonControl : UserControl
{
	public static readonly StyledProperty<string?> ImageProperty =
		AvaloniaProperty.Register<ImageButtonControl, string?>(nameof(Image));

	public string? Image
	{
		get => GetValue(ImageProperty);
		set => SetValue(ImageProperty, value);
	}

	public static readonly StyledProperty<string?> HoverImageProperty =
		AvaloniaProperty.Register<ImageButtonControl, string?>(nameof(HoverImage));

	public string? HoverImage
	{
		get => GetValue(HoverImageProperty);
		set => SetValue(HoverImageProperty, value);
	}

	public static readonly StyledProperty<string?> DisabledImageProperty =
		AvaloniaProperty.Register<ImageButtonControl, string?>(nameof(DisabledImage));

	public string? DisabledImage
	{
		get => GetValue(DisabledImageProperty);
		set => SetValue(DisabledImageProperty, value);
	}

	public static readonly StyledProperty<ICommand?> CommandProperty =
		AvaloniaProperty.Register<ImageButtonControl, ICommand?>(nameof(Command));

	public ICommand? Command
	{
		get => GetValue(CommandProperty);
		set => SetValue(CommandProperty, value);
	}

	public static readonly StyledProperty<object?> CommandParameterProperty =
		AvaloniaProperty.Register<ImageButtonControl, object?>(nameof(CommandParameter));

	public object? CommandParameter
	{
		get => GetValue(CommandParameterProperty);
		set => SetValue(CommandParameterProperty, value);
	}

	/// <summary>
	/// The inner image whose Source ShowImage sets; the constructor makes it the child of the
	/// hit-testable border.
	/// </summary>
	private readonly ImageControl image = new();

	public ImageButtonControl()
	{
		// The transparent background makes the whole area hit-testable, not only opaque pixels.
		Content = new Border { Background = Brushes.Transparent, Child = image };
		Cursor = new Cursor(StandardCursorType.Hand);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == CommandProperty)
		{
			// Taking the handler off the replaced command stops that command from still switching
			// this control on and off.
			if (change.OldValue is ICommand oldCommand)
				oldCommand.CanExecuteChanged -= Command_CanExecuteChanged;
			if (change.NewValue is ICommand command)
				command.CanExecuteChanged += Command_CanExecuteChanged;
			UpdateIsEnabled();
		}
		else if (change.Property == CommandParameterProperty)
		{
			UpdateIsEnabled();
		}
		else if (change.Property == ImageProperty || change.Property == HoverImageProperty
			|| change.Property == DisabledImageProperty || change.Property == IsEnabledProperty)
		{
			ShowImage();
		}
	}

	private void Command_CanExecuteChanged(object? sender, EventArgs e) => UpdateIsEnabled();

	/// <summary>
	/// With no command, IsEnabled keeps whatever value it was given elsewhere; it is not forced to
	/// true.
	/// </summary>
	private void UpdateIsEnabled()
	{
		if (Command is not null)
			IsEnabled = Command.CanExecute(CommandParameter);
	}

	/// <summary>
	/// A missing disabled or hover source falls back to Image. For example, a disabled button with
	/// DisabledImage null shows Image.
	/// </summary>
	private void ShowImage()
	{
		if (!IsEnabled)
			image.Source = DisabledImage ?? Image;
		else if (IsPointerOver)
			image.Source = HoverImage ?? Image;
		else
			image.Source = Image;
	}

	protected override void OnPointerEntered(PointerEventArgs e)
	{
		base.OnPointerEntered(e);
		ShowImage();
	}

	protected override void OnPointerExited(PointerEventArgs e)
	{
		base.OnPointerExited(e);
		ShowImage();
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		// Only the left button runs the command; the base handler still sees every press.
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
			return;
		// CanExecute is asked again at the press instead of trusting the current IsEnabled.
		if (Command is not null && Command.CanExecute(CommandParameter))
			Command.Execute(CommandParameter);
	}
}

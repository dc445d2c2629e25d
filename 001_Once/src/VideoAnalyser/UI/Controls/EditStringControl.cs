/*
 * Builds a dialog for editing one string. PopulateDialogContent puts a text box and a row of
 * buttons inside a card. OnCreated then focuses the text box and selects all of its text once the
 * dialog has loaded. Enter and the confirm button both send the trimmed text to onConfirm when
 * CanSave allows it. Escape sends back the unchanged starting string, and the optional close
 * button calls onCancel. Each key or close action is also reported through the log delegate.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser.UI.Dialogs;
using Avalonia.Threading;

namespace Once.VideoAnalyser.UI.Controls;

public class EditStringControl : DialogBase
{
    private readonly Action<string> onConfirm;
    private readonly Action<string> log;
    private readonly Action? onCancel;
    private readonly string onConfirmButtonText;
    private readonly string onCloseButtonText;
    private TextBox? textBox;
    private readonly string? startString;
    private readonly bool centerTextBoxText;
    /// <summary>
    /// When true, CanSave blocks blank or whitespace-only values from Enter and the confirm button;
    /// Escape is not checked against it.
    /// </summary>
    private readonly bool canSaveTest;

    // If the user presses Escape, the starting value is confirmed
    public EditStringControl(string title, string? startString, Action<string> onConfirm,
        Action<string> log, Action? onCancel = null, string onConfirmButtonText = "Done",
        string onCloseButtonText = "Close", bool centerTextBoxText = false, bool canSaveTest = false)
        : base(title)
    {
        this.onConfirm = onConfirm;
        this.log = log;
        this.onCancel = onCancel;
        this.onConfirmButtonText = onConfirmButtonText;
        this.onCloseButtonText = onCloseButtonText;
        this.startString = startString;
        this.centerTextBoxText = centerTextBoxText;
        this.canSaveTest = canSaveTest;
    }

    protected override void OnCreated()
    {
        // Create gets called while still being in the constructor.
        Dispatcher.UIThread.Post(() =>
        {
            textBox?.Focus();
            // The caret is moved to the end first and then SelectAll selects everything, so typing
            // replaces the whole starting text.
            textBox!.CaretIndex = textBox.Text?.Length ?? 0;
            textBox!.SelectAll();
            log("EditStringControl.TextBox focused");
        }, DispatcherPriority.Loaded);
    }

    protected override void PopulateDialogContent(Grid contentGrid)
    {
        if (contentGrid is null)
            return;

        // A single auto-sized row holds the card that carries all the content.
        contentGrid.RowDefinitions = new RowDefinitions("Auto");

        Border card = CreateCard();
        card.SetValue(Avalonia.Controls.Grid.RowProperty, 0);
        contentGrid.Children.Add(card);

        // Two equal star rows: the text box goes in row 0 and the buttons in row 1.
        Grid cardContent = new Grid
        {
            RowDefinitions = new RowDefinitions("*,*")
        };
        card.Child = cardContent;

        textBox = new TextBox
        {
            Text = startString ?? string.Empty,
            Padding = centerTextBoxText ? new Thickness(0) : new Thickness(15, 0, 0, 0),
            TextAlignment = centerTextBoxText ? TextAlignment.Center : TextAlignment.Left,
        };
        textBox.Classes.Add("Once-TextboxDark");
        textBox.Background = InputFieldBackgroud;
        textBox.FontSize = TitleFontSize;
        textBox.VerticalAlignment = VerticalAlignment.Center;
        textBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        textBox.Focusable = true;
        textBox.SetValue(Avalonia.Controls.Grid.RowProperty, 0);
        textBox.Margin = new Thickness(0, 0, 0, 20);

        textBox.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter)
            {
                log("EditStringControl.Key.Enter");
                // Trimmed text is preferred; startString is used only when the box or its text is
                // null. A value such as "  " therefore becomes an empty string, which passes
                // CanSave unless canSaveTest is set.
                string? value = textBox?.Text?.Trim() ?? startString;
                if (CanSave(value))
                    onConfirm(value);
            }
            else if (e.Key == Key.Escape)
            {
                log("EditStringControl.Key.Escape");
                // This path skips CanSave, so even a blank or null startString is passed to
                // onConfirm.
                onConfirm(startString); // return the string they started with
            }
        };


        cardContent.Children.Add(textBox);

        StackPanel buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 10
        };
        buttonsPanel.SetValue(Avalonia.Controls.Grid.RowProperty, 1);
        cardContent.Children.Add(buttonsPanel);

        Button actionButton = new Button
        {
            Content = onConfirmButtonText,
            HorizontalAlignment = HorizontalAlignment.Center,
            MinWidth = ButtonMinWidth,
            Height = ButtonMinHeight,
        };
        actionButton.Classes.Add("Once-ButtonGreen");
        actionButton.Click += (s, e) =>
        {
            // This uses the same value rule as the Enter key, so the button and the key confirm
            // the same string.
            string? value = textBox?.Text?.Trim() ?? startString;
            if (CanSave(value))
                onConfirm(value);
        };
        buttonsPanel.Children.Add(actionButton);

        // Without onCancel, this control adds no close button, and only the confirm button remains
        // in the row.
        if (onCancel != null)
        {
            Button closeButton = new Button
            {
                Content = onCloseButtonText,
                HorizontalAlignment = HorizontalAlignment.Center,
                MinWidth = ButtonMinWidth,
                Height = ButtonMinHeight,
                Foreground = Brushes.Black,
            };
            closeButton.Classes.Add("Once-ButtonWhite");
            closeButton.Click += (s, e) =>
            {
                log("EditStringControl.CloseButton.Click");
                onCancel();
            };
            buttonsPanel.Children.Add(closeButton);
        }
    }

    // With canSaveTest a blank text is not confirmed, and the dialog stays open.
    private bool CanSave(string? value) => !canSaveTest || !string.IsNullOrWhiteSpace(value);

    protected override void SetDialogDimensions()
    {
        // The dialog width is kept between 500 and 768.
        MaxWidth = 768;
        MinWidth = 500;
    }
}

/*
 * Shows a modal message with a chosen set of buttons and records which button ended it.
 * PopulateDialogContent puts the text above a row of buttons built by CreateButton, in the order
 * Ok, Yes, No, Cancel, as the MessageBoxButtons value selects them. Each button's click stores its
 * MessageBoxResult in Result and then asks the application's dialog service to close the dialog,
 * so callers read Result after it closes. OnCreated then gives focus to the first button in the
 * row.
 */
using Once.VideoAnalyser.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.UI.Controls;


namespace Once.VideoAnalyser.UI.Dialogs.MessageBox;

public class MessageBoxDialog : DialogBase
{
    string text;

    /// <summary>
    /// Only stores the arguments; the controls are built later from text and buttons when
    /// PopulateDialogContent runs.
    /// </summary>
    public MessageBoxDialog(string text, string title, MessageBoxButtons buttons)
        : base(title)
    {
        this.text = text;
        this.buttons = buttons;
    }

    public enum MessageBoxButtons
    {
        Ok,
        OkCancel,
        YesNo,
        YesNoCancel
    }
    public enum MessageBoxResult
    {
        Ok, Cancel, Yes, No
    }

    public MessageBoxResult Result { get; set; }

    /// <summary>
    /// A true def makes r the preset Result, which stands if no button is clicked. Buttons are
    /// created in row order, so the last default one wins: for OkCancel, Ok sets Result to Ok and
    /// Cancel then replaces it with Cancel.
    /// </summary>
    Button CreateButton(string caption, MessageBoxResult r, bool def = false)
    {
        var button = new Button
        {
            Content = caption,
            MinWidth = ButtonMinWidth,
            Height = ButtonMinHeight
        };

        switch (r)
        {
            case MessageBoxResult.Ok:
            case MessageBoxResult.Yes:
                button.Classes.Add("Once-ButtonGreen");
                break;
            case MessageBoxResult.Cancel:
            case MessageBoxResult.No:
                button.Classes.Add("Once-ButtonWhite");
                button.Foreground = Brushes.Black;
                break;
        }

        // Result is set before CloseDialog so it already holds the choice by the time the dialog
        // is closed.
        button.Click += (s, a) =>
        {
            Result = r;
            VideoAnalyserApplication.DialogService.CloseDialog();
        };

        button.IsTabStop = false;

        if (def)
        {
            Result = r;
        }

        return button;
    }

    protected override void OnCreated()
    {
        // buttonStackPanel stays null until PopulateDialogContent has run. After that, the first
        // child is Ok for Ok and OkCancel, or Yes for YesNo and YesNoCancel.
        if (buttonStackPanel != null && buttonStackPanel.Children != null && buttonStackPanel.Children.Count > 0)
        {
            buttonStackPanel.Children[0].Focus();
        }
    }

    StackPanel buttonStackPanel;
    private MessageBoxButtons buttons;

    protected override void PopulateDialogContent(Grid contentGrid)
    {
        if (contentGrid == null)
        {
            return;
        }

        contentGrid.RowDefinitions = new RowDefinitions("Auto");

        var cardGrid = CreateCard();
        cardGrid.SetValue(Grid.RowProperty, 0);
        contentGrid.Children.Add(cardGrid);

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        cardGrid.Child = grid;

        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 0,
            FontSize = RegularTextFontSize,
            Foreground = HeaderTextBlockForeground,
            FontWeight = DefaultFontWeight,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 20),
            Text = text,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        buttonStackPanel = new StackPanel
        {
            [Grid.RowProperty] = 1,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Background = Brushes.Transparent,
            Focusable = true
        };

        grid.Children.Add(buttonStackPanel);

        // With Ok alone, Result is preset to Ok. YesNo presets No, and both Cancel variants end
        // with Cancel as the preset value.
        if (buttons == MessageBoxButtons.Ok || buttons == MessageBoxButtons.OkCancel)
        {
            buttonStackPanel.Children.Add(CreateButton("Ok", MessageBoxResult.Ok, true));
        }

        if (buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel)
        {
            buttonStackPanel.Children.Add(CreateButton(Labels.GetLabel("MessageBoxDialog_ResultYes"), MessageBoxResult.Yes));
            buttonStackPanel.Children.Add(CreateButton(Labels.GetLabel("MessageBoxDialog_ResultNo"), MessageBoxResult.No, true));
        }

        if (buttons == MessageBoxButtons.OkCancel || buttons == MessageBoxButtons.YesNoCancel)
        {
            buttonStackPanel.Children.Add(CreateButton("Cancel", MessageBoxResult.Cancel, true));
        }
    }
    protected override void SetDialogDimensions()
    {
        MinWidth = 300;
        MaxWidth = 800;
    }
}

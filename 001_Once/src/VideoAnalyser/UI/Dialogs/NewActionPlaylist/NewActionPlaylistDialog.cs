/*
 * Asks for the name of a new action playlist. PopulateDialogContent builds a card with an icon
 * beside a text box bound to the view model's PlaylistName. Below them sit OK and Cancel buttons,
 * and both run the view model's CloseDialogCommand. OK and Enter pass the view model as the
 * command parameter, while Cancel, Escape and the header's close button pass nothing. OnCreated
 * moves keyboard focus into the text box once, after a short delay on the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using System;
using System.Threading.Tasks;


namespace Once.VideoAnalyser.UI.Dialogs.NewActionPlaylist;

public class NewActionPlaylistDialog : DialogBase
{
    private TextBox textBox;
    /// <summary>
    /// Set only after the delayed focus has happened, so later OnCreated calls do not pull focus
    /// back to the text box.
    /// </summary>
    private bool isFocused;
    private NewActionPlaylistDialogViewModel vm;

    public NewActionPlaylistDialog(NewActionPlaylistDialogViewModel vm)
        : base(Labels.GetLabel("ActionPlaylist_Create"))
    {
        this.vm = vm;
    }

    protected override void PopulateDialogContent(Grid contentGrid)
    {
        if (contentGrid == null)
        {
            return;
        }

        contentGrid.RowDefinitions = new RowDefinitions("Auto,*");

        // Header
        var headerCard = CreateCard();
        headerCard.SetValue(Grid.RowProperty, 0);
        contentGrid.Children.Add(headerCard);

        var headerGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
        };

        headerCard.Child = headerGrid;

        // Three columns: a fixed 48 pixel icon cell, a 1 pixel gap, and the text box taking the
        // rest. The icon border rounds only its left corners and uses the same background as the
        // text box.
        var textGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("48,1,*"),
            [Grid.RowProperty] = 0,
            Margin = new Thickness(0, 0, 0, 20)
        };

        headerGrid.Children.Add(textGrid);

        // Icon
        var iconBorder = new Border()
        {
            CornerRadius = new CornerRadius(5, 0, 0, 5),
            Background = InputFieldBackgroud,
            Child = new ImageControl()
            {
                Source = "TextIcon|OnceColor-GreyLight",
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Width = 16
            },
            [Grid.ColumnProperty] = 0
        };
        textGrid.Children.Add(iconBorder);

        // PlaylistNameTextBox
        textBox = new TextBox
        {
            [Grid.ColumnProperty] = 2,
            [!TextBox.TextProperty] = new Avalonia.Data.Binding(nameof(vm.PlaylistName)) { Source = vm },
            Classes = { "Once-TextboxDark" },
            Background = InputFieldBackgroud,
            Padding = new Avalonia.Thickness(15, 0, 0, 0),
            Focusable = true,
        };

        // The Text binding uses the TextBox default two-way mode, so typing writes straight into
        // vm.PlaylistName.
        textGrid.Children.Add(textBox);

        // ButtonPanel
        var buttonPanel = new Grid
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("Auto, Auto"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        };

        headerGrid.Children.Add(buttonPanel);

        // Each button keeps 10 pixels on its inner side, which leaves 20 pixels between them in
        // the centred Auto-width grid.
        buttonPanel.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 0,
            Margin = new Thickness(0, 0, 10, 0),
            Content = Labels.GetLabel("RenameActionDialog_Button_Ok"),
            Command = vm.CloseDialogCommand,
            CommandParameter = vm,
            Classes = { "Once-ButtonGreen" },
            MinWidth = ButtonMinWidth,
            Height = ButtonMinHeight
        });

        // Cancel sets no CommandParameter, so the command receives null, unlike OK.
        buttonPanel.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(10, 0, 0, 0),
            Content = Labels.GetLabel("RenameActionDialog_Button_Cancel"),
            Command = vm.CloseDialogCommand,
            Classes = { "Once-ButtonWhite" },
            Foreground = Avalonia.Media.Brushes.Black,
            MinWidth = ButtonMinWidth,
            Height = ButtonMinHeight
        });

        // Escape sends no parameter, the same as the Cancel button.
        contentGrid.KeyBindings.Add(new KeyBinding()
        {
            Gesture = new KeyGesture(Key.Escape, KeyModifiers.None),
            Command = vm.CloseDialogCommand
        });

        // Enter sends the view model as parameter, the same as the OK button.
        contentGrid.KeyBindings.Add(new KeyBinding()
        {
            Gesture = new KeyGesture(Key.Enter, KeyModifiers.None),
            Command = vm.CloseDialogCommand,
            CommandParameter = vm
        });
    }

    protected override void PopulateHeaderContent(Grid headerContentGrid)
    {
        // The base header is built first. The close button is added only when a view model exists,
        // and it runs CloseDialogCommand with null, the same as Cancel.
        base.PopulateHeaderContent(headerContentGrid);

        if (vm != null)
        {
            AddCloseButtonToHeaderContent(() => vm.CloseDialogCommand.Execute(null), 1);
        }
    }

    protected override void OnCreated()
    {
        if (textBox != null && !isFocused)
        {
            // Focus is queued on the UI thread and taken at least 10 ms later, not during
            // OnCreated itself.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await Task.Delay(10);
                textBox.Focus();
                isFocused = true;
            });
        }
    }

    protected override void SetDialogDimensions()
    {
        MinWidth = 500;
    }
}

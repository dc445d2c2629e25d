/*
 * Builds a fixed-width modal where the user picks one action configuration from a drop-down and
 * then confirms or cancels. The layout is a single card with a two-row grid: the picker on top and
 * a centred OK/Cancel pair below. Every control binds straight to the view model passed into the
 * constructor through Source, so nothing depends on DataContext. OK, Cancel and the header close
 * button only run the view model's commands, and those commands do the replacement and the
 * closing. After the dialog is created, focus moves to the picker on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using System;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Dialogs.ReplaceAnalysisConfiguration;

public class ReplaceAnalysisConfigurationDialog : DialogBase
{
    /// <summary>
    /// Kept as a field so OnCreated can move keyboard focus to it; it stays null until
    /// PopulateDialogContent runs.
    /// </summary>
    private ComboboxControl configurationPicker;
    private bool isFocused = false;
    private ReplaceAnalysisConfigurationDialogViewModel vm;

    public ReplaceAnalysisConfigurationDialog(ReplaceAnalysisConfigurationDialogViewModel vm) : base(Labels.GetLabel("ReplaceVideoActionConfiguration_Title"))
    {
        this.vm = vm;
    }

    protected override void PopulateDialogContent(Grid contentGrid)
    {

        var parentCard = CreateCard();
        parentCard.SetValue(Grid.RowProperty, 0);
        contentGrid.Children.Add(parentCard);

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        ((Border)parentCard).Child = grid;

        // The selection binding is two-way, so choosing an entry writes
        // SelectedActionConfiguration back into the view model, which is the value the OK command
        // reads; each entry shows its Name member.
        this.configurationPicker = new()
        {
            Focusable = true,
            [!ComboboxControl.ItemsProperty] = new Binding("ActionConfigurations")
            {
                Source = this.vm,
            },
            [!ComboboxControl.SelectedItemProperty] = new Binding()
            {
                Source = this.vm,
                Path = "SelectedActionConfiguration",
                Mode = BindingMode.TwoWay,
            },
            Background = InputFieldBackgroud,
            Foreground = HeaderTextBlockForeground,
            CornerRadius = new(5),
            DisplayMember = "Name",
            HintText = Labels.GetLabel("StartFormDefaultTemplate"),
            BorderBrush = LabelTextBlockForeground,
            Height = ButtonMinHeight,
            MaxWidth = 300,
            PopupBackground = CardBackground,
            Margin = new(0, 0, 0, 20)
        };
        this.configurationPicker[Grid.RowProperty] = 0;
        grid.Children.Add(this.configurationPicker);

        var actionButtons = new Grid
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new("Auto, Auto"),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        grid.Children.Add(actionButtons);
        actionButtons.Children.Add(new Button()
        {
            [Grid.ColumnProperty] = 0,
            Margin = new(0, 0, 10, 0),
            Content = Labels.GetLabel("RenameActionDialog_Button_Ok"),
            Classes = { "Once-ButtonGreen" },
            MinWidth = ButtonMinWidth,
            Height = ButtonMinHeight,
            Command = this.vm.ReplaceActionConfigurationCommand,
        });
        actionButtons.Children.Add(new Button()
        {
            [Grid.ColumnProperty] = 1,
            Margin = new(10, 0, 0, 0),
            Content = Labels.GetLabel("RenameActionDialog_Button_Cancel"),
            Classes = { "Once-ButtonWhite" },
            Foreground = Avalonia.Media.Brushes.Black,
            MinWidth = ButtonMinWidth,
            Height = ButtonMinHeight,
            Command = vm.CloseDialogCommand,
        });
    }

    protected override void PopulateHeaderContent(Grid headerContentGrid)
    {
        base.PopulateHeaderContent(headerContentGrid);
        if (vm is not null)
        {
            // The header close button is added only when a view model exists, and it goes through
            // CloseDialogCommand so it behaves the same as Cancel.
            AddCloseButtonToHeaderContent(() =>
            {
                vm.CloseDialogCommand.Execute(null);
            });
        }
    }

    protected override void SetDialogDimensions()
    {
        Width = 400;
    }

    protected override void OnCreated()
    {
        if (!IsFocused)
        {
            if (configurationPicker is not null)
            {
                // Focus is requested from a queued UI-thread task after a 10 ms delay, so it runs
                // after OnCreated has returned; the null check skips this when the content was
                // never built.
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await Task.Delay(10);
                    configurationPicker.Focus();
                    isFocused = true;
                });
            }
        }
    }
}

/*
 * Builds a modal for replacing an analysis's video source, switching between a local file and a
 * URL. A strip of two icon-only tabs has each tab's IsSelected bound to one of the view model's
 * mode flags, and the tab icons are recoloured on selection and on hover. Below the tabs, a path
 * text box bound to VideoFilePath can be edited only in URL mode; in local-file mode, a press on
 * the text box or its border opens a video file picker instead. OK and Cancel run the view model's
 * commands, and the dialog builds its own view model from the initial path and the callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Microsoft.Win32;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using System;
using System.IO;

namespace Once.VideoAnalyser.UI.Dialogs.ReplaceVideoSource;

public class ReplaceVideoSourceDialog : DialogBase
{
    private ReplaceVideoSourceDialogViewModel vm;
    private TabControl sourceTabControl = null!;
    private Image fileFromComputerTabIcon = null!;
    private TabItem fileFromComputerTab = null!;
    private Image fileFromUrlTabIcon = null!;
    private TabItem fileFromUrlTab = null!;
    private TextBox txtVideoFilepath = null!;

    /// <summary>
    /// The view model is created here from the path and the callback, so callers only supply the
    /// starting path and the action that receives the confirmed one.
    /// </summary>
    public ReplaceVideoSourceDialog(string initialVideoPath, Action<string> onNewVideoPathConfirmed) : base(Labels.GetLabel("ReplaceVideoSource_Title"))
    {
        vm = new ReplaceVideoSourceDialogViewModel(initialVideoPath, onNewVideoPathConfirmed);
    }
    protected override void PopulateHeaderContent(Grid headerContentGrid)
    {
        base.PopulateHeaderContent(headerContentGrid);
        if (vm is not null)
        {
            AddCloseButtonToHeaderContent(() =>
            {
                vm.CloseDialogCommand.Execute(null);
            });
        }
    }
    private void ReplaceVideoSourceDialog_DataContextChanged(object? sender, EventArgs e)
    {
        this.vm = (this.DataContext as ReplaceVideoSourceDialogViewModel)!;
    }
    /// <summary>
    /// Walks every tab and recolours its icon: green for the selected tab, light grey for the rest.
    /// Items that are not TabItems, or whose header is not an Image with a Source, are skipped. For
    /// example, selecting the link tab paints its icon green and the folder icon light grey, which
    /// also undoes any white hover tint.
    /// </summary>
    private void SourceTabControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        foreach (var item in this.sourceTabControl.Items!)
        {
            if (item is not TabItem { })
            {
                continue;
            }
            var tbi = (TabItem)item;
            if (tbi.Header is null)
            {
                continue;
            }
            if (tbi.Header is not Image { })
            {
                continue;
            }
            var typedTabHeader = (Image)tbi.Header;
            if (typedTabHeader.Source is null)
            {
                continue;
            }
            if (tbi.IsSelected)
            {
                ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(typedTabHeader, "OnceColor-Green");
            }
            else
            {
                ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(typedTabHeader, "OnceColor-GreyLight");
            }
            tbi.InvalidateVisual();
            this.sourceTabControl.InvalidateVisual();
        }
    }
    /// <summary>
    /// Hover tint: an enabled, unselected tab's icon turns white while the pointer is over it; the
    /// selected tab keeps its green, so hovering never overrides the selection colour.
    /// </summary>
    private void SourceItemTab_PointerEntered(object? sender, PointerEventArgs e)
    {
        var tbi = sender as TabItem;
        if (tbi is null)
        {
            return;
        }

        if (!tbi.IsEnabled)
        {
            return;
        }

        if (tbi.IsSelected)
        {
            return;
        }

        tbi = (TabItem)sender!;
        if (tbi.Header is null)
        {
            return;
        }
        if (tbi.Header is not Image { })
        {
            return;
        }
        var typedTabHeader = (Image)tbi.Header;
        if (typedTabHeader.Source is null)
        {
            return;
        }

        ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(typedTabHeader, "OnceColor-White");
        tbi.InvalidateVisual();
  
    }
    /// <summary>
    /// Restores light grey when the pointer leaves, under the same checks as PointerEntered; a tab
    /// that became selected in the meantime is left alone, because SelectionChanged has already
    /// painted it green.
    /// </summary>
    private void SourceItemTab_PointerExited(object? sender, PointerEventArgs e)
    {
        var tbi = sender as TabItem;
        if (tbi is null)
        {
            return;
        }

        if (!tbi.IsEnabled)
        {
            return;
        }

        if (tbi.IsSelected)
        {
            return;
        }

        tbi = (TabItem)sender!;
        if (tbi.Header is null)
        {
            return;
        }
        if (tbi.Header is not Image { })
        {
            return;
        }
        var typedTabHeader = (Image)tbi.Header;
        if (typedTabHeader.Source is null)
        {
            return;
        }

        ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(typedTabHeader, "OnceColor-GreyLight");
        tbi.InvalidateVisual();
    }
    private void ToogleFileSource(object? sender, PointerPressedEventArgs e)
    {
    }
    /// <summary>
    /// Opens the video file picker, but only in local-file mode; in URL mode the path is typed into
    /// the text box directly.
    /// </summary>
    private async void TextBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marked handled before anything else so the press does not bubble from the text box up to
        // the border and open a second picker. It must also be set before the first await, because
        // routing finishes once this async method yields.
        e.Handled = true;
        if (this.vm is null || !this.vm.IsFilepathFromComputer)
        {
            return;
        }

        var result = await VideoAnalyserApplication.DialogService.ShowOpenVideoDialog(
                    "Select video",
                    VideoAnalyserApplication.UserBaseManager.LicenceProductName.Contains("Telestrator"),
                    false);


        // A cancelled picker gives null or an empty array. Only the first chosen path is used, and
        // it is ignored if the file does not exist or equals the current path.
        if (result is null || result.Length == 0)
        {
            return;
        }

        var newFilePath = result[0];

        if (!System.IO.File.Exists(newFilePath))
        {
            return;
        }
        if (this.vm.VideoFilePath == newFilePath)
        {
            return;
        }
        // Writes both the view model and the text box, so the new path is shown and is also the
        // value the OK command passes on.
        this.vm.VideoFilePath = newFilePath;
        this.txtVideoFilepath.Text = newFilePath;
    }
    protected override void PopulateDialogContent(Grid contentGrid)
    {
        var parentCard = CreateCard();
        parentCard.SetValue(Grid.RowProperty, 0);
        contentGrid.Children.Add(parentCard);

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto, Auto"),
        };
        ((Border)parentCard).Child = grid;

        sourceTabControl = new()
        {
            [Grid.RowProperty] = 0,
        };

        sourceTabControl.SelectionChanged += SourceTabControl_SelectionChanged;

        grid.Children.Add(sourceTabControl);

        // The starting icon colour follows the view model's mode, green for the active source and
        // light grey otherwise, matching what SelectionChanged paints.
        fileFromComputerTabIcon = new()
        {
            Source = this.vm is not null && this.vm.IsFilepathFromComputer ? StringToIImageResolver.Resolve("FolderIcon|OnceColor-Green")! : StringToIImageResolver.Resolve("FolderIcon|OnceColor-GreyLight")!,
            Width = 16,
        };
        // IsSelected is bound to IsFilepathFromComputer, so the view model's mode decides which
        // tab starts selected.
        fileFromComputerTab = new TabItem()
        {
            Header = fileFromComputerTabIcon,
            [!TabItem.IsSelectedProperty] = new Binding("IsFilepathFromComputer")
            {
                Source = vm,
            },
            Background = InputFieldBackgroud,
            Height = 36,
            Width = 36,
            CornerRadius = new(6, 6, 0, 0)
        };
        ToolTip.SetTip(fileFromComputerTab, Labels.GetLabel("NewAnalysis_Source_Directory_Tooltip"));
        fileFromComputerTab.PointerPressed += ToogleFileSource;
        fileFromComputerTab.PointerEntered += SourceItemTab_PointerEntered;
        fileFromComputerTab.PointerExited += SourceItemTab_PointerExited;
        sourceTabControl.Items.Add(fileFromComputerTab);

        fileFromUrlTabIcon = new()
        {
            Source = this.vm is not null && this.vm.IsFilepathFromUrl ? StringToIImageResolver.Resolve("LinkIcon|OnceColor-Green")! : StringToIImageResolver.Resolve("LinkIcon|OnceColor-GreyLight")!,
            Width = 16,
        };
        // Counterpart tab bound to IsFilepathFromUrl; the 3-unit left margin spaces it from the
        // folder tab.
        fileFromUrlTab = new TabItem()
        {
            Header = fileFromUrlTabIcon,
            [!TabItem.IsSelectedProperty] = new Binding("IsFilepathFromUrl")
            {
                Source = vm,
            },
            Background = InputFieldBackgroud,
            Height = 36,
            Width = 36,
            CornerRadius = new(6, 6, 0, 0),
            Margin = new(3, 0, 0, 0)
        };
        ToolTip.SetTip(fileFromUrlTab, Labels.GetLabel("NewAnalysis_Source_Link_Tooltip"));
        fileFromUrlTab.PointerPressed += ToogleFileSource;
        fileFromUrlTab.PointerEntered += SourceItemTab_PointerEntered;
        fileFromUrlTab.PointerExited += SourceItemTab_PointerExited;
        sourceTabControl.Items.Add(fileFromUrlTab);

        var borderFilepathTextbox = new Border
        {
            [Grid.RowProperty] = 1,
            Background = InputFieldBackgroud,
            CornerRadius = new CornerRadius(5),
            BorderBrush = InputFieldBackgroud,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 20)
        };
        // The picker handler is attached to both this border and the inner text box, so a press on
        // the padding or on the text box itself reaches it.
        borderFilepathTextbox.PointerPressed += TextBox_PointerPressed;
        grid.Children.Add(borderFilepathTextbox);
        // Text follows VideoFilePath and IsEnabled follows IsFilepathFromUrl, so the path can be
        // typed only in URL mode and is otherwise set through the picker.
        txtVideoFilepath = new TextBox
        {
            Classes = { "Once-TextBox" },
            [!TextBox.TextProperty] = new Binding("VideoFilePath")
            {
                Source = vm,
            },
            Background = InputFieldBackgroud,
            FontSize = RegularTextFontSize,
            FontWeight = DefaultFontWeight,

            [!IsEnabledProperty] = new Binding("IsFilepathFromUrl")
            {
                Source = vm,
            },
        };
        borderFilepathTextbox.Child = this.txtVideoFilepath;
        txtVideoFilepath.PointerPressed += TextBox_PointerPressed;

        var actionButtons = new Grid
        {
            [Grid.RowProperty] = 2,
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
            Command = vm.ReplaceVideoSourceCommand,
        });
        actionButtons.Children.Add(new Button()
        {
            [Grid.ColumnProperty] = 1,
            Margin = new(10, 0, 0, 0),
            Content = Labels.GetLabel("RenameActionDialog_Button_Cancel"),
            Classes = { "Once-ButtonWhite" },
            Foreground = Brushes.Black,
            MinWidth = ButtonMinWidth,
            Height = ButtonMinHeight,
            Command = vm.CloseDialogCommand,
        });
    }

    /// <summary>
    /// Layers the new-analysis view style sheet from the application's resources over the base
    /// dialog styles.
    /// </summary>
    protected override void SetupStyles()
    {
        base.SetupStyles();
        this.Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://AlraLia"))
        {
            Source = new Uri("avares://AlraLia/Resources/Views/NewAnalysisViewStyles.axaml")
        });
    }

    protected override void SetDialogDimensions()
    {
        Width = 500;
        MaxHeight = 310;
    }
}

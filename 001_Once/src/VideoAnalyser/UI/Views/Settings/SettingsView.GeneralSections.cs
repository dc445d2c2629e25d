/*
 * Builds the general settings sections of the settings view in code. Each method fills a Border
 * with a Grid or StackPanel that holds a bold localized title and one input, either a combo box or
 * a toggle switch. Every input binds to the view's DataContext, which is read once and stored as
 * the explicit binding source when the method runs. The methods must therefore run after
 * DataContext is assigned, and a later DataContext change does not rebind these controls. Three
 * methods fill border fields of the view and three fill a border passed in; each adds nothing when
 * its border is null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;

namespace Once.VideoAnalyser.UI.Views.Settings;

/// <summary>
/// SettingsView class.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Fills the textSportType border with a title and a combo box bound through the nested
    /// LicenceViewModel property of the data context, so the combo box lists that view model's
    /// SportTypes and shows its SelectedSportType.
    /// </summary>
    private void CreateSportTypeSection()
    {
        // Without the border there is nowhere to attach the grid, so the section is skipped rather
        // than built and discarded.
        if (this.textSportType == null) return;

        // The grid has two star rows, title above input, and a fixed 400-wide first column; the
        // second column takes the remaining width and holds nothing.
        var grid = new Grid
        {
            Margin = new Thickness(25, 20, 25, 20), RowDefinitions = new RowDefinitions("*, *"),
            ColumnDefinitions = new ColumnDefinitions("400, *")
        };
        // Caps the first column at the same 400 as the combo box's own MaxWidth, so neither the
        // column nor the input grows past it.
        grid.ColumnDefinitions[0].MaxWidth = 400;
        // Assigning Child replaces whatever the border held before, so calling this again rebuilds
        // the section rather than adding a second copy.
        textSportType.Child = grid;

        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 0,
            Text = Localization.Labels.GetLabel("SettingsView_Licence_DefaultSportTitle"),
            FontWeight = FontWeight.Bold, FontSize = 14
        });
        // Background and BorderBrush fall back to null when Application.Current is null or the
        // resource is not an IBrush, because of the ?. and the as cast.
        grid.Children.Add(new ComboboxControl
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 0,
            Focusable = true, TabIndex = 3,
            Background = Application.Current?.FindResource("OnceColor-Grey") as IBrush,
            BorderThickness = new Thickness(1),
            DisplayMember = "Name",
            HintText = Localization.Labels.GetLabel("StartFormDefaultSportType"),
            Foreground = Brushes.White,
            CornerRadius = new CornerRadius(5),
            BorderBrush = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
            Margin = new Thickness(0, 10, 0, 0), //position when the list is collapsed
            Height = 50,
            MaxWidth = 400,
            FontFamily = (FontFamily)Application.Current.FindResource("UIFont"),
            [!ComboboxControl.ItemsProperty] = new Binding("LicenceViewModel.SportTypes") { Source = this.DataContext },
            [!ComboboxControl.SelectedItemProperty] = new Binding("LicenceViewModel.SelectedSportType") { Source = this.DataContext }
        });
    }

    /// <summary>
    /// Same layout as the sport type section, filling textActionConfiguration and binding directly
    /// to ActionConfigurations and SelectedActionConfiguration on the data context.
    /// </summary>
    private void CreateTemplateSection()
    {
        if (this.textActionConfiguration == null) return;
            
        var grid = new Grid
        {
            Margin = new Thickness(25, 20, 25, 20), RowDefinitions = new RowDefinitions("*, *"),
            ColumnDefinitions = new ColumnDefinitions("400, *")
        };
        grid.ColumnDefinitions[0].MaxWidth = 400;
        textActionConfiguration.Child = grid;

        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 0,
            Text = Localization.Labels.GetLabel("SettingsView_Licence_DefaultTemplateTitle"),
            FontWeight = FontWeight.Bold, FontSize = 14
        });
        grid.Children.Add(new ComboboxControl
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 0,
            Focusable = true, TabIndex = 3,
            Background = Application.Current?.FindResource("OnceColor-Grey") as IBrush,
            BorderThickness = new Thickness(1),
            DisplayMember = "Name",
            HintText = Localization.Labels.GetLabel("StartFormDefaultTemplate"),
            Foreground = Brushes.White,
            CornerRadius = new CornerRadius(5),
            BorderBrush = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
            Margin = new Thickness(0, 10, 0, 0), //position when the list is collapsed
            Height = 50,
            MaxWidth = 400,
            [!ComboboxControl.ItemsProperty] =
                new Binding("ActionConfigurations") { Source = this.DataContext },
            [!ComboboxControl.SelectedItemProperty] = new Binding("SelectedActionConfiguration")
            { 
                Source = this.DataContext,
                Mode = BindingMode.TwoWay
            }
        });
    }

    /// <summary>
    /// Fills defaultLanguage with a combo box over AvailableCultures whose selection is written
    /// back to SelectedLanguage; unlike the two sections above it has no hint text.
    /// </summary>
    private void CreateLanguageSection()
    {
        if (this.defaultLanguage == null) return;
            
        var grid = new Grid
        {
            Margin = new Thickness(25, 20, 25, 20), RowDefinitions = new RowDefinitions("*, *"),
            ColumnDefinitions = new ColumnDefinitions("400, *")
        };
        grid.ColumnDefinitions[0].MaxWidth = 400;
        defaultLanguage.Child = grid;

        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 0,
            Text = Localization.Labels.GetLabel("SettingsView_Licence_DefaultLanguage"),
            FontWeight = FontWeight.Bold, FontSize = 14
        });
        grid.Children.Add(new ComboboxControl
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 0,
            Focusable = true, TabIndex = 3,
            Background = Application.Current?.FindResource("OnceColor-Grey") as IBrush,
            BorderThickness = new Thickness(1),
            DisplayMember = "DisplayName",
            Foreground = Brushes.White,
            CornerRadius = new CornerRadius(5),
            BorderBrush = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
            Margin = new Thickness(0, 10, 0, 0), //position when the list is collapsed
            Height = 50,
            MaxWidth = 400,
            FontFamily = (FontFamily)Application.Current?.FindResource("UIFont"),
            [!ComboboxControl.ItemsProperty] =
                new Binding("AvailableCultures") { Source = this.DataContext },
            [!ComboboxControl.SelectedItemProperty] = new Binding("SelectedLanguage")
            { 
                Source = this.DataContext,
                Mode = BindingMode.TwoWay
            }
        });
    }
            
    /// <summary>
    /// Builds the interface section in the given border as a vertical stack: a title, then a toggle
    /// bound to IsWingmanChatShown.
    /// </summary>
    private void CreateInterfaceSection(Border section)
    {
        // One handler object is created per call, so each toggle gets its own instance holding its
        // own view model reference.
        var handlers = new WingmanChatToggleHandlers();
        if (section == null) return;

        var panel = new StackPanel { Margin = new Thickness(25, 20, 0, 20) };
        section.Child = panel;
        panel.Children.Add(new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 14,
            Text = Localization.Labels.GetLabel("SettingsView_Interface_Title"),
            FontWeight = FontWeight.Bold
        });

        // The as cast leaves settings null when the data context is not a SettingsViewModel, and
        // the toggle is still built and bound in that case.
        handlers.settings = this.DataContext as SettingsViewModel;

        var toggle = new ToggleSwitch { Margin = new Thickness(0, 10, 0, 0) };
        toggle.Content = new TextBlock
        {
            Text = Localization.Labels.GetLabel("SettingsView_Interface_ShowWingmanChat"),
            Foreground = Brushes.White,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The leading ! on the property key makes this indexer assignment a binding rather than a
        // plain value; TwoWay writes the switch state back to the view model.
        toggle[!ToggleButton.IsCheckedProperty] =
            new Binding("IsWingmanChatShown") { Source = this.DataContext, Mode = BindingMode.TwoWay };
        panel.Children.Add(toggle);
            
        // The handlers are hooked to the toggle's attach and detach events, so their methods run
        // each time the toggle enters or leaves the visual tree rather than once at build time.
        toggle.AttachedToVisualTree += handlers.OnToggleAttached;
        toggle.DetachedFromVisualTree += handlers.OnToggleDetached;
    }

    /// <summary>
    /// Same grid layout as the other combo box sections, but placed in a caller-supplied border,
    /// binding PauseAndRecordKeyOptions and writing the choice back to SelectedPauseAndRecordKey.
    /// </summary>
    private void CreateHotkeySection(Border section)
    {
        if (section == null) return;

        // Left margin 25 and right margin 0, unlike the field-based sections, which use 25 on both
        // sides.
        var grid = new Grid
        {
            Margin = new Thickness(25, 20, 0, 20), RowDefinitions = new RowDefinitions("*, *"),
            ColumnDefinitions = new ColumnDefinitions("400, *")
        };
        grid.ColumnDefinitions[0].MaxWidth = 400;
        section.Child = grid;

        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 0,
            Foreground = Brushes.White,
            FontSize = 14,
            Text = Localization.Labels.GetLabel("SettingsView_HotKey_Title"),
            FontWeight = FontWeight.Bold
        });
        grid.Children.Add(new ComboboxControl
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 0,
            Focusable = true, TabIndex = 3,
            Background = Application.Current?.FindResource("OnceColor-Grey") as IBrush,
            BorderThickness = new Thickness(1),
            DisplayMember = "DisplayName",
            Foreground = Brushes.White,
            CornerRadius = new CornerRadius(5),
            BorderBrush = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
            Margin = new Thickness(0, 10, 0, 0), //position when the list is collapsed
            Height = 50,
            MaxWidth = 400,
            [!ComboboxControl.ItemsProperty] =
                new Binding("PauseAndRecordKeyOptions") { Source = this.DataContext },
            [!ComboboxControl.SelectedItemProperty] = new Binding("SelectedPauseAndRecordKey")
            { 
                Source = this.DataContext,
                Mode = BindingMode.TwoWay
            }
        });
    }

    /// <summary>
    /// Builds the live analysis section as a stack of title, explanatory text and one toggle.
    /// </summary>
    private void CreateLiveAnalysisSection(Border section)
    {
        if (section == null) return;

        var panel = new StackPanel { Margin = new Thickness(25, 20, 0, 20) };
        section.Child = panel;

        panel.Children.Add(new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 14,
            Text = Localization.Labels.GetLabel("SettingsView_LiveAnalysis_Title"),
            FontWeight = FontWeight.Bold
        });

        // Wrap lets the longer explanatory label break across lines within the section's width
        // instead of being cut off.
        panel.Children.Add(new TextBlock
        {
            Foreground = Brushes.White,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
            Text = Localization.Labels.GetLabel("SettingsView_LiveAnalysis_Tooltip")
        });

        var toggle = new ToggleSwitch { Margin = new Thickness(0, 10, 0, 0) };
        toggle.Content = new TextBlock
        {
            Text = Localization.Labels.GetLabel("SettingsView_LiveAnalysis_KeepDisplayAwake"),
            Foreground = Brushes.White,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Binds the switch TwoWay to KeepDisplayAwakeDuringLive, so flipping it updates the view
        // model directly; no event handlers are attached, unlike the interface toggle.
        toggle[!ToggleButton.IsCheckedProperty] =
            new Binding("KeepDisplayAwakeDuringLive") { Source = this.DataContext, Mode = BindingMode.TwoWay };
        panel.Children.Add(toggle);
    }
}

/*
 * Builds a draw-only analysis setup screen entirely in code: a two-tab source switch (file system
 * or link), a video path bar with a Browse button, an analysis name box, an optional cloud
 * repository picker, a create button and an import area. The constructor gives the view its own
 * view model, builds the control tree and hooks drag-and-drop on the whole view. Setup that needs
 * the view model waits for the Initialized event: it templates the repository list, keeps the name
 * box's error highlight in step with validation, and colours and selects the source tabs. Tab
 * clicks, tab selection changes and file drops all push the chosen source into the view model, and
 * a dropped file also fills the path and the analysis name.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using System;
using System.IO;
using System.Linq;

namespace Once.VideoAnalyser.UI.Views.NewOnlyDrawAnalysis;

public class NewOnlyDrawAnalysisView : UserControl
{
    /// <summary>
    /// Controls are kept as fields so the Initialized, selection, hover and drop handlers can reach
    /// them after BuildUi creates them.
    /// </summary>
    private TabControl? _sourceTabControl;
    private TabItem? _directoryItemTab;
    private TabItem? _linkItemTab;
    private Image? _directoryItemTabIcon;
    private Image? _linkItemTabIcon;
    private Grid? _setVideoFilepathGrid;
    private Border? _browseHoverBorder;
    private TextBox? _txtAnalysisName;
    private Grid? _importAnalysisGrid;
    private ComboboxControl? _cloudComboBox;
    private TextBox? _txtVideoFilepath;

    public NewOnlyDrawAnalysisView()
    {
        // The view creates its own view model, so any DataContext passed from outside replaces
        // this one; all later handlers check the type with a pattern match and do nothing if it is
        // not NewOnlyDrawAnalysisViewModel.
        DataContext = new NewOnlyDrawAnalysisViewModel();

        BuildUi();
        // Handlers are registered for both Direct and Bubble routing, so drops over child elements
        // that allow dropping, such as the path bar and the name box, bubble up to this view.
        AddHandler(DragDrop.DropEvent, Drop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, DragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void BuildUi()
    {
        // The common resource dictionary is merged through a nested dictionary so that its keys
        // can be found from this view's resources.
        Resources = new ResourceDictionary
        {
            MergedDictionaries =
            {
                new ResourceDictionary
                {
                    MergedDictionaries =
                    {
                        new ResourceInclude(new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml")) { Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml") }
                    }
                }
            }
        };
        // Two style sheets are added: the shared common styles and the styles for the new-analysis
        // views, which provide classes such as Once-TextBox and Once-ButtonGreen.
        Styles.Add(new StyleInclude(new Uri("avares://AlraLia")) { Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml") });
        Styles.Add(new StyleInclude(new Uri("avares://AlraLia")) { Source = new Uri("avares://AlraLia/Resources/Views/NewAnalysisViewStyles.axaml") });
        // This second view model instance is only the design-time data context for the previewer;
        // the running view uses the one set in the constructor.
        var dummyDC = new NewOnlyDrawAnalysisViewModel();

        Design.SetDataContext(this, dummyDC);

        // While IsLoadingAnalysis is true, the negated binding turns off hit testing for the whole
        // form. The twelve equal star columns make each ColumnSpan a fraction of the width: the
        // span of 9 on the path bar gives 9/12, or 75 percent, and the span of 4 on the tabs gives
        // a third.
        var rootGrid = new Grid
        {
            [!IsHitTestVisibleProperty] = new Binding("!IsLoadingAnalysis"),
            RowDefinitions = new RowDefinitions("44,Auto,Auto,Auto,Auto,Auto,Auto,Auto,*"),
            ColumnDefinitions = new ColumnDefinitions("1*,1*,1*,1*,1*,1*,1*,1*,1*,1*,1*,1*")
        };
        Content = rootGrid;

        //tabcontrol
        _directoryItemTabIcon = new Image { Width = 20, Height = 20 };
        // The Name values "directoryItemTab" and "linkItemTab" are matched by string in
        // SourceTabControl_SelectionChanged, so renaming either tab breaks the mapping to a
        // source.
        _directoryItemTab = new TabItem
        {
            Height = 44,
            Width = 57,
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Name = "directoryItemTab",
            Header = _directoryItemTabIcon,
            [ToolTip.TipProperty] = new TextBlock { Foreground = Brushes.Black, Text = Labels.GetLabel("NewAnalysis_Source_Directory_Tooltip") },
        };
        // A press sends "FileSystem" to the command straight away;
        // SourceTabControl_SelectionChanged sends the same value again when the press changes the
        // selected tab.
        _directoryItemTab.PointerPressed += (s, e) =>
        {
            if (DataContext is NewOnlyDrawAnalysisViewModel vm)
                vm.ToggleFilepathSourceCommand.Execute("FileSystem");
        };

        _linkItemTabIcon = new Image { Width = 20, Height = 20 };
        _linkItemTab = new TabItem
        {
            Height = 44,
            Width = 57,
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            BorderThickness = new Thickness(0),
            Name = "linkItemTab",
            Header = _linkItemTabIcon,
            [ToolTip.TipProperty] = new TextBlock { Foreground = Brushes.Black, Text = Labels.GetLabel("NewAnalysis_Source_Link_Tooltip") },
        };
        // A press on the link tab sends "Url"; the selection handler sends the same value when
        // this tab becomes selected.
        _linkItemTab.PointerPressed += (s, e) =>
        {
            if (DataContext is NewOnlyDrawAnalysisViewModel vm)
                vm.ToggleFilepathSourceCommand.Execute("Url");
        };

        // The tab strip sits in the 44-pixel first row and spans 4 of the 12 columns.
        _sourceTabControl = new TabControl
        {
            Name = "sourceTabControl",
            [Grid.RowProperty] = 0,
            [Grid.ColumnSpanProperty] = 4,
            Items =
            {
                _directoryItemTab,
                _linkItemTab
            }
        };
        _sourceTabControl.SelectionChanged += SourceTabControl_SelectionChanged;
        rootGrid.Children.Add(_sourceTabControl);

        //filepath bar
        var filepathBarGrid = new Grid
        {
            Name = "filepathBarGrid",
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 18, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Height = 44,
            [DragDrop.AllowDropProperty] = true,
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 9,
            ColumnDefinitions = new ColumnDefinitions("57,1,*"),
            Children =
            {
                new Grid
                {
                    // The 57-pixel first column matches the tab width, so the source icon lines up
                    // under the tabs. The 1-pixel column leaves a gap before the path field.
                    [Grid.ColumnProperty] = 0,
                    Children =
                    {
                        new Border
                        {
                            // The icon in this cell is bound to AnalysisFileOrLinkIconKey, so it
                            // changes with the selected source.
                            CornerRadius = new CornerRadius(12, 0, 0, 12),
                            BorderBrush = Brushes.Transparent,
                            BorderThickness = new Thickness(0),
                            [Border.BackgroundProperty] = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground")
                        },
                        new Image
                        {
                            Width = 20,
                            Height = 20,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Name = "sourceIcon",
                            [!Image.SourceProperty] = new Binding("AnalysisFileOrLinkIconKey")
                        }
                    }
                }
            }
        };

        // The path text is bound to VideoFilepath, and the box can be edited only while
        // IsFilepathTextboxEnabled is true, which the Browse overlay below uses the other way
        // round.
        _txtVideoFilepath = new TextBox
        {
            Classes = { "Once-TextBox" },
            FontSize = 16,
            CornerRadius = new CornerRadius(12),
            Name = "txtVideoFilepath",
            [!TextBox.PlaceholderTextProperty] = new Binding("AnalysisFileOrLinkWatermark"),
            [!TextBox.TextProperty] = new Binding("VideoFilepath"),
            [!InputElement.IsEnabledProperty] = new Binding("IsFilepathTextboxEnabled")
        };

        // The path field fills the star column of the bar, with the right-hand corners rounded to
        // close the shape that the icon cell starts.
        _setVideoFilepathGrid = new Grid
        {
            [Grid.ColumnProperty] = 2,
            Children =
            {
                new Border
                {
                    // The border and the background use the same grey resource, so the outline
                    // blends into the field.
                    CornerRadius = new CornerRadius(0, 12, 12, 0),
                    BorderBrush = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
                    BorderThickness = new Thickness(1),
                    [Border.BackgroundProperty] = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
                    Child = _txtVideoFilepath
                },
            }
        };
        // A press anywhere on the path area runs the same SetVideoFilepathCommand as the Browse
        // button.
        _setVideoFilepathGrid.PointerPressed += (s, e) =>
        {
            if (DataContext is NewOnlyDrawAnalysisViewModel vm)
                vm.SetVideoFilepathCommand.Execute(null);
        };
        filepathBarGrid.Children.Add(_setVideoFilepathGrid);

        // Application.Current is taken as non-null here, so this lookup requires a running
        // application.
        var browseBrush = (IBrush?)Application.Current!.FindResource("OnceColor-GreenSelected");
        // The Browse overlay shows only while the path box is disabled, so users either browse or
        // type a path, never both. It is right-aligned in the same column as the path field and so
        // sits over its end.
        var browseHoverBorder = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            Name = "browseHoverBorder",
            [!Border.IsVisibleProperty] = new Binding("!IsFilepathTextboxEnabled"),
            Background = browseBrush,
            Transitions = new Transitions
            {
                new BrushTransition
                {
                    // Background changes are animated over 250 ms with a cubic ease, which smooths
                    // the hover colour swaps set up below.
                    Property = Border.BackgroundProperty,
                    Duration = TimeSpan.FromMilliseconds(250),
                    Easing = new CubicEaseInOut()
                }
            },
            Child = new Button
            {
                Classes = { "Once-ButtonGreen" },
                CornerRadius = new CornerRadius(0, 12, 12, 0),
                Content = "Browse",
                [!Button.CommandProperty] = new Binding("SetVideoFilepathCommand"),
                MinWidth = 100,
                Background = browseBrush
            },
            [Grid.ColumnProperty] = 2
        };
        // Entering the overlay switches it to the dark green and leaving switches it back to the
        // selected green; the resource is looked up again on each event.
        browseHoverBorder.PointerEntered += (s, e) => browseHoverBorder.Background = (IBrush?)Application.Current!.FindResource("OnceColor-GreenDark");
        browseHoverBorder.PointerExited += (s, e) => browseHoverBorder.Background = (IBrush?)Application.Current!.FindResource("OnceColor-GreenSelected");
        _browseHoverBorder = browseHoverBorder;
        filepathBarGrid.Children.Add(browseHoverBorder);
        rootGrid.Children.Add(filepathBarGrid);

        //Analyses name
        _txtAnalysisName = new TextBox
        {
            Classes = { "Once-TextBox" },
            FontSize = 16,
            Name = "txtAnalysisName",
            [!TextBox.PlaceholderTextProperty] = new Binding() { Source = Labels.GetLabel("NewOnlyDrawAnalysisView_TextBox_Placeholder_Title") },
            [DragDrop.AllowDropProperty] = true,
            [!TextBox.TextProperty] = new Binding("AnalysisName"),
            [Grid.ColumnProperty] = 2
        };

        // The name row is row 2 and spans 7 of the 12 columns. It uses the same icon cell, gap and
        // field layout as the path bar.
        rootGrid.Children.Add(new Grid
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0),
            [Grid.RowProperty] = 2,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 7,
            ColumnDefinitions = new ColumnDefinitions("57,1,*"),
            Children =
            {
                new Border
                {
                    // The text icon and its colour resource are passed to StringToIImageResolver
                    // as one string separated by "|"; the other row icons use the same pattern.
                    CornerRadius = new CornerRadius(12, 0, 0, 12),
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    [Border.BackgroundProperty] = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
                    Child = new Image
                    {
                        Width = 20,
                        Height = 20,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Source = StringToIImageResolver.Resolve("TextIcon|OnceColor-GreyLight"),
                    },
                    [Grid.ColumnProperty] = 0
                },
                _txtAnalysisName
            }
        });

        //Cloud analysis repos
        _cloudComboBox = new ComboboxControl
        {
            Margin = new Thickness(0),
            Foreground = Brushes.White,
            [TemplatedControl.BackgroundProperty] = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            BorderThickness = new Thickness(0, 1, 1, 1),
            Name = "cloudComboBox",
            [!ComboboxControl.ItemsProperty] = new Binding() { Path = "CloudAnalysisRepositories" },
            [!ComboboxControl.SelectedItemProperty] = new Binding() { Path = "SelectedCloudAnalysisRepository", Mode = BindingMode.TwoWay }
        };

        // The whole repository row is hidden while IsCloudReposAvailable is false, and rows set to
        // Auto height then collapse.
        rootGrid.Children.Add(new Grid
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0),
            [!IsVisibleProperty] = new Binding() { Path = "IsCloudReposAvailable" },
            [Grid.RowProperty] = 3,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 5,
            ColumnDefinitions = new ColumnDefinitions("57,1,*"),
            Children =
            {
                new Border
                {
                    // The repository row uses the same icon and field layout as the other rows,
                    // with the combobox in the star column.
                    CornerRadius = new CornerRadius(12, 0, 0, 12),
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    [Border.BackgroundProperty] = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
                    Child = new Image
                    {
                        Width = 20,
                        Height = 20,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Source = StringToIImageResolver.Resolve("LocalStorageIcon|OnceColor-GreyLight"),
                    },
                    [Grid.ColumnProperty] = 0
                },
                new Border
                {
                    CornerRadius = new CornerRadius(0, 12, 12, 0),
                    [Border.BackgroundProperty] = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
                    [Grid.ColumnProperty] = 2,
                    Child = _cloudComboBox
                }
            }
        });

        //Create analysis button area
        rootGrid.Children.Add(new Grid
        {
            Margin = new Thickness(0, 18, 0, 0),
            [Grid.RowProperty] = 4,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 2,
            Children =
            {
                new Button
                {
                    // The create button runs CreateAnalysisCommand and is disabled while
                    // IsLoadingAnalysis is true, on top of the root grid turning off hit testing.
                    Classes = { "Once-ButtonGreen" },
                    Height = 38,
                    CornerRadius = new CornerRadius(12),
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 13,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(28, 0),
                    MinWidth = 120,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    [TemplatedControl.BackgroundProperty] = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreenSelected"),
                    [!Button.ContentProperty] = new Binding() { Source = Labels.GetLabel("NewOnlyDrawAnalysisView_Button_StartAnalysis") },
                    [!Button.CommandProperty] = new Binding("CreateAnalysisCommand"),
                    [!IsEnabledProperty] = new Binding("!IsLoadingAnalysis")
                }
            }
        });

        //Import Analysis
        var importAnalysisAreaGrid = new Grid
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Height = 44,
            Margin = new Thickness(0, 32, 0, 0),
            [Grid.RowProperty] = 5,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 5,
            ColumnDefinitions = new ColumnDefinitions("57,1,*,Auto"),
            Children =
            {
                new Border
                {
                    // The import row adds a fourth Auto column for the info icon after the icon,
                    // gap and field columns. Its 32-pixel top margin sets it further apart than
                    // the 18 pixels used between the other rows.
                    CornerRadius = new CornerRadius(12, 0, 0, 12),
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    [Border.BackgroundProperty] = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
                    Child = new Image
                    {
                        Width = 20,
                        Height = 20,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Source = StringToIImageResolver.Resolve("ImportFileIcon|OnceColor-GreyLight"),
                    },
                    [Grid.ColumnProperty] = 0
                }
            }
        };

        // The transparent background makes the whole field area hit-testable, so a press anywhere
        // on it, including over the text, reaches the PointerPressed handler.
        _importAnalysisGrid = new Grid
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            [Grid.ColumnProperty] = 2,
            Children =
            {
                new Grid
                {
                    // Disabling this inner grid makes the text box inside display-only; the path
                    // can only change through ImportAnalysisCommand and the two-way binding.
                    IsEnabled = false,
                    Children =
                    {
                        new TextBox
                        {
                            // ImportAnalysisFilepath is bound two-way, so a path set by the import
                            // command appears here.
                            FontSize = 16,
                            Classes = { "Once-TextBox" },
                            [!TextBox.TextProperty] = new Binding
                            {
                                Path = "ImportAnalysisFilepath",
                                Mode = BindingMode.TwoWay
                            },
                            [!TextBox.PlaceholderTextProperty] = new Binding
                            {
                                Source = Labels.GetLabel("NewOnlyDrawAnalysisView_TextBox_ImportAnalysis"),
                            }
                        }
                    }
                }
            }
        };
        // A press on the import field runs ImportAnalysisCommand with no parameter.
        _importAnalysisGrid.PointerPressed += (s, e) =>
        {
            if (DataContext is NewOnlyDrawAnalysisViewModel vm)
                vm.ImportAnalysisCommand.Execute(null);
        };
        importAnalysisAreaGrid.Children.Add(_importAnalysisGrid);

        // The help text wraps at 360 pixels so the tooltip stays narrow.
        var importInfoText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding
            {
                Source = Labels.GetLabel("NewOnlyDrawAnalysisView_TextBlock_ImportInfoText"),
            },
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360
        };

        // The transparent background and the 4-pixel padding make the area around the 16-pixel
        // icon hit-testable as well, which widens the hover target for the tooltip.
        var infoBorder = new Border
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            Padding = new Thickness(4),
            Child = new Image
            {
                Width = 16,
                Height = 16,
                Source = StringToIImageResolver.Resolve("InfoIcon|OnceColor-GreyLight"),
            }
        };
        // The tooltip opens above the icon, and the offset of -6 lifts it a little further clear
        // of the row.
        ToolTip.SetTip(infoBorder, importInfoText);
        ToolTip.SetPlacement(infoBorder, PlacementMode.Top);
        ToolTip.SetVerticalOffset(infoBorder, -6);
        // Column 3 is the Auto column, so the info icon takes only its own width at the end of the
        // import row.
        Grid.SetColumn(infoBorder, 3);
        importAnalysisAreaGrid.Children.Add(infoBorder);
        rootGrid.Children.Add(importAnalysisAreaGrid);

        // The deferred setup is subscribed last, after every control it touches has been created.
        this.Initialized += OnInitialized;
    }

    /// <summary>
    /// The repository template, display text and error highlight are set only when the combobox
    /// exists and the view model is of the expected type. The tab setup runs in every case.
    /// </summary>
    private void OnInitialized(object? sender, EventArgs e)
    {
        if (_cloudComboBox != null && DataContext is NewOnlyDrawAnalysisViewModel viewModel)
        {
            // Each repository is shown as a text block with GetName(). Its background and font
            // size follow the templated parent, and its foreground follows the combobox's
            // Foreground (white, set above), falling back to black when that binding fails or
            // yields null.
            _cloudComboBox.SrchResultList.ItemTemplate = new FuncDataTemplate<AnalysisRepository>((x, _) => new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                [!Panel.BackgroundProperty] = new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) },
                Children =
                {
                    new TextBlock
                    {
                        Text = x.GetName(),
                        FontWeight = FontWeight.Normal,
                        Background = Brushes.Transparent,
                        Padding = new Thickness(10, 5, 10, 5),
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.ForegroundProperty] = new Binding("Foreground") { Source = _cloudComboBox, FallbackValue = Brushes.Black, TargetNullValue = Brushes.Black },
                        [!TextBlock.FontSizeProperty] = new Binding("FontSize") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) }
                    }
                }
            });

            // The visible text is seeded from the current selection, or is empty when nothing is
            // selected; SrchResultList_SelectionChanged keeps it updated afterwards.
            _cloudComboBox.displayMemberValue.Text = viewModel.SelectedCloudAnalysisRepository?.GetName() ?? string.Empty;

            _cloudComboBox.SrchResultList.SelectionChanged += SrchResultList_SelectionChanged;

            // Highlight name box when invalid; clear when valid (reactive to typing)
            if (_txtAnalysisName != null)
            {
                // The initial Error class state is set here, and the handler below re-applies it
                // whenever IsValidAnalysisName changes. The handler captures this view model
                // instance, so it follows only that object.
                _txtAnalysisName.Classes.Set("Error", !viewModel.IsValidAnalysisName);
                viewModel.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == nameof(NewOnlyDrawAnalysisViewModel.IsValidAnalysisName))
                        _txtAnalysisName.Classes.Set("Error", !viewModel.IsValidAnalysisName);
                };
            }
        }

        SetUpSourceTabControl();
    }

    /// <summary>
    /// The icons are assigned before the tab is selected because SourceTabControl_SelectionChanged
    /// skips headers whose Source is null; in the other order the recolouring would not happen.
    /// </summary>
    private void SetUpSourceTabControl()
    {
        if (_sourceTabControl == null)
            return;

        // The folder icon starts green and the link icon grey, matching the directory tab that is
        // selected at the end of this method.
        if (_directoryItemTabIcon != null)
            _directoryItemTabIcon.Source = StringToIImageResolver.Resolve("FolderIcon|OnceColor-Green");
        if (_directoryItemTab != null)
        {
            // Both tabs share the hover handlers, which change only tabs that are enabled and not
            // selected.
            _directoryItemTab.PointerEntered += SourceItemTab_PointerEntered;
            _directoryItemTab.PointerExited += SourceItemTab_PointerExited;
        }

        if (_linkItemTabIcon != null)
            _linkItemTabIcon.Source = StringToIImageResolver.Resolve("LinkIcon|OnceColor-GreyLight");
        if (_linkItemTab != null)
        {
            _linkItemTab.PointerEntered += SourceItemTab_PointerEntered;
            _linkItemTab.PointerExited += SourceItemTab_PointerExited;
        }

        // Selecting the directory tab makes the file system the starting source; if this changes
        // the selection, the selection handler also sends "FileSystem" to the view model.
        if (_directoryItemTab != null && _sourceTabControl.Items.Contains(_directoryItemTab))
            _sourceTabControl.SelectedItem = _directoryItemTab;
    }

    /// <summary>
    /// On each selection change, all tab icons are recoloured first. The selected tab's name is
    /// then mapped to a source string for the view model.
    /// </summary>
    private void SourceTabControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_sourceTabControl == null)
            return;

        // Refresh every tab header icon from current selection (green when selected, grey when not)
        foreach (var item in _sourceTabControl.Items)
        {
            // Only tabs whose header is an Image that already has a source are recoloured. For
            // example, after the link tab is picked, its icon turns green and the folder icon
            // turns grey.
            if (item is TabItem tabItem && tabItem.Header is Image icon && icon.Source != null)
            {
                if (tabItem.IsSelected)
                    ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(icon, "OnceColor-Green");
                else
                    ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(icon, "OnceColor-GreyLight");
                // Both the tab and the tab control are invalidated so the recoloured icon is
                // redrawn.
                tabItem.InvalidateVisual();
                _sourceTabControl.InvalidateVisual();
            }
        }

        var viewModel = DataContext as NewOnlyDrawAnalysisViewModel;
        // The command runs only when the event added an item, so a change that only removes a
        // selection sends nothing.
        if (viewModel != null && _sourceTabControl.SelectedItem is TabItem selectedTab && e.AddedItems != null && e.AddedItems.Count > 0)
        {
            // Unknown tab names map to null, and no command is sent for them.
            string? filepathSource = selectedTab.Name switch
            {
                "directoryItemTab" => "FileSystem",
                "linkItemTab" => "Url",
                _ => null
            };
            if (filepathSource != null)
                viewModel.ToggleFilepathSourceCommand.Execute(filepathSource);
        }
    }

    /// <summary>
    /// Leaving a tab that is not selected returns its icon to grey. The selected tab is skipped so
    /// its green colour stays.
    /// </summary>
    private void SourceItemTab_PointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is TabItem tab && tab.IsEnabled && !tab.IsSelected)
        {
            if (tab.Header is Image icon && icon.Source != null)
            {
                ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(icon, "OnceColor-GreyLight");
                tab.InvalidateVisual();
            }
        }
    }

    /// <summary>
    /// Hovering over a tab that is enabled and not selected turns its icon white as a hover cue.
    /// </summary>
    private void SourceItemTab_PointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is TabItem tab && tab.IsEnabled && !tab.IsSelected)
        {
            if (tab.Header is Image icon && icon.Source != null)
            {
                ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(icon, "OnceColor-White");
                tab.InvalidateVisual();
            }
        }
    }

    /// <summary>
    /// The displayed text is read from the combobox's SelectedItem, not from the event arguments. A
    /// null selection, or one that is not an AnalysisRepository, leaves the text unchanged.
    /// </summary>
    private void SrchResultList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_cloudComboBox != null && _cloudComboBox.SelectedItem is AnalysisRepository analysisRepository)
        {
            _cloudComboBox.displayMemberValue.Text = analysisRepository.GetName();
        }
    }

    /// <summary>
    /// The reported effect is Copy when the data carries text or at least one file, and None
    /// otherwise, which sets whether the pointer shows a drop as allowed.
    /// </summary>
    private void DragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects &= (DragDropEffects.Copy | DragDropEffects.Link);
        e.DragEffects = ContainsText(e.DataTransfer) || ContainsFile(e.DataTransfer)
                    ? DragDropEffects.Copy
                    : DragDropEffects.None;
    }

    /// <summary>
    /// Only dropped files are acted on; text passes DragOver but is ignored here. A file drop
    /// switches the view model to the computer source by clearing IsFilepathFromUrl and setting
    /// IsFilepathFromComputer, each only when it is not already in that state.
    /// </summary>
    private void Drop(object? sender, DragEventArgs e)
    {
        if (ContainsFile(e.DataTransfer))
        {
            var viewModel = DataContext as NewOnlyDrawAnalysisViewModel;
            if (viewModel == null) return;
            if (viewModel.IsFilepathFromUrl)
                viewModel.IsFilepathFromUrl = false;
            if (!viewModel.IsFilepathFromComputer)
                viewModel.IsFilepathFromComputer = true;

            // Only the first dropped item is used. TryGetLocalPath gives null for items that are
            // not on the local file system, and VideoFilepath then becomes an empty string.
            string? path = e.DataTransfer.TryGetFiles()?.FirstOrDefault()?.TryGetLocalPath();
            viewModel.VideoFilepath = path ?? string.Empty;

            if (!string.IsNullOrEmpty(path) && _txtAnalysisName != null)
            {
                // The analysis name is taken from the file name without its extension; for
                // example, a path ending in "match01.mp4" gives "match01". It is written to the
                // TextBox, and the two-way Text binding carries it to AnalysisName.
                var fileName = Path.GetFileNameWithoutExtension(path);
                _txtAnalysisName.Text = fileName;
            }
        }
    }

    /// <summary>
    /// Any text counts, including an empty string; only a null result means the data carries no
    /// text.
    /// </summary>
    private static bool ContainsText(IDataTransfer dataTransfer)
    {
        var text = dataTransfer.TryGetText();
        return text != null;
    }

    /// <summary>
    /// True only when the files array exists and has at least one entry, so an empty drop counts as
    /// no file.
    /// </summary>
    private static bool ContainsFile(IDataTransfer dataTransfer)
    {
        var files = dataTransfer.TryGetFiles();
        return files != null && files.Length > 0;
    }
}

/*
 * Builds a form for starting a new analysis entirely in code, as an Avalonia UserControl whose
 * DataContext is a freshly created NewAnalysisViewModel. Most visible state is bound to that
 * model. The constructor sets the model, builds the control tree, then hooks drag-and-drop. The
 * tree's Initialized event finishes setup by assigning tab icons, the cloud repository item
 * template and the name-validation styling. Two header tabs switch between analysis and
 * telestrator modes through IsAnalysis. Inside analysis mode, a three-tab source selector (file,
 * link, camera) runs ToggleFilepathSourceCommand, and the form below swaps between a regular and a
 * live panel via IsLiveAnalysis; dropping a file fills the video path and the analysis name.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Views.NewLiveAnalysis;
using Once.VideoAnalyser.UI.Views.NewOnlyDrawAnalysis;
using System;
using System.Linq;

namespace Once.VideoAnalyser.UI.Views.NewAnalysis;

public class NewAnalysisView : UserControl
{
    /// <summary>
    /// References to controls are captured in BuildUi so OnInitialized, SetUpSourceTabControl and
    /// the event handlers can reach them later. They are nullable because only BuildUi assigns
    /// them, which is why every later use checks for null first.
    /// </summary>
    private TabViewControl? _analysisTab;
    private TabViewControl? _telestratorTab;
    private TabControl? _sourceTabControl;
    private TabItem? _directoryItemTab;
    private TabItem? _linkItemTab;
    private TabItem? _cameraItemTab;
    private Image? _directoryItemTabIcon;
    private Image? _linkItemTabIcon;
    private Image? _cameraItemTabIcon;
    private Image? _sourceIcon;
    private TextBox? _txtAnalysisName;
    private TextBox? _txtVideoFilepath;
    private Border? _browseHoverBorder;
    private Grid? _setVideoFilepathGrid;
    private Grid? _importAnalysisGrid;
    private ComboboxControl? _cloudComboBox;
    private ComboboxControl? _selectedActionConfigurationBox;
    private Grid? _analysisContentGrid;
    private Grid? _telestratorContentGrid;
    private Grid? _liveAnalysisGrid;
    private Grid? _regularAnalysisGrid;
    private Grid? _actionConfigurationGrid;
    private ScrollViewer? _scrollViewer;

    public NewAnalysisView()
    {
        // The model must be assigned before BuildUi, because BuildUi reads
        // IsLiveAvailableInProduct from it directly to choose the camera tab's opacity and
        // tooltip. Every Binding below that has no explicit Source resolves against this
        // DataContext.
        DataContext = new NewAnalysisViewModel();
        BuildUi();
        // The handlers are added at the view level, so drag events raised over the drop-enabled
        // children (the path row and the name box) bubble up to Drop and DragOver here.
        AddHandler(DragDrop.DropEvent, Drop);
        AddHandler(DragDrop.DragOverEvent, DragOver);
    }

    private void BuildUi()
    {
        // One merged include of common resources is wrapped in a dictionary assigned to this view,
        // so resource lookups from inside this control's tree search it.
        var resources = new ResourceDictionary();
        var style2 = new ResourceDictionary();
        style2.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml")) { Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml") });
        this.Resources = resources;
        resources.MergedDictionaries.Add(style2);

        // The three style files are added to this control's own Styles, so their selectors apply
        // to this view and its descendants.
        Styles.Add(new StyleInclude(new Uri("avares://AlraLia")) { Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml") });
        Styles.Add(new StyleInclude(new Uri("avares://AlraLia")) { Source = new Uri("avares://AlraLia/Resources/Views/ProjectsViewStyles.axaml") });
        Styles.Add(new StyleInclude(new Uri("avares://AlraLia")) { Source = new Uri("avares://AlraLia/Resources/Views/NewAnalysisViewStyles.axaml") });

        // While IsLoadingAnalysis is true, the whole tree stops being hit-test visible, which
        // blocks every pointer interaction on the form and not just the start button.
        var rootGrid = new Grid
        {
            [!InputElement.IsHitTestVisibleProperty] = new Binding("!IsLoadingAnalysis")
        };
        Content = rootGrid;

        // Row 0 holds the fixed 64px mode header; the star row 1 gives the scroll viewer all
        // remaining height.
        rootGrid.RowDefinitions = new RowDefinitions("Auto,*");

        // Header grid (tab views)
        var topHeader = new Grid
        {
            Height = 64,
            [Panel.BackgroundProperty] = Application.Current?.FindResource("OnceColor-Grey") as IBrush
        };
        Grid.SetRow(topHeader, 0);
        topHeader.ColumnDefinitions = new ColumnDefinitions("Auto,Auto");

        // The two header tabs bind IsSelected two-way to IsAnalysis and to its negation, so one
        // always shows as selected and the other does not. Only the Analyser tab is also disabled
        // when IsAnalysisAvailableInProduct is false.
        _analysisTab = new TabViewControl
        {
            Title = "Analyser",
            Width = 174,
            Height = 64,
            IconSize = 20,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            IsBarHorizontal = false,
            [!TabViewControl.IsSelectedProperty] = new Binding("IsAnalysis") { Mode = BindingMode.TwoWay },
            [!InputElement.IsEnabledProperty] = new Binding("IsAnalysisAvailableInProduct")
        };
        Grid.SetColumn(_analysisTab, 0);

        _telestratorTab = new TabViewControl
        {
            Title = "Telestrator",
            Width = 174,
            Height = 64,
            IconSize = 20,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            IsBarHorizontal = false,
            [!TabViewControl.IsSelectedProperty] = new Binding("!IsAnalysis") { Mode = BindingMode.TwoWay }
        };
        Grid.SetColumn(_telestratorTab, 1);

        topHeader.Children.Add(_analysisTab);
        topHeader.Children.Add(_telestratorTab);

        rootGrid.Children.Add(topHeader);

        // With AllowAutoHide false, the scroll bar stays shown rather than collapsing when idle.
        var scrollViewer = new ScrollViewer
        {
            AllowAutoHide = false
        };
        _scrollViewer = scrollViewer;
        Grid.SetRow(scrollViewer, 1);
        rootGrid.Children.Add(scrollViewer);

        // The 60px left margin indents all content. Both content grids below are placed in row 0,
        // so their opposite IsAnalysis visibility bindings decide which one takes that row.
        var scrollInnerGrid = new Grid
        {
            Margin = new Thickness(60, 0, 0, 0)
        };
        scrollInnerGrid.RowDefinitions = new RowDefinitions("Auto,Auto");
        scrollViewer.Content = scrollInnerGrid;

        // Analysis content grid (source tabs + per-mode panels)
        var analysisContentGrid = new Grid
        {
            Margin = new Thickness(0, 56, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsAnalysis")
        };
        _analysisContentGrid = analysisContentGrid;
        // The 44px first row matches the 44px height of the source tab items; row 1 holds either
        // the regular panel or the live panel.
        analysisContentGrid.RowDefinitions = new RowDefinitions("44,Auto");
        Grid.SetRow(analysisContentGrid, 0);

        // Source selector (TabControl with FileSystem / Url / Camera)
        var sourceTabControl = new TabControl
        {
            Name = "sourceTabControl"
        };
        _sourceTabControl = sourceTabControl;
        Grid.SetRow(sourceTabControl, 0);

        // The three source tabs share a 57x44 size, with rounded outer corners only on the first
        // and last, so they read as one segmented control. The 57px also matches the icon column
        // of the form rows. Their Name values are matched as strings in
        // SourceTabControl_SelectionChanged, so renaming a tab breaks its mapping to a source.
        _directoryItemTab = new TabItem
        {
            Width = 57,
            Height = 44,
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            BorderThickness = new Thickness(0, 0, 1, 0),
            [TabItem.BorderBrushProperty] = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush,
            Name = "directoryItemTab"
        };
        _directoryItemTabIcon = new Image { Width = 20, Height = 20 };
        _directoryItemTab.Header = _directoryItemTabIcon;
        ToolTip.SetTip(_directoryItemTab, new TextBlock
        {
            Foreground = Brushes.Black,
            Text = Labels.GetLabel("NewAnalysis_Source_Directory_Tooltip")
        });
        // Pressing a tab runs the source command directly. SourceTabControl_SelectionChanged also
        // runs the same command with the same string whenever a tab becomes selected.
        _directoryItemTab.PointerPressed += (s, e) =>
        {
            if (DataContext is NewAnalysisViewModel vm)
                vm.ToggleFilepathSourceCommand?.Execute("FileSystem");
        };

        _linkItemTab = new TabItem
        {
            Width = 57,
            Height = 44,
            CornerRadius = new CornerRadius(0),
            BorderThickness = new Thickness(0, 0, 1, 0),
            [TabItem.BorderBrushProperty] = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush,
            Name = "linkItemTab"
        };
        _linkItemTabIcon = new Image { Width = 20, Height = 20 };
        _linkItemTab.Header = _linkItemTabIcon;
        ToolTip.SetTip(_linkItemTab, new TextBlock
        {
            Foreground = Brushes.Black,
            Text = Labels.GetLabel("NewAnalysis_Source_Link_Tooltip")
        });
        _linkItemTab.PointerPressed += (s, e) =>
        {
            if (DataContext is NewAnalysisViewModel vm)
                vm.ToggleFilepathSourceCommand?.Execute("Url");
        };

        // This is read once at construction. The opacity and tooltip text are fixed from it, while
        // the camera tab's IsEnabled follows the IsLiveAvailableInProduct binding. For example, a
        // false value here gives 0.4 opacity and the licence tooltip text.
        bool isLiveAvailable = DataContext is NewAnalysisViewModel vmLive && vmLive.IsLiveAvailableInProduct;

        _cameraItemTab = new TabItem
        {
            Width = 57,
            Height = 44,
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            BorderThickness = new Thickness(0),
            Name = "cameraItemTab",
            [!InputElement.IsEnabledProperty] = new Binding("IsLiveAvailableInProduct")
        };
        // Avalonia tooltips do not open over disabled controls by default; this makes the licence
        // tooltip reachable while the camera tab is disabled.
        ToolTip.SetShowOnDisabled(_cameraItemTab, true);
        if (!isLiveAvailable)
            _cameraItemTab.Opacity = 0.4;

        _cameraItemTabIcon = new Image { Width = 20, Height = 20 };
        _cameraItemTab.Header = _cameraItemTabIcon;
        ToolTip.SetTip(_cameraItemTab, new TextBlock
        {
            Foreground = Brushes.Black,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360,
            Text = Labels.GetLabel(isLiveAvailable ? "NewAnalysis_Source_Live_Tooltip" : "NewAnalysis_Source_Live_LicenceTooltip")
        });
        _cameraItemTab.PointerPressed += (s, e) =>
        {
            if (DataContext is NewAnalysisViewModel vm)
                vm.ToggleFilepathSourceCommand?.Execute("Camera");
        };

        sourceTabControl.Items.Add(_directoryItemTab);
        sourceTabControl.Items.Add(_linkItemTab);
        sourceTabControl.Items.Add(_cameraItemTab);
        sourceTabControl.SelectionChanged += SourceTabControl_SelectionChanged;

        analysisContentGrid.Children.Add(sourceTabControl);

        // Regular analysis grid (filepath + name + action config + cloud repos + start button + import row)
        var regularAnalysisGrid = new Grid
        {
            [!Visual.IsVisibleProperty] = new Binding("!IsLiveAnalysis")
        };
        // The regular panel is hidden while IsLiveAnalysis is true; the live panel, in the same
        // row, uses the inverse binding.
        _regularAnalysisGrid = regularAnalysisGrid;
        Grid.SetRow(regularAnalysisGrid, 1);
        regularAnalysisGrid.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto");
        // The twelve equal star columns act as a width grid, and each row sets its width through
        // its column span. At 1200px each column is 100px, so the path row (span 9) is 900px, the
        // name row (7) is 700px, the configuration, cloud and import rows (5) are 500px, and the
        // start button cell (2) is 200px.
        regularAnalysisGrid.ColumnDefinitions = new ColumnDefinitions("1*,1*,1*,1*,1*,1*,1*,1*,1*,1*,1*,1*");

        // Source + video filepath row
        var row1Panel = new Grid
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Margin = new Thickness(0, 18, 0, 0),
            Height = 44
        };
        // A Transparent background, unlike a null one, makes the whole row hit-testable, so
        // presses and drops in the gaps between children still register.
        DragDrop.SetAllowDrop(row1Panel, true);
        Grid.SetRow(row1Panel, 0);
        Grid.SetColumnSpan(row1Panel, 9);
        // The columns are a 57px icon cell, a 1px separator gap, and the remaining width for the
        // input.
        row1Panel.ColumnDefinitions = new ColumnDefinitions("57,1,*");

        var leftBorder = new Border
        {
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            [Border.BackgroundProperty] = Application.Current?.FindResource("OnceColor-GreyInputBackground") as IBrush
        };
        var iconGrid = new Grid();
        iconGrid.Children.Add(leftBorder);

        _sourceIcon = new Image
        {
            Name = "sourceIcon",
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            [!Image.SourceProperty] = new Binding("AnalysisFileOrLinkIconKey")
        };
        iconGrid.Children.Add(_sourceIcon);
        Grid.SetColumn(iconGrid, 0);
        row1Panel.Children.Add(iconGrid);

        var middleRow = new Grid
        {
            [Grid.ColumnProperty] = 2
        };
        // Pressing anywhere in this cell runs SetVideoFilepathCommand with a null parameter, the
        // same command the Browse button binds to.
        _setVideoFilepathGrid = middleRow;

        var txtGrid = new Border
        {
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            BorderBrush = Application.Current?.FindResource("OnceColor-GreyInputBackground") as IBrush,
            BorderThickness = new Thickness(1),
            [Border.BackgroundProperty] = Application.Current?.FindResource("OnceColor-GreyInputBackground") as IBrush
        };
        // The placeholder and the enabled state come from the model, so this one box serves as
        // file path or link entry depending on the source the model reports.
        var txtVideoFilepath = new TextBox
        {
            Classes = { "Once-TextBox" },
            FontSize = 16,
            Name = "txtVideoFilepath",
            [!TextBox.PlaceholderTextProperty] = new Binding("AnalysisFileOrLinkWatermark"),
            [!TextBox.TextProperty] = new Binding("VideoFilepath"),
            [!InputElement.IsEnabledProperty] = new Binding("IsFilepathTextboxEnabled")
        };
        _txtVideoFilepath = txtVideoFilepath;
        txtGrid.Child = txtVideoFilepath;
        middleRow.Children.Add(txtGrid);
        middleRow.PointerPressed += (s, e) =>
        {
            if (DataContext is NewAnalysisViewModel vm)
                vm.SetVideoFilepathCommand?.Execute(null);
        };

        row1Panel.Children.Add(middleRow);

        // Browse button hover border (appears only when filepath textbox is disabled)
        var browseBorder = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            Background = Application.Current?.FindResource("OnceColor-GreenSelected") as IBrush,
            [!Visual.IsVisibleProperty] = new Binding("!IsFilepathTextboxEnabled"),
            Transitions =
            [
                new BrushTransition
                {
                    Property = Border.BackgroundProperty,
                    Duration = TimeSpan.FromMilliseconds(250),
                    Easing = new CubicEaseInOut()
                }
            ]
        };
        // Entering and leaving swap between two green resource brushes; the BrushTransition above
        // animates each swap over 250ms with cubic easing.
        browseBorder.PointerEntered += (s, e) =>
        {
            browseBorder.Background = Application.Current?.FindResource("OnceColor-GreenDark") as IBrush;
        };
        browseBorder.PointerExited += (s, e) =>
        {
            browseBorder.Background = Application.Current?.FindResource("OnceColor-GreenSelected") as IBrush;
        };
        var browseButton = new Button
        {
            Classes = { "Once-ButtonGreen" },
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            Content = "Browse",
            MinWidth = 100,
            Background = Application.Current?.FindResource("OnceColor-GreenSelected") as IBrush,
            [!Button.CommandProperty] = new Binding("SetVideoFilepathCommand")
        };
        browseBorder.Child = browseButton;
        _browseHoverBorder = browseBorder;
        Grid.SetColumn(browseBorder, 2);
        row1Panel.Children.Add(browseBorder);

        regularAnalysisGrid.Children.Add(row1Panel);

        // Analysis name row (Row 1)
        var row2Grid = new Grid
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0)
        };
        Grid.SetRow(row2Grid, 1);
        Grid.SetColumnSpan(row2Grid, 7);
        row2Grid.ColumnDefinitions = new ColumnDefinitions("57,1,*");

        var row2LeftBorder = new Border
        {
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            [Border.BackgroundProperty] = Application.Current?.FindResource("OnceColor-GreyInputBackground") as IBrush
        };
        var row2GridIcon = new Image
        {
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            Source = StringToIImageResolver.Resolve("TextIcon|OnceColor-GreyLight")
        };
        row2LeftBorder.Child = row2GridIcon;
        Grid.SetColumn(row2LeftBorder, 0);
        row2Grid.Children.Add(row2LeftBorder);

        // The placeholder binding has a fixed Source, so it carries the localized label as a
        // constant. Text is bound to AnalysisName; TextBox.Text binds two-way by default, so Drop
        // writing Text directly also reaches the model.
        var txtAnalysisName = new TextBox
        {
            Classes = { "Once-TextBox" },
            FontSize = 16,
            Name = "txtAnalysisName",
            [!TextBox.PlaceholderTextProperty] = new Binding
            {
                Source = Labels.GetLabel("NewAnalysisDialog_Placeholder_Title")
            },
            [!TextBox.TextProperty] = new Binding("AnalysisName")
        };
        _txtAnalysisName = txtAnalysisName;
        // Selecting all on focus lets typing replace a prefilled name, such as one filled in by
        // Drop.
        txtAnalysisName.GotFocus += TxtAnalysisName_GotFocus;
        // AllowDrop on the name box lets a file dropped on it reach the view-level Drop handler,
        // which sets both the path and this name.
        DragDrop.SetAllowDrop(txtAnalysisName, true);
        Grid.SetColumn(txtAnalysisName, 2);
        row2Grid.Children.Add(txtAnalysisName);

        regularAnalysisGrid.Children.Add(row2Grid);

        // ActionConfiguration row (Row 2)
        var actionConfigurationGrid = new Grid
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsActionConfigurationSelectionAvailable") { Source = this }
        };
        _actionConfigurationGrid = actionConfigurationGrid;
        Grid.SetRow(actionConfigurationGrid, 2);
        Grid.SetColumnSpan(actionConfigurationGrid, 5);
        actionConfigurationGrid.ColumnDefinitions = new ColumnDefinitions("57,1,*");

        var row3LeftBorder = new Border
        {
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            [Border.BackgroundProperty] = Application.Current?.FindResource("OnceColor-GreyInputBackground") as IBrush
        };
        var row3GridIcon = new Image
        {
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            Source = StringToIImageResolver.Resolve("PlayerIcon|OnceColor-GreyLight")
        };
        row3LeftBorder.Child = row3GridIcon;
        Grid.SetColumn(row3LeftBorder, 0);
        actionConfigurationGrid.Children.Add(row3LeftBorder);

        var row3RightBorder = new Border
        {
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            [Border.BackgroundProperty] = Application.Current?.FindResource("OnceColor-GreyInputBackground") as IBrush
        };
        Grid.SetColumn(row3RightBorder, 2);

        // The items and the two-way selection come from the model. DisplayMember receives the
        // constant string "Name" through Source rather than a binding path.
        var selectedActionConfigurationBox = new ComboboxControl
        {
            Margin = new Thickness(0),
            Foreground = Brushes.White,
            [TemplatedControl.BackgroundProperty] = Application.Current?.FindResource("OnceColor-GreyInputBackground") as IBrush,
            BorderThickness = new Thickness(0, 1, 1, 1),
            Name = "selectedActionConfigurationBox",
            [!ComboboxControl.ItemsProperty] = new Binding("ActionConfigurations"),
            [!ComboboxControl.SelectedItemProperty] = new Binding("SelectedActionConfiguration") { Mode = BindingMode.TwoWay },
            [!ComboboxControl.DisplayMemberProperty] = new Binding { Source = "Name" }
        };
        _selectedActionConfigurationBox = selectedActionConfigurationBox;
        row3RightBorder.Child = selectedActionConfigurationBox;
        actionConfigurationGrid.Children.Add(row3RightBorder);
        regularAnalysisGrid.Children.Add(actionConfigurationGrid);

        // CloudRepos row (Row 3)
        var cloudReposGrid = new Grid
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsCloudReposAvailable")
        };
        Grid.SetRow(cloudReposGrid, 3);
        Grid.SetColumnSpan(cloudReposGrid, 5);
        cloudReposGrid.ColumnDefinitions = new ColumnDefinitions("57,1,*");

        var row4LeftBorder = new Border
        {
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            [Border.BackgroundProperty] = Application.Current?.FindResource("OnceColor-GreyInputBackground") as IBrush
        };
        var row4GridIcon = new Image
        {
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            Source = StringToIImageResolver.Resolve("LocalStorageIcon|OnceColor-GreyLight")
        };
        row4LeftBorder.Child = row4GridIcon;
        Grid.SetColumn(row4LeftBorder, 0);
        cloudReposGrid.Children.Add(row4LeftBorder);

        var row4RightBorder = new Border
        {
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            [Border.BackgroundProperty] = Application.Current?.FindResource("OnceColor-GreyInputBackground") as IBrush
        };
        Grid.SetColumn(row4RightBorder, 2);

        // Items and selection are bound here, but the look of each item is set later in
        // OnInitialized, which installs a template that shows each repository's name.
        var cloudComboBox = new ComboboxControl
        {
            Margin = new Thickness(0),
            Foreground = Brushes.White,
            [TemplatedControl.BackgroundProperty] = Application.Current?.FindResource("OnceColor-GreyInputBackground") as IBrush,
            BorderThickness = new Thickness(0, 1, 1, 1),
            Name = "cloudComboBox",
            [!ComboboxControl.ItemsProperty] = new Binding("CloudAnalysisRepositories"),
            [!ComboboxControl.SelectedItemProperty] = new Binding("SelectedCloudAnalysisRepository") { Mode = BindingMode.TwoWay }
        };
        _cloudComboBox = cloudComboBox;
        row4RightBorder.Child = cloudComboBox;
        cloudReposGrid.Children.Add(row4RightBorder);
        regularAnalysisGrid.Children.Add(cloudReposGrid);

        // Start button (Row 4)
        var startButtonGrid = new Grid
        {
            Margin = new Thickness(0, 18, 0, 0)
        };
        Grid.SetRow(startButtonGrid, 4);
        Grid.SetColumnSpan(startButtonGrid, 2);

        // Content uses the localized label as a constant Source, and Command runs
        // CreateAnalysisCommand. IsEnabled also blocks keyboard activation while loading, which
        // the root grid's hit-test binding alone does not affect.
        var startBtn = new Button
        {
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
            [TemplatedControl.BackgroundProperty] = Application.Current?.FindResource("OnceColor-GreenSelected") as IBrush,
            [!ContentControl.ContentProperty] = new Binding { Source = Labels.GetLabel("GSStartButton") },
            [!Button.CommandProperty] = new Binding("CreateAnalysisCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsLoadingAnalysis")
        };
        startButtonGrid.Children.Add(startBtn);
        regularAnalysisGrid.Children.Add(startButtonGrid);

        // Import analysis row (Row 5)
        var importAnalysisGrid = new Grid
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Height = 44,
            Margin = new Thickness(0, 32, 0, 0)
        };
        Grid.SetRow(importAnalysisGrid, 5);
        Grid.SetColumnSpan(importAnalysisGrid, 5);
        // The four columns are icon, gap, path box, and an Auto column sized to the info icon.
        importAnalysisGrid.ColumnDefinitions = new ColumnDefinitions("57,1,*,Auto");

        var row6LeftBorder = new Border
        {
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            [Border.BackgroundProperty] = Application.Current?.FindResource("OnceColor-GreyInputBackground") as IBrush
        };
        var row6GridIcon = new Image
        {
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            Source = StringToIImageResolver.Resolve("ImportFileIcon|OnceColor-GreyLight")
        };
        row6LeftBorder.Child = row6GridIcon;
        Grid.SetColumn(row6LeftBorder, 0);
        importAnalysisGrid.Children.Add(row6LeftBorder);

        var row6Grid = new Grid
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            [Grid.ColumnProperty] = 2
        };
        _importAnalysisGrid = row6Grid;
        // The Transparent background set above makes the whole cell take presses, and any press
        // runs ImportAnalysisCommand with a null parameter.
        row6Grid.PointerPressed += (s, e) =>
        {
            if (DataContext is NewAnalysisViewModel vm)
                vm.ImportAnalysisCommand?.Execute(null);
        };

        // Disabling the wrapper grid makes the text box display-only. It shows
        // ImportAnalysisFilepath, and the press handler on row6Grid is what starts the import.
        var txtFilepathGrid = new Grid { IsEnabled = false };
        var txtImportFilepath = new TextBox
        {
            Classes = { "Once-TextBox" },
            FontSize = 16,
            Height = 44,
            [!TextBox.TextProperty] = new Binding("ImportAnalysisFilepath") { Mode = BindingMode.TwoWay },
            [!TextBox.PlaceholderTextProperty] = new Binding { Source = Labels.GetLabel("NewAnalysisDialog_ImportAnalysis") }
        };
        txtFilepathGrid.Children.Add(txtImportFilepath);

        row6Grid.Children.Add(txtFilepathGrid);
        importAnalysisGrid.Children.Add(row6Grid);

        var importInfoTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360,
            [!TextBlock.TextProperty] = new Binding { Source = Labels.GetLabel("NewAnalysisDialog_ImportInfoText") }
        };
        var imageIcon = new Image
        {
            Width = 16,
            Height = 16,
            Source = StringToIImageResolver.Resolve("InfoIcon|OnceColor-GreyLight")
        };
        var infoSpan = new Border
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            Padding = new Thickness(4),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = imageIcon
        };
        // The info tooltip opens above the icon, shifted 6px further up.
        ToolTip.SetTip(infoSpan, importInfoTextBlock);
        ToolTip.SetPlacement(infoSpan, PlacementMode.Top);
        ToolTip.SetVerticalOffset(infoSpan, -6);
        Grid.SetColumn(infoSpan, 3);

        importAnalysisGrid.Children.Add(infoSpan);
        regularAnalysisGrid.Children.Add(importAnalysisGrid);

        analysisContentGrid.Children.Add(regularAnalysisGrid);

        // Live analysis grid
        var liveAnalysisGrid = new Grid
        {
            Margin = new Thickness(0),
            [!Visual.IsVisibleProperty] = new Binding("IsLiveAnalysis")
        };
        _liveAnalysisGrid = liveAnalysisGrid;
        Grid.SetRow(liveAnalysisGrid, 1);
        // The live panel is a separate view created here. It receives no explicit DataContext, so
        // it inherits this view's model unless it sets its own.
        liveAnalysisGrid.Children.Add(new NewLiveAnalysisView());

        analysisContentGrid.Children.Add(liveAnalysisGrid);

        scrollInnerGrid.Children.Add(analysisContentGrid);

        // Telestrator grid
        var telestratorContentGrid = new Grid
        {
            Margin = new Thickness(0, 56, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("!IsAnalysis")
        };
        _telestratorContentGrid = telestratorContentGrid;
        Grid.SetRow(telestratorContentGrid, 0);

        telestratorContentGrid.Children.Add(new NewOnlyDrawAnalysisView());

        scrollInnerGrid.Children.Add(telestratorContentGrid);
        // This is subscribed last; OnInitialized runs after construction and depends on the fields
        // assigned above.
        Initialized += OnInitialized;
    }

    /// <summary>
    /// Setup that runs once the control is initialized: header tab icons and press handlers, the
    /// cloud list template and display text, the source tabs, and error styling for the name box.
    /// </summary>
    private void OnInitialized(object? sender, EventArgs e)
    {
        if (_analysisTab != null)
        {
            // The icon colour is chosen from the selection at this moment. With IsAnalysis true,
            // the Analyser icon resolves white and the Telestrator icon grey-light.
            var iconColor = _analysisTab.IsSelected ? "OnceColor-White" : "OnceColor-GreyLight";
            _analysisTab.IconSource = StringToIImageResolver.Resolve($"AnalyserIcon|{iconColor}") as DrawingImage;
            _analysisTab.PointerPressed += AnalysisType_PointerPressed;
        }

        if (_telestratorTab != null)
        {
            var iconColor = _telestratorTab.IsSelected ? "OnceColor-White" : "OnceColor-GreyLight";
            _telestratorTab.IconSource = StringToIImageResolver.Resolve($"TelestratorIcon|{iconColor}") as DrawingImage;
            _telestratorTab.PointerPressed += AnalysisType_PointerPressed;
        }

        if (_cloudComboBox != null)
        {
            if (DataContext is NewAnalysisViewModel vm)
            {
                // Each AnalysisRepository row takes its background and font size from the
                // templated parent item. Its foreground comes from the combo box, with black used
                // when that binding fails or yields null.
                _cloudComboBox.SrchResultList.ItemTemplate = new FuncDataTemplate<AnalysisRepository>((x, _) =>
                {
                    var mainGrid = new Grid
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Cursor = new Cursor(StandardCursorType.Hand)
                    };
                    mainGrid[!Panel.BackgroundProperty] = new Binding { Path = "Background", RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) };

                    var textBlock = new TextBlock
                    {
                        Text = x.GetName(),
                        FontWeight = FontWeight.Regular,
                        Background = Brushes.Transparent,
                        Padding = new Thickness(10, 5, 10, 5),
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.ForegroundProperty] = new Binding
                        {
                            Path = "Foreground",
                            Source = _cloudComboBox,
                            FallbackValue = Brushes.Black,
                            TargetNullValue = Brushes.Black
                        },
                        [!TextBlock.FontSizeProperty] = new Binding { Path = "FontSize", RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) }
                    };

                    mainGrid.Children.Add(textBlock);
                    mainGrid.Cursor = new Cursor(StandardCursorType.Hand);
                    return mainGrid;
                });

                // The shown text starts as the current selection's name, or empty when nothing is
                // selected. After that, SrchResultList_SelectionChanged keeps it updated.
                _cloudComboBox.displayMemberValue.Text = vm.SelectedCloudAnalysisRepository?.GetName() ?? string.Empty;
                _cloudComboBox.SrchResultList.SelectionChanged += SrchResultList_SelectionChanged;
            }
        }

        SetUpSourceTabControl();

        if (_txtAnalysisName != null)
        {
            if (DataContext is NewAnalysisViewModel vm)
            {
                // The Error class is applied immediately, then kept in sync through
                // PropertyChanged. The name box therefore carries Error whenever
                // IsValidAnalysisName is false.
                _txtAnalysisName.Classes.Set("Error", !vm.IsValidAnalysisName);
                vm.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == nameof(NewAnalysisViewModel.IsValidAnalysisName))
                        _txtAnalysisName.Classes.Set("Error", !vm.IsValidAnalysisName);
                };
            }
        }
    }

    /// <summary>
    /// Gives each source tab its starting icon (green folder for the selected one, grey-light for
    /// the others), attaches the hover handlers, and selects the directory tab. The folder icon is
    /// assigned before the tab is marked selected, because the selection handler skips tabs whose
    /// icon has no source.
    /// </summary>
    private void SetUpSourceTabControl()
    {
        if (_sourceTabControl == null)
            return;

        if (_directoryItemTabIcon != null)
            _directoryItemTabIcon.Source = StringToIImageResolver.Resolve("FolderIcon|OnceColor-Green");

        if (_directoryItemTab != null)
        {
            _directoryItemTab.PointerEntered += SourceItemTab_PointerEntered;
            _directoryItemTab.PointerExited += SourceItemTab_PointerExited;
            _directoryItemTab.IsSelected = true;
        }

        if (_linkItemTabIcon != null)
            _linkItemTabIcon.Source = StringToIImageResolver.Resolve("LinkIcon|OnceColor-GreyLight");

        if (_linkItemTab != null)
        {
            _linkItemTab.PointerEntered += SourceItemTab_PointerEntered;
            _linkItemTab.PointerExited += SourceItemTab_PointerExited;
        }

        if (_cameraItemTabIcon != null)
            _cameraItemTabIcon.Source = StringToIImageResolver.Resolve("CameraIcon|OnceColor-GreyLight");

        if (_cameraItemTab != null)
        {
            _cameraItemTab.PointerEntered += SourceItemTab_PointerEntered;
            _cameraItemTab.PointerExited += SourceItemTab_PointerExited;
        }
    }

    private void AnalysisType_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The event is marked handled so the press does not bubble further. Flipping IsAnalysis
        // selects the pressed tab through the two opposite bindings. For example, with IsAnalysis
        // true, pressing Telestrator sets it to false; pressing the already selected Analyser
        // changes nothing.
        e.Handled = true;
        if (sender is TabViewControl tabView && tabView.IsEnabled && !tabView.IsSelected)
        {
            if (DataContext is NewAnalysisViewModel vm)
                vm.IsAnalysis = !vm.IsAnalysis;
        }
    }

    private void SourceTabControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_sourceTabControl == null)
            return;

        // Every tab is recolored on each change: green for the selected one and grey-light for the
        // others. This resets any hover white left on a tab that just became selected.
        foreach (var item in _sourceTabControl.Items)
        {
            if (item is TabItem tabItem)
            {
                if (tabItem.Header is Image icon && icon.Source != null)
                {
                    if (tabItem.IsSelected)
                        ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(icon, "OnceColor-Green");
                    else
                        ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(icon, "OnceColor-GreyLight");
                    tabItem.InvalidateVisual();
                    _sourceTabControl.InvalidateVisual();
                }
            }
        }

        // The command runs only when the change added an item, so a change that only removes the
        // selection issues nothing. A tab name outside the three known ones maps to null and runs
        // nothing.
        if (DataContext is NewAnalysisViewModel vm && _sourceTabControl.SelectedItem is TabItem selectedTab &&
            e.AddedItems != null &&
            e.AddedItems.Count > 0)
        {
            var src = selectedTab.Name switch
            {
                "directoryItemTab" => "FileSystem",
                "linkItemTab" => "Url",
                "cameraItemTab" => "Camera",
                _ => (string?)null
            };
            if (src != null)
                vm.ToggleFilepathSourceCommand?.Execute(src);
        }
    }

    private void SourceItemTab_PointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is TabItem tabItem)
        {
            // Only enabled, unselected tabs react to hover. The selected tab keeps its green, and
            // a disabled camera tab keeps its grey.
            if (tabItem.IsEnabled && !tabItem.IsSelected)
            {
                if (tabItem.Header is Image icon && icon.Source != null)
                {
                    ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(icon, "OnceColor-GreyLight");
                    tabItem.InvalidateVisual();
                }
            }
        }
    }

    private void SourceItemTab_PointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is TabItem tabItem)
        {
            if (tabItem.IsEnabled && !tabItem.IsSelected)
            {
                if (tabItem.Header is Image icon && icon.Source != null)
                {
                    // On hover, the icon turns white; SourceItemTab_PointerExited restores
                    // grey-light when the pointer leaves.
                    ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(icon, "OnceColor-White");
                    tabItem.InvalidateVisual();
                }
            }
        }
    }

    private void SrchResultList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // This reads the combo box's SelectedItem rather than the event arguments. If the
        // selection is not an AnalysisRepository, for example null, the previously shown name
        // stays.
        if (_cloudComboBox != null)
        {
            if (_cloudComboBox.SelectedItem is AnalysisRepository selectedItem)
                _cloudComboBox.displayMemberValue.Text = selectedItem.GetName();
        }
    }

    /// <summary>
    /// Focusing the name box selects its whole text when it is non-empty, so the first keystroke
    /// replaces it. An empty box is left alone.
    /// </summary>
    private void TxtAnalysisName_GotFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is TextBox textBox && !string.IsNullOrEmpty(textBox.Text))
            textBox.SelectAll();
    }

    private void DragOver(object? sender, Avalonia.Input.DragEventArgs e)
    {
        // DragOver reports Copy when the payload offers text or at least one file, and None
        // otherwise, which marks the drop as not allowed.
        e.DragEffects = ContainsText(e.DataTransfer) || ContainsFile(e.DataTransfer)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private void Drop(object? sender, Avalonia.Input.DragEventArgs e)
    {
        // Only file payloads are acted on here, and only the first file is used. The source flags
        // are switched to computer before the path is assigned, so the model treats the value as a
        // local file.
        if (ContainsFile(e.DataTransfer))
        {
            if (DataContext is not NewAnalysisViewModel vm)
                return;
            if (vm.IsFilepathFromUrl)
                vm.IsFilepathFromUrl = false;
            if (!vm.IsFilepathFromComputer)
                vm.IsFilepathFromComputer = true;

            // TryGetLocalPath gives null for items with no local path; the model then gets an
            // empty path and the name is left unchanged. For example, dropping a file at
            // C:\clips\match.mp4 sets the path to that value and the name to "match".
            var path = e.DataTransfer.TryGetFiles()?.FirstOrDefault()?.TryGetLocalPath();
            vm.VideoFilepath = path ?? string.Empty;
            if (!string.IsNullOrEmpty(path) && _txtAnalysisName != null)
                _txtAnalysisName.Text = System.IO.Path.GetFileNameWithoutExtension(path);
        }
    }

    /// <summary>
    /// Text counts as present only when TryGetText returns non-null.
    /// </summary>
    private static bool ContainsText(IDataTransfer dataTransfer) => dataTransfer.TryGetText() != null;
    /// <summary>
    /// A null file list and an empty file list both give false, because the null-conditional result
    /// is compared with true.
    /// </summary>
    private static bool ContainsFile(IDataTransfer dataTransfer) => dataTransfer.TryGetFiles()?.Any() == true;
}

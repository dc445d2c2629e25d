/*
 * Builds a form for starting a live analysis entirely in code. The constructor sets a
 * NewLiveAnalysisViewModel as DataContext and then lays out input rows on one root grid, and every
 * control binds by property name to that view model. Most rows follow one pattern: an icon cell in
 * column 0 and the editor, usually wrapped in a Border, in column 2. Those Borders are kept in
 * fields so they can be marked invalid later. Once the control raises Initialized, OnInitialized
 * sets up how the cloud repository picker shows its items, then SetUpValidation links each kept
 * border or text box to a validity flag of the view model through PropertyChanged.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Once.VideoAnalyser.UI;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Localization;
using Avalonia.Markup.Xaml.Styling;

namespace Once.VideoAnalyser.UI.Views.NewLiveAnalysis;

/// <summary>
/// Every field below is assigned while BuildUi runs, before OnInitialized can read it. The null!
/// initialisers only satisfy nullable analysis and never hold at run time once construction
/// finishes.
/// </summary>
public class NewLiveAnalysisView : UserControl
{
    /// <summary>
    /// The cloud repository picker. OnInitialized replaces its result-list item template, and
    /// SrchResultList_SelectionChanged writes the name shown in its display field.
    /// </summary>
    private ComboboxControl _cloudComboBox = null!;
    private ComboboxControl _videoSourceComboBox = null!;
    private ComboboxControl _inputResolutionComboBox = null!;
    private ComboboxControl _audioCaptureComboBox = null!;
    private ComboboxControl _outputBitrateComboBox = null!;
    private ComboboxControl _actionConfigComboBox = null!;
    /// <summary>
    /// The analysis title box. SetUpValidation marks it directly with the Error class, because it
    /// is a TextBox, not a Border.
    /// </summary>
    private TextBox _txtAnalysisName = null!;
    private TextBox _txtVideoFilepath = null!;
    private TextBox _txtLinkInput = null!;
    private TextBox _txtStreamLink = null!;
    /// <summary>
    /// Editor borders whose Error class SetUpValidation toggles from the view model's validity
    /// flags. The Border style defined at the top of BuildUi targets that class.
    /// </summary>
    private Border _videoSourceValidationBorder = null!;
    private Border _linkInputValidationBorder = null!;
    private Border _streamDescriptionValidationBorder = null!;
    private Border _filepathValidationBorder = null!;
    private Border _inputResolutionValidationBorder = null!;
    private Border _audioCaptureValidationBorder = null!;
    private Border _outputBitrateValidationBorder = null!;
    /// <summary>
    /// The green border wrapping the Browse button of the video path row. Its background changes on
    /// pointer enter and exit.
    /// </summary>
    private Border _browseHoverBorder = null!;
    /// <summary>
    /// The row that holds the livestream link input. Its visibility follows IsLinkTextInputVisible.
    /// </summary>
    private Grid _linkInputGrid = null!;

    public NewLiveAnalysisView()
    {
        // This must come before BuildUi, because BuildUi reads DataContext to decide whether to
        // dim the stream link row. OnInitialized and SetUpValidation also read it, and skip their
        // work when it is not this view model.
        DataContext = new NewLiveAnalysisViewModel();
        BuildUi();
    }

    /// <summary>
    /// Creates the whole visual tree in one pass, adding each section to the root grid with its row
    /// and column span. It stores the controls later code needs in fields, and hooks Initialized as
    /// its last step.
    /// </summary>
    private void BuildUi()
    {
        // Loads shared and view-specific styles from resources of the AlraLia assembly. Only the
        // Error style is defined in this file; classes used below, such as Once-TextBox and
        // Once-ButtonGreen, get their looks from outside it.
        Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
        {
            Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml")
        });
        Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
        {
            Source = new Uri("avares://AlraLia/Resources/Views/NewAnalysisViewStyles.axaml")
        });

        // Any Border carrying the Error class gets a 1-pixel red border. SetUpValidation adds or
        // removes that class as the view model's flags change.
        Styles.Add(new Style(x => x.OfType<Border>().Class("Error"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.BorderBrushProperty, Brushes.Red)
            }
        });

        // Eleven Auto rows and twelve equal star columns. Each section picks a row and a column
        // span, so widths are twelfths of the view. For example, a span of 7 takes 7/12 of the
        // width, and a span of 4 starting at column 7 takes the next 4/12.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("1*,1*,1*,1*,1*,1*,1*,1*,1*,1*,1*,1*")
        };
        Content = root;

        // Row 0 container for choosing the source. Its own row 0 holds the video source picker.
        // Its row 1 holds both the link input and the stream description input, each shown or
        // hidden by its own bound visibility flag.
        var analysisTypeContainer = new Grid
        {
            [Grid.RowProperty] = 0,
            [Grid.ColumnSpanProperty] = 9,
            Cursor = new Cursor(StandardCursorType.Hand),
            Margin = new Thickness(0, 18, 0, 0),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        // Layout used by almost every row: a fixed 57-pixel icon cell, a 1-pixel gap, and the rest
        // of the width for the editor.
        var streamTypeGrid = new Grid
        {
            Height = 44,
            [Grid.RowProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("57,1,*")
        };

        // Only the left corners are rounded here, and only the right corners on the editor border,
        // so the two cells read as one rounded field split by the gap. When Application.Current is
        // null, the ?. lookup yields null and the background stays unset.
        var streamIconBorder = new Border
        {
            Height = 44,
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = StringToIImageResolver.Resolve("CameraIcon|OnceColor-GreyLight"),
            }
        };
        Grid.SetColumn(streamIconBorder, 0);
        streamTypeGrid.Children.Add(streamIconBorder);

        var videoSourceBorder = new Border
        {
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground")
        };
        // Kept so SetUpValidation can add Error to this border whenever vm.IsInputValid is false.
        _videoSourceValidationBorder = videoSourceBorder;
        Grid.SetColumn(videoSourceBorder, 2);

        var videoSourceCombo = new ComboboxControl
        {
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            HintText = Labels.GetLabel("NewAnalysisDialog_Placeholder_InputVideoSource"),
            Margin = new Thickness(0),
            Foreground = Brushes.White
        };
        // Items come from VideoCaptureDevices. The selection binds two-way to
        // ComboboxControlInput, so choosing a device writes back into the view model.
        videoSourceCombo.Bind(ComboboxControl.ItemsProperty, new Avalonia.Data.Binding("VideoCaptureDevices"));
        videoSourceCombo.Bind(ComboboxControl.SelectedItemProperty, new Avalonia.Data.Binding("ComboboxControlInput") { Mode = Avalonia.Data.BindingMode.TwoWay });
        _videoSourceComboBox = videoSourceCombo;
        videoSourceBorder.Child = videoSourceCombo;

        streamTypeGrid.Children.Add(videoSourceBorder);
        analysisTypeContainer.Children.Add(streamTypeGrid);

        // The link input row, placed in row 1 of the source container.
        var linkInputGrid = new Grid
        {
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0)
        };

        // Row visibility follows IsLinkTextInputVisible. The text box inside binds to the same
        // flag, so the row and its box show and hide together.
        linkInputGrid.Bind(IsVisibleProperty, new Avalonia.Data.Binding("IsLinkTextInputVisible"));
        _linkInputGrid = linkInputGrid;
        Grid.SetRow(linkInputGrid, 1);
        linkInputGrid.ColumnDefinitions = new ColumnDefinitions("57,1,*");

        var linkIconBorder = new Border
        {
            Height = 44,
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = StringToIImageResolver.Resolve("LinkIcon|OnceColor-GreyLight"),
            }
        };
        Grid.SetColumn(linkIconBorder, 0);
        linkInputGrid.Children.Add(linkIconBorder);

        // The link editor border. It is marked through IsInputValid, like the video source border.
        var linkInputBorder = new Border
        {
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground")
        };
        _linkInputValidationBorder = linkInputBorder;
        Grid.SetColumn(linkInputBorder, 2);

        var linkTextBox = new TextBox
        {
            IsHitTestVisible = true,
            FontSize = 16,
            Margin = new Thickness(0, 0, 40, 0)
        };
        linkTextBox.Classes.Add("Once-TextBox");
        // A binding with only a Source and no path yields that object itself. The placeholder is
        // therefore the label string looked up once, at build time.
        linkTextBox.Bind(TextBox.PlaceholderTextProperty, new Avalonia.Data.Binding
        {
            Source = Labels.GetLabel("NewAnalysisDialog_Placeholder_LivestreamLinkSource")
        });
        // Both this box and the stream description box bind Text to Input, so whichever is shown
        // edits the same view model property.
        linkTextBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("Input"));
        linkTextBox.Bind(IsVisibleProperty, new Avalonia.Data.Binding("IsLinkTextInputVisible"));
        _txtLinkInput = linkTextBox;
        linkInputBorder.Child = linkTextBox;

        linkInputGrid.Children.Add(linkInputBorder);

        analysisTypeContainer.Children.Add(linkInputGrid);

        // The stream description row, in the same row as the link input. It has an extra Auto
        // column for its Browse button.
        var streamDescriptionGrid = new Grid
        {
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("57,1,*,Auto")
        };

        // Visibility follows IsStreamDescriptionFileInputVisible, independently of the link row's
        // flag.
        streamDescriptionGrid.Bind(IsVisibleProperty, new Avalonia.Data.Binding("IsStreamDescriptionFileInputVisible"));
        Grid.SetRow(streamDescriptionGrid, 1);

        // No column is set, so this icon falls into column 0 by default.
        var streamDescriptionIconBorder = new Border
        {
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            Child = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = StringToIImageResolver.Resolve("LinkIcon|OnceColor-GreyLight")
            }
        };
        streamDescriptionGrid.Children.Add(streamDescriptionIconBorder);

        var streamDescriptionBorder = new Border
        {
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground")
        };
        // This border also uses IsInputValid, so it turns red together with the video source and
        // link borders.
        _streamDescriptionValidationBorder = streamDescriptionBorder;
        Grid.SetColumn(streamDescriptionBorder, 2);

        var streamDescriptionTb = new TextBox
        {
            FontSize = 16,
            PlaceholderText = Labels.GetLabel("NewAnalysisDialog_Placeholder_StreamDescriptionSource")
        };
        streamDescriptionTb.Classes.Add("Once-TextBox");
        // Two-way binding to Input, the same property the link box edits.
        streamDescriptionTb.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("Input") { Mode = Avalonia.Data.BindingMode.TwoWay });

        streamDescriptionBorder.Child = streamDescriptionTb;
        streamDescriptionGrid.Children.Add(streamDescriptionBorder);

        // The Browse button for the description row. Its caption is the literal text Browse, and
        // it sits in the Auto column after the editor.
        var buttonBG = new Button
        {
            Classes = { "Once-ButtonGreen" },
            Height = 44,
            MinWidth = 100,
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            Content = "Browse",
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreenSelected")
        };
        // Runs SetStreamDescriptionFilepathCommand from the view model. Any path it picks comes
        // back through the view model's properties, not through this control.
        buttonBG.Bind(Button.CommandProperty, new Avalonia.Data.Binding("SetStreamDescriptionFilepathCommand"));
        Grid.SetColumn(buttonBG, 3);

        streamDescriptionGrid.Children.Add(buttonBG);
        analysisTypeContainer.Children.Add(streamDescriptionGrid);
        root.Children.Add(analysisTypeContainer);

        // The analysis title row, at root row 1, spanning 7 of 12 columns.
        var titleInputGrid = new Grid
        {
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            ColumnDefinitions = new ColumnDefinitions("57,1,*")
        };
        Grid.SetRow(titleInputGrid, 1);
        Grid.SetColumnSpan(titleInputGrid, 7);

        var titleIconBorder = new Border
        {
            Height = 44,
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = StringToIImageResolver.Resolve("TextIcon|OnceColor-GreyLight"),
            }
        };
        Grid.SetColumn(titleIconBorder, 0);
        titleInputGrid.Children.Add(titleIconBorder);

        // This editor is not wrapped in a Border, so validation marks the TextBox itself, in
        // SetUpValidation's separate branch for it.
        var titleTextBox = new TextBox
        {
            FontSize = 16,
            Name = "txtAnalysisName"
        };
        titleTextBox.Classes.Add("Once-TextBox");
        titleTextBox.Bind(TextBox.PlaceholderTextProperty, new Avalonia.Data.Binding
        {
            Source = Labels.GetLabel("NewAnalysisDialog_Placeholder_Title")
        });
        DragDrop.SetAllowDrop(titleTextBox, true);
        // Text binds to AnalysisName. Its validity comes from IsValidAnalysisName.
        titleTextBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("AnalysisName"));
        _txtAnalysisName = titleTextBox;
        Grid.SetColumn(titleTextBox, 2);
        titleInputGrid.Children.Add(titleTextBox);

        root.Children.Add(titleInputGrid);

        // Despite its name, this row holds the input resolution / frame rate picker. It is shown
        // only when IsValidVideoCaptureDevice is true, and is placed at row 2 from column 1 across
        // 5 columns.
        var frameRateGrid = new Grid
        {
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            ColumnDefinitions = new ColumnDefinitions("57,1,*")
        };
        frameRateGrid.Bind(IsVisibleProperty, new Avalonia.Data.Binding("IsValidVideoCaptureDevice"));
        Grid.SetRow(frameRateGrid, 2);
        Grid.SetColumn(frameRateGrid, 1);
        Grid.SetColumnSpan(frameRateGrid, 5);

        var resolutionIconBorder = new Border
        {
            Height = 44,
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = StringToIImageResolver.Resolve("VideoQualityIcon|OnceColor-GreyLight"),
            }
        };
        Grid.SetColumn(resolutionIconBorder, 0);
        frameRateGrid.Children.Add(resolutionIconBorder);

        var resolutionBorder = new Border
        {
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground")
        };
        _inputResolutionValidationBorder = resolutionBorder;
        Grid.SetColumn(resolutionBorder, 2);

        // The hint text is a fixed English string, not a looked-up label. DisplayMember names
        // Label as the member to show for each capability.
        var resolutionCombo = new ComboboxControl
        {
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            HintText = "Input video resolution / frame rate",
            DisplayMember = "Label",
            Margin = new Thickness(0),
            Foreground = Brushes.White
        };
        // Items come from InputVideoCaptureDeviceCapabilities. The selection writes back two-way
        // to SelectedInputVideoCaptureDeviceCapability, whose validity is checked through
        // IsSelectedInputVideoCaptureDeviceCapability.
        resolutionCombo.Bind(ComboboxControl.ItemsProperty, new Avalonia.Data.Binding("InputVideoCaptureDeviceCapabilities"));
        resolutionCombo.Bind(ComboboxControl.SelectedItemProperty, new Avalonia.Data.Binding("SelectedInputVideoCaptureDeviceCapability") { Mode = Avalonia.Data.BindingMode.TwoWay });
        _inputResolutionComboBox = resolutionCombo;
        resolutionBorder.Child = resolutionCombo;

        frameRateGrid.Children.Add(resolutionBorder);
        root.Children.Add(frameRateGrid);

        // The audio row, at row 3 under the resolution row, with the same column placement.
        var audioDeviceGrid = new Grid
        {
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            ColumnDefinitions = new ColumnDefinitions("57,1,*")
        };
        // Shares the IsValidVideoCaptureDevice flag with the resolution row, so the two rows
        // appear and disappear together.
        audioDeviceGrid.Bind(IsVisibleProperty, new Avalonia.Data.Binding("IsValidVideoCaptureDevice"));
        Grid.SetRow(audioDeviceGrid, 3);
        Grid.SetColumn(audioDeviceGrid, 1);
        Grid.SetColumnSpan(audioDeviceGrid, 5);

        var audioIconBorder = new Border
        {
            Height = 44,
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = StringToIImageResolver.Resolve("MicrophoneIcon|OnceColor-GreyLight"),
            }
        };
        Grid.SetColumn(audioIconBorder, 0);
        audioDeviceGrid.Children.Add(audioIconBorder);

        var audioBorder = new Border
        {
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground")
        };
        _audioCaptureValidationBorder = audioBorder;
        Grid.SetColumn(audioBorder, 2);

        var audioCombo = new ComboboxControl
        {
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            HintText = "Audio",
            Margin = new Thickness(0),
            Foreground = Brushes.White
        };
        audioCombo.Bind(ComboboxControl.ItemsProperty, new Avalonia.Data.Binding("AudioCaptureDevices"));
        // No mode is given here, unlike the video source and resolution pickers, so whether a
        // choice writes back depends on the default binding mode of SelectedItemProperty.
        audioCombo.Bind(ComboboxControl.SelectedItemProperty, new Avalonia.Data.Binding("SelectedAudioCaptureDevice"));
        _audioCaptureComboBox = audioCombo;
        audioBorder.Child = audioCombo;

        audioDeviceGrid.Children.Add(audioBorder);
        root.Children.Add(audioDeviceGrid);

        // The output video path row, at row 5, spanning 7 columns. The output bitrate picker sits
        // beside it in the same row.
        var filepathContainer = new Grid
        {
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            ColumnDefinitions = new ColumnDefinitions("57,1,*")
        };
        Grid.SetRow(filepathContainer, 5);
        Grid.SetColumnSpan(filepathContainer, 7);

        var filepathIcon = new Border
        {
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = StringToIImageResolver.Resolve("FolderIcon|OnceColor-GreyLight"),
            },
        };
        Grid.SetColumn(filepathIcon, 0);
        filepathContainer.Children.Add(filepathIcon);

        // The transparent background makes the whole grid hit-testable. A press anywhere over the
        // path field therefore runs SetVideoFilepathCommand, even though the text box inside
        // cannot be clicked.
        var validationGrid = new Grid
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        DragDrop.SetAllowDrop(validationGrid, true);
        validationGrid.PointerPressed += (s, e) =>
        {
            // Runs only when DataContext is this view model, and passes null as the command
            // parameter.
            if (DataContext is NewLiveAnalysisViewModel vm)
                vm.SetVideoFilepathCommand.Execute(null);
        };

        Grid.SetColumn(validationGrid, 2);

        // A disabled wrapper and a non-hit-testable text box keep the path from being typed in.
        // Only the command fills it, through the VideoFilepath binding.
        var validationButtonGrid = new Grid
        {
            IsEnabled = false
        };

        var videoFilepathBorder = new Border
        {
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            BorderBrush = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            BorderThickness = new Thickness(1),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground")
        };
        // Marked with Error while IsValidVideoFilepath is false. This border also sets its own
        // grey BorderBrush and thickness 1 as local values.
        _filepathValidationBorder = videoFilepathBorder;

        var filepathTextBox = new TextBox
        {
            Name = "txtVideoFilepath",
            FontSize = 16,
            IsHitTestVisible = false
        };
        filepathTextBox.Classes.Add("Once-TextBox");
        filepathTextBox.Bind(TextBox.PlaceholderTextProperty, new Avalonia.Data.Binding
        {
            Source = Labels.GetLabel("NewAnalysisDialog_Placeholder_OutputVideoFilepath")
        });
        filepathTextBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("VideoFilepath"));
        _txtVideoFilepath = filepathTextBox;
        videoFilepathBorder.Child = filepathTextBox;

        validationButtonGrid.Children.Add(videoFilepathBorder);
        validationGrid.Children.Add(validationButtonGrid);
        filepathContainer.Children.Add(validationGrid);

        // Right-aligned in the same column as the path editor, so the button overlays the right
        // end of the field. Its right corners match the field's rounding.
        var browseBorder = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            Background = (IBrush?)Application.Current!.FindResource("OnceColor-GreenSelected")
        };

        // Background changes fade over 250 ms with a cubic ease, so the hover swaps below animate
        // rather than jump.
        browseBorder.Transitions = new Avalonia.Animation.Transitions
        {
            new Avalonia.Animation.BrushTransition
            {
                Property = Border.BackgroundProperty,
                Duration = TimeSpan.FromMilliseconds(250),
                Easing = new Avalonia.Animation.Easings.CubicEaseInOut()
            }
        };

        // Hovering switches to the darker green, and leaving restores the selected green.
        // Application.Current! asserts that an application exists, so a null here would throw,
        // unlike the ?. lookups elsewhere.
        browseBorder.PointerEntered += (s, e) =>
        {
            browseBorder.Background =
                (IBrush?)Application.Current!.FindResource("OnceColor-GreenDark");
        };

        browseBorder.PointerExited += (s, e) =>
        {
            browseBorder.Background =
                (IBrush?)Application.Current!.FindResource("OnceColor-GreenSelected");
        };

        // The button's Background takes the brush the border holds at this moment, the selected
        // green. The hover handlers above change only the border's Background property.
        var importButton = new Button
        {
            Classes = { "Once-ButtonGreen" },
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            Content = "Browse",
            MinWidth = 100,
            Background = browseBorder.Background
        };
        // The same command that a press on the path field runs, so both the field and the button
        // open the same path choice.
        importButton.Bind(Button.CommandProperty, new Avalonia.Data.Binding("SetVideoFilepathCommand"));
        browseBorder.Child = importButton;
        _browseHoverBorder = browseBorder;
        Grid.SetColumn(browseBorder, 2);
        filepathContainer.Children.Add(browseBorder);
        root.Children.Add(filepathContainer);

        // The bitrate picker shares row 5 with the path field, taking columns 7 to 10. The
        // 10-pixel left margin separates the two.
        var outputQualityContainer = new Grid
        {
            Height = 44,
            Margin = new Thickness(10, 18, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            ColumnDefinitions = new ColumnDefinitions("57,1,*")
        };
        Grid.SetRow(outputQualityContainer, 5);
        Grid.SetColumn(outputQualityContainer, 7);
        Grid.SetColumnSpan(outputQualityContainer, 4);

        var outputIconBorder = new Border
        {
            Height = 44,
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = StringToIImageResolver.Resolve("VideoQualityIcon|OnceColor-GreyLight"),
            }
        };
        Grid.SetColumn(outputIconBorder, 0);
        outputQualityContainer.Children.Add(outputIconBorder);

        var outputBorder = new Border
        {
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground")
        };
        _outputBitrateValidationBorder = outputBorder;
        Grid.SetColumn(outputBorder, 2);

        var outputCombo = new ComboboxControl
        {
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            HintText = "Output video bitrate",
            Margin = new Thickness(0),
            Foreground = Brushes.White
        };
        // Items come from OutputVideoBitrates. Validity comes from IsValidOutputVideoBitrate
        // through the border kept below.
        outputCombo.Bind(ComboboxControl.ItemsProperty, new Avalonia.Data.Binding("OutputVideoBitrates"));
        outputCombo.Bind(ComboboxControl.SelectedItemProperty, new Avalonia.Data.Binding("SelectedOutputVideoBitrate"));
        _outputBitrateComboBox = outputCombo;
        outputBorder.Child = outputCombo;

        outputQualityContainer.Children.Add(outputBorder);
        root.Children.Add(outputQualityContainer);

        // The action configuration row, at row 6, spanning 3 columns. It has no hint text and no
        // validation border.
        var actionConfigContainer = new Grid
        {
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            ColumnDefinitions = new ColumnDefinitions("57,1,*")
        };
        Grid.SetRow(actionConfigContainer, 6);
        Grid.SetColumnSpan(actionConfigContainer, 3);

        var actionConfigIconBorder = new Border
        {
            Height = 44,
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = StringToIImageResolver.Resolve("PlayerIcon|OnceColor-GreyLight"),
            }
        };
        Grid.SetColumn(actionConfigIconBorder, 0);
        actionConfigContainer.Children.Add(actionConfigIconBorder);

        var actionConfigCombo = new ComboboxControl
        {
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            Margin = new Thickness(0),
            Foreground = Brushes.White
        };
        actionConfigCombo.Bind(ComboboxControl.ItemsProperty, new Avalonia.Data.Binding("ActionConfigurations"));
        // The selection writes back two-way to SelectedActionConfiguration.
        actionConfigCombo.Bind(ComboboxControl.SelectedItemProperty, new Avalonia.Data.Binding("SelectedActionConfiguration") { Mode = Avalonia.Data.BindingMode.TwoWay });
        // The Source is the literal string Name and there is no path, so DisplayMember receives
        // Name. This gives the same result as assigning the property directly.
        actionConfigCombo.Bind(ComboboxControl.DisplayMemberProperty, new Avalonia.Data.Binding { Source = "Name" });
        _actionConfigComboBox = actionConfigCombo;

        var actionConfigBorder = new Border
        {
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground")
        };
        // Unlike the other pickers, this border is not stored in a field, so SetUpValidation never
        // marks it.
        actionConfigBorder.Child = actionConfigCombo;
        Grid.SetColumn(actionConfigBorder, 2);

        actionConfigContainer.Children.Add(actionConfigBorder);
        root.Children.Add(actionConfigContainer);


        // The stream link row, at row 7, spanning 7 columns. Its extra Auto column holds the info
        // icon.
        var cloudStreamDescriptionGrid = new Grid
        {
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        // IsEnabled follows IsStreamAvailableInProduct. SetShowOnDisabled lets tooltips still
        // appear while the row is disabled.
        cloudStreamDescriptionGrid.Bind(IsEnabledProperty, new Avalonia.Data.Binding("IsStreamAvailableInProduct"));
        ToolTip.SetShowOnDisabled(cloudStreamDescriptionGrid, true);

        // Checked once, during the build. When the flag is false at that moment, the row is dimmed
        // to 40% opacity and gets the upgrade tooltip. Neither the opacity nor the tip changes if
        // the flag changes later, while IsEnabled keeps following the binding.
        if (DataContext is NewLiveAnalysisViewModel nvm && nvm.IsStreamAvailableInProduct == false)
        {
            cloudStreamDescriptionGrid.Opacity = 0.4;
            ToolTip.SetTip(cloudStreamDescriptionGrid, new TextBlock
            {
                Text = Labels.GetLabel("Messages_Info_UpgradeToProVersion"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 360
            });
        }

        Grid.SetRow(cloudStreamDescriptionGrid, 7);
        Grid.SetColumnSpan(cloudStreamDescriptionGrid, 7);
        cloudStreamDescriptionGrid.ColumnDefinitions = new ColumnDefinitions("57,1,*,Auto");

        var cloudIconBorder = new Border
        {
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = StringToIImageResolver.Resolve("ImportFileIcon|OnceColor-GreyLight"),
            }
        };
        Grid.SetColumn(cloudIconBorder, 0);
        cloudStreamDescriptionGrid.Children.Add(cloudIconBorder);

        // IsEnabled true here does not override the parent. When the row is disabled, the text box
        // inside is still effectively disabled.
        var streamLinkGrid = new Grid
        {
            IsEnabled = true
        };
        Grid.SetColumn(streamLinkGrid, 2);

        var cloudTextBox = new TextBox
        {
            FontSize = 16,
            IsHitTestVisible = true,
            Name = "txtStreamLink"
        };
        cloudTextBox.Classes.Add("Once-TextBox");
        // Text binds to StreamToLink. The placeholder is a label looked up once at build time.
        cloudTextBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("StreamToLink"));
        cloudTextBox.Bind(TextBox.PlaceholderTextProperty, new Avalonia.Data.Binding
        {
            Source = Labels.GetLabel("NewLiveAnalysesView_TextBox_StreamToLinkHelp")
        });

        DragDrop.SetAllowDrop(cloudTextBox, true);
        _txtStreamLink = cloudTextBox;
        streamLinkGrid.Children.Add(cloudTextBox);
        cloudStreamDescriptionGrid.Children.Add(streamLinkGrid);

        // Tooltip text for the info icon, wrapped at 360 pixels. Its text is a label string fixed
        // at build time through a Source-only binding.
        var cloudInfoTooltip = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360
        };

        cloudInfoTooltip.Bind(
            TextBlock.TextProperty,
            new Avalonia.Data.Binding
            {
                Source = Labels.GetLabel("NewLiveAnalysesView_TextBox_StreamToLinkWatermark")
            });

        var cloudInfoIcon = new Image
        {
            Width = 16,
            Height = 16,
            Source = StringToIImageResolver.Resolve("InfoIcon|OnceColor-GreyLight")
        };

        // A transparent padded border around the 16-pixel icon, so the hover area for the tooltip
        // is larger than the image.
        var cloudInfoContainer = new Border
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = cloudInfoIcon
        };

        // The tip opens above the icon and is raised 6 pixels further by the negative vertical
        // offset.
        ToolTip.SetTip(cloudInfoContainer, cloudInfoTooltip);
        ToolTip.SetPlacement(cloudInfoContainer, PlacementMode.Top);
        ToolTip.SetVerticalOffset(cloudInfoContainer, -6);

        Grid.SetColumn(cloudInfoContainer, 3);
        cloudStreamDescriptionGrid.Children.Add(cloudInfoContainer);
        root.Children.Add(cloudStreamDescriptionGrid);

        // The cloud repository row, at row 9. It starts hidden and has no visibility binding in
        // this view.
        var cloudContainer = new Grid
        {
            Height = 44,
            Margin = new Thickness(0, 18, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            ColumnDefinitions = new ColumnDefinitions("57,1,*"),
            IsVisible = false
        };
        Grid.SetRow(cloudContainer, 9);
        Grid.SetColumnSpan(cloudContainer, 5);

        var cloudIcon = new Border
        {
            CornerRadius = new CornerRadius(12, 0, 0, 12),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = StringToIImageResolver.Resolve("icon-cloud"),
            }
        };
        Grid.SetColumn(cloudIcon, 0);
        cloudContainer.Children.Add(cloudIcon);

        // The BorderThickness leaves the left edge at 0, where the field meets the icon cell.
        var cloudCombo = new ComboboxControl
        {
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
            BorderThickness = new Thickness(0, 1, 1, 1),
            Name = "cloudComboBox",
            Margin = new Thickness(0),
            Foreground = Brushes.White
        };
        // Items come from CloudAnalysisRepositories. The selection binds two-way to
        // SelectedCloudAnalysisRepository, which OnInitialized reads to seed the displayed name.
        cloudCombo.Bind(ComboboxControl.ItemsProperty, new Avalonia.Data.Binding("CloudAnalysisRepositories"));
        cloudCombo.Bind(ComboboxControl.SelectedItemProperty, new Avalonia.Data.Binding("SelectedCloudAnalysisRepository") { Mode = Avalonia.Data.BindingMode.TwoWay });
        _cloudComboBox = cloudCombo;

        var cloudBorder = new Border
        {
            CornerRadius = new CornerRadius(0, 12, 12, 0),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground")
        };
        cloudBorder.Child = cloudCombo;
        Grid.SetColumn(cloudBorder, 2);
        cloudContainer.Children.Add(cloudBorder);
        root.Children.Add(cloudContainer);

        // The action row, at row 10, spanning 2 columns. The start button is left-aligned and at
        // least 120 pixels wide.
        var buttonContainer = new Grid
        {
            Margin = new Thickness(0, 18, 0, 0),
            [Grid.RowProperty] = 10,
            [Grid.ColumnSpanProperty] = 2
        };

        var startBtn = new Button
        {
            Classes = { "Once-ButtonGreen" },
            Height = 38,
            CornerRadius = new CornerRadius(12),
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(28, 0),
            Background = (IBrush?)Application.Current?.FindResource("OnceColor-GreenSelected"),
            MinWidth = 120
        };
        // The button caption is the GSStartButton label, fixed at build time.
        startBtn.Bind(ContentControl.ContentProperty, new Avalonia.Data.Binding
        {
            Source = Labels.GetLabel("GSStartButton")
        });
        // Runs CreateAnalysisCommand from the view model. Any enabling or disabling comes from
        // that command, not from the validation styling.
        startBtn.Bind(Button.CommandProperty, new Avalonia.Data.Binding("CreateAnalysisCommand"));

        buttonContainer.Children.Add(startBtn);
        root.Children.Add(buttonContainer);

        // Hooked last, after every field has been assigned. Avalonia raises Initialized after the
        // constructor, so the handler never sees a partly built tree.
        Initialized += OnInitialized;
    }

    /// <summary>
    /// Customises the cloud picker only when both the picker and the view model are present, then
    /// always calls SetUpValidation.
    /// </summary>
    private void OnInitialized(object? sender, EventArgs e)
    {
        if (_cloudComboBox is not null)
        {
            var vm = DataContext as NewLiveAnalysisViewModel;
            if (vm is not null)
            {
                // Rows in the picker's result list are rebuilt from this template, which matches
                // only AnalysisRepository items. Each row is a grid holding one text block with
                // the repository's GetName() value.
                _cloudComboBox.SrchResultList.ItemTemplate = new FuncDataTemplate<AnalysisRepository>((x, _) =>
                {
                    var g = new Grid
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Cursor = new Cursor(StandardCursorType.Hand),
                    };
                    // The row grid takes its Background from the templated parent, so hover and
                    // selection colours from the list item's styling show through.
                    g.Bind(Panel.BackgroundProperty, new Avalonia.Data.Binding("Background")
                    {
                        RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.TemplatedParent)
                    });
                    var txt = new TextBlock
                    {
                        Text = x.GetName(),
                        VerticalAlignment = VerticalAlignment.Center,
                        FontWeight = FontWeight.Normal,
                        Background = Brushes.Transparent,
                        Padding = new Thickness(10, 5, 10, 5)
                    };
                    // The binding source is the picker itself, not the item, so the picker's white
                    // Foreground colours every row. Black is used when the value cannot be
                    // resolved or is null.
                    txt.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding
                    {
                        Source = _cloudComboBox,
                        Path = "Foreground",
                        FallbackValue = Brushes.Black,
                        TargetNullValue = Brushes.Black
                    });
                    // The font size follows the templated parent, so rows match the list item's
                    // size.
                    txt.Bind(TextBlock.FontSizeProperty, new Avalonia.Data.Binding
                    {
                        RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.TemplatedParent),
                        Path = "FontSize"
                    });
                    g.Children.Add(txt);

                    g.Cursor = new Cursor(StandardCursorType.Hand);
                    return g;
                });

                // Shows the currently selected repository's name at start, or an empty string when
                // nothing is selected.
                _cloudComboBox.displayMemberValue.Text = vm.SelectedCloudAnalysisRepository?.GetName() ?? string.Empty;

                // Keeps the displayed name in step with later selections. See
                // SrchResultList_SelectionChanged.
                _cloudComboBox.SrchResultList.SelectionChanged += SrchResultList_SelectionChanged;
            }
        }

        // Runs even when the picker setup above was skipped, because SetUpValidation makes its own
        // DataContext check.
        SetUpValidation();
    }

    /// <summary>
    /// Applies each validity flag's current value at once, then reapplies it on every matching
    /// PropertyChanged. It returns without doing anything when DataContext is not this view model.
    /// </summary>
    private void SetUpValidation()
    {
        if (DataContext is not NewLiveAnalysisViewModel vm)
            return;

        // Takes a border, the property name to watch and a getter. It sets Error from the getter
        // now, and again whenever PropertyChanged names that property. For example, if
        // IsValidVideoFilepath is false at first, the path border gets Error; when the view model
        // later raises PropertyChanged for IsValidVideoFilepath with a true value, the class is
        // removed.
        Action<Border?, string, Func<bool>> wire = (border, propertyName, getValue) =>
        {
            // A null border is skipped quietly, with no subscription made.
            if (border is null)
                return;

            // Classes.Set adds the class when its argument is true and removes it when false. The
            // negation means an invalid value gives Error.
            border.Classes.Set("Error", !getValue());

            // Names are compared as strings built with nameof, so renaming a view model property
            // keeps the check and the getter in step. Change notifications for other properties
            // are ignored.
            vm.PropertyChanged += (s, args) =>
            {
                if (args.PropertyName == propertyName)
                    border.Classes.Set("Error", !getValue());
            };
        };

        // These three borders all watch IsInputValid, so the video source, link and description
        // fields turn red and clear together.
        wire(_videoSourceValidationBorder, nameof(vm.IsInputValid), () => vm.IsInputValid);
        wire(_linkInputValidationBorder, nameof(vm.IsInputValid), () => vm.IsInputValid);
        wire(_streamDescriptionValidationBorder, nameof(vm.IsInputValid), () => vm.IsInputValid);

        // Handled outside wire because wire accepts only a Border and this is a TextBox. The logic
        // is otherwise the same, keyed on IsValidAnalysisName.
        if (_txtAnalysisName is not null)
        {
            _txtAnalysisName.Classes.Set("Error", !vm.IsValidAnalysisName);
            vm.PropertyChanged += (s, args) =>
            {
                if (args.PropertyName == nameof(vm.IsValidAnalysisName))
                    _txtAnalysisName.Classes.Set("Error", !vm.IsValidAnalysisName);
            };
        }

        // Each remaining border watches its own flag. Each field therefore turns red only while
        // its own validity value is false.
        wire(_inputResolutionValidationBorder, nameof(vm.IsSelectedInputVideoCaptureDeviceCapability), () => vm.IsSelectedInputVideoCaptureDeviceCapability);
        wire(_audioCaptureValidationBorder, nameof(vm.IsValidAudioCaptureDevice), () => vm.IsValidAudioCaptureDevice);
        wire(_filepathValidationBorder, nameof(vm.IsValidVideoFilepath), () => vm.IsValidVideoFilepath);
        wire(_outputBitrateValidationBorder, nameof(vm.IsValidOutputVideoBitrate), () => vm.IsValidOutputVideoBitrate);
    }

    /// <summary>
    /// Reads the picker's SelectedItem, not the event arguments. When it is an AnalysisRepository,
    /// its name replaces the displayed text. A null or any other type leaves the text as it was.
    /// </summary>
    private void SrchResultList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_cloudComboBox is not null)
        {
            var selected = _cloudComboBox.SelectedItem as AnalysisRepository;
            if (selected is not null)
            {
                _cloudComboBox.displayMemberValue.Text = selected.GetName();
            }
        }
    }
}

/*
 * Builds the whole settings page in code rather than from markup. The constructor supplies a
 * default view model when none is set, builds the control tree, then attaches style and resource
 * includes and runs the post-initialization setup. ConstructControl stacks the sections in one
 * StackPanel inside a scroll viewer, with thin divider borders between them. It keeps references
 * in fields, and several sections, such as cloudShareLinks and availableSvgPathIcons, are added
 * here with no content. The licence section binds its key box and button label to the view model's
 * LicenceViewModel and chooses activate or deactivate only when clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Windows.LicenceActivation;

namespace Once.VideoAnalyser.UI.Views.Settings;

public partial class SettingsView : UserControl
{
    private ScrollViewer settingsContentScroll;
    private Border generalSettingsLicence;
    private Grid licenceKeyContainer;
    private Border warningBorder;
    private TextBox LicenceKeyTxt;
    private Border textSportType;
    private Border textActionConfiguration;
    private Border defaultLanguage;
    private Border cloudShareLinksBorderLine;
    private Border cloudShareLinks;
    private Border cloudStorage;
    private Border defaultPlaylists;
    private FieldMappingOptions fieldMappingOptions;
    private TextBlock fieldMappingOptionsInfoText;
    private Button automaticYtDlpInstallInstructionsBtn;
    private TextBlock machineIdValue;
    private TextBlock machineIdMsg;
    private Border applicationLogs;
    private StackPanel availableSvgPathIcons;

    public SettingsView()
    {
        // A SettingsViewModel is created only when no context is set. Bindings such as
        // LicenceViewModel.Token resolve against this object, and the licence button's click
        // handler does nothing unless it is a SettingsViewModel.
        if (DataContext == null)
            DataContext = new SettingsViewModel();

        ConstructControl();

        SetupStyles();

        SetupAfterInitialization();
    }

    private void SetupStyles()
    {
        // The base URI only gives each StyleInclude its context; every Source below is an absolute
        // avares URI.
        var uri = new Uri("avares://AlraLia/");

        Styles.Add(new StyleInclude(uri)
        {
            Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml")
        });

        Styles.Add(new StyleInclude(uri)
        {
            Source = new Uri("avares://AlraLia/Resources/WndMain/WndMainStyles.axaml")
        });

        // Styles added later take precedence over earlier ones with equal selectors, so the view
        // and licence-window styles can override the common and main-window ones.
        StyleInclude viewStyle = new StyleInclude(uri)
        {
            Source = new Uri("avares://AlraLia/Resources/Views/SettingsStyles.axaml")
        };
        Styles.Add(viewStyle);

        StyleInclude childWindowStyle = new StyleInclude(uri)
        {
            Source = new Uri("avares://AlraLia/Resources/WndLicenceActivation/WndLicenceActivationStyles.axaml")
        };
        Styles.Add(childWindowStyle);

        // Sets a white foreground on every TextBlock in this view that no more specific rule
        // reaches.
        Style textStyle = new Style(x => x.OfType<TextBlock>());

        textStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));

        Styles.Add(textStyle);

        // This selector is more specific than the plain TextBlock rule, so text inside tooltips
        // gets black instead of white.
        Style toolTipTextStyle = new Style(x => x.OfType<ToolTip>().Descendant().OfType<TextBlock>());

        toolTipTextStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.Black));

        Styles.Add(toolTipTextStyle);

        // Assigning Resources replaces the whole dictionary rather than adding to it, so it must
        // hold every resource the view needs. The nested merged dictionary brings in
        // CommonResources.
        Resources = new ResourceDictionary()
        {
            MergedDictionaries =
            {
                new ResourceDictionary()
                {
                    MergedDictionaries =
                    {
                        new ResourceInclude(new Uri("avares://AlraLia"))
                        {
                            Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml")
                        }
                    }
                }
            }
        };
    }

    #region Construction

    private Border CreateDivider()
    {
        // The brush comes from the application's resources, not this view's. With no current
        // application, or a key that is missing or not a brush, the cast yields null and the line
        // is not drawn.
        var borderLine = new Border()
        {
            BorderBrush = Application.Current?.FindResource("OnceColor-Disabled") as IBrush,
            BorderThickness = new Thickness(0, 0.5, 0, 0),
            BackgroundSizing = BackgroundSizing.InnerBorderEdge
        };
        // The 0.5 top thickness gives a hairline across the full width and no other edges.
        return borderLine;
    }

    /// <summary>
    /// The licence block: the key field bound to the licence view model's Token, one button that
    /// activates or deactivates as the other licence windows do, and the warning border.
    /// </summary>
    private Grid CreateLicenceSection()
    {
        // Row 0 holds the title, row 1 the key field and button, and row 2 the warning border.
        var section = new Grid() { Margin = new Thickness(25, 20, 25, 20), RowDefinitions = new RowDefinitions("Auto, Auto, Auto") };
        section.Children.Add(new TextBlock()
        {
            Text = Labels.GetLabel("LicenceActivation_EnterLicenceTitle"),
            FontSize = 14,
            FontWeight = FontWeight.Bold
        });

        // The star column lets the key box take the remaining width while the button keeps its
        // natural size.
        licenceKeyContainer = new Grid() { [Grid.RowProperty] = 1, Margin = new Thickness(0, 10, 0, 0), ColumnDefinitions = new ColumnDefinitions("*, Auto") };
        section.Children.Add(licenceKeyContainer);

        // A MaxLength of 0 means Avalonia applies no length limit. The two-way binding writes each
        // edit back to Token, so the activate command sees the key as typed.
        LicenceKeyTxt = new TextBox()
        {
            Name = "LicenceKeyTxt",
            Classes = { "Once-TextboxDark", "Once-Textbox" },
            MaxLength = 0,
            Watermark = "XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX",
            [!TextBox.TextProperty] = new Binding("LicenceViewModel.Token") { Mode = BindingMode.TwoWay }
        };
        WindowLicenceActivation.EnableSafePaste(LicenceKeyTxt);
        licenceKeyContainer.Children.Add(LicenceKeyTxt);

        // The button follows IsLicenceActive: an active licence is deactivated, otherwise the key
        // in the field is activated.
        var licenceButton = new Button()
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(10, 0, 0, 0),
            Classes = { "Once-ButtonGreenBorder" },
            [!ContentProperty] = new Binding("LicenceViewModel.IsLicenceActive")
            {
                Converter = new FuncValueConverter<bool, string>(active => Labels.GetLabel(active ? "StartDeactivate" : "StartActivate"))
            }
        };
        // The handler reads IsLicenceActive at click time instead of trusting the label, so it
        // always acts on the current state.
        licenceButton.Click += (s, e) =>
        {
            if (DataContext is not SettingsViewModel vm)
                return;
            var command = vm.LicenceViewModel.IsLicenceActive ? vm.LicenceViewModel.DeactivateLicenceCommand : vm.LicenceViewModel.ActivateLicenceCommand;
            // A command that reports it cannot run is skipped without any message.
            if (command.CanExecute(null))
                command.Execute(null);
        };
        licenceKeyContainer.Children.Add(licenceButton);

        // The warning border is added empty in row 2. The field is kept so its content can be set
        // outside this method.
        warningBorder = new Border() { [Grid.RowProperty] = 2, Margin = new Thickness(0, 10, 0, 0) };
        section.Children.Add(warningBorder);

        return section;
    }

    private void ConstructControl()
    {
        Grid rootGrid = new Grid()
        {
            Background = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush,
            Focusable = true,
            ColumnDefinitions = new ColumnDefinitions("*"),
            MinWidth = 500
        };

        // AllowAutoHide is off, so the scroll bar stays visible instead of collapsing when idle.
        ScrollViewer scroll = new ScrollViewer() { AllowAutoHide = false, [Grid.ColumnProperty] = 0 };
        settingsContentScroll = scroll;
        rootGrid.Children.Add(scroll);

        Grid grid = new Grid();
        scroll.Content = grid;

        // The side margins of 50 inset the rounded grey panel from the darker root background.
        // Stretch lets the panel widen with the view.
        Border mainBorder = new Border()
        {
            CornerRadius = new CornerRadius(10),
            Background = Application.Current?.FindResource("OnceColor-Grey") as IBrush,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(50, 30, 50, 50)
        };
        grid.Children.Add(mainBorder);

        StackPanel sp = new StackPanel();
        mainBorder.Child = sp;

        // Only the top corners are rounded, matching the panel's top edge.
        generalSettingsLicence = new Border() { CornerRadius = new CornerRadius(10, 10, 0, 0), Margin = new Thickness(0, 2, 0, 2) };
        sp.Children.Add(generalSettingsLicence);

        Grid licenseGrid = CreateLicenceSection();
        generalSettingsLicence.Child = licenseGrid;
        sp.Children.Add(CreateDivider());

        // CreateLicenceInfoSection receives this three-row grid directly, and
        // CreateUserInfoSection below gets a four-row one.
        Grid licenseInfo = new Grid() { Margin = new Thickness(25, 20, 0, 20), RowDefinitions = new RowDefinitions("*, *, *") };
        sp.Children.Add(licenseInfo);
        CreateLicenceInfoSection(licenseInfo);
        sp.Children.Add(CreateDivider());

        Grid userInfo = new Grid() { Margin = new Thickness(25, 20, 0, 20), RowDefinitions = new RowDefinitions("*, *, *, *") };
        sp.Children.Add(userInfo);
        CreateUserInfoSection(userInfo);
        sp.Children.Add(CreateDivider());

        // The field is assigned before CreateSportTypeSection runs. That call takes no argument,
        // so any content it adds to this border must go through the field.
        textSportType = new Border() { Margin = new Thickness(0, 2, 0, 2) };
        sp.Children.Add(textSportType);
        CreateSportTypeSection();
        sp.Children.Add(CreateDivider());

        // The same order applies to the action configuration border and CreateTemplateSection.
        textActionConfiguration = new Border() { Margin = new Thickness(0, 2, 0, 2) };
        sp.Children.Add(textActionConfiguration);

        CreateTemplateSection();
        sp.Children.Add(CreateDivider());

        defaultLanguage = new Border() { Margin = new Thickness(0, 2, 0, 2), CornerRadius = new CornerRadius(0, 0, 10, 10) };
        sp.Children.Add(defaultLanguage);

        CreateLanguageSection();
        sp.Children.Add(CreateDivider());


        var interfaceSettings = new Border() { Margin = new Thickness(0, 2, 0, 2) };
        sp.Children.Add(interfaceSettings);
        CreateInterfaceSection(interfaceSettings);
        sp.Children.Add(CreateDivider());

        // Opens the tutorial slides.
        var showHelpBtn = new TextBlock()
        {
            Margin = new Thickness(25, 20, 0, 20),
            Text = Labels.GetLabel("SettingsView_ShowTutorial"),
            FontWeight = FontWeight.Bold,
            TextDecorations = TextDecorations.Underline,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        // A TextBlock styled as a link acts as the button. It reacts to PointerPressed because a
        // TextBlock raises no Click event.
        showHelpBtn.PointerPressed += ShowHelpBtn_PointerPressed;
        sp.Children.Add(showHelpBtn);
        sp.Children.Add(CreateDivider());

        var hotkeysSection = new Border() { Margin = new Thickness(0, 2, 0, 2) };
        sp.Children.Add(hotkeysSection);
        CreateHotkeySection(hotkeysSection);
        sp.Children.Add(CreateDivider());

        var livetranscriptionSection = new Border() { Margin = new Thickness(0, 2, 0, 2) };
        sp.Children.Add(livetranscriptionSection);
        CreateLiveAnalysisSection(livetranscriptionSection);
        sp.Children.Add(CreateDivider());

        var fieldMappingSection = new Border() { Margin = new Thickness(0, 2, 0, 2) };
        sp.Children.Add(fieldMappingSection);
        CreateFieldMappingSection(fieldMappingSection);

        // This divider is kept in a field, unlike the others, so it can be handled together with
        // the cloud share links border that follows it.
        cloudShareLinksBorderLine = CreateDivider();
        sp.Children.Add(cloudShareLinksBorderLine);


        cloudShareLinks = new Border() { Margin = new Thickness(0, 2, 0, 2), CornerRadius = new CornerRadius(0, 0, 10, 10) };
        sp.Children.Add(cloudShareLinks);
        sp.Children.Add(CreateDivider());

        cloudStorage = new Border() { Margin = new Thickness(0, 2, 0, 2), CornerRadius = new CornerRadius(0, 0, 10, 10) };
        sp.Children.Add(cloudStorage);

        ConstructCloudStorage();
        sp.Children.Add(CreateDivider());
        sp.Children.Add(CreateDivider());

        // This section sets its own grey background, and its content is built by
        // DefaultPlaylistsGrid before the border joins the panel.
        defaultPlaylists = new Border()
        {
            Margin = new Thickness(0, 2, 0, 2),
            CornerRadius = new CornerRadius(0, 0, 10, 10),
            Background = Application.Current?.FindResource("OnceColor-Grey") as IBrush
        };
        defaultPlaylists.Child = DefaultPlaylistsGrid();
        sp.Children.Add(defaultPlaylists);
        sp.Children.Add(CreateDivider());

        var ytDLPsection = new Border() { Margin = new Thickness(0, 2, 0, 2) };
        sp.Children.Add(ytDLPsection);
        CreateYTDLPSection(ytDLPsection);
        sp.Children.Add(CreateDivider());

        applicationLogs = new Border() { Margin = new Thickness(0, 2, 0, 2), CornerRadius = new CornerRadius(0, 0, 10, 10) };
        sp.Children.Add(applicationLogs);
        CreateApplicationLogsSection(applicationLogs);
        sp.Children.Add(CreateDivider());

        // The icon panel is the last child and starts empty.
        availableSvgPathIcons = new StackPanel();
        sp.Children.Add(availableSvgPathIcons);

        // Content is set only after the tree is complete, so the view shows the finished layout in
        // one step.
        Content = rootGrid;
    }

    #endregion
}

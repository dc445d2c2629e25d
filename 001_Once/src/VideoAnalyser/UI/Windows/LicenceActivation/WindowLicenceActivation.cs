/*
 * Builds a licence-activation window entirely in code, creating its layout once a
 * WndLicenceActivationViewModel becomes its DataContext; the constructor subscribes first and then
 * assigns one, so the build runs at once. ConstructControl sizes a border from the current screen
 * and fills it with two panels side by side: instructions with a click-to-copy machine ID, and a
 * form with the licence key box, a sport selector and activate and buy buttons, all bound to the
 * view model or calling its commands. Pasted key text, whether from the text box's own paste or
 * from the paste button, passes through SanitizeLicenceInputText first. A left-button press that
 * no child handles starts a window drag.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Styling;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Windows.LicenceActivation;
public class WindowLicenceActivation : Window
{
    /// <summary>
    /// Forwards to the view model's OnClose delegate. Reading gives null, and writing is ignored,
    /// while vm is null; the constructor sets vm, so in practice it holds the current view model.
    /// </summary>
    public Action<string> OnClose
    {
        get
        {
            return vm?.OnClose;
        }

        set
        {
            if (vm != null)
            {
                vm.OnClose = value;
            }
        }
    }

    /// <summary>
    /// Current view model. The constructor sets it, and the DataContextChanged handler replaces it.
    /// All bindings below use it as an explicit Source rather than relying on DataContext
    /// inheritance.
    /// </summary>
    private WndLicenceActivationViewModel vm;
    /// <summary>
    /// Kept so PasteText can edit the key box after construction; assigned in CreateLicenceKeyGrid.
    /// </summary>
    private TextBox licenkeyInput;
    /// <summary>
    /// Confirmation text next to the machine ID, shown briefly after a click copies the ID.
    /// </summary>
    private TextBlock machineIdCopyMsg;
    private Border backgroundBorder;

    /// <summary>
    /// Window background image. SetupWindow sets it to UniformToFill stretch, so it covers the
    /// whole maximised window and is cropped rather than distorted.
    /// </summary>
    private readonly ImageBrush imageBrush = new(new Bitmap(AssetLoader.Open(new Uri("avares://AlraLia/Resources/Common/Icons/wndlicence-background.png"))));

    /// <summary>
    /// Subscription must come before the DataContext assignment below; otherwise the first change
    /// would not be observed and the window would stay empty. Any later assignment of a view model
    /// rebuilds the whole window content.
    /// </summary>
    public WindowLicenceActivation()
    {
        DataContextChanged += (s, e) =>
        {
            if (DataContext is WndLicenceActivationViewModel)
            {
                // The same instance the constructor created on the first call, so vm and
                // DataContext agree before ConstructWindow reads vm's commands.
                vm = DataContext as WndLicenceActivationViewModel;
                ConstructWindow();
            }
        }; 

        vm = new WndLicenceActivationViewModel();
        DataContext = vm;
    }

    /// <summary>
    /// Window properties are set before the control tree is built, and the shared resources and
    /// styles are merged at the end of ConstructControl.
    /// </summary>
    private void ConstructWindow()
    {
        SetupWindow();
        ConstructControl();
    }

    private void ConstructControl()
    {
        // Sizing depends on the screen this window is on; before the window is shown the primary
        // screen is used instead. The border is kept between 50% and 80% of the working
        // area.
        var screen = this.Screens.ScreenFromTopLevel(TopLevel.GetTopLevel(this)) ?? this.Screens.Primary;
        // Worked example: a 1920×1040 working area gives a border that may range from 960×520 up
        // to 1536×832.
        var workingArea = screen.WorkingArea;

        backgroundBorder = new Border
        {
            MaxHeight = workingArea.Height * 0.8,
            MaxWidth = workingArea.Width * 0.8,

            MinWidth = workingArea.Width * 0.5,
            MinHeight = workingArea.Height * 0.5,

            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            
            CornerRadius = new CornerRadius(0, 0, 64, 64),
        };

        // The main grid has a single star row and a 20-pixel margin; the content grid sits in row
        // 0 and is centred in it.
        var mainGrid = ConstructMainGrid();

        mainGrid.Children.Add(ConstructContent());

        backgroundBorder.Child = mainGrid;

        Content = backgroundBorder;

        SetupStyles();
    }

    private Grid ConstructMainGrid()
    {
        var mainGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("*"),
            Margin = new Thickness(20),
            Background = Brushes.Transparent,
        };

        return mainGrid;
    }

    private Grid ConstructContent()
    {
        // Two Auto columns size to their fixed-width borders: 340 for instructions and 570 for the
        // activation form, with a 2-pixel gap set by the second border's left margin.
        var rootGrid = new Grid
        {
            [Grid.RowProperty] = 0,

            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
        };

        var instructionsBorder = new Border
        {
            [Grid.ColumnProperty] = 0,

            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,

            Background = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush,
            CornerRadius = new CornerRadius(49),
            Width = 340,
        };
        instructionsBorder.Child = InstructionsBorderContent();
        rootGrid.Children.Add(instructionsBorder);

        var licenceActivationBorder = new Border
        {
            [Grid.ColumnProperty] = 1,

            Margin = new Thickness(2, 0, 0, 0),
            Width = 570,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
  
            Background = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush,
            CornerRadius = new CornerRadius(49),
        };
        licenceActivationBorder.Child = LicenceActivationBorderContent();
        rootGrid.Children.Add(licenceActivationBorder);

        return rootGrid;
    }

    private Grid LicenceActivationBorderContent()
    {
        // Row 0 holds the logo, and rows 1–3 are claimed by the key, sport and button grids, which
        // set their own Grid.Row values in their factory methods.
        var rootGrid = new Grid
        {
            Margin = new Thickness(35, 40, 35, 40),
            RowDefinitions = new RowDefinitions("Auto,*,*,*"),
        };

        rootGrid.Children.Add(new Image
        {
            [Grid.RowProperty] = 0,

            Source = StringToIImageResolver.Resolve("avares://AlraLia/Resources/Common/Icons/app-logo-once-darkgrey.png"),
            Width = 98,
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        });

        rootGrid.Children.Add(CreateLicenceKeyGrid());

        rootGrid.Children.Add(CreateDefaultSportGrid());

        rootGrid.Children.Add(CreateActivationButtonsGrid());

        return rootGrid;
    }

    private Grid CreateActivationButtonsGrid()
    {
        // Sits in the last row, bottom-aligned, so the buttons stay at the foot of the form when
        // the star rows grow.
        var activationButtonsGrid = new Grid()
        {
            [Grid.RowProperty] = 3,

            Margin = new Thickness(0, 40, 0, 0),
            Background = Brushes.Transparent,
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,

        };

        // The activate button runs vm.ActivateLicenceCommand; the button's own enabled state
        // follows whatever that command reports.
        var activateButton = new Button
        {
            [Grid.ColumnProperty] = 0,
            CornerRadius = new CornerRadius(7),
            Height = 40,
            MinWidth = 160,
            Content = Localization.Labels.GetLabel("StartActivate"),
            Command = vm.ActivateLicenceCommand,
            Cursor = new Cursor(StandardCursorType.Hand),
            FontSize = 12,
            Foreground = Brushes.White,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            Background = Application.Current?.FindResource("OnceColor-GreenSelected") as IBrush,
        };

        // The three styles here give the button a green background at rest and a darker green on
        // hover. Two of them target the ContentPresenter inside the button template, where the
        // theme paints the background, so they override the theme's own hover colour rather than
        // only the button's Background.
        activateButton.Styles.Add(new Style(x => x
            .OfType<Button>()
            .Class(":pointerover")
            .Template()
            .OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(BackgroundProperty, Application.Current?.FindResource("OnceColor-GreenDark") as IBrush),
                new Setter(ForegroundProperty, Brushes.White)
            }
        });

        activateButton.Styles.Add(new Style(x => x
            .OfType<Button>()
            .Class(":pointerover"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, Application.Current?.FindResource("OnceColor-GreenDark") as IBrush),
                new Setter(ForegroundProperty, Brushes.White)
            }
        });

        // Resting style for the template's presenter. It captures activateButton.Background at
        // this point, the selected-green brush assigned above, and animates background changes
        // over 150 ms, so hover enters and leaves with a fade.
        activateButton.Styles.Add(new Style(x => x
            .OfType<Button>()
            .Template()
            .OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(BackgroundProperty, activateButton.Background),
                new Setter(ForegroundProperty, Brushes.White),
                new Setter(TransitionsProperty, new Transitions
                {
                    new BrushTransition
                    {
                        Property = BackgroundProperty,
                        Duration = TimeSpan.FromMilliseconds(150),
                        Easing = new CubicEaseInOut()
                    }
                })
            }
        });

        activationButtonsGrid.Children.Add(activateButton);

        // Uses the Once-ButtonWhite class, which is resolved from the styles merged in
        // SetupStyles; the button runs vm.OpenLicencingUrlCommand.
        var buyLicenceButton = new Button
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(16, 0, 0, 0),
            CornerRadius = new CornerRadius(7),

            Classes = { "Once-ButtonWhite" },

            Height = 40,
            MinWidth = 116,
            Content = Localization.Labels.GetLabel("StartBuy"),
            Command = vm.OpenLicencingUrlCommand,
            Cursor = new Cursor(StandardCursorType.Hand),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.Black,
        };

        activationButtonsGrid.Children.Add(buyLicenceButton);

        return activationButtonsGrid;
    }

    private Grid CreateDefaultSportGrid()
    {
        var defaultSportGrid = new Grid
        {
            [Grid.RowProperty] = 2,

            Margin = new Thickness(0, 30, 0, 0),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };

        defaultSportGrid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 0,
            Text = Labels.GetLabel("SettingsView_Licence_DefaultSportTitle"),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
        });

        // Items and the selected item are bound to the view model's SportTypes and
        // SelectedSportType. Vm_OnClose closes the window only after a selection exists here.
        var comboBox = new ComboboxControl
        {
            [Grid.RowProperty] = 1,

            Margin = new Thickness(0, 14, 0, 0),
            ItemInnerMargin = new Thickness(16, 0, 0, 0),
            Height = 44,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,

            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,

            Background = Brushes.Black,
            DisplayMember = "Name",
            IconDisplayMember = "ImageKeyForSport",
            HintText = Localization.Labels.GetLabel("StartFormDefaultSportType"),
            [!ComboboxControl.ItemsProperty] = new Avalonia.Data.Binding("SportTypes")
            {
                Source = vm
            },
            [!ComboboxControl.SelectedItemProperty] = new Avalonia.Data.Binding("SelectedSportType")
            {
                Source = vm,
            },
            CornerRadius = new CornerRadius(13),
            PopupBackground = Brushes.Black,
            HighlightBackground = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush,
        };

        defaultSportGrid.Children.Add(comboBox);

        return defaultSportGrid;
    }

    private Grid CreateLicenceKeyGrid()
    {
        // Three Auto rows: title, input border, and the warning border, which collapses when
        // hidden.
        var licenceGrid = new Grid
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(0, 30, 0, 0),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        };

        licenceGrid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 0,
            Text = Localization.Labels.GetLabel("LicenceActivation_EnterLicenceTitle"),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var licenseInputBorder = new Border
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(0, 14, 0, 0),
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brushes.Black,
            CornerRadius = new CornerRadius(13),
            Height = 44,
            IsHitTestVisible = true,
        };

        // Columns are key icon, text box and paste button; the star middle column lets the text
        // box take whatever width the icon and button leave.
        var parentGrid = new Grid()
        {
            Margin = new Thickness(0),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Background = Brushes.Transparent,
            IsHitTestVisible = true,
        };
        licenseInputBorder.Child = parentGrid;

        parentGrid.Children.Add(new Image
        {
            [Grid.ColumnProperty] = 0,
            Source = StringToIImageResolver.Resolve("KeyIcon|OnceColor-GreyLight"),
            Width = 16,
            Height = 16,
            Margin = new Thickness(16, 0, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        // Text binds to the view model's Token. TextBox text binds two-way by default, so typing
        // and both paste paths, which assign Text, update Token.
        licenkeyInput = new TextBox
        {
            [Grid.ColumnProperty] = 1,
            
            Name = "LicenceKeyTxt",

            Classes = { "Once-Textbox", "Once-LicenceKeyTextbox" },

            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,

            Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
            Background = Brushes.Transparent,
            Watermark = "XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX",
            MaxLength = 0, // Remove input limit
            [!TextBox.TextProperty] = new Avalonia.Data.Binding("Token")
            {
                Source = vm,
            },
            IsHitTestVisible = true,
            CornerRadius = new CornerRadius(0),
            CaretBrush = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
        };

        // Route the control's own paste through SanitizeLicenceInputText so that
        // invisible clipboard characters are stripped before insertion.
        EnableSafePaste(licenkeyInput);

        parentGrid.Children.Add(licenkeyInput);

        var pasteButton = new Button
        {
            [Grid.ColumnProperty] = 2,
            MinWidth = 10,
            Height = 38,
            Margin = new Thickness(3),
            CornerRadius = new CornerRadius(11),
            
            Classes = { "Once-ButtonHoverText" },

            Background = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush,
            Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
            Content = Localization.Labels.GetLabel("LicenceActivation_PasteKey"),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Explicit paste button; unlike the control's own paste, it also clears the clipboard
        // after inserting.
        pasteButton.Click += PasteText;

        parentGrid.Children.Add(pasteButton);

        licenceGrid.Children.Add(licenseInputBorder);

        // Shown only while the view model's IsWarningMessageVisible is true, and displays its
        // WarningMessage wrapped in red.
        var warningMessageBorder = new Border
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(0, 10, 0, 0),
            Background = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush,
            CornerRadius = new CornerRadius(13),
            Padding = new Thickness(16, 10),
            [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsWarningMessageVisible")
            {
                Source = vm
            },
            Child = new TextBlock
            {
                [!TextBox.TextProperty] = new Avalonia.Data.Binding("WarningMessage")
                {
                    Source = vm
                },
                FontSize = 20,
                Foreground = Brushes.Red,
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
            }
        };

        licenceGrid.Children.Add(warningMessageBorder);

        return licenceGrid;
    }

    private Grid InstructionsBorderContent()
    {
        // Rows: title, two star rows for the explanation lines, machine ID row, and the
        // account-management button at the bottom.
        var rootGrid = new Grid
        {
            Margin = new Thickness(35, 40, 35, 40),
            RowDefinitions = new RowDefinitions("Auto,*,*,Auto,Auto"),
        };

        rootGrid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 0,
            Text = Localization.Labels.GetLabel("LicenceActivation_ExplanationTitle"),
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        });

        rootGrid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(0, 30, 0, 0),
            Text = Localization.Labels.GetLabel("LicenceActivation_Explanation_Line1"),
            FontSize = 14,
            FontWeight = FontWeight.Normal,
            Foreground = Brushes.White,
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        });

        rootGrid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(0, 30, 0, 0),
            Text = Localization.Labels.GetLabel("LicenceActivation_Explanation_Line2"),
            FontSize = 14,
            FontWeight = FontWeight.Normal,
            Foreground = Brushes.White,
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var machineIdGrid = new StackPanel
        {
            [Grid.RowProperty] = 3,
            Margin = new Thickness(0, 30, 0, 0),
            Orientation = Orientation.Horizontal,
        };

        machineIdGrid.Children.Add(new TextBlock
        {
            Text = Localization.Labels.GetLabel("SettingsView_Licence_MachineId") + ":",
            FontSize = 14,
            FontWeight = FontWeight.Normal,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Shows MachineId as text with FullMachineId as its tooltip; clicking copies the full ID,
        // not the shown text.
        var machineIdValue = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            Cursor = new Cursor(StandardCursorType.Hand),
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("MachineId")
            {
                Source = vm,
            },
            [!ToolTip.TipProperty] = new Avalonia.Data.Binding("FullMachineId")
            {
                Source = vm,
            },
        };
        // The handler marks the press handled, so clicking the ID does not also reach the window's
        // OnDragWindow.
        machineIdValue.PointerPressed += MachineIdValue_PointerPressed;

        machineIdGrid.Children.Add(machineIdValue);

        // Starts hidden; MachineIdValue_PointerPressed shows it for three seconds after a copy.
        machineIdCopyMsg = new TextBlock
        {
            IsVisible = false,
            Margin = new Thickness(8, 0, 0, 0),
            FontSize = 12,
            Foreground = Application.Current?.FindResource("OnceColor-Green") as IBrush,
            Text = Localization.Labels.GetLabel("SettingsView_Licence_CopyLicenceKeyMessage"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        machineIdGrid.Children.Add(machineIdCopyMsg);

        rootGrid.Children.Add(machineIdGrid);

        var openAccountManagementLinksButton = new Button
        {
            [Grid.RowProperty] = 4,

            Margin = new Thickness(0, 40, 0, 0),

            Content = Localization.Labels.GetLabel("WndLicenceActivationView_Button_BtnAccountManagement"),
            MinWidth = 140,
            FontSize = 14,
            Foreground = Brushes.Black,
            FontWeight = FontWeight.SemiBold,
            Height = 40,

            Classes = { "Once-ButtonWhite" },

            CornerRadius = new CornerRadius(7),

            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,

            Command = vm.OpenAccountManagmentUrlCommand,
        };

        rootGrid.Children.Add(openAccountManagementLinksButton);

        return rootGrid;
    }

    private void SetupWindow()
    {
        // Gives the window its own name scope so that names set on it and its controls, such as
        // LicenceKeyTxt, are registered in this window.
        NameScope.SetNameScope(this, new NameScope());

        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SystemDecorations = WindowDecorations.Full;
        // With both SizeToContent and a maximised state set, the maximised state governs the first
        // show; the border's min and max limits from ConstructControl bound the content either
        // way.
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = true;
        Background = imageBrush;
        // Requests a transparent window surface; the image brush still fills the background.
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        UseLayoutRounding = true;
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.HighQuality);
        imageBrush.Stretch = Stretch.UniformToFill;
        WindowState = WindowState.Maximized;
        Name = "userControl";
        Title = string.Format("{0} (v{1})", "Contoso Sport Analyser", "4.11.7");

        // Every pointer press that no child marks as handled reaches OnDragWindow.
        PointerPressed += OnDragWindow;
    }

    /// <summary>
    /// Replaces the window's Resources with a dictionary merging the common resources, then adds
    /// the common styles. Brushes and classes defined there therefore apply to every control in
    /// this window.
    /// </summary>
    private void SetupStyles()
    {
        Resources = new ResourceDictionary
        {
            MergedDictionaries =
            {
                new ResourceInclude(new Uri("avares://AlraLia"))
                {
                    Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml")
                }
            }
        };

        Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
        {
            Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml")
        });
    }

    /// <summary>
    /// Toggles between maximised and normal; from minimised it goes to maximised.
    /// </summary>
    private void MaximizeButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (WindowState != WindowState.Maximized)
        {
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowState = WindowState.Normal;
        }
    }

    /// <summary>
    /// Minimises the window and does nothing when it is already minimised.
    /// </summary>
    private void MinimizeButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (WindowState != WindowState.Minimized)
        {
            WindowState = WindowState.Minimized;
        }
    }

    private void OnDragWindow(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a drag, so right and middle presses still reach the window
        // without moving it.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            this.BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// Adds Vm_OnClose to the new view model's OnClose multicast delegate, alongside anything
    /// already assigned through the OnClose property.
    /// </summary>
    private void WindowLicenceActivation_DataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is WndLicenceActivationViewModel)
        {
            (DataContext as WndLicenceActivationViewModel).OnClose += Vm_OnClose;
        }
    }

    /// <summary>
    /// Closes the window only when a sport type has been chosen; otherwise the close request is
    /// ignored and the window stays open. The string argument is not used.
    /// </summary>
    private void Vm_OnClose(string obj)
    {
        var vm = DataContext as WndLicenceActivationViewModel;

        if (vm != null)
        {
            if (vm.SelectedSportType != null)
            {
                Close();
            }
        }
    }

    /// <summary>
    /// Marks Space as handled so it never reaches the input it is attached to.
    /// </summary>
    private void PhoneNumberInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Preselects the country whose Name equals the user's country. With no match, or an empty
    /// list, FirstOrDefault leaves SelectedCountry null.
    /// </summary>
    private void WndLicenceActivation_Opened(object sender, EventArgs e)
    {
        ((WndLicenceActivationViewModel)((StyledElement)sender).DataContext).SelectedCountry =
        ((WndLicenceActivationViewModel)((StyledElement)sender).DataContext).Countries.Where(
            x => x.Name == VideoAnalyserApplication.UserBaseManager.UserCountry)
            .FirstOrDefault();
    }

    private void WndLicenceActivation_LostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var focusedElement = FocusManager.GetFocusedElement();
    }

    // Line breaks and zero-width / byte-order-mark characters that can come along
    // with a copied licence key and are removed before the key is inserted.
    private static readonly char[] LicenceInputStrippedCharacters =
    {
        '\r', '\n', '\u0085', '\u2028', '\u2029',
        '\uFEFF', '\u200B', '\u200C', '\u200D', '\u2060',
    };

    private static string SanitizeLicenceInputText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // A linear scan of the ten-entry array for each input character.
            if (Array.IndexOf(LicenceInputStrippedCharacters, c) >= 0)
            {
                continue;
            }

            builder.Append(c);
        }

        return builder.ToString();
    }

    // Replaces the text box's own clipboard paste with a sanitised insert
    // that replaces the current selection.
    public static void EnableSafePaste(TextBox textBox)
    {
        // The handler is an async lambda, so only the code before the first await runs while the
        // event is raised. e.Handled is therefore set first, which stops the text box's built-in
        // paste from also inserting the raw clipboard text.
        textBox.PastingFromClipboard += async (sender, e) =>
        {
            if (sender is not TextBox box)
            {
                return;
            }

            e.Handled = true;

            try
            {
                var clipboard = TopLevel.GetTopLevel(box)?.Clipboard;
                // A missing clipboard or null text becomes empty after sanitising, and the early
                // return below then leaves the box untouched.
                var text = SanitizeLicenceInputText(
                    clipboard == null ? null! : await clipboard.TryGetTextAsync() ?? null!);

                if (string.IsNullOrEmpty(text))
                {
                    return;
                }

                // The selection may run backwards, with end before start, so the smaller index is
                // the start and the distance is the length. Example: Text "ABCDEF" with
                // SelectionStart 4 and SelectionEnd 2 gives start 2 and length 2, so pasting "xy"
                // yields "ABxyEF" with the caret at 4.
                var selectionStart = Math.Min(box.SelectionStart, box.SelectionEnd);
                var selectionLength = Math.Abs(box.SelectionEnd - box.SelectionStart);
                var original = box.Text ?? string.Empty;
                // The two clamps keep Remove and Insert in range if the selection indices point
                // past the current text.
                if (selectionStart > original.Length)
                {
                    selectionStart = original.Length;
                }

                if (selectionStart + selectionLength > original.Length)
                {
                    selectionLength = original.Length - selectionStart;
                }

                // Assigning Text updates the view model's Token through the two-way binding.
                box.Text = original
                    .Remove(selectionStart, selectionLength)
                    .Insert(selectionStart, text);
                box.CaretIndex = selectionStart + text.Length;
            }
            catch
            {
                // Leave clipboard/TextBox unchanged if paste fails.
            }
        };
    }

    /// <summary>
    /// The method is async void, so its exceptions cannot reach the caller; the catch keeps a
    /// clipboard failure from propagating.
    /// </summary>
    private async void MachineIdValue_PointerPressed(
        object sender, PointerPressedEventArgs e)
    {
        e.Handled = true;

        // Reads the full ID from the view model at click time; returns quietly when there is no
        // view model or the ID is empty.
        var fullMachineId = vm?.GetFullMachineId();
        if (string.IsNullOrEmpty(fullMachineId))
        {
            return;
        }

        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(fullMachineId);
            }

            machineIdCopyMsg.IsVisible = true;
            // The confirmation message disappears after three seconds.
            await Task.Delay(3000);
            machineIdCopyMsg.IsVisible = false;
        }
        catch
        {
            // Leave clipboard unchanged if it fails.
        }
    }

    /// <summary>
    /// Handler for the paste button. It reads the clipboard text, sanitises it, replaces the
    /// current selection with it, moves the caret to the end of the inserted text, then clears the
    /// clipboard.
    /// </summary>
    private async void PasteText(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // Falls back to a completed null result when the top level cannot be found, so the
            // await always has a task.
            var raw = await (TopLevel.GetTopLevel(this)?.Clipboard.TryGetTextAsync() ?? Task.FromResult<string>(null));

            // Emptiness is checked on the raw text. Text made only of stripped characters still
            // passes, removes the selection, inserts nothing and clears the clipboard.
            if (!string.IsNullOrEmpty(raw) && licenkeyInput != null)
            {
                var text = SanitizeLicenceInputText(raw);
                // Same normalisation as in EnableSafePaste: the smaller index is the start and the
                // absolute distance is the length, whichever way the selection was made.
                var selectionStart = Math.Min(licenkeyInput.SelectionStart, licenkeyInput.SelectionEnd);
                var selectionLength = Math.Abs(licenkeyInput.SelectionEnd - licenkeyInput.SelectionStart);

                if (selectionLength >= 0 && licenkeyInput.Text != null)
                {
                    licenkeyInput.Text = licenkeyInput.Text.Remove(selectionStart, selectionLength);
                }

                // A null Text is possible only if nothing was removed above; in that case the
                // sanitised text becomes the whole content.
                if (licenkeyInput.Text == null)
                {
                    licenkeyInput.Text = text;
                }
                else
                {
                    licenkeyInput.Text = licenkeyInput.Text.Insert(selectionStart, text);
                }

                // Example: Text "ABCD" with the caret at 2 and no selection, pasting "XY", gives
                // "ABXYCD" with the caret at 4.
                licenkeyInput.CaretIndex = selectionStart + text.Length;

                // Clear clipboard after pasting
                await (TopLevel.GetTopLevel(this)?.Clipboard.ClearAsync() ?? Task.CompletedTask);
            }
        }
        catch
        {
            // Handle any clipboard access errors silently
        }
    }
}

/*
 * Builds a settings panel for choosing a terrain type, a field width and height, and a distance
 * unit, and stores the choices through AppSettings. The constructor first builds the controls,
 * then styles them and wires their handlers; the Loaded handler then restores the saved terrain
 * and size, or falls back to the first terrain's defaults. The NumericUpDown controls hold values
 * after AppSettings.ConvertToUnit, and FieldWidth and FieldHeight pass them back through
 * ConvertFromUnit, so callers get the converted numbers. Each terrain implementation supplies
 * default sizes, min/max limits and whether the size can be edited. The text under each input
 * shows the allowed range and turns parts of it red when the value is out of range. Terrain, unit
 * and size changes raise ValueChanged, and SaveCurrentSetting writes the state only when
 * ValidateData finds no problem.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Once.VideoAnalyser.Infrastructure;
using System;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// The grid is laid out as follows: row 0 holds the labels, row 1 the inputs, and row 2 an image
/// and a range text that share one cell. Column 0 is width, column 1 is height, column 2 holds the
/// terrain selector over the unit buttons, and column 3 holds the accept button.
/// </summary>
public class FieldMappingOptions : UserControl
{
    private Grid mainGrid;
    /// <summary>
    /// Index 0 is "m", 1 is "ft" and 2 is "yd". The index of the selected button is what is stored
    /// under the "DistanceUnit" setting.
    /// </summary>
    private Button[] unitButtons;
    /// <summary>
    /// This stays -1 until SetupSettingPanel sets it from the saved unit. SelectUnitButton compares
    /// against it to decide whether the unit really changed.
    /// </summary>
    private int selectedUnitButton = -1;

    /// <summary>
    /// The image and the range text of each dimension share one grid cell.
    /// UpdateDimensionDisplayInfo makes one of them visible and hides the other.
    /// </summary>
    private Image widthImage;
    private Image heightImage;

    private NumericUpDown FieldWidthControl;
    private NumericUpDown FieldHeightControl;

    private TextBlock widthText;
    private TextBlock heightText;

    public ComboBox TerrainTypeSelector;
    /// <summary>
    /// This is a Border, not a Button. No click handler is attached here, so the hosting code has
    /// to hook its pointer events to react to it.
    /// </summary>
    public Control btnAcceptChanges;

    /// <summary>
    /// Raised after a terrain change, a unit change or a width/height change. Only the size changes
    /// pass NumericUpDown arguments; the unit-change path passes null args.
    /// </summary>
    public event EventHandler<EventArgs> ValueChanged;

    /// <summary>
    /// The order matters. SetupSettingPanel styles and wires controls that SetupUI creates, and it
    /// fills the terrain list that the Loaded handler later reads.
    /// </summary>
    public FieldMappingOptions()
    {
        SetupUI();
        SetupSettingPanel();

        Loaded += FieldMappingOptions_Loaded;
    }

    /// <summary>
    /// The getter returns 0 after conversion if the control is missing or empty. The setter rounds
    /// the converted value to two decimals before storing it; for example, a converted 12.3456 is
    /// shown as 12.35.
    /// </summary>
    public float FieldWidth
    {
        get => AppSettings.ConvertFromUnit((float)(FieldWidthControl?.Value ?? 0));
        set { if (FieldWidthControl != null) FieldWidthControl.Value = (decimal)Math.Round(AppSettings.ConvertToUnit(value), 2); }
    }

    public float FieldHeight
    {
        get => AppSettings.ConvertFromUnit((float)(FieldHeightControl?.Value ?? 0));
        set { if (FieldHeightControl != null) FieldHeightControl.Value = (decimal)Math.Round(AppSettings.ConvertToUnit(value), 2); }
    }

    /// <summary>
    /// The saved value is restored here rather than in the constructor. If nothing is saved, the
    /// first terrain's defaults are applied, and that overload also writes them back to the
    /// settings.
    /// </summary>
    private void FieldMappingOptions_Loaded(object sender, RoutedEventArgs e)
    {
        string savedValue = AppSettings.Get("FieldMappingOptions");
        if (savedValue == null)
        {
            string key = TerrainTypeSelector?.Items.GetAt(0) as string ?? string.Empty;
            UpdateSettingsValue(key);
            return;
        }

        // The stored format is "key ;;fm;; width ;;fm;; height". For example, "Pitch ;;fm;; 105
        // ;;fm;; 68" splits into the three parts read below.
        string[] parameters = savedValue.Split(" ;;fm;; ", StringSplitOptions.None);

        try
        {
            // A missing part throws IndexOutOfRange, and an unparsable number throws a format
            // error. Either one lands in the catch.
            UpdateSettingsValue(parameters[0], (decimal)float.Parse(parameters[1]), (decimal)float.Parse(parameters[2]));
        }
        catch
        {
            // The fallback applies the first terrain's defaults and saves them, which replaces the
            // stored value that could not be read.
            UpdateSettingsValue(TerrainTypeSelector?.Items.GetAt(0) as string ?? "");
        }
    }

    #region SETUP UI
    private void SetupUI()
    {
        SetupMainGrid();
        AddTerrainTypeSelector();
        AddInputForMeasurementUnit();
        AddAcceptButton();
        AddInputTextInputControl("Width", out FieldWidthControl, out widthImage, out widthText, 0);
        AddInputTextInputControl("Height", out FieldHeightControl, out heightImage, out heightText, 1);

        Content = mainGrid;
    }

    /// <summary>
    /// Three equal star rows and two equal star columns hold the width and height inputs. The two
    /// Auto columns size to the selector and to the accept button.
    /// </summary>
    private void SetupMainGrid()
    {
        mainGrid = new Grid();
        mainGrid.FlowDirection = FlowDirection.LeftToRight;
        mainGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        mainGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        mainGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));
    }

    private void AddTerrainTypeSelector()
    {
        TerrainTypeSelector = new ComboBox
        {
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 128,
            MaxDropDownHeight = 300,
            Margin = new Thickness(10, 5)
        };

        Grid.SetColumn(TerrainTypeSelector, 2);
        Grid.SetRow(TerrainTypeSelector, 1);

        mainGrid?.Children.Add(TerrainTypeSelector);
    }

    /// <summary>
    /// Creates the label, the input, the image and the range text for one dimension and places them
    /// in the given column. It hands the input, image and text back through out parameters, so the
    /// caller's fields are filled during SetupUI.
    /// </summary>
    private void AddInputTextInputControl(string lableText, out NumericUpDown input, out Image imageControl, out TextBlock textControl, int column)
    {
        var controllabel = new TextBlock()
        {
            Text = lableText,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brushes.White,
            FontSize = 12,
        };


        input = new NumericUpDown
        {
            Height = 30,
            MaxHeight = 30,
            ShowButtonSpinner = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = (SolidColorBrush)Application.Current?.FindResource("OnceColor-CheckboxUncheckedBackground"),
            Margin = new Thickness(5, 0, 0, 0),
            MinWidth = 90,
            MaxWidth = 100,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        // These styles target the TextBox inside the NumericUpDown. The text is white normally and
        // on hover, and black while the box has focus, which keeps it readable against the focused
        // editing background.
        input.Styles.Add(new Style(x => x.OfType<TextBox>()) { Setters = { new Setter(TemplatedControl.ForegroundProperty, Brushes.White) } });
        input.Styles.Add(new Style(x => x.OfType<TextBox>().Class(":pointerover")) { Setters = { new Setter(TemplatedControl.ForegroundProperty, Brushes.White) } });
        input.Styles.Add(new Style(x => x.OfType<TextBox>().Class(":focus-within")) { Setters = { new Setter(TemplatedControl.ForegroundProperty, Brushes.Black) } });


        var image = new Image
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var text = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // The image and the text go into the same row and column on purpose. Visibility, not
        // layout, decides which one appears.
        Grid.SetRow(controllabel, 0);
        Grid.SetRow(input, 1);
        Grid.SetRow(image, 2);
        Grid.SetRow(text, 2);

        Grid.SetColumn(controllabel, column);
        Grid.SetColumn(input, column);
        Grid.SetColumn(image, column);
        Grid.SetColumn(text, column);

        mainGrid?.Children.Add(controllabel);
        mainGrid?.Children.Add(input);
        mainGrid?.Children.Add(image);
        mainGrid?.Children.Add(text);

        imageControl = image;
        textControl = text;
    }

    /// <summary>
    /// Builds three adjacent unit buttons. Only the outer corners of the first and last buttons are
    /// rounded, so the row reads as one segmented switch.
    /// </summary>
    private void AddInputForMeasurementUnit()
    {
        StackPanel panel = new StackPanel()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        Button button1 = new Button() { Content = "m" };
        Button button2 = new Button { Content = "ft" };
        Button button3 = new Button() { Content = "yd" };

        unitButtons = [button1, button2, button3];

        var borderRadius = 5;
        button1.CornerRadius = new CornerRadius(borderRadius, 0, 0, borderRadius);
        button2.CornerRadius = new CornerRadius(0);
        button3.CornerRadius = new CornerRadius(0, borderRadius, borderRadius, 0);

        for (int i = 0; i < unitButtons.Length; i++)
        {
            panel.Children.Add(unitButtons[i]);
        }

        Grid.SetColumn(panel, 2);
        Grid.SetRow(panel, 2);

        mainGrid?.Children.Add(panel);
    }

    /// <summary>
    /// The accept control is a green Border holding a checkmark ImageControl. It is exposed through
    /// btnAcceptChanges instead of raising its own event.
    /// </summary>
    private void AddAcceptButton()
    {
        var image = new ImageControl() { Height = 16, Width = 16, Source = "Checkmark|OnceColor-White" };

        var border = new Border()
        {
            CornerRadius = new CornerRadius(5),
            VerticalAlignment = VerticalAlignment.Center,
            Width = 50,
            Height = 25,
            Margin = new Thickness(10, 5),
            Background = (SolidColorBrush)Application.Current?.FindResource("OnceColor-Green"),
            Child = image
        };

        // Hover feedback is done by hand, because a Border has no pointer-over styling of its own
        // like a Button.
        border.PointerEntered += (s, e) => border.Background = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreenDark");
        border.PointerExited += (s, e) => border.Background = (SolidColorBrush)Application.Current?.FindResource("OnceColor-Green");

        Grid.SetColumn(border, 3);
        Grid.SetRow(border, 1);
        btnAcceptChanges = border;

        mainGrid?.Children.Add(border);
    }
    #endregion

    #region Fill UI & Eventhandling
    /// <summary>
    /// Finishes setup after SetupUI. It styles the selector and the unit buttons, restores the
    /// saved unit, prepares the dimension images and text, hooks the input handlers, and fills the
    /// terrain list. The SelectionChanged handler is attached only after the list is filled, so
    /// adding items does not trigger it.
    /// </summary>
    private void SetupSettingPanel()
    {
        SetComboboxControlStyle(TerrainTypeSelector);

        foreach (Button button in unitButtons ?? [])
        {
            button.Width = 35;
            button.Height = 20;
            button.FontSize = 13;
            button.Padding = new Thickness(-5);
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            button.Click += UnitButton_Click;
        }

        // A missing setting, a non-number or an out-of-range index all become 0 and are written
        // back. For example, a stored "5" is at least the length of three buttons, so it throws
        // and resets to 0.
        string savedUnit = AppSettings.Get("DistanceUnit");
        int unit = -1;

        if (savedUnit == null)
        {
            unit = 0;
            AppSettings.Set("DistanceUnit", unit.ToString());
        }
        else
        {
            try
            {
                unit = Int32.Parse(savedUnit);

                if (unit < 0 || unit >= unitButtons?.Length)
                    throw new Exception();

            }
            catch
            {
                unit = 0;
                AppSettings.Set("DistanceUnit", unit.ToString());
            }
        }

        // The field is set before SelectUnitButton runs, so that call sees no change. It only
        // styles the buttons and skips the value re-conversion and the ValueChanged raise during
        // construction.
        selectedUnitButton = unit;
        SelectUnitButton(unitButtons?[unit]);


        string arrow = "M518.93,344.8C534.49,351.02 549.16,364.05 549.16,388.63L549.16,525.42C549.16,676.82 425.98,800 274.58,800C123.18,800 0,676.82 0,525.42L0,388.63C0,362.72 15.04,349.65 30.23,343.85L30.23,244.35C30.23,109.62 139.84,0 274.58,0C409.32,0 518.93,109.62 518.93,244.35L518.93,344.8ZM434.68,339.92L434.68,244.35C434.68,156.08 362.86,84.26 274.58,84.26C186.3,84.26 114.48,156.08 114.48,244.35L114.48,339.92L434.68,339.92ZM239.03,542.945L230.968,670.247C230.863,671.901 231.447,673.525 232.581,674.733C233.715,675.941 235.299,676.627 236.956,676.627L312.204,676.627C313.861,676.627 315.445,675.941 316.579,674.733C317.713,673.525 318.297,671.901 318.192,670.247L310.13,542.945C315.282,538.915 318.596,532.642 318.596,525.6L318.596,442.379C318.596,430.233 308.735,420.371 296.588,420.371L252.572,420.371C240.425,420.371 230.564,430.233 230.564,442.379L230.564,525.6C230.564,532.642 233.878,538.915 239.03,542.945Z";

        int size = 16;
        float fontSize = 13;

        Thickness margin = new Thickness(5, 0, 5, 0);
        Thickness rightText = new Thickness(5, 0, 0, 0);

        // One white drawing is built from the path data and shared by both dimension images. It is
        // shown when a terrain's size is fixed.
        var dImg = new DrawingImage
        {
            Drawing = new GeometryDrawing
            {
                Brush = new SolidColorBrush(Colors.White, 1),
                Geometry = StreamGeometry.Parse(arrow)
            }
        };

        if (widthImage != null)
        {
            widthImage.Source = dImg;
            widthImage.Width = size;
            widthImage.Height = size;
            widthImage.VerticalAlignment = VerticalAlignment.Center;
            widthImage.IsVisible = true;
            widthImage.Margin = margin;
        }

        if (widthText != null)
        {
            widthText?.VerticalAlignment = VerticalAlignment.Center;
            widthText?.Margin = margin;
            widthText.FontSize = fontSize;
        }

        // The height image and text use a margin with left padding only, while the width ones use
        // margins on both sides.
        if (heightImage != null)
        {
            heightImage.Source = dImg;
            heightImage.Width = size;
            heightImage.Height = size;
            heightImage.VerticalAlignment = VerticalAlignment.Center;
            heightImage.IsVisible = true;
            heightImage.Margin = rightText;
        }

        if (heightText != null)
        {
            heightText.VerticalAlignment = VerticalAlignment.Center;
            heightText.Margin = rightText;
            heightText.FontSize = fontSize;
        }

        // Width and height share the same key filter and the same value handler.
        // FieldWidth_ValueChanged tells them apart by comparing the sender.
        FieldWidthControl?.KeyDown += HandleNonNumericInput;
        FieldWidthControl?.ValueChanged += FieldWidth_ValueChanged;

        FieldHeightControl?.KeyDown += HandleNonNumericInput;
        FieldHeightControl?.ValueChanged += FieldWidth_ValueChanged;

        // The selector items are the keys of the terrain dictionary, so every item can be looked
        // up again by GetTerrainImplementation and ValidateData.
        foreach (string item in FieldMappingTerrainPreviewControl.AvailableTerrainImplementation.Keys)
            TerrainTypeSelector?.Items.Add(item);

        TerrainTypeSelector?.SelectionChanged += TerrainTypeSelector_SelectionChanged;

        // Hides scrollbars in this control's subtree, such as the one in the selector's dropdown,
        // by making them invisible, transparent and zero-width.
        Styles.Add(new Style(x => x.OfType<ScrollBar>())
        {
            Setters = {
                new Setter(OpacityProperty, 0d),
                new Setter(IsVisibleProperty, false),
                new Setter(WidthProperty, 0d)
            }
        });
    }

    /// <summary>
    /// Handles the user changing the terrain and is also called directly with a null sender after a
    /// unit change. Only a real selection (non-null sender) resets the width and height to the new
    /// terrain's defaults. Both paths refresh the enabled state and the range displays, then raise
    /// ValueChanged.
    /// </summary>
    private void TerrainTypeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        FieldMappingTerrainImplementation terrainImpl = FieldMappingTerrainPreviewControl.GetTerrainImplementation(TerrainTypeSelector?.SelectedItem as string ?? "");

        if (sender != null)
        {
            FieldWidth = (float)terrainImpl.FieldDefaultWidth;
            FieldHeight = (float)terrainImpl.FieldDefaultHeight;
        }

        // A terrain with a fixed size locks both inputs. The range text is then hidden in favour
        // of the image.
        if (FieldWidthControl != null) FieldWidthControl.IsEnabled = terrainImpl.IsFieldSizeDynamic;
        if (FieldHeightControl != null) FieldHeightControl.IsEnabled = terrainImpl.IsFieldSizeDynamic;

        // FieldWidth is already converted back by its getter, so the range check here runs without
        // convert, unlike the call in FieldWidth_ValueChanged.
        UpdateDimensionDisplayInfo(true, terrainImpl.IsFieldSizeDynamic, (float)terrainImpl.FieldMinWidth, (float)terrainImpl.FieldMaxWidth, FieldWidth.ToString());
        UpdateDimensionDisplayInfo(false, terrainImpl.IsFieldSizeDynamic, (float)terrainImpl.FieldMinHeight, (float)terrainImpl.FieldMaxHeight, FieldHeight.ToString());

        ValueChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Applies the key's default size and immediately tries to persist it. SaveCurrentSetting
    /// writes nothing if the result does not validate.
    /// </summary>
    private void UpdateSettingsValue(string key)
    {
        FieldMappingTerrainImplementation terrainImpl = FieldMappingTerrainPreviewControl.GetTerrainImplementation(key);

        UpdateSettingsValue(key, (decimal)terrainImpl.FieldDefaultWidth, (decimal)terrainImpl.FieldDefaultHeight);
        SaveCurrentSetting();
    }

    /// <summary>
    /// Returns a message key for the first failed check, or null when all checks pass. The checks
    /// run in a fixed order: empty inputs, then unknown terrain, then width below and above its
    /// limits, then height. For example, with a minimum width of 90 and a FieldWidth of 85, it
    /// returns "FieldMapping_WidthTooSmall" and never looks at the height.
    /// </summary>
    public string ValidateData()
    {
        // An input is treated as empty only if the control exists, so a missing control never
        // fails this check.
        if ((FieldWidthControl != null && FieldWidthControl.Value == null) || (FieldHeightControl != null && FieldHeightControl.Value == null))
            return "FieldMapping_WidthOrHeightIsNull";

        string terrainKey = TerrainTypeSelector?.SelectedItem as string;

        if (string.IsNullOrEmpty(terrainKey) || !FieldMappingTerrainPreviewControl.AvailableTerrainImplementation.ContainsKey(terrainKey))
            return "FieldMapping_InvalidTerrainSelected";

        FieldMappingTerrainImplementation terrainImpl = FieldMappingTerrainPreviewControl.GetTerrainImplementation(terrainKey);

        // The limits are compared against the converted getters, the same values that
        // SaveCurrentSetting stores.
        if (FieldWidth < terrainImpl.FieldMinWidth)
            return "FieldMapping_WidthTooSmall";

        if (FieldWidth > terrainImpl.FieldMaxWidth)
            return "FieldMapping_WidthTooBig";

        if (FieldHeight < terrainImpl.FieldMinHeight)
            return "FieldMapping_HeightTooSmall";

        if (FieldHeight > terrainImpl.FieldMaxHeight)
            return "FieldMapping_HeightTooBig";

        return null;
    }

    public void SaveCurrentSetting()
    {
        // Nothing is written when ValidateData reports any problem, so the stored value only ever
        // holds a terrain and sizes that passed these checks.
        if (!string.IsNullOrEmpty(ValidateData())) return;

        string key = TerrainTypeSelector?.SelectedItem as string;
        float width = this.FieldWidth;
        float height = this.FieldHeight;

        string seperator = " ;;fm;; ";

        // The width and height are written with the "R" round-trip format, so the Loaded handler's
        // float.Parse gets back the same float.
        AppSettings.Set("FieldMappingOptions", key + seperator + width.ToString("R") + seperator + height.ToString("R"));
    }

    /// <summary>
    /// Sets the terrain, the width and the height together. The selection handler is detached while
    /// SelectedItem changes, so the handler does not replace the given sizes with defaults or raise
    /// ValueChanged for the terrain change itself.
    /// </summary>
    public void UpdateSettingsValue(string key, decimal width, decimal height)
    {
        if (TerrainTypeSelector != null) TerrainTypeSelector.SelectionChanged -= TerrainTypeSelector_SelectionChanged;
        if (TerrainTypeSelector != null) TerrainTypeSelector.SelectedItem = key;
        if (TerrainTypeSelector != null) TerrainTypeSelector.SelectionChanged += TerrainTypeSelector_SelectionChanged;

        // Setting the sizes after the selector is updated means FieldWidth_ValueChanged, if the
        // numbers change, checks them against the new terrain's limits.
        FieldWidth = (float)width;
        FieldHeight = (float)height;

        FieldMappingTerrainImplementation terrainImpl = FieldMappingTerrainPreviewControl.GetTerrainImplementation(key);

        if (FieldWidthControl != null) FieldWidthControl.IsEnabled = terrainImpl.IsFieldSizeDynamic;
        if (FieldHeightControl != null) FieldHeightControl.IsEnabled = terrainImpl.IsFieldSizeDynamic;

        UpdateDimensionDisplayInfo(true, terrainImpl.IsFieldSizeDynamic, (float)terrainImpl.FieldMinWidth, (float)terrainImpl.FieldMaxWidth, FieldWidth.ToString());
        UpdateDimensionDisplayInfo(false, terrainImpl.IsFieldSizeDynamic, (float)terrainImpl.FieldMinHeight, (float)terrainImpl.FieldMaxHeight, FieldHeight.ToString());
    }

    #region Events
    private void UnitButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button)
            this.SelectUnitButton((Button)sender);
    }

    /// <summary>
    /// Styles the given button as selected and the others as deselected. If the index differs from
    /// the stored one, it also switches the unit. A null button does nothing.
    /// </summary>
    private void SelectUnitButton(Button button)
    {
        if (button == null) return;
        for (int i = 0; i < unitButtons?.Length; i++)
        {
            if (unitButtons[i] == button)
            {
                SelectStyleButton(unitButtons[i]);

                if (selectedUnitButton != i)
                {
                    selectedUnitButton = i;

                    // The getters run before DistanceUnit is saved and the setters run after it.
                    // Any use of that setting by ConvertFromUnit or ConvertToUnit therefore reads
                    // with the old unit and writes with the new one. Failures leave the value at
                    // 0.
                    float height = 0;
                    try { height = FieldHeight; } catch { }
                    float width = 0;
                    try { width = FieldWidth; } catch { }

                    AppSettings.Set("DistanceUnit", selectedUnitButton.ToString());

                    FieldHeight = height;
                    FieldWidth = width;

                    // The null sender makes the selection handler keep the re-converted sizes
                    // instead of loading defaults. It still refreshes the ranges in the new unit
                    // and raises ValueChanged.
                    TerrainTypeSelector_SelectionChanged(null, null);
                }
            }
            else
            {
                DeselectStyleButton(unitButtons[i]);
            }
        }
    }

    /// <summary>
    /// Gives the button selected colours and a darker hover background. A new hover style is added
    /// to the button's Styles each time it is selected.
    /// </summary>
    private void SelectStyleButton(Button button)
    {
        button.Background = (SolidColorBrush)Application.Current?.FindResource("OnceColor-Green");
        var bgColor = (SolidColorBrush)Application.Current?.FindResource("OnceColor-White");
        button.Foreground = bgColor;

        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreenDark")),
                new Setter(TemplatedControl.ForegroundProperty, bgColor)
            }
        });
    }

    /// <summary>
    /// Gives the button unselected colours, with a white foreground and a lighter hover background,
    /// also by adding a hover style to its Styles.
    /// </summary>
    private void DeselectStyleButton(Button button)
    {
        button.Background = (SolidColorBrush)Application.Current?.FindResource("OnceColor-CheckboxUncheckedBackground");

        var bgColor = new SolidColorBrush(Colors.White, 1);
        button.Foreground = bgColor;

        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight")),
                new Setter(TemplatedControl.ForegroundProperty, bgColor)
            }
        });
    }

    /// <summary>
    /// The parameter is the ComboBox being styled. Its own Styles are cleared first, and then hover
    /// and dropdown-arrow styles are added to it. The popup border and item styles go on this
    /// control's Styles, so they reach the popup items as descendants. A null argument returns
    /// without changes.
    /// </summary>
    public void SetComboboxControlStyle(ComboBox button)
    {
        if (button == null)
            return;

        button.Styles.Clear();
        button.Foreground = Brushes.White;
        button.Background = (SolidColorBrush)Application.Current?.FindResource("OnceColor-CheckboxUncheckedBackground");

        button.Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":pointerover"))
        {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight")),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White)
            }
        });

        var borderColor = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyDark");
        var borderStyle = new Style(x => x.OfType<ComboBox>().Class(":dropdownopen").Template().OfType<Border>().Name("PopupBorder"))
        {
            Setters = {
                new Setter(Border.BackgroundProperty, borderColor),
                new Setter(Border.BorderBrushProperty, borderColor)
            }
        };

        // This rule is placed on the panel rather than on the ComboBox, and it colours the
        // PopupBorder template part only while the dropdown is open.
        Styles.Add(borderStyle);
        CornerRadius cornerRadius = new CornerRadius(5);

        Styles.Add(new Style(x => x.OfType<ComboBoxItem>())
        {
            Setters = { new Setter(ContentPresenter.ForegroundProperty, Brushes.White) }
        });

        Styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyInputBackground")),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.CornerRadiusProperty, cornerRadius)
            }
        });

        Styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
        {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight")),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.CornerRadiusProperty, cornerRadius)
            }
        });

        // An item that is both selected and hovered gets its own rule with black text, which sets
        // it apart from the plain selected and hovered states above it.
        Styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyInputForeground")),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.Black),
                new Setter(TemplatedControl.CornerRadiusProperty, cornerRadius)
            }
        });

        // These two rules set the dropdown arrow icon to white both when the box is hovered and
        // when it is not.
        button.Styles.Add(new Style(x => x.OfType<ComboBox>().Not(y => y.Class(":pointerover")).Template().OfType<PathIcon>())
        {
            Setters = {
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White)
            }
        });

        button.Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":pointerover").Template().OfType<PathIcon>())
        {
            Setters = {
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White)
            }
        });
    }

    /// <summary>
    /// Only Backspace, Delete and keys whose symbol starts with a digit or with '.' or ',' reach the control. Enter,
    /// Return and Escape move focus away so the entered value is committed, and keys without a
    /// symbol are swallowed.
    /// </summary>
    private void HandleNonNumericInput(object sender, KeyEventArgs e)
    {
        string symbol = e.KeySymbol;

        // An empty symbol is handled before the other keys so the indexing into symbol below never
        // sees an empty string.
        if (e.Key == Key.Back || e.Key == Key.Delete) e.Handled = false;
        else if (string.IsNullOrEmpty(symbol)) e.Handled = true;
        else if (e.Key == Key.Enter || e.Key == Key.Return || e.Key == Key.Escape)
        {
            var control = e.Source;
            TopLevel.GetTopLevel(this)?.Focus();
            e.Handled = true;
        }
        else
        {
            // char.IsNumber accepts any Unicode numeric character, not only ASCII digits. Signs
            // such as '-' are blocked, so a negative value cannot be typed.
            bool isNumeric = char.IsNumber(symbol[0]);
            bool isDecimalSeperator = symbol[0] == '.' || symbol[0] == ',';

            // Setting Handled stops the key from reaching the inner text box. For example, the
            // symbol "a" is blocked while "5" or "," passes.
            e.Handled = !(isNumeric || isDecimalSeperator);
        }
    }

    /// <summary>
    /// Handles value changes from both inputs. The terrain limits are read for whichever input sent
    /// the event, and that input's range display is redrawn from its raw value before ValueChanged
    /// is raised.
    /// </summary>
    private void FieldWidth_ValueChanged(object sender, NumericUpDownValueChangedEventArgs e)
    {
        bool isWidth = sender == FieldWidthControl;

        string value = TerrainTypeSelector?.SelectedItem?.ToString() ?? string.Empty;

        FieldMappingTerrainImplementation terrainImpl = FieldMappingTerrainPreviewControl.GetTerrainImplementation(value);
        float min = isWidth ? (float)terrainImpl.FieldMinWidth : (float)terrainImpl.FieldMinHeight;
        float max = isWidth ? (float)terrainImpl.FieldMaxWidth : (float)terrainImpl.FieldMaxHeight;

        // The raw control value is passed with convert set, so UpdateDimensionDisplayInfo runs it
        // through ConvertFromUnit before comparing it with the limits. An empty control is treated
        // as "0".
        UpdateDimensionDisplayInfo(isWidth, terrainImpl.IsFieldSizeDynamic, min, max, ((NumericUpDown)sender)?.Value?.ToString() ?? "0", true);

        ValueChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Shows either the fixed-size image or a "min - max" text for one dimension. The value is
    /// parsed, converted when convert is set, and compared with the limits. The result picks which
    /// parts of the text are drawn in red.
    /// </summary>
    private void UpdateDimensionDisplayInfo(bool isWidth, bool isDynamic, float min, float max, string value, bool convert = false)
    {
        var image = isWidth ? widthImage : heightImage;
        var tb = isWidth ? widthText : heightText;

        var normal = Brushes.White;
        var error = Brushes.Red;

        // Without a text block there is nothing to show, so the image's visibility is left
        // unchanged as well.
        if (tb == null) return;

        // The old runs are cleared first, so repeated updates replace the range text instead of
        // adding to it.
        tb.Inlines?.Clear();

        if (!isDynamic)
        {
            if (image != null) image.IsVisible = true; // Show default static dimension image
            tb.IsVisible = false; // Hide minum and maximum text

            return;
        }

        if (image != null) image.IsVisible = false; // Hide static default dimension image
        tb.IsVisible = true; // Show minum and maximum text

        // The codes are: -1 in range, 0 parse failure, 1 below the minimum, 2 above the maximum.
        int errorIndex = -1;

        try
        {
            float currentValue = float.Parse(value);
            // A value that is not a number throws in float.Parse and lands in the catch as code 0.
            if (convert)
                currentValue = AppSettings.ConvertFromUnit(currentValue);

            if (currentValue < min)
                errorIndex = 1;
            else if (currentValue > max)
                errorIndex = 2;
        }
        catch
        {
            errorIndex = 0;
        }

        // Code 1 colours only the minimum, code 2 only the maximum, and code 0 all three runs. For
        // example, with limits 90 and 120 and a value of 130, only "120" turns red.
        tb.Inlines?.Add(new Run(AppSettings.PrintValueInUnit(min, false, 2)) { Foreground = (errorIndex is 1 or 0) ? error : normal });
        tb.Inlines?.Add(new Run(" - ") { Foreground = (errorIndex is 0) ? error : normal });
        tb.Inlines?.Add(new Run(AppSettings.PrintValueInUnit(max, false, 2)) { Foreground = (errorIndex is 2 or 0) ? error : normal });
    }
    #endregion
    #endregion
}

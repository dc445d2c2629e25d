namespace Once.VideoAnalyser.UI.Controls;

using Once.Drawing;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed partial class SidebarBuilder
{
    /// <summary>
    /// A free-text field. The text of text symbols may run over several lines; every other text is committed
    /// as a single line.
    /// </summary>
    private TextBox TextEditor(EditProperty property)
    {
        Binding binding = Bind(property, value => value as string ?? "");
        bool lines = TakesLines(property.Key, Members);
        TextBox textBox = new() { Text = (string)binding.Shown };
        if (lines)
        {
            textBox.AcceptsReturn = true;
            // Line breaks are typed as "\n" alone, so multi-line text commits with one line-break
            // form.
            textBox.NewLine = "\n";
            // The box grows to six lines at most; after that it scrolls vertically. The horizontal
            // bar is hidden, so long lines do not add a scrollbar.
            textBox.MaxLines = 6;
            ScrollViewer.SetHorizontalScrollBarVisibility(textBox, ScrollBarVisibility.Hidden);
            ScrollViewer.SetVerticalScrollBarVisibility(textBox, ScrollBarVisibility.Auto);
        }
        Attach(binding, textBox, value => textBox.Text = value as string ?? "");
        // Only the first text box built is kept in _textEditor; later ones leave it untouched.
        if (_textEditor is null)
        {
            _textEditor = textBox;
        }
        // Every keystroke commits, and so does focus loss. In the single-line case the box can
        // still take pasted line breaks, so they are turned into spaces before each commit.
        textBox.TextChanged += (_, _) => Commit(binding, lines ? textBox.Text ?? "" : OneLine(textBox.Text ?? ""));
        textBox.LostFocus += (_, _) => Commit(binding, lines ? textBox.Text ?? "" : OneLine(textBox.Text ?? ""));
        return textBox;
    }

    /// <summary>Whether the key is the text of a selection made only of text symbols, which may span several lines.</summary>
    internal static bool TakesLines(string key, IReadOnlyList<DrawingSymbol> members) =>
        key == "text" && members.Count > 0 && members.All(member => member is TextSymbol or TextLeftTriangleSymbol);

    /// <summary>Joins the lines of a text into one, each line break becoming a space.</summary>
    internal static string OneLine(string text) => text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>An editable number combo box offering the property's presets.</summary>
    private ComboBox NumberCombo(NumberEditProperty property)
    {
        Binding binding = Bind(property, value => value is float number ? number : 0f);
        List<string> options = [.. from number in property.Presets select NumberPerthousand(number)];
        ComboBox combo = new() { ItemsSource = options, IsEditable = true, Text = NumberPerthousand((float)binding.Shown) };
        Attach(binding, combo, value => combo.Text = NumberPerthousand((float)value));
        combo.SelectionChanged += (_, _) =>
        {
            // Only a preset that parses commits. A selection cleared to null does nothing.
            if (combo.SelectedItem is string picked && ParsedNumberUnit(picked) is { } number)
            {
                Commit(binding, number);
            }
        };
        combo.LostFocus += (_, _) =>
        {
            // A typed value commits only on focus loss and only if it parses; otherwise the last
            // committed value stays.
            if (ParsedNumberUnit(combo.Text) is { } typed)
            {
                Commit(binding, typed);
            }
        };
        return combo;
    }

    private Control ComboEditor(EditProperty property, IReadOnlyList<string> keys, bool keyable = true) =>
        Labeled(LabelOf(property), KeyCombo(property, keys, keyable));

    /// <summary>A combo box choosing one of the given keys; an enumeration shows its keys through its display names.</summary>
    private ComboBox KeyCombo(EditProperty property, IReadOnlyList<string> keys, bool keyable = true)
    {
        Func<string, string>? display = (property as EnumEditProperty)?.Display;
        // For enumerations, the stored key is turned into its display name for showing. Keys
        // passed through unchanged are committed as they are.
        Binding binding = display is null
            ? Bind(property, null)
            : Bind(property, value => value is string text ? display(text) : value);
        ComboBox combo = new() { ItemsSource = keys, SelectedItem = binding.Shown as string };
        Attach(binding, combo, value => combo.SelectedItem = value);
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is string picked)
            {
                Commit(binding, picked, keyable, null);
            }
        };
        return combo;
    }

    /// <summary>
    /// The camera of a perspective-aware symbol, or <see cref="CameraPerspective.Default"/> when it has none.
    /// </summary>
    internal static CameraPerspective CameraOf(DrawingSymbol symbol) =>
        symbol is IPerspectiveAware aware && aware.Perspective is CameraPerspective { } camera
            ? camera
            : CameraPerspective.Default;

    /// <summary>
    /// The symbols whose camera a gizmo drag may carry: perspective-aware and editable, and — when the group mixes
    /// <see cref="DrawingSymbol.OwnCamera"/> and inherited ones — only those inheriting theirs.
    /// </summary>
    internal static List<DrawingSymbol> CameraTargets(
        IEnumerable<DrawingSymbol> symbols, Func<DrawingSymbol, bool> editable)
    {
        List<DrawingSymbol> editableAware = symbols.Where(symbol => symbol is IPerspectiveAware && editable(symbol)).ToList();
        // In a group mixing symbols with their own camera and symbols inheriting one, only the
        // inheriting ones are kept. When all own their camera, all of them are kept. An empty list
        // means no symbol can take a camera.
        return editableAware.Any(symbol => !symbol.OwnCamera)
            ? [.. editableAware.Where(symbol => !symbol.OwnCamera)]
            : editableAware;
    }

    /// <summary>The camera every symbol shares, or null when they differ or there are none.</summary>
    internal static CameraPerspective? CommonCamera(IEnumerable<DrawingSymbol> symbols)
    {
        CameraPerspective? common = null;
        // Symbols that are not perspective-aware count as CameraPerspective.Default. A mix of such
        // a symbol and a default-camera symbol therefore still has a common camera.
        foreach (DrawingSymbol symbol in symbols)
        {
            CameraPerspective camera = CameraOf(symbol);
            if (common is null)
            {
                common = camera;
            }
            else if (common != camera)
            {
                // The first difference ends the search. A single symbol gives its own camera; no
                // symbols give null.
                return null;
            }
        }
        return common;
    }

    /// <summary>The camera a freshly created symbol of this kind carries — the factory's own, never one from the
    /// drawing on screen.</summary>
    private static CameraPerspective FactoryCamera(DrawingSymbol symbol)
    {
        string? typeKey = TypeKey(symbol.GetType());
        // A missing type key, a factory product that is not perspective-aware, or one whose
        // perspective is not a CameraPerspective all fall back to CameraPerspective.Default.
        return (typeKey is null
                ? null
                : DrawingSymbolRegistry.Default.Create(typeKey) as IPerspectiveAware)?.Perspective as CameraPerspective
            ?? CameraPerspective.Default;
    }

    /// <summary>
    /// The camera frame for the selected symbols, followed by the all-sizes card when the host handles it.
    /// Hidden in the looks-only panel, without a host for camera drags, and when no symbol can take a camera.
    /// </summary>
    private void BuildCamera()
    {
        // Both all-sizes rows are cleared first, so an early return leaves no rows from an earlier
        // build behind.
        _pageThicknessAllRow = _pageSizeAllRow = null;
        if (OnStyle || CameraBegin is null || CameraTargets(Members, IsEditable).Count == 0)
        {
            return;
        }
        // Each call recomputes the targets from the current members rather than capturing the
        // list. A later refresh then shows the selection as it stands.
        Grid row = CameraRow(() => new CameraShown(CommonCamera(CameraTargets(Members, IsEditable)), true),
            out Action<CameraShown> show, out _pageCameraGizmo);
        // The frame is refreshed whenever the looks-only flag or the selected symbols change.
        Watch(() => CameraShape(), null).Put =
            _ => show(new CameraShown(CommonCamera(CameraTargets(Members, IsEditable)), true));
        Into.Children.Add(row);
        if (AllSizeBegin is not null)
        {
            Into.Children.Add(AllDrawingsUnderCamera());
        }
    }

    /// <summary>
    /// The all-sizes card under the camera: a title, a hint and the size rows applying to every drawing under it.
    /// </summary>
    private StackPanel AllDrawingsUnderCamera()
    {
        TextBlock title = new()
        {
            Text = Localized("CameraAdjustAllTitle"), FontSize = 12, FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        TextBlock hint = new()
        {
            Text = Localized("CameraAdjustAllSliders"), FontSize = 11,
            Foreground = TimelineUi.Brush(TimelineColors.ToolIcon), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4),
        };
        StackPanel block = new() { Margin = new Thickness(0, 6, 0, 0) };
        block.Children.Add(title);
        block.Children.Add(hint);
        block.Children.Add(SizeAllRows(out _pageThicknessAllRow, out _pageSizeAllRow));
        return block;
    }

    /// <summary>What the page's camera frame depends on: the looks-only flag and the selected symbols.</summary>
    private object[] CameraShape() => Members.Cast<object>().Prepend(OnStyle).ToArray();

    /// <summary>
    /// The camera panel of the view: a section title over the camera frame and its buttons, built once.
    /// </summary>
    internal Control CameraAllPanel
    {
        get
        {
            // The panel is built once and reused. Later states reach it through ShowCameraAll and
            // _showCameraAll, not through a rebuild.
            if (_cameraAll is not null)
            {
                return _cameraAll;
            }
            Grid row = CameraRow(() => _cameraAllShown, out _showCameraAll, out _cameraAllGizmo);
            _cameraAll = new StackPanel { Margin = new Thickness(12, 16, 12, 0), Spacing = 6 };
            _cameraAll.Children.Add(SectionTitle(Localized("Camera")));
            _cameraAll.Children.Add(row);
            return _cameraAll;
        }
    }

    /// <summary>Shows the camera frame and its buttons for the given target symbols.</summary>
    internal void ShowCameraAll(IReadOnlyList<DrawingSymbol> targets)
    {
        // The state is stored before it is shown, so a panel built later starts from the last
        // targets given. Before the panel exists, the invoke does nothing.
        _cameraAllShown = new(CommonCamera(targets), targets.Count > 0);
        _showCameraAll?.Invoke(_cameraAllShown);
    }

    /// <summary>Abandons a gizmo drag either camera frame might have open.</summary>
    internal void CancelCameraDrags()
    {
        _cameraAllGizmo?.CancelDrag();
        _pageCameraGizmo?.CancelDrag();
    }

    /// <summary>The camera frame with the copy, paste and reset buttons beside it.</summary>
    private Grid CameraRow(Func<CameraShown> read, out Action<CameraShown> show, out CameraControl gizmo)
    {
        CameraControl camera = new() { Width = CameraSide, Height = CameraSide };
        gizmo = camera;
        AutomationProperties.SetName(camera, Localized("Camera"));
        // The copy button reads the camera that was shown last through this captured local, which
        // show updates.
        CameraShown shown = default;
        Button? copy = null, paste = null, reset = null;
        camera.DragStarted += perspective => CameraBegin?.Invoke(perspective);
        camera.Changed += perspective => CameraTo?.Invoke(perspective);
        camera.DragEnded += () => CameraEnd?.Invoke();
        copy = CameraButton("copyIcon", Localized("CameraCopy"),
            () => _copiedCamera = shown.Camera);
        // The paste button does nothing until something has been copied.
        paste = CameraButton("ProjectsIcon", Localized("CameraPaste"), () =>
        {
            if (_copiedCamera is { } copied)
            {
                CameraSet?.Invoke(_ => copied);
            }
        });
        reset = CameraButton("UndoIcon", Localized("CameraReset"), () => CameraSet?.Invoke(_ => CameraPerspective.Default));
        StackPanel buttons = new() { Orientation = Orientation.Vertical, Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
        buttons.Children.Add(copy);
        buttons.Children.Add(paste);
        buttons.Children.Add(reset);
        show = value =>
        {
            shown = value;
            camera.Camera = value.Camera ?? CameraPerspective.Default;
            copy.IsEnabled = value.Any && value.Camera is not null;
            // Paste is enabled once a copy exists, even with no targets. Reset needs at least one
            // target, copy also a camera the targets share.
            paste.IsEnabled = _copiedCamera is not null;
            reset.IsEnabled = value.Any;
        };
        // The frame is filled once at build time. Later updates come only through show.
        show(read());
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,8,Auto"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) };
        row.Children.Add(camera);
        Grid.SetColumn(buttons, 2);
        row.Children.Add(buttons);
        return row;
    }

    /// <summary>A camera action's icon button — the tip names it, the icon says it.</summary>
    private static Button CameraButton(string icon, string tip, Action onClick)
    {
        Button button = TimelineUi.IconButton(StringToIImageResolver.GetIconDrawingPath(icon), tip, onClick);
        button.Width = CameraButtonSide;
        button.Height = CameraButtonSide;
        button.Padding = new Thickness(0);
        button.CornerRadius = FaceCorner;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        if (button.Content is Path path)
        {
            // The icon takes its width from its 18-pixel height instead of a fixed width.
            path.Width = double.NaN;
            path.Height = 18;
        }
        return button;
    }

    internal static Button ResetButton(string tip, Action reset)
    {
        Button button = new()
        {
            Width = 22, Height = 22, Margin = new Thickness(4, 0, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Template = new FuncControlTemplate<Button>((_, _) =>
            {
                Border face = new() { CornerRadius = new CornerRadius(4), Background = Brushes.Transparent, Child = new TextBlock
                {
                    Text = "↺", Foreground = Brushes.White, FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                } };
                // The hover tint is white at an alpha of 0x40 out of 0xFF, about a quarter
                // opacity.
                face.PointerEntered += (_, _) => face.Background = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
                face.PointerExited += (_, _) => face.Background = Brushes.Transparent;
                return face;
            }),
        };
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => reset();
        return button;
    }

    /// <summary>
    /// Backs a readout with an edit box: pressing the readout opens the box with <paramref name="opening"/>,
    /// Enter or focus loss hands a valid number to <paramref name="typed"/>, Escape closes without a change.
    /// With <paramref name="current"/> the box stays open until the value has landed within
    /// <paramref name="tolerance"/>.
    /// </summary>
    internal static Panel TypedReadout(TextBlock shown, Func<string> opening,
        Action<double> typed, double minWidth, Func<double>? current = null, double tolerance = 0.0001)
    {
        TextBox entry = new()
        {
            IsVisible = false, FontSize = 12, MinWidth = minWidth, HorizontalAlignment = HorizontalAlignment.Right,
        };
        string? opened = null;
        shown.PointerPressed += (_, _) =>
        {
            // While the box is open, a press on the readout changes nothing, so a half-typed entry
            // is not overwritten.
            if (!entry.IsVisible)
            {
                opened = opening();
                entry.Text = opened;
                entry.IsVisible = true;
                shown.IsVisible = false;
                entry.Focus();
            }
        };
        void Close()
        {
            entry.IsVisible = false;
            shown.IsVisible = true;
            opened = null;
        }
        void Confirm()
        {
            // A comma is read as a decimal point, and parsing uses the invariant culture, so "1,5"
            // and "1.5" both give 1.5. NaN and the infinities are refused, so they never reach the
            // callback.
            bool accepted = double.TryParse(entry.Text?.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out double number)
                && double.IsFinite(number);
            if (accepted)
            {
                typed(number);
            }
            // With a current-value reader, the box closes only when the value read back lies
            // within the tolerance of the typed number, so a value that was clamped or refused
            // keeps the box open for another try. A parse failure closes it at once, with no
            // change.
            bool clear = current is null || !accepted || Math.Abs(current() - number) <= tolerance;
            if (clear) { Close(); }
        }
        // The handler is tunnelled so Enter and Escape arrive before the text box acts on them
        // itself. Enter would otherwise reach the box before the commit.
        entry.AddHandler(InputElement.KeyDownEvent, (_, args) =>
        {
            // Once the box is closed, key presses are ignored, so a late Enter cannot commit
            // again.
            if (opened is null)
            {
                return;
            }
            if (args.Key == Key.Enter) { Confirm(); args.Handled = true; }
            else if (args.Key == Key.Escape) { Close(); args.Handled = true; }
        }, RoutingStrategies.Tunnel);
        entry.LostFocus += (_, _) =>
        {
            // Close sets opened to null, so a focus loss after Enter or Escape has closed the box
            // does not confirm a second time.
            if (opened is not null)
            {
                Confirm();
            }
        };
        Panel stack = new() { HorizontalAlignment = HorizontalAlignment.Right };
        shown.HorizontalAlignment = HorizontalAlignment.Right;
        shown.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(shown);
        stack.Children.Add(entry);
        return stack;
    }

    /// <summary>
    /// Recolours a stock slider in the sidebar's palette: track, value fill and thumb all take the green rim colour.
    /// </summary>
    internal static void GreenSlider(Slider slider)
    {
        IBrush filled = Rim;
        // The keys cover the normal, pointer-over and pressed states, so the colour stays the same
        // while dragging.
        foreach (string key in new[] { "SliderTrackFill", "SliderTrackFillPointerOver", "SliderTrackFillPressed", "SliderTrackValueFill", "SliderTrackValueFillPointerOver", "SliderTrackValueFillPressed", "SliderThumbBackground", "SliderThumbBackgroundPointerOver", "SliderThumbBackgroundPressed" })
        {
            slider.Resources[key] = filled;
        }
    }

    /// <summary>
    /// Thins a stock slider: a thin track at the height of the static pictures, and a thumb drawn as two
    /// stacked segments instead of the stock one.
    /// </summary>
    internal static void ThinSlider(Slider slider)
    {
        // These resource keys override the stock Fluent slider's theme values on this slider only.
        slider.Resources["SliderTrackThemeHeight"] = 3d;
        slider.Resources["SliderHorizontalHeight"] = StaticPicturePx;
        slider.TemplateApplied += (_, args) =>
        {
            // If the template has no part named "thumb", the stock thumb is left as it is.
            if (args.NameScope.Find<Thumb>("thumb") is not { } thumb)
            {
                return;
            }
            thumb.MinWidth = thumb.MinHeight = 16;
            thumb.Template = new FuncControlTemplate<Thumb>((Thumb owner, INameScope _) =>
            {
                Grid stick = new() { Cursor = new Cursor(StandardCursorType.Hand) };
                // The two segments are laid over each other in one grid cell, half-opacity at 16
                // first and full at 8 on top. Their meaning comes from SliderSegment.
                stick.Children.Add(SliderSegment(16, 0.5, owner));
                stick.Children.Add(SliderSegment(8, 1, owner));
                return stick;
            });
        };
        slider.HorizontalAlignment = HorizontalAlignment.Stretch;
        slider.VerticalAlignment = VerticalAlignment.Center;
        GreenSlider(slider);
    }

    private static Button Chip(string text)
    {
        // The button gets an empty action, so a click does nothing unless a handler is added
        // later.
        Button button = PanelButton(text, () => { }, null);
        button.Height = 24; button.FontSize = 12; button.Padding = new Thickness(6, 0);
        button.Background = Face;
        button.BorderThickness = new Thickness(1);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        SetRim(button, false, new Thickness(1));
        return button;
    }

    /// <summary>
    /// The pickers' own dropdown theme, so the dropdowns do not follow the application theme's palette;
    /// the body tones equal the combo boxes' own face and rim.
    /// </summary>
    private static ControlTheme PickerTheme() => _pickerTheme ??= FlyoutTheme(Face, FaceCorner, 4);

    /// <summary>
    /// The colour picker's dropdown theme: wider rounding and generous padding on the bubble face.
    /// </summary>
    private static ControlTheme ColorPickerTheme() =>
        _colorPickerTheme ??= FlyoutTheme(PopupFace, new CornerRadius(12), 12);

    /// <summary>
    /// The template replaces the stock flyout frame with one border. The content presenter must
    /// keep the name PART_ContentPresenter, since the presenter looks the part up by that name.
    /// </summary>
    internal static ControlTheme FlyoutTheme(IBrush background, CornerRadius corner, double padding)
    {
        ControlTheme theme = new(typeof(FlyoutPresenter));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<FlyoutPresenter>((FlyoutPresenter presenter, INameScope _) => new Border
            {
                Background = background, BorderBrush = FaceBorder, BorderThickness = new Thickness(1),
                CornerRadius = corner, Padding = new Thickness(padding),
                Child = new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    [!ContentPresenter.ContentProperty] = presenter[!ContentControl.ContentProperty],
                },
            })));
        return theme;
    }

    /// <summary>A panel's component colours: the application's theme keys, with fallbacks when they are missing.</summary>
    private static IBrush Lit =>
        Application.Current?.FindResource("OnceColor-GreenDark") as IBrush ?? LitFallback;

    internal static IBrush Rim =>
        Application.Current?.FindResource("OnceColor-Green") as IBrush ?? RimFallback;

    private static Button PanelButton(string text, Action onClick, string? tooltip = null)
    {
        Button button = TimelineUi.TextButton(text, onClick, tooltip);
        button.CornerRadius = FaceCorner;
        return button;
    }
}

/*
 * Builds a dropdown selector entirely in code: a clickable display strip shows the selected item's
 * text and optional icon, and a popup below it holds a ListBox of Items. SelectedItem is bound
 * two-way to the ListBox selection, and any selection change closes the popup. Row text and
 * display text both come from one converter that reads the property named by DisplayMember through
 * reflection, while icons are read the same way through IconDisplayMember. The popup's frame
 * (border, corners, padding, scrollbar offset) is recomputed whenever the control's border brush,
 * border thickness, corner radius or PopupBackground changes. The constructor must build the
 * visual tree before it wires events or styles the frame, because those steps use the controls it
 * creates.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Nornevia.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Controls;

public class ComboboxControl : UserControl {
    /// <summary>
    /// These are registered as attached properties but are read and written through the instance
    /// wrappers below, like ordinary styled properties.
    /// </summary>
    public static readonly StyledProperty<string> HintTextProperty = AvaloniaProperty.RegisterAttached<ComboboxControl, string>(nameof(HintText), typeof(ComboboxControl), string.Empty);
    public static readonly StyledProperty<string> DisplayMemberProperty = AvaloniaProperty.RegisterAttached<ComboboxControl, string>(nameof(DisplayMember), typeof(ComboboxControl), string.Empty);
    public static readonly StyledProperty<string> IconDisplayMemberProperty = AvaloniaProperty.RegisterAttached<ComboboxControl, string>(nameof(IconDisplayMember), typeof(ComboboxControl), null);
    public static readonly StyledProperty<Thickness> ItemInnerMarginProperty = AvaloniaProperty.RegisterAttached<ComboboxControl, Thickness>(nameof(ItemInnerMargin), typeof(ComboboxControl), new Thickness(0));
    public static readonly StyledProperty<object> ItemsProperty = AvaloniaProperty.RegisterAttached<ComboboxControl, object>(nameof(Items), typeof(ComboboxControl), null);
    public static readonly StyledProperty<object> SelectedItemProperty = AvaloniaProperty.RegisterAttached<ComboboxControl, object>(nameof(SelectedItem), typeof(ComboboxControl), null, defaultBindingMode: BindingMode.TwoWay);
    /// <summary>
    /// The default is looked up in application resources when the type is initialised, so
    /// Application.Current must already exist by then.
    /// </summary>
    public static readonly StyledProperty<IBrush> PopupBackgroundProperty = AvaloniaProperty.RegisterAttached<ComboboxControl, IBrush>(nameof(PopupBackground), typeof(ComboboxControl), (SolidColorBrush)Application.Current.FindResource("OnceColor-Grey"));
    public static readonly StyledProperty<IBrush> HighlightBackgroundProperty = AvaloniaProperty.RegisterAttached<ComboboxControl, IBrush>(nameof(HighlightBackground), typeof(ComboboxControl), (SolidColorBrush)Application.Current.FindResource("OnceColor-ButtonBackgroundDark"));
    public static readonly StyledProperty<IBrush> HighlightForegroundProperty = AvaloniaProperty.RegisterAttached<ComboboxControl, IBrush>(nameof(HighlightForeground), typeof(ComboboxControl), Brushes.White);
    /// <summary>
    /// Corners used when the control draws no visible border: a square top-left, 5 at top-right and
    /// 9 on both bottom corners.
    /// </summary>
    private static readonly CornerRadius UnframedListCorners = new(0, 5, 9, 9);

    public TextBox displayMemberValue;
    public Popup popup;
    public ListBox SrchResultList;
    public Grid btn;
    private Border popupBorder;

    /// <summary>
    /// Expects two values, the item and a property name. A string item is shown as is; any other
    /// non-null item yields the ToString of the named property, so an item whose Name is "Alpha"
    /// with DisplayMember "Name" gives "Alpha". A null item, an empty name or a different value
    /// count gives an empty string.
    /// </summary>
    public static FuncMultiValueConverter<object, string> FuncBindingPropertySelectorConverter { get; } = new FuncMultiValueConverter<object, string>((objects) => {
        List<object> objList = objects.ToList();

        if (objList.Count == 2) {
            if (objList[0] is string)
                return objList[0] as string;

            var propertyName = objList[1] as string;

            if (objList[0] != null && !string.IsNullOrEmpty(propertyName)) {
                return objList[0].GetType().GetProperty(propertyName).GetValue(objList[0])!.ToString();
            }
        }

        return string.Empty;
    });
    public string HintText {
        get => GetValue(HintTextProperty);
        set => SetValue(HintTextProperty, value);
    }
    public string DisplayMember {
        get => GetValue(DisplayMemberProperty);
        set => SetValue(DisplayMemberProperty, value);
    }
    public string IconDisplayMember {
        get => GetValue(IconDisplayMemberProperty);
        set => SetValue(IconDisplayMemberProperty, value);
    }
    public Thickness ItemInnerMargin {
        get => GetValue(ItemInnerMarginProperty);
        set => SetValue(ItemInnerMarginProperty, value);
    }
    public object Items {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }
    public object SelectedItem {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }
    public IBrush PopupBackground {
        get => GetValue(PopupBackgroundProperty);
        set => SetValue(PopupBackgroundProperty, value);
    }
    public IBrush HighlightBackground {
        get => GetValue(HighlightBackgroundProperty);
        // Only assignments through this CLR setter rebuild the pointer-over row style. Values that
        // reach the property through bindings or styles go straight to SetValue and skip this
        // code. The fallback chain is the property value, then the app resource, then a dark grey
        // of 60,60,60.
        set {
            SetValue(HighlightBackgroundProperty, value);

            itemGridPointerOverStyle.Setters.Clear();
            itemGridPointerOverStyle.Setters.Add(new Setter(
                Panel.BackgroundProperty,
                HighlightBackground
                    ?? (Application.Current?.FindResource("OnceColor-ButtonBackgroundDark") as SolidColorBrush
                    ?? new SolidColorBrush(Color.FromRgb(60, 60, 60)))));
        }
    }
    public IBrush HighlightForeground {
        get => GetValue(HighlightForegroundProperty);
        set => SetValue(HighlightForegroundProperty, value);
    }
    /// <summary>
    /// Order matters: ConstructControl creates SrchResultList, popup and popupBorder, which the
    /// following lines and UpdatePopupFrame dereference.
    /// </summary>
    public ComboboxControl() {
        this.Name = "userControl";
        ConstructControl();
        SrchResultList.SelectionChanged += List_SelectionChanged;

        if (popup != null && !popup.IsLightDismissEnabled) {
            popup.IsLightDismissEnabled = true;
        }
        // Moving focus elsewhere closes an open dropdown.
        LostFocus += ComboboxControl_LostFocus;
        UpdatePopupFrame();
    }
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        base.OnPropertyChanged(change);

        // Only properties that change how the popup frame looks trigger a rebuild; every other
        // change just goes to the base class.
        if (change.Property == BorderBrushProperty ||
            change.Property == BorderThicknessProperty ||
            change.Property == CornerRadiusProperty ||
            change.Property == PopupBackgroundProperty) {
            UpdatePopupFrame();
        }
    }

    private void UpdatePopupFrame() {
        // Called from the constructor and from OnPropertyChanged, so it must tolerate running
        // before the child controls exist.
        if (popupBorder == null || SrchResultList == null)
            return;

        IBrush border = BorderBrush;
        // A border counts as visible only when the brush is non-null, has opacity above zero, is
        // not a fully transparent solid colour, and the thickness is non-zero.
        bool borderVisible = border is { Opacity: > 0 } and not ISolidColorBrush { Color.A: 0 }
                             && BorderThickness != default;

        // Unframed: the border is painted in the popup background so it blends in, and the list
        // keeps the rounded unframed corners and sizes itself to the control's width.
        if (!borderVisible) {
            popupBorder.BorderBrush = PopupBackground ?? Brushes.White;
            popupBorder.CornerRadius = UnframedListCorners;
            popupBorder.Padding = default;
            SrchResultList.CornerRadius = UnframedListCorners;
            SrchResultList.HorizontalAlignment = HorizontalAlignment.Left;
            // Width follows the control's rendered width, so the list lines up with the display
            // strip above it.
            SrchResultList.Bind(Layoutable.WidthProperty, new Avalonia.Data.Binding { Source = this, Path = "Bounds.Width" });
            popupBorder.Margin = new Thickness(0, 1, 0, 0);
            
            SrchResultList.ClearValue(Visual.ClipToBoundsProperty);
            // Removes the framed-mode scrollbar offset if an earlier framed pass added it.
            SrchResultList.Styles.Remove(FramedListScrollBar);
        } else {
            // Framed: content is clipped to the list, and the vertical scrollbar is shifted 8
            // pixels outward by FramedListScrollBar.
            popupBorder.Margin = default;
            SrchResultList.ClipToBounds = true;

            // The check keeps repeated framed passes from adding the same style twice.
            if(!SrchResultList.Styles.Contains(FramedListScrollBar))
                SrchResultList.Styles.Add(FramedListScrollBar);

            popupBorder.BorderBrush = border;
            var c = CornerRadius;
            // The top corners are square so the popup joins the control's bottom edge; the bottom
            // corners repeat the control's own bottom radii.
            popupBorder.CornerRadius = new CornerRadius(0, 0, c.BottomRight, c.BottomLeft);
            // The padding equals the inset of the 45-degree point on a rounded corner, so list
            // content stays inside the curve. With a bottom radius of 9 it is ceil(8 × 0.2929) =
            // ceil(2.34) = 3; with radius 0 or 1 it is 0.
            var padding = Math.Ceiling(Math.Max(0, Math.Max(c.BottomLeft, c.BottomRight) - 1) * (1 - 1 / Math.Sqrt(2)));
            // Padding goes on the left, right and bottom only, leaving the top flush with the
            // control.
            popupBorder.Padding = new Thickness(padding, 0, padding, padding);
            SrchResultList.CornerRadius = default;
            SrchResultList.HorizontalAlignment = HorizontalAlignment.Stretch;
            SrchResultList.ClearValue(Layoutable.WidthProperty);
        }
    }
    
    private void DisplayArea_PointerPressed(object s, PointerPressedEventArgs e) {
        // Marking the press handled stops it from bubbling to ancestors after the dropdown
        // toggles.
        e.Handled = true;
        ToggleDropdownList();
    }

    /// <summary>
    /// Matches vertical ScrollBars. A field initializer runs before the constructor body, so this
    /// style already exists when the constructor calls UpdatePopupFrame.
    /// </summary>
    private readonly Avalonia.Styling.Style FramedListScrollBar
        = new Avalonia.Styling.Style(x => Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.OfType<Avalonia.Controls.Primitives.ScrollBar>(x), ":vertical")) {
        Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0, 0, -8, 0)) }
    };

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e) {
        base.OnPointerWheelChanged(e);

        // While the dropdown is open, wheel events are consumed here so ancestors such as a scroll
        // viewer do not scroll.
        if (popup.IsOpen) {
            e.Handled = true;
        }
    }
    public async void ShowDropdownList() {
        // Anchors the popup to this control each time it opens.
        popup.PlacementTarget = this;
        popup.IsOpen = true;

        await Task.Delay(100);
    }
    public void HideDropdownList() {
        popup.PlacementTarget = this;
        popup.IsOpen = false;
    }
    public void ToggleDropdownList() {
        if (popup.IsOpen) {
            HideDropdownList();
            return;
        }
        ShowDropdownList();
    }
    private void ConstructControl() {
        // Column 0 holds the hit-test border, which wraps the icon, text and arrow. The popup sits
        // in the same grid and opens below.
        var mainGrid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Cursor = new(StandardCursorType.Hand)
        };

        // Invisible hit test control
        var hitArea = new Border {
            [Grid.ColumnProperty] = 0,
            Background = Brushes.Transparent,
            IsHitTestVisible = true
        };
        // A press anywhere on the display strip toggles the dropdown.
        hitArea.PointerPressed += DisplayArea_PointerPressed;

        // Not focusable and not hit-testable, so clicks fall through to hitArea and the box only
        // displays text; its foreground and watermark follow the control.
        displayMemberValue = new TextBox {
            Name = "displayMember",
            [Grid.ColumnProperty] = 1,
            Focusable = false,
            Padding = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.WrapWithOverflow,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            [!TextBox.ForegroundProperty] = new Binding("Foreground") {Source = this},
            [!TextBox.WatermarkProperty] = new Binding("HintText") {Source = this},
            VerticalContentAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };

        // HintText is read once here while the binding is built. Later HintText changes reach the
        // box through the Watermark binding instead.
        var displayBinding = new MultiBinding {
            Bindings = new List<BindingBase>() {
                new Binding() {
                    Path=nameof(SelectedItem),
                    Source=this
                },
                new Binding() {
                    Path=nameof(DisplayMember),
                    Source=this
                }
            },
            FallbackValue = HintText ?? string.Empty,
            Converter = FuncBindingPropertySelectorConverter
        };
        displayMemberValue.Bind(TextBox.TextProperty, displayBinding);

        mainGrid.Children.Add(hitArea);

        var contentGrid = new Grid {
            [Grid.ColumnProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            [!Layoutable.MarginProperty] = new Binding("ItemInnerMargin") { Source = this }
        };

        // A fixed 30-pixel arrow area in the right column of contentGrid.
        btn = new Grid {
            Width = 30,
            Background = Brushes.Transparent,
            [Grid.ColumnProperty] = 2,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        btn.Children.Add(new Image {
            Source = StringToIImageResolver.Resolve("DropDownIcon|OnceColor-White"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 10
        });

        var displayIcon = new ImageControl {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 0,
            Name = "displayIcon"
        };
        // Recomputes whenever SelectedItem or IconDisplayMember changes. A null item, a blank
        // member name or a property missing from the item type yields null.
        var iconSource = this.WhenAnyValue(
            x => x.SelectedItem,
            x => x.IconDisplayMember,
            (item, member) => {
                if (item == null || string.IsNullOrWhiteSpace(member)) return null;
                return item.GetType().GetProperty(member)?.GetValue(item);
            });
        displayIcon.Bind(ImageControl.SourceProperty, iconSource);
        // The icon is hidden whenever no icon value was found, so its 16-pixel slot collapses.
        displayIcon.Bind(IsVisibleProperty, iconSource.Select(v => v != null));

        contentGrid.Children.Add(displayIcon);
        contentGrid.Children.Add(displayMemberValue);
        contentGrid.Children.Add(btn);
        hitArea.Child = contentGrid;

        // The popup's width tracks the control's rendered width, and its height is capped at 400.
        popup = new Popup {
            MaxHeight = 400,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsLightDismissEnabled = true
        };
        popup.Bind(Layoutable.WidthProperty, new Binding {
            Source = this,
            Path = "Bounds.Width"
        });

        // Initial corner and margin values match the unframed layout; UpdatePopupFrame replaces
        // them at the end of the constructor.
        popupBorder = new Border {
            CornerRadius = new CornerRadius(0, 5, 9, 9),
            BorderThickness = new Thickness(1),
            [!Border.BackgroundProperty] = new Binding {
                Path = nameof(PopupBackground),
                FallbackValue = Brushes.White,
                TargetNullValue = Brushes.White,
                Source = this
            },
            Margin = new Thickness(0, 1, 0, 0)
        };

        // SelectedItem is bound two-way, so a click in the list writes back to the control's
        // SelectedItem and from there refreshes the display text and icon. ItemsSource follows
        // Items.
        SrchResultList = new ListBox {
            MaxHeight = 300,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            [!TemplatedControl.FontSizeProperty] = new Binding("FontSize") { Source = this, FallbackValue = 14, TargetNullValue = 14 },
            FontWeight = FontWeight.Thin,
            Background = Brushes.Transparent,
            [!TemplatedControl.ForegroundProperty] = new Binding("Foreground") { Source = this, FallbackValue = Brushes.Black, TargetNullValue = Brushes.Black },
            CornerRadius = new CornerRadius(0, 5, 9, 9),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding() { Path = nameof(SelectedItem), Source = this, Mode = BindingMode.TwoWay },
            [!ItemsControl.ItemsSourceProperty] = new Binding() { Path = nameof(Items), Source = this },
            [!Layoutable.WidthProperty] = new Binding() { Source = this, Path = "Bounds.Width" }
        };
        // The second argument turns off recycling, so each item gets a freshly built row from
        // CreateListItem.
        SrchResultList.ItemTemplate = new FuncDataTemplate<object>(CreateListItem, false);

        /* SCROLLBAR HIDE BUGS / settings */
        ScrollViewer.SetAllowAutoHide((Control)SrchResultList, false);

        popupBorder.Child = SrchResultList;
        popup.Child = popupBorder;

        mainGrid.Children.Add(popup);

        this.Content = mainGrid;

        // Attaches the hover styles that target the rows named ItemGrid.
        ApplyItemGridStyles();
    }
    private Control CreateListItem(object item, INameScope scope) {
        // The name ItemGrid is what the hover styles in ApplyItemGridStyles select on. The
        // background is bound to the templated parent's background.
        Grid parentGrid = new Grid {
            Name = "ItemGrid",
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new(StandardCursorType.Hand),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            [!Panel.BackgroundProperty] = new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) },
        };

        var imageControl = new ImageControl {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 0
        };
        // The image's DataContext is the row's item. Combining it with IconDisplayMember refreshes
        // the icon when either one changes.
        var img = imageControl.WhenAnyValue(x => x.DataContext);
        var iconname = this.WhenAnyValue(x => x.IconDisplayMember);
        var iconSource = img.CombineLatest(iconname, (context, member) => {
            if (context == null || string.IsNullOrWhiteSpace(member)) return null;
            return context.GetType().GetProperty(member)?.GetValue(context);
        });
        imageControl.Bind(ImageControl.SourceProperty, iconSource);
        imageControl.Bind(IsVisibleProperty, iconSource.Select(v => v != null));

        // The foreground is bound at Style priority rather than as a local value, so the hover
        // style that sets white can override it.
        var textBlock = new TextBlock {
            [Grid.ColumnProperty] = 1,
            FontWeight = FontWeight.Regular,
            Background = Brushes.Transparent,
            Padding = new Thickness(10, 5, 10, 5),
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.ForegroundProperty] = new Binding("Foreground") { Source = this, FallbackValue = Brushes.Black, TargetNullValue = Brushes.Black, Priority = BindingPriority.Style },
            [!TextBlock.FontSizeProperty] = new Binding("FontSize") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) }
        };

        // The same converter as the display strip, fed with this row's item as the TextBlock's
        // DataContext.
        var multi = new MultiBinding {
            Bindings = new List<BindingBase>() {
                new Binding() {
                    RelativeSource = new RelativeSource(RelativeSourceMode.Self),
                    Path="DataContext"
                },
                new Binding() {
                    Path=nameof(DisplayMember),
                    Source=this
                }
            },
            Converter = FuncBindingPropertySelectorConverter
        };
        textBlock.Bind(TextBlock.TextProperty, multi);

        parentGrid.Children.Add(imageControl);
        parentGrid.Children.Add(textBlock);
        return parentGrid;
    }
    private void ComboboxControl_LostFocus(object? sender, RoutedEventArgs e) {
        if (popup.IsOpen) {
            HideDropdownList();
        }
    }
    private void ComboboxControl_Initialized(object? sender, EventArgs e) {
        if (Parent != null)
            DataContext = Parent.DataContext;
    }
    private Style? itemGridPointerOverStyle;
    /// <summary>
    /// Each call adds another set of three styles to this control and replaces the
    /// itemGridPointerOverStyle field with the newest one.
    /// </summary>
    public void ApplyItemGridStyles() {
        var itemStyle = new Avalonia.Styling.Styles();

        // Keeps the display text box transparent with a white foreground while the pointer is over
        // it.
        var style = new Avalonia.Styling.Style(x => x
                .Is<TextBox>()
                .Name("displayMember")
                .Class(":pointerover"));
        style.Setters.Add(new Setter(
            TemplatedControl.BackgroundProperty,
            Brushes.Transparent));
        style.Setters.Add(new Setter(
            TemplatedControl.ForegroundProperty,
            Brushes.White));

        itemGridPointerOverStyle = new Avalonia.Styling.Style(x => x
                .Is<Grid>()          // Your Grid class
                .Name("ItemGrid")           // Name selector
                .Class(":pointerover"));     // Pointer Over pseudoclass
        itemGridPointerOverStyle.Setters.Add(new Setter(
            Panel.BackgroundProperty,
            HighlightBackground
                ?? (Application.Current?.FindResource("OnceColor-ButtonBackgroundDark") as SolidColorBrush
                ?? new SolidColorBrush(Color.FromRgb(60, 60, 60)))));

        // Turns TextBlocks that are direct children of a hovered row white.
        var textBlockStyle = new Avalonia.Styling.Style(x => x
                .Is<Grid>()
                .Name("ItemGrid")
                .Class(":pointerover")
                .Child().OfType<TextBlock>());
        textBlockStyle.Setters.Add(new Setter(
            TextBlock.ForegroundProperty,
            Brushes.White));


        itemStyle.Add(style);
        itemStyle.Add(itemGridPointerOverStyle);
        itemStyle.Add(textBlockStyle);
        base.Styles.Add(itemStyle);
    }
    private void List_SelectionChanged(object? sender, SelectionChangedEventArgs e) {
        // Selection changes from code, such as setting SelectedItem through its binding, also
        // reach this handler and close the popup.
        HideDropdownList();
    }
}

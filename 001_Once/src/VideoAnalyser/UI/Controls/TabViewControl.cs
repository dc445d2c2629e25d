/*
 * Builds an Avalonia tab header entirely in code. ConstructControl assembles a grid holding a thin
 * accent bar, an icon Image and a title TextBlock. The parts sit in one row, with the bar as a
 * left column, or the bar is a top strip with icon and title centred below, depending on
 * IsBarHorizontal. UpdateImage repaints bar, background, text and icon from IsSelected, IsEnabled
 * and application colour resources, and the pointer handlers apply a hover look to enabled,
 * unselected tabs. Changing IsBarHorizontal rebuilds every part, so all painting reads the current
 * fields at call time.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Globalization;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Defines the <see cref="TabViewControl" />
/// </summary>
public class TabViewControl : Avalonia.Controls.UserControl
{
    /// <summary>
    /// Defines the TitleProperty
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.RegisterAttached<TabViewControl, string>(
            nameof(Title),
            typeof(TabViewControl),
            string.Empty,
            false, BindingMode.OneWay, null, null);

    /// <summary>
    /// Defines the IsSelectedProperty
    /// </summary>
    public static readonly StyledProperty<bool> IsSelectedProperty =
        AvaloniaProperty.RegisterAttached<TabViewControl, bool>(
            nameof(IsSelected),
            typeof(TabViewControl),
            false,
            false, BindingMode.TwoWay, null, null);

    /// <summary>
    /// Defines the IsBarHorizontalProperty
    /// </summary>
    public static readonly StyledProperty<bool> IsBarHorizontalProperty =
        AvaloniaProperty.Register<TabViewControl, bool>(
            nameof(IsBarHorizontal),
             true, false, BindingMode.TwoWay, null, null);

    /// <summary>
    /// Defines the IconSizeProperty
    /// </summary>
    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<TabViewControl, double>(
            nameof(IconSize),
             28, false, BindingMode.OneWay, null, null);

    /// <summary>
    /// Gets or sets the Title
    /// </summary>
    public string Title
    {
        get => GetValue(TitleProperty);
        set
        {
            SetValue(TitleProperty, value);

            // The text itself follows Title through a binding, so this call only refreshes icon
            // and colours.
            UpdateImage();
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether IsSelected
    /// </summary>
    public bool IsSelected
    {
        get => GetValue(IsSelectedProperty);
        set
        {
            SetValue(IsSelectedProperty, value);

            // A real change also reaches OnPropertyChanged, which runs the same repaint again;
            // UpdateImage only assigns colours, so repeating it gives the same result.
            UpdateImage();
        }
    }

    /// <summary>
    /// A plain field rather than a styled property, so it cannot be bound; UpdateImage copies it
    /// into Image.Source on every repaint.
    /// </summary>
    private DrawingImage iconSource;
    /// <summary>
    /// Gets or sets the IconSource
    /// </summary>
    public DrawingImage IconSource
    {
        get => iconSource;
        set
        {
            iconSource = value;

            UpdateImage();
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether IsBarHorizontal
    /// </summary>
    public bool IsBarHorizontal
    {
        get => GetValue(IsBarHorizontalProperty);
        set
        {
            // A change here triggers OnPropertyChanged, which discards and rebuilds the whole
            // visual tree.
            SetValue(IsBarHorizontalProperty, value);
        }
    }

    /// <summary>
    /// Gets or sets the IconSize
    /// </summary>
    public double IconSize
    {
        // Bound to both width and height of the icon in ConstructControl, so the icon is square;
        // the default is 28.
        get => GetValue(IconSizeProperty);
        set
        {
            SetValue(IconSizeProperty, value);
        }
    }

    /// <summary>
    /// Defines the gridBackground
    /// </summary>
    private Grid gridBackground;

    /// <summary>
    /// Defines the bar
    /// </summary>
    private Border bar;

    /// <summary>
    /// Defines the title
    /// </summary>
    private TextBlock title;

    /// <summary>
    /// Defines the Image
    /// </summary>
    public Avalonia.Controls.Image Image;

    /// <summary>
    /// Initializes a new instance of the <see cref="TabViewControl"/> class.
    /// </summary>
    public TabViewControl()
    {
        ConstructControl();

        // Each call creates a new bar, title, Image and grid and replaces Content, so after this
        // second call the fields refer only to the second set.
        ConstructControl();

        // Subscribed once; the handlers read the fields when they fire, so they keep working on
        // parts created by later rebuilds.
        this.PointerEntered += TabViewControl_PointerEntered;
        this.PointerExited += TabViewControl_PointerExited;
    }

    /// <summary>
    /// The TabControl_Initialized
    /// </summary>
    /// <param name="sender">The sender<see cref="object?"/></param>
    /// <param name="e">The e<see cref="EventArgs"/></param>
    private void TabControl_Initialized(object? sender, EventArgs e)
    {
        // Detaches the current grid before a fresh one is built and assigned.
        Content = null;
        
        ConstructControl();
    }

    /// <summary>
    /// The OnPropertyChanged
    /// </summary>
    /// <param name="change">The change<see cref="AvaloniaPropertyChangedEventArgs"/></param>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == IsSelectedProperty)
        {
            // Catches IsSelected changes made by bindings or styles, which set the property
            // without going through the CLR setter.
            UpdateImage();
        }
        else if (change.Property == IsBarHorizontalProperty)
        {
            Content = null;

            // The two layouts differ in structure, not just in values, so the parts are rebuilt
            // rather than rearranged.
            ConstructControl();

            // The freshly built parts start grey and without an icon source, so selection colours
            // and the icon must be applied again.
            UpdateImage();
        }
    }

    /// <summary>
    /// The ConstructControl
    /// </summary>
    private void ConstructControl()
    {
        bar = new()
        {
            Background = Application.Current?.FindResource("OnceColor-Grey") as SolidColorBrush,
            Transitions = new Transitions()
            {
                new BrushTransition()
                {
                    // Background changes on the bar fade over 250 ms, because UpdateImage and the
                    // hover handlers assign new brushes rather than snapping colours.
                    Duration = TimeSpan.FromMilliseconds(250),
                    Easing = new CubicEaseInOut(),
                    Property = BackgroundProperty
                }
            }
        };

        // Requires a running Application that holds a "UIFont" resource, since Application.Current
        // is dereferenced with the null-forgiving operator.
        title = new TextBlock()
        {
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding()
            {
                Source = this,
                Path = nameof(Title),
                Converter = new FuncValueConverter<string, string>(
                    (str) =>
                    {
                        TextInfo culture = CultureInfo.CurrentCulture.TextInfo;

                        string result = string.Empty;
                        // Splitting on single spaces keeps empty parts, so runs of spaces survive:
                        // "VIDEO  analysis" lowers to "video  analysis", splits into "video", ""
                        // and "analysis", and rebuilds as "Video" + " " + "" + " Analysis" =
                        // "Video  Analysis".
                        string[] parts = culture.ToLower(str).Split(' ');
                        bool isFirst = true;

                        foreach (var part in parts)
                        {
                            string extra = " ";

                            // Only the first word gets no leading separator, which keeps the
                            // result from starting with a space.
                            if (isFirst)
                            {
                                isFirst = false;

                                extra = "";
                            }

                            // The word is already lower-case, so ToTitleCase just raises its first
                            // letter.
                            result += extra + culture.ToTitleCase(part);
                        }

                        return result;
                    }),
                FallbackValue = Title
            },
            [!TextBlock.FontSizeProperty] = new Binding()
            {
                Source = this,
                Path = nameof(FontSize),
                FallbackValue = 20,
                TargetNullValue = 20
            },
            [!TextBlock.FontWeightProperty] = new Binding()
            {
                Source = this,
                Path = nameof(FontWeight)
            },
            Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush,
            FontFamily = (Avalonia.Media.FontFamily)
                Application.Current!.FindResource("UIFont")!,
            Margin = new Thickness(0, 0, 36, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        // Exposed publicly so callers can reach the icon, but each rebuild swaps in a new
        // instance.
        Image = new()
        {
            [!Avalonia.Controls.Image.WidthProperty] = new Binding()
            {
                Source = this,
                Path = nameof(IconSize)
            },
            [!Avalonia.Controls.Image.HeightProperty] = new Binding()
            {
                Source = this,
                Path = nameof(IconSize)
            }
        };

        if (IsBarHorizontal)
        {
            // Columns are an 8 px bar, an 80 px icon slot and the rest for the title, at a fixed
            // height of 70.
            gridBackground = new()
            {
                ColumnDefinitions = new("8,80,*"),

                Height = 70,
                Background = (Avalonia.Media.SolidColorBrush?)
                    Application.Current!.FindResource("OnceColor-Grey"),

                Transitions = new Transitions()
                {
                    new BrushTransition()
                    {
                        Duration = TimeSpan.FromMilliseconds(250),
                        Easing = new CubicEaseInOut(),
                        Property = Panel.BackgroundProperty
                    }
                }
            };

            gridBackground.Children.Add(bar);
            Grid.SetColumn(bar, 0);

            gridBackground.Children.Add(Image);
            Grid.SetColumn(Image, 1);

            gridBackground.Children.Add(title);
            Grid.SetColumn(title, 2);
        }
        else
        {
            // A 5 px top row holds the bar and the second row holds the content; no fixed height
            // is set here.
            gridBackground = new()
            {
                RowDefinitions = new("5,*"),

                Background = (Avalonia.Media.SolidColorBrush?)
                    Application.Current!.FindResource("OnceColor-Grey"),

                Transitions = new Transitions()
                {
                    new BrushTransition()
                    {
                        Duration = TimeSpan.FromMilliseconds(250),
                        Easing = new CubicEaseInOut(),
                        Property = Panel.BackgroundProperty
                    }
                }
            };

            gridBackground.Children.Add(bar);
            Grid.SetRow(bar, 0);

            // Replaces the title's 36 px right margin from the horizontal layout with an 8 px gap
            // after the icon.
            Image.Margin = new Thickness(0, 0, 8, 0);
            title.Margin = new Thickness(0, 0);

            StackPanel panel = new()
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(25, 0),
                [Grid.RowProperty] = 1
            };
            gridBackground.Children.Add(panel);

            Grid.SetColumn(Image, 0);
            Grid.SetColumn(title, 1);

            panel.Children.Add(Image);
            panel.Children.Add(title);
        }

        // Makes the new tree visible; from here the fields reference its parts.
        Content = gridBackground;
    }

    /// <summary>
    /// The TabViewControl_PointerEntered
    /// </summary>
    /// <param name="sender">The sender<see cref="object?"/></param>
    /// <param name="e">The e<see cref="PointerEventArgs"/></param>
    private void TabViewControl_PointerEntered(object? sender, PointerEventArgs e)
    {
        // Selected or disabled tabs keep the look UpdateImage gave them, so hover never overrides
        // the selection colours.
        if (title != null && IsEnabled && !IsSelected)
        {
            if (Application.Current?.FindResource("OnceColor-GreyDark") is SolidColorBrush brush)
            {
                // New brushes are created from the resource's colour so the transitions animate
                // and the shared resource brush itself is never modified.
                gridBackground.Background = new SolidColorBrush(brush.Color, brush.Opacity);
                bar.Background = new SolidColorBrush(brush.Color, brush.Opacity);

                title.Foreground = new SolidColorBrush(Colors.White, 1);
                
                // Tints the icon by changing its drawing's brush, not the Image.
                SetAppIconColor(Image, "OnceColor-White");
            }
        }
    }

    /// <summary>
    /// The TabViewControl_PointerExited
    /// </summary>
    /// <param name="sender">The sender<see cref="object?"/></param>
    /// <param name="e">The e<see cref="PointerEventArgs"/></param>
    private void TabViewControl_PointerExited(object? sender, PointerEventArgs e)
    {
        if (title != null && IsEnabled && !IsSelected)
        {
            if (Application.Current?.FindResource("OnceColor-Grey") is SolidColorBrush brush)
            {
                gridBackground.Background = new SolidColorBrush(brush.Color, brush.Opacity);
                bar.Background = new SolidColorBrush(brush.Color, brush.Opacity);

                // Restores the same light grey that UpdateImage uses for an enabled, unselected
                // title.
                title.Foreground = (SolidColorBrush?)
                   Application.Current!.FindResource("OnceColor-GreyLight");
                
                SetAppIconColor(Image, "OnceColor-GreyLight");
            }
        }
    }


    /// <summary>
    /// The UpdateImage
    /// </summary>
    private void UpdateImage()
    {
        // Skips painting until all parts exist, since the setters may run before the parts are
        // built.
        if (Image != null && bar != null && title != null && gridBackground != null)
        {
            // Reassigning the source on each repaint lets a rebuilt Image pick up the current
            // icon.
            Image.Source = IconSource;

            // Selected tab: white icon, green bar, dark grey background and white text. The text
            // and background change only if both brush resources are found.
            if (IsSelected)
            {
                SetAppIconColor(Image, "OnceColor-White");

                if (Application.Current?.FindResource("OnceColor-Green") is SolidColorBrush brush)
                {
                    bar.Background = new SolidColorBrush(brush.Color, brush.Opacity);

                    if (Application.Current?.FindResource("OnceColor-GreyDark") is SolidColorBrush brushB)
                    {
                        gridBackground.Background = new SolidColorBrush(brushB.Color, brushB.Opacity);

                        title.Foreground = new SolidColorBrush(Colors.White, 1);
                    }
                }
            }
            else
            {
                // Unselected tab: bar and background share the same grey, which hides the bar.
                // Icon and text use light grey when enabled and the disabled colour otherwise.
                SetAppIconColor(Image, IsEnabled ? "OnceColor-GreyLight" : "OnceColor-Disabled");

                if (Application.Current?.FindResource("OnceColor-Grey") is SolidColorBrush brush)
                {
                    bar.Background = new SolidColorBrush(brush.Color, brush.Opacity);

                    gridBackground.Background = new SolidColorBrush(brush.Color, brush.Opacity);

                    if (Application.Current?.FindResource(IsEnabled ? "OnceColor-GreyLight" : "OnceColor-Disabled") is SolidColorBrush brushB)
                    {
                        title.Foreground = new SolidColorBrush(brushB.Color, brushB.Opacity);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The SetAppIconColor
    /// </summary>
    /// <param name="img">The img<see cref="Avalonia.Controls.Image"/></param>
    /// <param name="colorKey">The colorKey<see cref="string"/></param>
    public static void SetAppIconColor(Avalonia.Controls.Image img, string colorKey)
    {
        // Returns without change for a null image or an image with no source.
        if (img?.Source == null)
            return;

        // Only a DrawingImage with a drawing can be tinted; other image sources are left as they
        // are.
        if (img.Source is not DrawingImage di || di == null || di.Drawing == null)
            return;

        // Only a top-level GeometryDrawing is handled, so any other drawing type keeps its
        // colours.
        if (di.Drawing is GeometryDrawing drawing)
        {
            if (drawing.Brush is SolidColorBrush brush)
            {
#pragma warning disable CS8619 // Nullability of reference types in value doesn't match target type.
                // colorKey must name a SolidColorBrush resource. The existing brush's Color is
                // changed in place, so everything else that draws with this same brush shows the
                // new colour too.
                brush.Color = ((SolidColorBrush)
                    (Application.Current?.FindResource(colorKey ?? "OnceColor-White")!)).Color;
#pragma warning restore CS8619 // Nullability of reference types in value doesn't match target type.
            }

            // The brush was altered rather than replaced, so the image is told to redraw.
            img.InvalidateVisual();
        }
    }
}

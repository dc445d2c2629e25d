/*
 * Draws a fixed-size integer spinner built entirely in code: a bordered box holding optional
 * leading text, the current value, and up and down repeat buttons. Value is kept between Minimum
 * and Maximum in two places. The Value setter clamps, and observers on Value, Minimum and Maximum
 * call ApplyLimits, which also catches values set straight through the property system.
 * ApplyLimits also enables or disables each button at its limit. The child controls read the
 * styled properties through bindings, so changing LeadingText, ShowLeadingText, Background or
 * Value updates the display.
 */
using Avalonia;
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System.Reactive.Linq;

namespace Once.VideoAnalyser.UI.Controls;

public class NumericSpinnerControl : UserControl
{
    private RepeatButton _increaseButton = null!;
    private RepeatButton _decreaseButton = null!;
    private TextBlock valueInput = null!;
    private TextBlock _leading = null!;

    public static readonly StyledProperty<int> ValueProperty =
        AvaloniaProperty.Register<NumericSpinnerControl, int>(
            nameof(Value),
            defaultValue: 0);

    public static readonly StyledProperty<int> MinimumProperty =
        AvaloniaProperty.Register<NumericSpinnerControl, int>(
            nameof(Minimum),
            defaultValue: 0);

    public static readonly StyledProperty<int> MaximumProperty =
        AvaloniaProperty.Register<NumericSpinnerControl, int>(
            nameof(Maximum),
            defaultValue: 100);

    public static readonly StyledProperty<bool> ShowLeadingTextProperty =
       AvaloniaProperty.Register<NumericSpinnerControl, bool>(
           nameof(ShowLeadingText),
           defaultValue: false);

    public static readonly StyledProperty<string> LeadingTextProperty =
       AvaloniaProperty.Register<NumericSpinnerControl, string>(
           nameof(LeadingText),
           defaultValue: "+");

    /// <summary>
    /// Hides the inherited Background. Its default brush is looked up once, when the property is
    /// registered, from application resources, and is null if no application exists at that moment.
    /// The border built below binds to this property.
    /// </summary>
    public static readonly new StyledProperty<IBrush> BackgroundProperty =
        AvaloniaProperty.Register<NumericSpinnerControl, IBrush>(
        nameof(Background),
        defaultValue: (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyDarkInputBackground")!);

    public int Value
    {
        get => GetValue(ValueProperty);
        // Clamps against the current limits: with Minimum 0 and Maximum 100, setting 150 stores
        // 100. If Minimum exceeds Maximum, the result is Minimum.
        set => SetValue(ValueProperty, Clamp(value));
    }

    public int Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public int Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }
    public bool ShowLeadingText
    {
        get => GetValue(ShowLeadingTextProperty);
        set => SetValue(ShowLeadingTextProperty, value);
    }

    public new IBrush Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }
    public string LeadingText
    {
        get => GetValue(LeadingTextProperty);
        set => SetValue(LeadingTextProperty, value);
    }

    private int Clamp(int v) =>
        Math.Max(Minimum, Math.Min(Maximum, v));

    public NumericSpinnerControl()
    {
        ConstructControl();

        // These subscriptions are made after ConstructControl, so the buttons already exist when
        // each observable reports its current value and ApplyLimits first runs.
        this.GetObservable(ValueProperty).Subscribe(_ => ApplyLimits());
        this.GetObservable(MinimumProperty).Subscribe(_ => ApplyLimits());
        this.GetObservable(MaximumProperty).Subscribe(_ => ApplyLimits());
    }

    private void ConstructControl()
    {
        var parent = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Background = Brushes.Transparent
        };

        // A fixed 64 by 32 box whose background and border brush follow this control's Background
        // and BorderBrush through bindings with this control as source.
        var border = new Border
        {
            Width = 64,
            Height = 32,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6),
            [!Border.BackgroundProperty] = new Avalonia.Data.Binding(nameof(Background))
            {
                Source = this
            },
            Child = parent,
            [!Border.BorderBrushProperty] = new Avalonia.Data.Binding(nameof(BorderBrush))
            {
                Source = this
            },
            BorderThickness = new Thickness(1)
        };

        _leading = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 2, 0),
            FontSize = 11,
        };
        _leading.Bind(TextBlock.TextProperty, this.GetObservable(LeadingTextProperty));
        // The leading text is hidden unless ShowLeadingText is true, which it is not by default.
        _leading.Bind(IsVisibleProperty, this.GetObservable(ShowLeadingTextProperty));
        Grid.SetColumn(_leading, 0);
        parent.Children.Add(_leading);

        valueInput = new TextBlock
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White,
            FontSize = 11,
        };
        valueInput.Bind(TextBlock.TextProperty, this.GetObservable(ValueProperty).Select(v => v.ToString()));
        Grid.SetColumn(valueInput, 1);
        parent.Children.Add(valueInput);

        var arrows = new Grid
        {
            RowDefinitions = new RowDefinitions("*,*"),
            Margin = new Thickness(2, 0, 2, 0)
        };

        _increaseButton = new RepeatButton
        {
            Content = CreateUpArrow(),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0)
        };
        // The increment goes through the Value setter, so it is clamped. A held RepeatButton keeps
        // raising Click until ApplyLimits disables it at Maximum.
        _increaseButton.Click += (_, _) => Value++;
        Grid.SetRow(_increaseButton, 0);
        arrows.Children.Add(_increaseButton);

        _decreaseButton = new RepeatButton
        {
            Content = CreateDownArrow(),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0)
        };
        _decreaseButton.Click += (_, _) => Value--;
        Grid.SetRow(_decreaseButton, 1);
        arrows.Children.Add(_decreaseButton);

        Grid.SetColumn(arrows, 2);
        parent.Children.Add(arrows);

        Content = border;

        // Sets the first enabled states: with the defaults of Value 0 and Minimum 0, decrease
        // starts disabled and increase enabled.
        ApplyLimits();
    }

    private Control CreateUpArrow()
    {
        var icon = new PathIcon
        {
            Data = Geometry.Parse("M0,3 L4,0 L8,3 Z"),
            Foreground = Brushes.White,
            Width = 8,
            Height = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        return icon;
    }

    private Control CreateDownArrow()
    {
        var icon = new PathIcon
        {
            Data = Geometry.Parse("M0,0 L4,3 L8,0 Z"),
            Foreground = Brushes.White,
            Width = 8,
            Height = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        return icon;
    }

    /// <summary>
    /// Setting Value here re-enters this method through the Value observer, and the nested call
    /// finds the value in range and sets the button states. The null checks cover any call made
    /// before the buttons are created.
    /// </summary>
    private void ApplyLimits()
    {
        if (Value < Minimum)
            Value = Minimum;

        if (Value > Maximum)
            Value = Maximum;

        if (_increaseButton is not null)
            _increaseButton.IsEnabled = Value < Maximum;

        if (_decreaseButton is not null)
            _decreaseButton.IsEnabled = Value > Minimum;
    }
}

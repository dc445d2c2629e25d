/*
 * Static helpers for the video analyser's timeline. They format times, ease values and build
 * Avalonia toolbar buttons from one shared set of brushes. They also draw SkiaSharp glyphs for
 * bands and keys, generate ruler and action-axis ticks, and turn drag travel past a lane's end
 * into a new scale and scroll. Buttons go through Chrome for their base look, IconChrome for icon
 * fills that track hover and checked state, or SetImage/ShowImage for bitmap pairs stored in the
 * button's Tag. Shared state is a bitmap cache that is never emptied and one static reference to
 * the open key-mode menu. Both tick generators pick their step with TickStepSeconds against the
 * same TickSpacingPx.
 */
namespace Once.VideoAnalyser.UI.Controls;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Once.CoachBoard.UI.Helper;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Localization;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

internal static class TimelineUi
{
    /// <summary>
    /// Used only by RefusesPress to log presses it turns down.
    /// </summary>
    private static readonly NLog.Logger NewLog = NLog.LogManager.GetLogger("NewDrawing");
    /// <summary>
    /// BandParts uses this width to decide whether a right-aligned or centred label clears the
    /// glyph at the band's start.
    /// </summary>
    public const float BandGlyphWidthPx = 17f;

    /// <summary>
    /// At one minute or more the result is "m:ss" from the clamped span, so 75.4 gives "1:15".
    /// Below a minute the raw value is printed: with one decimal when it is under 10 and fractional
    /// (3.4 gives "3.4"), otherwise rounded to a whole number (12.6 gives "13").
    /// </summary>
    internal static string FormatTime(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0d, seconds));
        return span.TotalMinutes >= 1d
            ? $"{(int)span.TotalMinutes}:{span.Seconds:00}"
            : seconds.ToString(seconds < 10d && seconds % 1d != 0d ? "0.0" : "0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// EaseIn and EaseOut share one cubic Bezier with control points (0.2, 0) and (0, 1), and their
    /// endpoints are returned exactly. Every other kind uses a symmetric cubic ease-in-out, so t =
    /// 0.25 gives 0.0625 and t = 0.75 gives 0.9375.
    /// </summary>
    internal static double Ease(EaseKind kind, double t)
    {
        t = Math.Clamp(t, 0d, 1d);
        return kind switch
        {
            EaseKind.EaseIn or EaseKind.EaseOut => t is <= 0d or >= 1d ? t : CubicBezierAt(0.2, 0d, 0d, 1d, t),
            _ => t < 0.5 ? 4d * t * t * t : 1d - Math.Pow(-2d * t + 2d, 3d) / 2d,
        };
    }

    /// <summary>
    /// Solves a cubic Bezier from (0,0) to (1,1) for y at a given x. It bisects the curve parameter
    /// until x(s) meets the target, which relies on x rising with s, and then evaluates y at that
    /// parameter.
    /// </summary>
    private static double CubicBezierAt(double x1, double y1, double x2, double y2, double x)
    {
        // One coordinate of the curve, with the end points fixed at 0 and 1 and e and f as the two
        // control values.
        static double At(double e, double f, double s) => 3d * (1d - s) * (1d - s) * s * e + 3d * (1d - s) * s * s * f + s * s * s;
        double lo = 0d, hi = 1d;
        // Forty halvings shrink the [0,1] interval to about 1e-12, far below a pixel.
        for (var i = 0; i < 40; i++)
        {
            var mid = (lo + hi) / 2;
            if (At(x1, x2, mid) < x)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }
        return At(y1, y2, (lo + hi) / 2);
    }

    /// <summary>
    /// Each call creates a new brush with the colour's alpha kept, so the static fields below hold
    /// one shared instance per colour.
    /// </summary>
    internal static IBrush Brush(SKColor colour) => new SolidColorBrush(Color.FromArgb(colour.Alpha, colour.Red, colour.Green, colour.Blue));

    internal static readonly IBrush PanelGrey = Brush(TimelineColors.RulerRail);
    internal static readonly IBrush CaptionGrey = Brush(TimelineColors.ReadOnlyRow);
    internal static readonly IBrush ToolFace = Brush(TimelineColors.Background);
    internal static readonly IBrush ToolBorder = Brush(TimelineColors.Border);
    internal static readonly IBrush ToolFaceHover = Brush(TimelineColors.ToolHover);
    internal static readonly IBrush ToolBorderHover = Brush(TimelineColors.Tick);
    private static readonly IBrush ToolOn = Brush(TimelineColors.ToolOn);
    private static readonly IBrush ToolIcon = Brush(TimelineColors.ToolIcon);
    private static readonly IBrush ToolIconHover = Brush(TimelineColors.Clip);
    /// <summary>
    /// The typeface is loaded on the first read of Typeface and reused afterwards.
    /// </summary>
    private static readonly Lazy<SKTypeface> InterFace = new(() => FontHelper.LoadSKTypeface("Inter"));

    internal static SKTypeface Typeface => InterFace.Value;

    /// <summary>
    /// Overrides theme resource keys on the bar so Button and ToggleButton inside it use the
    /// toolbar palette. Hover uses the hover face and border. Pressed goes back to the normal face
    /// and border, so a press has no look of its own.
    /// </summary>
    internal static void HouseToolbar(Control bar)
    {
        foreach (var family in new[] { "Button", "ToggleButton" })
        {
            bar.Resources[family + "BackgroundPointerOver"] = ToolFaceHover;
            bar.Resources[family + "BackgroundPressed"] = ToolFace;
            bar.Resources[family + "BorderBrushPointerOver"] = ToolBorderHover;
            bar.Resources[family + "BorderBrushPressed"] = ToolBorder;
            bar.Resources[family + "ForegroundPointerOver"] = Brushes.White;
            bar.Resources[family + "ForegroundPressed"] = Brushes.White;
        }

        // All three checked states use the same brush for background and border, so a checked
        // toggle shows no separate hover or press look.
        foreach (var state in new[] { "Checked", "CheckedPointerOver", "CheckedPressed" })
        {
            bar.Resources["ToggleButtonBackground" + state] = ToolOn;
            bar.Resources["ToggleButtonBorderBrush" + state] = ToolOn;
            bar.Resources["ToggleButtonForeground" + state] = Brushes.White;
        }
    }

    /// <summary>
    /// Control or Meta counts as the primary modifier, and holding both also counts.
    /// </summary>
    internal static bool Primary(KeyModifiers modifiers) => modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta);

    /// <summary>
    /// Shades the parts of the strip outside the action axis with the OutsideAxis colour. With rail
    /// 40, action 100 to 600 and width 800, it fills 40 to 100 and 600 to 800. Each side is drawn
    /// only when it is non-empty, and the paint keeps the shade colour afterwards.
    /// </summary>
    internal static void DarkenOutside(SKCanvas canvas, SKPaint paint, float railPx, double actionX0, double actionX1, float widthPx, float topPx, float bottomPx)
    {
        paint.Color = TimelineColors.OutsideAxis;
        if (actionX0 > railPx)
        {
            canvas.DrawRect(new SKRect(railPx, topPx, (float)actionX0, bottomPx), paint);
        }

        if (actionX1 < widthPx)
        {
            canvas.DrawRect(new SKRect((float)actionX1, topPx, widthPx, bottomPx), paint);
        }
    }

    /// <summary>True when 2+ buttons are down, so the press must not start a drag.</summary>
    internal static bool RefusesPress(PointerPointProperties properties)
    {
        // Counts all five mouse buttons, so any two held together refuse the press.
        var held = (properties.IsLeftButtonPressed ? 1 : 0)
            + (properties.IsRightButtonPressed ? 1 : 0)
            + (properties.IsMiddleButtonPressed ? 1 : 0)
            + (properties.IsXButton1Pressed ? 1 : 0)
            + (properties.IsXButton2Pressed ? 1 : 0);
        if (held < 2)
        {
            return false;
        }

        NewLog.Info("PRESS refused: another button is held");
        return true;
    }

    public static Button TextButton(string text, Action onClick, string? tooltip = null)
    {
        // The tooltip is set only when one is given; onClick runs on every Click.
        var button = Chrome(new Button { Content = text });
        if (tooltip is not null)
        {
            ToolTip.SetTip(button, tooltip);
        }

        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>An icon toolbar button: the icon's fill follows hover and checked state.</summary>
    public static Button IconButton(string iconPathData, string tooltip, Action onClick)
    {
        var button = IconChrome(new Button { Content = MakeIcon(iconPathData) });
        ToolTip.SetTip(button, tooltip);
        // The tooltip text doubles as the automation name for assistive tools.
        AutomationProperties.SetName(button, tooltip);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>A two-state icon button: swaps its icon bitmap on hover.</summary>
    public static Button ImageButton(string image, string hoverImage, string tooltip, Action onClick)
    {
        // The Image starts without a source; SetImage fills it in, and the handler below swaps it
        // whenever IsPointerOver changes.
        var button = Chrome(new Button
        {
            Content = new Avalonia.Controls.Image { Height = 14, Stretch = Avalonia.Media.Stretch.Uniform },
        });
        SetImage(button, image, hoverImage);
        button.PropertyChanged += (_, e) =>
        {
            if (e.Property == InputElement.IsPointerOverProperty)
            {
                ShowImage(button);
            }
        };
        ToolTip.SetTip(button, tooltip);
        AutomationProperties.SetName(button, tooltip);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Loaded icon assets by URI (bitmaps stay loaded).</summary>
    private static readonly Dictionary<string, Bitmap> Bitmaps = [];

    /// <summary>Re-pairs an image button with another asset pair.</summary>
    public static void SetImage(Button button, string image, string hoverImage)
    {
        // The Tag holds the (plain, hover) pair that ShowImage reads back, replacing anything
        // stored there before.
        button.Tag = (Bitmap(image), Bitmap(hoverImage));
        ShowImage(button);
    }

    private static void ShowImage(Button button)
    {
        // If the content is not an Image or the Tag is not a pair of bitmaps, nothing changes.
        // SetImage on a button not built by ImageButton therefore stores the pair but shows
        // nothing.
        if (button.Content is Avalonia.Controls.Image icon
            && button.Tag is ITuple { Length: 2 } pair
            && pair[0] is Bitmap plain
            && pair[1] is Bitmap hover)
        {
            icon.Source = button.IsPointerOver ? hover : plain;
        }
    }

    /// <summary>
    /// Each URI is loaded once through AssetLoader and cached by the indexer assignment. The string
    /// must be an absolute URI, because new Uri rejects relative strings.
    /// </summary>
    private static Bitmap Bitmap(string uri) =>
        Bitmaps.TryGetValue(uri, out var bitmap)
            ? bitmap
            : Bitmaps[uri] = new Bitmap(AssetLoader.Open(new Uri(uri)));

    public static ToggleButton IconToggle(string iconPathData, string tooltip, bool initial, Action<bool> changed)
    {
        // IsChecked is set before the handler is attached, so changed is not called for the
        // initial value. A null IsChecked is reported as false.
        var toggle = IconChrome(new ToggleButton { Content = MakeIcon(iconPathData), IsChecked = initial });
        ToolTip.SetTip(toggle, tooltip);
        AutomationProperties.SetName(toggle, tooltip);
        toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }

    /// <summary>Greys a button out while its tooltip still shows, so it can explain
    /// why the button is unavailable.</summary>
    public static void SetAvailable(Button button, bool available)
    {
        // Returns early when nothing changes. ShowOnDisabled is set before disabling so the
        // tooltip still appears on the greyed button.
        if (button.IsEnabled == available)
        {
            return;
        }
        ToolTip.SetShowOnDisabled(button, true);
        button.IsEnabled = available;
        button.Opacity = available ? 1d : 0.4;
    }

    /// <summary>
    /// Applies the base chrome and the first fill, then repaints the icon whenever hover or
    /// IsChecked changes. For a plain Button only hover ever fires.
    /// </summary>
    private static T IconChrome<T>(T button) where T : ContentControl
    {
        Chrome(button);
        ShowIconFill(button);
        button.PropertyChanged += (_, e) =>
        {
            if (e.Property == InputElement.IsPointerOverProperty || e.Property == ToggleButton.IsCheckedProperty)
            {
                ShowIconFill(button);
            }
        };
        return button;
    }

    private static void ShowIconFill(ContentControl button)
    {
        if (button.Content is Avalonia.Controls.Shapes.Path icon)
        {
            // A checked toggle is always white and wins over hover; otherwise the hover and rest
            // colours apply. Content other than a Path is left alone.
            icon.Fill = button is ToggleButton { IsChecked: true } ? Brushes.White
                : button.IsPointerOver ? ToolIconHover : ToolIcon;
        }
    }

    private static T Chrome<T>(T button) where T : ContentControl
    {
        // Not focusable, so clicking a toolbar button does not move keyboard focus.
        button.Focusable = false;
        button.Padding = new Thickness(10, 5);
        button.VerticalAlignment = VerticalAlignment.Center;
        button.Background = ToolFace;
        button.Foreground = Brushes.White;
        button.BorderBrush = ToolBorder;
        button.BorderThickness = new Thickness(1);
        button.CornerRadius = new CornerRadius(4);
        return button;
    }

    /// <summary>The kind's glyph at the band's start, clipped to the band's rounded
    /// corners: two pause bars, a play mark with one bar for slow motion, or two play
    /// triangles.</summary>
    public static void DrawBandGlyph(SKCanvas canvas, BandKind kind, SKRect band, SKColor colour, SKPaint paint)
    {
        // The glyph starts 6 px in from the band's left, with 2 px kept above and below.
        // Save/Restore limits the rounded clip to this one draw, and the paint keeps the glyph
        // colour afterwards.
        using var path = BandGlyphPath(kind, band.Left + 6, band.Top + 2, band.Height - 4);
        using var corners = new SKRoundRect(band, 3);
        canvas.Save();
        canvas.ClipRoundRect(corners);
        paint.Color = colour;
        canvas.DrawPath(path, paint);
        canvas.Restore();
    }

    /// <summary>
    /// Builds the glyph with (x, y) as its top-left corner and h as its height. Pause is two 3 px
    /// bars spanning 0 to 9. Slow is a 7 px triangle plus a bar from 8 to 10. Any other kind is two
    /// 5 px triangles spanning 0 to 10. The caller owns and disposes the path.
    /// </summary>
    public static SKPath BandGlyphPath(BandKind kind, float x, float y, float h)
    {
        var path = new SKPath();
        switch (kind)
        {
            case BandKind.Pause:
                path.AddRect(new SKRect(x, y, x + 3, y + h));
                path.AddRect(new SKRect(x + 6, y, x + 9, y + h));
                break;
            case BandKind.Slow:
                path.MoveTo(x, y);
                path.LineTo(x + 7, y + h / 2);
                path.LineTo(x, y + h);
                path.Close();
                path.AddRect(new SKRect(x + 8, y, x + 10, y + h));
                break;
            default:
                path.MoveTo(x, y);
                path.LineTo(x + 5, y + h / 2);
                path.LineTo(x, y + h);
                path.Close();
                path.MoveTo(x + 5, y);
                path.LineTo(x + 10, y + h / 2);
                path.LineTo(x + 5, y + h);
                path.Close();
                break;
        }
        return path;
    }

    /// <summary>Where a band's label goes: whether it stays clear of the glyph,
    /// whether it fits in the band at all, and the x its right edge sits at.</summary>
    public static (bool Inside, bool ClipLabel, float X) BandParts(float leftPx, float rightPx, float visibleRightPx, float labelWidthPx, bool centred)
    {
        // A label fits only with a positive width and a band wider than the label plus 10 px. For
        // a band from 100 to 200 and a 60 px label, 100 > 70, so it fits.
        var fits = labelWidthPx > 0 && rightPx - leftPx > labelWidthPx + 10;
        // Centred on the part of the band that is on screen.
        var inset = centred ? (leftPx + Math.Min(rightPx, visibleRightPx) + labelWidthPx) / 2 : rightPx - 5;
        // Right-aligned, the label ends at 195 and starts at 135, which is at least 100 + 17, so
        // Inside is true. Centred with visible right 180, it ends at 170 and starts at 110, which
        // is below 117, so Inside is false. When the label does not fit, Inside is true
        // regardless.
        return (!fits || inset - labelWidthPx >= leftPx + BandGlyphWidthPx, fits, inset);
    }

    /// <summary>Ruler ticks across a time range: video seconds, plus `+N` steps inside
    /// each pause, spaced by `pausePixelsPerSecond` when it is given. `afterPause`
    /// splits the range at a point, and the rest counts in its own step.</summary>
    public static List<(double X, string? Text)> RulerTicks(PauseTimeline pauses, double pixelsPerSecond, double from, double to,
        Func<double, double> toX, Func<double, string> label, double? pausePixelsPerSecond = null,
        (double At, double PixelsPerSecond)? afterPause = null)
    {
        // The pause step comes from the pause scale when one is given, otherwise it reuses the
        // video step.
        var step = TickStepSeconds(pixelsPerSecond);
        var pauseStep = pausePixelsPerSecond is { } plan ? TickStepSeconds(plan) : step;
        var ticks = new List<(double X, string? Text)>();
        // A tick is labelled only when it lies at least TickSpacingPx past the last labelled tick.
        // Closer ticks are still added, with null text.
        var lastLabelX = double.NegativeInfinity;
        void At(double presentation, string text)
        {
            if (presentation < from || presentation > to)
            {
                return;
            }
            var x = toX(presentation);
            var labelled = x - lastLabelX >= TickSpacingPx;
            if (labelled)
            {
                lastLabelX = x;
            }
            ticks.Add((x, labelled ? text : null));
        }
        void Video(double fromVideo, double toVideo, double videoStep)
        {
            // The 1e-9 margin keeps the last tick from being lost to floating-point drift.
            for (var video = fromVideo; video <= toVideo + 1e-9; video += videoStep)
            {
                At(pauses.ToPresentation(new(video, 0)), label(video));
                foreach (var hold in pauses.Pauses)
                {
                    // Each pause whose video time falls in [video, video + step) gets "+N" beats
                    // strictly shorter than its duration. With step 0.5 and duration 1.2 those are
                    // "+0.5" and "+1".
                    if (hold.Video >= video && hold.Video < video + videoStep)
                    {
                        for (var beat = 1; beat * pauseStep < hold.Duration; beat++)
                        {
                            At(pauses.ToPresentation(new(hold.Video, beat * pauseStep)), $"+{beat * pauseStep:0.#}");
                        }
                    }
                }
            }
        }
        // Snaps the start down to a multiple of the step, so with step 2 a start at video 7.3
        // begins at 6. At then drops that tick if it lies before from.
        var firstVideo = Math.Floor(pauses.FromPresentation(from).Video / step) * step;
        var lastVideo = pauses.FromPresentation(to).Video;
        // With no split, or a split at or past the range end, one pass covers the whole range.
        if (afterPause is not { } split || split.At >= lastVideo)
        {
            Video(firstVideo, lastVideo, step);
            return ticks;
        }
        Video(firstVideo, split.At, step);
        var afterStep = TickStepSeconds(split.PixelsPerSecond);
        // After the split, ticks resume at the first multiple of the new step strictly past it: a
        // split at 10 with step 5 resumes at 15. Both passes share lastLabelX, so labels still
        // keep their spacing across the split.
        Video(Math.Max(firstVideo, Math.Floor(split.At / afterStep + 1e-9) * afterStep + afterStep), lastVideo, afterStep);
        return ticks;
    }

    /// <summary>Labelled ticks along the action axis, stepping from the origin in both
    /// directions; ticks before the origin read as zero.</summary>
    public static List<(double X, string? Text)> ActionTicks(double pixelsPerSecond, double origin, double from, double to, Func<double, double> toX)
    {
        var step = TickStepSeconds(pixelsPerSecond);
        var ticks = new List<(double X, string? Text)>();
        // Starts at the first multiple of the step, counted from the origin, that is at or after
        // from. With origin 5, from 2 and step 2, index -1 gives a tick at 3. ActionTime clamps
        // its negative offset, so it reads "0:00". Unlike RulerTicks, every tick here is labelled.
        for (var index = (int)Math.Ceiling((from - origin) / step - 1e-9); origin + index * step <= to + 1e-9; index++)
        {
            ticks.Add((toX(origin + index * step), ActionTime(index * step, "00.##")));
        }
        return ticks;
    }

    /// <summary>"m:ss" time with the seconds in <paramref name="secondsFormat"/>, rounded
    /// to that format's decimals first so the seconds never read 60.</summary>
    public static string ActionTime(double seconds, string secondsFormat)
    {
        var separator = secondsFormat.IndexOf('.');
        // Decimals are the characters after the point, so "00.##" gives 2 and a format without a
        // point gives 0.
        var decimals = separator < 0 ? 0 : secondsFormat.Length - separator - 1;
        // Rounding first lets 59.996 in "00.##" become 60.00 and read "1:00" rather than "0:60".
        seconds = Math.Round(Math.Max(0, seconds), decimals, MidpointRounding.AwayFromZero);
        return $"{(int)(seconds / 60)}:{(seconds % 60).ToString(secondsFormat)}";
    }

    /// <summary>
    /// Fifty pixels of travel scale by 1/1.25, which is 0.8; the same travel in the other direction
    /// scales by 1.25.
    /// </summary>
    public static readonly double SizePerTravelPx = Math.Log(1.25) / 50;

    /// <summary>Turns travel past a lane's end into a scale change. A lane wider than
    /// the viewport is rescaled so its visible share grows by the travel; otherwise the
    /// scale shrinks exponentially with the travel, if <paramref name="allowed"/> permits
    /// that end. Returns the scale and the new scroll offset.</summary>
    public static (double Scale, double Scroll) CapTravel(double scale, double units, double paddingPx, double viewPx, double scrollPx, double usablePx, bool endCap,
        double travelPx, double minScale, double maxScale, Overextend allowed)
    {
        // A lane with no units has nothing to rescale, so scale and scroll come back unchanged.
        if (units <= 0)
        {
            return (scale, scrollPx);
        }
        var total = units * scale + paddingPx;
        // When the content overflows the view (with 0.5 px slack), the work happens in fractions
        // of the total width: span is the visible share, offset the scroll share and travel the
        // pixel travel over usablePx (at least 1). The allowed flags are not checked in this
        // branch.
        if (total > viewPx + 0.5)
        {
            var span = viewPx / total;
            var offset = scrollPx / total;
            var travel = travelPx / Math.Max(1, usablePx);
            if (endCap)
            {
                // At the end cap the span grows but cannot pass the content's end or drop below
                // 1e-6. At the start cap the start moves back by travel, never below 0, while the
                // end stays put.
                span = Math.Clamp(span + travel, 1e-6, Math.Max(1e-6, 1 - offset));
            }
            else
            {
                var end = offset + span;
                offset = Math.Max(0, offset - travel);
                span = Math.Max(1e-6, end - offset);
            }
            // Picks the scale at which the view shows exactly that span. With units 100, scale 20,
            // no padding, view 500, scroll 1000, usable 500 and travel 50 at the end: span goes
            // from 0.25 to 0.35, the scale becomes about 14.29 and the scroll about 714.3.
            var spanScale = Math.Clamp((viewPx / span - paddingPx) / units, minScale, maxScale);
            return (spanScale, offset * (units * spanScale + paddingPx));
        }
        // When the lane fits, positive travel is refused unless allowed has the flag for that end;
        // travel of zero or less always passes.
        if (travelPx > 0 && !allowed.HasFlag(endCap ? Overextend.End : Overextend.Start))
        {
            return (scale, scrollPx);
        }
        var grown = Math.Clamp(scale * Math.Exp(-SizePerTravelPx * travelPx), minScale, maxScale);
        // At the start cap the scroll moves by the width change: units 100, scale 10 and travel 50
        // give scale 8 and move the scroll by -200.
        return (grown, endCap ? scrollPx : scrollPx + units * (grown - scale));
    }

    /// <summary>
    /// Returns the first listed step whose width reaches TickSpacingPx. At 30 px/s, 1 s is only 30
    /// px and 2 s is 60 px, so the step is 2. When even 300 s is too narrow, it falls back to 600.
    /// </summary>
    private static double TickStepSeconds(double pixelsPerSecond)
    {
        foreach (var step in new[] { 0.1, 0.25, 0.5, 1, 2, 5, 10, 30, 60, 300 })
        {
            if (step * pixelsPerSecond >= TickSpacingPx)
            {
                return step;
            }
        }
        return 600;
    }

    /// <summary>
    /// The white fill is only the starting value; ShowIconFill replaces it on icon buttons.
    /// </summary>
    private static Avalonia.Controls.Shapes.Path MakeIcon(string pathData) => new()
    {
        Data = Geometry.Parse(pathData),
        Fill = Brushes.White,
        Stretch = Stretch.Uniform,
        Width = 14,
        Height = 14,
    };

    /// <summary>
    /// Minimum pixel gap between labelled ticks, and the width a tick step must reach in
    /// TickStepSeconds.
    /// </summary>
    private const double TickSpacingPx = 55;
    private const double TickMinSpacingPx = 6;

    public static SKColor KeyGlyphColor(KeyInterpolation? mode, bool collapsed, bool autoCaptured)
    {
        // A collapsed key ignores the mode. Linear, null and any unlisted mode use RegularKey.
        var colour = collapsed ? TimelineColors.CollapsedKey
            : mode switch
            {
                KeyInterpolation.Step => TimelineColors.StepKey,
                KeyInterpolation.Bezier => TimelineColors.BezierKey,
                KeyInterpolation.EaseIn => TimelineColors.EaseInKey,
                KeyInterpolation.EaseOut => TimelineColors.EaseOutKey,
                _ => TimelineColors.RegularKey,
            };
        // An auto-captured key keeps its colour but has its alpha replaced by 180.
        return autoCaptured ? colour.WithAlpha(180) : colour;
    }

    /// <summary>Draws a key: a down-pointing triangle when collapsed; otherwise the
    /// interpolation's own mark (a square for step, a circle for Bezier, a half disc
    /// for ease-in and ease-out) and, without such a mark, a diamond, hollowed in the
    /// middle when the mode is unknown. Outlined white when selected.</summary>
    public static void DrawKeyGlyph(SKCanvas canvas, SKPaint paint, float xPx, float yPx, float radiusPx, SKColor fillColor, bool selected, KeyInterpolation? mode, bool collapsed)
    {
        using var path = new SKPath();
        // Collapsed draws a triangle 2r wide with its point downward.
        if (collapsed)
        {
            path.MoveTo(xPx - radiusPx, yPx - radiusPx);
            path.LineTo(xPx + radiusPx, yPx - radiusPx);
            path.LineTo(xPx, yPx + radiusPx);
            path.Close();
        }
        else
        {
            var marked = false;
            if (mode is { } kind)
            {
                switch (kind)
                {
                    case KeyInterpolation.Step:
                        path.AddRect(new SKRect(xPx - radiusPx * 0.9f, yPx - radiusPx * 0.9f, xPx + radiusPx * 0.9f, yPx + radiusPx * 0.9f));
                        marked = true;
                        break;
                    case KeyInterpolation.Bezier:
                        path.AddCircle(xPx, yPx, radiusPx * 0.95f);
                        marked = true;
                        break;
                    case KeyInterpolation.EaseIn:
                    {
                        // The half disc is centred r/2 right of the key and swept
                        // counter-clockwise from the top through the left side to the bottom. Its
                        // box therefore runs from x - r/2 to x + r/2 and stays centred on the key,
                        // and Close draws the flat edge.
                        var centre = xPx + radiusPx * 0.5f;
                        path.MoveTo(centre, yPx - radiusPx);
                        path.ArcTo(new SKRect(centre - radiusPx, yPx - radiusPx, centre + radiusPx, yPx + radiusPx), 270, -180, false);
                        path.Close();
                        marked = true;
                        break;
                    }
                    case KeyInterpolation.EaseOut:
                    {
                        // The mirror case: centred r/2 left of the key, sweeping clockwise through
                        // the right side, so the curve faces right.
                        var centre = xPx - radiusPx * 0.5f;
                        path.MoveTo(centre, yPx - radiusPx);
                        path.ArcTo(new SKRect(centre - radiusPx, yPx - radiusPx, centre + radiusPx, yPx + radiusPx), 270, 180, false);
                        path.Close();
                        marked = true;
                        break;
                    }
                }
            }
            // Linear draws a solid diamond. A null mode adds an inner diamond of 0.45r, and
            // even-odd filling leaves the middle hollow.
            if (!marked)
            {
                path.MoveTo(xPx, yPx - radiusPx);
                path.LineTo(xPx + radiusPx, yPx);
                path.LineTo(xPx, yPx + radiusPx);
                path.LineTo(xPx - radiusPx, yPx);
                path.Close();
                if (mode is null)
                {
                    path.FillType = SKPathFillType.EvenOdd;
                    var inner = radiusPx * 0.45f;
                    path.MoveTo(xPx, yPx - inner);
                    path.LineTo(xPx + inner, yPx);
                    path.LineTo(xPx, yPx + inner);
                    path.LineTo(xPx - inner, yPx);
                    path.Close();
                }
            }
        }
        // The same path is filled and then stroked. The paint is left in Fill style, but its
        // colour and stroke width stay at the outline's values.
        paint.Color = fillColor;
        paint.Style = SKPaintStyle.Fill;
        canvas.DrawPath(path, paint);
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = selected ? 2 : 1;
        // White when selected, otherwise a dark translucent outline.
        paint.Color = selected ? SKColors.White : new SKColor(32, 32, 32, 160);
        canvas.DrawPath(path, paint);
        paint.Style = SKPaintStyle.Fill;
    }

    /// <summary>The dimming layer shown while tracking runs: black at 70% with a
    /// centred 16px message, hidden until needed.</summary>
    public static Border BusyLayer()
    {
        // The brush opacity of 1 leaves the colour's own alpha as the only dimming.
        return new Avalonia.Controls.Border
        {
            Background = new SolidColorBrush(Color.Parse("#B3000000"), 1), IsVisible = false,
            Child = new TextBlock
            {
                Text = Labels.GetLabel("Toolbar_ToolTracking_in_Progress"), Foreground = Brushes.White, FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>
    /// At most one key-mode menu is tracked, shared across all hosts.
    /// </summary>
    private static ContextMenu? _openKeyMenu;

    /// <summary>
    /// Does nothing when no menu is tracked.
    /// </summary>
    public static void CloseKeyModeMenu()
    {
        _openKeyMenu?.Close();
        _openKeyMenu = null;
    }

    /// <summary>The key interpolation menu, opened at the pointer with the current mode
    /// checked; its items are disabled unless the selection is convertible.</summary>
    public static void ShowKeyModeMenu(Control anchor, bool convertible, KeyInterpolation? currentMode, Action<KeyInterpolation> onApply)
    {
        // Closes any menu already open, so only one is shown at a time.
        CloseKeyModeMenu();
        var menu = new ContextMenu { Placement = PlacementMode.Pointer };
        foreach (var (label, mode) in new[]
        {
            ("Regular", KeyInterpolation.Linear), ("Step", KeyInterpolation.Step), ("Ease in", KeyInterpolation.EaseIn),
            ("Ease out", KeyInterpolation.EaseOut), ("Bezier", KeyInterpolation.Bezier),
        })
        {
            var item = new MenuItem
            {
                Header = label, IsEnabled = convertible, ToggleType = MenuItemToggleType.Radio,
                IsChecked = currentMode == mode,
            };
            item.Click += (_, _) => onApply(mode);
            menu.Items.Add(item);
        }
        menu.Closed += (_, _) =>
        {
            // The guard stops an older menu's late Closed event from clearing a newer menu's
            // reference.
            if (_openKeyMenu == menu)
            {
                _openKeyMenu = null;
            }
        };
        // A press that does not reach the host (on another window, or over a native
        // video surface) would leave the menu open, so close it when the host is
        // deactivated or moved.
        if (TopLevel.GetTopLevel(anchor) is Window host)
        {
            // The handlers are kept in locals so the exact same delegates can be removed on close.
            // Without that, the window would keep every closed menu reachable.
            EventHandler onDeactivated = (_, _) => menu.Close();
            EventHandler<PixelPointEventArgs> onMoved = (_, _) => menu.Close();
            host.Deactivated += onDeactivated;
            host.PositionChanged += onMoved;
            menu.Closed += (_, _) =>
            {
                host.Deactivated -= onDeactivated;
                host.PositionChanged -= onMoved;
            };
        }
        // Stored before Open so that a Closed event raised during or after opening finds and
        // clears it.
        _openKeyMenu = menu;
        menu.Open(anchor);
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Timeline;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>The intro and outro strip of the open effect's members, and the timing
/// rules behind moving a symbol's start and end.</summary>
internal sealed partial class SidebarBuilder
{
    /// <summary>The intro/outro bar with a style control and a Seconds control at each
    /// end, added to <see cref="Into"/>. A seek that stopped on the same page over the
    /// same members carries on in the rebuilt bar.</summary>
    private void BuildIntroOutro(
        string undoPrefix,
        IReadOnlyList<string> introKeys,
        System.Func<IntroSetting> getIntro, System.Func<OutroSetting> getOutro,
        System.Func<double> getIntroSeconds, System.Func<double> getOutroSeconds,
        System.Action<System.Action<IntroSetting, OutroSetting>> write,
        System.Action<bool, string, double, System.Func<bool>> previewEdge,
        System.Action<string, double, string, double, System.Func<bool>> previewWhole)
    {
        // Each end's bar range comes from its style and the natural length the caller reports, so
        // a style whose range is empty shows "none" in place of a Seconds control.
        var range = IntroOutroStyles.IntroRange(getIntro().Style, getIntroSeconds());
        var exit = IntroOutroStyles.OutroRange(getOutro().Style, getOutroSeconds());
        var bar = new IntroOutroBar { IntroRange = range, OutroRange = exit };
        _shownBar = bar;
        AutomationProperties.SetName(bar, Localized("IntroOutro"));

        var grid = new Grid { Height = CloseRowHeight + 4 + CloseRowHeight };
        grid.Children.Add(bar);
        // The bar counts as alive only while it is attached to a visual root; previews and a
        // taken-over seek stop once a rebuild detaches it.
        bar.Alive = () => bar.IsAttachedToVisualTree();
        // The members are copied now, so a later seek is matched against the set this bar was
        // built for, not whatever is selected by then.
        var members = Members.ToList();
        // A stopped seek is remembered, so the panel built next on this page takes it over.
        bar.SeekStopped += seek =>
        {
            ActionWindowLocked = false;
            // The page and members are stored with the seek, so only a rebuild over the same page
            // and the same members in the same order resumes it.
            _seekNow = (seek, OpenEffectPageIndex(), members);
            DrawSelectedMembers();
        };
        bar.StopClicked += () =>
        {
            ActionWindowLocked = false;
            DrawSelectedMembers();
        };
        bar.WholeClicked += () =>
        {
            ActionWindowLocked = false;
            // Whole plays everything from the start, so any stopped seek is dropped and the next
            // rebuild does not resume it.
            _seekNow = null;
            DrawSelectedMembers();
        };
        EdgeEnd(bar, grid, true, undoPrefix, introKeys, range,
                () => (object)getIntro(),
                () => getIntro().Style,
                name =>
                {
                    // Setting a style through each writes it to every member, then previews it at
                    // the seconds read back from the first intro.
                    write((s, _) => s.Style = name);
                    previewEdge(true, name, IntroOutroStyles.IntroSeconds(getIntro()), bar.Alive);
                },
                () => IntroOutroStyles.IntroSeconds(getIntro()),
                seconds => write((s, _) => s.Seconds = seconds),
                style => previewWhole(style, IntroOutroStyles.IntroSeconds(getIntro()),
                               getOutro().Style, IntroOutroStyles.OutroSeconds(getOutro()), bar.Alive));
        EdgeEnd(bar, grid, false, undoPrefix, IntroOutroStyles.OutroKeys, exit,
                () => (object)getOutro(),
                () => getOutro().Style,
                name =>
                {
                    write((_, s) => s.Style = name);
                    previewEdge(false, name, IntroOutroStyles.OutroSeconds(getOutro()), bar.Alive);
                },
                () => IntroOutroStyles.OutroSeconds(getOutro()),
                seconds => write((_, s) => s.Seconds = seconds),
                style => previewWhole(getIntro().Style, IntroOutroStyles.IntroSeconds(getIntro()),
                               style, IntroOutroStyles.OutroSeconds(getOutro()), bar.Alive));
        // Play button = preview that end's style at its seconds.
        bar.Preview += isIntro =>
        {
            var style = isIntro ? getIntro().Style : getOutro().Style;
            var seconds = isIntro ? IntroOutroStyles.IntroSeconds(getIntro())
                                    : IntroOutroStyles.OutroSeconds(getOutro());
            previewEdge(isIntro, style, seconds, bar.Alive);
        };
        // A pending seek is taken over only on the same page, with the same member sequence, while
        // it has not run past its end by the bar's clock, and starts once the bar is attached.
        if (_seekNow is { } pending && pending.Page == OpenEffectPageIndex()
            && pending.Members.SequenceEqual(members)
            && !pending.Seek.Over((bar.Clock() - pending.Seek.Start).TotalSeconds))
        {
            EventHandler<VisualTreeAttachmentEventArgs>? resume = null;
            resume = (_, _) =>
            {
                bar.AttachedToVisualTree -= resume;
                if (bar.Alive())
                {
                    bar.StartSeek(pending.Seek);
                }
            };
            bar.AttachedToVisualTree += resume;
        }
        Into.Children.Add(grid);
    }

    /// <summary>Whether the control can be seen - no logical or visual ancestor hidden.</summary>
    private static bool OnScreen(Control control)
    {
        // The logical parent chain is walked first, so a control inside a hidden popup or a hidden
        // logical host counts as off screen even where its visual chain does not show it.
        for (StyledElement? element = control; element is not null; element = element.Parent)
        {
            if (element is Visual { IsVisible: false })
            {
                return false;
            }
        }
        // The visual chain is checked as well, for templated parts whose visual parents differ
        // from their logical ones.
        for (Visual? visual = control; visual is not null; visual = visual.GetVisualParent())
        {
            if (!visual.IsVisible)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>A style's name as a picker label: small, centred, up to two lines.</summary>
    internal static TextBlock PickerLabel(string text) => new()
    {
        Text = text,
        FontSize = BlockRowGapPx,
        FontWeight = FontWeight.Medium,
        TextWrapping = TextWrapping.Wrap,
        MaxLines = 2,
        TextTrimming = TextTrimming.None,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Margin = new(2, 0, 2, 0),
    };

    /// <summary>The inner play button caption: a compact number plus the unit.</summary>
    internal static string EdgeSecondsText(double seconds)
        => $"{seconds.ToString("0.0##", CultureInfo.CurrentCulture)} s";

    /// <summary>A plain button around the content, with a rim that shows on keyboard focus.</summary>
    private static (Button Button, Border Face) EdgeFace(
        Control content, CornerRadius corner, Thickness padding, IBrush? background)
    {
        var face = new Border
        {
            CornerRadius = corner,
            Padding = padding,
            Background = background ?? Brushes.Transparent,
            BorderThickness = new(1),
            BorderBrush = Brushes.Transparent,
            Child = content,
        };
        // The template always returns the same face, so the Border the caller gets back is the one
        // drawn, and setting its brush affects the visible button.
        var go = new Button
        {
            FocusAdorner = null,
            Padding = new(0),
            MinHeight = 0,
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new(StandardCursorType.Hand),
            Template = new FuncControlTemplate<Button>((_, _) => face),
        };
        // The rim rings the whole face, and only for keyboard focus.
        go.GotFocus += (_, e) => face.BorderBrush
            = e.NavigationMethod is NavigationMethod.Tab
                or NavigationMethod.Directional
                ? EdgeKeyRim
                : Brushes.Transparent;
        // Any focus loss clears the rim, so it never survives a switch to pointer use.
        go.LostFocus += (_, _) => face.BorderBrush = Brushes.Transparent;
        return (go, face);
    }

    /// <summary>One end's controls: the style button with its picker popup, and the
    /// Seconds button that flips to a play button under the pointer or focus.</summary>
    private void EdgeEnd(IntroOutroBar bar, Grid cell, bool isIntro, string undoPrefix,
                         IReadOnlyList<string> keys, (double, double, double) range,
                         Func<object> slot, Func<string> getStyle, Action<string> setStyle,
                         Func<double> effective, Action<double?> setSeconds, Action<string> play)
    {
        var caption = Localized(isIntro ? "Intro" : "Outro");
        var column = new Grid();
        cell.Children.Add(column);
        var half = new Grid
        {
            ColumnDefinitions = new(isIntro ? "Auto,*" : "*,Auto"),
            Margin = new(2, 0),
            Height = CloseRowHeight,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        var secondsColumn = isIntro ? 0 : 1;
        // The style is watched through the whole setting object, so any change to that end's
        // setting updates the tooltip, not only a change of name.
        var style = Watch(() => slot(), null);

        var icon = new IntroOutroBar.StyleIcon
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var (styleButton, _) = EdgeFace(icon, new(4), new(2, 0), null);
        styleButton.Width = 22;
        styleButton.Height = StaticPicturePx;
        styleButton.HorizontalAlignment = HorizontalAlignment.Left;
        styleButton.VerticalAlignment = VerticalAlignment.Top;
        // The style button's margin depends on the bar's layout, so it is placed once now and
        // again on every Laid event.
        void placeStyle() => styleButton.Margin = StyleButtonGapToBar(bar, styleButton);

        placeStyle();
        bar.Laid += placeStyle;
        void stepStyle(int by)
        {
            // An unknown current style gives index -1, and then stepping does nothing; stepping
            // past either end of the list does nothing either, with no wrap.
            var index = keys.ToList().IndexOf(getStyle());
            var next = index + by;
            if (index >= 0 && next >= 0 && next < keys.Count)
            {
                setStyle(keys[next]);
            }
        }
        styleButton.PointerWheelChanged += (_, e) =>
        {
            // Wheel down, with a negative Delta.Y, moves to the next style and wheel up to the
            // previous, the same as the Down and Up keys.
            stepStyle(e.Delta.Y < 0 ? 1 : -1);
            e.Handled = true;
        };
        var pressed = false;
        // These tunnel handlers also see already-handled events. While the left button is held,
        // each move is marked handled so the drag does not reach handlers further down the route.
        styleButton.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(styleButton).Properties.IsLeftButtonPressed)
            {
                return;
            }
            pressed = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        styleButton.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            if (!pressed)
            {
                return;
            }
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        styleButton.AddHandler(InputElement.PointerReleasedEvent, (_, e) => pressed = false,
                               RoutingStrategies.Tunnel, handledEventsToo: true);
        // Losing capture clears the flag too, because a release outside the button may never
        // arrive here.
        styleButton.PointerCaptureLost += (_, _) => pressed = false;
        AutomationProperties.SetName(styleButton, caption);
        styleButton.PointerEntered += (_, _) => bar.ShowCurrent();
        styleButton.PointerExited += (_, _) => bar.ShowCurrent();
        column.Children.Add(styleButton);
        column.Children.Add(half);

        // Focus is handed back once, to the matching end of the matching panel, and posted so the
        // button is in the tree before it is focused.
        if (_introOutroRefocus is { } refocus && refocus.UndoPrefix == undoPrefix && refocus.IsIntro == isIntro)
        {
            _introOutroRefocus = null;
            Dispatcher.UIThread.Post(() => styleButton.Focus(refocus.Method));
        }

        style.Put = _ => ToolTip.SetTip(styleButton, StyleLabel(getStyle()));
        style.Put(style.Shown);

        var popup = new Popup
        {
            PlacementTarget = bar,
            Placement = isIntro ? PlacementMode.BottomEdgeAlignedLeft : PlacementMode.BottomEdgeAlignedRight,
            VerticalOffset = 4,
            IsLightDismissEnabled = true,
            WindowManagerAddShadowHint = false,
        };
        column.Children.Add(popup);
        var tiles = new List<Button>();
        // The tile list only holds the tiles of the open popup; it is rebuilt on every open and
        // emptied on close.
        popup.Closed += (_, _) => tiles.Clear();
        void openPopup()
        {
            tiles.Clear();
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            foreach (var key in keys)
            {
                var (tile, _) = EdgeFace(PickerLabel(StyleLabel(key)), new(4), new(4, 2),
                                         key == getStyle() ? EdgePill : null);
                tile.Foreground = EdgeLabel;
                tile.Click += (_, _) =>
                {
                    // The popup is closed before the style is set, so the rebuild the change may
                    // cause does not happen under an open popup.
                    popup.IsOpen = false;
                    setStyle(key);
                };
                tiles.Add(tile);
                row.Children.Add(tile);
            }
            popup.Child = new Border
            {
                Background = Brushes.Black,
                CornerRadius = new(4),
                Padding = new(4),
                Child = row,
            };
            popup.IsOpen = true;
        }
        styleButton.Click += (_, _) => openPopup();
        bar.IconClicked += which =>
        {
            if (which == isIntro)
            {
                openPopup();
            }
        };
        bar.Picked += which =>
        {
            if (which == isIntro)
            {
                style.Put(style.Shown);
            }
        };
        styleButton.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key is Key.Up or Key.Down)
            {
                stepStyle(e.Key == Key.Down ? 1 : -1);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);

        // With no range shown for this end, the half shows a muted "none" label and gets no
        // Seconds button, and no seconds handlers are wired.
        if (IntroOutroBar.ShownRange(range) is null)
        {
            var none = new TextBlock
            {
                Text = StyleLabel("none"),
                FontSize = 11,
                Foreground = EdgeMuted,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(4, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(none, secondsColumn);
            half.Children.Add(none);
            return;
        }

        var seconds = Watch(() => effective(), null);
        var secondsText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            LineHeight = 15,
            Foreground = Brushes.White,
        };
        var (secondsButton, _) = EdgeFace(secondsText, new(3), new(4, 0), EdgePill);
        secondsButton.Margin = new(2, 0);
        ToolTip.SetTip(secondsButton, Localized("Seconds"));
        AutomationProperties.SetName(secondsButton, caption + " " + Localized("Seconds"));
        // Under the pointer or focus the Seconds button turns into its play button.
        var playFace = false;
        // The play glyph replaces the number while the pointer is over the button or it has focus;
        // each exit event rechecks the other condition so the glyph stays while either one holds.
        void secondsFace() => secondsText.Text = playFace ? "\u25B6" : EdgeSecondsText(effective());
        secondsButton.PointerEntered += (_, _) =>
        {
            playFace = true;
            secondsFace();
        };
        secondsButton.PointerExited += (_, _) =>
        {
            playFace = secondsButton.IsFocused;
            secondsFace();
        };
        secondsButton.GotFocus += (_, _) =>
        {
            playFace = true;
            secondsFace();
        };
        secondsButton.LostFocus += (_, _) =>
        {
            playFace = secondsButton.IsPointerOver;
            secondsFace();
        };
        Grid.SetColumn(secondsButton, secondsColumn);
        half.Children.Add(secondsButton);

        seconds.Put = _ => secondsFace();
        seconds.Put(seconds.Shown);
        bar.Changed += (which, value) =>
        {
            if (which == isIntro)
            {
                // Changed forwards the dragged value straight to the members, while Held only
                // refreshes the caption from the effective seconds.
                setSeconds(value);
            }
        };
        bar.Held += (which, _) =>
        {
            if (which == isIntro)
            {
                seconds.Put(seconds.Shown);
            }
        };
        secondsButton.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key is Key.Delete or Key.Back)
            {
                // Delete or Backspace passes null, which clears the explicit seconds, so the
                // effective value falls back to whatever IntroSeconds or OutroSeconds then gives.
                setSeconds(null);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        secondsButton.Click += (_, _) => play(getStyle());
    }

    /// <summary>
    /// How long the symbol shows, at least a quarter second, and where it starts. An
    /// open end runs to the end of the action window and the pause there.
    /// </summary>
    private (double StopsAt, TimelineTime Starts) ShownTiming(DrawingSymbol symbol)
    {
        var actionWindow = GetActionWindow();
        // A symbol with no resolved presentation span is treated as a point at its window's From,
        // which gives the 0.25 s floor.
        if (symbol.ResolvedPres(Pauses, Pauses.FrameSeconds) is not var (from, to))
        {
            var presentation = Pauses.ToPresentation(symbol.Window.From);
            (from, to) = (presentation, presentation);
        }

        // The end of an open window is the action window's After in presentation time plus the
        // length of any pause there. With After at 10 s presentation, a 3 s pause and a start of
        // 12 s, it shows for 1 s.
        var end = Pauses.ToPresentation(new(actionWindow.After, 0))
                  + (Pauses.At(actionWindow.After)?.Duration ?? 0);
        var stopsAt = double.IsInfinity(to) ? Math.Max(0.25, end - from)
                                            : Math.Max(0.25, to - from);
        // A pinned From is taken from the resolved presentation start.
        var starts = symbol.Window.IsFromPinned ? Pauses.FromPresentation(from)
                                                : symbol.Window.From;
        return (stopsAt, starts);
    }

    /// <summary>
    /// The time the given seconds after <paramref name="from"/>: within the host pause
    /// for a symbol in a pause, otherwise in presentation time.
    /// </summary>
    private TimelineTime EndFor(DrawingSymbol symbol, TimelineTime from, double seconds)
    {
        if (Pauses.HostOf(symbol) is { } host)
        {
            // Inside a pause the end is counted on the pause clock and never converted to
            // presentation time, so it can run past the pause's length; GrowHost deals with that.
            return new(host.Video, from.Pause + seconds);
        }

        return Pauses.FromPresentation(Pauses.ToPresentation(from) + seconds);
    }

    /// <summary>The time clamped into the symbol's data extent; unchanged when the
    /// symbol has no data.</summary>
    private TimelineTime InData(DrawingSymbol symbol, TimelineTime at)
        => symbol.DataExtent(Pauses.FrameSeconds) is { } extent
            ? Pauses.FromPresentation(Math.Clamp(Pauses.ToPresentation(at), Pauses.ToPresentation(extent.From),
                                                 Pauses.ToPresentation(extent.To)))
            : at;

    /// <summary>
    /// Where a plant's left end belongs when it is dragged to a time: pinned once the
    /// drag is at or before its data's start, otherwise at the drag inside its data.
    /// </summary>
    private TimelineTime PlantStart(DrawingSymbol symbol, TimelineTime from)
        => symbol.DataExtent(Pauses.FrameSeconds) is { } extent
           && Pauses.ToPresentation(from) <= Pauses.ToPresentation(extent.From)
           ? TimelineWindow.PinnedStart
           : InData(symbol, from);

    /// <summary>PlantStart's other end: pinned once the drag is at or past its data's
    /// end, otherwise at the drag inside its data.</summary>
    private TimelineTime PlantEnd(DrawingSymbol symbol, TimelineTime to)
        => symbol.DataExtent(Pauses.FrameSeconds) is { } extent
           && Pauses.ToPresentation(to) >= Pauses.ToPresentation(extent.To)
           ? TimelineWindow.PinnedEnd
           : InData(symbol, to);

    /// <summary>Moves the symbol's start, keeping how long it shows; a pinned end stays
    /// pinned.</summary>
    private void MoveStart(DrawingSymbol symbol, TimelineTime from)
    {
        // This value is a length in seconds, not a time, and it is kept through the move.
        var start = ShownTiming(symbol).StopsAt;
        // A pinned end only gets a new start; otherwise the end is rebuilt from the start clamped
        // into the data plus the old length, and it may pin when it reaches the data's end.
        symbol.Window = symbol.Window.IsToPinned
            ? TimelineWindow.PinnedTo(PlantStart(symbol, from))
            : new(PlantStart(symbol, from), PlantEnd(symbol, EndFor(symbol, InData(symbol, from), start)));
        GrowHost(symbol);
    }

    /// <summary>
    /// Stretches the host pause when the symbol now ends past it, remembering the
    /// pause's length from before the first stretch.
    /// </summary>
    private void GrowHost(DrawingSymbol symbol)
    {
        // The 0.01 s margin keeps rounding from stretching the pause. A symbol with no host never
        // stretches anything.
        if (Pauses.HostOf(symbol) is not { } host || symbol.Window.To.Pause <= host.Duration + 0.01)
        {
            return;
        }

        // Only the first stretch records the earlier length; later stretches keep that original
        // value.
        host.LengthBeforeSymbols ??= host.Duration;
        Pauses.SetDuration(host.Id, symbol.Window.To.Pause);
    }

    /// <summary>The symbol's start in seconds: into its host pause, or after the
    /// action window's start, never below zero.</summary>
    private double StartOf(DrawingSymbol symbol)
        => Pauses.HostOf(symbol) is not null
            ? symbol.Window.From.Pause
            : Math.Max(0, ShownTiming(symbol).Starts.Video - GetActionWindow().Before);

    /// <summary>Sets the start in seconds, the way StartOf reads it.</summary>
    private void SetStart(DrawingSymbol symbol, double value)
    {
        if (Pauses.HostOf(symbol) is { } host)
        {
            // Negative input is clamped to zero before the move, in both branches, matching how
            // StartOf never reads below zero.
            MoveStart(symbol, new(host.Video, Math.Max(0, value)));
        }
        else
        {
            MoveStart(symbol, new(GetActionWindow().Before + Math.Max(0, value), 0));
        }
    }

    /// <summary>Sets how long the symbol shows from its start, at least a quarter second.</summary>
    private void SetShownFor(DrawingSymbol symbol, double value)
    {
        // The start stays untouched and only the end moves, measured from the shown start, so a
        // pinned start keeps its pin.
        symbol.Window = new(symbol.Window.From,
                            PlantEnd(symbol, EndFor(symbol, ShownTiming(symbol).Starts, Math.Max(.25, value))));
        GrowHost(symbol);
    }
}

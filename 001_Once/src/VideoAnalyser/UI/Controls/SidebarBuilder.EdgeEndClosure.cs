/*
 * Drives one end of an intro/outro bar in the sidebar: a popup picker of style tiles, and a
 * seconds value that can be stepped by keys, set through shared bar events or typed into an inline
 * text box. Style and seconds changes follow the same path: nnl.Take gates the change, then
 * nnl.ApplyPlainEdit records it under undoKey, invalidates nnl.Symbol and a log line reports the
 * effective length. Handlers that receive an end flag compare it with isIntro, so events shared by
 * both halves act only on the matching one. bar.Quiet is set while the popup or text box is open
 * and cleared when either closes.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
// ReSharper disable InconsistentNaming
namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SidebarBuilder {
    private sealed partial class bfi {
        /// <summary>
        /// Returns with no change when nnl.Take rejects key for style; otherwise it calls nnw,
        /// stores a refocus tuple, records the edit under undoKey and logs the resulting length.
        /// </summary>
        internal void nnx(string key, Avalonia.Input.NavigationMethod how) {
            if (!nnl.Take(style, key)) return;
            nnw(key);
            var refocus = (undoPrefix, isIntro, how);
            nnl._introOutroRefocus = refocus;
            Dispatcher.UIThread.Post(() =>
                {
                    // Clears the refocus only while it still equals this call's tuple, so a later
                    // style change made before this background callback runs keeps its own value.
                    if (nnl._introOutroRefocus == refocus) nnl._introOutroRefocus = default;
                },
                DispatcherPriority.Background);
            nnl.ApplyPlainEdit(undoKey, () =>
            {
                setStyle(key);
                nnl.Symbol.Invalidate();
            });
            NewLog.Info($"{undoKey.ToUpperInvariant()} style={key} len={effective():0.0##}s");
        }

        /// <summary>
        /// Passing how on to Focus lets the style button show keyboard focus only when the popup
        /// was left by keyboard.
        /// </summary>
        internal void nny(Avalonia.Input.NavigationMethod how) {
            popup.IsOpen = false;
            bar.Quiet = false;
            styleButton.Focus(how);
        }

        /// <summary>
        /// Acts as a toggle: an open popup is closed; otherwise every tile is rebuilt from keys.
        /// </summary>
        internal void nnz(Avalonia.Input.NavigationMethod how) {
            if (popup.IsOpen) {
                nny(how);
                return;
            }

            // tiles is indexed by the arrow-key handler below, so buttons from an earlier opening
            // must not remain in it.
            tiles.Clear();
            // Two columns is why Down and Up below move the index by 2.
            var grid = new UniformGrid { Columns = 2 };
            for (var i = 0; i < keys.Count; i++) {
                var key = keys[i];
                var chosen = key == (string)style.Shown;
                var thumb = new IntroOutroBar.Thumb(key, isIntro) { Selected = chosen };
                var text = PickerLabel(StyleLabel(key));
                text.Foreground = chosen ? Rim : EdgeLabel;
                var stack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                stack.Children.Add(thumb);
                stack.Children.Add(text);
                var (button, tileFace) = EdgeFace(stack, new CornerRadius(4), new Thickness(0, 4));
                button.MinHeight = PickerTileMinHeight;
                button.Margin = new Thickness(2);
                button.VerticalAlignment = VerticalAlignment.Stretch;
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                tileFace.BorderBrush = chosen ? Rim : Brushes.Transparent;
                // The chosen tile keeps Rim; other tiles show EdgeKeyRim only for Tab or
                // Directional focus, so pointer focus draws no rim.
                button.GotFocus += (_, e) => {
                    tileFace.BorderBrush = chosen ? Rim
                        : e.NavigationMethod is Avalonia.Input.NavigationMethod.Tab
                            or Avalonia.Input.NavigationMethod.Directional
                            ? EdgeKeyRim : Brushes.Transparent;
                    tileFace.Background = EdgeHover;
                    thumb.Play();
                };
                button.LostFocus += (_, _) => {
                    tileFace.BorderBrush = chosen ? Rim : Brushes.Transparent;
                    tileFace.Background = Brushes.Transparent;
                };
                button.PointerEntered += (_, _) => {
                    tileFace.Background = EdgeHover;
                    if (!chosen) text.Foreground = Brushes.White;
                    thumb.Play();
                };
                button.PointerExited += (_, _) => {
                    if (!chosen) text.Foreground = EdgeLabel;
                    // A focused tile keeps its hover background after the pointer leaves.
                    if (!button.IsFocused) tileFace.Background = Brushes.Transparent;
                };
                AutomationProperties.SetName(button, StyleLabel(key));
                // keyed records whether Enter or Space started the activation, so Click can pass
                // Tab instead of Pointer; the tunnel handlers also see events already marked
                // handled.
                var keyed = false;
                button.AddHandler(
                    Avalonia.Input.InputElement.PointerPressedEvent,
                    (_, _) => keyed = false,
                    Avalonia.Interactivity.RoutingStrategies.Tunnel,
                    true);
                button.AddHandler(
                    Avalonia.Input.InputElement.KeyDownEvent,
                    (_, args) => {
                        if (args.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Space) keyed = true;
                    },
                    Avalonia.Interactivity.RoutingStrategies.Tunnel,
                    true);
                // Closes the popup before applying the style, then previews the chosen key.
                button.Click += (_, _) => {
                    var how = keyed
                        ? Avalonia.Input.NavigationMethod.Tab
                        : Avalonia.Input.NavigationMethod.Pointer;
                    nny(how);
                    nnx(key, how);
                    play(key);
                };
                var index = i;
                button.AddHandler(
                    Avalonia.Input.InputElement.KeyDownEvent,
                    (_, args) => {
                        // Example with 5 tiles: index 3 with Up goes to 1, index 4 with Down
                        // clamps to 4, index 0 with Left clamps to 0.
                        var move = args.Key switch {
                            Avalonia.Input.Key.Right => 1,
                            Avalonia.Input.Key.Left => -1,
                            Avalonia.Input.Key.Down => 2,
                            Avalonia.Input.Key.Up => -2,
                            _ => 0
                        };
                        if (move != 0) {
                            var target = Math.Clamp(index + move, 0, tiles.Count - 1);
                            tiles[target].Focus(Avalonia.Input.NavigationMethod.Directional);
                            args.Handled = true;
                            return;
                        }
                        // Escape closes with Tab so the style button shows keyboard focus.
                        if (args.Key == Avalonia.Input.Key.Escape) {
                            nny(Avalonia.Input.NavigationMethod.Tab);
                            args.Handled = true;
                        }
                    },
                    Avalonia.Interactivity.RoutingStrategies.Tunnel);
                grid.Children.Add(button);
                tiles.Add(button);
            }

            // Width is PickerWidth capped at the bar width; before the bar has been measured its
            // width is 0 and PickerWidth is used.
            popup.Child = new Border {
                Width = Math.Min(PickerWidth, bar.Bounds.Width > 0 ? bar.Bounds.Width : PickerWidth),
                Padding = new Thickness(2),
                Background = EdgePopup,
                BorderBrush = EdgePopupRim,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                BoxShadow = new BoxShadows(new BoxShadow
                { OffsetY = 6, Blur = 18, Color = Color.FromArgb(128, 0, 0, 0) }),
                Child = grid
            };
            bar.Quiet = true;
            popup.IsOpen = true;
            // IndexOf gives -1 when the shown style is not in keys, and Math.Max then focuses the
            // first tile; focus is posted so it runs after the popup has been opened.
            var current = keys.ToList().IndexOf((string)style.Shown);
            Dispatcher.UIThread.Post(
                () => tiles[Math.Max(0, current)].Focus(
                    how == Avalonia.Input.NavigationMethod.Pointer
                        ? Avalonia.Input.NavigationMethod.Pointer
                        : Avalonia.Input.NavigationMethod.Directional));
        }

        /// <summary>
        /// Clears bar.Quiet for whatever event it handles.
        /// </summary>
        internal void noa(object a, EventArgs b) {
            bar.Quiet = false;
        }

        /// <summary>
        /// True only when the bar has a shown range and the key is not "none".
        /// </summary>
        internal bool nob(string key) {
            return IntroOutroBar.ShownRange(range).HasValue && key != "none";
        }

        internal void noc() {
            nnz(Avalonia.Input.NavigationMethod.Pointer);
        }

        internal void nod(object o, Avalonia.Interactivity.RoutedEventArgs e) {
            // When bar.TakeIconDrag returns true the click is taken by the drag and the picker
            // stays closed.
            if (bar.TakeIconDrag()) return;
            noc();
        }

        internal void noe(bool end) {
            if (end == isIntro) noc();
        }

        /// <summary>
        /// Opens the picker for the matching end only when its shown style fails nob.
        /// </summary>
        internal void nof(bool end) {
            if (end == isIntro && !nob((string)style.Shown))
                nnz(Avalonia.Input.NavigationMethod.Pointer);
        }

        internal void nog(object sender, KeyEventArgs e) {
            var direction = e.Key switch {
                Key.Left or Key.Up => -1,
                Key.Right or Key.Down => 1,
                _ => 0
            };
            if (direction != 0) {
                var current = keys.ToList().IndexOf((string)style.Shown);
                // Cycles with wraparound: with 4 keys and current 0, Left gives ((0 - 1) % 4 + 4)
                // % 4 = 3; if the style is missing (current -1), Right gives 0 and Left gives 2.
                nnx(keys[((current + direction) % keys.Count + keys.Count) % keys.Count],
                    Avalonia.Input.NavigationMethod.Tab);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Enter) {
                nnz(Avalonia.Input.NavigationMethod.Tab);
                e.Handled = true;
                return;
            }
            // Space plays a preview of this end instead of applying anything.
            if (e.Key != Key.Space) return;
            bar.Play(isIntro);
            e.Handled = true;
        }

        internal object noh() {
            return effective();
        }

        internal void noi(object o, Avalonia.Input.PointerEventArgs e) {
            secondsText.Foreground = Rim;
        }

        internal void noj(object o, Avalonia.Input.PointerEventArgs e) {
            secondsText.Foreground = Brushes.White;
        }

        internal void nok(object o, Avalonia.Input.FocusChangedEventArgs e) {
            bar.FocusedEnd = isIntro;
        }

        internal void nol(object o, Avalonia.Input.FocusChangedEventArgs e) {
            if (bar.FocusedEnd == isIntro) bar.FocusedEnd = null;
        }

        /// <summary>
        /// Updates only the label and the bar's preview seconds, with no undo entry; non calls it
        /// before recording the edit.
        /// </summary>
        internal void nom(object value) {
            var seconds = (double)value;
            secondsText.Text = EdgeSecondsText(seconds);
            if (isIntro)
                bar.IntroSeconds = seconds;
            else
                bar.OutroSeconds = seconds;
        }

        internal void non(double value) {
            // Same gate, edit and log sequence as nnx, for seconds instead of style.
            if (!nnl.Take(seconds, value)) return;
            nom(value);
            nnl.ApplyPlainEdit(undoKey, () =>
            {
                setSeconds(value);
                nnl.Symbol.Invalidate();
            });
            NewLog.Info($"{undoKey.ToUpperInvariant()} len={effective():0.0##}s");
        }

        internal void noo(bool end, double value) {
            if (end == isIntro) non(value);
        }

        internal void nop(bool end, bool held) {
            // Forwards the hold state to nnl.HoldRun under this end's undoKey.
            if (end == isIntro) nnl.HoldRun(undoKey, held);
        }

        internal void noq(object sender, KeyEventArgs e) {
            var current = (double)seconds.Shown;
            // Arrows step through IntroOutroBar.Step within shown; Home and End jump to its lower
            // and upper bound.
            double? value = e.Key switch {
                Key.Right or Key.Up => IntroOutroBar.Step(current, 1, shown),
                Key.Left or Key.Down => IntroOutroBar.Step(current, -1, shown),
                Key.Home => shown.Item1,
                Key.End => shown.Item2,
                _ => null
            };
            if (value is { } chosen) {
                non(chosen);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Enter) {
                nos();
                e.Handled = true;
                return;
            }
            if (e.Key != Key.Space) return;
            bar.Play(isIntro);
            e.Handled = true;
        }

        internal void nor(object o, Avalonia.Interactivity.RoutedEventArgs e) {
            nos();
        }

        internal void nos() {
            // Does nothing while the button is already hidden, which is the case while a box from
            // an earlier call is open.
            if (!secondsButton.IsVisible) return;
            // Formatted in the current culture with "0.0##", so 3 shows as "3.0" and 2.125 as
            // "2.125".
            var opened = ((double)seconds.Shown).ToString("0.0##", CultureInfo.CurrentCulture);
            // Owner and slot are captured so Finish can tell whether the seconds value was
            // replaced while the box was open.
            var openedOwner = seconds.Owner;
            var openedSlot = slot();
            var box = new TextBox {
                Text = opened,
                Width = PercentColumn,
                Height = 18,
                MinHeight = 0,
                MinWidth = 0,
                FontSize = 11,
                Padding = new Thickness(4, 0),
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1),
                BorderBrush = Rim,
                Background = EdgePopup,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(box, Localized("Seconds"));
            Grid.SetColumn(box, secondsColumn);
            // Both the key handler and LostFocus call Finish; done makes any call after the first
            // return at once.
            var done = false;
            void Finish(bool take, bool refocus) {
                if (done) return;
                done = true;
                // A typed value is parsed only when the commit was requested, the value is still
                // the same live one and the text changed; TypedSeconds gets the shown bounds and
                // may return null.
                var live = nnl.Live(seconds) && ReferenceEquals(seconds.Owner, openedOwner) && slot() == openedSlot;
                var typed = take && live && box.Text != opened
                    ? TypedSeconds(box.Text, shown.Item1, shown.Item2)
                    : null;
                // The box is removed and the button restored before non runs.
                half.Children.Remove(box);
                secondsButton.IsVisible = true;
                bar.Quiet = false;
                if (typed is { } commit) non(commit);
                // Focus returns to the button only after Enter or Escape; after focus loss it
                // stays where it went.
                if (refocus) secondsButton.Focus(Avalonia.Input.NavigationMethod.Tab);
            }
            box.AddHandler(
                InputElement.KeyDownEvent,
                (_, e2) => {
                    if (e2.Key is not (Key.Enter or Key.Escape)) return;
                    Finish(e2.Key == Key.Enter, true);
                    e2.Handled = true;
                },
                Avalonia.Interactivity.RoutingStrategies.Tunnel,
                false);
            // Losing focus commits the typed value, the same as Enter.
            box.LostFocus += (_, _) => Finish(true, false);
            bar.Quiet = true;
            secondsButton.IsVisible = false;
            half.Children.Add(box);
            // Focus and SelectAll are posted so they run after the box has been added, letting
            // typing replace the old value.
            Dispatcher.UIThread.Post(() => {
                box.Focus();
                box.SelectAll();
            });
        }
    }

    internal enum StylePartKind { Start, Line, End }
}

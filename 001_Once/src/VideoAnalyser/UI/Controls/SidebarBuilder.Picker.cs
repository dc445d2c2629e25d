using Avalonia;
using System.Reactive.Disposables;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using SkiaSharp;
using NLog;
using System.Globalization;
using System.Reactive.Linq;
using Colors = SkiaSharp.SKColors;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SidebarBuilder
{
    internal sealed partial class Picker
    {
        /// <summary>Each offer in the row, in order.</summary>
        internal readonly List<Button> Chips = new List<Button>();

        public Picker(
            IEnumerable<(double Value, string Label)> offers,
            Func<double, string> label,
            double min,
            double max,
            bool ticks,
            Func<double, double> at,
            Func<double, double> positionOf,
            Func<double, int, double> step,
            string name,
            Action<double> write,
            Action<double> moved,
            (double Min, double Max)? typed = null)
        {
            _positionOf = positionOf;
            _label = label;
            _value = new PickedValue(write);
            _moved = moved;
            var chosen = offers.ToList();
            _offered = chosen.Select(offer => offer.Value).ToList();

            // One column per offer, with a gap between them, and a last one for the pinned box.
            var chips = new Grid();
            // With n offers this makes 2n+1 columns: offers at the even columns, 6-pixel gaps at
            // the odd ones, and the pinned box last. For 3 offers, chips sit in 0, 2 and 4, gaps
            // in 1, 3 and 5, and the box in 6.
            for (var column = 0; column <= chosen.Count; column++)
            {
                if (column > 0) chips.ColumnDefinitions.Add(new ColumnDefinition(6, GridUnitType.Pixel));
                chips.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            }
            for (var i = 0; i < chosen.Count; i++)
            {
                var offered = chosen[i].Value;
                var button = Chip(chosen[i].Label);
                button.Click += (_, _) => Choose(offered);
                // The column is i * 2 so each chip skips the gap column before the next one.
                Grid.SetColumn(button, i * 2);
                chips.Children.Add(button);
                Chips.Add(button);
            }

            // The pinned box, in the same row as the offers, always last.
            _current = new TextBlock
            {
                FontSize = 12,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Current = new Border
            {
                Height = 24,
                CornerRadius = FaceCorner,
                Background = Face,
                Padding = new Thickness(4, 0),
                Focusable = false,
                Child = _current
            };
            // chosen.Count * 2 is the last column the loop above made, so the box always follows
            // the final gap.
            Grid.SetColumn(Current, chosen.Count * 2);
            chips.Children.Add(Current);

            if (typed.HasValue)
            {
                (double Min, double Max) bounds = typed.GetValueOrDefault();
                // Typing is offered only when bounds are given. Without them, a double tap on the
                // pinned box does nothing.
                Current.DoubleTapped += (_, _) => Type(chips, bounds.Min, bounds.Max);
            }

            // With ticks, the thumb snaps to whole steps of 1 between min and max.
            _slider = ticks
                ? new Slider { Minimum = min, Maximum = max, SmallChange = 1, LargeChange = 1, TickFrequency = 1, IsSnapToTickEnabled = true }
                : new Slider { Minimum = min, Maximum = max };
            AutomationProperties.SetName(_slider, name);
            ThinSlider(_slider);

            // Each offer is marked at its own position on the track.
            MarkPositions = chosen.Select(offer => Math.Clamp(positionOf(offer.Value), min, max)).ToList();
            var marks = new SliderMarks(_slider, MarkPositions);

            _slider.PropertyChanged += (_, args) =>
            {
                // Put sets the slider itself and already moves the value. Without the _putting
                // guard, that set would run at() on the slider position and overwrite the exact
                // value that was just put.
                if (_putting || args.Property != RangeBase.ValueProperty) return;
                _value.Move(at(_slider.Value));
                ShowCurrent();
                _moved(Value);
            };
            // The value moves on every step, but it is written only once the user lets go.
            _slider.AddHandler(InputElement.PointerPressedEvent, (_, _) => _value.Hold(), RoutingStrategies.Tunnel, handledEventsToo: true);
            _slider.AddHandler(InputElement.KeyDownEvent, (_, _) => _value.Hold(), RoutingStrategies.Tunnel, handledEventsToo: true);
            // After release the slider is put back onto the value's own position, so the thumb
            // matches what was written.
            _slider.AddHandler(InputElement.PointerReleasedEvent, (_, _) => { _value.Release(); Put(Value); }, RoutingStrategies.Bubble, handledEventsToo: true);
            _slider.AddHandler(InputElement.KeyUpEvent, (_, _) => _value.Release(), RoutingStrategies.Bubble, handledEventsToo: true);
            // If focus leaves mid-drag or mid-key, the value is released and written instead of
            // staying held.
            _slider.LostFocus += (_, _) => { if (_value.Held) _value.Release(); };

            // This is added after the Hold handler, so a key is already held when it steps.
            // Marking it handled stops the slider's own small change, so the value moves only by
            // step.
            if (step != null)
                _slider.AddHandler(InputElement.KeyDownEvent, (_, e) =>
                {
                    var direction = e.Key switch { Key.Right or Key.Up => 1, Key.Left or Key.Down => -1, _ => 0 };
                    if (direction == 0) return;
                    // The step works on the value, not the slider position. The key-up that
                    // follows releases it, which writes once.
                    Put(step(Value, direction));
                    _moved(Value);
                    e.Handled = true;
                }, RoutingStrategies.Tunnel);

            View = new StackPanel
            {
                Spacing = BlockRowGapPx,
                Children =
                {
                    chips,
                    new Grid { Children = { marks, _slider } }
                }
            };
            ShowCurrent();
        }

        /// <summary>The value as it stands.</summary>
        public double Value => _value.Value;

        /// <summary>The text the pinned box shows as it stands.</summary>
        internal string CurrentText => _current.Text ?? "";

        /// <summary>Whatever runs when the user lets go of the value.</summary>
        public Action Released
        {
            get { return _value.Ended; }
            set { _value.Ended = value; }
        }

        /// <summary>True while the value is being held.</summary>
        public bool Held => _value.Held;

        /// <summary>Sets the value without writing. The picker's shown text and slider
        /// follow. A user's change in progress is not interrupted.</summary>
        public void Show(double value)
        {
            // While the user holds the value, Show is refused and the slider is left where the
            // user has it.
            if (_value.Show(value)) Put(value);
        }

        /// <summary>A chosen offer is committed on the spot, through the same write.</summary>
        public void Choose(double value)
        {
            // Put only moves the value. The Release that follows is the single write, so a chosen
            // offer undoes in one step.
            Put(value);
            _moved(value);
            _value.Release();
            Chosen?.Invoke(value);
        }

        /// <summary>Writes a held value ahead of the user letting go.</summary>
        public void Store() => _value.Store();

        /// <summary>Commits a typed value at once.</summary>
        public void Typed(double value)
        {
            Put(value);
            _moved(value);
            _value.Release();
        }

        /// <summary>Closes an open edit without committing it.</summary>
        public void CloseTyping() => _endTyping?.Invoke(false);

        /// <summary>
        /// Puts a text box in place of the pinned box, opened onto the value with its text
        /// selected. Enter or leaving the box commits a changed value, Escape cancels.
        /// </summary>
        internal void Type(Grid chips, double min, double max)
        {
            // Only one text box is open at a time. Another double tap while typing is ignored.
            if (Typing != null) return;
            // The owner is captured now so that a typed value is dropped if the owner has changed
            // by the time the box closes.
            var owner = Owner?.Invoke();
            // Opened with the same format and culture used to compare at commit, so an untouched
            // box counts as unchanged.
            var opened = Value.ToString(FieldFormat, CultureInfo.CurrentCulture);
            var box = new TextBox
            {
                Text = opened,
                Height = 24,
                MinHeight = 0,
                FontSize = 12,
                Padding = new Thickness(4, 0),
                CornerRadius = FaceCorner,
                BorderThickness = new Thickness(2),
                BorderBrush = Rim,
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(box, Localized("Duration"));
            Grid.SetColumn(box, Grid.GetColumn(Current));
            Typing = box;

            box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key != Key.Enter && e.Key != Key.Escape) return;
                Commit(e.Key == Key.Enter);
                e.Handled = true;
            }, RoutingStrategies.Tunnel);
            box.LostFocus += (_, _) => Commit(true);
            _endTyping = Commit;
            chips.Children.Add(box);
            Current.IsVisible = false;

            // Focus follows once the double tap has been handled, with the text selected ready
            // to be typed over.
            Dispatcher.UIThread.Post(() =>
            {
                box.Focus();
                box.SelectAll();
            });

            void Commit(bool take)
            {
                // Commit can run twice, for example from Enter and then from the box losing focus
                // as it is removed. Only the first run acts.
                if (Typing != box) return;
                // Typing and _endTyping are cleared before the box is removed, so the LostFocus
                // that removal can raise finds nothing to commit.
                Typing = null;
                _endTyping = null;
                // Escape, unchanged text or a changed owner all give null, so nothing is written.
                var typed = take && box.Text != opened && Equals(Owner?.Invoke(), owner)
                    ? TypedSeconds(box.Text, min, max)
                    : null;
                chips.Children.Remove(box);
                Current.IsVisible = true;
                // A typed value equal to the current one writes nothing.
                if (typed != null && typed.Value != Value)
                    Typed(typed.Value);
            }
        }

        /// <summary>
        /// Moves the slider to the value without writing it, and shows it in the pinned box.
        /// </summary>
        private void Put(double value)
        {
            _putting = true;
            // The try/finally resets the guard even if setting the value throws. The position is
            // clamped to the slider's range.
            try { _slider.Value = Math.Clamp(_positionOf(value), _slider.Minimum, _slider.Maximum); }
            finally { _putting = false; }
            _value.Move(value);
            ShowCurrent();
        }

        private void ShowCurrent()
        {
            _current.Text = _label(Value);
            var held = false;
            for (var i = 0; i < Chips.Count; i++)
            {
                var offered = OnOffer(Value, _offered[i]);
                SetRim(Chips[i], offered, new Thickness(1));
                held |= offered;
            }

            // The pinned box stands out only when the value is on none of the offers.
            Current.BorderBrush = held ? FaceBorder : Rim;
            Current.BorderThickness = new Thickness(held ? 1 : 2);
        }
    }

    /// <summary>
    /// Draws a mark on the slider's track at each of <seealso cref="_positions"/>, where the
    /// thumb's centre stands at that value.
    /// </summary>
    private sealed class SliderMarks : Control
    {
        private readonly Slider _slider;
        private readonly IReadOnlyList<double> _positions;
        private Track _track;

        public SliderMarks(Slider slider, IReadOnlyList<double> positions)
        {
            _slider = slider;
            _positions = positions;
            IsHitTestVisible = false;
            // The track is only in hand once the slider's template is applied.
            slider.TemplateApplied += (_, args) =>
            {
                // Without a track no marks are drawn, because Render returns while the thumb is
                // null.
                _track = args.NameScope.Find<Track>("PART_Track");
                // The marks are drawn again whenever the track's size changes.
                if (_track != null)
                    _track.SizeChanged += (_, _) => InvalidateVisual();
                InvalidateVisual();
            };
        }

        public override void Render(DrawingContext context)
        {
            var thumb = _track?.Thumb;
            if (thumb == null) return;
            if (_track.TranslatePoint(new Point(0, 0), this) is not { } trackOrigin
                || thumb.TranslatePoint(new Point(0, thumb.Bounds.Height / 2), this) is not { } trackCentre)
                return;
            // Sweep is the distance the thumb's centre can travel. For example, a track 110 wide
            // with a thumb 10 wide gives a sweep of 100.
            var sweep = _track.Bounds.Width - thumb.Bounds.Width;
            var range = _slider.Maximum - _slider.Minimum;
            // This stops a divide by zero and a negative scale when the slider has no span or is
            // not laid out yet.
            if (sweep <= 0 || range <= 0) return;

            foreach (var at in _positions)
            {
                // The thumb's centre is where the handle stands at that value.
                var x = Math.Round(
                    trackOrigin.X + thumb.Bounds.Width / 2 + (at - _slider.Minimum) / range * sweep);
                // The mark is 2 wide and 9 tall, centred on the thumb's middle.
                context.FillRectangle(
                    MarkBrush,
                    new Rect(x - 1, trackCentre.Y - 4.5, 2, 9),
                    0);
            }
        }
    }

    /// <summary>Holds what the picker shows as it is moved, and writes it only when the user
    /// lets go.
    /// <para>A shown value is never written back.</para></summary>
    internal sealed class PickedValue
    {
        private readonly Action<double> _write;
        private double _written;

        public PickedValue(Action<double> write) => _write = write;

        /// <summary>The value as it stands.</summary>
        public double Value { get; private set; }

        /// <summary>True while the value is being held.</summary>
        public bool Held { get; private set; }

        /// <summary>Sets the value without writing it. Nothing shows while held, and it
        /// returns false then.</summary>
        public bool Show(double value)
        {
            if (Held) return false;
            // A shown value is also taken as written, so a later Store with no movement does not
            // write it back.
            _written = Value = value;
            return true;
        }

        /// <summary>The value has moved but is not written.</summary>
        public void Move(double value) => Value = value;

        /// <summary>The value is being held and moved, so it is not written back. The value
        /// is written only when the user lets go.</summary>
        public void Hold() => Held = true;

        /// <summary>Stops holding it, and writes the value if it has moved since.</summary>
        public void Release()
        {
            // This is cleared unconditionally, so a second release does no harm.
            Held = false; // Bubbling key-up can reach after an already-released slider.
            Store();
            Ended?.Invoke();
        }

        /// <summary>Writes a held value ahead of the user letting go, if there is one to write.</summary>
        public void Store()
        {
            // A press and release without movement writes nothing, which avoids an empty undo
            // step.
            if (Value == _written) return;
            _written = Value;
            _write(Value);
        }

        /// <summary>
        /// Runs once the value has been released.
        /// </summary>
        public Action Ended;
    }

    /// <summary>A number box that commits on Enter or when it loses focus. Escape puts back
    /// what was last committed.</summary>
    private sealed class EnterField
    {
        public readonly NumericUpDown Field;
        private readonly double _min;
        private readonly double _max;
        private readonly Action<double> _apply;
        /// <summary>
        /// NaN never equals itself, so the first Show and Commit always go through.
        /// </summary>
        private double _shown = double.NaN;

        public EnterField(double min, double max, double step, Action<double> apply)
        {
            _min = min;
            _max = max;
            _apply = apply;
            Field = CompactNumeric(min, max, min, step, Commit, FieldFormat);
            ToolTip.SetTip(Field, Localized("Seconds"));
            Field.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    Commit();
                    // Handled so that Enter does not reach a default button.
                    e.Handled = true; // so no default button takes the click
                }
                else if (e.Key == Key.Escape)
                {
                    // Forced, so that it restores the last committed value even though the field
                    // has focus.
                    Show(_shown, force: true);
                    e.Handled = true;
                }
            }, RoutingStrategies.Tunnel);
            Field.LostFocus += (_, _) => Commit();
        }

        public void Show(double? value, bool force)
        {
            // No update while the user is typing a number. A rebuild would wipe the
            // text out from under them.
            if (!force && Field.IsKeyboardFocusWithin) return;
            if (value is null || double.IsNaN(value.Value))
            {
                _shown = double.NaN;
                Field.Value = null;
                return;
            }
            // Clamping to the field's range happens before fitting, so an out-of-range value shows
            // as the nearest bound.
            var shown = FieldValue(Math.Clamp(value.Value, _min, _max), 1);
            // An unforced Show with the same value leaves the field alone.
            if (!force && shown == _shown) return;
            _shown = shown;
            Field.Value = (decimal)shown;
        }

        public void Commit()
        {
            // A cleared box commits nothing and shows the last committed value again.
            if (Field.Value is not { } text) { Show(_shown, force: true); return; }
            var value = FieldValue((double)text, 1);
            // The box is rewritten only when fitting changed the number, so it shows exactly what
            // is applied.
            if ((decimal)value != text) Field.Value = (decimal)value;
            // An unchanged value is not applied, so leaving the box without an edit writes
            // nothing.
            if (value == _shown) return;
            _shown = value;
            _apply(value);
        }
    }

    // A control showing a picture painted once with SkiaSharp.
    private sealed class Picture : Control
    {
        private readonly SKBitmap _bitmap;

        public Picture(double widthPx, double heightPx, Action<SKCanvas, SKSize> paint, string name)
        {
            Width = widthPx;
            Height = heightPx;
            // Painted at twice its point size.
            _bitmap = new SKBitmap((int)(widthPx * 2), (int)(heightPx * 2), SKColorType.Rgba8888, SKAlphaType.Premul);
            using var canvas = new SKCanvas(_bitmap);
            canvas.Clear(Colors.Transparent);
            canvas.Scale(2f);
            // If painting throws, the picture stays transparent and the failure is only logged.
            try { paint(canvas, new SKSize((float)widthPx, (float)heightPx)); }
            catch (Exception ex)
            {
                NewLog.Warn("SIDEBAR picture " + name + " failed: " + ex.Message);
            }
        }

        public override void Render(DrawingContext context)
        {
            var bounds = new Rect(Bounds.Size);
            var bitmap = _bitmap;
            context.Custom(new TimelineDrawOperation(bounds, canvas =>
            {
                // The bitmap is drawn only while it still holds a native handle.
                if (bitmap.Handle != IntPtr.Zero)
                    canvas.DrawBitmap(bitmap, new SKRect(0, 0, (float)bounds.Width, (float)bounds.Height));
            }));
        }
    }

    /// <summary>
    /// A field and the property of its owner that it reads and writes.
    /// </summary>
    private sealed partial class Binding
    {
        public DrawingSymbol Owner;
        public EditProperty Property;
        public Func<object> Read;
        public required Func<object, object> Fit;
        public object Shown;
        public Action<object> Put;
        public Control Editor;
    }

    /// <summary>
    /// A camera perspective together with whether there is any.
    /// </summary>
    private readonly record struct CameraShown(CameraPerspective? Camera, bool Any)
    {
        public static CameraShown NoCamera => new(CameraPerspective.Default, false);
    }

    /// <summary>One section of the sidebar: its heading, its body and the fields bound in it.</summary>
    private sealed class Section
    {
        public required Func<object> Shape;
        public required Action Build;
        public Func<IEnumerable<EditProperty>> Properties;
        public required string Key;
        public Func<string> Title;
        public bool Collapsible;
        public bool Expanded = true;
        public readonly StackPanel Panel = new StackPanel { Spacing = 6 };
        public readonly StackPanel Body = new StackPanel { Spacing = 6 };
        public readonly List<Binding> Bindings = new List<Binding>();
        // Widgets held in the heading's row.
        public readonly StackPanel TitleSlot = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        public Grid TitleRow;
        public TextBlock Heading;
        public readonly List<Control> Outside = new List<Control>();
        public object Built;
        public bool IsBuilt;
    }

    /// <summary>A line preset: its key, shape, fill, end and name.</summary>
    internal sealed partial record LinePreset(string Key, string Shape, string Fill, string End, string Name);
}

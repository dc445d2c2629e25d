using System;
using System.Collections.Generic;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// The intro/outro strip of the sidebar: the intro's length grows from the left end, the outro's
/// from the right end, each dragged by its handle within its style's range. An icon slot at each
/// end holds that end's style button; a click in the middle plays the whole run, and a moving
/// marker shows a running preview (a seek).
/// </summary>
public sealed class IntroOutroBar : Control
{
    /// <summary>The width of the icon slot at each end, where the style button sits.</summary>
    private const double IconSlotPx = 24;
    /// <summary>The hold after a preview's last frame, so the end look is seen.</summary>
    private const double PreviewHold = 0.5;
    /// <summary>One arrow-key step of the seconds.</summary>
    private const double StepSeconds = 0.1;
    private const double HandleHitPx = 6;
    private const double DragStartPx = 3;

    private static readonly Stopwatch SharedClock = Stopwatch.StartNew();
    private static readonly IBrush Track = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A));
    private static readonly IBrush Focus = new SolidColorBrush(Color.FromRgb(0x8B, 0xC3, 0x4A));
    private static readonly IBrush Marker = Brushes.White;

    private readonly List<Control> _styleButtons = new();
    private DispatcherTimer? _seekTimer;
    private Seek? _seek;
    private bool? _dragEnd;
    private bool _held;
    private bool? _iconPress;
    private Point _pressAt;
    private bool _iconDragged;
    private bool _quiet;
    private bool? _focusedEnd;
    private double _introSeconds;
    private double _outroSeconds;

    /// <summary>A running preview: when it started on the bar clock, how long it runs, and whether it plays both ends.</summary>
    public sealed record Seek(TimeSpan Start, double Length, bool? Intro)
    {
        /// <summary>True once <paramref name="elapsedSeconds"/> has reached the end of the run.</summary>
        public bool Over(double elapsedSeconds) => elapsedSeconds >= Length;
    }

    public (double Default, double Min, double Max) IntroRange { get; set; }
    public (double Default, double Min, double Max) OutroRange { get; set; }

    /// <summary>Whether the bar still belongs to a shown panel; previews and seeks stop when it says no.</summary>
    public Func<bool> Alive { get; set; } = () => true;

    /// <summary>While true (a popup of the bar is open), the bar shows no hover and no seek marker.</summary>
    public bool Quiet { get => _quiet; set { _quiet = value; InvalidateVisual(); } }

    /// <summary>The end whose control has the keyboard focus, drawn lit; null for none.</summary>
    public bool? FocusedEnd { get => _focusedEnd; set { _focusedEnd = value; InvalidateVisual(); } }

    public double IntroSeconds { get => _introSeconds; set { _introSeconds = value; InvalidateVisual(); } }
    public double OutroSeconds { get => _outroSeconds; set { _outroSeconds = value; InvalidateVisual(); } }

    /// <summary>A handle was dragged to a new length (end: true for the intro).</summary>
    public event Action<bool, double>? Changed;
    /// <summary>A handle drag began (true) or ended (false).</summary>
    public event Action<bool, bool>? Held;
    public event Action<bool>? IconClicked;
    /// <summary>An end's style was chosen through the bar's own icon (a wheel step over it).</summary>
    public event Action<bool>? Picked;
    public event Action<bool>? Preview;
    public event Action? Laid;
    public event Action<Seek>? SeekStopped;
    public event Action? StopClicked;
    public event Action? WholeClicked;

    public IntroOutroBar()
    {
        Height = SidebarBuilder.CloseRowHeight;
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        Focusable = false;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>The bar clock, shared by every bar so a seek carries on in a rebuilt bar.</summary>
    public TimeSpan Clock() => SharedClock.Elapsed;

    /// <summary>The range a Seconds control shows for an end, or null when the style leaves nothing to choose.</summary>
    public static (double Min, double Max)? ShownRange((double Default, double Min, double Max) range) =>
        range.Max > 0 && range.Max >= range.Min ? (Math.Max(0, range.Min), range.Max) : null;

    /// <summary>One arrow-key step from <paramref name="current"/>, on the tenth, kept inside <paramref name="shown"/>.</summary>
    public static double Step(double current, int direction, (double Min, double Max) shown)
    {
        double next = Math.Round(current / StepSeconds + direction) * StepSeconds;
        return Math.Clamp(Math.Round(next, 3), shown.Min, shown.Max);
    }

    /// <summary>How long a preview of one end runs: the end itself and a short hold.</summary>
    public static double PreviewLength(bool intro, double seconds) => Math.Max(0, seconds) + PreviewHold;

    /// <summary>The clock of the previewed end <paramref name="left"/> seconds into the preview; it stays on the end's last frame during the hold.</summary>
    public static double? PreviewClock(bool intro, double seconds, double left) =>
        seconds <= 0 ? null : Math.Clamp(left, 0, seconds);

    /// <summary>How long the whole run plays: the intro, the outro and a hold.</summary>
    public static double WholeLength(double seconds, double exitSeconds) => Math.Max(0, seconds) + Math.Max(0, exitSeconds) + PreviewHold;

    /// <summary>Where the whole run is <paramref name="left"/> seconds in: still in the intro (true) with its clock, or in the outro with its clock.</summary>
    public static (bool Intro, double? Clock) WholeClock(double seconds, double exitSeconds, double left)
    {
        if (left < seconds) return (true, Math.Max(0, left));
        return (false, exitSeconds <= 0 ? null : Math.Clamp(left - seconds, 0, exitSeconds));
    }

    /// <summary>Re-shows the bar as the current state has it.</summary>
    public void ShowCurrent() => InvalidateVisual();

    /// <summary>Previews an end: tells the owner and runs the marker over that end's length.</summary>
    public void Play(bool isIntro)
    {
        Preview?.Invoke(isIntro);
        StartSeek(new Seek(Clock(), PreviewLength(isIntro, isIntro ? IntroSeconds : OutroSeconds), isIntro));
    }

    /// <summary>Runs the seek marker until the seek is over or the bar is no longer alive.</summary>
    public void StartSeek(Seek seek)
    {
        _seek = seek;
        _seekTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) => SeekTick());
        _seekTimer.Start();
        InvalidateVisual();
    }

    /// <summary>True once after an icon was dragged rather than clicked, so the click that ends the drag opens nothing.</summary>
    public bool TakeIconDrag()
    {
        bool dragged = _iconDragged;
        _iconDragged = false;
        return dragged;
    }

    /// <summary>The margin that puts a style button on its end's icon slot: the first button asked for is the intro's, the next the outro's.</summary>
    internal Thickness StyleButtonMargin(Control button)
    {
        int index = _styleButtons.IndexOf(button);
        if (index < 0) { _styleButtons.Add(button); index = _styleButtons.Count - 1; }
        double width = double.IsNaN(button.Width) ? IconSlotPx : button.Width;
        double height = double.IsNaN(button.Height) ? Bounds.Height : button.Height;
        double top = Math.Max(0, Bounds.Top + (Bounds.Height - height) / 2);
        double left = index == 0 ? Bounds.Left : Math.Max(0, Bounds.Right - width);
        return new Thickness(left, top, 0, 0);
    }

    private void SeekTick()
    {
        if (_seek is not { } seek) { _seekTimer?.Stop(); return; }
        if (!Alive())
        {
            // The bar was taken down while the seek ran: the owner keeps it for the next bar.
            _seek = null;
            _seekTimer?.Stop();
            SeekStopped?.Invoke(seek);
            return;
        }
        if (seek.Over((Clock() - seek.Start).TotalSeconds))
        {
            _seek = null;
            _seekTimer?.Stop();
        }
        InvalidateVisual();
    }

    private Rect TrackRect() => new(IconSlotPx, Bounds.Height / 2 - 3, Math.Max(0, Bounds.Width - 2 * IconSlotPx), 6);

    private double PxPerSecond()
    {
        double longest = Math.Max(IntroRange.Max, 0) + Math.Max(OutroRange.Max, 0);
        return longest <= 0 ? 0 : TrackRect().Width / longest;
    }

    private double IntroHandleX() => TrackRect().Left + IntroSeconds * PxPerSecond();
    private double OutroHandleX() => TrackRect().Right - OutroSeconds * PxPerSecond();

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        Laid?.Invoke();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        if (_seek is { } seek)
        {
            _seek = null;
            _seekTimer?.Stop();
            SeekStopped?.Invoke(seek);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var at = e.GetPosition(this);
        _pressAt = at;
        e.Handled = true;
        if (at.X < IconSlotPx) { _iconPress = true; return; }
        if (at.X > Bounds.Width - IconSlotPx) { _iconPress = false; return; }
        if (_seek is not null)
        {
            // A press while a preview runs stops it.
            _seek = null;
            _seekTimer?.Stop();
            InvalidateVisual();
            StopClicked?.Invoke();
            return;
        }
        if (ShownRange(IntroRange) is not null && Math.Abs(at.X - IntroHandleX()) <= HandleHitPx) _dragEnd = true;
        else if (ShownRange(OutroRange) is not null && Math.Abs(at.X - OutroHandleX()) <= HandleHitPx) _dragEnd = false;
        if (_dragEnd is bool end)
        {
            _held = true;
            e.Pointer.Capture(this);
            Held?.Invoke(end, true);
            return;
        }
        // A press between the handles plays the whole run.
        WholeClicked?.Invoke();
        StartSeek(new Seek(Clock(), WholeLength(IntroSeconds, OutroSeconds), null));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var at = e.GetPosition(this);
        if (_iconPress is not null && Math.Abs(at.X - _pressAt.X) > DragStartPx) _iconDragged = true;
        if (_dragEnd is not bool end) return;
        double perSecond = PxPerSecond();
        if (perSecond <= 0) return;
        var range = ShownRange(end ? IntroRange : OutroRange)!.Value;
        double seconds = end ? (at.X - TrackRect().Left) / perSecond : (TrackRect().Right - at.X) / perSecond;
        seconds = Math.Clamp(Math.Round(seconds / StepSeconds) * StepSeconds, range.Min, range.Max);
        if (end) IntroSeconds = seconds; else OutroSeconds = seconds;
        Changed?.Invoke(end, seconds);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_iconPress is bool icon)
        {
            _iconPress = null;
            if (!_iconDragged) IconClicked?.Invoke(icon);
        }
        EndDrag();
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        EndDrag();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var at = e.GetPosition(this);
        if (at.X < IconSlotPx) Picked?.Invoke(true);
        else if (at.X > Bounds.Width - IconSlotPx) Picked?.Invoke(false);
    }

    private void EndDrag()
    {
        if (_dragEnd is bool end && _held)
        {
            _held = false;
            Held?.Invoke(end, false);
        }
        _dragEnd = null;
    }

    public override void Render(DrawingContext context)
    {
        var track = TrackRect();
        context.FillRectangle(Track, track, 3);
        double perSecond = PxPerSecond();
        if (perSecond > 0)
        {
            var intro = new Rect(track.Left, track.Top, Math.Max(0, IntroHandleX() - track.Left), track.Height);
            var outro = new Rect(OutroHandleX(), track.Top, Math.Max(0, track.Right - OutroHandleX()), track.Height);
            context.FillRectangle(FocusedEnd == true ? Focus : SidebarBuilder.Rim, intro, 3);
            context.FillRectangle(FocusedEnd == false ? Focus : SidebarBuilder.Rim, outro, 3);
            if (ShownRange(IntroRange) is not null) context.FillRectangle(Marker, new Rect(IntroHandleX() - 1, track.Top - 4, 2, track.Height + 8));
            if (ShownRange(OutroRange) is not null) context.FillRectangle(Marker, new Rect(OutroHandleX() - 1, track.Top - 4, 2, track.Height + 8));
        }
        if (!Quiet && _seek is { } seek && perSecond > 0)
        {
            double elapsed = Math.Min((Clock() - seek.Start).TotalSeconds, seek.Length);
            double x = seek.Intro switch
            {
                true => track.Left + Math.Min(elapsed, IntroSeconds) * perSecond,
                false => OutroHandleX() + Math.Min(elapsed, OutroSeconds) * perSecond,
                null => elapsed < IntroSeconds ? track.Left + elapsed * perSecond
                    : OutroHandleX() + Math.Min(elapsed - IntroSeconds, OutroSeconds) * perSecond,
            };
            context.FillRectangle(Brushes.Orange, new Rect(x - 1, 0, 2, Bounds.Height));
        }
    }

    /// <summary>The glyph of a style button: a ramp that stands for an entrance or exit.</summary>
    public sealed class StyleIcon : Control
    {
        public StyleIcon()
        {
            Width = 14;
            Height = 14;
        }

        public override void Render(DrawingContext context)
        {
            var pen = new Pen(Brushes.White, 1.5);
            var size = Bounds.Size;
            context.DrawLine(pen, new Point(1, size.Height - 2), new Point(size.Width - 1, 2));
            context.DrawLine(pen, new Point(1, size.Height - 2), new Point(size.Width - 1, size.Height - 2));
        }
    }

    /// <summary>A picker tile's moving picture of a style: a dot that comes in (intro) or goes out (outro) the style's way when played.</summary>
    public sealed class Thumb : Control
    {
        private const double PlaySeconds = 1;
        private readonly string _style;
        private readonly bool _intro;
        private TimeSpan? _playFrom;
        private DispatcherTimer? _timer;
        private bool _selected;

        public Thumb(string style, bool intro)
        {
            _style = style;
            _intro = intro;
            Width = 36;
            Height = 24;
        }

        public bool Selected { get => _selected; set { _selected = value; InvalidateVisual(); } }

        public void Play()
        {
            _playFrom = SharedClock.Elapsed;
            _timer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) =>
            {
                if (_playFrom is { } from && (SharedClock.Elapsed - from).TotalSeconds >= PlaySeconds) { _playFrom = null; _timer?.Stop(); }
                InvalidateVisual();
            });
            _timer.Start();
        }

        public override void Render(DrawingContext context)
        {
            var size = Bounds.Size;
            context.FillRectangle(Track, new Rect(size), 3);
            if (Selected) context.DrawRectangle(new Pen(SidebarBuilder.Rim, 1), new Rect(size).Deflate(0.5), 3);
            // Progress 1 is the shown look; an intro plays from 0 up, an outro from 1 down.
            double t = _playFrom is { } from ? Math.Clamp((SharedClock.Elapsed - from).TotalSeconds / PlaySeconds, 0, 1) : 1;
            double shown = _intro ? t : 1 - t;
            if (_playFrom is null) shown = 1;
            double radius = Math.Min(size.Width, size.Height) / 4;
            double opacity = 1;
            var center = new Point(size.Width / 2, size.Height / 2);
            switch (_style)
            {
                case Once.Drawing.Animation.IntroOutroStyles.Fade: opacity = shown; break;
                case Once.Drawing.Animation.IntroOutroStyles.Expand:
                case Once.Drawing.Animation.IntroOutroStyles.Shrink: radius *= shown; break;
                case Once.Drawing.Animation.IntroOutroStyles.Natural: center = new Point(size.Width * (0.15 + 0.35 * shown), center.Y); break;
                case Once.Drawing.Animation.IntroOutroStyles.None: break;
            }
            using (context.PushOpacity(opacity))
                context.DrawEllipse(Brushes.White, null, center, radius, radius);
        }
    }
}

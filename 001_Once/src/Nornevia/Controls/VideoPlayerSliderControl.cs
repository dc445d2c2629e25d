/*
 * Draws a seek bar for an attached VideoPlayer with Skia, and turns pointer presses, drags, marker
 * clicks and wheel scrolling into pause, seek, continue and play messages queued to that player.
 * Attach subscribes to the player's frames, which update the current time, and sets the sources
 * for the minimum and maximum time. Every conversion between time and pixels goes through MinTime,
 * MaxTime and SliderRange, whose track is inset 56 px from each side. Render copies the markers
 * into a snapshot, and both the deferred drawing and the marker hit test read that snapshot.
 * Dragging pauses a playing player, collapses seeks into at most one message batch per 16 ms and
 * resumes play on release; a wheel gesture does the same with an accumulated time and ends after
 * 200 ms without wheel events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Nornevia.Controls;

public class VideoPlayerSliderControl : UserControl
{
	public Action<double?, PointerEventArgs>? OnHoverTime;
	public Action? OnSeekStart;
	public Action? OnSeekEnd;
	public Action? RequestRedraw;
	public bool DrawCanvasBorder = false;
	/// <summary>
	/// GetMarkers is called on every read, and the result is empty when no provider is set; in this
	/// class only SnapshotMarkers reads it.
	/// </summary>
	public IEnumerable<(double time, string? text, string? color)> Markers => GetMarkers != null ? GetMarkers.Invoke() : [];
	public Func<IEnumerable<(double time, string? text, string? color)>>? GetMarkers;
	public Action<(double time, string? text)>? MarkerClick;
	/// <summary>
	/// Receives the unclamped pointer time and returns a candidate time or null; the candidate is
	/// used only if it lies within SnapDistance pixels of the pointer.
	/// </summary>
	public Func<double, double?>? SnapTime;
	public Action<double>? OnSeekTimeRequested;
	public Action<string> Log = Console.WriteLine;
	public double LastRequestedTime { get; private set; } = 0;
	public bool HandleWheelEvents { get; set; } = true;
	public float SnapDistance { get; set; } = 10f;

	// Immutable snapshot swapped in on the UI thread; read by the render thread. SKCanvas is
	// single-threaded, so the render op must not enumerate the live collection: it draws this instead.
	private volatile IReadOnlyList<(double time, string? text, string? color)> _markersSnapshot = [];

	/// <summary>
	/// Colour for the track and the thumb, and for any marker without a colour of its own.
	/// </summary>
	private readonly SKColor DefaultColor = SKColor.Parse("#23d186");

	public VideoPlayerSliderControl()
	{
		ClipToBounds = false;
		PointerPressed += OnPointerPressed;
		PointerMoved += OnPointerMoved;
		PointerReleased += OnPointerReleased;
		PointerWheelChanged += OnPointerWheelChanged;
		PointerExited += OnPointerExited;
	}

	/// <summary>
	/// These let a parent route its own pointer events here; positions are still measured relative
	/// to this control through GetPosition(this).
	/// </summary>
	public void ForwardPointerPressed(PointerPressedEventArgs e) => OnPointerPressed(this, e);
	public void ForwardPointerMoved(PointerEventArgs e) => OnPointerMoved(this, e);
	public void ForwardPointerReleased(PointerEventArgs e) => OnPointerReleased(this, e);
	public void ForwardPointerExited(PointerEventArgs e) => OnPointerExited(this, e);

	public void Attach(VideoPlayer videoPlayer, Func<double>? getMinTime = default,
		Func<double>? getMaxTime = null)
	{
		// Detaching first unsubscribes from the previous player, so its frames stop updating Time.
		if (VideoPlayer != null)
			Detach();
		VideoPlayer = videoPlayer;
		VideoPlayer.OnNewFrame += OnNewPlayerFrame;
		GetMinTime = getMinTime != null ? getMinTime : () => videoPlayer.SourceStartTime;
		if (getMaxTime != null)
			GetMaxTime = getMaxTime;
		else
		{
			// A live source has no fixed end, so the maximum follows the latest frame time and the
			// thumb rides at the right end of the track.
			if (VideoPlayer.Live)
				GetMaxTime = () => Time;
			else
			{
				// The duration is read once here, so a later change to SourceDuration does not
				// move the end of the slider until Attach runs again.
				var duration = VideoPlayer.SourceDuration;
				GetMaxTime = () => duration;
			}
		}
	}

	public void Detach()
	{
		if (VideoPlayer != null)
		{
			VideoPlayer.OnNewFrame -= OnNewPlayerFrame;
			VideoPlayer = null;
		}
	}

	/// <summary>
	/// Copies the markers into an immutable list on the UI thread. <see cref="Markers"/> may be backed by
	/// app state that UI-thread handlers mutate; enumerating it here and sharing the copy keeps the
	/// render thread away from those mutations.
	/// </summary>
	private IReadOnlyList<(double time, string? text, string? color)> SnapshotMarkers()
	{
		try
		{
			var snapshot = new List<(double time, string? text, string? color)>();
			foreach (var marker in Markers)
				snapshot.Add(marker);
			return snapshot;
		}
		// The collection changed during the walk: keep the previous committed snapshot rather than show nothing.
		catch (InvalidOperationException)
		{
			return _markersSnapshot;
		}
	}

	public override void Render(DrawingContext context)
	{
		// The snapshot is refreshed on every Render before the draw op is queued, so drawing and
		// the pointer handlers' marker hit tests use the markers of the latest frame.
		_markersSnapshot = SnapshotMarkers();
		// Drawing is deferred: RenderToCanvas runs when the op renders and reads Time, Bounds and
		// pointer state at that moment.
		context.Custom(new CustomDrawOp(new Rect(0, 0, Bounds.Width, Bounds.Height), RenderToCanvas));
	}

	/// <summary>
	/// Draws the slider on any render thread.
	/// </summary>
	private void RenderToCanvas(SKCanvas canvas)
	{
		var cy = (float)Bounds.Height / 2;
		using var pSliderLine = new SKPaint
		{
			Color = DefaultColor,
			IsAntialias = true,
			StrokeWidth = 5,
			Style = SKPaintStyle.Stroke,
			StrokeCap = SKStrokeCap.Round
		};

		// Line for slider
		canvas.DrawLine(SliderRange.minX, cy, SliderRange.maxX, cy, pSliderLine);

		// Circle slider cursor
		using var pSliderPoint = new SKPaint
		{
			Color = DefaultColor,
			IsAntialias = true,
			Style = SKPaintStyle.Fill
		};
		// Capping x at the track end keeps the thumb on the track when Time runs past MaxTime or
		// the duration has collapsed.
		canvas.DrawCircle(Math.Min(Position, SliderRange.maxX), cy, ThumbRadius, pSliderPoint);

		// Min and max text
		using var pText = new SKPaint
		{
			Color = SKColors.White,
			IsAntialias = true
		};
		using var font = new SKFont
		{
			Size = 14,
			Typeface = SKTypeface.Default
		};
		var align = SKTextAlign.Center;
		// The current time labels the left end and MaxTime the right end, centred 24 px and 26 px
		// outside the track, inside the 56 px inset.
		canvas.DrawText(TimeToString(Time), SliderRange.minX - 24, cy + 4, align, font, pText);
		canvas.DrawText(TimeToString(MaxTime), SliderRange.maxX + 26, cy + 4, align, font, pText);

		// Circle markers: iterate the snapshot taken in Render (UI thread). The collection itself
		// backs UI-thread mutations, so this render thread only ever touches the immutable copy.
		using var pMarker = new SKPaint
		{
			Color = DefaultColor,
			IsAntialias = true,
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 3
		};
		foreach (var (min, text, color) in _markersSnapshot)
		{
			// Markers use the thumb's time mapping; the row 16 px above the track is the same one
			// GetSelectedMarker tests against.
			var posX = TimeToPosition(min);
			var posY = cy - 16;
			pMarker.Color = ResolveColor(color);
			canvas.DrawCircle(posX, posY, 4, pMarker);
		}
		// Selected circle marker
		var markerAtPointer = GetSelectedMarker();
		if (markerAtPointer != null)
		{
			// The hovered marker is drawn again over its normal circle with a thicker stroke.
			pMarker.StrokeWidth = 5f;
			pMarker.Color = ResolveColor(markerAtPointer.Value.col);
			canvas.DrawCircle(TimeToPosition(markerAtPointer.Value.time), cy - 16, 4, pMarker);
			// Text description of the selected markers
			var displayText = markerAtPointer.Value.text ?? string.Empty;
			var measure = font.MeasureText(displayText, pText);
			// The label may be at most 300 px wide, or the track width if that is smaller.
			var maxWidth = (SliderRange.maxX - SliderRange.minX) > 300 ? 300f : (SliderRange.maxX - SliderRange.minX);
			if (measure > maxWidth)
			{
				// A label ending in ')' gets its closing parenthesis back after the ellipsis, so a
				// cut bracketed name still ends in "...)".
				var appendDots = displayText[^1] == ')';
				// The ellipsis is added after fitting to maxWidth, so the final label can be
				// slightly wider than maxWidth.
				displayText = ShortenWordByLength(displayText, font, pText, maxWidth);
				displayText += "...";
				if (appendDots)
					displayText += ")";
			}

			var posX = TimeToPosition(markerAtPointer.Value.time);
			measure = font.MeasureText(displayText, pText);
			align = SKTextAlign.Center;
			// The label is centred on its marker unless it would cross a track end; then it is
			// pinned to that end and aligned inward.
			if (posX - measure / 2 < SliderRange.minX)
			{
				posX = SliderRange.minX;
				align = SKTextAlign.Left;
			}
			else if (posX + measure / 2 > SliderRange.maxX)
			{
				posX = SliderRange.maxX;
				align = SKTextAlign.Right;
			}

			canvas.DrawText(displayText, posX, cy + 20, align, font, pText);
		}

		// Background for the current time position text when the slider is active
		if (IsPointerPressed)
		{
			// The measured text sizes the backdrop: the text width plus 8 px on each side and its
			// height plus 8 px, placed above the thumb with the text baseline at cy - ThumbRadius
			// - 4.
			font.MeasureText(TimeToString(Time), out var bounds, pText);
			var padding = 8f;
			var posX = Position - bounds.Width / 2 - padding;
			var posY = cy - ThumbRadius - 4 - bounds.Height - padding / 2;
			var width = bounds.Width + padding * 2;
			var height = bounds.Height + padding;
			using var rectPaint = new SKPaint
			{
				Color = new SKColor(0, 0, 0, 128), // black semi-transparent
				Style = SKPaintStyle.Fill,
				IsAntialias = true
			};
			canvas.DrawRoundRect(posX, posY, width, height, 6, 6, rectPaint);
			canvas.DrawText(TimeToString(Time), Position, cy - ThumbRadius - 4, SKTextAlign.Center, font, pText);
		}

		if (DrawCanvasBorder)
		{
			using var rectPaint = new SKPaint
			{
				Color = SKColors.Red,
				IsAntialias = true,
				StrokeWidth = 2,
				Style = SKPaintStyle.Stroke
			};
			canvas.DrawRect(new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height), rectPaint);
		}
	}

	private string ShortenWordByLength(string inputString, SKFont font, SKPaint paint, float size)
	{
		// Binary search over the prefix length for the longest prefix whose measured width fits in
		// size; it needs about log2(length) measurements, and it returns an empty string when not
		// even the first character fits.
		int left = 0, right = inputString.Length, bestFitIndex = 0;
		while (left <= right)
		{
			var mid = (left + right);
			mid = mid / 2;
			var substring = inputString.Substring(0, mid);
			var measure = font.MeasureText(substring, paint);
			if (measure <= size)
			{
				bestFitIndex = mid;
				left = mid + 1;
			}
			else
			{
				right = mid - 1;
			}
		}
		return inputString.Substring(0, bestFitIndex);
	}

	private SKColor ResolveColor(string? color)
	{
		if (string.IsNullOrEmpty(color))
			return DefaultColor;
		// A non-empty colour must be in a form SKColor.Parse accepts, such as the "#23d186" used
		// for the default.
		return SKColor.Parse(color);
	}

	private (double time, string? text, string? col, double dist)? GetSelectedMarker()
	{
		(double time, string? text, string? col, double dist)? markerAtPointer = null;
		// Picks the marker whose centre is nearest the pointer, counting only those within
		// ThumbRadius (8 px); with equal distances the earlier marker wins because the comparison
		// is strict.
		foreach (var (min, text, color) in _markersSnapshot)
		{
			var posX = TimeToPosition(min);
			double posY = Bounds.Height / 2 - 16;
			var distanceToPointer = L2DistToPointer(posX, posY);
			if (distanceToPointer < ThumbRadius)
			{
				if (!markerAtPointer.HasValue || distanceToPointer < markerAtPointer.Value.dist)
					markerAtPointer = (min, text, color, distanceToPointer);
			}
		}

		return markerAtPointer;
	}

	public bool IsPointerPressed { get; private set; } = false;

	private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		var pos = e.GetPosition(this);
		// Presses outside the width, below the control or more than 16 px above its top are left
		// unhandled for other controls.
		if (pos.X < 0 || pos.X > Bounds.Width || pos.Y < -16 || pos.Y > Bounds.Height)
			return;
		e.Handled = true;
		var posY = pos.Y;
		// Markers are tested before the track, so a press on a marker seeks to it instead of
		// starting a drag; with no MarkerClick handler it pauses and seeks directly.
		var marker = GetSelectedMarker();
		if (marker != null)
		{
			// Cleared so that the release that follows does not resume playback.
			ShouldPlayAfterDrag = false;
			if (MarkerClick != null)
				MarkerClick.Invoke((marker.Value.time, marker.Value.text));
			else
				QueueMessages([
					new VideoPlayerMessage_Pause(),
					new VideoPlayerMessage_Seek() { Time = marker.Value.time }
				]);
		}
		else if (Math.Abs(posY - (Bounds.Height / 2)) <= 16)
		{
			// A press within 16 px vertically of the track starts a drag; a playing player is
			// paused and marked to resume on release.
			if (!IsPlayerPaused())
			{
				ShouldPlayAfterDrag = true;
				QueueMessages([new VideoPlayerMessage_Pause()]);
			}
			else
				ShouldPlayAfterDrag = false;
			// This flag makes the time backdrop appear and switches OnPointerMoved from reporting
			// hover times to seeking.
			IsPointerPressed = true;
			OnSeekStart?.Invoke();
			RequestMovePositionTo(pos.X);
		}
	}

	/// <summary>
	/// Calculates L2 distance from the current pointer position.
	/// </summary>
	private double L2DistToPointer(double x, double y) => Math.Sqrt(Math.Pow(x - PointerPosition.x, 2) + Math.Pow(y - PointerPosition.y, 2));

	private void OnPointerMoved(object? sender, PointerEventArgs e)
	{
		e.Handled = true;
		var pos = e.GetPosition(this);
		// GetSelectedMarker and the hover-time calculation both read PointerPosition, so it is
		// stored before they are called.
		PointerPosition = (pos.X, pos.Y);
		InvalidateVisual();
		// Besides OnNewPlayerFrame, RequestRedraw is also invoked here while the player is paused
		// and the pointer is over a marker.
		if(IsPlayerPaused() && RequestRedraw != null)
		{
			var markerAtPointer = GetSelectedMarker();
			if (markerAtPointer != null)
				RequestRedraw.Invoke();
		}
		if (!IsPointerPressed)
		{
			var marker = GetSelectedMarker();
			if (marker != null)
			{
				OnHoverTime?.Invoke(marker.Value.time, e);
			}
			else if (Math.Abs(pos.Y - Bounds.Height / 2) > ThumbRadius)
			{
				// More than ThumbRadius above or below the track, the hover time is reported as
				// null and any shown hover time is cleared.
				OnHoverTime?.Invoke(null, null);
			}
			else if (OnHoverTime != null && Duration > 0)
			{
				// Example: a 400 px wide control gives a track from 56 to 344; with MinTime 0 and
				// Duration 100, a pointer at x 200 maps to 50 s, and pointers past either end are
				// clamped to the range.
				var time = MinTime + Duration * (PointerPosition.x - SliderRange.minX) / (SliderRange.maxX - SliderRange.minX);
				time = Math.Min(MaxTime, Math.Max(MinTime, time));
				OnHoverTime.Invoke(time, e);
			}
		}
		else
			RequestMovePositionTo(PointerPosition.x);
	}

	/// <summary>
	/// Move the cursor to an x coordinate
	/// </summary>
	/// <param name="snap">When true, will snap to a goal or marker if available</param>
	private void RequestMovePositionTo(double x, bool snap = true)
	{
		// With a zero or negative duration there is nothing to seek to, so no callback fires and
		// no message is queued.
		if (Duration <= 0)
			return;
		double min = MinTime,
			max = MaxTime;
		// posX holds the pointer's time before clamping, so SnapTime can see pointer positions
		// beyond the track ends.
		var posX = min + (max - min) * (x - SliderRange.minX) / (SliderRange.maxX - SliderRange.minX);
		// Limit the final output
		LastRequestedTime = Math.Min(max, Math.Max(min, posX));
		if (snap && SnapTime != null)
		{
			var snappedTime = SnapTime(posX);
			if (snappedTime != null)
			{
				// This may be outside the range
				var snappedTimeLimited = Math.Min(max, Math.Max(min, snappedTime.Value));
				// If the snap distance is close enough to the pointer it will be allowed to snap
				if (Math.Abs(TimeToPosition(snappedTimeLimited) - x) <= SnapDistance)
					LastRequestedTime = snappedTimeLimited;
			}
		}

		OnSeekTimeRequested?.Invoke(LastRequestedTime);
		// Only one delayed task is pending at a time; it sends whatever LastRequestedTime holds 16
		// ms later, so all requests in that window collapse into a single Seek and Continue batch.
		if (!IsMoveScheduled)
		{
			IsMoveScheduled = true;
			Task.Run(async () =>
			{
				await Task.Delay(16);
				QueueMessages([
					new VideoPlayerMessage_Seek() { Time = LastRequestedTime },
					new VideoPlayerMessage_Continue()
				]);
				IsMoveScheduled = false;
			});
		}
	}

	public void HandlePointerWheel(double deltaX, double deltaY)
	{
		// Elsewhere the vertical wheel delta is the step.
		var deltaStep = deltaY;
		// On macOS, the horizontal delta is used, inverted.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			deltaStep = -deltaX;
		if (Duration <= 0)
			return;
		
		// A zero tick count marks the start of a gesture: it records whether the player was
		// playing, pauses it, and seeds the accumulator from the clamped current time.
		if (_lastWheelEventTicks == 0)
		{
			_wasPlayingBeforeWheelGesture = !IsPlayerPaused();
			if (_wasPlayingBeforeWheelGesture)
				QueueMessages([new VideoPlayerMessage_Pause()]);
			_accumulatedWheelTime = Math.Clamp(Time, MinTime, MaxTime);
		}

		_lastWheelEventTicks = Environment.TickCount64;
		// With Duration 100 s a step is 5 s per wheel unit, so a deltaStep of -2 moves the time
		// back 10 s before clamping.
		_accumulatedWheelTime += deltaStep * WheelStepSeconds;
		_accumulatedWheelTime = Math.Clamp(_accumulatedWheelTime, MinTime, MaxTime);

		// Snapping is off, so wheel steps are not pulled to SnapTime candidates.
		RequestMovePositionTo(TimeToPosition(_accumulatedWheelTime), false);

		if (!_wheelGestureCheckInProgress)
			ScheduleWheelGestureEndCheck();
	}

	/// <summary>
	/// The step is 5% of the duration for short media and grows with the fourth root for long
	/// media: Duration 20 gives min(1, about 3.34) = 1 s, and Duration 1000 gives min(50, about
	/// 8.89), about 8.89 s.
	/// </summary>
	private double WheelStepSeconds => Math.Min(0.05 * Duration, 5.0 * Math.Pow(Duration / 100.0, 0.25));

	/// <summary>
	/// Polls every 100 ms until 200 ms pass without a wheel event, resumes play if the player was
	/// playing before, then resets all gesture state so the next wheel event starts a new gesture;
	/// the in-progress flag keeps a second poller from starting.
	/// </summary>
	private async void ScheduleWheelGestureEndCheck()
	{
		_wheelGestureCheckInProgress = true;
		do
		{
			await Task.Delay(100);
		} while (Environment.TickCount64 - _lastWheelEventTicks < 200);

		if (_wasPlayingBeforeWheelGesture)
			QueueMessages([new VideoPlayerMessage_Play()]);

		_accumulatedWheelTime = 0;
		_wasPlayingBeforeWheelGesture = false;
		_lastWheelEventTicks = 0;
		_wheelGestureCheckInProgress = false;
	}

	private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
	{
		if (!HandleWheelEvents)
			return;

		e.Handled = true;
		HandlePointerWheel(e.Delta.X, e.Delta.Y);
	}

	private void OnPointerReleased(object? sender, PointerEventArgs e)
	{
		e.Handled = true;
		// A release always clears the drag state and fires OnSeekEnd, even when the press started
		// no drag.
		IsPointerPressed = false;
		OnSeekEnd?.Invoke();
		if (ShouldPlayAfterDrag)
			QueueMessages([new VideoPlayerMessage_Play()]);
		InvalidateVisual();
	}

	private void OnPointerExited(object? sender, PointerEventArgs e)
	{
		// Moving the pointer far away leaves no marker within reach, so the hover highlight
		// disappears on the next render.
		PointerPosition = (-100_000, -100_000);
		OnHoverTime?.Invoke(null, null);
		InvalidateVisual();
	}
	private float Position
	{
		get
		{
			// With no time range the thumb sits at the right end of the track.
			if (Duration <= 0)
				return SliderRange.maxX;
			return TimeToPosition(Time);
		}
	}

	private bool ShouldPlayAfterDrag;
	private (double x, double y) PointerPosition;

	/// <summary>
	/// Direct conversion of a time value to a position value; does not take into account boundaries.
	/// </summary>
	public float TimeToPosition(double time)
	{
		// Returns NaN when the time range or the track is empty; a control 112 px wide or narrower
		// collapses the track, because both ends sit at 56 px or cross.
		if (MaxTime <= MinTime || SliderRange.maxX <= SliderRange.minX)
			return float.NaN;
		// Example: width 400, MinTime 0, MaxTime 100 and time 50 give 56 + 288 × 0.5 = 200.
		return (float)(SliderRange.minX + (SliderRange.maxX - SliderRange.minX) * (time - MinTime) / (MaxTime - MinTime));
	}

	/// <summary>
	/// Direct conversion of a position value to a time value; does not take into account boundaries.
	/// </summary>
	public double PositionToTime(double x) 
	{
		if (MaxTime <= MinTime || SliderRange.maxX <= SliderRange.minX)
			return double.NaN;
		return MinTime + (Duration * (x - SliderRange.minX) / (SliderRange.maxX - SliderRange.minX)); 
	}

	public (float minX, float maxX) SliderRange 
	{
		get
		{
			// The 56 px inset leaves room for the time labels drawn beyond both ends of the track.
			float offset = 56f;
			return (offset, (float)Bounds.Width - offset);
		}
	}

	private bool IsMoveScheduled;
	private Func<double>? GetMaxTime;
	private Func<double>? GetMinTime;
	public double MinTime
	{
		get
		{
			if (GetMinTime == null)
				return 0;
			return GetMinTime();
		}
	}

	public double MaxTime
	{
		get
		{
			if (GetMaxTime == null)
				return 0;
			return GetMaxTime();
		}
	}

	/// <summary>
	/// Duration is zero or negative when the minimum and maximum sources do not give an increasing
	/// range; the input handlers test for Duration &lt;= 0 first.
	/// </summary>
	public double Duration => MaxTime - MinTime;
	private VideoPlayer? VideoPlayer;
	private double Time;

	private bool QueueMessages(IEnumerable<VideoPlayerMessage> messages)
		=> VideoPlayer != null && VideoPlayer.QueueMessages(messages);
	private void OnNewPlayerFrame((nint ptr, double time) bt)
	{
		this.Time = bt.time;
		RequestRedraw?.Invoke();
	}

	private bool IsPlayerPaused()
	{
		if (VideoPlayer == null)
			return true;
		// With no player attached the control counts as paused; otherwise the player's LoopPause
		// decides.
		return VideoPlayer.LoopPause;
	}

	private static string TimeToString(double t)
	{
		// Example: t = 125 gives h = 2 and m = 5, shown as "02:05", so the first field holds whole
		// minutes and the second the remaining seconds; more than 99 minutes prints more digits.
		int h = (int)Math.Floor((double)t / 60);
		var m = (int)Math.Floor((double)t - 60 * h);
		return $"{h:D2}:{m:D2}";
	}

	private double _accumulatedWheelTime;
	private bool _wasPlayingBeforeWheelGesture;
	private long _lastWheelEventTicks;
	private bool _wheelGestureCheckInProgress;
	private const float ThumbRadius = 8.0f;
}

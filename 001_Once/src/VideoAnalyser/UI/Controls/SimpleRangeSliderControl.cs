using Avalonia.Controls;
using Nornevia;
using Nornevia.Controls;
using System;
using Avalonia;
using System.Reflection;
using System.Threading.Tasks;
using Once.VideoAnalyser.VideoManager;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls
{
    /// <summary>
    /// A simple range slider with RangeSlider characteristics.
    /// smallest range 0sec
    /// largest range 0-EOF
    /// marker to indicate significant regions when designing
    /// </summary>
    public partial class SimpleRangeSliderControl : UserControl
    {

        #region dependency properties

        public double VideoEndTime = 0;
        // frame rate of the loaded clip, 0 until a video has been opened. Used to
        // keep preview seeks inside the last frame.
        private double VideoFps = 0;

        /// <summary>
        /// Invoked whenever a new preview frame has arrived.
        /// </summary>
        public Action RequestRedraw;

        /// <summary>
        /// Markers to draw on the slider track: (Position,Name,Color).  
        /// The delegate is invoked on every paint, so it must return a value
        /// that is safe to call off the UI thread once rendering has started.
        /// </summary>
        public System.Func<System.Collections.Generic.IEnumerable<(double, string, string)>> GetMarkers;

        private volatile System.Collections.Generic.IReadOnlyList<(double, string, string)> _markersSnapshot = Array.Empty<(double, string, string)>();

        public System.Collections.Generic.IEnumerable<(double, string, string)> Markers =>
            GetMarkers == null ? Array.Empty<(double, string, string)>() : GetMarkers();

        #endregion

        #region Parameters

        public float PreviewFrameWidth = 512.0f;
        public float BitmapLimitXLeft = 64.0f;
        public float BitmapLimitXRight = -256.0f;

        #endregion

        #region inner values

        private readonly SKColor DefaultColor = SKColor.Parse("#23d186");

        /// <summary>
        /// (min, max) of the time axis currently displayed.
        /// Function should be monotonically increasing from time 0 to video length, to make
        /// this work its best. 
        /// Also: Maximum >= Minimum + MinimumDuration
        /// Also: Minimum >= 0
        /// Also: Maximum <= Source.Duration?
        /// </summary>
        private (double, double) AxisTimeInterval = (0, 64);

        public Action<string> Log = Console.WriteLine;

        /// <summary>
        /// The small image a video preview is drawn into above the dragged thumb, the
        /// way video editors show a frame while trimming. Only a child of the
        /// OverlayLayer while a drag is in progress, so the frame swaps cannot mark
        /// the whole window dirty.
        /// </summary>
        private readonly PreviewFrame Preview;

        private Dragging Drag = Dragging.None;

        /// <summary>
        /// Distance between the point grabbed on a thumb and the thumb's x position,
        /// so the thumb does not jump when it is picked up away from its stem.
        /// </summary>
        private double DragOffset;

        // The mpv loop opened for previews. It is a field rather than a local of
        // Start so Stop and End can exit the loop again.
        private Nornevia.VideoPlayer VideoPlayer;

        // Latest preview frame, copied from the mpv output on mpv's thread whenever
        // a new frame is pushed.
        private SKBitmap Bitmap;

        /// <summary>
        /// Keeps track of the last time a video frame was requested while dragging the sliders
        /// </summary>
        private readonly LatestTime PendingSeek = new LatestTime();

        private const float ThumbRadius = 8.0f;
        // Smallest selection the range can reach.
        internal const double MinSpan = 1.0;

        // A decoded frame this close to a seek target counts as landing on it.
        internal const double SnapTolerance = 0.5;

        internal const double DefaultFps = 25.0;

        // Interval between mpv seeks while dragging. A drag fires one pointer event
        // per rendered frame and a single preview seek costs a few frames on its own,
        // so seeks must coalesce or they queue up and arrive long after the drag has
        // ended. Fast enough to keep the preview glued to the moving cursor.
        internal const int PreviewSeekMs = 16;

        /// <summary>
        /// Getter and setter of the range's start and end times.
        /// </summary>
        public (Func<double>, Action<double>) StartTimeWrapper;
        public (Func<double>, Action<double>) EndTimeWrapper;
        internal const double SpanEpsilon = 1e-6;
        public Action OnExit;

        // How long End waits for mpv to answer the snap seeks.
        internal static readonly TimeSpan SnapTimeout = TimeSpan.FromSeconds(5);

        #endregion

        #region Mouse actions

        public SimpleRangeSliderControl()
        {
            this.ClipToBounds = false;
            Preview = new PreviewFrame(this);

            PointerPressed += OnPointerPressed;
            PointerMoved += OnPointerMoved;
            PointerReleased += OnPointerReleased;
            PointerCaptureLost += (_, _) => EndDrag();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == IsVisibleProperty && !IsVisible)
                EndDrag();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            EndDrag();
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// Loads the video for previews, replacing any previous one.
        /// </summary>
        /// <param name="videopath"></param>
        public void Start(string videopath)
        {
            // Any previous player is detached first, so its frames can no longer land in Bitmap
            // once the state below is reset for the new video.
            Stop();
            LastVideoPath = videopath;

            VideoEndTime = 0;
            VideoFps = 0;
            Bitmap = null;
            RecomputeAxisTimeInterval();
            Avalonia.Threading.Dispatcher.UIThread.Post(InvalidateVisual);

            // On a null or empty path the control stays reset with no player, and VideoEndTime
            // stays 0, which AxisFor and DragTime treat as an unknown length.
            if (string.IsNullOrEmpty(videopath))
                return;

            var player = new Nornevia.VideoPlayer();
            this.VideoPlayer = player;

            _ = Task.Run(async () =>
            {
                if (VideoExportManager.IsImageExtension(videopath))
                    videopath = await VideoExportManager.CreateVideoFromImage(videopath, Log);

                bool opened = !string.IsNullOrEmpty(videopath) &&
                    await player.Open(videopath, null, null, null, Log, Infrastructure.Resources.ResourceManager.ResolvePathIfLink);

                // check that a different Start at the same time didn't replace the video player
                if (!opened || this.VideoPlayer != player)
                {
                    player.Close();
                    if (!opened && this.VideoPlayer == player)
                        this.VideoPlayer = null;
                    return;
                }

                player.AudioVolume = 0;
                this.VideoFps = player.SourceFps;
                this.VideoEndTime = player.SourceDuration;
                RecomputeAxisTimeInterval();
                Avalonia.Threading.Dispatcher.UIThread.Post(InvalidateVisual);
                // Runs on mpv's thread. The bitmap is reused while the output size stays the same,
                // so a steady stream of frames allocates nothing.
                player.OnNewFrame = bt =>
                {
                    var (width, height) = player.OutputResolution;
                    var bitmap = Bitmap;
                    if (bitmap == null || bitmap.Width != height || bitmap.Height != width)
                        bitmap = new SKBitmap(height, width, SKColorType.Bgra8888, SKAlphaType.Premul);
                    unsafe
                    {
                        int size = width * height * 4;
                        Buffer.MemoryCopy(bt.Item1.ToPointer(), bitmap.GetPixels().ToPointer(), size, size);
                    }
                    // publish before asking for a redraw so the draw that runs on the
                    // UI thread can never see the previous frame
                    Bitmap = bitmap;
                    RequestRedraw?.Invoke();
                    Avalonia.Threading.Dispatcher.UIThread.Post(ShowPreview);
                };

                // Checked again after OnNewFrame is installed, because a Stop or Start between the
                // two checks would otherwise leave a callback writing into Bitmap for a player
                // nobody owns.
                if (this.VideoPlayer != player)
                {
                    player.OnNewFrame = null;
                    player.Close();
                }
                else
                {
                    // StartLoop returns only when the loop exits, so everything after it is
                    // cleanup. The field is cleared only if no newer player has taken its place.
                    player.StartLoop(new[] { new VideoPlayerMessage_Seek { Time = StartTime } });
                    Log("VideoPlayer loop exited");
                    player.Close();
                    if (this.VideoPlayer == player)
                        this.VideoPlayer = null;
                }
            });
        }

        private string LastVideoPath;

        /// <summary>Loads the video of the range again, e.g. when another action is chosen while editing.</summary>
        public void RestartEditing() => Start(LastVideoPath);

        /// <summary>True while the slider places markers instead of the range; the main bar then does not snap to them.</summary>
        public bool MarkerMode { get; set; }

        /// <summary>The marker times the main bar snaps to.</summary>
        public MarkerTicks TickSet => new(Markers.Select(m => m.Item1));

        public sealed class MarkerTicks(IEnumerable<double> seconds)
        {
            private readonly long[] Ms = seconds.Select(t => (long)Math.Round(t * 1000)).ToArray();

            /// <summary>The marker time (seconds) nearest to <paramref name="time"/>; null without markers.</summary>
            public double? TryGetTimeMsNear(double time) => Ms.Length == 0 ? null : Ms.MinBy(ms => Math.Abs(ms / 1000.0 - time)) / 1000.0;
        }

        /// <summary>
        /// Detaches the current video player and asks its loop to exit.
        /// </summary>
        public void Stop()
        {
            var player = this.VideoPlayer;
            if (player == null)
                return;

            // detach first so a frame still in flight on mpv's thread has nothing to
            // read the dying bitmap into
            this.VideoPlayer = null;
            try { player.OnNewFrame = null; } catch { /* already closed */ }
            if (player.IsOpen && player.LoopActive)
            {
                try { player.QueueMessages(new[] { new VideoPlayerMessage_ExitLoop() }); } catch { /* already closed */ }
            }
        }

        /// <summary>
        /// Finishes editing: snaps the range edges onto frames the preview loop
        /// actually decodes, then lets the loop exit and calls OnExit.
        /// <paramref name="snapped"/> is called when the stored range was changed.
        /// </summary>
        public void End(Action snapped = null)
        {
            // Everything End needs is read on the calling thread before posting. The snap then
            // works on the player and range that were current when End was called, even if Start
            // or Stop runs before the post executes.
            var player = this.VideoPlayer;
            var start = StartTimeWrapper;
            var end = EndTimeWrapper;
            var onExit = OnExit;
            double videoEnd = VideoEndTime;
            double fps = VideoFps;

            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                End(player, start, end, onExit, snapped, videoEnd, fps);
                return;
            }
            Avalonia.Threading.Dispatcher.UIThread.Post(() => End(player, start, end, onExit, snapped, videoEnd, fps));
        }

        private void End(Nornevia.VideoPlayer player, (Func<double>, Action<double>) start, (Func<double>, Action<double>) end,
            Action onExit, Action snapped, double videoEnd, double fps)
        {
            EndDrag();

            // Without a running loop nothing can be decoded, so the range is left as it is and
            // only OnExit runs. Stop runs only if this player is still the current one.
            if (player == null || !player.IsOpen || !player.LoopActive)
            {
                if (player != null && this.VideoPlayer == player)
                    Stop();
                onExit?.Invoke();
                return;
            }

            var snap = new EdgeSnap(start.Item1(), end.Item1(), videoEnd, fps);
            // 0 until either the last stage or the timeout finishes the snap. Whichever sets it to
            // 1 first runs ExitLoop and Apply, so Apply happens exactly once.
            int done = 0;

            void ExitLoop()
            {
                player.OnNewFrame = null;
                try { player.QueueMessages(new[] { new VideoPlayerMessage_ExitLoop() }); } catch { /* already closed */ }
            }

            // Posted to the UI thread from the snap path; the timeout path already runs there.
            // OnExit always runs, and snapped runs only when the stored range moved.
            void Apply()
            {
                var (startFrame, endFrame) = snap.Frames;
                bool changed = WriteSnapped(start, end, startFrame, endFrame);
                onExit?.Invoke();
                if (changed)
                    snapped?.Invoke();
            }

            void SeekNext()
            {
                // A null from Next means no stage is left, either because both ran or because they
                // had no edge to seek to.
                if (snap.Next() is not { } time)
                {
                    if (System.Threading.Interlocked.Exchange(ref done, 1) == 0)
                    {
                        ExitLoop();
                        Avalonia.Threading.Dispatcher.UIThread.Post(Apply);
                    }
                    return;
                }

                // The stage is captured when the seek is queued. A SeekApplied notification that
                // arrives after the snap has moved on then names an old stage, and EdgeSnap
                // ignores it.
                int stage = snap.Stage;
                try
                {
                    // Pause comes first so the loop decodes the sought frame and stops there,
                    // instead of playing on and pushing frames that are not the seek target.
                    player.QueueMessages(new VideoPlayerMessage[]
                    {
                        new VideoPlayerMessage_Pause(),
                        new VideoPlayerMessage_Seek { Time = time, OnProcessed = () => snap.SeekApplied(stage) },
                    });
                }
                catch { /* mpv already gone */ }
            }

            // This replaces the preview callback for the rest of the player's life. From here on,
            // decoded frames only drive the snap and are no longer copied into Bitmap.
            player.OnNewFrame = bt =>
            {
                if (snap.Frame(bt.Item2))
                    SeekNext();
            };
            SeekNext();

            // mpv may never answer; give up after a while and keep what was found
            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                // Losing the race means the last stage already called Apply.
                if (System.Threading.Interlocked.Exchange(ref done, 1) == 1)
                    return;
                ExitLoop();
                Apply();
            }, SnapTimeout);
        }

        /// <summary>
        /// A copy of the markers to be displayed on the timeline
        /// </summary>
        /// <returns></returns>
        private System.Collections.Generic.IReadOnlyList<(double, string, string)> SnapshotMarkers()
        {
            try
            {
                var result = new System.Collections.Generic.List<(double, string, string)>();
                foreach (var m in Markers)
                    result.Add(m);
                return result;
            }
            catch (InvalidOperationException)
            {
                // collection changed while iterating; keep the previous snapshot
                return _markersSnapshot;
            }
        }

        public override void Render(DrawingContext context)
        {
            // The markers are copied on the UI thread at every render. The drawing callback can
            // run later on the render thread and then iterates a list that no longer changes. If
            // the source collection changes while it is being copied, the last good copy is drawn.
            _markersSnapshot = SnapshotMarkers();
            context.Custom(new CustomDrawOp(new Rect(0, 0, Bounds.Width, Bounds.Height), RenderToCanvas));
        }

        /// <summary>
        /// Draws the track, the two thumbs with their time labels, and the markers.
        /// </summary>
        private void RenderToCanvas(SKCanvas canvas)
        {
            float width = (float)Bounds.Width;
            float halfHeight = (float)Bounds.Height / 2;
            float minX = ClampX(Minimum, width);
            float maxX = ClampX(Maximum, width);

            using var paint = new SKPaint { Color = DefaultColor, IsAntialias = true, StrokeWidth = 5, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round };
            canvas.DrawLine(minX, halfHeight, maxX, halfHeight, paint);

            using var circlePaint = new SKPaint { Color = DefaultColor, IsAntialias = true, Style = SKPaintStyle.Fill };
            canvas.DrawCircle(minX, halfHeight, ThumbRadius, circlePaint);
            canvas.DrawCircle(maxX, halfHeight, ThumbRadius, circlePaint);

            using var textPaint = new SKPaint { Color = SKColors.White, IsAntialias = true, TextSize = 14, TextAlign = SKTextAlign.Center, Typeface = SKTypeface.Default };

            // When the thumbs are within 96 px of each other, the start label moves below the
            // track so it does not overlap the end label, which always stays above.
            if (Math.Abs(maxX - minX) > 96)
                canvas.DrawText(TimeToString(StartTime), minX, halfHeight - ThumbRadius - 4, textPaint);
            else
                canvas.DrawText(TimeToString(StartTime), minX, halfHeight + ThumbRadius + 4 + 12, textPaint);

            canvas.DrawText(TimeToString(EndTime), maxX, halfHeight - ThumbRadius - 4, textPaint);

            using var markerPaint = new SKPaint { Color = DefaultColor, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3 };
            foreach (var (position, _, color) in _markersSnapshot)
            {
                // The marker time goes through the same axis as the thumbs, so a marker outside
                // the visible window is pinned to the nearest track end.
                float markerX = ClampX(TimeToXPosition(position), width);
                float markerY = halfHeight - 2 * ThumbRadius;

                if (string.IsNullOrEmpty(color))
                    markerPaint.Color = DefaultColor;
                else
                    markerPaint.Color = SKColor.Parse(color);

                // Radius 2 * 8 / 4 = 4 px, drawn as a ring 16 px above the track centre.
                canvas.DrawCircle(markerX, markerY, 2 * ThumbRadius / 4, markerPaint);
            }
        }

        /// <summary>
        /// The preview frame's rectangle on the overlay layer: the given bitmap's aspect
        /// ratio at the requested width and height, resting on the thumb's stem,
        /// centred on the thumb but nudged back inside 
        /// `limitLeft`  and `limitRight` and `area`.
        /// Empty when there is no room for it.
        /// </summary>
        internal static Rect PreviewFrameRect(double bitmapWidth, double bitmapHeight, double frameWidth,
            double thumbX, double bottom, double limitLeft, double limitRight, Rect area)
        {
            // Any zero or negative size gives an empty rect, and ShowPreview takes an empty rect
            // as a signal to hide the preview.
            if (bitmapWidth <= 0 || bitmapHeight <= 0 || frameWidth <= 0 || area.Width <= 0 || area.Height <= 0)
                return default;

            double width = frameWidth;
            // The height keeps the bitmap's aspect ratio. For example, a 1280x720 bitmap at a
            // frame width of 512 gives a height of 288.
            double height = bitmapHeight * frameWidth / bitmapWidth;

            // A tiny window cannot always fit the requested size; shrink to whatever
            // is available rather than losing the preview for good.
            double fit = Math.Min(1.0, Math.Min(area.Width / width, area.Height / height));

            // Shrink to the room above the thumb as well, but never below half the
            // requested size.
            double available = bottom - area.Top;
            if (height * fit > available)
                fit = Math.Min(fit, Math.Max(available / height, Math.Min(fit, PreviewMinScale)));

            width *= fit;
            height *= fit;

            double left = thumbX - width / 2;
            // The left limit is applied before the right, so when the frame is wider than the two
            // limits allow, the right limit wins.
            if (left < limitLeft)
                left = limitLeft;
            if (left + width > limitRight)
                left = limitRight - width;

            // Clamp after the thumb adjustment so the frame always stays inside the area.
            left = Math.Clamp(left, area.Left, area.Right - width);
            // The frame rests its bottom on the stem. It moves down only when the area's top is in
            // the way, and up only when the area's bottom is.
            double top = Math.Clamp(bottom - height, area.Top, area.Bottom - height);
            return new Rect(left, top, width, height);
        }

        internal const double PreviewMinScale = 0.5;

        /// <summary>
        /// Lifts the preview one step above the panel, above the range edit, so the
        /// drag frame is never drawn over another control.
        /// </summary>
        private void ShowPreview()
        {
            var bitmap = Bitmap;
            var layer = Drag == Dragging.None || bitmap == null ? null :
                Avalonia.Controls.Primitives.OverlayLayer.GetOverlayLayer(this);
            if (layer == null || this.TranslatePoint(default, layer) is not Point position)
            {
                HidePreview();
                return;
            }

            float width = (float)Bounds.Width;
            double thumbX = ClampX(Drag == Dragging.Min ? Minimum : Maximum, width);
            // The frame's bottom sits 4 * 8 + 10 = 42 px above the track centre, which clears the
            // thumb, the labels and the markers.
            double bottom = Bounds.Height / 2 - 4 * ThumbRadius - 10;

            var rect = PreviewFrameRect(bitmap.Width, bitmap.Height, PreviewFrameWidth,
                position.X + thumbX, position.Y + bottom, position.X + BitmapLimitXLeft, position.X + width - BitmapLimitXRight,
                new Rect(LayerSize(layer)).Deflate(PreviewMargin));
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                HidePreview();
                return;
            }

            var frame = rect.Inflate(PreviewMargin);
            Canvas.SetLeft(Preview, frame.X);
            Canvas.SetTop(Preview, frame.Y);
            Preview.Width = frame.Width;
            Preview.Height = frame.Height;
            // The frame is added to the overlay only once per drag. Later calls just move and
            // resize it.
            if (!ReferenceEquals(Preview.Parent, layer))
            {
                (Preview.Parent as Panel)?.Children.Remove(Preview);
                layer.Children.Add(Preview);
            }
            Preview.InvalidateVisual();
        }

        private void HidePreview()
        {
            (Preview.Parent as Panel)?.Children.Remove(Preview);
        }

        internal const double PreviewMargin = 6;

        // The size of the overlay layer, or of its nearest ancestor that has been
        // laid out yet.
        private static Size LayerSize(Avalonia.Visual layer)
        {
            // A freshly created overlay may not have been laid out yet, so the nearest ancestor
            // with a real size stands in for it. If no visual has a size, the result is empty and
            // the preview stays hidden.
            for (Avalonia.Visual step = layer; step != null; step = step.GetVisualParent())
            {
                if (step.Bounds.Width > 0 && step.Bounds.Height > 0)
                    return step.Bounds.Size;
            }
            return default;
        }

        #endregion

        #region Dragging

        private void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            var position = e.GetPosition(this);
            double x = position.X;

            float width = (float)Bounds.Width;
            float minX = ClampX(Minimum, width);
            float maxX = ClampX(Maximum, width);
            var thumb = HitThumb(x, minX, maxX);
            if (thumb == Dragging.None)
                return;

            Drag = thumb;
            // DragOffset is subtracted again on every move, so the thumb keeps its distance to the
            // pointer instead of jumping under it.
            DragOffset = x - (thumb == Dragging.Min ? minX : maxX);
            e.Pointer.Capture(this);
            e.Handled = true;
            // The frame from an earlier drag is dropped, so the preview only appears once a frame
            // for the new position has been decoded.
            Bitmap = null;
            RequestPreviewSeek(thumb == Dragging.Min ? StartTime : EndTime);
        }

        /// <summary>
        /// The thumb the pointer is close enough to for the press to grab it, the
        /// nearer one when they overlap, none when neither is in reach.
        /// </summary>
        internal static Dragging HitThumb(double px, float minX, float maxX)
        {
            double distMin = Distance(px, minX);
            double distMax = Distance(px, maxX);
            // A thumb is grabbed within ThumbRadius + 2 = 10 px, and only when it is strictly
            // nearer than the other thumb. When both thumbs are exactly equally near, nothing is
            // grabbed.
            if (distMin <= ThumbRadius + 2 && distMin < distMax)
                return Dragging.Min;
            if (distMax <= ThumbRadius + 2 && distMax < distMin)
                return Dragging.Max;
            return Dragging.None;
        }

        private void OnPointerMoved(object sender, PointerEventArgs e)
        {
            if (Drag == Dragging.None)
                return;

            // Capture only outlives a release when the platform loses track of it,
            // so a move without the button still down means the release went missing.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                EndDrag();
                return;
            }

            var position = e.GetPosition(this);
            // The x position is clamped to the track, so dragging past either end maps to the
            // visible axis edge and not beyond it.
            float mouseX = (float)Clamp(position.X - DragOffset, 0, Bounds.Width);
            double time = DragTime(Drag, XPositionToTime(mouseX), StartTime, EndTime, VideoEndTime);

            // The result goes through Write, which leaves the edge unchanged when the new value
            // would come within MinSpan of the other edge.
            if (Drag == Dragging.Min)
                StartTimeWrapper.Item2(time);
            else
                EndTimeWrapper.Item2(time);

            // The seek reads the time back from the stored edge rather than using the computed
            // value, so it follows whatever the store accepted.
            RequestPreviewSeek(Drag == Dragging.Min ? StartTime : EndTime);
            InvalidateVisual();
            ShowPreview();
            e.Handled = true;
        }

        private void OnPointerReleased(object sender, PointerReleasedEventArgs e)
        {
            if (Drag == Dragging.None)
                return;

            EndDrag(e.Pointer);
        }

        private void EndDrag(IPointer pointer = null)
        {
            // Cancel drops the pending target but leaves the timer's flag set. The timer still
            // fires, Take returns null and resets the flag, so the next drag can schedule again.
            PendingSeek.Cancel();

            // Also called on capture loss, visibility change and detach when nothing is being
            // dragged. Hiding the preview is harmless then.
            if (Drag == Dragging.None)
            {
                HidePreview();
                return;
            }

            Drag = Dragging.None;
            // The axis is recalculated only when a drag ends. During the drag the scale stays
            // fixed, so the thumb keeps tracking the pointer.
            RecomputeAxisTimeInterval();
            Bitmap = null;
            HidePreview();
            if (pointer?.Captured == this)
                pointer.Capture(null);
            InvalidateVisual();
        }

        /// <summary>
        /// The time a dragged thumb should end up on given where the pointer is,
        /// limited the way the sliders behave: the min thumb stays at or after 0
        /// and below the max thumb, the max thumb stays inside the video and above
        /// the min thumb.
        /// </summary>
        internal static double DragTime(Dragging drag, double wanted, double start, double end, double videoEnd)
        {
            if (drag == Dragging.Min)
            {
                double latest = end - MinSpan;
                // If end is below MinSpan, no start fits, so start stays where it is. Otherwise
                // start lies in [0, end - 1].
                return latest < 0 ? start : Math.Clamp(wanted, 0, latest);
            }
            double earliest = start + MinSpan;
            double final = videoEnd > 0 ? videoEnd : double.PositiveInfinity;
            // The max thumb lies in [start + 1, videoEnd]. Before a length is known the upper
            // bound is open. If start + 1 already lies past the video's end, end is kept as it is.
            return earliest > final ? end : Math.Clamp(wanted, earliest, final);
        }

        /// <summary>
        /// Whether a decoded preview frame lands on the point the drag put the thumb:
        /// mpv's time is the frame's presentation time, the seek was asked for exactly
        /// the snapped frame time.
        /// </summary>
        internal static bool IsSnapFrame(double frameTime, double edge)
        {
            // For example, a seek target of 9.94 accepts decoded frames from 9.44 to 10.44.
            return Math.Abs(frameTime - edge) <= SnapTolerance;
        }

        #endregion

        #region Range

        // Smallest margin on either side of the range.
        private const double MinimumAxisMargin = 15;

        // How fast the margin grows with the range's length.
        private const double AxisMarginFactor = 0.25;

        /// <summary>
        /// Converts a time into the time mpv seeks to: never past the last frame that
        /// can still be decoded, so a seek near the video end still yields a frame.
        /// </summary>
        internal static double SeekTime(double time, double videoEnd, double fps)
        {
            // While the length is unknown, or for a NaN length, the time is passed through
            // unchanged.
            if (!(videoEnd > 0))
                return time;

            // Not half a frame: floating point inexactness requires as much room as we can spare
            return Math.Min(time, LastSeekTime(videoEnd, fps));
        }

        /// <summary>
        /// Stores the snapped edges, touching only the edges that have frames so the
        /// rest are left alone.
        /// </summary>
        /// <returns>
        /// True when the snapped edges were stored as a whole, otherwise whether
        /// writing them one by one changed the stored range.
        /// </returns>
        internal static bool WriteSnapped((Func<double>, Action<double>) start, (Func<double>, Action<double>) end, double? startFrame, double? endFrame)
        {
            if (startFrame == null && endFrame == null)
                return false;

            double from(double? frame, (Func<double>, Action<double>) edge) =>
                frame ?? edge.Item1();

            double s = from(startFrame, start);
            double e = from(endFrame, end);

            // Not Write: the move is exactly what the pair must now say. The range is
            // to roughly match one of the render types' spans (it may have been adjusted
            // between when we made our calculation and when we write it).
            if (e - s >= MinSpan - SpanEpsilon)
            {
                if (startFrame != null) start.Item2(s);
                if (endFrame != null) end.Item2(e);
                return true;
            }

            // Otherwise each edge is tried on its own and may be rejected. The result then reports
            // whether anything actually changed.
            double currentStart = start.Item1();
            double currentEnd = end.Item1();
            if (startFrame != null) Write(start, end, startFrame.Value);
            if (endFrame != null) Write(end, start, endFrame.Value);
            return start.Item1() != currentStart || end.Item1() != currentEnd;
        }

        /// <summary>
        /// The last frame of the video as a seek target — what mpv is asked for has to
        /// land on the frame: rounds to the last complete frame's boundary. Later touches might shove it around, 
        /// so we can only promise the previous frame.
        /// </summary>
        internal static double LastSeekTime(double videoEnd, double fps)
        {
            // The target is 1.5 frames before the end. At 25 fps and a 10 s video that gives 10 -
            // 0.06 = 9.94. An fps of 0 falls back to 25, and the result is never below 0.
            return Math.Max(0, videoEnd - 1.5 / (fps > 0 ? fps : DefaultFps));
        }

        // Coalesces preview-frame seeks: a drag can fire several per mpv frame, and
        // queuing one per event lets them pile up and finish after the slider has
        // been let go. Only the latest target is sent.
        private void RequestPreviewSeek(double time)
        {
            // Only the first offer after a flush starts a timer. Later offers only replace the
            // target, so at most one seek goes out every 16 ms.
            if (PendingSeek.Offer(time))
                Avalonia.Threading.DispatcherTimer.RunOnce(SendPreviewSeek, TimeSpan.FromMilliseconds(PreviewSeekMs));
        }

        private void SendPreviewSeek()
        {
            // A timer that fires after the drag has ended sends nothing. This stops a late seek
            // from overriding the paused frame left by the snap.
            if (PendingSeek.Take() is not { } time || Drag == Dragging.None)
                return;
            try
            {
                VideoPlayer?.QueueMessages(new VideoPlayerMessage[]
                {
                    new VideoPlayerMessage_Seek { Time = SeekTime(time, VideoEndTime, VideoFps) },
                    new VideoPlayerMessage_Continue(),
                });
            }
            catch { /* mpv already gone */ }
        }

        private static double Distance(double a, double b) => Math.Abs(a - b);

        private static double Clamp(double v, double lo, double hi) =>
            v < lo ? lo : (v > hi ? hi : v);

        private float Minimum
        {
            get => TimeToXPosition(StartTime);
            set => StartTime = XPositionToTime(value);
        }

        private float Maximum
        {
            get => TimeToXPosition(EndTime);
            set => EndTime = XPositionToTime(value);
        }

        private float TimeToXPosition(double t)
        {
            return AxisX(t, AxisTimeInterval, Bounds.Width);
        }

        internal static float AxisX(double t, (double, double) axis, double width)
        {
            // For example, t = 30 on the axis (10, 50) with a width of 400 gives 400 * 20 / 40 =
            // 200.
            return (float)(width * (t - axis.Item1) / (axis.Item2 - axis.Item1));
        }

        /// <summary>
        /// Pulls an x position back inside the track's span: a would-be out-of-track marker
        /// draws straight over the edge thumbs otherwise.
        /// </summary>
        internal static float ClampX(float x, float width)
        {
            return Math.Clamp(x, 0, Math.Max(0, width));
        }

        private double XPositionToTime(float xPosition)
        {
            // Note: x = Width * ((time - min)/(max - min))
            var (min, max) = AxisTimeInterval;
            // This is the inverse of AxisX, using the same axis, so a thumb's x maps back to its
            // own time while the axis is unchanged.
            return (min + (xPosition / Bounds.Width * (max - min)));
        }

        private double StartTime
        {
            get => StartTimeWrapper.Item1();
            set => Write(StartTimeWrapper, EndTimeWrapper, value);
        }

        private double EndTime
        {
            get => EndTimeWrapper.Item1();
            set => Write(EndTimeWrapper, StartTimeWrapper, value);
        }

        /// <summary>
        /// Stores an edge, never bringing it within MinSpan of the other edge.
        /// </summary>
        internal static void Write((Func<double>, Action<double>) edge, (Func<double>, Action<double>) other, double time)
        {
            // For example, with the other edge at 10 and MinSpan at 1, a time of 9.5 is dropped
            // and 8.9 is stored. SpanEpsilon lets a gap of exactly 1 pass despite rounding.
            if (Math.Abs(other.Item1() - time) < MinSpan - SpanEpsilon)
                return;
            edge.Item2(time);
        }

        /// <summary>
        /// Axis for the minimum and maximum possible times
        /// </summary>
        private void RecomputeAxisTimeInterval()
        {
            AxisTimeInterval = AxisFor(StartTime, EndTime, VideoEndTime);
        }

        /// <summary>
        /// The window onto the video for the current range, with a margin on each side
        /// that grows with the range, limited to the start and end of the video.
        /// </summary>
        internal static (double, double) AxisFor(double startTime, double endTime, double videoEndTime)
        {
            // For example, a range from 10 to 70 gives a margin of max(0.25 * 60 + 1, 15) = 16 and
            // an axis of (0, 86). That axis is cut at the video's end once the end is known.
            double margin = Math.Max(AxisMarginFactor * Math.Abs(endTime - startTime) + 1, MinimumAxisMargin);
            double left = Math.Max(0, startTime - margin);
            double right = endTime + margin;

            if (videoEndTime != 0)
                right = Math.Min(videoEndTime, right);

            return (left, right);
        }

        // Label format: "%02d:%02d"(min,sec)
        private static string TimeToString(double t)
        {
            // For example, 125.7 s gives "02:05". Minutes are not wrapped into hours.
            int sec = (int)Math.Floor(t);
            int min = (int)Math.Floor((double)sec / 60);
            sec -= min * 60;
            return $"{min:D2}:{sec:D2}";
        }

        #endregion

        internal enum Dragging { None, Min, Max }

        /// <summary>
        /// The floating video frame above the dragged thumb. It lives on the overlay
        /// layer of the whole window while a drag is in progress and has no parent
        /// otherwise, so its frame swaps do not touch the slider's own layer.
        /// </summary>
        private sealed class PreviewFrame : Avalonia.Controls.Control
        {
            private readonly SimpleRangeSliderControl Slider;

            public PreviewFrame(SimpleRangeSliderControl slider)
            {
                Slider = slider;
                IsHitTestVisible = false;
            }

            public override void Render(DrawingContext context)
            {
                var size = Bounds.Size;
                context.Custom(new CustomDrawOp(new Rect(size), canvas => Draw(canvas, size)));
            }

            // Draws the slider's latest preview frame with a shadow and a border.
            private void Draw(SKCanvas canvas, Avalonia.Size size)
            {
                var bitmap = Slider.Bitmap;
                if (bitmap == null)
                    return;

                float padding = 6;
                var area = new SKRect(padding, padding, (float)size.Width - padding, (float)size.Height - padding);

                // Frame to differentiate from the "white screen" when there is no video feed image.
                using var frame = new SKPaint { Color = SKColors.White, IsAntialias = true, StrokeWidth = 2, Style = SKPaintStyle.Stroke };
                var dst = new SKRect(area.Left - 4, area.Top - 4, area.Right + 4, area.Bottom + 4);

                // Draws shadow outside the border.
                using var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 100), Style = SKPaintStyle.Fill, IsAntialias = true };
                var shadowOut = new SKRect(dst.Left + 2, dst.Top + 2, dst.Right + 2, dst.Bottom + 2);
                canvas.DrawRoundRect(shadowOut, 4, 4, shadow);
                canvas.DrawRoundRect(dst, 4, 4, frame);

                // Inner border
                using var stroke = new SKPaint { Color = SKColors.Green.WithAlpha(150), StrokeWidth = 1, Style = SKPaintStyle.Stroke, IsAntialias = true };
                var strokeRect = new SKRect(area.Left - 2, area.Top - 2, area.Right + 2, area.Bottom + 2);
                canvas.DrawRoundRect(strokeRect, 2, 2, stroke);

                canvas.DrawBitmap(bitmap, area, null);
            }
        }

        /// <summary>
        /// One edit's snap-back: up to two seek+decode stages against the shared loop,
        /// remembering the frame each found. Lives on mpv's thread — OnNewFrame and
        /// the seeks' ordering messages — with a bounded timer on the UI thread for
        /// the case where mpv never answers.
        /// </summary>
        internal sealed partial class EdgeSnap
        {
            private readonly object Lock = new object();

            // Stages are issued in Seeks slots 0 and 1 and a decoded frame landing
            // on one is remembered here. Stage counts 0-based.
            // Nothing of the previous stage is carried over: each gets the first
            // frame its seek actually decoded.
            private readonly double?[] Seeks = new double?[2];
            private readonly double?[] Read = new double?[2];
            private int Applied = -1;

            // Stage -1 is before the first seek; 2 is everything done.
            public int Stage { get; private set; } = -1;

            /// <summary>Stage 0 seeks the range's start, stage 1 its end, each where a frame can still be decoded.</summary>
            public EdgeSnap(double start, double end, double videoEnd, double fps)
            {
                Seeks[0] = SeekTime(start, videoEnd, fps);
                Seeks[1] = SeekTime(end, videoEnd, fps);
            }

            /// <summary>
            /// The edge frame mpv should seek to next, or null when both are done.
            /// </summary>
            public double? Next()
            {
                lock (Lock)
                {
                    // Stages without an edge are skipped, so Next moves straight to the next stage
                    // that has one. Once Stage reaches 2 it stays there.
                    while (Stage < 2)
                    {
                        if (++Stage < 2 && Seeks[Stage] is { } edge)
                            return edge;
                    }
                    return null;
                }
            }

            /// <summary>
            /// Marks a stage's seek applied. A notification arriving late — the next
            /// stage is already running — must not mark it again.
            /// </summary>
            public void SeekApplied(int stage)
            {
                lock (Lock)
                {
                    // A notification only counts for the stage that is currently running.
                    if (stage == Stage)
                        Applied = stage;
                }
            }

            /// <summary>
            /// A decoded frame counts for a stage only from the seek applied for it and
            /// only while the stage is still waiting on it: a frame nothing is waiting
            /// for, or a seek something else asked for, must not take a stage's place.
            /// </summary>
            public bool Frame(double time)
            {
                lock (Lock)
                {
                    // A frame is accepted only after this stage's seek has been applied and only
                    // near its target. Applied is reset afterwards, so one seek can fill at most
                    // one stage.
                    if (Stage is < 0 or > 1 || Applied != Stage || Seeks[Stage] is not { } edge || !IsSnapFrame(time, edge))
                        return false;

                    Read[Stage] = time;
                    Applied = -1;
                    return true;
                }
            }

            public (double? start, double? end) Frames
            {
                // Either edge is null when its stage never found a frame.
                get { lock (Lock) return (Read[0], Read[1]); }
            }
        }

        /// <summary>
        /// The newest value of a rate-limited stream: one pending value, and one timer
        /// fires to deliver it. An offer while a timer is already waiting just
        /// replaces the value.
        /// </summary>
        internal sealed class LatestTime
        {
            /// <summary>
            /// Used only from the UI thread, by the pointer handlers and the dispatcher timer, so
            /// no lock is needed.
            /// </summary>
            private double? Time;
            private bool Scheduled;

            /// <returns>True when the caller must schedule the flush.</returns>
            public bool Offer(double time)
            {
                Time = time;
                if (Scheduled)
                    return false;
                Scheduled = true;
                return true;
            }

            public double? Take()
            {
                var value = Time;
                Time = null;
                Scheduled = false;
                return value;
            }

            public void Cancel()
            {
                Time = null;
            }
        }
    }
}

/*
 * Shows decoded video frames in an Avalonia control drawn with SkiaSharp, and builds a ready
 * player layout around it. A VideoPlayer's OnNewFrame callback copies each raw BGRA frame into one
 * reused SKBitmap under Lock, and Render later scales that bitmap into the control bounds under
 * the same lock, then calls RenderOnFrame for overlays. Attach hooks the frame callback and Detach
 * unhooks it and drops the bitmap. The static builder opens a player, optionally a second one for
 * hover thumbnails, lays out video, slider and buttons in a Grid, and runs each player's loop on a
 * background task until cancellation or close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Threading;
using SkiaSharp;
using System.Threading;

namespace Nornevia.Controls
{
    /// <summary>
    /// Frames arrive on whatever thread raises OnNewFrame while drawing and measuring happen
    /// through Avalonia, so Bitmap is created, filled, cleared and drawn only inside Lock.
    /// </summary>
    public class VideoPlayerControl : Control
    {
        private readonly object Lock = new object();

        public Action<string> Log = Console.WriteLine;

        /// <summary>
        /// Created lazily at the size of the first frame and reused for every later frame; set back
        /// to null by Detach.
        /// </summary>
        SKBitmap? Bitmap = null;

        /// <summary>
        /// Called after each frame copy with the shared bitmap and that frame's time; it runs on
        /// the frame callback's thread, outside Lock.
        /// </summary>
        public Action<SKBitmap, double> OnBitmapReady = null;

        /// <summary>
        /// Overlay hook drawn after the video inside Lock, given the rectangle the video occupies
        /// and the frame time.
        /// </summary>
        public Action<SKCanvas, SKRect, double>? RenderOnFrame;

        public VideoPlayer? Player { get; private set; } = null;

        /// <summary>
        /// Any current player is detached first, so only one player feeds this control at a time.
        /// </summary>
        public void Attach(VideoPlayer videoPlayer)
        {
            if (Player is not null)
            {
                Detach();
            }

            Player = videoPlayer;
            Player.OnNewFrame += OnNewFrame_internal;
        }

        /// <summary>
        /// Clearing Bitmap makes rendering draw nothing and measuring fall back to the base size
        /// until a new frame arrives.
        /// </summary>
        public void Detach()
        {
            if (Player is not null)
            {
                Player.OnNewFrame -= OnNewFrame_internal;
                Player = null;
            }
            lock (Lock)
            {
                Bitmap = null;
            }
        }

        /// <summary>
        /// With no player, each message is rejected through its own OnRejected callback and false
        /// is returned; otherwise the player's own result is passed through.
        /// </summary>
        public bool QueueMessages(IEnumerable<VideoPlayerMessage> messages)
        {
            if (Player is null)
            {
                foreach (var message in messages)
                {
                    message.OnRejected?.Invoke("Player is null");
                }
                return false;
            }

            return Player.QueueMessages(messages);
        }

        /// <summary>
        /// Zero when no player is attached.
        /// </summary>
        public double VideoSpeed => Player is null ? 0 : Player.VideoSpeed;

        /// <summary>
        /// Timestamp of the last copied frame, taken from the second element of the frame tuple.
        /// </summary>
        public double Time { get; private set; } = 0;

        /// <summary>
        /// Drawing is deferred to RenderToCanvas through a custom draw operation covering the
        /// control's bounds.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            context.Custom(new CustomDrawOp(Bounds, RenderToCanvas));
        }

        /// <summary>
        /// bt.Item1 points to a BGRA frame buffer and bt.Item2 is its time. OutputResolution.Item1
        /// is used as the height and Item2 as the width, matching SKBitmap's width-then-height
        /// constructor.
        /// </summary>
        private unsafe void OnNewFrame_internal((IntPtr, double) bt)
        {
            // Captured before the bitmap is created so the first frame can trigger a new measure
            // pass.
            bool isfirst = Bitmap == null;
            // Copied to a local so a concurrent Detach can't null it between the check and its
            // use.
            var player = Player;
            if (player is null)
                return;

            lock (Lock)
            {
                if (Bitmap == null)
                    Bitmap = new SKBitmap(player.OutputResolution.Item2, player.OutputResolution.Item1, SKColorType.Bgra8888, SKAlphaType.Premul);

                // The value is the whole frame size in bytes at four per pixel: a 1920x1080 output
                // gives 1920*1080*4 = 8,294,400 bytes, used as both the destination capacity and
                // the copy length.
                int bytesPerPixel = player.OutputResolution.Item1 * player.OutputResolution.Item2 * 4;
                Buffer.MemoryCopy(
                    bt.Item1.ToPointer(),
                    Bitmap.GetPixels().ToPointer(),
                    bytesPerPixel, // destination ka size
                    bytesPerPixel  // copy hone wala exact size
                );
                Time = bt.Item2;
            }

            // MeasureOverride only reports the video size once a bitmap exists, so the first frame
            // asks for a new layout pass, posted to the UI thread.
            if (isfirst) Dispatcher.UIThread.Post(InvalidateMeasure);
            OnBitmapReady?.Invoke(Bitmap, Time);
        }

        /// <summary>
        /// Shared by every instance and reused by the hover thumbnail drawing below.
        /// </summary>
        static readonly SKPaint BitmapPaint = new SKPaint() { IsAntialias = true };
        static readonly SKSamplingOptions BitmapSamplingOptions = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);

        /// <summary>
        /// Fits the bitmap inside the bounds keeping its aspect ratio and centres it, leaving empty
        /// bands on the longer side.
        /// </summary>
        private void RenderToCanvas(SKCanvas canvas)
        {
            if (canvas is null)
                return;

            // Quick exit; repeated inside the lock because Detach may clear the bitmap in between.
            if (Bitmap is null)
                return;

            // Held through the draw and the overlay call so OnNewFrame_internal can't overwrite
            // the pixels mid-draw.
            lock (Lock)
            {
                if (Bitmap is null)
                    return;

                var canvasRect = new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height);

                // For 800x600 bounds and a 1920x1080 bitmap, scale = min(800/1920, 600/1080) =
                // 0.4167, giving an 800x450 picture at left 0, top (600-450)/2 = 75.
                var scale = Math.Min(canvasRect.Width / Bitmap.Width, canvasRect.Height / Bitmap.Height);
                var drawWidth = Bitmap.Width * scale;
                var drawHeight = Bitmap.Height * scale;
                var drawLeft = (canvasRect.Width - drawWidth) / 2;
                var drawTop = (canvasRect.Height - drawHeight) / 2;

                var videoRect = new SKRect(
                    drawLeft,
                    drawTop,
                    drawLeft + drawWidth,
                    drawTop + drawHeight);

                using var image = SKImage.FromBitmap(Bitmap);
                canvas.DrawImage(
                    image,
                    videoRect,
                    BitmapSamplingOptions,
                    BitmapPaint);

                // Overlays receive videoRect, not the full bounds, so they line up with the scaled
                // picture.
                RenderOnFrame?.Invoke(canvas, videoRect, Time);
            }
        }

        /// <summary>
        /// Reports the frame's pixel size once a frame exists, letting an enclosing Viewbox scale
        /// the video as a unit; before that the base measurement is used.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            lock (Lock)
            {
                if (Bitmap is not null)
                    return new Size(Bitmap.Width, Bitmap.Height);
            }
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Returns (null, null) when the main video fails to open. Otherwise the Grid and player
        /// are returned at once while playback keeps running on a background task, and onExit is
        /// called from that task after the player closes.
        /// </summary>
        public static async Task<(Control control, VideoPlayer player)> ConstructVideoPlayerControlWithSlider(string videodef, System.Action<string> log, System.Action onExit, bool simplePlaybackButtonControls = false, Func<IEnumerable<(double pos, string title, string desc)>> getMarkers = null, string backgroundColor = "#00000000", Action<SKCanvas, SKRect, double> renderOnFrame = null, Dictionary<string, string>? avoptions = null, string format = null, CancellationToken cancellationToken = default, bool enableHoverThumbnail = false, Action<VideoPlayerSliderControl> configureSlider = null)
        {
            VideoPlayer Player = null;
            Player = new VideoPlayer();
            if (false == await Player.Open(videodef, avoptions, format, null, log, VideoPlayer.ResolvePathIfLink))
            {
                log("Failed to open video");
                return (null, null);
            }

            // Hover thumbnail player (second instance, controllable by hover position)
            VideoPlayer hoverPlayer = null;
            // Shared between the hover player's frame callback, the slider's hover handler and the
            // overlay renderer, all guarded by hoverLock.
            SKBitmap hoverBitmap = null;
            // Holds the pointer's X coordinate relative to videoPlayerControl, or null when
            // nothing is hovered.
            float? hoverFraction = null;
            object hoverLock = new object();

            if (enableHoverThumbnail)
            {
                hoverPlayer = new VideoPlayer();
                // If the second player can't open, it is set to null and the plain render hook is
                // used further down.
                if (false == await hoverPlayer.Open(videodef, avoptions, format, null, log, VideoPlayer.ResolvePathIfLink))
                {
                    log("Failed to open hover video player");
                    hoverPlayer = null;
                }
                else
                {
                    // Same copy as OnNewFrame_internal but into hoverBitmap; no redraw is posted
                    // here, repaints come from the hover handler and the main player's frames.
                    hoverPlayer.OnNewFrame += ((IntPtr ptr, double time) bt) =>
                    {
                        lock (hoverLock)
                        {
                            if (hoverBitmap == null)
                                hoverBitmap = new SKBitmap(hoverPlayer.OutputResolution.Item2, hoverPlayer.OutputResolution.Item1, SKColorType.Bgra8888, SKAlphaType.Premul);

                            int bytesPerPixel = hoverPlayer.OutputResolution.Item1 * hoverPlayer.OutputResolution.Item2 * 4;
                            unsafe
                            {
                                Buffer.MemoryCopy(
                                    bt.ptr.ToPointer(),
                                    hoverBitmap.GetPixels().ToPointer(),
                                    bytesPerPixel,
                                    bytesPerPixel);
                            }
                        }
                    };
                }
            }

            var container = new Grid
            {
                Background = new SolidColorBrush(Avalonia.Media.Color.Parse(backgroundColor)),
                IsHitTestVisible = true,
            };
            // Star widths split the width 5% / 80% / 15%: the slider sits in the middle column and
            // the buttons in the right one, while the video spans all three.
            container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.05, GridUnitType.Star) });
            container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.8, GridUnitType.Star) });
            container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.15, GridUnitType.Star) });

            container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Row 0 takes the remaining height for the video; row 1 is sized to fit the slider and
            // buttons.
            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var videoPlayerControl = new VideoPlayerControl();
            // The Viewbox scales the control's natural frame size uniformly into the cell.
            var viewbox = new Viewbox { Stretch = Avalonia.Media.Stretch.Uniform, Child = videoPlayerControl, ZIndex = 0 };
            Grid.SetRow(viewbox, 0);
            Grid.SetColumnSpan(viewbox, 3);
            container.Children.Add(viewbox);

            Control playbackButtons;
            if (simplePlaybackButtonControls)
            {
                playbackButtons = ConstructPlayPauseButton(Player, backgroundColor);
            }
            else
            {
                playbackButtons = ConstructPlaybackButtons(Player, backgroundColor);
            }
            // Z order places the buttons above the slider container and both above the video.
            playbackButtons.ZIndex = 2;
            Grid.SetRow(playbackButtons, 1);
            Grid.SetColumn(playbackButtons, 2);
            container.Children.Add(playbackButtons);

            var videoPlayerSliderControl = new VideoPlayerSliderControl() { Height = 48 };
            // ClipToBounds false lets the slider's drawing extend outside its cell.
            var border = new ContentControl {
                ZIndex = 1,
                Background = new SolidColorBrush(Avalonia.Media.Color.Parse(backgroundColor)),
                Content = videoPlayerSliderControl,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                ClipToBounds = false,
            };
            Grid.SetRow(border, 1);
            Grid.SetColumn(border, 1);
            container.Children.Add(border);

            videoPlayerControl.Attach(Player);
            videoPlayerControl.RenderOnFrame = renderOnFrame;
            videoPlayerSliderControl.Attach(Player);
            videoPlayerSliderControl.GetMarkers = getMarkers;
            // Slider redraws go through the container so the whole layout repaints on the UI
            // thread.
            videoPlayerSliderControl.RequestRedraw = () => Dispatcher.UIThread.Post(container.InvalidateVisual);
            // Wheel events over any part of the container go to the slider only when it opts in,
            // and are then marked handled.
            container.PointerWheelChanged += (sender, e) =>
            {
                if (!videoPlayerSliderControl.HandleWheelEvents) return;
                e.Handled = true;
                videoPlayerSliderControl.HandlePointerWheel(e.Delta.X, e.Delta.Y);
            };
            if (enableHoverThumbnail && hoverPlayer is not null)
            {
                // The hover player is kept in a paused loop; each time StartLoop returns it is
                // restarted until cancellation or the player closes, then it is closed.
                Task.Run(() =>
                {
                    // Keep hover player running in paused loop (similar to main player)
                    while (!cancellationToken.IsCancellationRequested && hoverPlayer.IsOpen)
                    {
                        hoverPlayer.StartLoop(new VideoPlayerMessage_Pause());
                        log("Hover player loop exited");
                    }
                    hoverPlayer.Close();
                    hoverPlayer=null;
                    log("Hover player closed");
                }, cancellationToken);

                // Wire OnHoverTime to feed hovered times to the hover player
                videoPlayerSliderControl.OnHoverTime = (time, pointerEventArgs) =>
                {
                    // A hovered time seeks the hover player and lets it continue so it decodes
                    // that frame; leaving the slider clears the thumbnail and position so the
                    // overlay stops drawing it.
                    lock (hoverLock)
                    {
                        if (time.HasValue)
                        {
                            hoverFraction = (float)(pointerEventArgs.GetPosition(videoPlayerControl).X);
                            hoverPlayer?.QueueMessages(new VideoPlayerMessage_Seek { Time = time.Value }, new VideoPlayerMessage_Continue());
                        }
                        else
                        {
                            hoverBitmap = null;
                            hoverFraction = null;
                        }
                    }
                    Dispatcher.UIThread.Post(container.InvalidateVisual);
                };

                // Chain user render function so hover image is drawn on top of normal render
                var userRenderOnFrame = renderOnFrame;
                // Wraps the caller's renderer so its drawing comes first and the thumbnail lands
                // on top.
                videoPlayerControl.RenderOnFrame = (canvas, videoRect, time) =>
                {
                    userRenderOnFrame?.Invoke(canvas, videoRect, time);

                    SKBitmap hbmp;
                    float? hoverFrac;
                    // Only references are copied under the lock; drawing happens after release.
                    lock (hoverLock)
                    {
                        hbmp = hoverBitmap;
                        hoverFrac = hoverFraction;
                    }

                    if (hbmp is null || hoverFrac is null) return;

                    const float thumbWidth = 160f;
                    // Height follows the hover frame's aspect: a 1920x1080 frame gives
                    // 160*1080/1920 = 90.
                    var thumbHeight = thumbWidth * hbmp.Height / hbmp.Width;
                    const float margin = 8f;
                    var thumbLeft = videoRect.Left + hoverFrac.Value - thumbWidth / 2;
                    // Centred on the pointer, then clamped to stay 8 units inside the video on
                    // both sides: with videoRect 0..800 and the pointer at 790, 790-80 = 710 is
                    // clamped to 800-160-8 = 632.
                    thumbLeft = Math.Max(videoRect.Left + margin, Math.Min(thumbLeft, videoRect.Right - thumbWidth - margin));
                    // Sits 8 units above the bottom edge of the video.
                    var thumbTop = videoRect.Bottom - thumbHeight - margin;

                    var thumbRect = new SKRect(thumbLeft, thumbTop, thumbLeft + thumbWidth, thumbTop + thumbHeight);
                    using var image = SKImage.FromBitmap(hbmp);
                    canvas.DrawImage(image, thumbRect, BitmapSamplingOptions, BitmapPaint);
                    const float borderWidth = 3f;
                    // The border color (35, 209, 134) is the same as the icon brushes' #23d186.
                    using var borderPaint = new SKPaint
                    {
                        Color = new SKColor(35, 209, 134),
                        IsAntialias = true,
                        StrokeWidth = borderWidth,
                        Style = SKPaintStyle.Stroke
                    };
                    canvas.DrawRoundRect(thumbRect, 4, 4, borderPaint);
                };
            }
            else
            {
                videoPlayerControl.RenderOnFrame = renderOnFrame;
            }

            configureSlider?.Invoke(videoPlayerSliderControl);

            // Each decoded main frame triggers a repaint of the whole container on the UI thread.
            Player.OnNewFrame += (bt =>
            {
                Dispatcher.UIThread.Post(container.InvalidateVisual);
            });

            // Each time StartLoop returns while not cancelled and the player is open, playback
            // restarts from time 0. On exit the player is closed, the buttons' Tag references are
            // cleared on the UI thread so their click handlers find null and do nothing, and
            // onExit runs.
            _ = Task.Run(() =>
            {
                while (!cancellationToken.IsCancellationRequested && Player.IsOpen)
                {
                    Player.StartLoop(new VideoPlayerMessage_Seek() { Time = 0 }, new VideoPlayerMessage_Play());
                    log("Internal loop exited");
                }
                log("Main loop exited");
                Player.Close();
                Player = null;
                Dispatcher.UIThread.Post(() =>
                {
                    if (playbackButtons is Button)
                    {
                        playbackButtons.Tag = null;
                    }
                    if (playbackButtons is StackPanel sp)
                    {
                        foreach (var button in sp.Children)
                        {
                            button.Tag = null;
                        }
                    }
                    log("VideoPlayer references from buttons are now released");
                });
                onExit();
            }, cancellationToken);

            return (container, Player);
        }

        const string AUDIO_GEOMETRY = "M4,8V16H8L14,21V3L8,8H4Z M17.5,12C17.5,10.62 16.66,9.44 15.5,8.95V15.05C16.66,14.56 17.5,13.38 17.5,12Z M15.5,4.8V6.56C17.6,7.3 19,9.25 19,11.5C19,13.75 17.6,15.7 15.5,16.44V18.2C19.2,17.35 22,14.7 22,11.5C22,8.3 19.2,5.65 15.5,4.8Z";

        /// <summary>
        /// The button keeps the player in Tag and its handler reads it back from there, so clearing
        /// Tag disables the button.
        /// </summary>
        private static Button ConstructPlayPauseButton(VideoPlayer Player, string backgroundColor = "#00000000")
        {
            var PAUSE_GEOMETRY = new DrawingImage()
            {
                Drawing = new GeometryDrawing()
                {
                    Brush = new SolidColorBrush(Color.Parse("#23d186")),
                    Geometry = StreamGeometry.Parse("M6,4H10V20H6V4Z M14,4H18V20H14V4Z"),
                }
            };

            var PLAY_GEOMETRY = new DrawingImage()
            {
                Drawing = new GeometryDrawing()
                {
                    Brush = new SolidColorBrush(Color.Parse("#23d186")),
                    Geometry = StreamGeometry.Parse("M8,5.14V19.14L19,12.14L8,5.14Z"),
                }
            };

            // Starts with the pause icon; OnLoopStateChanged swaps it afterwards.
            var playPauseButton = MakeButton(PAUSE_GEOMETRY, backgroundColor);
            playPauseButton.Tag = Player;
            playPauseButton.Click += (s, e) =>
            {
                var player = (s as Button).Tag as VideoPlayer;
                if (player == null || !player.IsOpen)
                    return;

                // Toggles play or pause and re-seeks to the current time.
                player.QueueMessages(new VideoPlayerMessage_TogglePlayPause(), new VideoPlayerMessage_Seek() { Time = player.Time });
                return;
            };

            // State changes can arrive off the UI thread, so the icon swap is posted there: the
            // play icon shows while LoopPause is set, the pause icon otherwise.
            Player.OnLoopStateChanged += () =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (Player.LoopPause)
                        (playPauseButton.Content as Avalonia.Controls.Image).Source = PLAY_GEOMETRY;
                    else
                        (playPauseButton.Content as Avalonia.Controls.Image).Source = PAUSE_GEOMETRY;
                    playPauseButton.InvalidateVisual();
                });
            };

            return playPauseButton;
        }



        /// <summary>
        /// Combines play/pause with single-step buttons; a step on a playing video pauses it first.
        /// </summary>
        private static StackPanel ConstructPlaybackButtons(VideoPlayer Player, string backgroundColor = "#00000000")
        {
            var playPauseButton = ConstructPlayPauseButton(Player, backgroundColor);

            var forwardButton = MakeButton(new DrawingImage()
            {
                Drawing = new GeometryDrawing()
                {
                    Brush = new SolidColorBrush(Color.Parse("#23d186")),
                    Geometry = StreamGeometry.Parse("M9,5.14V19.14L20,12.14L9,5.14Z M3.5,5.14H7.5V19.14H3.5V5.14Z"),
                }
            }, backgroundColor);
            forwardButton.Tag = Player;
            forwardButton.Click += (s, e) =>
            {
                var player = (s as Button).Tag as VideoPlayer;
                if (player == null || !player.IsOpen)
                    return;

                // Steps just over one frame: at 25 fps that is 1.1/25 = 0.044 s. When SourceFps
                // isn't positive, a fixed 0.1 s is used.
                var frameSize = player.SourceFps > 0 ? 1.1 / player.SourceFps : 0.1;
                if (player.LoopPause)
                {
                    player.QueueMessages(new VideoPlayerMessage_Seek { Time = player.Time + frameSize });
                }
                else 
                {
                    player.QueueMessages(new VideoPlayerMessage_Pause(), new VideoPlayerMessage_Seek { Time = player.Time + frameSize });
                }
            };

            var backwardButton = MakeButton(new DrawingImage()
            {
                Drawing = new GeometryDrawing()
                {
                    Brush = new SolidColorBrush(Color.Parse("#23d186")),
                    Geometry = StreamGeometry.Parse("M15,5.14V19.14L4,12.14L15,5.14Z M16.5,5.14H20.5V19.14H16.5V5.14Z"),
                }
            }, backgroundColor);
            backwardButton.Tag = Player;
            backwardButton.Click += (s, e) =>
            {
                var player = (s as Button).Tag as VideoPlayer;
                if (player == null || !player.IsOpen) 
                    return;

                // Steps back by two frame durations, 2.0/25 = 0.08 s at 25 fps, or 0.1 s without a
                // positive frame rate.
                var frameSize = player.SourceFps > 0 ? 2.0 / player.SourceFps : 0.1;
                if (player.LoopPause)
                {
                    player.QueueMessages(new VideoPlayerMessage_Seek { Time = player.Time - frameSize });
                }
                else
                {
                    player.QueueMessages(new VideoPlayerMessage_Pause(), new VideoPlayerMessage_Seek { Time = player.Time - frameSize });
                }
            };

            // Order left to right: play/pause, backward, forward.
            var buttons = new StackPanel()
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
            };
            buttons.Children.Add(playPauseButton);
            buttons.Children.Add(backwardButton);
            buttons.Children.Add(forwardButton);

            return buttons;
        }


        /// <summary>
        /// Icon is 20x20 inside a 32x32 button; bgcolor is parsed with Color.Parse, so it must be a
        /// color string that method accepts.
        /// </summary>
        static Button MakeButton(DrawingImage imgsrc, string bgcolor)
        {
            var playPauseButton = new Button
            {
                Content = new Avalonia.Controls.Image()
                {
                    Source = imgsrc,
                    Width = 20,
                    Height = 20
                },
                Width = 32,
                Height = 32,
                FontSize = 16,
                Foreground = new SolidColorBrush(Colors.White),
                Background = new SolidColorBrush(Color.Parse(bgcolor)),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            return playPauseButton;
        }

        /// <summary>
        /// Builds a RenderOnFrame callback that asks time2text for the text at each frame's time
        /// and draws each line centred in its own semi-transparent box, the last line lowest.
        /// </summary>
        public static Action<SKCanvas, SKRect, double> MakeSubtitleRenderer(Func<double, string> time2text)
        {
            return (SKCanvas canvas, SKRect videoRect, double time) =>
            {
                var text = time2text(time);
                if(string.IsNullOrEmpty(text)) return;
                // Splitting on \n and dropping empty pieces means blank lines take no space.
                var lines = text.Split("\n").Where(l => !string.IsNullOrEmpty(l)).ToArray();
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];

                    using var paint = new SKPaint
                    {
                        Color = SKColors.White,
                        IsAntialias = true,
                        Style = SKPaintStyle.Fill
                    };

                    // Text size scales with the drawn video: 5% of a 450-high picture is 22.5.
                    using var font = new SKFont
                    {
                        Size = 0.05f * videoRect.Height,
                        Typeface = SKTypeface.Default
                    };

                    using var backgroundPaint = new SKPaint
                    {
                        Color = new SKColor(0, 0, 0, 128), // semi-transparent black
                        Style = SKPaintStyle.Fill,
                        IsAntialias = true
                    };

                    // Measure text bounds
                    font.MeasureText(line, out var bounds, paint);

                    // Padding around text
                    float paddingX = 10;
                    float paddingY = 10;
                    // The box is the measured text plus 10 on every side.
                    float rectWidth = bounds.Width + paddingX * 2;
                    float rectHeight = bounds.Height + paddingY * 2;

                    float rectLeft = videoRect.MidX - rectWidth / 2;
                    float rectTop = videoRect.Bottom - rectHeight - 20 - (rectHeight * (lines.Length - 1 - i));
                    var backgroundRect = new SKRect(rectLeft, rectTop, rectLeft + rectWidth, rectTop + rectHeight);

                    // Draw rounded rect (or normal rect)
                    canvas.DrawRoundRect(backgroundRect, 5, 5, backgroundPaint);

                    // Draw text within box
                    float textX = videoRect.MidX;
                    // bounds are measured relative to the baseline, so subtracting bounds.Bottom
                    // puts the lowest glyph edge paddingY above the box bottom.
                    float textY = rectTop + rectHeight - paddingY - bounds.Bottom;

                    canvas.DrawText(line, textX, textY, SKTextAlign.Center, font, paint);
                }
            };
        }
    }
}

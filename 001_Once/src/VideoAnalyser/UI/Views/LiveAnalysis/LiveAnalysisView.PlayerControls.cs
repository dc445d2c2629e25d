/*
 * Builds the control bar under the live analysis video and wires its time slider to the view
 * model. A grid holds the slider in its one star column, with playback, live-stream, volume,
 * speed, presentation, help and live/delay buttons in the Auto columns after it. The slider takes
 * markers from the analysis' video actions, plays an action when its marker is clicked, and asks
 * the view model to redraw whenever the main player refreshes its pixels. Hovering the slider
 * lazily opens a second, paused player that seeks to the hovered time, and the video control's
 * frame callback draws that frame as a thumbnail over the video. The hover bitmap, pointer
 * position and stop flag are shared between these callbacks and are only read or written under
 * _hoverLock.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Nornevia;
using Nornevia.Controls;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.ViewModels;
using SkiaSharp;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Once.VideoAnalyser.UI.Common;
using StorageInterfaces;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis;

/// <summary>
/// Analysis view with Live video player (with delay).
/// </summary>
public partial class LiveAnalysisView : UserControl
{
    /// <summary>
    /// Returns a new 64-pixel-high grid for the given row; the slider sits in column 1, which takes
    /// all width left over by the Auto columns 2 to 10.
    /// </summary>
    private Grid CreateVideoPlayerControlsContainer(int row)
    {
        // Container grid.
        Grid result = new Grid
        {
            [Grid.RowProperty] = row,
            Background = GreyDarkColor,
            Height = 64,
            VerticalAlignment = VerticalAlignment.Stretch,
            ColumnDefinitions = new ColumnDefinitions("Auto, *, Auto, Auto, Auto, Auto, Auto, Auto, Auto, Auto, Auto")
        };

        // The slider container is built first because that call also creates
        // VM.VideoPlayerSliderControl and hooks the hover and render callbacks.
        result.Children.Add(CreateTimeSliderControlContainer(column: 1));

        Thickness PaddingEachSide = new(6);
        // One CanPause binding drives both visibility and enabled state of the play/pause and
        // frame-step buttons and the visibility of the volume and speed controls, so all of them
        // appear and disappear together.
        Binding VisualIfCanPause_Binding = new Binding(nameof(VM.CanPause));
        // These locals hide the control's own Width and Height, so `Width = Width` inside the
        // initializers below sets 32; the speed control uses `this.Width`, the view's own width,
        // instead.
        int Width = 32; // Button
        int Height = 32; // Button

        //   2:  Play/Pause
        result.Children.Add(new ToggleButtonControl
        {
            [Grid.ColumnProperty] = 2,
            [!Visual.IsVisibleProperty] = VisualIfCanPause_Binding,
            [!IsEnabledProperty] = VisualIfCanPause_Binding,
            Padding = PaddingEachSide,
            Width = Width,
            Height = Height,
            [!ToggleButtonControl.IsCheckedProperty] = new Binding(nameof(VM.IsVideoPlaying)) { Mode = BindingMode.TwoWay },
            Command = VM?.VideoPlayerTogglePlayCommand,
            UncheckedImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-play.png",
            UncheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-play-hover.png",
            CheckedImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-pause.png",
            CheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-pause-hover.png"
        });

        // Live stream symbol.
        result.Children.Add(new ToggleButtonControl
        {
            [Grid.ColumnProperty] = 3,
            [!Visual.IsVisibleProperty] = new Binding(nameof(VM.IsStreamToLinkActive)),
            IsEnabled = false,
            Width = Width,
            Height = Height,
            Padding = PaddingEachSide,
            [!ToggleButtonControl.IsCheckedProperty] =  new Binding(nameof(VM.IsStreamToLinkActive)),
            UncheckedImage = "avares://AlraLia/Resources/Views/Icons/AnalysisView/icon-livestream-grey.png",
            UncheckedHoverImage = "avares://AlraLia/Resources/Views/Icons/AnalysisView/icon-livestream-darkgrey.png",
            CheckedImage = "avares://AlraLia/Resources/Views/Icons/AnalysisView/icon-livestream-red.png",
            CheckedHoverImage = "avares://AlraLia/Resources/Views/Icons/AnalysisView/icon-livestream-darkgrey.png"
        });

        //   4:  Frame Step Backward
        result.Children.Add(new ToggleButtonControl
        {
            [Grid.ColumnProperty] = 4,
            [!Visual.IsVisibleProperty] = VisualIfCanPause_Binding,
            [!IsEnabledProperty] = VisualIfCanPause_Binding,
            Width = Width,
            Height = Height,
            Padding = PaddingEachSide,
            [!ToggleButtonControl.IsCheckedProperty] = new Binding(nameof(VM.IsVideoPlaying)) { Mode = BindingMode.TwoWay },
            Command = VM?.VideoPlayerFrameStepBackwardCommand,
            CommandParameter = 0.04,
            UncheckedImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-previous-frame.png",
            UncheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-previous-frame-hover.png",
            CheckedImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-previous-frame.png",
            CheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-previous-frame-hover.png",
            [ToolTip.TipProperty] = Labels.GetLabel("VideoPlayer_ToolTip_PreviousFrame"),
            [ToolTip.PlacementProperty] = PlacementMode.Right,
            [ToolTip.VerticalOffsetProperty] = -30
        });

        //   5:  Frame Step Forward
        result.Children.Add(new ToggleButtonControl
        {
            [Grid.ColumnProperty] = 5,
            [!Visual.IsVisibleProperty] = VisualIfCanPause_Binding,
            [!IsEnabledProperty] = VisualIfCanPause_Binding,
            Width = Width,
            Height = Height,
            Padding = PaddingEachSide,
            [!ToggleButtonControl.IsCheckedProperty] = new Binding(nameof(VM.IsVideoPlaying)) { Mode = BindingMode.TwoWay },
            Command = VM?.VideoPlayerFrameStepForwardCommand,
            CommandParameter = 0.04,
            UncheckedImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-next-frame.png",
            UncheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-next-frame-hover.png",
            CheckedImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-next-frame.png",
            CheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-next-frame-hover.png",
            [ToolTip.TipProperty] = Labels.GetLabel("VideoPlayer_ToolTip_NextFrame"),
            [ToolTip.PlacementProperty] = PlacementMode.Right,
            [ToolTip.VerticalOffsetProperty] = -30
        });

        //   6:  Volume
        result.Children.Add(new VideoPlayerVolumeControl
        {
            [Grid.ColumnProperty] = 6,
            [!Visual.IsVisibleProperty] = VisualIfCanPause_Binding,
            Width = 32,
            Height = 32,
            Padding = new(6),
            [!VideoPlayerVolumeControl.VolumeProperty] = new Binding(nameof(VM.VideoPlayerVolume)) { Source = VM, Mode = BindingMode.TwoWay },
            Focusable = true,
            [ToolTip.TipProperty] = Labels.GetLabel("VideoPlayer_ToolTip_Volume"),
            [ToolTip.PlacementProperty] = PlacementMode.Right,
            [ToolTip.VerticalOffsetProperty] = -30,
        });

        // 7: Speed-control
        result.Children.Add(new VideoPlayerSpeedControl
        {
            [Grid.ColumnProperty] = 7,
            [!Visual.IsVisibleProperty] = VisualIfCanPause_Binding,
            Width = this.Width,
            [!VideoPlayerSpeedControl.SpeedProperty] = new Binding(nameof(VM.VideoPlayerSpeed))
                { Mode = BindingMode.TwoWay },
        });

        // The presentation button is stored in a field and created only while that field is null,
        // so its PointerPressed handler is attached once; a later call builds a grid without this
        // button.
        if (PresentationWindowButton == null)
        {
            //   8:  Toggle Presentation Window
            PresentationWindowButton = new ImageButtonControl
            {
                [Grid.ColumnProperty] = 8,
                Width = 20,
                Height = 20,
                Margin = new(4, 0, 4, 0),
                Image = "avares://AlraLia/Resources/Views/Icons/DrawView/toolbar-icons/icon-toolbar-presentation-mode.png",
                HoverImage = "avares://AlraLia/Resources/Views/Icons/DrawView/toolbar-icons/icon-toolbar-presentation-mode-hover.png",
                DisabledImage = "avares://AlraLia/Resources/Views/Icons/DrawView/toolbar-icons/icon-toolbar-presentation-mode.png",
                [ToolTip.TipProperty] = Labels.GetLabel("Toolbar_ToolPresentationMode_Tooltip"),
            };
            // This button reacts to PointerPressed through TaggingRegion_Click rather than through
            // a Command.
            PresentationWindowButton.PointerPressed += TaggingRegion_Click;
            result.Children.Add(PresentationWindowButton);
        }

        //   9:  Help
        result.Children.Add(new ImageButtonControl
        {
            [Grid.ColumnProperty] = 9,
            Width = 20,
            Margin = new(4, 0, 4, 0),
            Image = "avares://AlraLia/Resources/Common/Icons/icon-question-mark.png",
            HoverImage = "avares://AlraLia/Resources/Common/Icons/icon-question-mark-hover.png",
            Command = VM?.ShowHelpPopupCommand
        });

        // Toggle button for live
        // 10: Live symbol to toggle live mode 
        result.Children.Add(new ToggleButtonControl
        {
            [Grid.ColumnProperty] = 10,
            [!Visual.IsVisibleProperty] = new Binding(nameof(VM.IsLiveActive)),
            Width = 40,
            Height = 40,
            Margin = new(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Command = VM?.TogglePassthroughFromLiveCommand,
            // Hardcoded images because this button should be present regardless of style changes.
            UncheckedImage = "avares://AlraLia/Resources/Views/Icons/AnalysisView/icon-live-grey-red.png",
            UncheckedHoverImage = "avares://AlraLia/Resources/Views/Icons/AnalysisView/icon-live-grey-red.png",
            CheckedImage = "avares://AlraLia/Resources/Views/Icons/AnalysisView/icon-live-grey.png",
            CheckedHoverImage = "avares://AlraLia/Resources/Views/Icons/AnalysisView/icon-live-grey.png",
            [ToolTip.TipProperty] = "Toggle between Live and Delay video views",
            [ToolTip.PlacementProperty] = PlacementMode.Right,
            [ToolTip.VerticalOffsetProperty] = -30
        });

        return result;
    }

    /// <summary>
    /// Keeps one ContentControl across calls but builds a new slider each time, stores it in the
    /// view model and swaps it in as the content, then wraps the container in a grid placed in the
    /// given column.
    /// </summary>
    private Grid CreateTimeSliderControlContainer(int column)
    {
        if (timeSliderControlContainer == null)
        {
            timeSliderControlContainer = new ContentControl();
        }

        VM.VideoPlayerSliderControl = new VideoPlayerSliderControl
        {
            GetMarkers = () =>
            {
                // Yields markers only when both VideoAnalysis and its VideoActions are non-null;
                // otherwise the slider gets an empty sequence.
                if (VM.VideoAnalysis is { VideoActions: {} videoActions})
                {
                    string sourceVideo = VM.VideoAnalysis.VideoFilePath;
                    // Keeps actions with no file path and actions whose path equals the analysis
                    // video path exactly (ordinal, so case counts).
                    return videoActions
                        .Where(a => string.IsNullOrEmpty(a.VideoFilepath)
                                    || string.Equals(a.VideoFilepath, sourceVideo, StringComparison.Ordinal))
                        .Select(a =>
                        {
                            string suffix = "";
                            // Players and labels are appended in brackets, e.g. items "X" and "Y"
                            // give the label "Name (X, Y)"; an empty list adds nothing.
                            if (a.PlayersAndLabels.Count > 0)
                            {
                                suffix = $" ({(string.Join(", ", a.PlayersAndLabels))})";
                            }

                            // Defending and Other get fixed hex colors; Attacking and any unlisted
                            // type pass an empty string as the color.
                            string color = a.ActionType switch
                            {
                                ActionType.Attacking =>  string.Empty,
                                ActionType.Defending =>  "#FFA500",
                                ActionType.Other => "#FFFF00",
                                _ => string.Empty,
                            };
                            // Each marker is a tuple of start time, label text and color string.
                            return (a.StartTime, $"{a.ActionName}{suffix}", color);
                        });
                }

                return [];

            },
            // Add action to navigate to action when marker is clicked
            MarkerClick = ((double startTime, string _) tt) =>
            {
                // Finds the action by exact double equality of start time in TaggedVideoActions,
                // which is a different list from the VideoActions used for the markers; if several
                // share a start time, the first is played.
                var action = VM.TaggedVideoActions.FirstOrDefault(a => a.StartTime == tt.startTime);
                if (action is null)
                {
                    // A click with no matching action does nothing.
                    return;
                }
                VM.VideoActionPlayCommand.Execute(action);
            }
        };
        timeSliderControlContainer.Content = VM.VideoPlayerSliderControl;

        // The slider's redraw request is forwarded to the view model's refresh delegate, which may
        // be null.
        VM.VideoPlayerSliderControl.RequestRedraw = () =>
        {
            VM.RefreshVideoPlayerControl?.Invoke();
        };

        // Every pixel refresh of the main player triggers a slider redraw; each call of this
        // method adds one more such handler to the player.
        VM.VideoPlayer.OnPixelsRefreshed += (a, b) =>
        {
            VM.VideoPlayerSliderControl.RequestRedraw.Invoke();
        };

        // What to do when seeking starts.
        VM.VideoPlayerSliderControl.OnSeekStart = () =>
        {
            // A seek clears the thumbnail under the lock so the frame callback stops drawing a
            // preview during and after the seek.
            using (_hoverLock.EnterScope())
            {
                _hoverBitmap = null;
                _hoverFraction = null;
            }
            VM.RefreshVideoPlayerControl?.Invoke();
        };

        // Intercept mouse-hover events to show a thumbnail at the hovered position.
        VM.VideoPlayerSliderControl.OnHoverTime = (time, pointerEventArgs) =>
        {
            // The hover player is started on first hover, and only if the analysis video path is
            // non-empty and the file exists.
            if (_hoverPlayer == null)
            {
                // Lazy Initialization
                var path =  VM?.VideoAnalysis?.VideoFilePath;
                if (path != null && path.Length > 0 && File.Exists(VM.VideoAnalysis.VideoFilePath))
                {
                    // Not awaited: the method returns at its first await, so _hoverPlayer stays
                    // null for this and later hovers until Open finishes, which sends them to the
                    // clearing branch below; its own token check keeps repeated hovers from
                    // opening a second player.
                    InitializeHoverPlayerAsync();
                }
            }

            using (_hoverLock.EnterScope())
            {
                // A thumbnail is requested only when a time is given and the hover player is
                // ready; otherwise any shown thumbnail is cleared.
                if (time.HasValue && _hoverPlayer != null)
                {
                    _ = VM.VideoPlayerSliderControl.Duration;
                    _ = VM.VideoPlayerSliderControl.MinTime;
                    // Stores the pointer's X position in VideoPlayerControl coordinates; the `!`
                    // assumes event args come with every non-null time.
                    _hoverFraction = (float)pointerEventArgs!.GetPosition(VM.VideoPlayerControl).X;
                    // Seek and continue are queued together; the resulting frame arrives later
                    // through the player's OnNewFrame handler, which fills _hoverBitmap.
                    _hoverPlayer.QueueMessages(
                    [
                        new VideoPlayerMessage_Seek { Time = time.Value },
                        new VideoPlayerMessage_Continue()
                    ]);
                }
                else
                {
                    _hoverBitmap = null;
                    _hoverFraction = null;
                }
            }
            // Refreshing after both branches makes the thumbnail appear, move or vanish at once.
            VM.RefreshVideoPlayerControl?.Invoke();
        };

        // The view's own frame callback is kept so the wrapper below can still draw the normal
        // frame before the thumbnail.
        _originalRenderOnFrame = RenderOnFrame;

        VM.VideoPlayerControl.RenderOnFrame = (SKCanvas canvas, SKRect videoRect, double time) =>
        {
            // Draw the underlying video frame first.
            _originalRenderOnFrame?.Invoke(canvas, videoRect, time);

            // References are copied under the lock and drawing happens after it is released, so
            // frame decoding is not held up for the whole draw.
            SKBitmap bitmap;
            float? hoverFraction;
            using (_hoverLock.EnterScope())
            {
                bitmap = _hoverBitmap;
                hoverFraction = _hoverFraction;
            }
            
            // Then draw the thumbnail.
            if (bitmap == null || !hoverFraction.HasValue)
            {
                return;
            }

            // Width is fixed and height follows the frame's aspect ratio, e.g. a 320×180 bitmap
            // gives 512 × 180 / 320 = 288.
            const float targetW = 512f;
            float targetH = targetW * bitmap.Height / bitmap.Width;
            const float margin = 8f;

            // Center the thumbnail horizontally on the cursor, just above the canvas bottom.
            float left = videoRect.Left + hoverFraction.Value - targetW / 2f;
            // Clamps the left edge inside the video rectangle with an 8-pixel margin; with Left 0,
            // Right 1920 and pointer X 100, left is 100 − 256 = −156, raised to 8.
            left = Math.Max(videoRect.Left + margin, Math.Min(left, videoRect.Right - targetW - margin));
            // The thumbnail's bottom edge sits 8 pixels above the bottom of the video rectangle.
            float top = videoRect.Bottom - targetH - margin;

            var thumbRect = new SKRect(left, top, left + targetW, top + targetH);

            // Thumbnail with a border
            canvas.DrawBitmap(bitmap, thumbRect);
            // The paint is disposed right after drawing a 3-pixel antialiased outline with corner
            // radius 4 around the thumbnail.
            using (var glowStroke = new SKPaint
            {
                Color = new SKColor(35, 209, 134),
                IsAntialias = true,
                StrokeWidth = 3f,
                Style = SKPaintStyle.Stroke,
            })
            {
                canvas.DrawRoundRect(thumbRect, 4, 4, glowStroke);
            }
        };

        var container = new Grid
        {
            [Grid.ColumnProperty] = column,
            Children =
            {
                timeSliderControlContainer
            }
        };

        return container;
    }

    /// <summary>
    /// Adds the analysis view styles from the app's resources to this control's own style
    /// collection.
    /// </summary>
    /// <summary>
    /// Opens a second player on the analysis video for the slider's hover thumbnails. It runs a
    /// paused loop so it always takes seeks; each decoded frame is copied into _hoverBitmap.
    /// The token source marks a start in progress, so repeated hovers open only one player.
    /// </summary>
    private async void InitializeHoverPlayerAsync()
    {
        // A non-null token source means a start is in progress or has already succeeded, so later
        // calls return at once.
        if (_hoverCts != null)
            return;
        // The token is set before the first await so hovers arriving while Open runs hit the check
        // above.
        var cts = _hoverCts = new CancellationTokenSource();
        // Clears the stop flag under the lock so the frame handler accepts frames from this
        // player.
        using (_hoverLock.EnterScope())
            _hoverStopped = false;

        var player = new Nornevia.VideoPlayer();
        // Opens the analysis video with HoverPreviewMaxHeight and HoverPreviewMaxWidth as the
        // output limits, in that order, and the application log.
        bool opened = await player.Open<(string, Dictionary<string, string>?)>(VM.VideoAnalysis.VideoFilePath, null, null,
            (HoverPreviewMaxHeight, HoverPreviewMaxWidth), Once.VideoAnalyser.Infrastructure.AppEditions.VideoAnalyserApplication.Log);
        // On failure or cancellation during Open, the player is closed, and the token is cleared
        // only if it is still this start's own, so a newer start is not erased and a later hover
        // can retry.
        if (!opened || cts.IsCancellationRequested)
        {
            player.Close();
            if (_hoverCts == cts)
                _hoverCts = null;
            return;
        }

        // The frame handler writes _hoverBitmap, which the render callback reads, so it works
        // under _hoverLock.
        player.OnNewFrame = frame =>
        {
            using (_hoverLock.EnterScope())
            {
                // After a stop, incoming frames are dropped and the bitmap is left as it is.
                if (_hoverStopped)
                    return;
                // OutputResolution deconstructs height first, then width.
                var (height, width) = player.OutputResolution;
                // The bitmap is allocated on the first frame and reused afterwards, so every later
                // frame is copied into a buffer sized by the first frame.
                var bitmap = _hoverBitmap ?? new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
                // Four bytes per BGRA pixel, computed as long so a large frame cannot overflow
                // int; 320×180 gives 230,400 bytes.
                long bytes = (long)width * height * 4;
                unsafe
                {
                    // Copies the raw frame from the pointer in frame.Item1 into the bitmap's
                    // pixels, with the same byte count as both the destination size and the copy
                    // length.
                    Buffer.MemoryCopy(frame.Item1.ToPointer(), bitmap.GetPixels().ToPointer(), bytes, bytes);
                }
                _hoverBitmap = bitmap;
            }
            // Redraw is requested after the lock is released.
            VM.RefreshVideoPlayerControl?.Invoke();
        };
        // The player is published only after its frame handler is set, so no seek is queued before
        // frames can be received.
        _hoverPlayer = player;
        // Runs the player loop off the calling thread, starting paused so queued seeks are served,
        // and starts the loop again each time it returns until the token is cancelled or the
        // player closes.
        _ = Task.Run(() =>
        {
            while (!cts.IsCancellationRequested && player.IsOpen)
                player.StartLoop(new VideoPlayerMessage_Pause());
        });
    }

    /// <summary>
    /// Loads the analysis view styles resource from the app assembly into this control's Styles
    /// collection.
    /// </summary>
    private void SetupStyles()
    {
        Styles.Add(
            new StyleInclude(new Uri("avares://AlraLia"))
            {
                Source = new Uri("avares://AlraLia/Resources/Views/AnalysisViewStyles.axaml")
            });
    }
}

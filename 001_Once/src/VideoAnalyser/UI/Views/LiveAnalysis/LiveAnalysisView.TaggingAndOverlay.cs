/*
 * Builds the live-analysis view's tagging surfaces and its video overlay. The tagging panel opens
 * in one of two ways: as a modal dialog, which pauses playback and hotkeys and restores them on
 * close, or as a single floating window. Both use a control bar whose search box either tags the
 * chosen action template or starts an unnamed recording. The replace handlers pause playback and
 * open dialogs that swap the action configuration or the video file; a video swap tears down the
 * hover preview player first. Each frame, RenderOnFrame draws one row per recording action through
 * DrawReccordingUI and DrawToggleIcon, which store every icon's hit rectangle on the row's view
 * model, plus a countdown for the playing action and a latency label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Nornevia;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs;
using Once.VideoAnalyser.UI.VideoPlayer;
using Once.VideoAnalyser.UI.ViewModels;
using SkiaSharp;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis
{
    public partial class LiveAnalysisView : UserControl
    {
        /// <summary>
        /// Shows the tagging panel as a modal dialog. If a floating tagging window already exists,
        /// it is brought to the front instead. If another dialog is open, that dialog is closed and
        /// the floating window opens instead.
        /// </summary>
        private void OpenTaggingPanelAsDialog()
        {
            // Only one tagging surface is kept: an existing floating window wins and is just
            // activated.
            if (TaggingWindow is not null)
            {
                TaggingWindow.Activate();
                return;
            }

            // An open dialog is closed rather than stacked, and the panel opens as the floating
            // window, so playback and hotkeys are left untouched on this path.
            if (VideoAnalyserApplication.DialogService.IsDialogOpen)
            {
                VideoAnalyserApplication.DialogService.CloseDialog(null);
                OpenOrFocusTaggingPanel();
                return;
            }

            // Playback state is read before pausing, so the close callback knows whether to
            // resume; hotkeys stay off while the dialog is up.
            var playerState = VM.VideoPlayer.GetCurrentState();
            if (playerState == VideoPlayerState.PLAYING)
                VM.VideoPlayer.Pause();
            VM.DisableHotkeys();

            // The close callback captures this local session, so it restores from its own flags
            // even if _taggingDialogSession is replaced in the meantime.
            var taggingDialogSession = new TaggingDialogSession { WasPlaying = playerState == VideoPlayerState.PLAYING };
            _taggingDialogSession = taggingDialogSession;

            // Declared before construction so the detachRequested lambda can reach the dialog it
            // is passed to; the lambda only runs after the assignment has happened.
            TaggingPanelDialog dialog = null;
            var dialogControlBar = CreateTaggingControlBar(out var searchBox, out var pullNewName, out var addBinding, onEscapeClose: () => VideoAnalyserApplication.DialogService.CloseDialog(null));
            dialog = new TaggingPanelDialog(
                VM.ConfigurationViewModel,
                _actionTemplateFactory,
                dialogControlBar,
                null,
                detachRequested: () =>
                {
                    // The dialog's top-left screen point is read while the dialog is still shown,
                    // and the floating window then opens at that spot.
                    var screenPos = dialog.PointToScreen(new Point(0, 0));
                    VideoAnalyserApplication.DialogService.CloseDialog(null);
                    VideoAnalyserApplication.LogToRemote(nameof(LiveAnalysisView) + ".TaggingPanel", "detachWindow");
                    OpenOrFocusTaggingPanel(screenPos);
                },
                getNewActionName: pullNewName,
                addActionButtonOpacityBinding: addBinding);
            // Runs when the dialog closes. It clears the session field and, unless SuppressRestore
            // is set, re-enables hotkeys. It resumes playback only if the video was playing before
            // and no other dialog has opened since.
            VideoAnalyserApplication.DialogService.ShowDialog(dialog, true, _ =>
            {
                _taggingDialogSession = null;
                if (taggingDialogSession.SuppressRestore)
                    return;

                VM.EnableHotkeys();
                if (taggingDialogSession.WasPlaying && !VideoAnalyserApplication.DialogService.IsDialogOpen)
                    VM.VideoPlayerPlay();
            });

            // Focus goes to the search box after a short delay, queued on the UI thread once
            // ShowDialog has returned.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await Task.Delay(100);
                searchBox.FocusSearchTextBox();
            });
        }

        /// <summary>
        /// Creates the floating tagging window, or activates it if it exists; position, when given,
        /// is a screen point such as the one taken from a detaching dialog.
        /// </summary>
        private void OpenOrFocusTaggingPanel(PixelPoint? position = null)
        {
            if (TaggingWindow is not null)
            {
                TaggingWindow.Activate();
                return;
            }
            var view = this;
            // Starts at 768x512 with a 512x448 minimum; the background brush comes from the
            // application resources.
            TaggingWindow = new Window
            {
                Title = Labels.GetLabel("AnalyseWindow_Label_TaggingPanel"),
                Width = 768,
                MinWidth = 512,
                Height = 512,
                MinHeight = 448,
                Background = (SolidColorBrush)Application.Current?.FindResource("OnceColor-Grey")
            };
            // The window gets its own control bar and no Escape callback, so Escape in this search
            // box closes nothing.
            var controlBar = CreateTaggingControlBar(out var searchBox, out var pullNewName, out var addBinding);
            TaggingWindow.Content = new TaggingPanel(VM.ConfigurationViewModel, _actionTemplateFactory, controlBar, null, pullNewName, addBinding, false, false);
            view.TaggingWindow = TaggingWindow;
            // Styles added to this view don't reach a separate top-level window, so the common
            // style sheet is included on the window directly.
            TaggingWindow.Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
            {
                Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml")
            });

            // Clearing both fields on close lets the next call build a fresh window and makes the
            // pointer handler below stop at the null check.
            TaggingWindow.Closed += (s, e) =>
            {
                TaggingWindow = null;
                _taggingWindowSearchBox = null;
            };

            // In the shown calls only a detach passes a position; otherwise the window's default
            // placement applies.
            if (position is not null)
                TaggingWindow.Position = position.Value;

            SetupHotkeys(TaggingWindow, VM);

            _taggingWindowSearchBox = searchBox;

            var window = TaggingWindow;
            window.Focusable = true;
            // Tunnel routing runs this before child controls handle the press. A click outside the
            // search box while its text box has focus moves focus to the window, so typed keys
            // stop going into the search text.
            window.AddHandler(PointerPressedEvent, (s, e) =>
            {
                var sb = _taggingWindowSearchBox;
                if (sb is null)
                    return;

                // Presses inside the search box leave its focus alone.
                if (e.Source is Visual source && sb.IsVisualAncestorOf(source))
                    return;

                var fm = TopLevel.GetTopLevel(sb)?.FocusManager;
                if (fm?.GetFocusedElement() == sb.SearchTextBox)
                    window.Focus();
            }, RoutingStrategies.Tunnel);

            TaggingWindow.Show();
        }

        /// <summary>
        /// Tags what the tagging panel's search accepted: a template is tagged like a click on its
        /// button, and an empty search (null) starts an unnamed recording, as in the search dialog.
        /// </summary>
        private Task AddActionFromTaggingPanel(object selectedItem)
        {
            // Any other kind of selected object is ignored; a completed task is returned in every
            // case, so callers may discard it.
            if (selectedItem is ActionTemplateViewModel template)
            {
                template.IsSelected = true;
                VM.AddAction(template);
            }
            else if (selectedItem == null)
            {
                VM.StartAnonymousActionRecording();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the search bar used by both tagging surfaces. It hands back the search box, a
        /// reader for its current text and an opacity binding for an add-action button.
        /// onEscapeClose is optional, and Escape does nothing when it is null.
        /// </summary>
        private Grid CreateTaggingControlBar(out SearchActionPlayerLabelBox searchBoxOut, out Func<string> pullNewName, out BindingBase addButtonOpacityBinding, Action onEscapeClose = null)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*"),
                MinHeight = 22
            };

            SearchActionPlayerLabelBox searchBox = null;

            // Picks from the search go to AddActionFromTaggingPanel, and the returned task is
            // discarded.
            searchBox = new SearchActionPlayerLabelBox(
                VM,
                Labels.GetLabel("TagActionDialog_MergedSearchActionsPlayersLabels"),
                Brush.Parse("#2A2A2D"),
                selectedItem => _ = AddActionFromTaggingPanel(selectedItem),
                () => onEscapeClose?.Invoke());
            searchBox[Grid.ColumnProperty] = 0;
            searchBoxOut = searchBox;

            var searchIcon = new ImageControl
            {
                Source = "MagnifierToolIcon|OnceColor-GreyMediumLight",
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            searchIcon[Grid.ColumnProperty] = 1;

            // The search box fills the star column, and the magnifier icon sits in the auto column
            // to its right.
            var searchRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*, Auto")
            };
            searchRow.Children.Add(searchBox);
            searchRow.Children.Add(searchIcon);

            // A fixed 320x34 rounded border holds the search row, left-aligned in the bar's single
            // column.
            var searchContainer = new Border
            {
                [Grid.ColumnProperty] = 0,
                Height = 34,
                Width = 320,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent,
                BorderBrush = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyInputBackground"),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(7),
                Child = searchRow
            };
            grid.Children.Add(searchContainer);

            // Reads the text when called, not when created, so a new action name gets whatever was
            // typed last.
            pullNewName = () => searchBox.SearchTextBox.Text;
            // Bound to the search text box's Text: the button is half transparent (0.5) while the
            // text is null or empty and fully opaque (1) otherwise.
            addButtonOpacityBinding = new Binding(nameof(searchBox.Text))
            {
                Source = searchBox.SearchTextBox,
                Converter = new FuncValueConverter<string, double>(text =>
                {
                    return string.IsNullOrEmpty(text) ? 0.5 : 1;
                })
            };

            return grid;
        }

        /// <summary>
        /// Acts only when an analysis with a nonempty configuration id is loaded; playback is
        /// paused before the dialog and is not resumed here.
        /// </summary>
        private async void ReplaceActionConfiguration_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is LiveAnalysisViewModel viewModel &&
                viewModel.VideoAnalysis is not null &&
                !string.IsNullOrEmpty(viewModel.VideoAnalysis.ActionConfigurationId))
            {
                //pause
                if (viewModel.VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
                    viewModel.VideoPlayer.Pause();

                var replaceActionConfigurationDialogViewModel = new Dialogs.ReplaceAnalysisConfiguration.ReplaceAnalysisConfigurationDialogViewModel(viewModel);
                await VideoAnalyserApplication.DialogService.ShowReplaceActionConfigurationDialog(replaceActionConfigurationDialogViewModel);
            }
        }

        /// <summary>
        /// Skipped for passthrough players and when the analysis has no video path.
        /// </summary>
        private async void ReplaceVideoFile_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not LiveAnalysisViewModel vm || vm.VideoAnalysis is null ||
                string.IsNullOrEmpty(vm.VideoAnalysis.VideoFilePath) || vm.VideoPlayer.IsPassthroughPlayer)
                return;

            if (vm.VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
                vm.VideoPlayer.Pause();

            var dialog = new Dialogs.ReplaceVideoSource.ReplaceVideoSourceDialog(
                vm.VideoAnalysis.VideoFilePath,
                async newPath =>
                {
                    // The callback tears down the hover preview first, then stores and saves the
                    // new path. It detaches the player control before the new file opens and
                    // reattaches it only after OpenVideo completes, then runs initialization for
                    // the new source.
                    CleanupHoverPlayer();
                    vm.VideoAnalysis.VideoFilePath = newPath;
                    vm.SaveChanges();
                    vm.VideoPlayerControl.Detach();
                    vm.PrepareForNewSource();
                    await vm.VideoPlayer.OpenVideo(vm.VideoAnalysis.VideoFilePath);
                    vm.AttachVideoPlayer();
                    vm.OnPlayerInitialized();
                });

            VideoAnalyserApplication.DialogService.ShowDialog(dialog);
        }

        /// <summary>
        /// Stops the hover preview. The field is cleared before anything is closed, and the token
        /// is cancelled and disposed. The shared hover state is reset under _hoverLock, so code
        /// reading it under that lock sees a stopped preview with no bitmap or fraction. A repeated
        /// call finds no player or token and only resets those values.
        /// </summary>
        private void CleanupHoverPlayer()
        {
            var player = _hoverPlayer;
            _hoverPlayer = null;
            _hoverCts?.Cancel();
            _hoverCts?.Dispose();
            _hoverCts = null;
            using (_hoverLock.EnterScope())
            {
                _hoverStopped = true;
                _hoverBitmap = null;
                _hoverFraction = null;
            }
            if (player is not null)
            {
                // The frame callback is removed before Close, so the closing player holds no
                // callback into this view.
                player.OnNewFrame = null;
                player.Close();
            }
        }

        /// <summary>
        /// The hover player is released whenever the view leaves the visual tree, after the base
        /// handler has run.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            CleanupHoverPlayer();
        }

        /// <summary>
        /// Canvas width at the last offset update; each width change shifts the panel group by the
        /// difference.
        /// </summary>
        private float _recordingPanelsLastCanvasWidth;

        /// <summary>
        /// Per-frame overlay: it positions the recording rows, then draws them, the playing
        /// action's timer along the bottom and the latency label at the top left. time is the
        /// playback position in seconds.
        /// </summary>
        private void RenderOnFrame(SKCanvas canvas, SKRect rect, double time)
        {
            if (canvas is null)
                return;

            float canvasWidth = canvas.LocalClipBounds.Width;
            // The group offset is computed on the first frame with a nonzero width, and moves with
            // the right edge whenever the width changes. For example, a width of 1920 gives
            // 1920 - 370 - 4 - 40 = 1506. Rows then start at x = 40 + 1506 = 1546, and the
            // 350-wide panel ends at 1896.
            if (_recordingPanelsOffsetInitialized && canvasWidth != _recordingPanelsLastCanvasWidth && canvasWidth > 0)
            {
                // A resize moves the group by the width change, clamped at -36 so rows never start
                // left of x = 4 (40 - 36); for example, 1506 after a shrink from 1920 to 1280
                // becomes 866.
                _recordingPanelsGroupOffsetX = Math.Max(-36f, _recordingPanelsGroupOffsetX + canvasWidth - _recordingPanelsLastCanvasWidth);
                _recordingPanelsLastCanvasWidth = canvasWidth;
            }
            // Runs once, on the first frame with a nonzero width; a zero-width canvas skips both
            // blocks and keeps the old offset.
            if (!_recordingPanelsOffsetInitialized && canvasWidth > 0)
            {
                // Use fixed panel width so recording rows stay on the left even before ActionsPanel layout completes.
                const float recordingPanelWidth = 370f;
                const float recordingPanelsRightInset = 4f;
                const float recordingPanelLeftPadding = 40f;

                _recordingPanelsGroupOffsetX = canvasWidth - recordingPanelWidth - recordingPanelsRightInset - recordingPanelLeftPadding;
                _recordingPanelsGroupOffsetY = 0f;
                _recordingPanelsLastCanvasWidth = canvasWidth;
                _recordingPanelsOffsetInitialized = true;
            }

            // Pulsing alpha of 190 plus 60 times the sine of the tick count, so it swings between
            // 130 and 250 and always fits a byte. The period is about 1.57 seconds (2π / 0.004 per
            // millisecond).
            byte alpha = (byte)(190d + (60d * Math.Sin(0.004 * Environment.TickCount)));

            // Snapshot of the recording actions, so the count used for the first and last row
            // stays fixed during the loop.
            var nowRecordingActions = VM.NowRecordingActions.ToArray();

            float offX = _recordingPanelsGroupOffsetX;
            float offY = _recordingPanelsGroupOffsetY;

            const float cornerRadius = 9f;
            var roundCorners = new SKPoint(cornerRadius, cornerRadius);
            var sharpCorners = new SKPoint(0, 0);

            for (int i = 0; i < nowRecordingActions.Length; i++)
            {
                var vamv = nowRecordingActions[i];
                // Corners go in TL, TR, BR, BL order. The first row rounds its top and the last
                // row its bottom, so stacked rows read as one panel and a single row is rounded on
                // all four corners.
                var cornerList = new[]
                {
                    i == 0 ? roundCorners : sharpCorners,
                    i == 0 ? roundCorners : sharpCorners,
                    i == nowRecordingActions.Length - 1 ? roundCorners : sharpCorners,
                    i == nowRecordingActions.Length - 1 ? roundCorners : sharpCorners
                };

                // Rows start 40 right of the group offset and 35 down, each one
                // RecordingPanelPitch below the previous; lastPointerLocation drives the hover
                // colours.
                DrawReccordingUI(vamv, canvas, 40f + offX, 35f + i * RecordingPanelPitch + offY, alpha, cornerList, lastPointerLocation);
            }

            // Countdown for the playing action, with times in seconds. For example, StartTime
            // 75.4, EndTime 90 and time 80.3 give "1:15 - 1:30, -9 sec.", since the remaining 9.7
            // seconds are truncated.
            if (VM.CurrentVideoAction is not null && VM.CurrentVideoAction.IsPlaying)
            {
                var startTimeSpan = TimeSpan.FromSeconds(VM.CurrentVideoAction.StartTime);
                var endTimeSpan = TimeSpan.FromSeconds(VM.CurrentVideoAction.EndTime);
                double startMinutes = Math.Truncate(startTimeSpan.TotalMinutes);
                double startSeconds = startTimeSpan.Seconds;
                double endMinutes = Math.Truncate(endTimeSpan.TotalMinutes);
                double endSeconds = endTimeSpan.Seconds;
                double timerSeconds = Math.Truncate(VM.CurrentVideoAction.EndTime - time);
                // Once less than one whole second remains, the truncated value is 0 and an empty
                // string is drawn.
                string text = timerSeconds <= 0.0001
                    ? string.Empty
                    : $"{VM.CurrentVideoAction.ActionName} {startMinutes}:{startSeconds} - {endMinutes}:{endSeconds}, -{timerSeconds} sec.";

                // Display the text in one line
                using (var paint = new SKPaint
                {
                    Color = new SKColor(255, 255, 255),
                    TextSize = 30f,
                    FakeBoldText = true
                })
                {
                    // The baseline sits 32 above the bottom of the clip bounds.
                    canvas.DrawText(text, 32f, canvas.LocalClipBounds.Height - 32f, paint);
                }
            }

            // Latency label: time minus the source player's last frame time. Within half a second
            // it shows LIVE; otherwise the TimeSpan is cut at the fraction, so 3.25 becomes
            // 00:00:03 and -3.25 becomes -00:00:03.
            var player = VM.Session?.SourcePlayer;
            if (player is not null)
            {
                var time2 = time - player.LastFrameTime; 
                var text = Math.Abs(time2) > 0.5 ? TimeSpan.FromSeconds(time2).ToString().Split(".")[0] : "LIVE";
                // latencyOverlayTextPaint is reused across frames, and only its colour changes,
                // pulsing with the same alpha as the recording icon.
                latencyOverlayTextPaint.Color = new SKColor(255, 0, 0, alpha);
                canvas.DrawText(text, 32f, 48f, latencyOverlayTextPaint);
            }
        }

        /// <summary>
        /// Draws a recording action row (accept + good, bad, favorite, settings, delete, checkmark) via SkiaSharp.
        /// Hit rects are set on the passed <see cref="VideoActionViewModel"/> (canvas-local, same space as pointer in pointerLocation).
        /// Must run on the UI thread.
        /// </summary>
        /// <param name="vamv">Row view model (names, times, flags).</param>
        /// <param name="canvas">Target canvas (same surface used every frame).</param>
        /// <param name="offX">Horizontal layout offset in canvas units.</param>
        /// <param name="offY">Vertical layout offset in canvas units.</param>
        /// <param name="alpha">0–255: alpha of the recording icon.</param>
        /// <param name="cornerRadiusList">Four corners (TL, TR, BR, BL) for the rounded backing panel.</param>
        /// <param name="pointerLocation">Pointer in same coordinates as rects (canvas-local).</param>
        public static void DrawReccordingUI(VideoActionViewModel vamv, SKCanvas canvas, float offX, float offY, byte alpha, SKPoint[] cornerRadiusList, (double X, double Y) pointerLocation)
        {
            // Everything below is drawn relative to offX and offY; this Save pairs with the
            // Restore at the end.
            canvas.Save();
            canvas.Translate(offX, offY);

            const byte bgAlpha = 170;

            var nameToDisplay = vamv.GetActionShortName(15);
            var startTimeRaw = TimeSpan.FromSeconds(vamv.StartTime).ToString(@"hh\:mm\:ss");

            // Row layout in canvas units: a 350 by 36 panel whose last 128 units hold six 20-wide
            // icon slots at x = 222, 242, 262, 282, 302 and 322.
            float panelWidth = 350f;
            float rowHeight = 36f;
            float nameTextSize = 15f;
            float smallSpacing = 8f;
            float textRegionWidth = 128f;
            const float buttonSize = 20f;

            float taggingWindowIconsStartX = panelWidth - textRegionWidth;
            float accViewOffset = 2f;

            #region Text Painter
            var textPaint = new SKPaint
            {
                Color = SKColors.White,
                Style = SKPaintStyle.Fill,
                TextSize = nameTextSize,
                IsAntialias = true
            };
            #endregion

            #region Background Painter
            var backgroundPaint = new SKPaint
            {
                Color = SKColor.Parse("#272829").WithAlpha(bgAlpha),
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };
            #endregion

            // The row's vertical centre is 18; text baselines sit 5 below it (15 / 3), so glyphs
            // appear centred.
            float middlePointTextRegion = 0f + rowHeight / 2f;

            float textSpacingFromStart = 10f;
            float textVerticalNudge = nameTextSize / 3f;

            var startTimeTextWidth = textPaint.MeasureText(startTimeRaw);
            // Room left for the name is 350 - 16 - 128 - start time width - 20 - 10, so a start
            // time 60 wide leaves 116.
            var nameWidthLimit = panelWidth - smallSpacing * 2 - textRegionWidth - startTimeTextWidth - buttonSize - textSpacingFromStart;

            //ensure text fits inside
            if (textPaint.MeasureText(nameToDisplay) > nameWidthLimit)
            {
                // A name that is too long is cut to the widest prefix that fits with an ellipsis
                // appended; when not even the ellipsis fits, only the ellipsis is shown.
                var endingText = "...";
                var endingTextWidth = textPaint.MeasureText(endingText);

                var cutoffX = nameWidthLimit - endingTextWidth; //subtract width of dedicated space at the end "..."
                if (cutoffX <= 0f)
                {
                    nameToDisplay = endingText;
                }
                else
                {
                    // Adds characters while the running width stays within cutoffX; with a cutoff
                    // of 50 and characters 10 wide, five fit and cutIndex ends at 5.
                    var cutIndex = 0;
                    var accumulatedWidth = 0f;
                    foreach (var ch in nameToDisplay)
                    {
                        var charWidth = textPaint.MeasureText(ch.ToString());
                        if (accumulatedWidth + charWidth > cutoffX)
                            break;
                        accumulatedWidth += charWidth;
                        cutIndex++;
                    }
                    nameToDisplay = nameToDisplay[..cutIndex] + endingText;
                }
            }

            //render background
            var bgRect = new SKRect(0, 0, 0 + panelWidth, 0 + rowHeight);
            // Rounded background using the per-corner radii chosen by the caller.
            var bgRRect = new SKRoundRect(bgRect);
            bgRRect.SetRectRadii(bgRect, cornerRadiusList);
            var bgPath = new SKPath();
            bgPath.AddRoundRect(bgRRect);
            canvas.DrawPath(bgPath, backgroundPaint);

            //render rec. icon
            DrawToggleIcon(
                false, //recording button - no check state
                "AnonRecordingButtonIcon",
                "AnonRecordingButtonIcon",
                16,
                SKColor.Parse("#EC2310").WithAlpha(alpha),
                SKColor.Parse("#EC2310").WithAlpha(alpha),
                SKColor.Parse("#F1402F").WithAlpha(alpha),
                SKColor.Parse("#F1402F").WithAlpha(alpha),
                pointerLocation,
                canvas,
                6, //x lokacija u polju
                buttonSize,
                middlePointTextRegion,
                offX,
                offY,
                accViewOffset,
                out var acceptRect,
                true,
                17.875f
            );
            // The recording icon's rectangle is stored as AcceptRect; the icon sits in a 20-wide
            // slot at x = 6 and is scaled by 16 / 17.875, about 0.9.
            vamv.AcceptRect = acceptRect;

            canvas.DrawText(nameToDisplay, buttonSize + smallSpacing, middlePointTextRegion + textVerticalNudge, textPaint);
            // The start time ends at x = 214, 8 short of the icon region at 222.
            canvas.DrawText(startTimeRaw, panelWidth - startTimeTextWidth - smallSpacing - textRegionWidth, middlePointTextRegion + textVerticalNudge, textPaint);

            // Good, bad and favourite switch to the fill icon and coloured fill when their flag is
            // set; their scale is 14 / 17.875, about 0.78.
            DrawToggleIcon(
                vamv.IsGood,
                "ThumbsUpFillIcon",
                "ThumbsUpOutlineIcon",
                14,
                SKColor.Parse("#4CAF50").WithAlpha(bgAlpha),
                SKColor.Parse("#A6ABAE").WithAlpha(bgAlpha),
                SKColor.Parse("#88CC8B").WithAlpha(bgAlpha),
                SKColors.White.WithAlpha(bgAlpha),
                pointerLocation,
                canvas,
                taggingWindowIconsStartX,
                buttonSize,
                middlePointTextRegion,
                offX,
                offY,
                accViewOffset,
                out var goodRect
            );
            vamv.GoodRect = goodRect;

            DrawToggleIcon(
                vamv.IsBad,
                "ThumbsDownFillIcon",
                "ThumbsDownOutlineIcon",
                14,
                SKColor.Parse("#EC2310").WithAlpha(bgAlpha),
                SKColor.Parse("#A6ABAE").WithAlpha(bgAlpha),
                SKColor.Parse("#F1402F").WithAlpha(bgAlpha),
                SKColors.White.WithAlpha(bgAlpha),
                pointerLocation,
                canvas,
                taggingWindowIconsStartX + (buttonSize),
                buttonSize,
                middlePointTextRegion,
                offX,
                offY,
                accViewOffset,
                out var badRect
            );
            vamv.BadRect = badRect;

            DrawToggleIcon(
                vamv.IsFavorite,
                "FavoritesFillIcon",
                "FavoritesOutlineIcon",
                14,
                SKColor.Parse("#FFC124").WithAlpha(bgAlpha),
                SKColor.Parse("#A6ABAE").WithAlpha(bgAlpha),
                SKColor.Parse("#FFD569").WithAlpha(bgAlpha),
                SKColors.White.WithAlpha(bgAlpha),
                pointerLocation,
                canvas,
                taggingWindowIconsStartX + (buttonSize * 2),
                buttonSize,
                middlePointTextRegion,
                offX,
                offY,
                accViewOffset,
                out var favoriteRect);
            vamv.FavoriteRect = favoriteRect;

            // Settings, delete and checkmark are always drawn unchecked, so only their unchecked
            // and unchecked-hover colours are used.
            DrawToggleIcon(
                false,
                "PopupIcon",
                "PopupIcon",
                14,
                SKColors.White.WithAlpha(bgAlpha),
                SKColor.Parse("#A6ABAE").WithAlpha(bgAlpha),
                SKColors.White.WithAlpha(bgAlpha),
                SKColors.White.WithAlpha(bgAlpha),
                pointerLocation,
                canvas,
                taggingWindowIconsStartX + (buttonSize * 3),
                buttonSize,
                middlePointTextRegion,
                offX,
                offY,
                accViewOffset,
                out var settingsRect
            );
            vamv.SettingsRect = settingsRect;

            DrawToggleIcon(
                false,
                "DeleteDrawingIcon",
                "DeleteDrawingIcon",
                14,
                SKColors.White.WithAlpha(bgAlpha),
                SKColor.Parse("#A6ABAE").WithAlpha(bgAlpha),
                SKColors.White.WithAlpha(bgAlpha),
                SKColors.White.WithAlpha(bgAlpha),
                pointerLocation,
                canvas,
                taggingWindowIconsStartX + (buttonSize * 4),
                buttonSize,
                middlePointTextRegion,
                offX,
                offY,
                accViewOffset,
                out var deleteRect);
            vamv.DeleteRect = deleteRect;

            // The checkmark uses 64 as its reference size, so its path is scaled by 14 / 64, about
            // 0.22.
            DrawToggleIcon(
                false,
                "Checkmark",
                "Checkmark",
                14,
                SKColors.White.WithAlpha(bgAlpha),
                SKColor.Parse("#A6ABAE").WithAlpha(bgAlpha),
                SKColors.White.WithAlpha(bgAlpha),
                SKColors.White.WithAlpha(bgAlpha),
                pointerLocation,
                canvas,
                taggingWindowIconsStartX + (buttonSize * 5),
                buttonSize,
                middlePointTextRegion,
                offX,
                offY,
                accViewOffset,
                out var checkmarkRect,
                false,
                64f
            );
            vamv.CheckmarkRect = checkmarkRect;

            canvas.Restore();
        }

        /// <summary>
        /// Draws one toggle icon (e.g. accept, good, bad) and writes its hit rectangle in canvas-local coordinates.
        /// Must run on the UI thread (SKPaint / Skia rendering).
        /// </summary>
        /// <param name="isChecked">When true uses <paramref name="fillIconName"/>; else outline icon.</param>
        /// <param name="fillIconName">Icon name key for checked / accept geometry.</param>
        /// <param name="outlineIconName">Icon name key when unchecked.</param>
        /// <param name="iconSize">Target square size after scaling.</param>
        /// <param name="checkedColor">Fill when checked and pointer outside rect.</param>
        /// <param name="uncheckedColor">Fill when unchecked and pointer outside rect.</param>
        /// <param name="checkedHoverColor">Fill when checked and pointer inside inflated rect.</param>
        /// <param name="uncheckedHoverColor">Fill when unchecked and pointer inside inflated rect.</param>
        /// <param name="pointerLocation">Pointer in canvas-local space (same as rect).</param>
        /// <param name="canvas">Target surface.</param>
        /// <param name="slotX">Left X of the cell where the icon is centered horizontally.</param>
        /// <param name="slotWidth">Usable width for horizontal centering.</param>
        /// <param name="middlePoint">Vertical center line of the icon slot.</param>
        /// <param name="offX">Layout X added to hit rect for hit testing.</param>
        /// <param name="offY">Layout Y added to hit rect for hit testing.</param>
        /// <param name="padding">Extra inset around tight bounds for <paramref name="rect"/>.</param>
        /// <param name="rect">Output hit rect: left, top, right, bottom.</param>
        /// <param name="isRecordButton">Shifts geometry for the recording dot icon only.</param>
        /// <param name="iconDefaultSize">Reference size paired with <paramref name="iconSize"/> for scale.</param>
        internal static void DrawToggleIcon(bool isChecked, string fillIconName, string outlineIconName, float iconSize, SKColor checkedColor, SKColor uncheckedColor, SKColor checkedHoverColor, SKColor uncheckedHoverColor, (double X, double Y) pointerLocation, SKCanvas canvas, float slotX, float slotWidth, float middlePoint, float offX, float offY, float padding, out (float left, float top, float right, float bottom) rect, bool isRecordButton = false, float iconDefaultSize = 17.875f)
        {
            // Path data is looked up by icon name, shifted left by 2 (and up by 2 unless it is the
            // record button), then scaled by iconSize / iconDefaultSize.
            using var iconPath = SKPath.ParseSvgPathData(Once.VideoAnalyser.UI.Controls.StringToIImageResolver.GetIconDrawingPath(isChecked ? fillIconName : outlineIconName));
            if (!isRecordButton)
            {
                var offsetMatrix = SKMatrix.CreateTranslation(-2, -2);
                iconPath.Transform(offsetMatrix);
            }
            else
            {
                var offsetMatrix = SKMatrix.CreateTranslation(-2, 0);
                iconPath.Transform(offsetMatrix);
            }
            var scale = iconSize / iconDefaultSize;
            var scaleMatrix = SKMatrix.CreateScale(scale, scale);
            iconPath.Transform(scaleMatrix);
            // Centred horizontally in the slot and vertically on middlePoint, using the scaled
            // path bounds.
            var iconX = slotX + (slotWidth - iconPath.Bounds.Width) / 2;
            var iconY = middlePoint - iconPath.Bounds.Height / 2;


            using var offsetIconPath = new SKPath();
            offsetIconPath.AddPath(iconPath, iconX, iconY);
            // The canvas is translated by offX and offY, so adding them puts the rectangle in
            // untranslated canvas coordinates like the pointer. Padding widens it on each side; a
            // padding of 2 turns a 14-wide icon into an 18-wide rectangle.
            rect = (left: iconX - padding + offX, top: iconY - padding + offY, right: iconX + offsetIconPath.Bounds.Width + padding + offX, bottom: iconY + offsetIconPath.Bounds.Height + padding + offY);

            // The comparisons are strict, so a pointer exactly on an edge counts as outside and
            // gets the normal colour.
            if (rect.left < pointerLocation.X && pointerLocation.X < rect.right && rect.top < pointerLocation.Y && pointerLocation.Y < rect.bottom)
            {
                //hovered
                var color = isChecked ? checkedHoverColor : uncheckedHoverColor;
                using var paint = new SKPaint { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true };
                canvas.DrawPath(offsetIconPath, paint);
            }
            else
            {
                var color = isChecked ? checkedColor : uncheckedColor;
                using var paint = new SKPaint { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true };
                canvas.DrawPath(offsetIconPath, paint);
            }
        }
    }
}

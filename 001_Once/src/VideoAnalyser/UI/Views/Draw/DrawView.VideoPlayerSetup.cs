/*
 * Connects a drawing view's controls to its view model. Each decoded video frame is sent to the
 * canvas, starts player detection on a background task and refreshes the field-mapping control.
 * Range sliders follow the current video action and the scissors edit mode. Timeline markers built
 * from the document's drawing starts, empty pauses and field-mapping times feed the player
 * slider's marker list and its seek snapping. SetupVideoPlayer registers handlers and delegates on
 * the view model, vm.DCC and the slider controls, and stores a CompositeDisposable on the view
 * model that detaches the sliders, clears those delegates and cleans up the canvas before closing.
 * The remaining methods build a hover-highlighted menu item template, bind tool category buttons
 * to the selected category, switch between the drawing, actions and empty sidebar pages, and keep
 * sidebar tab titles showing counts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Draw.Controls;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using ReactiveUI;
using SkiaSharp;
using VideoAnalyserApp = Once.VideoAnalyser.Infrastructure.AppEditions.VideoAnalyserApplication;

namespace Once.VideoAnalyser.UI.Views.Draw;

public partial class DrawView : UserControl
{
    /// <summary>
    /// Expects vm.DCC and canvasControl to be set when called, because both are dereferenced here
    /// without null checks. The delegates that can run after closing reach vm.DCC through "?.",
    /// since the closing cleanup sets it to null.
    /// </summary>
    private void SetupVideoPlayer(DrawViewModel vm)
    {
        vm.VideoPlayer.OnPixelsRefreshed += (_, frame) =>
        {
            (SKBitmap bitmap, double time) = frame;

            void updateVideoFrame()
            {
                // The canvas is told the video is not playing while the edit-action panel is
                // shown, even if the player itself is playing.
                var isPlaying = vm.VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING && vm.IsEditVideoActionVisible == false;

                canvasControl?.UpdateVideoFrame(bitmap, time, isPlaying, vm.VideoPlayer.GetFramerate());
            }

            // OnPixelsRefreshed can be raised off the UI thread. The frame is drawn inline only when
            // already on the UI thread; otherwise it is queued without waiting, so it may be drawn
            // after this handler has returned.
            if (Dispatcher.UIThread.CheckAccess())
            {
                updateVideoFrame();
            }
            else
            {
                Dispatcher.UIThread.InvokeAsync(updateVideoFrame);
            }

            // Detection gets only a playing flag and reads the frame state from the canvas itself.
            // The task is started once per frame and never awaited, so detection for one frame can
            // still be running when the next frame arrives.
            Action action = () => canvasControl.DetectPlayers(vm.VideoPlayer?.GetCurrentState() == VideoPlayerState.PLAYING);

            // Passed to the field-mapping control as its close callback. It clears the
            // field-mapping flag and closes the dialog with a null result.
            Action closeDialog = () =>
            {
                vm.IsFieldMappingActive = false;
                VideoAnalyserApp.DialogService.CloseDialog(null);
            };

            _ = Task.Run(action);

            // This call is not marshalled, so it runs on whichever thread raised OnPixelsRefreshed.
            VideoActionViewModel currentAction = vm.CurrentVideoAction;
            if (currentAction != null)
            {
                // Refreshed only when a video action is current. It receives the frame time, that
                // action's field mapper, the close callback, a no-op second callback and the raw
                // frame bitmap.
                fieldMappingToTerrainControl.Refresh(time, currentAction.FieldMapper, closeDialog, () => { }, bitmap);
            }
        };

        SimpleActionRangeSlider.Log = message => vm.Logger.LogInfo("[SimpleRangeSliderControl] " + message);

        // Start and end times are passed as getters, so the slider reads the current action's
        // range every time it needs it instead of keeping a copy.
        vm.OnVideoPlayerReady = () =>
        {
            VideoPlayerSliderControl.Attach(vm.VideoPlayer.GetNorneviaVideoPlayer(), () => vm.CurrentVideoStartTime, () => vm.CurrentVideoEndTime);
        };

        // Installs getter/setter pairs that capture this particular clip. With a null clip, both
        // times read as 0 and writes are dropped. It runs both when editing opens and when the
        // current action changes, so the slider always edits the action that is current at that
        // moment.
        Action<VideoActionViewModel> setupRangeSlider = clip =>
        {
            SimpleActionRangeSlider.StartTimeWrapper = (() => clip == null ? 0 : clip.StartTime, time =>
            {
                if (clip != null)
                {
                    clip.StartTime = time;
                }
            });

            SimpleActionRangeSlider.EndTimeWrapper = (() => clip == null ? 0 : clip.EndTime, time =>
            {
                if (clip != null)
                {
                    clip.EndTime = time;
                }
            });
        };

        vm.IsEditVideoActionVisibleChanged += (_, _) =>
        {
            if (!vm.IsEditVideoActionVisible)
            {
                // Captured before End is called, so the snap callback works on the action being
                // edited at close time, not on whatever action is current when the callback runs.
                VideoActionViewModel closing = vm.CurrentVideoAction;

                SimpleActionRangeSlider.End(() =>
                {
                    vm.ScissorsSnapped(closing);
                });

                // Called straight after End returns. Whether ScissorsSnapped has already run at
                // that point depends on when End invokes its callback.
                vm.ScissorsClosed();
            }
            else
            {
                canvasControl?.ScissorsOpened();

                VideoActionViewModel clip = vm.CurrentVideoAction;
                setupRangeSlider(clip);

                if (clip != null)
                {
                    // With no clip the null-safe wrappers are still installed, but the slider is
                    // not started.
                    SimpleActionRangeSlider.Start(clip.VideoFilepath);
                }
            }
        };

        // Rebinds the range slider whenever the action changes, whether or not the edit panel is
        // open.
        vm.CurrentVideoActionChanged += (_, _) =>
        {
            VideoActionViewModel clip = vm.CurrentVideoAction;

            setupRangeSlider(clip);

            if (clip != null)
            {
                SimpleActionRangeSlider.Start(clip.VideoFilepath);
            }
        };

        vm.EnableHotkeysEvent += (sender, ee) => EnableHotkeys();
        vm.DisableHotkeysEvent += (sender, ee) => DisableHotkeys();

        // Replaces any earlier disposable. vm.DCC's delegates are cleared before vm.DCC itself is
        // set to null, and the canvas event handlers are removed before
        // DrawingCanvasControl_CleanUp runs.
        vm.DisposableBeforeClosing = new CompositeDisposable()
        {
            Disposable.Create(() =>
            {
                SimpleActionRangeSlider.Stop();
                CleanupHoverPlayer();

                VideoPlayerSliderControl.Detach();
                VideoPlayerSliderControl.MarkerClick = null;
                VideoPlayerSliderControl.SnapTime = null;

                vm.DCC.InvalidateVisualForTimeSliders = null;
                RemoveBasicTimeline();

                canvasControl.DocumentChangedNew -= vm.OnNativeDocumentChanged;
                canvasControl.ShowTrackingProgress = null;
                canvasControl.SymbolsTimelinePlaceChanged -= OnSymbolsTimelinePlaceChanged;
                canvasControl.DrawingCanvasControl_CleanUp();
                timelineDockHost.IsVisible = false;
                timelineDockButton.IsChecked = false;
                vm.DCC = null;
                vm.OnVideoPlayerReady = null;
            }),
        };

        // Only the slider currently shown is invalidated: the player slider when
        // IsVideoSliderVisible is true, otherwise the action range slider. The basic timeline is
        // refreshed if one exists.
        vm.DCC.InvalidateVisualForTimeSliders = () =>
        {
            if (vm.IsVideoSliderVisible)
            {
                VideoPlayerSliderControl.InvalidateVisual();
            }
            else
            {
                SimpleActionRangeSlider.InvalidateVisual();
            }

            basicTimeline?.Refresh();
        };

        // marker.Item1 is the marker's time. If the DCC can seek to a pause near that time,
        // nothing else happens. Otherwise the slider seek is ended, playback pauses and the player
        // jumps to the exact marker time.
        VideoPlayerSliderControl.MarkerClick = marker =>
        {
            if (vm.DCC?.SeekToPauseNear(marker.Item1) == true)
            {
                return;
            }

            vm.DCC?.PlayerSliderSeek(false);
            vm.VideoPlayer.Pause();
            vm.VideoPlayer.SetCurrentTime(marker.Item1);
        };

        vm.DCC.IsPlayerSliderPointerPressedRegistered = () => VideoPlayerSliderControl.IsPointerPressed;

        // Builds the time-sorted (time, label, colour) markers from three sources: drawing starts,
        // empty pauses that share no time with a drawing, and field-mapping times that match
        // neither (these are included only when fieldMappingDots is true). Times are merged by
        // exact double equality in hash sets, so 10.0 and 10.0000001 produce two markers. Every
        // caller here passes false, so a field-mapping time appears only inside a drawing or
        // empty-pause label.
        IEnumerable<(double Time, string Text, string Colour)> fieldMappingMarkers(bool fieldMappingDots)
        {
            if (vm.CurrentVideoAction == null) return Array.Empty<(double Time, string Text, string Colour)>();

            var fieldMappingTimestamps = vm.CurrentVideoAction.FieldMapper.TemporalPointMapper.MappedTimeValues.ToHashSet();

            IEnumerable<(double Time, int Statics, int Dynamics)> drawings = Array.Empty<(double Time, int Statics, int Dynamics)>();
            IEnumerable<double> emptyPauseTimes = Array.Empty<double>();
            PauseTimeline pauseTimeline = null;
            Guid openPause = Guid.Empty;

            // Without a DCC there are no drawings or pauses. With fieldMappingDots false, the
            // result is then empty.
            if (vm.DCC is { } dcc)
            {
                var (shapes, timeline) = dcc.DocumentNew();
                pauseTimeline = timeline;
                openPause = dcc.OpenPauseIdNow;
                drawings = DocumentMoments.Starts(shapes, timeline)
                    .Select(start => (start.Video, start.Statics, start.Dynamics));
                emptyPauseTimes = DocumentMoments.EmptyPauses(shapes, timeline);
            }

            HashSet<double> drawingTimes = drawings.Select(start => start.Time).ToHashSet();

            var drawingMarkers = drawings.Select(start =>
            {
                double time = start.Time;
                int statics = start.Statics;
                int dynamics = start.Dynamics;

                // Converts seconds to mm:ss. For example, 125.7 gives minutes 2 and seconds
                // floor(5.7) = 5, so "02:05". D2 pads to at least two digits, so times of 100
                // minutes or more show three minute digits.
                int minutes = (int)Math.Floor(time / 60);
                int seconds = (int)Math.Floor(time - 60 * minutes);
                string timeString = $"{minutes:D2}:{seconds:D2}";

                // Two statics and one dynamic give "drawings: 2 static, 1 dynamic". If a
                // field-mapping time equals this exact time, ", field mapping" is appended. With
                // zero statics and zero dynamics only "drawings: " remains.
                string text = "drawings: ";
                if (statics > 0)
                {
                    text += $"{statics} static";
                }

                if (statics > 0 && dynamics > 0)
                {
                    text += ", ";
                }

                if (dynamics > 0)
                {
                    text += $"{dynamics} dynamic";
                }

                if (fieldMappingTimestamps.Contains(time))
                {
                    text += ", field mapping";
                }

                string drawingText = $"{timeString} ({text})";
                // The colour depends on the counts, whether the time falls inside a pause
                // interval, and whether that interval is the pause currently open.
                var interval = pauseTimeline?.At(time);
                return (time, drawingText, BasicTimelineOverlay.MarkerColour(statics, dynamics, interval != null, interval != null && interval.Id == openPause));
            });

            // Duplicate empty-pause times collapse to one entry, and a time that already has a
            // drawing marker gets no empty-pause marker.
            var emptyPauseSet = emptyPauseTimes.Where(t => !drawingTimes.Contains(t)).ToHashSet();

            var sortedEmptyPauses = emptyPauseSet.Select(time =>
            {
                int minutes = (int)Math.Floor(time / 60);
                int seconds = (int)Math.Floor(time - 60 * minutes);
                string timeString = $"{minutes:D2}:{seconds:D2}";
                string emptyText = fieldMappingTimestamps.Contains(time) ? "empty pause, field mapping" : "empty pause";
                var interval = pauseTimeline?.At(time);
                bool isOpenInterval = interval != null && interval.Id == openPause;
                // Empty pauses are coloured as if they had zero drawings and were inside a pause;
                // only whether the pause is open changes the colour.
                return (time, $"{timeString} ({emptyText})", BasicTimelineOverlay.MarkerColour(0, 0, true, isOpenInterval));
            });

            var sortedFieldMapping = fieldMappingTimestamps
                .Where(t => fieldMappingDots && !drawingTimes.Contains(t) && !emptyPauseSet.Contains(t))
                .Select(time => (time, "field mapping", "#FFFF00"));

            // Sorted by time. Because the three sets exclude each other's times, ties can only
            // occur between drawing starts.
            return drawingMarkers.Concat(sortedEmptyPauses).Concat(sortedFieldMapping).OrderBy(entry => entry.Item1);
        }

        // Both delegates rebuild the marker list on every call instead of caching it, so they
        // reflect document changes made since the last call.
        vm.DCC.MarkersFuncNew = () => fieldMappingMarkers(false);

        VideoPlayerSliderControl.GetMarkers = () => fieldMappingMarkers(false);

        // Returns the time to seek to, or null for no snap. A snap target is chosen from the
        // marker times, given the raw time and the slider's min and max. When a DCC exists, the
        // target is then adjusted against the document's pause timeline.
        VideoPlayerSliderControl.SnapTime = raw =>
        {
            double[] snapTimes = fieldMappingMarkers(false).Select(marker => marker.Time).ToArray();

            if (BasicTimelineOverlay.SeekSnapTarget(snapTimes, raw, VideoPlayerSliderControl.MinTime, VideoPlayerSliderControl.MaxTime) is double target)
            {
                return vm.DCC is { } dcc ? BasicTimelineOverlay.SeekSnapTime(dcc.DocumentNew().Item2, target) : target;
            }
            return null;
        };
    }

    /// <summary>
    /// The template builds a root grid holding a rounded row (icon, header, chevron) and, for items
    /// that have children, a popup hosting them. Pointer enter and exit events swap the row's
    /// colours.
    /// </summary>
    private static FuncControlTemplate<MenuItem> CreateIconMenuItemTemplate(PlacementMode submenuSide)
    {
        return new FuncControlTemplate<MenuItem>((menuItem, scope) =>
        {
            IBrush highlightColor = GreenDarkColor;

            Grid root = new Grid
            {
                Background = Brushes.Transparent,
            };

            Border border = new Border
            {
                Name = "PART_LayoutRoot",
                Classes = { "rootBorder" },
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(9),
                Margin = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(10, 10, 10, 10),
                Cursor = new Cursor(StandardCursorType.Hand),
            };

            Grid content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*, Auto"),
                Background = Brushes.Transparent,
            };
            border.Child = content;

            // The icon is checked once, when the template is applied, so an icon set on the menu
            // item later is not shown by this template.
            if (menuItem.Icon != null)
            {
                content.Children.Add(new ContentPresenter
                {
                    Name = "PART_IconPresenter",
                    Content = menuItem.Icon,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                    [Grid.ColumnProperty] = 0,
                });
            }

            ContentPresenter label = new ContentPresenter
            {
                Name = "PART_HeaderPresenter",
                [!ContentPresenter.ContentProperty] = menuItem[!HeaderedSelectingItemsControl.HeaderProperty],
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = GreyLightColor,
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                [Grid.ColumnProperty] = 1,
            };
            content.Children.Add(label);

            ImageControl subMenuIndicator = null;
            Popup popup = null;

            // Whether a chevron and popup exist is also decided when the template is applied, from
            // the item count at that time.
            if (menuItem.Items != null && menuItem.Items.Count > 0)
            {
                subMenuIndicator = new ImageControl
                {
                    Name = "PART_ChevronPath",
                    Source = "RightArrowIcon|OnceColor-GreyLight",
                    Width = 12,
                    Height = 12,
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    [Grid.ColumnProperty] = 2,
                };
                content.Children.Add(subMenuIndicator);

                popup = new Popup
                {
                    Name = "PART_Popup",
                    Placement = submenuSide,
                    HorizontalOffset = submenuSide != PlacementMode.Right ? -15 : 15,
                    PlacementTarget = menuItem,
                    IsLightDismissEnabled = false,
                    WindowManagerAddShadowHint = false,
                    IsHitTestVisible = true,
                    [!Popup.IsOpenProperty] = new Binding("IsSelected")
                    {
                        Source = menuItem,
                        Mode = BindingMode.TwoWay,
                    },
                };
                root.Children.Add(popup);

                Border popupBorder = new Border
                {
                    Background = GreyDarkHeaderColor,
                    CornerRadius = new CornerRadius(21),
                    MaxWidth = 400,
                    MinWidth = 200,
                };
                popup.Child = popupBorder;

                ScrollViewer scroller = new ScrollViewer
                {
                    Classes = { "menuscroller" },
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Margin = new Thickness(10, 5, 10, 5),
                };
                popupBorder.Child = scroller;

                scroller.Content = new ItemsPresenter
                {
                    Name = "PART_ItemsPresenter",
                    Margin = new Thickness(0),
                };
            }

            menuItem.PointerEntered += (s, e) =>
            {
                // highlightColor was read when the template was built, so a later change to
                // GreenDarkColor does not affect items already templated.
                border.Background = highlightColor;
                label.Foreground = Brushes.White;
                if (subMenuIndicator != null)
                {
                    subMenuIndicator.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
                }
            };

            menuItem.PointerExited += (s, e) =>
            {
                border.Background = Brushes.Transparent;
                label.Foreground = GreyLightColor;
                if (subMenuIndicator != null)
                {
                    subMenuIndicator.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
                }
            };

            root.Children.Add(border);

            return root;
        });
    }

    /// <summary>
    /// Each category button is checked exactly when its dictionary key equals the selected
    /// category's name. Clicking any category button arms the time tool. The configuration popup
    /// anchors to the selected category's button, or to innerGrid when no category is selected or
    /// its name has no button.
    /// </summary>
    private void BindDrawingToolCategoryButtons(DrawViewModel vm, Popup configurationPopup, Dictionary<string, ToolbarToggleButtonControl> categoryButtons, Grid innerGrid)
    {
        Binding binding(string parameter)
        {
            return new Binding(nameof(vm.SelectedDrawingToolCategory))
            {
                Mode = BindingMode.OneWay,
                Converter = new FuncValueConverter<object, bool>(o =>
                {
                    return vm.SelectedDrawingToolCategory != null &&
                           vm.SelectedDrawingToolCategory.Name.Equals(parameter);
                }),
                ConverterParameter = parameter,
            };
        }

        void armTool()
        {
            canvasControl?.ArmTimeTool();
        }

        void updateConfigurationPopupTarget()
        {
            DrawingToolCategory category = vm?.SelectedDrawingToolCategory;

            if (category == null || !categoryButtons.TryGetValue(category.Name, out ToolbarToggleButtonControl button))
            {
                configurationPopup.PlacementTarget = innerGrid;
            }
            else
            {
                configurationPopup.PlacementTarget = button;
            }
        }

        foreach (var (name, button) in categoryButtons)
        {
            button[!ToolbarToggleButtonControl.IsCheckedProperty] = binding(name);
            button.Click = armTool;
        }

        // ObservableForProperty does not emit the current value by default, so the next line sets
        // the initial placement target.
        vm.ObservableForProperty(x => x.SelectedDrawingToolCategory).Subscribe(_ => updateConfigurationPopupTarget());
        updateConfigurationPopupTarget();
    }

    private void SetupDrawingAndActionsPages(StackPanel emptyPage, Panel drawingPage, Grid actionsPage, Button drawingSegment, Button actionsSegment, Border editorPanel, ScrollViewer emptyScroll)
    {
        // Bring-into-view requests whose target is outside emptyPage are marked handled and stop
        // here. Targets inside it, and targets that are not visuals, pass on unhandled.
        emptyPage?.AddHandler(RequestBringIntoViewEvent, (_, args) =>
        {
            var sender = args.TargetObject;

            if (sender is Visual visual)
            {
                if (emptyPage.IsVisualAncestorOf(visual))
                {
                    return;
                }

                args.Handled = true;
            }
        });

        void HideOrShowDrawingView(bool drawing)
        {
            // Read before drawingPage changes, so canvas sizes are reset only when the drawing
            // page becomes visible while the empty page is shown, and the two were not both
            // visible before.
            bool wasVisible = drawingPage.IsVisible && emptyPage.IsVisible;

            drawingPage.IsVisible = drawing;

            if (drawing && emptyPage.IsVisible && wasVisible == false)
            {
                canvasControl.ResetSizeAll();
            }

            // The pauses panel shows only while both the drawing page and the empty page are
            // visible.
            canvasControl.PausesAllPanel.IsVisible = drawing && emptyPage.IsVisible;

            actionsPage.IsVisible = !drawing;

            ApplyButtonStyle(drawingSegment, drawing);
            ApplyButtonStyle(actionsSegment, !drawing);
        }

        drawingSegment.Click += (s, e) => { HideOrShowDrawingView(drawing: true); };
        actionsSegment.Click += (s, e) => { HideOrShowDrawingView(drawing: false); };

        void updatePlaylistControls(bool shown)
        {
            editorPanel.IsVisible = shown;
            // The editor and the empty page are mutually exclusive. emptyPage is updated before
            // HideOrShowDrawingView reads it. Showing the editor therefore shows the drawing page
            // with the pauses panel hidden, and hiding it shows the actions page.
            emptyScroll.IsVisible = emptyPage.IsVisible = !shown;

            HideOrShowDrawingView(shown);
        }

        // A symbol selected on the canvas shows its editor, an empty selection the empty page.
        canvasControl.SelectionShownChanged += updatePlaylistControls;

        // Initial state: editor hidden, empty page shown, actions page shown.
        updatePlaylistControls(false);
    }

    private void SetupSidebarTabTitles(DrawViewModel vm, LabelControl actionsLabel, LabelControl playlistsLabel, TextBlock noPlaylists)
    {
        // A null FilteredActions counts as 0. Count() enumerates the sequence each time the title
        // is refreshed.
        void refreshActionsTabTitle() => actionsLabel.Text = TitleWithCount("DrawView_Sidebar_ActionsTab_Title", vm.FilteredActions?.Count() ?? 0);

        void refreshPlaylistsTabTitle()
        {
            int playlistCount = vm.ActionPlaylists?.Count ?? 0;
            playlistsLabel.Text = TitleWithCount("DrawView_Sidebar_PlaylistTab_Title", playlistCount);
            noPlaylists.IsVisible = playlistCount == 0;
        }

        void playlistCountChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            refreshPlaylistsTabTitle();
        }

        vm.ObservableForProperty(x => x.FilteredActions).Subscribe(_ => refreshActionsTabTitle());

        // When ActionPlaylists is replaced, the new collection's changes are also listened to, and
        // the title is refreshed even if the new value is null.
        vm.ObservableForProperty(x => x.ActionPlaylists).Subscribe(change =>
        {
            if (change.Value != null)
            {
                change.Value.CollectionChanged += playlistCountChanged;
            }

            refreshPlaylistsTabTitle();
        });

        // The collection present at setup is subscribed here because ObservableForProperty does
        // not report the initial value.
        if (vm.ActionPlaylists != null)
        {
            vm.ActionPlaylists.CollectionChanged += playlistCountChanged;
        }

        refreshActionsTabTitle();
        refreshPlaylistsTabTitle();
    }
}

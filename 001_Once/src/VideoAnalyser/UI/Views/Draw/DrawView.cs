/*
 * Builds the drawing and video-analysis view in code and connects it to a DrawViewModel. The
 * constructor makes sure a view model exists, builds the grid layout (toolbar, media area, sidebar
 * splitter, divider, sidebar tabs and modal panel), and only then hooks Initialized, so
 * DrawView_Initialized always finds the controls it hands to the view model. That handler moves
 * the canvas control's event wiring onto this view, feeds action markers and snapping rules to the
 * two time sliders, and ties hotkey enabling and disabling to view-model events. Hotkeys are
 * KeyBinding objects gathered in the keyBindings list, which EnableHotkeys rebuilds from scratch
 * and DisableHotkeys empties. Static template factories build the context menu and its items,
 * including hover emphasis, dwell-opened submenus and closing the menu on press.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Nornevia;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs.ReplaceVideoSource;
using Once.VideoAnalyser.UI.Views.Draw.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Views.Draw
{
    public partial class DrawView : UserControl
    {
        /// <summary>
        /// Seconds between autosave ticks. The constructor passes it to autosaveTimer, so a value
        /// of 20 gives one AutosaveTimer_Tick every 20 seconds while that timer runs.
        /// </summary>
        private const double AUTO_SAVE_INTERVAL = 20;

        // --- DrawView brushes from theme resources ---
        private static IBrush GreyColor => Application.Current?.FindResource("OnceColor-Grey") as SolidColorBrush;
        /// <summary>
        /// Each of these brushes is looked up again on every access. It is null when there is no
        /// current application, when the key is missing, or when the resource is not a
        /// SolidColorBrush.
        /// </summary>
        private static IBrush GreyDarkColor => Application.Current?.FindResource("OnceColor-GreyDark") as SolidColorBrush;
        private static IBrush GreyLightColor => Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush;
        private static IBrush GreyInputBackground => Application.Current?.FindResource("OnceColor-GreyInputBackground") as SolidColorBrush;
        private static IBrush GreyDarkHeaderColor => Application.Current?.FindResource("OnceColor-GreyDarkHeader") as SolidColorBrush;
        private static IBrush GreenDarkColor => Application.Current?.FindResource("OnceColor-GreenDark") as SolidColorBrush;

        // Drag-to-scroll timers, one per scrollviewer.
        readonly List<DispatcherTimer> dragScrollTimers = new();

        // Desired (user-resizable) dock height, restored on init.
        double timelineDockHeight = TimelineDockDefaultPx;

        /// <summary>
        /// Built in the constructor at Render priority, with AutosaveTimer_Tick as its callback.
        /// </summary>
        private readonly DispatcherTimer autosaveTimer;

        private CompositeDisposable viewModelSubscriptions;
        private Window _window;
        private Action<CompositeDisposable> subscribeToViewModel;
        private Grid MainGridContainer;
        /// <summary>
        /// Becomes the view model's DCC in DrawView_Initialized, which also attaches this view's
        /// handlers to it.
        /// </summary>
        private DrawingCanvasControl canvasControl;
        private ToolbarToggleButtonControl CoachBoardOptionsButton;
        private Panel ModalContainer;
        private ScrollViewer toolbarScrolViewer;
        private FieldMappingToTerrainControl fieldMappingToTerrainControl;
        private SimpleRangeSliderControl SimpleActionRangeSlider;
        private ContentControl timeSliderControlContainer;
        private Nornevia.Controls.VideoPlayerSliderControl VideoPlayerSliderControl;
        private ImageButtonControl PresentationWindowButton;
        private Grid actionAndPlaylistGrid;
        private LabelControl actionsTitleLabel;
        private GridSplitter sidebarSplitter;
        private ImageControl notesControl;
        private Border notesGrid;
        private Popup notesPopup;
        private Border currentDropIndicator;
        private Control newPlaylistDropRow;
        private Border timelineDockHost;
        private ContentControl timelineDockSlot;
        private ToggleButtonControl timelineDockButton;
        private Canvas basicTimelineLayer;
        private Viewbox canvasViewBox;
        private BasicTimelineOverlay basicTimeline;

        // --- Hover-while-paused keyframe preview ---
        // A separate VideoPlayer used only for hover preview.
        private Nornevia.VideoPlayer? _hoverPlayer;
        private string? _hoverPlayerVideoPath;   // source the hover player is currently opened on
        private SKBitmap? _hoverBitmap;                 // latest decoded preview frame
        private float? _hoverFraction;                  // 0..1 marker position, null = hide the preview
        private CancellationTokenSource? _hoverCts;     // cancels a decode that is still in flight
        private readonly Lock _hoverLock = new();   // guards the fields above

        // Preview size cap (aspect ratio preserved).
        private const int HoverPreviewMaxWidth = 512;
        private const int HoverPreviewMaxHeight = 288;

        private bool seekBarLineSeek;
        private bool _hoverStopped;

        /// <summary>
        /// True from the splitter's DragStarted until its DragCompleted. It keeps the splitter
        /// highlighted while a drag continues outside the splitter's bounds.
        /// </summary>
        bool isSidebarSplitterActive;

        // --- Timeline dock (list above the seek bar) ---

        /// <summary>
        /// Default / fallback height of the timeline dock.
        /// </summary>
        internal const double TimelineDockDefaultPx = 240;

        /// <summary>Minimum height the dock can be resized to.</summary>
        internal const double TimelineDockMinPx = 160;

        /// <summary>Max share of the content area dock+video controls may take.</summary>
        internal const double TimelineDockMaxShare = 0.60;

        private const double TimelineDockGripPx = 6;

        private const string TimelineDockHeightKey = "Draw.TimelineDockHeight";
        private const string TimelineDockedKey = "Draw.TimelineDocked";

        const double DragStartDistance = 8;

        /// <summary>
        /// Filled by EnableHotkeys and emptied by DisableHotkeys. EnableHotkeys clears it first
        /// whenever it already holds bindings.
        /// </summary>
        List<KeyBinding> keyBindings = new();

        public DrawView()
        {
            // A view created without a DataContext gets its own DrawViewModel, so the Initialized
            // handler's type check passes.
            if (DataContext == null)
            {
                var viewModel = new DrawViewModel();
                DataContext = viewModel;
            }

            // The layout is built before Initialized is hooked, so every control field that
            // DrawView_Initialized reads is already set.
            ConstructControl();
            Initialized += (sender, e) => DrawView_Initialized();
            autosaveTimer = new DispatcherTimer(TimeSpan.FromSeconds(AUTO_SAVE_INTERVAL), DispatcherPriority.Render, AutosaveTimer_Tick);

            // A tap anywhere else in the view takes focus back to the view itself, so key events
            // start at the view again and reach its key handlers.
            Tapped += (sender, e) =>
            {
                // A text box of the view that has the focus, by a click into it or a placed text, keeps it.
                if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is not TextBox)
                    Focus();
            };
        }

        /// <summary>
        /// Does the one-time wiring between the built controls and the view model. It returns
        /// without doing anything when DataContext is not a DrawViewModel.
        /// </summary>
        void DrawView_Initialized()
        {
            if (DataContext is not DrawViewModel vm)
            {
                return;
            }

            vm.OnNewBitmap += (sender, tuple) =>
            {
            };

            // The toolbar button and the modal panel are passed to the view model, which keeps its
            // own references to them.
            vm.GetCoachBoardOptionsButton(CoachBoardOptionsButton);
            vm.GetModalContainer(ModalContainer);
            // A view model that still holds a different canvas control, from an earlier view, has
            // that control detached first. Its document-change handler is removed, its progress
            // callback is cleared and it is cleaned up, so it stops pushing changes into the view
            // model.
            var prevDcc = vm.DCC;
            if (prevDcc != null && prevDcc != canvasControl)
            {
                prevDcc.DocumentChangedNew -= vm.OnNativeDocumentChanged;
                prevDcc.ShowTrackingProgress = null;
                prevDcc.DrawingCanvasControl_CleanUp();
            }
            // The new canvas control is assigned before OnSnapChanged and before the handlers are
            // attached, so those calls act on this control.
            vm.DCC = canvasControl;
            vm.OnSnapChanged();
            canvasControl.DocumentChangedNew += vm.OnNativeDocumentChanged;
            canvasControl.ShowTrackingProgress = vm.ShowTrackingProgress;

            // Removing the handler before adding it keeps exactly one subscription if this runs
            // again on the same control.
            canvasControl.SymbolsTimelinePlaceChanged -= OnSymbolsTimelinePlaceChanged;
            canvasControl.SymbolsTimelinePlaceChanged += OnSymbolsTimelinePlaceChanged;
            // Posted at Loaded priority, so restoring the dock runs later from the dispatcher
            // queue rather than inside this handler.
            Dispatcher.UIThread.Post(RestoreTimelineDock, DispatcherPriority.Loaded);

            // SetViewModel is called only when the canvas points at another view model, which
            // avoids re-binding to the same one.
            if (canvasControl.DVM != vm)
            {
                canvasControl.SetViewModel(vm);
            }

            CreateBasicTimeline();

            // Slider log messages are forwarded only in a DevBuild.Simple build or while
            // ShowTimelineDebug is on. With both set, each message is sent twice, once plain and
            // once with the "[SAR] " prefix.
            SimpleActionRangeSlider.Log = (msg) =>
            {
                if (DevBuild.Simple) TaskManager.Manager.SendInformation(msg);
                if (ShowTimelineDebug) TaskManager.Manager.SendInformation($"[SAR] {msg}");
            };

            UpdateShowTimelineDebug();

            SimpleActionRangeSlider.OnExit = () => { };

            // The edit-slider events and the hotkey events let the view model drive these controls
            // without holding a reference to the slider.
            vm.IsEditVideoActionVisibleChanged += Vm_IsEditVideoActionVisibleChanged;
            vm.EditSliderRestartRequested += (s, e) => SimpleActionRangeSlider.RestartEditing();

            vm.EnableHotkeysEvent += (o, e) => { EnableHotkeys(); };
            vm.DisableHotkeysEvent += (o, e) => { DisableHotkeys(); };

            vm.OnVideoPlayerReady = () =>
            {
            };

            // Leaving the view drops its key bindings.
            vm.OtherCleanUp = () =>
            {
                // Only the binding list is cleared. The key handlers added in EnableHotkeys stay
                // attached.
                DisableHotkeys();
            };

            // The canvas control calls back through this delegate when the time sliders need
            // repainting.
            vm.DCC.InvalidateVisualForTimeSliders = () =>
            {
                InvalidateTimeSlidersVisual();
            };
            // A marker click seeks to the marker's start time and ignores its title.
            VideoPlayerSliderControl.MarkerClick = delegate ((double Seconds, string ActionTitle) args)
            {
                vm.SeekToActionPosition(args.Seconds);
            };

            // The canvas control can ask whether the main slider is being pressed at that moment.
            vm.DCC.IsPlayerSliderPointerPressedRegistered = () => VideoPlayerSliderControl.IsPointerPressed;

            // Each clip is marked at its start time. Actions with no DBVideoAction are skipped.
            VideoPlayerSliderControl.GetMarkers = () =>
                vm.VideoActionsListCollection
                    .Where(a => a != null && a.DBVideoAction != null)
                    .Select(a => (
                        Seconds: a.DBVideoAction.StartTime,
                        // 15-char ActionName, 15-char Title
                        Text: string.IsNullOrWhiteSpace(a.ActionName) ? (a.Title ?? "?") : (a.ActionName.Length > 15 ? a.ActionName.Substring(0, 15) : a.ActionName),
                        Title: string.IsNullOrWhiteSpace(a.Title) ? (string.IsNullOrWhiteSpace(a.ActionName) ? "?" : a.ActionName) : (a.Title.Length > 15 ? a.Title.Substring(0, 15) : a.Title)));

            // Wire SAR's marker pool.
            SimpleActionRangeSlider.GetMarkers = () =>
                vm.VideoActionsListCollection
                    .Where(a => a != null && a.DBVideoAction != null)
                    .Select(a => (
                        Seconds: a.DBVideoAction.StartTime,
                        Text: string.IsNullOrWhiteSpace(a.ActionName) ? (a.Title ?? "?") : (a.ActionName.Length > 15 ? a.ActionName.Substring(0, 15) : a.ActionName),
                        Title: string.IsNullOrWhiteSpace(a.Title) ? (string.IsNullOrWhiteSpace(a.ActionName) ? "?" : a.ActionName) : (a.Title.Length > 15 ? a.Title.Substring(0, 15) : a.Title)));

            // Both GetMarkers delegates above are lazy LINQ queries, so every call reads the
            // current action list. Text and Title are cut to 15 characters: an ActionName of
            // "Counterattack left" (18 chars) becomes "Counterattack l". When ActionName is blank,
            // Text falls back to Title, or to "?" if Title is null. The main slider then receives
            // a fixed snap distance of 10.
            VideoPlayerSliderControl.SnapDistance = 10;

            // Main-bar drag snaps to SAR's marker TickSet, except while SAR is in marker mode.
            VideoPlayerSliderControl.SnapTime = delegate (double t)
            {
                // While the range slider is in marker mode, null is returned and the main bar does
                // not snap.
                if (SimpleActionRangeSlider.MarkerMode) return null;
                // Otherwise the snapped value is whatever the range slider's TickSet reports near
                // t. This may be null, in which case no snap is applied.
                return SimpleActionRangeSlider.TickSet.TryGetTimeMsNear(t);
            };

            // The video player is set up last, after every slider callback it might trigger has
            // been assigned.
            SetupVideoPlayer(vm);
        }

        /// <summary>
        /// Lets the user pick a new video file for one action. It pauses playback, opens the dialog
        /// on the action's current path, and the dialog's callback stores the new path, saves, and
        /// reloads the action when it is the one playing. It returns at once on a null view model
        /// or action.
        /// </summary>
        private static async void ReplaceVideoSource(DrawViewModel vm, VideoActionViewModel action)
        {
            if (vm == null || action == null)
            {
                return;
            }

            // A playing video is paused so it does not keep running behind the dialog.
            if (vm.VideoPlayer != null && vm.VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
            {
                vm.VideoPlayer.Pause();
            }

            // An action with no path of its own falls back to the analysis video. When that is
            // also null, the dialog gets an empty string.
            var currentPath = action.VideoFilepath;

            if (string.IsNullOrEmpty(currentPath))
            {
                currentPath = vm.Analysis.VideoFilePath;
            }

            var dlg = new ReplaceVideoSourceDialog(currentPath ?? string.Empty, async void (newPath) =>
            {
                // A blank result leaves the action, the saved data and playback unchanged.
                if (string.IsNullOrWhiteSpace(newPath))
                {
                    return;
                }

                action.VideoFilepath = newPath;
                vm.SaveChanges();

                // The check compares the underlying DBVideoAction references, so only the action
                // on screen is replayed, now from the new file.
                if (vm.CurrentVideoAction?.DBVideoAction == action.DBVideoAction)
                {
                    vm.PlayCurrentVideoAction(true);
                }
            });

            VideoAnalyserApplication.DialogService.ShowDialog(dlg);
        }

        /// <summary>
        /// Returns the platform's command key: Meta (the Command key) on macOS and Control
        /// elsewhere. The undo, redo, clipboard and select-all gestures are built with it.
        /// </summary>
        internal static KeyModifiers CommandModifier(bool macOS)
        {
            return macOS ? KeyModifiers.Meta : KeyModifiers.Control;
        }

        /// <summary>
        /// Uses the running OS. The overload that takes the flag lets a caller choose the platform.
        /// </summary>
        private void EnableHotkeys()
        {
            EnableHotkeys(OperatingSystem.IsMacOS());
        }

        /// <summary>
        /// Rebuilds every key binding from the current view model's commands. DataContext is
        /// expected to be a DrawViewModel at this point.
        /// </summary>
        internal void EnableHotkeys(bool macOS)
        {
            var vm = DataContext as DrawViewModel;

            // Starting from an empty list keeps repeated enable calls from piling up duplicate
            // bindings.
            if (keyBindings.Any())
            {
                DisableHotkeys();
            }

            // Each handler is removed before it is added, so it is registered once. The shortcut
            // handler is added for the tunnel phase, so it sees keys before child controls do; the
            // other handler sees them after bubbling.
            RemoveHandler(KeyDownEvent, OnKeyDownEvent);
            AddHandler(KeyDownEvent, OnKeyDownEvent, RoutingStrategies.Bubble);

            RemoveHandler(KeyDownEvent, OnActionShortcutTunnel);
            AddHandler(KeyDownEvent, OnActionShortcutTunnel, RoutingStrategies.Tunnel);

            var modifier = CommandModifier(macOS);
            // When the toggle-play setting is "LeftShift", either Shift key toggles playback, and
            // the gesture carries the Shift modifier that pressing Shift itself sets. For any
            // other value, Space toggles playback.
            if (AppSettings.Get("VideoPlayerTogglePlayCommand_Tag") == "LeftShift")
            {
                keyBindings.Add(new KeyBinding
                {
                    Command = vm.VideoPlayerTogglePlayCommand,
                    Gesture = new KeyGesture(Key.LeftShift, KeyModifiers.Shift)
                });
                keyBindings.Add(new KeyBinding
                {
                    Command = vm.VideoPlayerTogglePlayCommand,
                    Gesture = new KeyGesture(Key.RightShift, KeyModifiers.Shift)
                });
            }
            else
            {
                keyBindings.Add(new KeyBinding
                {
                    Command = vm.VideoPlayerTogglePlayCommand,
                    Gesture = new KeyGesture(Key.Space)
                });
            }
            // Both Delete and Backspace delete the selected symbol, which covers keyboards whose
            // delete key sends Backspace.
            keyBindings.Add(new KeyBinding
            {
                Command = vm.DeleteSymbolCommand,
                Gesture = new KeyGesture(Key.Delete)
            });
            keyBindings.Add(new KeyBinding
            {
            Command = vm.DeleteSymbolCommand,
                Gesture = new KeyGesture(Key.Back)
            });

            // Plain Left and Right pass 5 to the step commands; Up and Down below pass 1.0, for
            // finer steps.
            const double frameStepSeconds = 5;

            // The same platform modifier as CommandModifier. Gestures match modifiers exactly, so
            // Ctrl/Cmd+Left moves to the previous playlist action and does not also trigger the
            // plain Left step.
            var macArrowModifier = macOS ? KeyModifiers.Meta : KeyModifiers.Control;
            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoPlayerStepBackwardCommand,
                    Gesture = new KeyGesture(Key.Left),
                    CommandParameter = frameStepSeconds
                });
            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoPlayerStepForwardCommand,
                    Gesture = new KeyGesture(Key.Right),
                    CommandParameter = frameStepSeconds
                });

            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoPlayerStepBackwardCommand,
                    Gesture = new KeyGesture(Key.Down),
                    CommandParameter = 1.0 
                });
            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoPlayerStepForwardCommand,
                    Gesture = new KeyGesture(Key.Up),
                    CommandParameter = 1.0
                });

            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.PlaylistPlayPreviousActionCommand,
                    Gesture = new KeyGesture(Key.Left, macArrowModifier)
                });
            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.PlaylistPlayNextActionCommand,
                    Gesture = new KeyGesture(Key.Right, macArrowModifier)
                });

            // Digit keys set a fixed speed: 9 gives 0.33, 0 gives 0.5, and 1, 2, 3, 4 and 8 give
            // that many times normal speed.
            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoPlayerSetVideoSpeedCommand,
                    Gesture = new KeyGesture(Key.D9),
                    CommandParameter = 0.33
                });

            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoPlayerSetVideoSpeedCommand,
                    Gesture = new KeyGesture(Key.D0),
                    CommandParameter = 0.5
                });

            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoPlayerSetVideoSpeedCommand,
                    Gesture = new KeyGesture(Key.D1),
                    CommandParameter = 1.0
                });

            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoPlayerSetVideoSpeedCommand,
                    Gesture = new KeyGesture(Key.D2),
                    CommandParameter = 2.0
                });

            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoPlayerSetVideoSpeedCommand,
                    Gesture = new KeyGesture(Key.D3),
                    CommandParameter = 3.0
                });

            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoPlayerSetVideoSpeedCommand,
                    Gesture = new KeyGesture(Key.D4),
                    CommandParameter = 4.0
                });

            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoPlayerSetVideoSpeedCommand,
                    Gesture = new KeyGesture(Key.D8),
                    CommandParameter = 8.0
                });

            // Keys 5 and 6 pass the strings "-1" and "+1" instead of a number, so the speed
            // command receives a string parameter for these two keys.
            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoPlayerSetVideoSpeedCommand,
                    Gesture = new KeyGesture(Key.D5),
                    CommandParameter = "-1"
                });
            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoPlayerSetVideoSpeedCommand,
                    Gesture = new KeyGesture(Key.D6),
                    CommandParameter = "+1"
                });

            // Plain C edits the action's time. Ctrl/Cmd+C, bound below, copies symbols, and the
            // exact modifier match keeps the two apart.
            keyBindings.Add(
                new KeyBinding
                {
                    Command = vm.VideoActionEditTimeCommand,
                    Gesture = new KeyGesture(Key.C)
                });

            // Redo has two gestures, modifier+Y and modifier+Shift+Z.
            keyBindings.Add(new KeyBinding { Command = vm.UndoSymbolOperationCommand, Gesture = new KeyGesture(Key.Z, modifier) });
            keyBindings.Add(new KeyBinding { Command = vm.RedoSymbolOperationCommand, Gesture = new KeyGesture(Key.Y, modifier) });
            keyBindings.Add(new KeyBinding { Command = vm.RedoSymbolOperationCommand, Gesture = new KeyGesture(Key.Z, modifier | KeyModifiers.Shift) });
            keyBindings.Add(new KeyBinding { Command = vm.CutSymbolCommand, Gesture = new KeyGesture(Key.X, modifier) });
            keyBindings.Add(new KeyBinding { Command = vm.CopySymbolCommand, Gesture = new KeyGesture(Key.C, modifier) });
            keyBindings.Add(new KeyBinding { Command = vm.SelectAllSymbolsCommand, Gesture = new KeyGesture(Key.A, modifier) });
            // The paste gesture imports an image, with the view passed as the command parameter.
            keyBindings.Add(new KeyBinding { Command = vm.ImportImageCommand, Gesture = new KeyGesture(Key.V, modifier), CommandParameter = this });
            // Plain S switches to the Selection drawing tool.
            keyBindings.Add(new KeyBinding { Command = vm.ToggleDrawingToolCommand, Gesture = new KeyGesture(Key.S), CommandParameter = "Selection" });
        }

        /// <summary>
        /// Only the bindings list is emptied. The key handlers stay registered until EnableHotkeys
        /// replaces them.
        /// </summary>
        private void DisableHotkeys()
        {
            keyBindings.Clear();
        }

        // Context menu template: rounded dark background with padded items.
        internal static IControlTemplate CreateContextMenuTemplate()
        {
            // The items host is named PART_ItemsPresenter, the template part name under which a
            // ContextMenu finds where its items go.
            return new FuncControlTemplate<ContextMenu>((contextMenu, scope) =>
            {
                var border = new Border
                {
                    Background = GreyDarkHeaderColor,
                    MaxWidth = 500,
                    MinWidth = 200,
                    CornerRadius = new CornerRadius(16)
                };

                var itemsPresenter = new ItemsPresenter
                {
                    Name = "PART_ItemsPresenter",
                    Margin = new Avalonia.Thickness(10, 10, 10, 10)
                };

                border.Child = itemsPresenter;

                return border;
            });
        }

        /// <summary>
        /// Submenu side defaults to the left.
        /// </summary>
        internal static IControlTemplate CreateMenuItemTemplate()
        {
            return CreateMenuItemTemplate(PlacementMode.Left);
        }

        internal static IControlTemplate CreateMenuItemTemplate(PlacementMode submenuSide)
        {
            // This template lays highlightBorder, which holds the chevron and the side notch, over
            // the row of the icon item template.
            return new FuncControlTemplate<MenuItem>((menuItem, scope) =>
            {
                // Sits on top of the item's row and turns LightGray while hovered. It holds the
                // chevron and the notch.
                var highlightBorder = new Border
                {
                    Name = "PART_HighlightBorder",
                    CornerRadius = new CornerRadius(17)
                };

                var textBlock = new TextBlock
                {
                    [!TextBlock.TextProperty] = menuItem[!HeaderedSelectingItemsControl.HeaderProperty]
                };
                var chevron = new PathIcon
                {
                    Name = "PART_ChevronGlyph",
                    Width = 7,
                    Height = 10,
                    Margin = new Avalonia.Thickness(0, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Data = PathMarkupStreamGeometryConverter.PathMarkupStreamGeometry("m 506.68398,240.34584 12.48853,-14.98257 c 1.40558,-0.92491 1.40558,-0.92491 1.53416,-0.87598 17.51596,6.77358 37.62252,12.99553 60.00893,18.48584 7.01189,1.36642 7.01189,1.36642 9.84788,4.825 3.25897,4.4066 3.25897,4.4066 3.0625,7.3438 -0.59313,1.5751 -1.51844,2.84167 -2.8125,3.9062 C 571.5065,278.27421 534.42719,291.39228 495.80273,303.23584 c -2.97421,0.91194 -2.97421,0.91194 -4.47656,0.70312 -2.69302,-0.72938 -4.52562,-2.13202 -6.625,-3.96094 z"),
                    IsVisible = false,
                };

                // Bold text while hovered; the submenu opens after a short dwell.
                menuItem.PointerEntered += (sender, e) =>
                {
                    menuItem.FontWeight = FontWeight.Bold;
                    ScheduleMenuSubmenuOpen(menuItem);
                };
                // Leaving the item undoes the bold text and cancels a pending submenu open.
                menuItem.PointerExited += (_, _) =>
                {
                    menuItem.FontWeight = FontWeight.Normal;
                    CancelMenuSubmenuOpen(menuItem);
                };

                // The entry handler marks the event handled. The exit handler restores the
                // background of the row's PART_ItemBackground, or null when no such part is in
                // scope.
                highlightBorder.BorderThickness = new Avalonia.Thickness(0);
                highlightBorder.PointerEntered += delegate (object sender, PointerEventArgs e)
                {
                    if (sender is not Border border)
                    {
                        return;
                    }

                    border.Background = Avalonia.Media.Brushes.LightGray;
                    e.Handled = true;
                };
                highlightBorder.PointerExited += delegate (object sender, PointerEventArgs e)
                {
                    if (sender is not Border border)
                    {
                        return;
                    }

                    border.Background = scope.Find<Border>("PART_ItemBackground")?.Background;
                };

                // Only BottomEdgeAlignedLeft raises the notch by 30 and mirrors the chevron
                // horizontally.
                bool borderNotchBottomLeft = submenuSide == PlacementMode.BottomEdgeAlignedLeft;

                // Visible only while the pointer is over the item. It ignores hit testing, so it
                // never takes a press from the row beneath it.
                var notch = new Border
                {
                    Width = 7,
                    IsHitTestVisible = false,
                    [!Border.IsVisibleProperty] = menuItem[!MenuItem.IsPointerOverProperty],
                    ZIndex = 10,
                    Margin = new Avalonia.Thickness(0, 0, 0, borderNotchBottomLeft ? 30 : 0),

                    // Glyph showing on which side the submenu opens.
                    Child = new TextBlock
                    {
                        Text = "",
                        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                        FontSize = 12,
                        Foreground = GreyLightColor,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                        RenderTransform = (submenuSide == PlacementMode.RightEdgeAlignedTop || submenuSide == PlacementMode.RightEdgeAlignedBottom)
                            ? null
                            : new ScaleTransform(submenuSide == PlacementMode.Bottom ? -1 : 1, -1),
                    }
                };

                // The row (icon, header, chevron and submenu popup) is the icon item template's. Its
                // root grid's clipping is turned off, which lets the notch draw outside the row.
                var buttonTemplate = (Grid)CreateIconMenuItemTemplate(submenuSide).Build(menuItem).Result;
                // The icon item template must return a Grid as its root, or this cast throws.
                buttonTemplate.ClipToBounds = false;

                var panel = new Panel
                {
                    ClipToBounds = false
                };

                // The chevron and the notch share a non-clipping panel, so the notch can also draw
                // outside it.
                chevron.RenderTransform = borderNotchBottomLeft ? new ScaleTransform(-1, 1) : null;
                panel.Children.Add(chevron);
                panel.Children.Add(notch);
                highlightBorder.Child = panel;

                // A press on an item without children acts at once. A press on an item with
                // children opens its submenu.
                menuItem.PointerPressed += (s, e) =>
                {
                    CancelMenuSubmenuOpen(menuItem);

                    if (menuItem.Items == null || !menuItem.Items.Cast<object>().Any())
                    {
                        // A "DisableMenuClosing" tag keeps the menu open: the parent context menu
                        // is reopened and the item is highlighted.
                        if (menuItem.Tag is string tag && tag == "DisableMenuClosing")
                        {
                            e.Handled = true;
                            OpenParentContextMenu(menuItem);
                            ApplyContextMenuHighlight(menuItem, true);
                        }
                        else
                        {
                            // Otherwise every open context menu closes, and an int tag is recorded
                            // as the selected index before the click is raised.
                            e.Handled = true;
                            CloseOpenContextMenus();
                            SetOpenContextMenu(null);

                            if (menuItem.Tag is int selectedIndex)
                            {
                                contextMenuSelectedIndex = selectedIndex;
                            }

                            if (menuItem.Menu is ContextMenu cm)
                            {
                                cm.Close();
                            }
                            else
                            {
                                menuItem.Menu?.Close();
                            }

                            // The menu closed before the release that would raise the item's
                            // click, so the click, which runs its command, is raised here.
                            menuItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

                            ApplyContextMenuHighlight(menuItem, true);

                            // While a folder-move hover row is set, the pressed item is watched
                            // for property changes and kept in movedMenuPressedItems.
                            if (moveFolderHoverRow != null)
                            {
                                menuItem.PropertyChanged += ContextMenuItem_PropertyChangedForFeedback;
                                movedMenuPressedItems.Add(menuItem);
                            }
                        }
                    }
                    else
                    {
                        // Opening a submenu closes the other open submenus of the same menu.
                        if (menuItem.Parent is MenuItem parentMenuItem)
                        {
                            MenuSiblingSubmenuCloser.CloseOtherOpenSubmenus(parentMenuItem.ItemsSource, menuItem);
                        }
                        else if (menuItem.Parent is ContextMenu parentContextMenu)
                        {
                            MenuSiblingSubmenuCloser.CloseAllOpenSubmenus(parentContextMenu.ItemsSource);
                        }

                        // The submenu events keep IsSubMenuOpen in step with the submenu's real
                        // state.
                        menuItem.IsSubMenuOpen = true;
                        menuItem.SubmenuOpened += (submenuSender, submenuEventArgs) =>
                        {
                            menuItem.IsSubMenuOpen = true;
                        };
                        menuItem.SubmenuClosed += (submenuSender, submenuEventArgs) =>
                        {
                            menuItem.IsSubMenuOpen = false;
                        };
                    }
                };
                // A tap on an item with children is marked handled. Only the other submenus under
                // a parent MenuItem are closed here.
                menuItem.Tapped += (s, e) =>
                {
                    CancelMenuSubmenuOpen(menuItem);

                    if (menuItem.Items != null && menuItem.Items.Cast<object>().Any())
                    {
                        if (menuItem.Parent is MenuItem parentMenuItem)
                        {
                            MenuSiblingSubmenuCloser.CloseOtherOpenSubmenus(parentMenuItem.ItemsSource, menuItem);
                        }

                        e.Handled = true;
                        return;
                    }
                };

                // Added last, so the highlight layer draws above the row's other children.
                buttonTemplate.Children.Add(highlightBorder);
                return buttonTemplate;
            });
        }

        /// <summary>
        /// Builds the whole layout into MainGridContainer. The grid, the splitter and the modal
        /// panel are created only when missing, so existing instances are reused.
        /// </summary>
        private void ConstructControl()
        {
            // The middle column is 6 px (4 + 2). The left content reaches 2 px into it and the
            // sidebar reaches 2 px in from the right, leaving 2 px in the centre for the divider.
            const double GridSplitSpacing = 4;

            // The view must be focusable for Focus() and the tap handler to move key input onto
            // it.
            if (Focusable == false)
            {
                this.Focusable = true;
            }           
            
            // The old content is detached before the grid is set as content again.
            if (Content != null)
            {
                this.Content = null;
            }
            
            if (MainGridContainer == null)
            {
                // Columns are the canvas (*), the splitter gap and a 300 px sidebar. Rows are a 57
                // px toolbar row and the rest.
                MainGridContainer = new Grid
                {
                    Background = GreyColor,
                    ColumnDefinitions = new ColumnDefinitions($"*, {GridSplitSpacing + 2}, 300"),
                    RowDefinitions = new RowDefinitions("57, *")
                };
                // Dragging the splitter keeps the sidebar between 256 and 584 px wide.
                MainGridContainer.ColumnDefinitions[2].MinWidth = 256;
                MainGridContainer.ColumnDefinitions[2].MaxWidth = 584;
            }


            SetupStyles();

            var drawingToolbar = DrawingToolbarGrid(0, 2);
            drawingToolbar.Margin = new Avalonia.Thickness(0, 0, -GridSplitSpacing / 2, 0);
            MainGridContainer.Children.Add(drawingToolbar);

            var mediaHolderAndVideoControls = MediaHolderAndVideoControls(1, 2);
            mediaHolderAndVideoControls.Margin = new Avalonia.Thickness(0, 0, -GridSplitSpacing / 2, 0);
            MainGridContainer.Children.Add(mediaHolderAndVideoControls);

            // Entering, leaving and dragging the splitter each refresh its colour through
            // UpdateSidebarSplitter.
            if (sidebarSplitter == null)
            {
                sidebarSplitter = new GridSplitter
                {
                    [Grid.ColumnProperty] = 1,
                    [Grid.RowProperty] = 0,
                    [Grid.RowSpanProperty] = 2,
                    ResizeDirection = GridResizeDirection.Columns,
                    Background = Avalonia.Media.Brushes.Transparent,
                    Cursor = new Cursor(StandardCursorType.SizeWestEast),
                    ZIndex = 2,
                };
                sidebarSplitter.PointerEntered += (s, e) => { UpdateSidebarSplitter(); };
                sidebarSplitter.PointerExited += (s, e) => { UpdateSidebarSplitter(); };
                sidebarSplitter.DragStarted += (s, e) =>
                {
                    isSidebarSplitterActive = true;
                    UpdateSidebarSplitter();
                };
                sidebarSplitter.DragCompleted += (s, e) =>
                {
                    isSidebarSplitterActive = false;
                    UpdateSidebarSplitter();
                };
            }
            MainGridContainer.Children.Add(sidebarSplitter);

            // 2px divider between the canvas column and the sidebar.
            var sidebarDivider = new Border
            {
                [Grid.ColumnProperty] = 1,
                [Grid.RowProperty] = 0,
                [Grid.RowSpanProperty] = 2,
                Background = GreyInputBackground,
                Width = 2
            };
            MainGridContainer.Children.Add(sidebarDivider);

            var sidebarTabsGrid = CreateSidebarTabs(0, 2, 2);
            sidebarTabsGrid.Margin = new Avalonia.Thickness(-GridSplitSpacing / 2, 0, 0, 0);
            MainGridContainer.Children.Add(sidebarTabsGrid);

            // The modal panel is reused when it already exists, since that instance is the one
            // handed to the view model. It is pinned to the top left from row 1.
            ModalContainer ??= new Panel
            {
                Name = "ModalContainer",
                [Grid.RowProperty] = 1,
                [Grid.RowSpanProperty] = 2,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            };

            // Added after the other children, so it draws above them.
            MainGridContainer.Children.Add(ModalContainer);
            
            this.Content = MainGridContainer;
            this.Focus();
        }

        /// <summary>
        /// Green while the pointer is over the splitter or a drag is running, transparent
        /// otherwise. The drag flag keeps it green when the pointer leaves the splitter mid-drag.
        /// </summary>
        private void UpdateSidebarSplitter()
        {
            if (sidebarSplitter.IsPointerOver || isSidebarSplitterActive)
            {
                sidebarSplitter.Background = GreenDarkColor;
                return;
            }
            
            sidebarSplitter.Background = Avalonia.Media.Brushes.Transparent;
        }
    }
}

/*
 * Builds the live-analysis screen in code and connects it to a view model that the view creates
 * itself. The layout is a three-row grid: the player list and video area fill the left column, a
 * resizable splitter sits in the middle column, and a tabbed sidebar fills the right column. The
 * constructor sets the DataContext before building controls, so bindings resolve against the view
 * model from the start. It then assigns view-model delegates and events (tagging dialog, list
 * refresh, hotkeys, focus, window closing) to view methods, posting the list refresh and the
 * tagging panel request onto the UI dispatcher. The sidebar's Actions tab recomputes its list
 * height whenever its containers resize, and choosing the draw tab runs a view-model command.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using SkiaSharp;
using Avalonia.Media;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Markup;
using Avalonia.Animation;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Controls.Templates;
using Avalonia.VisualTree;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using Nornevia;
using System.Collections.Concurrent;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Threading;
using Avalonia.Media.Immutable;
using Avalonia.Interactivity;
using System.Text.Json;
using static Once.VideoAnalyser.AI.Backends.RTVideoAIBackend;
using System.Windows.Input;
using Key = Avalonia.Input.Key;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis
{
    public partial class LiveAnalysisView : UserControl
    {
        private readonly Lock _hoverLock = new();
        /// <summary>
        /// Starts at (-1, -1) until a pointer position is stored.
        /// </summary>
        private (double X, double Y) lastPointerLocation = (-1, -1);
        /// <summary>
        /// Opaque red (alpha 255), text size 30, with synthetic bold from FakeBoldText; the paint
        /// is created once per view instance.
        /// </summary>
        private readonly SKPaint latencyOverlayTextPaint = new SKPaint
        {
            Color = new SKColor(255, 0, 0, 255),
            TextSize = 30,
            FakeBoldText = true
        };

        /// <summary>
        /// Created in the constructor and also used as the DataContext, so code-behind and bindings
        /// share one instance.
        /// </summary>
        private LiveAnalysisViewModel VM;
        private readonly Func<ActionTemplateViewModel, ActionTemplateMiniPanelControl> _actionTemplateFactory;
        private SearchActionPlayerLabelBox? _taggingWindowSearchBox;
        /// <summary>
        /// Holds the subscription to newly added statistics entries, created at the end of the
        /// constructor.
        /// </summary>
        private readonly IDisposable? _autoScrollDisposable;

        Grid MainGrid;
        ListBox ActionTaggingButtonsList;
        ItemsControl OrderedTaggedVideoActionsListControl;
        Grid VideoPlayerContainer;
        Viewbox VideoPlayerFrameContainer;
        ContentControl timeSliderControlContainer;
        Button replaceVideoSource;
        Button replaceActionConfiguration;
        ContentControl PlayerListContainer;
        ImageButtonControl PresentationWindowButton;
        Window TaggingWindow;
        MultitrackWindow MultitrackWindow;
        ContentControl ActionTaggingButtonsContainer;
        ContentControl RecentActionsContent;
        private GridSplitter sidebarSplitter;
        private Grid _actionsTabContent;
        private StackPanel _actionsTopBar;
        private Nornevia.VideoPlayer? _hoverPlayer;
        private SKBitmap? _hoverBitmap;
        private float? _hoverFraction;
        private CancellationTokenSource? _hoverCts;
        private Action<SKCanvas, SKRect, double>? _originalRenderOnFrame;
        /// <summary>
        /// Together with the 288 height this bounds hover previews to 512 x 288, a 16:9 ratio (512
        /// / 288 ≈ 1.78).
        /// </summary>
        private const int HoverPreviewMaxWidth = 512;
        private const int HoverPreviewMaxHeight = 288;
        private bool _hoverStopped;
        #region Recording group drag
        private bool _isDraggingGroup;
        private double _dragStartPointerX;
        private double _dragStartPointerY;
        private float _recordingPanelsGroupOffsetX;
        private float _recordingPanelsGroupOffsetY;
        private bool _recordingPanelsOffsetInitialized;
        private const float RecordingPanelPitch = 37f;
        #endregion

        private bool isSidebarSplitterActive = false;
        /// <summary>
        /// Looked up on every access; yields null if there is no running application, the key is
        /// missing, or the resource is not an IBrush.
        /// </summary>
        private static IBrush? GreyColor => Avalonia.Application.Current?.FindResource("OnceColor-Grey") as IBrush;
        private static IBrush? GreyDarkColor => Avalonia.Application.Current?.FindResource("OnceColor-GreyDark") as IBrush;
        private const double TwoRecentActionsPreviewHeight = 82;

        private TaggingDialogSession? _taggingDialogSession;

        public LiveAnalysisView()
        {
            // The view model must exist and be the DataContext before ContructControl, because
            // controls built there bind to "TabIndex" and read VM.OrderedTaggedVideoActions.
            VM = new LiveAnalysisViewModel();

            DataContext = VM;

            ContructControl();

            // The returned task is discarded, so the command fires the dialog without awaiting it.
            VM.OpenTaggingPanelAsDialogCommand = new RelayCommand(
                () => _ = OpenTaggingDialogAsync()
            );
            
            // Posted at Background priority so the rebuild runs after pending UI work. Example: if
            // the newest tracked player has settings for person "A" and "A" is not a key of
            // ActionTemplatesByPerson, the rebuild is skipped; if "A" is a key, if the player has
            // no settings, or if there is no player, the list is rebuilt.
            VM.RefreshPlayersAndLabelsListControl = () =>
                Dispatcher.UIThread.Post(() =>
                {
                    var persons = VM.ActionTemplatesByPerson.Keys.ToHashSet();
                    var latest = VM.TrackedVideoPlayers.LastOrDefault();
                    if (!(latest != null && latest.TemplateSettings != null && !persons.Contains(latest.TemplateSettings.personName)))
                        RefreshPlayerListControl(VM.TrackedVideoPlayers.ToList());
                }, DispatcherPriority.Background);

            // The template list view model is fetched on the UI thread before awaiting
            // ShowTaggingWindow.
            VM.OpenTaggingPanelRequested += () => Dispatcher.UIThread.Post(async () =>
            {
                var templatesViewModel = GetActionTemplateListViewModel();
                await VM.ShowTaggingWindow(templatesViewModel);
            });

            // Runs once right after assignment so the list is filled initially; because the
            // delegate posts, the actual rebuild happens after the constructor returns.
            VM.RefreshPlayersAndLabelsListControl?.Invoke();
            VM.EnableHotkeysEvent += (s, e) => RefreshHotKeys();
            VM.DisableHotkeysEvent += (s, e) => DisableHotkeys();
            VM.FocusEvent += (s, e) => this.Focus();
            VM.CloseTaggingWindow = () => TaggingWindow?.Close();
            VM.CloseMultitrackWindow = () => MultitrackWindow?.Close();
            // Assigned as a method group, so the view model calls RefreshTaggingWindowAction
            // directly.
            VM.RefreshTaggingWindow = RefreshTaggingWindowAction;

            // Cache the player list factory once so RefreshTaggingWindow only picks a different one
            // when the selected-tracker set actually changes (i.e. a tracker is selected or deselected).
            _actionTemplateFactory = CreateActionTemplateFactory(VM);

            // Hide the record-observation block in the Statistics tab when the reverse/similarity
            // analysis is disabled, alongside the preview panel and the Classify menu item.
            if (Once.VideoAnalyser.AI.ActionReverser.IsReverseAnalysisDisabled)
                VM.StatisticsPlayerViewModel.ShowRecordButtons = false;

            // Auto-scroll the statistics action log to its newest entry. ReactiveUI's Subscribe does
            // not off-load the handler, so it runs on the thread that adds the entry — which is already
            // the UI thread in this app. DispatcherPriority.Background defers the scroll until layout has
            // updated the panel's extent, otherwise the newest entry would not be in view.
            _autoScrollDisposable = VM.StatisticsPlayerViewModel.StatisticsActionsData
                .ListenItemsAdded
                .Subscribe(e => Dispatcher.UIThread.Post(() =>
                    VM.StatisticsPlayerViewModel.StatisticsActionsScroll.OffsetY = 0,
                DispatcherPriority.Background));
        }
        /// <summary>
        /// The grid is created only when MainGrid is null; the code after that check adds children
        /// every time it runs.
        /// </summary>
        private void ContructControl()
        {
            double gridSplitterMinWidth = 4;
            if (!this.Focusable)
                this.Focusable = true;

            if (MainGrid == null)
                MainGrid = new Grid()
                {
                    Background = GreyColor,
                    ColumnDefinitions = new($"*, {gridSplitterMinWidth + 2}, 276"), // Columns for main controls and actions tab
                    RowDefinitions = new("60,*,60") // Top bar, video player, buttons below it

                };

            // Dragging the splitter can resize the sidebar only between 204 and 584 units.
            MainGrid.ColumnDefinitions[2].MinWidth = 204;
            MainGrid.ColumnDefinitions[2].MaxWidth = 584; // Limit actions tab width to avoid it taking up too much space

            var leftControlsContainer = CreateBackButtonAndPlayerListContainer(0, 0);
            // The -2 right margin (half the splitter width) lets the left content extend into the
            // splitter column.
            leftControlsContainer.Margin = new(0, 0, -gridSplitterMinWidth / 2, 0);
            MainGrid.Children.Add(leftControlsContainer);

            var videoPlayerContainer = VideoPlayerAndControls(1, 0, 2);
            videoPlayerContainer.Margin = new(0, 0, -gridSplitterMinWidth / 2, 0);
            MainGrid.Children.Add(videoPlayerContainer);

            // Runs before the sidebar exists; CreateActionsTab calls it again after its containers
            // are created.
            ConstructActionTemplateListControl();

            var actionsContainer = CreateTabControlForContent(0, 2, 3); // Actions tab in column 2, spanning all 3 rows
            // Mirrors the left side: a -2 left margin extends the sidebar into the splitter
            // column.
            actionsContainer.Margin = new(-gridSplitterMinWidth / 2, 0, 0, 0);
            MainGrid.Children.Add(actionsContainer);

            // Sits in the 6-unit middle column and spans all three rows, so the resize handle runs
            // the full height.
            sidebarSplitter = new GridSplitter
            {
                [Grid.ColumnProperty] = 1,
                [Grid.RowProperty] = 0,
                [Grid.RowSpanProperty] = 3,
                ResizeDirection = GridResizeDirection.Columns,
                Background = Brushes.Transparent,
                Cursor = new(StandardCursorType.SizeWestEast),
                ZIndex = 2 // Ensure it is above the video player container
            };

            sidebarSplitter.PointerEntered += (s, e) => UpdateSidebarSplitter();
            sidebarSplitter.PointerExited += (s, e) => UpdateSidebarSplitter();
            // The flag keeps the highlight on during a drag even when the pointer leaves the thin
            // splitter.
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

            MainGrid.Children.Add(sidebarSplitter);

            Content = MainGrid;

            // Called after Content is assigned, when the control tree it styles is in place.
            SetupStyles();

            // Gives the view keyboard focus so key bindings receive input.
            this.Focus();
        }

        /// <summary>
        /// Wraps the synchronous dialog opener in an already completed task.
        /// </summary>
        private Task OpenTaggingDialogAsync()
        {
            OpenTaggingPanelAsDialog();
            return Task.CompletedTask;
        }

        /// <summary>Rebuilds the players and labels list.</summary>
        private void RefreshPlayerListControl(List<TrackedVideoPlayer> trackedPlayers)
        {
            ConstructLabelsAndPlayersListContainer();
        }

        /// <summary>The template list the tagging window shows.</summary>
        private Once.VideoAnalyser.UI.Views.Configurations.ConfigurationViewModel GetActionTemplateListViewModel() => VM.ConfigurationViewModel;

        private void DisableHotkeys()
        {
            // Removes every key binding; hotkeys come back only through RefreshHotKeys when
            // EnableHotkeysEvent fires.
            this.KeyBindings?.Clear();
        }

        private void UpdateSidebarSplitter()
        {
            // Pointer and drag handlers can call this, but it returns early if the splitter is not
            // built yet.
            if (sidebarSplitter == null) return;
            
            // Highlighted while hovered or dragged; on DragCompleted the hover check keeps the
            // colour if the pointer is still over the splitter.
            if (sidebarSplitter.IsPointerOver || isSidebarSplitterActive)
            {
                // If the resource is missing or not a SolidColorBrush, the cast yields null and
                // the splitter has no background.
                sidebarSplitter.Background = Avalonia.Application.Current?.FindResource("OnceColor-GreenDark") as SolidColorBrush;
            }
            else
            {
                sidebarSplitter.Background = Brushes.Transparent;
            }
        }

        private Grid CreateTabControlForContent(int row, int column, int rowSpan)
        {
            var container = new Grid
            {
                [Grid.RowProperty] = row,
                [Grid.ColumnProperty] = column,
                [Grid.RowSpanProperty] = rowSpan,
                Background = GreyDarkColor
            };

            // SelectedIndex is bound to the DataContext's TabIndex, so the view model can switch
            // tabs; the four-column UniformGrid matches the four tab items added below.
            var tabControl = new TabControl()
            {
                Background = GreyDarkColor,
                [!SelectingItemsControl.SelectedIndexProperty] = new Binding("TabIndex"),
                ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid
                {
                    Columns = 4,
                    Background = GreyColor
                }),
                Padding = new(0, 0, 0, 0),
            };

            container.Children.Add(tabControl);

            tabControl.Items.Add(CreateActionsTab());
            tabControl.Items.Add(CreateTaggedActionsTab());
            tabControl.Items.Add(CreateSettingsTabItem());
            
            var drawViewTab = CreateTabItemForDrawView();
            tabControl.Items.Add(drawViewTab);
            
            // Compares by reference, so the draw command runs each time the draw tab becomes
            // selected, whether the user clicks it or TabIndex changes.
            tabControl.SelectionChanged += (s, e) =>
            {
                if (tabControl.SelectedItem == drawViewTab)
                    VM?.ShowDrawViewCommand.Execute(null);
            };

            // Each item is cast to TabItem, so every added tab must be a TabItem.
            foreach (var item in tabControl.Items.Cast<TabItem>())
            {
                item.Cursor = new Cursor(StandardCursorType.Hand);
            }

            return container;
        }

        TabItem CreateActionsTab()
        {
            // Width NaN means automatic width, letting the header stretch across its cell of the
            // header grid.
            TabItem actionsTab = new TabItem
            {
                Classes = { "actions" },
                Focusable = false,
                MinHeight = 60,
                Width = Double.NaN,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Header = new Image
                {
                    Height = 20.0,
                    Margin = new(0, 20, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };

            // ??= keeps the existing containers when this method runs again, so their content and
            // references survive.
            ActionTaggingButtonsContainer ??= new ContentControl { [Grid.RowProperty] = 0 };
            RecentActionsContent ??= new ContentControl { [Grid.RowProperty] = 1 };

            // Two Auto rows: tagging buttons in row 0, recent actions in row 1, each sized to its
            // content.
            var container = new Grid
            {
                RowDefinitions = new("Auto, Auto")
            };

            container.Children.Add(ActionTaggingButtonsContainer);
            container.Children.Add(RecentActionsContent);
            actionsTab.Content = container;
            _actionsTabContent = container;

            // The list's maximum height is recomputed whenever the tab content or the
            // recent-actions area changes size.
            container.GetObservable(BoundsProperty).Subscribe(_ => UpdateActionListMaxHeight());
            RecentActionsContent.GetObservable(BoundsProperty).Subscribe(_ => UpdateActionListMaxHeight());

            ConstructActionTemplateListControl();
            CreateRecentActionsList();
            // Called once directly so the limit is set before any bounds change arrives.
            UpdateActionListMaxHeight();
            return actionsTab;
        }

        TabItem CreateTaggedActionsTab()
        {
            TabItem taggedActionsTab = new TabItem
            {
                Classes = { "taggedactions" },
                Focusable = false,
                MinHeight = 60,
                Width = Double.NaN,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Header = new Image
                {
                    Height = 20.0,
                    Margin = new(0, 20, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };

            // Horizontal scrolling is disabled, so items are laid out to the viewport width and
            // only vertical scrolling appears when needed.
            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                AllowAutoHide = true
            };

            taggedActionsTab.Content = scroller;

            // The list is built on the first call only; later calls reuse the existing control.
            if (OrderedTaggedVideoActionsListControl == null)
            {
                // The items come straight from VM.OrderedTaggedVideoActions, and each entry is
                // rendered through FuncDataTemplate_VideoActionViewModel.
                OrderedTaggedVideoActionsListControl = new ItemsControl()
                {
                    Background = null,
                    ItemsSource = VM?.OrderedTaggedVideoActions,
                    Margin = new(5),
                    ItemsPanel = new FuncTemplate<Panel?>(() => new VirtualizingStackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Vertical
                    }),
                    ItemTemplate = new FuncDataTemplate<VideoActionViewModel>(FuncDataTemplate_VideoActionViewModel)
                };
                scroller.Content = OrderedTaggedVideoActionsListControl;
            }

            return taggedActionsTab;
        }
    }
}

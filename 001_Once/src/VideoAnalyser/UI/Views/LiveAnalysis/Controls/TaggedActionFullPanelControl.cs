/*
 * Builds a fixed-width floating panel for editing one tagged video action: an editable title with
 * rating toggles, chip sections for picking labels, a note box, an optional start/end range slider
 * and an OK button. Most edits write straight into the VideoActionViewModel, through two-way
 * bindings, property setters or SetPlayersAndLabels. The panel starts invisible and, once loaded,
 * is measured, given per-section height limits and placed over its parent. It then becomes
 * visible. The title bar drags it, and the last dropped position is kept in a static field, so
 * later panels reopen there. Parent resizes re-run the height budget and clamp the panel back
 * inside its parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis.Controls
{
    public class TaggedActionFullPanelControl : UserControl
    {
        /// <summary>
        /// Defaults to writing to the console and is handed to the range slider as its logger.
        /// </summary>
        public Action<string> Log = Console.WriteLine;

        private readonly VideoActionViewModel VideoActionViewModel;
        /// <summary>
        /// Labels shown in the lower "general" chip section; they are removed from the upper
        /// section so no label appears in both.
        /// </summary>
        private readonly IEnumerable<string> DefaultPlayersAndLabels;
        /// <summary>
        /// Null means the upper section keeps its natural order; otherwise list positions decide
        /// that order.
        /// </summary>
        private readonly List<string> ConfiguredActionLabels;

        private readonly ContentControl PlayersAndLabelsDisplayedList = new();
        private SimpleRangeSliderControl SimpleRangeSliderControl;
        private readonly ContentControl SliderContainer = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private readonly Action CloseRequested;
        private readonly Action<VideoActionViewModel> LaunchDrawView;

        /// <summary>
        /// One entry per chip section, added as each section is built; the height budget caps these
        /// in the same order.
        /// </summary>
        private readonly List<ScrollViewer> SectionScrollViewers = new();
        private Grid MainGrid;
        /// <summary>
        /// Height of one chip, taken from a measured probe chip; each section is kept at least two
        /// chip rows tall.
        /// </summary>
        private double ChipRowHeight;
        /// <summary>
        /// Height of everything in MainGrid except the chip sections' scroll viewers, used as the
        /// fixed cost in the height budget.
        /// </summary>
        private double MeasuredChromeHeight;
        private IDisposable ParentBoundsSubscription;

        private readonly SolidColorBrush OnceColorDarkTitle = SolidColorBrush.Parse("#1D1D1E");
        private readonly SolidColorBrush OnceColorTextGray = SolidColorBrush.Parse("#A6ABAE");
        private const int __SLIDER_CONTAINER_HEIGHT = 56;

        /// <summary>
        /// Static, so it is shared by every instance: a panel opened later reuses the position
        /// where the last one was dropped.
        /// </summary>
        private static (double X, double Y)? SavedPosition;
        private Point MoveStartPoint;
        private bool IsDraggingPanel;

        public TaggedActionFullPanelControl(VideoActionViewModel vavm,
            IEnumerable<string> defaultPlayersAndLabels,
            Action onExit,
            Action<VideoActionViewModel> launchDrawView = null,
            IEnumerable<string> configuredActionLabels = null)
        {
            // DataContext is set to the same view model, so the string bindings made below
            // ("IsGood", "Remark" and so on) resolve against it.
            this.VideoActionViewModel = vavm;
            DefaultPlayersAndLabels = new List<string>(defaultPlayersAndLabels);
            this.ConfiguredActionLabels = configuredActionLabels?.ToList();
            this.LaunchDrawView = launchDrawView;
            this.CloseRequested = onExit;
            this.DataContext = vavm;
            InitializeComponent();

            // Escape and Enter both invoke the close callback; the OK button is the only other way
            // this panel closes itself.
            this.KeyDown += (s, e) => HandleKeyDown(e.Key);
            // Placement waits for Loaded, because it needs Parent, the top-level window and
            // measured sizes.
            this.Loaded += (s, e) => ApplyBudgetAndPlace();
        }

        private void ApplyBudgetAndPlace()
        {
            // Measuring with unbounded height lets each scroll viewer report its full content
            // height before any limit is applied.
            MainGrid.Measure(new Size(Width, double.PositiveInfinity));
            // Subtracting the scroll viewers from the total leaves the fixed "chrome" height;
            // Math.Max keeps it from going below zero.
            MeasuredChromeHeight = Math.Max(0, MainGrid.DesiredSize.Height - SectionScrollViewers.Sum(sv => sv.DesiredSize.Height));
            ApplyHeightBudget();
            // Forces a layout pass after the new MaxHeight values, so Bounds are current when
            // PlacePanel centres or clamps.
            UpdateLayout();
            PlacePanel();
        }

        /// <summary>
        /// Restores the saved drag position or centres the panel in its parent, then clamps it. For
        /// a 1000×800 parent and a 560×400 panel, centring gives X = 220 and Y = 200.
        /// </summary>
        private void PlacePanel()
        {
            if (RenderTransform is TranslateTransform transform && Parent is Control parent)
            {
                if (SavedPosition.HasValue)
                {
                    transform.X = SavedPosition.Value.X;
                    transform.Y = SavedPosition.Value.Y;
                }
                else
                {
                    transform.X = (parent.Bounds.Width - Bounds.Width) / 2;
                    transform.Y = (parent.Bounds.Height - Bounds.Height) / 2;
                }
                ClampToParent();
            }
            // Opacity is set to 1 even when no transform or parent is available, so the panel
            // still shows up unplaced.
            Opacity = 1;
        }

        /// <summary>
        /// Keeps the panel's top-left corner within the parent's bounds. For a parent 1000 wide and
        /// a panel 560 wide, X = 700 is pulled to 440; if the panel is wider than the parent,
        /// Max(0, …) pins X to 0.
        /// </summary>
        private void ClampToParent()
        {
            if (RenderTransform is not TranslateTransform transform || Parent is not Control parent)
                return;

            transform.X = Math.Max(0, Math.Min(transform.X, parent.Bounds.Width - Bounds.Width));
            transform.Y = Math.Max(0, Math.Min(transform.Y, parent.Bounds.Height - Bounds.Height));
        }

        /// <summary>
        /// Returns the height the panel's size budget is measured against, in device-independent
        /// units.
        /// </summary>
        private double GetHostHeight()
        {
            // When the window sizes itself to its content, the window's own height follows the
            // panel, so the screen's working area is used instead.
            if (TopLevel.GetTopLevel(this) is Window window &&
                window.SizeToContent != SizeToContent.Manual)
            {
                // Prefers the screen of the owner window, falling back to this window and then the
                // primary screen.
                var screen = window.Screens?.ScreenFromWindow(window.Owner as Window ?? window)
                          ?? window.Screens?.Primary;
                if (screen != null)
                    return screen.WorkingArea.Height / screen.Scaling;
            }

            // Returns 0 when there is no parent, and the caller then skips budgeting.
            return Parent is Control parent ? parent.Bounds.Height : 0;
        }

        /// <summary>
        /// Splits 80% of the host height, minus the chrome, across the chip sections. Each section
        /// first gets the smaller of its need and an even share, then leftover space goes to
        /// sections in order.
        /// </summary>
        private void ApplyHeightBudget()
        {
            if (SectionScrollViewers.Count == 0)
                return;

            double hostHeight = GetHostHeight();
            if (hostHeight <= 0)
                return;

            double cap = 0.8 * hostHeight;
            double available = cap - MeasuredChromeHeight;
            // Example: host 1000 gives cap 800; with chrome 300, available is 500, so two sections
            // get an even share of 250 each.
            double evenShare = available / SectionScrollViewers.Count;

            // A section's need is its content height, but never less than two chip rows. With a
            // 30-high chip row, needs of 40 and 600 become 60 and 600.
            var need = SectionScrollViewers.Select(sv =>
                Math.Max(2 * ChipRowHeight,
                         (sv.Content as Control)?.DesiredSize.Height ?? 0)).ToArray();

            // Continuing the example: allot = [60, 250], so spare = 190.
            var allot = need.Select(n => Math.Min(n, evenShare)).ToArray();
            double spare = available - allot.Sum();
            // Spare space is handed out first-come in section order. In the example, section 0
            // needs nothing more, and section 1 takes min(350, 190) = 190, ending at 440.
            for (int i = 0; i < allot.Length && spare > 0; i++)
            {
                double extra = Math.Min(need[i] - allot[i], spare);
                if (extra <= 0) continue;
                allot[i] += extra;
                spare -= extra;
            }

            // The two-row floor applies again here, so a negative available height still leaves
            // each section two chip rows tall.
            for (int i = 0; i < SectionScrollViewers.Count; i++)
                SectionScrollViewers[i].MaxHeight = Math.Max(2 * ChipRowHeight, allot[i]);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            if (Parent is not Control parent)
                return;

            // Re-budgets heights and re-clamps the position whenever the parent's bounds change.
            // The subscription is disposed on detach.
            ParentBoundsSubscription = parent.GetObservable(BoundsProperty).Subscribe(_ =>
            {
                ApplyHeightBudget();
                ClampToParent();
            });
        }

        /// <summary>
        /// Finds the label list used to order the upper chip section, or returns null to leave that
        /// order alone.
        /// </summary>
        public static IEnumerable<string> ResolveConfiguredActionLabels(
            VideoActionViewModel vavm,
            IEnumerable<DBActionTemplate> templates)
        {
            if (vavm == null || templates == null)
                return null;

            var all = templates.Where(t => t != null).ToList();

            // If the view model's own Action is one of the templates (compared with ==), its
            // labels are used directly.
            if (vavm.Action != null && all.Any(t => t == vavm.Action))
                return vavm.Action.ExtraLabelsToShow;

            // Otherwise the templates are matched by name. Zero or several matches are treated as
            // ambiguous, and null is returned.
            var byName = all.Where(t => t.Name == vavm.ActionName).ToList();
            if (byName.Count != 1)
                return null;

            return byName[0].ExtraLabelsToShow;
        }

        private void HandleKeyDown(Key key)
        {
            switch (key)
            {
                case Key.Escape:
                    CloseRequested.Invoke();
                    break;
                case Key.Enter:
                    CloseRequested.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Builds the visual tree: a 64-high title row, a star-sized content row and a 48-high
        /// button row inside a 560-wide panel.
        /// </summary>
        private void InitializeComponent()
        {
            var isNotesOpenOnButtonClick = false;
            bool addTimeRangeSlider = VideoActionViewModel.StartTime < VideoActionViewModel.EndTime;

            Focusable = true;
            IsTabStop = false;
            Width = 560;
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;

            RenderTransform = new TranslateTransform();
            Opacity = 0;

            MainGrid = new Grid();
            MainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
            MainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            MainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });

            var titleBar = AddTitleBar();
            Grid.SetRow(titleBar, 0);
            MainGrid.Children.Add(titleBar);

            titleBar.PointerPressed += OnPointerPressed;
            titleBar.PointerMoved += OnPointerMoved;
            titleBar.PointerReleased += OnPointerReleased;
            titleBar.PointerCaptureLost += OnPointerCaptureLost;

            var greyContentArea = CreateGreyContentArea(addTimeRangeSlider, isNotesOpenOnButtonClick);
            Grid.SetRow(greyContentArea, 1);
            MainGrid.Children.Add(greyContentArea);

            var buttonSectionGrid = AddConfirmationButtons();
            Grid.SetRow(buttonSectionGrid, 2);
            MainGrid.Children.Add(buttonSectionGrid);

            Content = MainGrid;
        }

        private Border AddTitleBar()
        {
            // Edits the view model's ActionName through the given getter and setter.
            var editableTitleGrid = EditableTitleBar.Create(
                this,
                "ActionName",
                () => VideoActionViewModel.ActionName,
                (name) =>
                {
                    VideoActionViewModel.ActionName = name;
                },
                fontSize: 14,
                naturalMinWidth: 80,
                emptyTextFallback: Labels.GetLabel("AnalyseWindow_Unnamed"),
                iconSource: "FreehandIcon|OnceColor-GreyLight",
                activeIconSource: "FreehandIcon|OnceColor-Green");
            editableTitleGrid.Margin = new Thickness(25, 0, 0, 0);
            editableTitleGrid.HorizontalAlignment = HorizontalAlignment.Left;

            // Each toggle is bound two-way to a boolean property on the DataContext, named by the
            // last argument.
            var thumbsUp = AddToggleButton("ThumbsUpOutlineIcon|OnceColor-GreenSelected", "ThumbsUpFillIcon|OnceColor-Green", "IsGood");
            var thumbsDown = AddToggleButton("ThumbsDownOutlineIcon|OnceColor-RedDarkOutline", "ThumbsDownFillIcon|OnceColor-Red", "IsBad");
            var favorite = AddToggleButton("FavoritesOutlineIcon|OnceColor-BlueGreyLight", "FavoritesFillIcon|OnceColor-ActiveListItemText", "IsFavorite");

            var titlebarGrid = new Grid
            {
                Height = 55,
                ColumnDefinitions = new ColumnDefinitions("*,55,55,55")
            };
            Grid.SetColumn(editableTitleGrid, 0);
            Grid.SetColumn(thumbsUp, 1);
            Grid.SetColumn(thumbsDown, 2);
            Grid.SetColumn(favorite, 3);
            titlebarGrid.Children.Add(editableTitleGrid);
            titlebarGrid.Children.Add(thumbsUp);
            titlebarGrid.Children.Add(thumbsDown);
            titlebarGrid.Children.Add(favorite);

            return new Border
            {
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Background = OnceColorDarkTitle,
                Child = titlebarGrid
            };
        }

        /// <summary>
        /// Wraps a 32×32 image toggle in a border that draws a thin left divider, separating it
        /// from the column before it.
        /// </summary>
        private static Border AddToggleButton(string uncheckedImage, string checkedImage, string bind)
        {
            double imageWidthAndHeight = 16;

            var toggleButton = new ToggleButtonControl
            {
                Width = imageWidthAndHeight * 2,
                Height = imageWidthAndHeight * 2,
                Padding = new Thickness(6),
                Margin = new Thickness(1, 2, 1, 6),
                UncheckedImage = uncheckedImage,
                CheckedImage = checkedImage,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            toggleButton.Bind(ToggleButtonControl.IsCheckedProperty, new Avalonia.Data.Binding(bind) { Mode = Avalonia.Data.BindingMode.TwoWay });

            return new Border()
            {
                BorderThickness = new Thickness(1, 0, 0, 0),
                BorderBrush = (SolidColorBrush)Avalonia.Application.Current.FindResource("OnceColor-GreyDark"),
                Child = toggleButton,
            };
        }

        /// <summary>
        /// Stacks the chip sections, the note editor and, when requested, the duration slider as
        /// auto-height rows. The notesOpenOnButtonClick parameter is not read here.
        /// </summary>
        private Border CreateGreyContentArea(bool addTimeRangeSlider, bool notesOpenOnButtonClick)
        {
            var greyContentGrid = new Grid
            {
                Margin = new Thickness(0),
            };
            greyContentGrid.RowDefinitions = new RowDefinitions("auto, auto, auto");

            int rowIndex = 0;

            // The sections are built here, which also fills SectionScrollViewers and ChipRowHeight
            // before the Loaded handler budgets heights.
            PlayersAndLabelsDisplayedList.Content = ConstructPlayersAndLabelsSelectionPanel();
            Grid.SetRow(PlayersAndLabelsDisplayedList, rowIndex++);
            greyContentGrid.Children.Add(PlayersAndLabelsDisplayedList);

            var noteContainerBorder = ConstructEditNoteTextBox();
            Grid.SetRow(noteContainerBorder, rowIndex++);
            greyContentGrid.Children.Add(noteContainerBorder);

            if (addTimeRangeSlider)
            {
                var timeSliderBorder = AddTimeSlider();
                Grid.SetRow(timeSliderBorder, rowIndex++);
                greyContentGrid.Children.Add(timeSliderBorder);
            }

            return new Border
            {
                CornerRadius = new CornerRadius(0),
                Background = Brush.Parse("#2F3234"),
                Child = greyContentGrid
            };
        }

        private Border AddConfirmationButtons()
        {
            var buttonSectionGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                ColumnDefinitions = new ColumnDefinitions(LaunchDrawView != null ? "Auto,8,Auto" : "Auto"),
                Margin = new Thickness(20, 0, 0, 0)
            };

            var acceptButton = new Button()
            {
                Content = Labels.GetLabel("StdButtonOkLabel"),
                Width = 128,
                Height = 32,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            acceptButton.Classes.Add("Once-OkButton");
            // Marks the click as handled before closing, so it does not bubble further.
            acceptButton.Click += (s, e) => {
                e.Handled = true;
                CloseRequested.Invoke();
            };

            Grid.SetColumn(acceptButton, 0);
            buttonSectionGrid.Children.Add(acceptButton);

            return new Border
            {
                CornerRadius = new CornerRadius(0, 0, 10, 10),
                Background = Brush.Parse("#2F3234"),
                Child = buttonSectionGrid
            };
        }

        /// <summary>
        /// Builds two chip sections. The upper one holds the action's extra labels and selected
        /// players that are not default labels. The lower one holds the defaults.
        /// </summary>
        private StackPanel ConstructPlayersAndLabelsSelectionPanel()
        {
            var panel = new StackPanel { Orientation = Orientation.Vertical };

            // Union removes duplicates, and Except drops defaults. So a selected entry that is not
            // a default still appears above, even if it is not among ExtraLabelsToShow.
            var offered = (VideoActionViewModel.ExtraLabelsToShow.Union(VideoActionViewModel.Players))
                .Except(DefaultPlayersAndLabels)
                .ToList();

            panel.Children.Add(ConstructTagSelectionPanel(
                Labels.GetLabel("EditNoteDialog_TagTitle"),
                OrderByConfiguredLabels(offered),
                "EditNoteDialog_NoActionLabelsMessage"));
            panel.Children.Add(ConstructTagSelectionPanel(
                Labels.GetLabel("EditNoteDialog_LabelTitle"),
                DefaultPlayersAndLabels,
                "EditNoteDialog_NoGeneralLabelsMessage"));

            return panel;
        }

        /// <summary>
        /// Sorts labels by their position in the configured list; unlisted labels get int.MaxValue
        /// and go last. OrderBy is stable, so with configured [B, A] and offered [C, A, B] the
        /// result is [B, A, C].
        /// </summary>
        private IEnumerable<string> OrderByConfiguredLabels(List<string> offered)
        {
            if (this.ConfiguredActionLabels == null)
                return offered;

            return offered.OrderBy(label =>
            {
                int idx = this.ConfiguredActionLabels.IndexOf(label);
                return idx >= 0 ? idx : int.MaxValue;
            });
        }

        /// <summary>
        /// Creates a titled section whose scroll viewer holds either a wrap panel of chips or a
        /// no-items message. The scroll viewer is registered for the height budget.
        /// </summary>
        private Border ConstructTagSelectionPanel(string title, IEnumerable<string> items, string noItemsTextKey)
        {
            var sectionStack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(20, 5, 20, 12) };

            var titleBlock = new TextBlock { Text = title, Foreground = (SolidColorBrush)Avalonia.Application.Current.FindResource("OnceColor-GreyLight"), Margin = new Thickness(0, 0, 0, 4) };
            sectionStack.Children.Add(titleBlock);

            var scrollViewer = new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Margin = new Thickness(0), AllowAutoHide = true };
            SectionScrollViewers.Add(scrollViewer);

            sectionStack.Children.Add(scrollViewer);
            
            var panel = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 2),
                BorderBrush = OnceColorDarkTitle,
                Child = sectionStack
            };

            // Measure one chip to get the actual row height.
            var probe = ConstructPlayerOrLabelSelectionPanel("", check: false, labelClicked: _ => { });
            probe.Measure(new Size(300, 300));
            ChipRowHeight = probe.DesiredSize.Height;
            scrollViewer.MinHeight = 2 * ChipRowHeight;

            // Count() enumerates items, which may be a lazily ordered sequence; it is enumerated
            // again in the loop below.
            if (items.Count() == 0)
            {
                // Show a message if there are no items
                var noItemsMessage = new TextBlock()
                {
                    Text = Labels.GetLabel(noItemsTextKey),
                    FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (SolidColorBrush)Avalonia.Application.Current.FindResource("OnceColor-GreyLight")
                };
                scrollViewer.Content = noItemsMessage;
                return panel;
            }

            var typeSelectionPanel = new WrapPanel
            {
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 0)
            };

            foreach (var item in items)
            {
                // A chip starts selected when its name is in the view model's Players list, which
                // holds the selection for both sections.
                typeSelectionPanel.Children.Add(ConstructPlayerOrLabelSelectionPanel(item, VideoActionViewModel.Players.Contains(item), (label) =>
                    {
                        // Toggles on a copy of the current list and hands the whole new list to
                        // the view model, rather than changing Players in place.
                        List<string> newLabels = VideoActionViewModel.Players.ToList();
                        if (newLabels.Contains(label))
                            newLabels.Remove(label);
                        else
                            newLabels.Add(label);

                        VideoActionViewModel.SetPlayersAndLabels(newLabels);
                }));
            }

            scrollViewer.Content = typeSelectionPanel;

            return panel;
        }

        /// <summary>
        /// Builds one chip. Its green border reflects selection, and clicks are routed through the
        /// Action kept in Tag.
        /// </summary>
        private Border ConstructPlayerOrLabelSelectionPanel(string name, bool check, Action<string> labelClicked)
        {
            var labelBorder = new Border
            {
                Background = OnceColorDarkTitle,
                BorderBrush = check ? (SolidColorBrush)Avalonia.Application.Current.FindResource("OnceColor-Green") : Brushes.Transparent,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4),
                Margin = new Thickness(0, 4, 4, 0)
            };

            // After the click handler runs, the border colour is read back from Players, so it
            // follows what the view model actually stored.
            labelBorder.Tag = new Action(() => {
                labelClicked(name);
                labelBorder.BorderBrush = VideoActionViewModel.Players.Contains(name) ? (SolidColorBrush)Avalonia.Application.Current.FindResource("OnceColor-Green") : Brushes.Transparent;
            });
            var label = new TextBlock
            {
                Text = name ?? "",
                FontSize = 12,
                Height = 18,
                Foreground = OnceColorTextGray,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 480,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            labelBorder.Child = label;
            // Any pointer press on the chip triggers the toggle; the button pressed is not
            // checked.
            labelBorder.PointerPressed += (s, e) =>
            {
                if (s is not Border border)
                    return;
                if (border.Tag is not Action action)
                    return;
                action();
            };

            return labelBorder;
        }

        /// <summary>
        /// Builds the titled note editor, bound two-way to Remark and limited to 500 characters.
        /// </summary>
        private Border ConstructEditNoteTextBox()
        {
            var noteBox = new TextBox
            {
                Height = 70,
                MaxLength = 500,
                Margin = new Thickness(0, 12, 0, 12),
                VerticalContentAlignment = VerticalAlignment.Top,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Foreground = Brushes.White,
                Background = Brushes.Transparent,
                CaretBrush = Brushes.White,
                Focusable = true,
                Watermark = Labels.GetLabel("EditNoteDialog_Placeholder")
            };
            noteBox.Classes.Add("Once-TextboxDark");
            noteBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("Remark") { Mode = Avalonia.Data.BindingMode.TwoWay });

            var noteImage = new ImageControl
            {
                Source = "NoteIcon|OnceColor-GreyInputBackground",
                Margin = new Thickness(16, 18),
                VerticalAlignment = VerticalAlignment.Top
            };

            var noteContainer = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("auto,*"),
            };
            Grid.SetColumn(noteImage, 0);
            noteContainer.Children.Add(noteImage);
            Grid.SetColumn(noteBox, 1);
            noteContainer.Children.Add(noteBox);

            var noteBorder = new Border
            {
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent,
                Margin = new Thickness(0),
                CornerRadius = new CornerRadius(5),
                Background = OnceColorDarkTitle,
                Child = noteContainer,
            };

            // Focus highlights the note area with a green border and lighter icon; losing focus
            // restores the plain look.
            noteBox.GotFocus += (s, e) => {
                noteBorder.BorderBrush = (SolidColorBrush)Avalonia.Application.Current.FindResource("OnceColor-Green");
                noteImage.Source = "NoteIcon|OnceColor-GreyLight";
            };

            noteBox.LostFocus += (s, e) => {
                noteBorder.BorderBrush = Brushes.Transparent; ;
                noteImage.Source = "NoteIcon|OnceColor-GreyInputBackground";
            };

            var editNoteTitle = new TextBlock()
            {
                Margin = new Thickness(2, 5, 0, 8),
                Text = Labels.GetLabel("EditNoteDialog_AddNotesTitle"),
                Foreground = (SolidColorBrush)Avalonia.Application.Current.FindResource("OnceColor-GreyLight")
            };

            var vGrid = new StackPanel
            {
                Margin = new Thickness(20, 0),
                Orientation = Orientation.Vertical
            };
            vGrid.Children.Add(editNoteTitle);
            vGrid.Children.Add(noteBorder);

            return new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 2),
                BorderBrush = OnceColorDarkTitle,
                Margin = new Thickness(0, 5, 0, 0),
                Padding = new Thickness(0, 0, 0, 12),
                Child = vGrid
            };
        }

        /// <summary>
        /// Creates the range slider on the view model's StartTime and EndTime through getter/setter
        /// pairs, and starts it. End is called when the panel is detached.
        /// </summary>
        private Border AddTimeSlider()
        {
            SimpleRangeSliderControl = new SimpleRangeSliderControl()
            {
                Log = Log,
                StartTimeWrapper = (
                    () => VideoActionViewModel.StartTime,
                    (double time) => VideoActionViewModel.StartTime = time),
                EndTimeWrapper = (
                    () => VideoActionViewModel.EndTime,
                    (double time) => VideoActionViewModel.EndTime = time),
                OnExit = () =>
                {
                },
                BitmapLimitXLeft = 16,
                BitmapLimitXRight = 16,
            };
            SimpleRangeSliderControl.Start(string.Empty);

            SliderContainer.Content = SimpleRangeSliderControl;
            // The fixed container height also sets the preview frame width in OnPropertyChanged:
            // 1.25 × 56 = 70.
            SliderContainer.Height = __SLIDER_CONTAINER_HEIGHT;

            var editDurationContainer = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto"), Margin = new Thickness(20, 12, 20, 12) };
            var editDurationTitle = new TextBlock
            {
                Text = Labels.GetLabel("EditNoteDialog_EditDurationTitle"),
                Foreground = (SolidColorBrush)Avalonia.Application.Current.FindResource("OnceColor-GreyLight"),
                [Grid.RowProperty] = 0
            };
            // The title row is set in its initializer, and the slider goes in row 1 below it.
            Grid.SetRow(SliderContainer, 1);
            editDurationContainer.Children.Add(editDurationTitle);
            editDurationContainer.Children.Add(SliderContainer);

            return new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 2),
                BorderBrush = OnceColorDarkTitle,
                Child = editDurationContainer
            };
        }

        /// <summary>
        /// Whenever the panel's bounds change, the slider container is kept at 95% of the panel
        /// width. With the 560 width that is 532.
        /// </summary>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == BoundsProperty && SimpleRangeSliderControl != null)
            {
                SliderContainer.Width = 0.95 * Bounds.Width;
                SimpleRangeSliderControl.PreviewFrameWidth = 1.25f * (float)SliderContainer.Height;
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);

            // Stops the slider started in AddTimeSlider and releases the parent-bounds
            // subscription. Clearing the subscription field keeps a repeated detach from disposing
            // it twice.
            SimpleRangeSliderControl?.End();
            ParentBoundsSubscription?.Dispose();
            ParentBoundsSubscription = null;
        }

        /// <summary>
        /// Starts a drag on a left-button press on the title bar. Capturing the pointer keeps move
        /// events coming when the cursor leaves the title bar.
        /// </summary>
        private void OnPointerPressed(object? s, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(s as Control).Properties.IsLeftButtonPressed)
                return;

            // Only drag from non-interactive elements
            if (e.Source is TextBox || e.Source is ImageControl || e.Source is Image)
                return;

            e.Handled = true;
            IsDraggingPanel = true;
            e.Pointer.Capture(s as Control);
            MoveStartPoint = e.GetCurrentPoint(s as Control).Position;
        }

        /// <summary>
        /// Positions are taken relative to the title bar, which moves with the panel. After each
        /// delta is applied, the grab point sits under the cursor again, so adding each delta
        /// tracks the cursor. There is no clamping while dragging.
        /// </summary>
        private void OnPointerMoved(object? s, PointerEventArgs e)
        {
            if (!IsDraggingPanel)
                return;

            e.Handled = true;
            var currentPoint = e.GetCurrentPoint(s as Control).Position;
            var transform = RenderTransform as TranslateTransform;
            if (transform == null) return;

            var delta = currentPoint - MoveStartPoint;
            transform.X += delta.X;
            transform.Y += delta.Y;
        }

        /// <summary>
        /// Releases capture and records the drop position in the static SavedPosition, so the next
        /// panel opens there.
        /// </summary>
        private void OnPointerReleased(object? s, PointerReleasedEventArgs e)
        {
            IsDraggingPanel = false;
            e.Pointer.Capture(null);
            if (RenderTransform is not TranslateTransform transform)
                return;
            SavedPosition = (transform.X, transform.Y);
        }

        /// <summary>
        /// Losing capture ends the drag without saving the position.
        /// </summary>
        private void OnPointerCaptureLost(object? s, PointerCaptureLostEventArgs e)
        {
            IsDraggingPanel = false;
        }
    }
}

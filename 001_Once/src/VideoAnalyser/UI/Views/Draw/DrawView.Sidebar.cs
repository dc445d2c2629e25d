/*
 * Builds the draw view's sidebar. A two-tab header switches between a drawing page and an actions
 * page, and the actions page stacks a filter row above a clips list and a playlists list with a
 * draggable splitter between the two lists. The lists support drag and drop, with auto-scroll near
 * their edges and a drop row that creates a playlist from a dragged clip.
 * CreateActionsAndPlaylistGridContent must run before the tabs bind their title, because it sets
 * actionsTitleLabel. The dragScrollTimers and newPlaylistDropRow fields are filled while building
 * and are reset by EndSidebarDrag when a drag ends.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

using static Once.VideoAnalyser.UI.Controls.SidebarBuilder;

namespace Once.VideoAnalyser.UI.Views.Draw;

/// <summary>
/// Drawing view for editing and creating tags
/// </summary>
public partial class DrawView : UserControl
{
    /// <summary>
    /// Lays out a 57-pixel tab strip over a content row, where the drawing and actions pages share
    /// row 1. Page switching is left to SetupDrawingAndActionsPages.
    /// </summary>
    private Grid CreateSidebarTabs(int gridRow, int gridColumn, int rowSpan)
    {
        // Makes one flat tab button with an icon in a 24-pixel column and a trimmed label beside
        // it. Only the background marks the selected tab, because the pointer-over and pressed
        // border brushes are overridden to the normal grey.
        Button Segment(string labelKey, string icon, int segmentColumn)
        {
            TextBlock label = new TextBlock
            {
                Text = Labels.GetLabel(labelKey),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The icon's fill is bound to the label's foreground, so the icon follows any text
            // colour the button theme applies on hover or press.
            Path icon2 = new Path
            {
                Data = StreamGeometry.Parse(StringToIImageResolver.GetIconDrawingPath(icon)),
                Stretch = Stretch.Uniform,
                Width = 16,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                [!Shape.FillProperty] = label[!TextBlock.ForegroundProperty],
            };
            label[Grid.ColumnProperty] = 1;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            return new Button()
            {
                Content = new Grid()
                {
                    ColumnDefinitions = new ColumnDefinitions("24,*"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { icon2, label },
                },
                FontSize = 12,
                Padding = new Thickness(8, 0),
                BorderThickness = new Thickness(0, 0, 0, 1), // bottom line on both; the background marks the selected one
                BorderBrush = GreyInputBackground,
                CornerRadius = new CornerRadius(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Cursor = new Cursor(StandardCursorType.Hand),
                [Grid.ColumnProperty] = segmentColumn,
                Resources =
                {
                    ["ButtonBorderBrushPointerOver"] = GreyInputBackground,
                    ["ButtonBorderBrushPressed"] = GreyInputBackground,
                },
            };
        }

        Grid grid = new Grid()
        {
            [Grid.RowProperty] = gridRow,
            [Grid.RowSpanProperty] = rowSpan,
            [Grid.ColumnProperty] = gridColumn,
            RowDefinitions = new RowDefinitions("57,*"),
            Background = GreyDarkColor,
        };
        // The editor panel comes from the canvas control and is placed on the drawing page, so
        // canvasControl must already exist when this runs.
        Border editorPanel = canvasControl!.EditorPanel;

        // ---- Drawing page: sidebar header and controls ----

        TextBlock emptyText = new TextBlock()
        {
            Text = Labels.GetLabel("DrawView_Sidebar_DrawingTab_Empty"),
            Foreground = Brushes.Gainsboro,
            FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(12, 32, 12, 0),
        };
        // Hidden at first. SetupDrawingAndActionsPages below opens the actions tab.
        Panel drawingPage = new Panel { [Grid.RowProperty] = 1, IsVisible = false };
        ScrollViewer emptyScroll;

        // The empty state shows a hint plus the canvas's camera, size and pause panels.
        StackPanel emptyPage = new StackPanel
        {
            Children =
            {
                emptyText,
                canvasControl.CameraAllPanel,
                canvasControl.SizeAllPanel,
                canvasControl.PausesAllPanel,
            },
        };
        // Keep the bounded pane top-anchored when a section's content now overflows it.
        emptyPage.AddHandler(Control.RequestBringIntoViewEvent, (_, e) =>
        {
            // A bring-into-view request from a control nested inside a section is marked handled
            // before it reaches the ScrollViewer, so focusing or growing inner content does not
            // scroll the pane. Requests that target the page or one of the three section panels
            // still pass through.
            if (e.TargetObject is Control target && target != emptyPage
                && !ReferenceEquals(target, canvasControl.CameraAllPanel)
                && !ReferenceEquals(target, canvasControl.SizeAllPanel)
                && !ReferenceEquals(target, canvasControl.PausesAllPanel))
            {
                e.Handled = true;
            }
        });
        emptyScroll = new ScrollViewer { Content = emptyPage };
        drawingPage.Children.Add(emptyScroll);
        // The editor panel is added after the scroll viewer, so when both are visible it draws on
        // top of the empty page.
        drawingPage.Children.Add(editorPanel);

        // ---- Actions page: filter, playlists, clips ----

        Grid actionsPage = CreateActionsAndPlaylistGridContent(1, 0, 1);

        // The actions page has already been built at this point, so actionsTitleLabel reflects
        // this build when a DrawViewModel was the data context.
        Button drawingSegment = Segment("DrawView_Sidebar_DrawingTab_Title", "TelestratorIcon", 0);
        Button actionsSegment = Segment("DrawView_Sidebar_ActionsTab_Title", "ActionsIcon", 2);
        // The actions tab's text is bound to the actions section header's label, so the tab shows
        // the same title text, including its count. Without a label, the tab keeps its localized
        // key text.
        if (actionsTitleLabel != null)
        {
            ((Grid)actionsSegment.Content!).Children.OfType<TextBlock>().First()
                [!TextBlock.TextProperty] = actionsTitleLabel[!LabelControl.TextProperty];
        }

        // The columns are two equal tabs with a one-pixel grey divider between them.
        Grid tabsGrid = new Grid()
        {
            [Grid.RowProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("*,1,*"),
            Children =
            {
                drawingSegment,
                new Border { Background = GreyInputBackground, [Grid.ColumnProperty] = 1 },
                actionsSegment,
            },
        };

        grid.Children.Add(tabsGrid);
        // Both pages sit in row 1 and overlap, so visibility alone decides which page shows.
        grid.Children.Add(drawingPage);
        grid.Children.Add(actionsPage);

        // The segments switch the pages, and the canvas's selection shows its editor on the
        // drawing page.
        SetupDrawingAndActionsPages(emptyPage, drawingPage, actionsPage, drawingSegment, actionsSegment, editorPanel, emptyScroll);

        return grid;

        void SelectSidebarTab(bool actions)
        {
            drawingPage.IsVisible = !actions;
            actionsPage.IsVisible = actions;
            drawingSegment.Background = actions ? Brushes.Transparent : GreyInputBackground;
            actionsSegment.Background = actions ? GreyInputBackground : Brushes.Transparent;
        }
    }

    /// <summary>
    /// The grid is created once and reused through actionAndPlaylistGrid, so the placement
    /// arguments only take effect on the first call. Content is added only when the data context is
    /// a DrawViewModel; otherwise the grid is returned without new children.
    /// </summary>
    private Grid CreateActionsAndPlaylistGridContent(int gridRow, int gridColumn, int rowSpan)
    {
        actionAndPlaylistGrid ??= new Grid
        {
            [Grid.RowProperty] = gridRow,
            [Grid.RowSpanProperty] = rowSpan,
            [Grid.ColumnProperty] = gridColumn,
            Background = GreyDarkColor,
        };

        if (DataContext is not DrawViewModel vm)
        {
            return actionAndPlaylistGrid;
        }

        // Row 0 holds the filter bar at its natural height, and row 1 gives the remaining height
        // to the split clips and playlists area.
        actionAndPlaylistGrid.RowDefinitions = new RowDefinitions("Auto,*");

        actionAndPlaylistGrid.Children.Add(FilterGrid(0));

        ScrollViewer actionsScroll = CreateVideoActionList(1);
        ScrollViewer playlistsScroll = CreateActionPlaylists(1);

        // Auto-scroll a list while a drag hovers its upper or lower edge.
        dragScrollTimers.Clear();
        // The timer list is cleared first, so it holds only the timers of the two lists built
        // here, which EndSidebarDrag stops.
        SetupDragScroll(actionsScroll);
        SetupDragScroll(playlistsScroll);

        // Section headers
        Grid actionsHeader = SidebarSectionHeader("ActionsIcon", out var actionsLabel);
        // Stored so CreateSidebarTabs can bind the actions tab text to this header label.
        actionsTitleLabel = actionsLabel;
        Grid playlistsHeader = SidebarSectionHeader("PlaylistIcon", out var playlistsLabel);

        // Shown when the user has not yet grouped any clip into a playlist.
        TextBlock noPlaylists = new()
        {
            [Grid.RowProperty] = 1,
            Text = Labels.GetLabel("ActionPlaylist_NoPlaylists"),
            FontSize = 12,
            Foreground = GreyLightColor,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(16, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };

        // Subscribe to ViewModel changes (stored so we can re-subscribe on DataContext change):
        // the tab titles count the lists, and the empty placeholder follows the playlists, which
        // exist only once an analysis is open.
        subscribeToViewModel = (disposables) =>
        {
            SetupSidebarTabTitles(vm, actionsLabel, playlistsLabel, noPlaylists);
        };
        // The subscription delegate is kept so it can be replayed on a new view model, and it is
        // run once now with a fresh CompositeDisposable.
        viewModelSubscriptions = new CompositeDisposable();
        subscribeToViewModel(viewModelSubscriptions);

        // Create-playlist button in the playlists header.
        Border createButton = new Border
        {
            [Grid.ColumnProperty] = 3,
            Background = Brushes.Transparent,
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new ImageControl()
            {
                Source = "PlusIcon|OnceColor-GreyLight",
                Width = 10,
                Height = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        ToolTip.SetTip(createButton, Labels.GetLabel("ActionPlaylist_Create"));
        createButton.PointerPressed += (_, e) =>
        {
            // Only a left press creates a playlist, so other buttons fall through without being
            // handled.
            if (!e.GetCurrentPoint(createButton).Properties.IsLeftButtonPressed)
            {
                return;
            }
            // The next shared accent colour is picked before the command runs. The null parameter
            // creates an empty playlist, unlike the drop row, which passes the dragged clip.
            vm.SharedAccentColorName = vm.NextSharedAccentColorName();
            vm.CreateNewPlaylistCommand.Execute(null);
            e.Handled = true;
        };
        playlistsHeader.Children.Add(createButton);

        Grid actionsContent = new Grid
        {
            [Grid.RowProperty] = 0,
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { actionsHeader, actionsScroll },
        };

        // Permanent drop target below the playlists for creating a new one,
        // matching the hover and drag feedback of the in-list rows
        newPlaylistDropRow = CreateNewPlaylistDropRow(vm);
        // Row 2 of the playlists grid is sized Auto, so the drop row takes space only while it is
        // visible.
        Grid.SetRow(newPlaylistDropRow, 2);

        // The "no playlists" text shares row 1 with the playlists list. It is not hit-testable, so
        // pointer and drag input reaches the list underneath.
        Grid playlistContent = new Grid
        {
            [Grid.RowProperty] = 2,
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Children = { playlistsHeader, playlistsScroll, noPlaylists, newPlaylistDropRow },
        };

        // Draggable splitter between the clips and the playlists sections.
        GridSplitter splitter = new GridSplitter
        {
            [Grid.RowProperty] = 1,
            ResizeDirection = GridResizeDirection.Rows,
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, -3),
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
            ZIndex = 2,
        };
        // The resize cursor is also set on the whole grid, so it persists when the pointer slides
        // off the thin splitter mid-drag. This flag stops PointerExited from resetting it until
        // the drag completes.
        bool splitterDragged = false;
        splitter.PointerEntered += (_, _) =>
        {
            if (!splitterDragged)
            {
                actionAndPlaylistGrid.Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
            }
        };
        splitter.PointerExited += (_, _) =>
        {
            if (!splitterDragged)
            {
                actionAndPlaylistGrid.Cursor = Cursor.Default;
            }
        };
        splitter.DragStarted += (_, _) => splitterDragged = true;
        splitter.DragCompleted += (_, _) =>
        {
            splitterDragged = false;
            // After a drag, the default cursor returns only if the pointer has left the splitter;
            // otherwise the resize cursor stays for further dragging.
            if (!splitter.IsPointerOver)
            {
                actionAndPlaylistGrid.Cursor = Cursor.Default;
            }
        };

        // The star rows split the height 2:1 after the fixed three-pixel splitter row. For
        // example, 300 pixels gives 198 to clips and 99 to playlists, and each section keeps at
        // least 72 pixels.
        Grid bottomGrid = new Grid()
        {
            [Grid.RowProperty] = 1,
            RowDefinitions = new RowDefinitions("2*,Auto,*"),
        };
        bottomGrid.RowDefinitions[0].MinHeight = bottomGrid.RowDefinitions[2].MinHeight = 72;
        bottomGrid.RowDefinitions[1].Height = new GridLength(3);
        bottomGrid.Children.Add(actionsContent);
        bottomGrid.Children.Add(splitter);
        bottomGrid.Children.Add(playlistContent);

        actionAndPlaylistGrid.Children.Add(bottomGrid);

        return actionAndPlaylistGrid;
    }

    // Auto-scroll a list while a drag hovers its upper or lower edge.
    private void SetupDragScroll(ScrollViewer scroll)
    {
        // While a drag hovers the list, the step is shared between the DragOver handler, which
        // sets it, and the timer, which applies it.
        double dragScrollStep = 0;
        DispatcherTimer dragScrollTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
        dragScrollTimers.Add(dragScrollTimer);
        dragScrollTimer.Tick += (s, e) =>
        {
            // The maximum offset is clamped to 0 so that a list shorter than its viewport never
            // scrolls. Each 30 ms tick moves the list 14 pixels, about 467 pixels per second.
            double maxOffset = Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height);
            scroll.Offset = new Vector(scroll.Offset.X, Math.Clamp(scroll.Offset.Y + dragScrollStep, 0, maxOffset));
        };
        DragDrop.SetAllowDrop(scroll, true);
        // This handler is registered with handled events included, so it still runs when a row
        // below has already handled DragOver.
        scroll.AddHandler(DragDrop.DragOverEvent, (s, e) =>
        {
            // A drag that is over the list's empty space rather than over a row is refused.
            if (ReferenceEquals(e.Source, scroll))
            {
                e.DragEffects = DragDropEffects.None;
            }
            const double band = 36;
            double y = e.GetPosition(scroll).Y;
            // With a 400-pixel-high list, y below 36 scrolls up, y above 364 scrolls down, and the
            // timer runs only while the step is non-zero.
            dragScrollStep = y < band ? -14 : y > scroll.Bounds.Height - band ? 14 : 0;
            dragScrollTimer.IsEnabled = dragScrollStep != 0;
        }, RoutingStrategies.Bubble, true);
        // Leaving the list or dropping stops the scrolling. EndSidebarDrag also stops it for drags
        // that end elsewhere.
        scroll.AddHandler(DragDrop.DragLeaveEvent, (s, e) => dragScrollTimer.Stop(), RoutingStrategies.Bubble, true);
        scroll.AddHandler(DragDrop.DropEvent, (s, e) => dragScrollTimer.Stop(), RoutingStrategies.Bubble, true);
    }

    // Bottom drop target: drop a highlight to create a new playlist from it.
    private Control CreateNewPlaylistDropRow(DrawViewModel vm)
    {
        // The drop row starts hidden, and EndSidebarDrag hides it again after a drag.
        Panel row = DashedBox("ActionPlaylist_Create", out Rectangle outline);
        row.Height = 36;
        row.Margin = new Thickness(8, 0, 8, 10);
        row.IsVisible = false;

        DragDrop.SetAllowDrop(row, true);
        row.AddHandler(DragDrop.DragOverEvent, (s, e) =>
        {
            e.Handled = true;
            // Playlists, clips dragged out of a playlist, and drags with no clip data are refused,
            // and the outline stays unhighlighted.
            if (IsPlaylistDrag(e) || e.DataTransfer.TryGetValue(VideoActionDragFormat) is null)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }
            outline.Stroke = Rim;
            // The drop is offered only as a link, and only if the source allows linking; otherwise
            // the effect becomes None.
            e.DragEffects = e.DragEffects & DragDropEffects.Link;
        });
        row.AddHandler(DragDrop.DragLeaveEvent, (s, e) => outline.Stroke = FaceHoverBorder);
        row.AddHandler(DragDrop.DropEvent, (s, e) =>
        {
            e.Handled = true;
            outline.Stroke = FaceHoverBorder;
            // The outline is reset before the check. Only a clip that is not already in a playlist
            // becomes the seed of a new playlist.
            if (e.DataTransfer.TryGetValue(VideoActionDragFormat) is { } dragged && !DrawViewModel.IsPlaylistClip(dragged))
            {
                vm.CreateNewPlaylistCommand.Execute(dragged);
            }
        });

        return row;
    }

    // Dashed placeholder box used by the actions pane's drop target below the playlists.
    private static Panel DashedBox(string labelKey, out Rectangle outline)
    {
        // The out parameter hands the dashed outline back to the caller, which recolours it for
        // drag feedback. The dashes are 4 pixels on and 3 off.
        outline = new Rectangle
        {
            Stroke = FaceHoverBorder,
            StrokeThickness = 1,
            StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 3 },
            RadiusX = 4,
            RadiusY = 4,
        };
        // The transparent background makes the whole box hit-testable for drag events, while the
        // label ignores input.
        return new Panel
        {
            Background = Brushes.Transparent,
            Children =
            {
                outline,
                new LabelControl
                {
                    Text = Labels.GetLabel(labelKey),
                    FontSize = 12,
                    Foreground = Brushes.Gainsboro,
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
    }

    // True when the drag carries a playlist, or a clip grabbed from a playlist row.
    private bool IsPlaylistDrag(DragEventArgs e)
    {
        // Because && binds tighter than ||, this is true for any playlist payload, or for a clip
        // payload that the view model reports as belonging to a playlist.
        return e.DataTransfer.TryGetValue(PlaylistDragFormat) != null
            || e.DataTransfer.TryGetValue(VideoActionDragFormat) is { } video && DrawViewModel.IsPlaylistClip(video);
    }

    // End any in-flight sidebar drag: stop auto-scroll and hide drop indicators.
    private void EndSidebarDrag()
    {
        // Every edge-scroll timer registered by SetupDragScroll is stopped, because a drag that
        // ends outside a list never raises its leave or drop event.
        foreach (DispatcherTimer timer in dragScrollTimers)
        {
            timer.Stop();
        }
        ClearDropIndicator();
        if (newPlaylistDropRow != null)
        {
            newPlaylistDropRow.IsVisible = false;
        }
    }
}

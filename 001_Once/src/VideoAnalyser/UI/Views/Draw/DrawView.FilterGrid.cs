/*
 * Builds the Draw view's sidebar pieces: the filter toolbar row bound to a DrawViewModel, section
 * header grids, and drag handling that lets a clip row be dragged out as a video action.
 * FilterGrid wires its toggles and checkbox to view-model properties by binding, and the
 * extra-options toggle drives the fav-marks date calendars and a popup created by
 * CreateExtraOptionsPopUp. SetupClipDrag keeps per-row press and drag state in closure variables
 * shared by three pointer handlers, so the order press, move, release matters. When a drag is
 * under way it shows the new-playlist drop row and calls EndSidebarDrag when it ends.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.LiveAnalysis.Controls;

namespace Once.VideoAnalyser.UI.Views.Draw;

public partial class DrawView : UserControl
{
    // Attaches drag handlers to one chip row. Once the pointer has moved past the threshold,
    // DoDragDropAsync starts the drag carrying the row's video action.
    private void SetupClipDrag(TaggedActionMiniPanelControl row, VideoActionViewModel action, DrawViewModel vm, bool offersNewPlaylist)
    {
        // These locals are captured by the three handlers below, so each row gets its own
        // independent press/drag state rather than sharing one across the sidebar.
        var isDragging = false;
        var isPressed = false;
        PointerPressedEventArgs? pressArgs = null;
        var pressPoint = new Avalonia.Point();

        row.PointerPressed += (s, e) =>
        {
            // Only a left-button press arms a drag; right or middle presses leave the state
            // untouched.
            if (e.GetCurrentPoint(this).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
            {
                isPressed = true;
                // The press event args are kept because DoDragDropAsync needs the originating
                // pointer event, not the later move event.
                pressArgs = e;
                pressPoint = e.GetPosition(this);
                // Marking the press handled stops it from routing on to parent controls once this
                // row has claimed it.
                e.Handled = true;
            }
        };

        row.PointerMoved += async (s, e) =>
        {
            // Nothing happens unless a press is armed and no drag is already running, so repeated
            // move events during an active drag return here.
            if (!isPressed || isDragging || pressArgs is null) return;
            // Small jitter under the threshold keeps the gesture a plain press instead of a drag.
            if (!MovedFarEnough(pressPoint, e.GetPosition(this))) return;
            // Dragging is refused while the player is in the PLAYING state; the press stays armed,
            // so a later move after playback stops can still start it.
            if (vm.VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING) return;

            // Set before the await so that moves arriving while the drag is in progress hit the
            // guard above.
            isDragging = true;

            var item = new DataTransferItem();
            // The action travels under the custom drag format for drop targets in this app, with a
            // text entry beside it.
            item.Set(VideoActionDragFormat, action);
            // The text entry falls back to the literal "video-action" when the action or its name
            // is null.
            item.Set(DataFormat.Text, action?.ActionName ?? "video-action");
            var dataTransfer = new DataTransfer();
            dataTransfer.Add(item);

            row.Background = GreyDarkColor;
            // The new-playlist drop row is revealed only for rows that offer it and only if that
            // row has been built.
            if (offersNewPlaylist && newPlaylistDropRow != null) newPlaylistDropRow.IsVisible = true;

            // Control resumes only when the drag finishes, whether dropped or cancelled, so the
            // reset below runs in both cases.
            await DragDrop.DoDragDropAsync(pressArgs, dataTransfer, DragDropEffects.Link);

            // Restores the row's transparent background and clears the flags so the next press
            // starts fresh.
            row.Background = new SolidColorBrush(Colors.Transparent);
            isPressed = false;
            isDragging = false;
            EndSidebarDrag();
        };

        // Releasing without dragging disarms the row, so a later move with no button down does not
        // start a drag.
        row.PointerReleased += (s, e) =>
        {
            pressArgs = null;
            isPressed = false;
            isDragging = false;
        };
    }

    // Label followed by the count in parentheses; falls back to the bare label when the
    // count is zero or less.
    private static string TitleWithCount(string labelKey, int count)
    {
        var label = Labels.GetLabel(labelKey);
        // For example a count of 3 gives "Label (3)", while 0 or a negative count gives just
        // "Label".
        return count > 0 ? $"{label} ({count})" : label;
    }

    private static bool MovedFarEnough(Avalonia.Point from, Avalonia.Point to)
    {
        // Each axis is tested on its own against 8 units rather than by straight-line distance:
        // from (10,10) to (15,18) gives dx 5 and dy 8, so it counts as far enough.
        return Math.Abs(to.X - from.X) >= 8 || Math.Abs(to.Y - from.Y) >= 8;
    }
    /// <summary>
    /// Builds a 36-high header row with a top divider, a white icon and a label; the label is
    /// handed back through the out parameter so the caller can set its text.
    /// </summary>
    private Grid SidebarSectionHeader(string icon, out LabelControl label)
    {
        // Columns are a 12-wide left gap, a 22-wide icon slot, the label taking the remaining
        // width, and an Auto column that this method leaves empty.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("12,22,*,Auto"),
            Height = 36,
            Background = Brushes.Transparent
        };

        // A 1-high line spanning all four columns draws the divider along the top edge; it ignores
        // hit testing so it never takes pointer input.
        headerGrid.Children.Add(new Border
        {
            Height = 1,
            Background = UI.Controls.SidebarBuilder.FaceBorder,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Top,
            [Grid.ColumnSpanProperty] = 4
        });

        // The image source string joins the icon key with a colour suffix, the same "key|colour"
        // form used by the other icons in this file.
        headerGrid.Children.Add(new ImageControl
        {
            Source = $"{icon}|OnceColor-White",
            Width = 16,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 1
        });

        label = new LabelControl
        {
            FontSize = 13,
            FontWeight = FontWeight.DemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 2
        };
        headerGrid.Children.Add(label);

        return headerGrid;
    }

    /// <summary>
    /// Builds the toolbar placed in the given row of the parent grid; without a DrawViewModel as
    /// DataContext it returns an empty grid in that row.
    /// </summary>
    private Grid FilterGrid(int gridRow)
    {
        if (DataContext is null || DataContext is not DrawViewModel)
            return new Grid { [Grid.RowProperty] = gridRow };

        var vm = DataContext as DrawViewModel;
        // The fixed height of 48 fits the 30-high button groups inside the vertical margins of 11
        // and 9 on the container.
        var filterGrid = new Grid { [Grid.RowProperty] = gridRow };
        filterGrid.Height = 48;
        // Three columns hold, left to right, the search toggle, the filter button group and the
        // selection group.
        var containerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 11, 13, 9)
        };

        filterGrid.Children.Add(containerGrid);
        
        // Magnifier - search tool
        var magnifierBorder = new Border
        {
            BorderBrush = GreyInputBackground,
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(0, 0, 2, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Width = 30,
            Height = 30,
            Child = new ToggleButtonControl
            {
                Width = 16,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                UncheckedImage = "MagnifierToolIcon|OnceColor-GreyLight",
                CheckedImage = "MagnifierToolIcon|OnceColor-White",
                DisabledImage = "MagnifierToolIcon|OnceColor-Disabled",
                Command = vm!.SearchVideoActionCommand,
                IsAutoToggleOn = false,
                [!ToggleButtonControl.IsCheckedProperty] = new Avalonia.Data.Binding("IsSearchDialogVisible") { Source = vm }
            },
            [Grid.ColumnProperty] = 0
        };
        containerGrid.Children.Add(magnifierBorder);
        
        // Four 30-wide columns hold the like, dislike, favourite and drawings-filter toggles; the
        // first three are wrapped in borders whose 1-wide right edge draws the divider between
        // buttons.
        var likeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("30,30,30,30"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        
        // container for Like, Dislike, Favorite buttons
        var lgdContainer = new Border
        {
            BorderBrush = GreyInputBackground,
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(2, 0, 2, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Height = 30,
            Child = likeGrid,
            [Grid.ColumnProperty] = 1
        };
        containerGrid.Children.Add(lgdContainer);
        
        // Like button
        likeGrid.Children.Add(new Border
        {
            [Grid.ColumnProperty] = 0,
            BorderBrush = GreyInputBackground,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Height = 30,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new ToggleButtonControl
            {
                Width = 16,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                UncheckedImage = "ThumbsUpOutlineIcon|OnceColor-GreyLight", 
                CheckedImage = "ThumbsUpFillIcon|OnceColor-White", 
                [!ToggleButtonControl.IsCheckedProperty] = new Avalonia.Data.Binding("IsGoodFilterOn") { Source = vm },
            }
        });
        
        // Dislike button
        likeGrid.Children.Add(new Border
        {
            [Grid.ColumnProperty] = 1,
            BorderBrush = GreyInputBackground,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Height = 30,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new ToggleButtonControl
            {
                Width = 16,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                UncheckedImage = "ThumbsDownOutlineIcon|OnceColor-GreyLight", 
                CheckedImage = "ThumbsDownFillIcon|OnceColor-White", 
                [!ToggleButtonControl.IsCheckedProperty] = new Avalonia.Data.Binding("IsBadFilterOn") { Source = vm },
            }
        });
        
        // Favorites button
        likeGrid.Children.Add(new Border
        {
            [Grid.ColumnProperty] = 2,
            BorderBrush = GreyInputBackground,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Height = 30,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new ToggleButtonControl
            {
                Width = 16,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                UncheckedImage = "FavoritesOutlineIcon|OnceColor-GreyLight", 
                CheckedImage = "FavoritesFillIcon|OnceColor-White", 
                [!ToggleButtonControl.IsCheckedProperty] = new Avalonia.Data.Binding("IsFavoriteFilterOn") { Source = vm },
            }
        });
        
        // Drawing filter
        likeGrid.Children.Add(new ToggleButtonControl
        {
            [Grid.ColumnProperty] = 3,
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            UncheckedImage = "TelestratorIcon|OnceColor-GreyLight",
            CheckedImage = "TelestratorIcon|OnceColor-White",
            [!ToggleButtonControl.IsCheckedProperty] = new Avalonia.Data.Binding("HasDrawingsFilterOn") { Source = vm },
        });
        
        // Two 30-wide columns hold the select-all checkbox and the extra-options toggle.
        var selectionGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("30,30"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var selectionContainer = new Border
        {
            BorderBrush = GreyInputBackground,
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(2, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = selectionGrid,
            [Grid.ColumnProperty] = 2
        };
        containerGrid.Children.Add(selectionContainer);
        
        selectionGrid.Children.Add(new Border
        {
            [Grid.ColumnProperty] = 0,
            BorderBrush = GreyInputBackground,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Height = 30,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new CheckboxControl
            {
                [!CheckboxControl.IsCheckedProperty] = new Avalonia.Data.Binding("IsSelectedAll") { Source = vm },
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Width = 16,
                Height = 16,
            }
        });
        
        // With a OneWayToSource binding the toggle writes its checked state into ShowExtraOptions,
        // but changes made to that property on the view model do not flow back to the button.
        var ExtraOptionsToggleButton = new ToggleButtonControl
        {
            UncheckedImage = "MoreOptionsIcon|OnceColor-GreyLight",
            CheckedImage = "MoreOptionsIcon|OnceColor-White",
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 1,
            [!ToggleButtonControl.IsCheckedProperty] = new Avalonia.Data.Binding("ShowExtraOptions") { Source = vm, Mode = Avalonia.Data.BindingMode.OneWayToSource },
        };
        // Each tap drops the fav-marks category picker, detaching it from its host and clearing
        // the reference.
        ExtraOptionsToggleButton.Tapped += (_, _) =>
        {
            _favMarksCatPickerHost?.Child = null;
            _favMarksCatPicker = null;
            // The calendars are filled only when extra options are now shown, reading the value
            // the binding has pushed into the view model.
            if (vm?.ShowExtraOptions == true)
            {
                var fmDate = vm.FavMarksFromDate;
                if (!fmDate.HasValue)
                {
                    // With no from-date yet, today is used and written back to the view model so
                    // it and the calendar agree.
                    fmDate = new DateTimeOffset(DateTime.Today);
                    vm.FavMarksFromDate = fmDate;
                }

                // The calendars show the range only where they have been built.
                _favMarksFromCal?.SelectedDate = fmDate;
                // The to-date is passed through as it stands, so the calendar gets no selection
                // when the view model has no end date.
                _favMarksToCal?.SelectedDate = vm.FavMarksToDate;
            }
        };
        selectionGrid.Children.Add(ExtraOptionsToggleButton);
        // The extra-options popup is added to the toolbar grid itself, so it lives in the same row
        // as the buttons that open it.
        filterGrid.Children.Add(CreateExtraOptionsPopUp());

        return filterGrid;
    }

}

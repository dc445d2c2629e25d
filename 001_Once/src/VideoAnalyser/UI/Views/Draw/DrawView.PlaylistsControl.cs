/*
 * Builds, in code, the two parts of one playlist row in the draw view: a header grid of controls
 * and a collapsible list of the playlist's actions beneath it. Both parts bind directly to the
 * same ActionPlaylistViewModel through explicit Binding sources, and ShowActions links them: the
 * header's expand toggle and plus icon write it, and the action list's visibility reads it. Header
 * controls that act beyond the row go through commands on the view's DrawViewModel, which must
 * already be the view's DataContext when the header is built. Pointer presses, moves and releases
 * on the header are handed to a PlaylistItemHandlers object built for that row.
 */
using System;
using System.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Styling;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.ViewModels;

namespace Once.VideoAnalyser.UI.Views.Draw
{
    public partial class DrawView
    {
        // Creates the list of actions shown below an expanded playlist
        private Grid CreatePlaylistActionsTemplate(ActionPlaylistViewModel actionPlaylist)
        {
            // The whole action list is visible only while the playlist's ShowActions is true, so
            // collapsing the row hides the list without removing its items; the top margin of 10
            // separates it from the header row above.
            Grid grid = new Grid
            {
                [!IsVisibleProperty] = new Binding("ShowActions") { Source = actionPlaylist }, Margin = new Avalonia.Thickness(0, 10, 0, 0)
            };

            // Actions are stacked top to bottom in a VirtualizingStackPanel, so containers are
            // realized for the items in view rather than for every action. ItemsSource is bound
            // two-way to the playlist's FilteredActions. Each action is drawn by the template that
            // Create_FuncDataTemplate_VideoActionViewModel builds for this playlist, and the false
            // argument turns off template recycling, so each item gets a freshly built control
            // instead of reusing one.
            grid.Children.Add(new ItemsControl
            {
                ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(() => new VirtualizingStackPanel
                    { Orientation = Avalonia.Layout.Orientation.Vertical }), Background = Avalonia.Media.Brushes.Transparent,

                [!ItemsControl.ItemsSourceProperty] = new Binding("FilteredActions") { Source = actionPlaylist, Mode = BindingMode.TwoWay },
                Margin = new Avalonia.Thickness(0, 0, 0, 10),
                ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<VideoActionViewModel>(Create_FuncDataTemplate_VideoActionViewModel(true, null, actionPlaylist), false)
            });

            return grid;
        }

        // Creates the playlist control for the DrawViewPlaylist
        // with its layout, content, and functionality
        private Grid CreatePlaylistControls(ActionPlaylistViewModel actionPlaylist)
        {
            // Seven columns hold, in order, the checkbox, time sort, A-Z sort, expand toggle, plus
            // icon, play button and the title, which takes the remaining width. The plus column is
            // 24 wide because its border puts 4 of padding on each side of a 12-wide icon, 20 in
            // total. The transparent background makes empty parts of the row hit-testable, so
            // pointer events over gaps between controls still reach the grid's handlers.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("20,20,20,20,24,20,*"),
                Background = Avalonia.Media.Brushes.Transparent,
                DataContext = actionPlaylist
            };

            // The play, rename, delete and other menu commands live on the view's DrawViewModel.
            // If the view's DataContext is not one at this moment, the row comes back as an empty
            // grid with only its columns and DataContext set, and nothing here rebuilds it if the
            // DataContext changes later.
            if (DataContext is not DrawViewModel parentVm) return grid;

            // Set variables used for drag and drop of playlists
            bool isDragging = false;
            bool isPressed = false;
            DataTransfer dragData = null;
            // This holds the press that a drag is measured from and handed to DoDragDropAsync. It must
            // be set before any move handling reads its position.
            PointerPressedEventArgs dragStartEventArgs = null;
            int clickCnt = 0;
            
            // Define event handlers as named methods for better readability and maintainability
            void GridOnPointerPressed(object _, PointerPressedEventArgs args)
            {
                if (args.ClickCount != 2 && args.ClickCount != 3 || !isPressed)
                    return;

                clickCnt = args.ClickCount;
                isPressed = false;
            }

            // Drag and drop handling functions
            void GridOnPointerMoved(object? _, PointerEventArgs args)
            {


                // If the user starts to drag while pressing the Playlist get ready to drag the playlist
                if (isDragging == false && isPressed == true)
                {
                    if (!args.GetCurrentPoint(grid).Properties.IsLeftButtonPressed)
                        return;

                    PointerPoint currentPosition = args.GetCurrentPoint(grid);
                    if (Math.Abs(currentPosition.Position.X - dragStartEventArgs.GetCurrentPoint(grid).Position.X) < 10 &&
                        Math.Abs(currentPosition.Position.Y - dragStartEventArgs.GetCurrentPoint(grid).Position.Y) < 10)
                        return;

                    var item = new DataTransferItem();
                    // Drop targets must read the data in this same format. The payload is the
                    // row's view model instance.
                    item.Set(PlaylistDragFormat, actionPlaylist);
                    dragData = new DataTransfer();
                    dragData.Add(item);
                    // This flag is set before DoDragDropAsync so other handlers in the view can see
                    // that a playlist drag is in progress. It is cleared again when the pointer is
                    // released.
                    runningDrag = true;
                    // DoDragDropAsync is given the stored press event args, not the current move
                    // args, so the drag is tied to the original press.
                    _ = DragDrop.DoDragDropAsync(dragStartEventArgs, dragData, DragDropEffects.Move);
                }
            }

            void GridOnPointerReleased(object _, PointerReleasedEventArgs __)
            {
                // Resets the mouse down position to ensure drag is only triggered when dragging and not clicking
                isDragging = false;
                isPressed = false;
                runningDrag = false;
            }

            // A left press on the row arms the drag of the playlist and the next move starts it;
            // each row keeps its own drag state.
            var handlers = new PlaylistItemHandlers { owner = this, parentVm = parentVm, actionPlaylist = actionPlaylist, grid = grid };
            // A new PlaylistItemHandlers instance is created on every call and given the view, the
            // parent view model, the playlist and this grid. The three events are subscribed on
            // the grid itself, so presses on child controls reach them as the routed events bubble
            // up, unless a child marks them handled first.
            grid.PointerPressed += handlers.OnPointerPressed;
            grid.PointerMoved += handlers.OnPointerMoved;
            grid.PointerReleased += handlers.OnPointerReleased;
            // The checkbox writes the playlist's IsSelected through a two-way binding. The two
            // sort buttons after it call SortActions on the captured playlist from their lambdas,
            // passing true for one and false for the other; the lambdas ignore the command
            // parameter, so CommandParameter does not choose which playlist is sorted.
            grid.Children.Add(new UI.Controls.CheckboxControl
                { [Grid.ColumnProperty] = 0, [!UI.Controls.CheckboxControl.IsCheckedProperty] = new Binding("IsSelected") { Source = actionPlaylist, Mode = BindingMode.TwoWay }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Width = 16, Height = 16, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType .Hand) });

            // this button sorts actions by time of the action
            grid.Children.Add(new ImageButtonControl
            {
                [Grid.ColumnProperty] = 1,
                Width = 16,
                Height = 16,
                Image = "avares://AlraLia/Resources/Views/Icons/DrawView/filter-icons/icon-playlist-sort19-gray.png",
                HoverImage = "avares://AlraLia/Resources/Views/Icons/DrawView/filter-icons/icon-playlist-sort19-green.png",
                Focusable = true,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                UseLayoutRounding = true,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType .Hand),
                Command = new RelayCommand<ActionPlaylistViewModel>(_ => actionPlaylist.SortActions(true), null),
                CommandParameter = actionPlaylist
            });
            
            // this button will sort actions alphabetically
            grid.Children.Add(new ImageButtonControl
            {
                [Grid.ColumnProperty] = 2,
                Width = 16,
                Height = 16,
                Image = "avares://AlraLia/Resources/Views/Icons/DrawView/filter-icons/icon-playlist-sortAZ-gray.png",
                HoverImage = "avares://AlraLia/Resources/Views/Icons/DrawView/filter-icons/icon-playlist-sortAZ-green.png",
                Focusable = true,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                UseLayoutRounding = true,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType .Hand),
                Command = new RelayCommand<ActionPlaylistViewModel>(_ => actionPlaylist.SortActions(false), null),
                CommandParameter = actionPlaylist
            });

            // The expand toggle is two-way bound to ShowActions, so checking it shows the list
            // built by CreatePlaylistActionsTemplate and unchecking hides it. It is shown only
            // while HasActions is true, and its 10x10 size sits centred in a 20-wide column. The
            // variable is kept so the plus icon's handler can flip it.
            var btn = new UI.Controls.ToggleButtonControl
            {
                [Grid.ColumnProperty] = 3,
                Width = 10,  
                Height = 10,
                [!UI.Controls.ToggleButtonControl.IsCheckedProperty] = new Binding("ShowActions") { Source = actionPlaylist, Mode = BindingMode.TwoWay },
                [!ToggleButtonControl.IsVisibleProperty] = new Binding("HasActions") { Source = actionPlaylist },
                UncheckedImage= "CollapsedSectionTriangle|OnceColor-GreyLight",
                UncheckedHoverImage= "CollapsedSectionTriangle|OnceColor-White",
                CheckedImage = "ExpandedSectionTriangle|OnceColor-GreyLight",
                CheckedHoverImage = "ExpandedSectionTriangle|OnceColor-White",
                Focusable = true,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                UseLayoutRounding = true,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType .Hand)
            };
            grid.Children.Add(btn);

            // The plus icon is not a button: the Border wraps a plain ImageControl and its own
            // PointerPressed handler does the work. The padding around the 12x12 icon, on a
            // transparent background, widens the area that reacts to a press.
            var border = new Border
            {
                [Grid.ColumnProperty] = 4,
                Background = Avalonia.Media.Brushes.Transparent,
                Padding = new Avalonia.Thickness(4),
                Child = new UI.Controls.ImageControl()
                {
                    Source = "PlusIcon|OnceColor-GreyLight",
                    Width = 12,  
                    Height = 12,  
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                },
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType .Hand)
            };
            border.PointerPressed += (_, e) =>
            {
                // IsChecked is a nullable bool; flipping it writes ShowActions back through the
                // toggle's two-way binding, so for example false becomes true and the action list
                // appears. A null value is skipped and left as it is.
                if (btn.IsChecked != null)
                    btn.IsChecked = !btn.IsChecked;
                // The press args and the playlist are passed on to HandleShowActionsMultiSelection
                // only after the toggle has already changed.
                HandleShowActionsMultiSelection(e, actionPlaylist);
                // Marking the press handled stops it from bubbling to the grid's own
                // PointerPressed subscription, so a click on the plus icon does not also reach the
                // row's press handler.
                e.Handled = true;
            };

            grid.Children.Add(border);

            // The play button is hidden when the playlist has no actions; like the menu's play
            // item it goes through PlayActionPlaylistCommand.
            var playButton = new ImageButtonControl
            {
                [Grid.ColumnProperty] = 5,
                Width = 12,
                Height = 12,
                Image = "avares://AlraLia/Resources/Common/Icons/video-player/icon-play.png",
                HoverImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-play-hover.png",
                Focusable = true,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                UseLayoutRounding = true,
                [!ImageButtonControl.IsVisibleProperty] = new Binding("HasActions") { Source = actionPlaylist },
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType .Hand),
                Command = new RelayCommand<ActionPlaylistViewModel>(_ => parentVm.PlayActionPlaylistCommand.Execute(actionPlaylist), null),
                CommandParameter = actionPlaylist
            };
            // The tooltip uses the same label key as the Play item of the context menu below.
            ToolTip.SetTip(playButton, Labels.GetLabel("ActionPlaylist_Play"));
            grid.Children.Add(playButton);

            // The title shows the playlist's Title in bold and is the only control in the row that
            // carries the context menu and the double-tap rename.
            var textBox = new UI.Controls.LabelControl
                {
                    [Grid.ColumnProperty] = 6,
                    FontSize = 13,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    [!UI.Controls.LabelControl.TextProperty] = new Binding("Title") { Source = actionPlaylist },
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Margin = new Avalonia.Thickness(8, 0, 0, 0),
                    Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType .Hand)
                }
                ;
            // A double tap on the title runs the same EditPlaylistNameCommand as the Rename menu
            // item, with this playlist as its parameter.
            textBox.DoubleTapped += (_, _) => { parentVm.EditPlaylistNameCommand.Execute(actionPlaylist); };

            // Create a context menu with actions for renaming, deleting, duplicating, creating and playing playlists
            var cmenu = new ContextMenu
            {
                Placement = PlacementMode.Left,
                DataContext = actionPlaylist,
                Template = CreateContextMenuTemplate()
            };
            
            // Style context menu items with a custom template
            cmenu.Styles.Add(new Avalonia.Styling.Style(
                x => x.Is<MenuItem>())
            {
                Setters = { new Avalonia.Styling.Setter(TemplateProperty, CreateMenuItemTemplate()) }
            });

            // Because the menu is attached to the title label and not to the grid, a right-click
            // opens it only over the title column. The style added above sets
            // CreateMenuItemTemplate on every MenuItem in this menu, including the ones added
            // below.
            textBox.ContextMenu = cmenu;

            // Items are added through the IList view of the menu's item collection, and the order
            // of the Add calls is the order shown in the menu: rename, delete, duplicate, create,
            // play, then add media from disk.
            IList cmenuCollection = cmenu.Items;

            // Each playlist-specific item hands this row's playlist as CommandParameter to a
            // command of the parent view model, so the command learns from the parameter which row
            // it acts on.
            cmenuCollection.Add(new MenuItem
            {
                Header = Labels.GetLabel("ActionPlaylist_Rename"),
                Command = parentVm.EditPlaylistNameCommand,
                CommandParameter = actionPlaylist,
                Icon = new UI.Controls.ImageControl()
                {
                    Source = "avares://AlraLia/Resources/Common/Icons/actions-menu/icon-menu-rename-action.png",
                    Width = 16,
                    Height = 16,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                }
            });
            
            cmenuCollection.Add(new MenuItem
            {
                Header = Labels.GetLabel("ActionPlaylist_Delete"),
                Command = parentVm.DeletePlaylistCommand,
                CommandParameter = actionPlaylist,
                Icon = new UI.Controls.ImageControl()
                {
                    Source = "avares://AlraLia/Resources/Common/Icons/actions-menu/icon-menu-delete-action.png",
                    Width = 16,
                    Height = 16,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                }
            });

            cmenuCollection.Add(new MenuItem
            {
                Header = Labels.GetLabel("ActionPlaylist_Duplicate"),
                Command = parentVm.CopyPlaylistCommand,
                CommandParameter = actionPlaylist,
                Icon = new UI.Controls.ImageControl()
                {
                    Source = "avares://AlraLia/Resources/Views/Icons/DrawView/icon-copy-grey.png",
                    Width = 16,
                    Height = 16,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                }
            });
           
            // Create is the only item without a CommandParameter, so its command receives null and
            // does not depend on the row the menu was opened from.
            cmenuCollection.Add(new MenuItem
            {
                Header = Labels.GetLabel("ActionPlaylist_Create"),
                Command = parentVm.CreateNewPlaylistCommand,
                Icon = new UI.Controls.ImageControl()
                {
                    Source = "avares://AlraLia/Resources/Common/Icons/icon-plus-white.png",
                    Width = 16,
                    Height = 16,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                }
            });

            // This item binds PlayActionPlaylistCommand directly, while the play button wraps a
            // call to it in a RelayCommand. Unlike the button, the menu item is not hidden when
            // the playlist has no actions.
            cmenuCollection.Add(new MenuItem
            {
                Header = Labels.GetLabel("ActionPlaylist_Play"),
                Command = parentVm.PlayActionPlaylistCommand,
                CommandParameter = actionPlaylist,
                Icon = new UI.Controls.ImageControl()
                {
                    Source = "avares://AlraLia/Resources/Common/Icons/video-player/icon-play.png",
                    Width = 16,
                    Height = 16,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                }
            });
            
            // Its icon reuses the plus image and 12x12 size of the header's plus icon.
            cmenuCollection.Add(new MenuItem
            {
                Header = Labels.GetLabel("Actions_AddMediaFromDisk"),
                Command = parentVm.AddMediaFromDiskToPlaylistCommand,
                CommandParameter = actionPlaylist,
                Icon = new UI.Controls.ImageControl()
                {
                    Source = "PlusIcon|OnceColor-GreyLight",
                    Width = 12,  
                    Height = 12,  
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                }
            });

            // The title is added last, once its context menu is fully built; its position comes
            // from grid column 6, not from the order of the Add calls.
            grid.Children.Add(textBox);

            return grid;
        }
    }
}

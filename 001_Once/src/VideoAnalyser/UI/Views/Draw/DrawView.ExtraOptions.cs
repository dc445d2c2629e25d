/*
 * Builds in code the drawing view's extra-options popup and its scrollable list of action
 * playlists. The popup is a bordered grid of rows: plain command rows from ExtraOption, and hover
 * rows with a side submenu from SubmenuOption. SourceOption and ExportStatisticsOption give those
 * hover rows their items and predicates, taken from the DrawViewModel. Submenu items are rebuilt
 * from the view model each time the pointer enters a row, and the main popup's Opened and Closed
 * events reset every row's submenu and look. The popup and playlist builders read DataContext when
 * called and return an empty control unless it is a DrawViewModel, so they must run after the view
 * model is set.
 */
#nullable disable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Dialogs.SearchAction;
using Avalonia.Styling;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Platform.Storage;

namespace Once.VideoAnalyser.UI.Views.Draw
{
public partial class DrawView : UserControl
{
    /// <summary>
    /// Returns a popup whose IsOpen is bound two-way to the view model's ShowExtraOptions, so
    /// opening and closing are driven by that flag. Light dismiss writes false back through the
    /// same binding.
    /// </summary>
    private Popup CreateExtraOptionsPopUp()
    {
        // Without a DrawViewModel there is nothing to bind to. An empty Popup is returned so
        // callers still get a non-null control.
        if (DataContext == null || DataContext is not DrawViewModel)
        {
            return new Popup();
        }

        DrawViewModel vm = DataContext as DrawViewModel;

        Popup popup = new Popup
        {
            MaxWidth = 540,
            MinWidth = 400,
            HorizontalOffset = -50,
            [!Popup.IsOpenProperty] = new Binding("ShowExtraOptions") { Source = vm, Mode = BindingMode.TwoWay },
            Placement = PlacementMode.Bottom,
            PlacementGravity = PopupGravity.Bottom,
            PlacementAnchor = PopupAnchor.Top,
            IsLightDismissEnabled = true
        };

        Border popupBorder = new Border
        {
            Background = GreyDarkHeaderColor,
            CornerRadius = new CornerRadius(21)
        };
        popup.Child = popupBorder;

        // Eight rows: four option rows, a 1-pixel separator, the preview row, another 1-pixel
        // separator and the reset-filter row. Each child below places itself by the row index it
        // is given.
        Grid menuGrid = new Grid
        {
            Margin = new Thickness(0, 10, 0, 10),
            RowDefinitions = new RowDefinitions("*,*,*,*,1,*,1,*")
        };
        popupBorder.Child = menuGrid; 

        // The run callback gets the bool chosen in the source submenu and passes it to the export
        // command. This row passes null as the second ExportFromSource argument; the next row
        // passes "drawings".
        menuGrid.Children.Add(SourceOption(0, Labels.GetLabel("ExportAnalysisMenu_ExportWithoutDrawings"),
            "ExportNoDrawingsIcon|OnceColor-GreyLight",
            vm, popup, playlists => vm.ExportAnalysisVideoCommand.Execute(new DrawViewModel.ExportFromSource(playlists, null))));

        menuGrid.Children.Add(SourceOption(1, Labels.GetLabel("ExportAnalysisMenu_ExportWithDrawings"),
            "ExportWithDrawingsIcon|OnceColor-GreyLight",
            vm, popup, playlists => vm.ExportAnalysisVideoCommand.Execute(new DrawViewModel.ExportFromSource(playlists, "drawings"))));

        menuGrid.Children.Add(ExportStatisticsOption(2, vm, popup));

        menuGrid.Children.Add(ExtraOption(3,
            Labels.GetLabel("ExportAnalysisMenu_ExportAnalysis"),
            "ExportAnalysisIcon|OnceColor-GreyLight",
            commandParameter: null,
            command: vm.ExportAnalysisCommand));

        menuGrid.Children.Add(new Border
        {
            [Grid.RowProperty] = 4,
            BorderBrush = GreyInputBackground,
            BorderThickness = new Thickness(0, 1, 0, 0)
        });
        // PreviewSource is passed as the Action<bool>, so preview uses the same source choice as
        // the export rows.
        menuGrid.Children.Add(SourceOption(5, Labels.GetLabel("PreviewPreview"), "PlaySelectedActionsIcon|OnceColor-GreyLight",
            vm, popup, vm.PreviewSource));

        menuGrid.Children.Add(new Border
        {
            [Grid.RowProperty] = 6,
            BorderBrush = GreyInputBackground,
            BorderThickness = new Thickness(0, 1, 0, 0)
        });
        // Each press builds a new SearchActionDialogViewModel over vm only to call
        // ClearAllFilters. No dialog is shown here.
        menuGrid.Children.Add(ExtraOption(7, Labels.GetLabel("DrawView_ExtraOptions_ResetFilter"),
            "ResetFilterIcon|OnceColor-GreyLight",
            command: new RelayCommand<object>(_ =>
            {
                SearchActionDialogViewModel searchDialog = new SearchActionDialogViewModel(vm);
                searchDialog.ClearAllFilters();
            }),
            commandParameter: null));

        return popup;
    }

    /// <summary>
    /// A single row with an icon column 51 wide and a label. It is highlighted while the pointer is
    /// over it and runs the command with its parameter on press. The command and parameter are
    /// captured when the row is built.
    /// </summary>
    private Border ExtraOption(int row, string title, string icon, Common.Command command = null, object commandParameter = null)
    {
        Border borderOption = null;
        Grid optionGrid = null;
        ImageControl optionIcon = null;
        LabelControl optionLabel = null;
        // The captured highlight brush is shared by the enter handler below. The exit handler
        // restores the transparent background and grey label.
        IBrush highlightColor = GreenDarkColor;

        borderOption = new Border
        {
            [Grid.RowProperty] = row,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(9),
            Height = 36,
            Margin = new Thickness(10, 1, 10, 1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = optionGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("51,*"),
                Children =
                {
                    (optionIcon = new ImageControl
                    {
                        Source = icon,
                        Width = 16,
                        Height = 16,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        [Grid.ColumnProperty] = 0
                    }),

                    (optionLabel = new LabelControl
                    {
                        Text = title,
                        FontSize = 13,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = GreyLightColor,
                        [Grid.ColumnProperty] = 1
                    })
                }
            }
        };

        borderOption.PointerEntered += (s, e) => { borderOption.Background = highlightColor; optionLabel.Foreground = Brushes.White; };
        borderOption.PointerExited += (s, e) => { borderOption.Background = Brushes.Transparent; optionLabel.Foreground = GreyLightColor; };
        borderOption.PointerPressed += (s, e) =>
        {
            // Rows built without a command still show hover feedback but do nothing when pressed.
            if (command != null)
            {
                command?.Execute(commandParameter);
            }
        };

        return borderOption;
    }

    /// <summary>
    /// A row with a chevron and its own Popup placed to its right. The items delegate is called on
    /// every hover, so the submenu reflects current view model state. hasSubmenu decides whether
    /// hovering opens the submenu. direct is the fallback action when pressing the row itself.
    /// </summary>
    private Border SubmenuOption(int row, string title, string icon, Popup optionsPopUp,
        Func<IReadOnlyList<SubmenuItem>> items, Func<bool> hasSubmenu = null, Action direct = null)
    {
        Border borderOption = null;
        Grid optionGrid = null;
        ImageControl optionIcon = null;
        LabelControl optionLabel = null;
        Path chevron = null;
        Popup subMenuPopup = null;
        StackPanel subMenuItems = null;
        Border subMenuBorder = null;
        IBrush highlightColor = GreenDarkColor;

        borderOption = new Border
        {
            [Grid.RowProperty] = row,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(9),
            Height = 36,
            Margin = new Thickness(10, 1, 10, 1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = optionGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("51,*,16"),
                Children =
                {
                    (optionIcon = new ImageControl
                    {
                        Source = icon,
                        Width = 16,
                        Height = 16,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        [Grid.ColumnProperty] = 0
                    }),

                    (optionLabel = new LabelControl
                    {
                        Text = title,
                        FontSize = 13,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = GreyLightColor,
                        [Grid.ColumnProperty] = 1
                    }),

                    (chevron = new Path
                    {
                        Data = StreamGeometry.Parse("M 1,0 10,10 l -9,10 -1,-1 L 8,10 -0,1 Z"),
                        Fill = GreyLightColor,
                        Width = 6,
                        Height = 12,
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        [Grid.ColumnProperty] = 2
                    }),

                    (subMenuPopup = new Popup
                    {
                        Placement = PlacementMode.Right,
                        HorizontalOffset = 6,
                        MinWidth = 100,
                        Child = subMenuBorder = new Border
                        {
                            Background = GreyDarkHeaderColor,
                            CornerRadius = new CornerRadius(12),
                            Padding = new Thickness(0, 6, 0, 6),
                            Child = subMenuItems = new StackPanel
                            {
                                Orientation = Orientation.Vertical
                            }
                        }
                    })
                }
            }
        };
        // Anchors the submenu to this row so that PlacementMode.Right and the 6-pixel offset are
        // measured from the row.
        subMenuPopup.PlacementTarget = borderOption;

        // Refresh the sub-menu each time the popup is opened, so enabled/disabled state and
        // item counts are computed against the current filters.
        void RefreshSubmenu()
        {
            // Old rows are cleared first; without this, each hover would append another copy of
            // the items.
            subMenuItems.Children.Clear();

            foreach (SubmenuItem item in items())
            {
                bool enabled = item.IsEnabled;
                // Disabled items get no icon, so they are marked both by the enabled flag and by
                // the missing icon.
                subMenuItems.Children.Add(SubmenuItemRow(title: item.Title, icon: enabled ? icon : null,
                    enabled: enabled, highlightColor: highlightColor, click: () =>
                    {
                        item.Run();
                    }));
            }
        }

        borderOption.PointerEntered += (s, e) =>
        {
            borderOption.Background = highlightColor;
            optionLabel.Foreground = Brushes.White;
            // Switches the icon colour by editing its source string. For example,
            // "ExportStatisticsIcon|OnceColor-GreyLight" becomes
            // "ExportStatisticsIcon|OnceColor-White". The exit handlers reverse this with the
            // opposite Replace.
            optionIcon.Source = optionIcon.Source.ToString().Replace("-GreyLight", "-White");
            optionIcon.Opacity = 1;
            chevron.Fill = Brushes.White;

            RefreshSubmenu();
            // With no hasSubmenu predicate the submenu always opens; otherwise it opens only when
            // the predicate holds, and when it does not the row acts through the direct action on press.
            subMenuPopup.IsOpen = hasSubmenu == null || hasSubmenu();
        };

        borderOption.PointerExited += (s, e) =>
        {
            // Restores the idle look only when the submenu is not open, or the popup is null. This
            // keeps the row highlighted while the pointer crosses from the row into its open
            // submenu.
            if (!subMenuPopup?.IsOpen ?? true)
            {
                borderOption.Background = Brushes.Transparent;
                optionLabel.Foreground = GreyLightColor;
                optionIcon.Source = optionIcon.Source.ToString().Replace("-White", "-GreyLight");
                optionIcon.Opacity = .7;
                chevron.Fill = GreyLightColor;
            }
        };

        // Leaving the submenu itself is what resets the row and closes the submenu. That exit is
        // the usual way a hover that moved into the submenu ends.
        subMenuBorder.PointerExited += (s, e) =>
        {
            borderOption.Background = Brushes.Transparent;
            optionLabel.Foreground = GreyLightColor;
            optionIcon.Source = optionIcon.Source.ToString().Replace("-White", "-GreyLight");
            optionIcon.Opacity = .7;
            chevron.Fill = GreyLightColor;
            if (subMenuPopup != null)
            {
                subMenuPopup.IsOpen = false;
            }
        };

        // Pressing the row itself runs the direct action if one was given and the predicate does
        // not offer the submenu; otherwise the row acts only through its submenu items.
        borderOption.PointerPressed += (s, e) =>
        {
            // For ExportStatisticsOption, direct is null, so pressing the row does nothing. For
            // SourceOption, pressing runs run(false) only when HasPlaylistClips is false.
            if (direct != null && !(hasSubmenu?.Invoke() ?? false))
            {
                direct();
            }
        };

        // Each time the main popup opens, a submenu left open from an earlier session is closed,
        // so it does not reappear beside the menu.
        optionsPopUp.Opened += (s, e) =>
        {
            if (subMenuPopup != null)
            {
                subMenuPopup.IsOpen = false;
            }
        };

        // On close, the icon is reset to the original icon string rather than through Replace. The
        // row therefore returns to its grey source whatever state the hover handlers left it in.
        optionsPopUp.Closed += (s, e) =>
        { borderOption.Background = Brushes.Transparent; optionLabel.Foreground = GreyLightColor; optionIcon.Source = icon; optionIcon.Opacity = .7; chevron.Fill = GreyLightColor; };

        return borderOption;
    }

    /// <summary>
    /// Adapts an Action&lt;bool&gt; into a two-item submenu. The first item calls run(false) and
    /// the second calls run(true).
    /// </summary>
    private Border SourceOption(int row, string title, string icon, DrawViewModel vm, Popup optionsPopUp, Action<bool> run)
    {
        return SubmenuOption(row, title, icon, optionsPopUp,
            items: () =>
            {
                // Counts are read at hover time. For example, 0 from SourceActions(false) disables
                // the first item, and 3 from SourceActions(true) enables the second. Those 3 fill
                // the second placeholder of its label, after the playlist count.
                int actions = vm.SourceActions(false).Count;
                int actionsWithDrawings = vm.SourceActions(true).Count;
                int playlists = vm.SourcePlaylistCount();

                return new[]
                {
                    new SubmenuItem(string.Format(Labels.GetLabel("ExtraOptions_Source_Actions"), actions),
                        actions > 0, () => run(false)),
                    new SubmenuItem(string.Format(Labels.GetLabel("ExtraOptions_Source_Playlists"), playlists, actionsWithDrawings),
                        actionsWithDrawings > 0, () => run(true))
                };
            },
            hasSubmenu: () => vm.HasPlaylistClips,
            direct: () => run(false));
    }

    /// <summary>
    /// No hasSubmenu predicate is given, so the submenu opens on every hover. No direct action is
    /// given, so only its items act. The actions item is always enabled; the shots item is enabled
    /// only while HasPlaylistClips holds.
    /// </summary>
    private Border ExportStatisticsOption(int row, DrawViewModel vm, Popup optionsPopUp)
    {
        return SubmenuOption(row, Labels.GetLabel("ExportAnalysisMenu_ExportAnalysisStatistics"),
            "ExportStatisticsIcon|OnceColor-GreyLight",
            optionsPopUp,
            items: () => new[]
            {
                new SubmenuItem(Labels.GetLabel("ExportAnalysisMenu_Statistics_Actions"),
                    IsEnabled: true, Run: () => vm.ExportPlaylistActionsStatistics(false)),
                new SubmenuItem(Labels.GetLabel("ExportAnalysisMenu_Statistics_Shots"),
                    IsEnabled: vm.HasPlaylistClips,
                    Run: () => vm.ExportPlaylistActionsStatistics(true))
            });
    }

    /// <summary>
    /// Same DataContext guard as the popup. An empty ScrollViewer is returned when no DrawViewModel
    /// is set.
    /// </summary>
    private ScrollViewer CreateActionPlaylists(int gridRow)
    {
        if (DataContext == null || DataContext is not DrawViewModel)
        {
            return new ScrollViewer();
        }

        DrawViewModel vm = DataContext as DrawViewModel;
        ScrollViewer playlistScrollViewer = new ScrollViewer
        {
            [Grid.RowProperty] = gridRow,
            Margin = new Thickness(0, 0, 8, 10),
            Foreground = Brushes.White
        };
        // Drag-over and drop for the whole list are handled at this level. Drag-leave clears the
        // drop indicator so it does not stay behind after the pointer leaves.
        playlistScrollViewer.AddHandler(DragDrop.DragOverEvent, DragOverPlaylist);
        playlistScrollViewer.AddHandler(DragDrop.DropEvent, DropOnPlaylist);
        playlistScrollViewer.AddHandler(DragDrop.DragLeaveEvent, (s, e) => ClearDropIndicator());

        // The context menu gets the view's DataContext and a custom template. Its single item runs
        // the view model's CreateNewPlaylistCommand.
        var contextMenu = new ContextMenu
        {
            DataContext = DataContext,
            Template = CreateContextMenuTemplate()
        };

        contextMenu.Items.Add(new MenuItem
        {
            Header = Labels.GetLabel("ActionPlaylist_Create"),
            Command = (DataContext as DrawViewModel).CreateNewPlaylistCommand,
            Icon = new ImageControl
            {
                Source = "avares://AlraLia/Resources/Common/Icons/actions-menu/icon-menu-rename-action.png",
                Width = 16,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });

        // This style gives every MenuItem in this context menu the custom item template, including
        // the one added above.
        contextMenu.Styles.Add(new Style(x => x.OfType<MenuItem>())
        {
            Setters = { new Setter(TemplatedControl.TemplateProperty, CreateMenuItemTemplate()) }
        });

        playlistScrollViewer.ContextMenu = contextMenu;

        StackPanel playlistStackPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Vertical
        };

        // Each ActionPlaylistViewModel in ActionPlaylists is rendered by CreatePlaylistTemplate.
        // Items follow the bound collection.
        ItemsControl playlistItemsControl = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("ActionPlaylists") { Source = vm },
            Margin = new Thickness(0, 0, 6, 0),
            ItemTemplate = new FuncDataTemplate<ActionPlaylistViewModel>(
                (actionPlaylist, scope) => CreatePlaylistTemplate(actionPlaylist)
            )
        };

        playlistStackPanel.Children.Add(playlistItemsControl);

        playlistScrollViewer.Content = playlistStackPanel;
        return playlistScrollViewer;
    }

    /// <summary>
    /// Stacks, in this order, the playlist controls, the empty-playlist hint and the action list,
    /// inside a border used only for drag feedback.
    /// </summary>
    private Control CreatePlaylistTemplate(ActionPlaylistViewModel actionPlaylist)
    {
        StackPanel playlistActionStackPanel = new StackPanel
        {
            Margin = new Thickness(4, 4, 0, 9),
            Orientation = Avalonia.Layout.Orientation.Vertical,
            Background = Brushes.Transparent
        };

        StackPanel dropZone = playlistActionStackPanel;
        // Dropping is allowed on the inner panel. The border handlers below only change the
        // highlight.
        DragDrop.SetAllowDrop(dropZone, true);
        dropZone.Children.Add(CreatePlaylistControls(actionPlaylist));
        dropZone.Children.Add(CreateEmptyPlaylistHint(actionPlaylist));
        dropZone.Children.Add(CreatePlaylistActionsTemplate(actionPlaylist));

        // The border is always 1 pixel thick and only its brush changes, so showing the highlight
        // does not shift the layout.
        Border target = new Border
        {
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = dropZone
        };

        // Highlights the playlist only when the dragged action comes from another playlist.
        // Dragging over the playlist that already holds the action leaves it unmarked.
        // handledEventsToo lets the highlight show even if a child marks the event handled.
        target.AddHandler(DragDrop.DragOverEvent, (s, e) =>
        {
            var data = e.DataTransfer.TryGetValue(VideoActionDragFormat);
            if (data is not null && data.DBVideoAction.Playlist != actionPlaylist.DBPlaylist)
            {
                target.BorderBrush = Once.VideoAnalyser.UI.Controls.SidebarBuilder.Rim;
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        // Both leave and drop clear the highlight, so it stays only while a foreign action is over
        // this playlist.
        target.AddHandler(DragDrop.DragLeaveEvent, (s, e) =>
        {
            target.BorderBrush = Brushes.Transparent;
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        target.AddHandler(DragDrop.DropEvent, (s, e) =>
        {
            target.BorderBrush = Brushes.Transparent;
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        return target;
    }

    private static Control CreateEmptyPlaylistHint(ActionPlaylistViewModel actionPlaylist)
    {
        // DashedBox builds the hint from a label key. Its second output is not needed here.
        var hint = DashedBox("ActionPlaylist_DragActionsHere", out _);
        hint.Height = 30;
        hint.Margin = new Thickness(4, 8, 8, 0);

        // Only shown while the playlist is empty.
        hint[!Visual.IsVisibleProperty] = new Binding("HasActions") { Source = actionPlaylist, Converter = BoolConverters.Not };

        return hint;
	}

}
}

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;

namespace Once.VideoAnalyser.UI.Views.Draw
{
    /// <summary>The sidebar's small helpers: drag state, submenu rows, the seek bar's wheel and the group tree.</summary>
    public partial class DrawView
    {
        // Custom DataFormat for moving a group of the action tree onto another.
        private static readonly DataFormat<ActionGroupNode> ActionGroupNodeDragFormat =
            DataFormat.CreateInProcessFormat<ActionGroupNode>("once.video-analyser.action-group");

        /// <summary>Set while a playlist is dragged.</summary>
        private bool runningDrag;

        // The favourite marks filter of the extra options, where it is built.
        private Border? _favMarksCatPickerHost;
        private Control? _favMarksCatPicker;
        private DatePicker? _favMarksFromCal;
        private DatePicker? _favMarksToCal;

        /// <summary>The brush a drop target lights up with.</summary>
        private static class SelectionManager
        {
            public static IBrush HighlightColor => GreenDarkColor ?? Brushes.DarkGreen;
        }

        /// <summary>Expanding a playlist with Ctrl (Cmd) held expands or folds all playlists alike.</summary>
        private void HandleShowActionsMultiSelection(PointerPressedEventArgs e, ActionPlaylistViewModel playlist)
        {
            if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == 0 || DataContext is not DrawViewModel vm || vm.ActionPlaylists == null)
            {
                return;
            }

            foreach (var other in vm.ActionPlaylists)
            {
                other.ShowActions = playlist.ShowActions;
            }
        }

        /// <summary>A hover preview frame is copied into the preview bitmap and the canvas repainted.</summary>
        private void OnHoverFrame(Nornevia.VideoPlayer player, (nint, double) frame) =>
            new HoverPreview { owner = this, player = player }.OnFrame(frame);

        /// <summary>Whether node lies in the subtree of ancestor.</summary>
        private static bool IsChildOf(ActionGroupNode node, ActionGroupNode ancestor)
        {
            for (var parent = node.Parent; parent != null; parent = parent.Parent)
            {
                if (parent == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A row of a submenu: icon and title; an enabled row lights up under the pointer and runs click.</summary>
        private static Border SubmenuItemRow(string title, string? icon, bool enabled, IBrush highlightColor, Action click)
        {
            var row = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(9),
                Height = 36,
                Margin = new Thickness(6, 1, 6, 1),
                Cursor = enabled ? new Cursor(StandardCursorType.Hand) : Cursor.Default,
                Opacity = enabled ? 1 : 0.4,
            };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("36,*") };
            if (icon != null)
            {
                grid.Children.Add(new ImageControl { Source = icon, Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            }
            grid.Children.Add(new LabelControl { Text = title, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Foreground = GreyLightColor, [Grid.ColumnProperty] = 1 });
            row.Child = grid;
            if (enabled)
            {
                row.PointerEntered += (_, _) => row.Background = highlightColor;
                row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
                row.PointerPressed += (_, e) =>
                {
                    e.Handled = true;
                    click();
                };
            }
            return row;
        }

        private sealed partial class MenuOptionHandlers
        {
            public Border border;
            public LabelControl optionLabel;
            public ImageControl optionIcon;
            public ICommand command;
            public object commandParameter;
        }

        /// <summary>Keeps the playlists' clip lists and the sorted actions in step with the view model.</summary>
        private sealed partial class ActivationState
        {
            public DrawViewModel vm;
            public GridSplitter splitter;
            public bool splitterDragged;
            public List<VideoActionViewModel> sortedActions = new();

            private void WirePlaylistItems()
            {
                foreach (var playlist in vm.ActionPlaylists ?? Enumerable.Empty<ActionPlaylistViewModel>())
                {
                    playlist.Actions.CollectionChanged -= OnPlaylistItemsChanged;
                    playlist.Actions.CollectionChanged += OnPlaylistItemsChanged;
                }
            }

            private void OnPlaylistItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => vm.UpdatePlaylists();

            private void OnActionPlaylistsChanged(object? sender, NotifyCollectionChangedEventArgs e) => WirePlaylistItems();

            private void CacheSortedActions()
            {
                sortedActions = vm.FilteredActions?.OrderBy(a => a.StartTime).ToList() ?? new List<VideoActionViewModel>();
            }
        }
    }

    internal static class ActionGroupNodeListExtensions
    {
        /// <summary>Puts moved just above target in the list (at the end when target is not in it).</summary>
        public static void InsertAbove(this List<ActionGroupNode>? nodes, ActionGroupNode target, ActionGroupNode moved)
        {
            if (nodes == null)
            {
                return;
            }
            nodes.Remove(moved);
            int index = nodes.IndexOf(target);
            nodes.Insert(index < 0 ? nodes.Count : index, moved);
            moved.Parent = target.Parent;
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;

namespace Once.VideoAnalyser.UI.Views.Draw
{
    /// <summary>
    /// The menu behaviour the draw view's menu item template relies on: a submenu opens after the
    /// pointer dwells on its item, one context menu is open at a time, and the chosen item is marked.
    /// </summary>
    public partial class DrawView
    {
        private static readonly TimeSpan SubmenuOpenDelay = TimeSpan.FromMilliseconds(300);
        private static readonly ConditionalWeakTable<MenuItem, DispatcherTimer> submenuOpenTimers = new();
        private static ContextMenu? openContextMenu;
        /// <summary>The index of the item last chosen in a context menu whose items carry an int tag.</summary>
        private static int contextMenuSelectedIndex = -1;
        /// <summary>The move-to-folder row under the pointer, while one is; its pressed items are tracked.</summary>
        private static Control? moveFolderHoverRow;
        private static readonly List<MenuItem> movedMenuPressedItems = new();

        private static void ScheduleMenuSubmenuOpen(MenuItem menuItem)
        {
            CancelMenuSubmenuOpen(menuItem);
            if (menuItem.Items.Count == 0)
            {
                return;
            }

            var timer = new DispatcherTimer { Interval = SubmenuOpenDelay };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                submenuOpenTimers.Remove(menuItem);
                if (menuItem.IsPointerOver)
                {
                    MenuSiblingSubmenuCloser.CloseOtherOpenSubmenus((menuItem.Parent as ItemsControl)?.Items, menuItem);
                    menuItem.IsSubMenuOpen = true;
                }
            };
            submenuOpenTimers.AddOrUpdate(menuItem, timer);
            timer.Start();
        }

        private static void CancelMenuSubmenuOpen(MenuItem menuItem)
        {
            if (submenuOpenTimers.TryGetValue(menuItem, out var timer))
            {
                timer.Stop();
                submenuOpenTimers.Remove(menuItem);
            }
        }

        /// <summary>Keeps the context menu the item belongs to open and remembers it as the open one.</summary>
        private static void OpenParentContextMenu(MenuItem menuItem)
        {
            if (menuItem.Menu is ContextMenu contextMenu)
            {
                SetOpenContextMenu(contextMenu);
                if (!contextMenu.IsOpen)
                {
                    contextMenu.Open();
                }
            }
        }

        /// <summary>Marks the item as the chosen one of its menu level (or clears the mark).</summary>
        private static void ApplyContextMenuHighlight(MenuItem menuItem, bool chosen)
        {
            if (chosen && menuItem.Parent is ItemsControl parent)
            {
                foreach (var sibling in parent.Items.OfType<MenuItem>())
                {
                    sibling.Classes.Set("chosen", false);
                }
            }
            menuItem.Classes.Set("chosen", chosen);
        }

        private static void CloseOpenContextMenus()
        {
            openContextMenu?.Close();
        }

        private static void SetOpenContextMenu(ContextMenu? contextMenu)
        {
            openContextMenu = contextMenu;
        }

        /// <summary>A pressed item of a move-to-folder row is told apart until its menu closes.</summary>
        private static void ContextMenuItem_PropertyChangedForFeedback(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (sender is MenuItem menuItem && e.Property == Visual.IsVisibleProperty && !menuItem.IsVisible)
            {
                menuItem.PropertyChanged -= ContextMenuItem_PropertyChangedForFeedback;
                movedMenuPressedItems.Remove(menuItem);
            }
        }
    }

    /// <summary>Closes the open submenus of one menu level.</summary>
    internal static class MenuSiblingSubmenuCloser
    {
        public static void CloseOtherOpenSubmenus(IEnumerable? items, MenuItem keepOpen)
        {
            foreach (var item in (items ?? (keepOpen.Parent as ItemsControl)?.Items ?? Enumerable.Empty<object>()).OfType<MenuItem>())
            {
                if (item != keepOpen && item.IsSubMenuOpen)
                {
                    item.IsSubMenuOpen = false;
                }
            }
        }

        public static void CloseAllOpenSubmenus(IEnumerable? items)
        {
            foreach (var item in (items ?? Enumerable.Empty<object>()).OfType<MenuItem>())
            {
                item.IsSubMenuOpen = false;
            }
        }
    }

    /// <summary>Geometry from path markup, for icons drawn from an SVG path.</summary>
    internal static class PathMarkupStreamGeometryConverter
    {
        public static StreamGeometry PathMarkupStreamGeometry(string pathMarkup) => StreamGeometry.Parse(pathMarkup);
    }

    /// <summary>
    /// The menu an item belongs to, and a notice when its submenu closes (Avalonia only tells when
    /// one opens).
    /// </summary>
    internal static class MenuItemMenuExtensions
    {
        private static readonly ConditionalWeakTable<MenuItem, SubmenuClosedHandlers> closedHandlers = new();

        private sealed class SubmenuClosedHandlers
        {
            public EventHandler<RoutedEventArgs>? Handler;
        }

        extension(MenuItem menuItem)
        {
            public MenuBase? Menu => menuItem.FindLogicalAncestorOfType<MenuBase>();

            public EventHandler<RoutedEventArgs>? SubmenuClosed
            {
                get => closedHandlers.TryGetValue(menuItem, out var handlers) ? handlers.Handler : null;
                set
                {
                    if (!closedHandlers.TryGetValue(menuItem, out var handlers))
                    {
                        handlers = new SubmenuClosedHandlers();
                        closedHandlers.Add(menuItem, handlers);
                        menuItem.PropertyChanged += (_, e) =>
                        {
                            if (e.Property == MenuItem.IsSubMenuOpenProperty && e.NewValue is false)
                            {
                                handlers.Handler?.Invoke(menuItem, new RoutedEventArgs());
                            }
                        };
                    }
                    handlers.Handler = value;
                }
            }
        }
    }
}

/*
 * Builds the side-panel list of video action groups in code: a scroll viewer that stacks the main
 * action-group tree and the per-player groups, each rendered by one recursive node template.
 * CreateVideoActionList binds both lists to the DrawViewModel found in DataContext, and each item
 * is built by CreateActionGroupNodeTemplate. That template calls itself for child nodes or shows
 * the group's actions, and wires a context menu and an add button to view-model commands. It also
 * attaches drag-and-drop handlers. These move an ActionGroupNode and its ActionGroup source either
 * above a target group or into it, keeping the visual tree and the model in step before reporting
 * the change to the view model.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using Avalonia.VisualTree;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Platform.Storage;
using Path = System.IO.Path;
using Avalonia.Utilities;
using SkiaSharp;
using Once.VideoAnalyser.Localization;
using NLog;


namespace Once.VideoAnalyser.UI.Views.Draw
{
    public partial class DrawView : UserControl
    {
        #region Video actions

        /// <summary>
        /// Creates the video action list menu.
        /// </summary>
        /// <param name="gridRow">The grid row.</param>
        /// <returns>ScrollViewer.</returns>
        private ScrollViewer CreateVideoActionList(int gridRow)
        {
            // All bindings and commands below use the view model as their source, so without a
            // DrawViewModel the caller gets an empty scroll viewer instead of a half-wired list.
            if (DataContext is not DrawViewModel vm)
                return new ScrollViewer();

            // Main ActionGroupNodes
            var itemsControl = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(DrawViewModel.ActionGroups)) { Source = vm },
                ItemTemplate = new FuncDataTemplate<ActionGroupNode>((actionGroup, scope) =>{
                    // Every main group except the first gets a divider line above it. The
                    // comparison is by reference against the first item at the moment the template
                    // runs. For groups A, B, C, only A is built without a separator.
                    bool isSeparatorAbove = actionGroup == vm.ActionGroups?.FirstOrDefault() ? false : true;
                    return CreateActionGroupNodeTemplate(actionGroup, true, separatorAbove: isSeparatorAbove);
                })
            };

            // ActionGroupNodes "By player"
            var actionGroupsByPlayerControl = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(DrawViewModel.ActionGroupsByPlayer)) { Source = vm },
                ItemTemplate = new FuncDataTemplate<ActionGroupNode>((actionGroup, scope) =>{
                    // Per-player groups are top-level and always get a separator, but they have no
                    // context menu, so rename and add-from-disk are offered only on the main
                    // groups.
                    return CreateActionGroupNodeTemplate(actionGroup, true, false, true);
                })
            };

            // The main groups are stacked first and the per-player groups follow below them in the
            // same scrolling column.
            var listPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0, 0, 0, 6)
            };
            listPanel.Children.Add(itemsControl);
            listPanel.Children.Add(actionGroupsByPlayerControl);

            // The caller places the result by grid row. White foreground is set here so text
            // inside inherits it unless a node overrides the colour.
            var scrollViewer = new ScrollViewer
            {
                [Grid.RowProperty] = gridRow,
                Foreground = Brushes.White,
                Content = listPanel
            };

            return scrollViewer;
        }




        /// <summary>
        /// Builds one group node: an optional separator, a header row (checkbox, title, optional
        /// add icon, expand toggle), and below it either the child groups or the action items.
        /// Everything is wrapped in a border that acts as the drop target. isTopLevel controls
        /// margins, font and the add icon. Child nodes are built with the defaults, so nested
        /// levels keep a context menu but never get a separator or add icon.
        /// </summary>
        private Control? CreateActionGroupNodeTemplate(ActionGroupNode node, bool isTopLevel = false, bool hasContextMenu = true,  bool separatorAbove = false)
        {
            if (node == null) return null;
            // The view model may be null here. The null-conditional reads below then leave Command
            // properties null, so the controls render but do nothing when used.
            var vm = DataContext as DrawViewModel;

            // Root StackPanel
            var rootPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = isTopLevel ? new Thickness(5, 5, 5, 0) : new Thickness(0,0,0,0)
            };

            // The separator is a one-pixel top border with a bottom margin that spaces it from the
            // header.
            if (separatorAbove)
            {
                rootPanel.Children.Add(new Border
                {
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    BorderBrush = GreyInputBackground,
                    Background = GreyInputBackground,
                    Margin = new Thickness(0, 0, 0, 15)
                });
            }

            // Header Grid
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Background = Brushes.Transparent,
                Height = AUTO_SAVE_INTERVAL,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, isTopLevel ? 1 : 3),
            };
            // Header columns: 0 holds the checkbox, 1 holds the stretching title area, and 2 holds
            // the expand toggle at the right.
            rootPanel.Children.Add(headerGrid);

            // Checkbox (multi-select)
            var checkbox = new CheckboxControl
            {
                [Grid.ColumnProperty] = 0,
                [!CheckboxControl.IsCheckedProperty] = new Binding(nameof(ActionGroupNode.IsSelected)) { Source = node, Mode = BindingMode.TwoWay },
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 15,
                Height = 15,
                Margin = new Thickness(isTopLevel ? 2 : 0, 0, 4, 0)
            };
            // The two-way binding writes the checkbox state straight into the node's IsSelected,
            // which is how multi-selection reaches the model.
            headerGrid.Children.Add(checkbox);


            // Nested nodes are shown smaller (12 vs 13), lighter (Medium vs SemiBold) and in a
            // grey tone, so the hierarchy reads visually.
            var fontSize = !isTopLevel ? 12 : 13;
            var fontWeight = !isTopLevel ? FontWeight.Medium : FontWeight.SemiBold;

            var fontColor = !isTopLevel ? (IBrush)new SolidColorBrush(Color.Parse("#DDE0E1")) : Brushes.White;

            // Title Grid (left part of header)
            var titleGrid = new Grid
            {
                [Grid.ColumnProperty] = 1,
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            headerGrid.Children.Add(titleGrid);

            // Text (Title)
            var titleTxt = new LabelControl
            {
                [Grid.ColumnProperty] = 0,
                FontSize = fontSize,
                Foreground = fontColor,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                [!LabelControl.TextProperty] = new Binding(nameof(ActionGroupNode.Title))
                {
                    Source = node,
                    Mode = BindingMode.OneWay,
                },
                FontWeight = fontWeight,
                Command = vm?.PlaylistAddActionGroupAndPlayCommand,
                CommandParameter = node,
                Margin = new Thickness(4,0,0,0)
            };
            // Invoking the title runs PlaylistAddActionGroupAndPlayCommand with this node as the
            // parameter.
            titleGrid.Children.Add(titleTxt);

            // ContextMenu
            if (hasContextMenu)
            {
                // The menu's DataContext is bound to the node, so anything inside the menu that
                // binds without an explicit source resolves against this group rather than the
                // view model.
                var contextMenu = new ContextMenu
                {
                    [!StyledElement.DataContextProperty] = new Binding() { Source = node },
                    Template = CreateContextMenuTemplate()
                };
                // Rename passes the node itself to ShowRenameActionDialogCommand; the title text
                // updates through its one-way binding on Title.
                contextMenu.Items.Add(new MenuItem
                {
                    Header = Labels.GetLabel("VideoActionList_Menu_Rename"),
                    Command = vm?.ShowRenameActionDialogCommand,
                    CommandParameter = node,
                    Icon = new ImageControl
                    {
                        Source = "avares://AlraLia/Resources/Common/Icons/actions-menu/icon-menu-rename-action.png",
                        Width = 16,
                        Height = 16,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                });


                contextMenu.Items.Add(new MenuItem
                {
                    Header = Labels.GetLabel("Actions_AddMediaFromDisk"),
                    Command = vm?.AddMediaFromDiskToActionGroupCommand,
                    CommandParameter = node,
                    Icon = new ImageControl
                    {
                        Source = "PlusIcon|OnceColor-GreyLight",
                        Width = 16,
                        Height = 16,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });

                // This style gives every MenuItem in this menu the custom template, including the
                // two items added above.
                contextMenu.Styles.Add(new Style(x => x.OfType<MenuItem>())
                {
                    Setters =
                    {
                        new Setter(MenuItem.TemplateProperty, CreateMenuItemTemplate())
                    }
                });

                // The menu is attached to the header only, so right-clicking the action items
                // below does not open it.
                headerGrid.ContextMenu = contextMenu;
            }

            if (isTopLevel)
            {
                // Add icon button (+)
                var addIcon = new Border
                {
                    [Grid.ColumnProperty] = 1,
                    Background = Brushes.Transparent,
                    Padding = new Thickness(4),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(3, 0, 6, 0),
                    Child = new ImageControl
                    {
                        Source = "PlusIcon|OnceColor-GreyLight",
                        Width = 10,
                        Height = 10,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                // The add icon adds media from disk as new actions of the group, as the group's
                // context menu item does.
                addIcon.PointerPressed += new ActionGroupNodeHandlers { vm = vm, node = node, owner = this }.OnAddMediaPressed;
                // The icon sits in the title grid's Auto column, right after the title text and
                // before the toggle.
                titleGrid.Children.Add(addIcon);
            }

            // Toggle button (expand children)
            var toggle = new ToggleButtonControl
            {
                [Grid.ColumnProperty] = 2,
                Width = 9,
                Height = 9,
                UncheckedImage = "CollapsedSectionTriangleLeft|OnceColor-GreyLight",
                UncheckedHoverImage = "CollapsedSectionTriangleLeft|OnceColor-White",
                CheckedImage = "ExpandedSectionTriangle|OnceColor-GreyLight",
                CheckedHoverImage = "ExpandedSectionTriangle|OnceColor-White",
                [!ToggleButtonControl.IsCheckedProperty] = new Binding(nameof(ActionGroupNode.ShowActions)) { Source = node, Mode = BindingMode.TwoWay },
                UseLayoutRounding = true,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, isTopLevel ? 8 : 6, 0)
            };
            // ShowActions is bound two-way here and also drives the visibility of the children or
            // actions below, so the toggle expands and collapses them.
            headerGrid.Children.Add(toggle);

            // Children (sub ActionGroups)
            if (node.HasChildren)
            {
                // Visibility sits on a wrapping grid, so the whole child list collapses when
                // ShowActions is false.
                var childrenGrid = new Grid
                {
                    [!IsVisibleProperty] = new Binding(nameof(ActionGroupNode.ShowActions)) { Source = node },
                };
                var childrenList = new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(ActionGroupNode.Children)) { Source = node },
                    Margin = new Thickness(0, 0, 0, 0),
                    ItemTemplate = new FuncDataTemplate<ActionGroupNode>((childNode, scope) => CreateActionGroupNodeTemplate(childNode))
                };
                childrenGrid.Children.Add(childrenList);
                rootPanel.Children.Add(childrenGrid);

            }
            // Actions List (below header)
            else if (node.Actions != null && node.Actions.Any())
            {
                // The actions list is only built when the node already has actions at template
                // time. A node with an empty list shows no actions area.
                var actionsList = new ItemsControl
                {
                    [!IsVisibleProperty] = new Binding(nameof(ActionGroupNode.ShowActions)) { Source = node },
                    [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(ActionGroupNode.Actions)) { Source = node },
                    ItemTemplate = new FuncDataTemplate<Once.VideoAnalyser.UI.ViewModels.VideoActionViewModel>(Create_FuncDataTemplate_VideoActionViewModel(false, node, null)),
                    ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Vertical }),
                    Focusable = false
                };
                // The list's panel is a plain vertical StackPanel and the control is not
                // focusable, so keyboard focus goes to the action items rather than the list.
                rootPanel.Children.Add(actionsList);
            }

            // The border is the drop target and highlight surface. Its 2-pixel transparent border
            // keeps the layout from shifting when the highlight colour is applied.
            var border = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(4),
                Child = rootPanel
            };

            // Drag & Drop
            DragDrop.SetAllowDrop(border, true);
            // The drop is refused when nothing of the group-node format is dragged, when the node
            // is dropped on itself, or when IsChildOf(node, draggedNode) reports true for a target
            // with a Source. The highlight is cleared whenever the drop is refused.
            border.AddHandler(DragDrop.DragOverEvent, (sender, e) =>
            {
                var draggedNode = e.DataTransfer.TryGetValue(ActionGroupNodeDragFormat);
                if (draggedNode == null || draggedNode == node || (node.Source != null && IsChildOf(node, draggedNode)))
                {
                    e.DragEffects = DragDropEffects.None;
                    border.Background = Brushes.Transparent;
                    border.BorderBrush = Brushes.Transparent;
                }
                else
                {
                    e.DragEffects = DragDropEffects.Move;
                    border.Background = SelectionManager.HighlightColor;
                    border.BorderBrush = SelectionManager.HighlightColor;
                }
                // Nested node borders sit inside their parent's border. Marking the event handled
                // stops outer nodes from also highlighting.
                e.Handled = true;
            });

            // Leaving the border always clears the highlight, whatever state the drag-over left it
            // in.
            border.AddHandler(DragDrop.DragLeaveEvent, (sender, e) =>
            {
                border.Background = Brushes.Transparent;
                border.BorderBrush = Brushes.Transparent;
                e.Handled = true;
            });

            // Dropping on the body (outside the header) moves the dragged group to sit just above
            // this node under this node's parent, in both the model and the visual tree.
            border.AddHandler(DragDrop.DropEvent, (sender, e) =>
            {
                var draggedNode = e.DataTransfer.TryGetValue(ActionGroupNodeDragFormat);
                if (draggedNode != null && draggedNode != node && node.Source != null && !IsChildOf(node, draggedNode))
                {
                    // Remove from tree
                    var oldParentNode = draggedNode.Parent;
                    // IndexOf yields -1 when the node is not in its parent's children, and -1 is
                    // also used when it has no parent. In either case the tree removal is skipped.
                    var oldIndex = oldParentNode?.Children.IndexOf(draggedNode) ?? -1;
                    if (oldIndex >= 0)
                        oldParentNode?.Children.RemoveAt(oldIndex);

                    // The model group is detached from its old parent as well, so it does not end
                    // up listed in two places after the insert.
                    var oldGroup = draggedNode.Source.Parent as ActionGroup;
                    oldGroup?.RemoveGroup(draggedNode.Source);

                    // Insert above the drop target
                    node.Source.Parent?.InsertGroupAbove(node.Source, draggedNode.Source);

                    // Insert node into tree
                    node.Parent?.Children.InsertAbove(node, draggedNode);

                    // Save
                    vm?.ModifiedItem(node.Source.Parent);
                }
                // The highlight is reset and the event handled whether or not the move happened.
                border.Background = Brushes.Transparent;
                border.BorderBrush = Brushes.Transparent;
                e.Handled = true;
            });

            // Hovering over the header accepts any dragged group and highlights the whole node.
            // When no group is dragged the event is left unhandled, and the border's handler then
            // refuses it.
            headerGrid.AddHandler(DragDrop.DragOverEvent, (sender, e) =>
            {
                var draggedNode = e.DataTransfer.TryGetValue(ActionGroupNodeDragFormat);
                if (draggedNode != null)
                {
                    e.DragEffects = DragDropEffects.Move;
                    border.Background = SelectionManager.HighlightColor;
                    border.BorderBrush = SelectionManager.HighlightColor;
                    e.Handled = true;
                }
            });

            // Dropping on the header nests the dragged group inside this node, appended at the
            // end. Handling it here stops the border's drop handler from also running an
            // insert-above move.
            headerGrid.AddHandler(DragDrop.DropEvent, (sender, e) =>
            {
                var draggedNode = e.DataTransfer.TryGetValue(ActionGroupNodeDragFormat);
                if (draggedNode != null && draggedNode != node && !IsChildOf(node, draggedNode))
                {
                    // Remove from old place
                    if (draggedNode.Parent == node)
                    {
                        border.Background = Brushes.Transparent;
                        border.BorderBrush = Brushes.Transparent;
                        e.Handled = true;
                        return;
                    }

                    var oldParentNode = draggedNode.Parent;
                    var oldIndex = oldParentNode?.Children.IndexOf(draggedNode) ?? -1;
                    if (oldIndex >= 0)
                        oldParentNode?.Children.RemoveAt(oldIndex);

                    // The steps mirror the body drop: remove from the old visual parent, then from
                    // the old model parent, then add to both new parents.
                    var oldGroup = draggedNode.Source.Parent as ActionGroup;
                    oldGroup?.RemoveGroup(draggedNode.Source);

                    // Add to new parent at the end
                    node.Source.AddAction(draggedNode.Source);
                    // The tree node is appended to Children to match the model append made by
                    // AddAction just before it.
                    node.Children.Add(draggedNode);

                    // The target is expanded so the group just moved into it is visible
                    // immediately.
                    node.ShowActions = true;
                    
                    // Save changes
                    vm?.ModifiedItem(node.Source);
                }
                border.Background = Brushes.Transparent;
                border.BorderBrush = Brushes.Transparent;
                e.Handled = true;
            });
            // The caller receives the border rather than rootPanel, so the drag-and-drop handlers
            // cover the whole node.
            return border;
        }
        #endregion
    }
}

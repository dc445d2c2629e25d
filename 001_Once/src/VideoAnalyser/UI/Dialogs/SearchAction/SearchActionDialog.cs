/*
 * Builds a search-and-filter dialog for actions entirely in code, and binds every control to the
 * SearchActionDialogViewModel passed to the constructor. PopulateDialogContent stacks three rows
 * inside one card: a search bar, a toolbar of five tag-filter toggles, and two side-by-side lists
 * of players and action groups, with Clear all and Close buttons under them. Clicks mostly flow
 * into the view model through two-way bindings, and label clicks toggle the checkbox in their own
 * row. The text box built for the search bar is kept in a field so OnCreated can focus it once the
 * dialog is up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Draw;
using System.Linq;

namespace Once.VideoAnalyser.UI.Dialogs.SearchAction
{
    public class SearchActionDialog : DialogBase
    {
        /// <summary>
        /// Dialog-level view model: the source of every top-level binding and the target of the
        /// reset, clear and close actions. Inside the item templates a lambda parameter with the
        /// same name hides this field, so those bindings point at the list item instead.
        /// </summary>
        private SearchActionDialogViewModel vm;
        /// <summary>
        /// Set by CreateSearchBorder and read by OnCreated; it stays null if the content was never
        /// built.
        /// </summary>
        private TextBox? searchInput;

        #region Life cycle

        /// <summary>
        /// The view model is only stored here; all controls that bind to it are created later, in
        /// the UI building methods.
        /// </summary>
        public SearchActionDialog(SearchActionDialogViewModel vm) : base(string.Empty)
        {
            this.vm = vm;
        }

        /// <summary>
        /// Focus is requested through the UI dispatcher rather than directly, so this method
        /// returns at once and the focus call runs later, after the queued work and the short
        /// delay.
        /// </summary>
        protected override void OnCreated()
        {
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // The 10 ms wait pushes the Focus call past the current dispatcher pass; the
                // null-conditional call then does nothing if the search box was never created.
                await System.Threading.Tasks.Task.Delay(10);
                searchInput?.Focus();
            });
        }
        #endregion // Life cycle

        #region GUI Event Handlers

        /// <summary>
        /// Handles the green Clear all button: it resets every filter through the view model first
        /// and then closes, so the dialog closes with no filters left set.
        /// </summary>
        private void ClearAllAndCloseBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (vm != null && vm is SearchActionDialogViewModel searchVm)
            {
                vm.ClearAllFilters();
                vm.CloseDialogCommand.Execute(null);
            }
        }

        /// <summary>
        /// Lets a click on a row's text act like a click on its checkbox. It takes the sender's
        /// parent Grid, finds the first CheckboxControl among its children and flips IsChecked. A
        /// sender that is neither a LabelControl nor a TextBlock, a parent that is not a Grid, or a
        /// grid with no checkbox leaves everything unchanged. The event is not marked handled.
        /// </summary>
        private void OnLabelPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            Grid? parentGrid = null;
            if (sender is LabelControl labelControl)
            {
                parentGrid = labelControl.Parent as Grid;
            }
            else if (sender is TextBlock textBlock)
            {
                parentGrid = textBlock.Parent as Grid;
            }

            if (parentGrid != null)
            {
                // This relies on each row template putting the checkbox and the label in the same
                // Grid; flipping IsChecked then reaches the view model through that checkbox's
                // binding.
                var checkbox = parentGrid.Children.OfType<CheckboxControl>().FirstOrDefault();
                if (checkbox != null)
                {
                    checkbox.IsChecked = !checkbox.IsChecked;
                }
            }            
        }
        #endregion // GUI Event Handlers

        #region UI building

        /// <summary>
        /// Lays out the whole dialog body. A null grid returns before anything is built, which also
        /// leaves searchInput null.
        /// </summary>
        protected override void PopulateDialogContent(Grid contentGrid)
        {
            if (contentGrid == null)
                return;

            contentGrid.RowDefinitions = new RowDefinitions("Auto");

            var containerCard = CreateCard();
            containerCard.SetValue(Grid.RowProperty, 0);
            contentGrid.Children.Add(containerCard);

            // Fixed rows of 60 and 40 pixels hold the search bar and the tag toolbar, and the star
            // row gives the players and actions area the rest of the height. Each child sets its
            // own Grid.Row in the method that builds it.
            var subContentGrid = new Grid { RowDefinitions = new RowDefinitions("60,40,*") };
            containerCard.Child = subContentGrid;

            subContentGrid.Children.Add(CreateSearchBorder());
            subContentGrid.Children.Add(CreateTagFilter());
            subContentGrid.Children.Add(CreatePlayersAndActionsFilter());
        }

        /// <summary>
        /// Builds row 2: a two-column grid with players on the left and action groups on the right,
        /// each column able to be hidden by a view model flag, plus a row of two buttons
        /// underneath.
        /// </summary>
        private Border CreatePlayersAndActionsFilter()
        {
            var border = new Border
            {
                [Grid.RowProperty] = 2,
                Background = Brushes.Transparent
            };

            // With MaxHeight 490 and a fixed 50-pixel button row, the two lists get at most 440
            // pixels before their scroll viewers take over.
            var mainFilterGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("*,50"),
                MaxHeight = 490
            };
            border.Child = mainFilterGrid;

            // Column 0 holds the players list and column 1 the action groups; the handler below
            // swaps these definitions when either column is hidden or shown.
            var filterGrid = new Grid
            {
                [Grid.RowProperty] = 0,
                ColumnDefinitions = new ColumnDefinitions("*,*"),
            };

            mainFilterGrid.Children.Add(filterGrid);

            // Rows of 40 and star put the select-all line above the scrolling players list.
            var playersGrid = new Grid
            {
                [Grid.ColumnProperty] = 0,
                RowDefinitions = new RowDefinitions("40,*"),
                Background = Brushes.Transparent,
                [!Visual.IsVisibleProperty] = new Binding("IsPlayersColumnVisible") { Source = vm }
            };

            // Keeps the column widths in step with the two visibility flags. A hidden column
            // becomes Auto, and a collapsed child measures to zero width, so the visible column
            // takes the full width. For example, players shown and action groups hidden gives
            // "*,Auto", and the players list spans the dialog. The handler runs only when one of
            // the two flags changes, so the layout starts from the equal split set above.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "IsPlayersColumnVisible" || e.PropertyName == "IsActionGroupsColumnVisible")
                {

                    if ((vm.IsPlayersColumnVisible) && vm.IsActionGroupsColumnVisible)
                    {
                        filterGrid.ColumnDefinitions = new ColumnDefinitions("*,*");
                    }
                    else if (vm.IsPlayersColumnVisible && !vm.IsActionGroupsColumnVisible)
                    {
                        filterGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
                    }
                    else if (!vm.IsPlayersColumnVisible && vm.IsActionGroupsColumnVisible)
                    {
                        filterGrid.ColumnDefinitions = new ColumnDefinitions("Auto,*");
                    }
                    else
                    {
                        filterGrid.ColumnDefinitions = new ColumnDefinitions("Auto,Auto");
                    }
                }
            };

            filterGrid.Children.Add(playersGrid);

            playersGrid.Children.Add(SelectAllPlayersGrid());
            playersGrid.Children.Add(PlayersListGrid());

            // Same shape as the players column, in column 1, with its visibility bound to
            // IsActionGroupsColumnVisible.
            var actionsGrid = new Grid
            {
                [Grid.ColumnProperty] = 1,
                RowDefinitions = new RowDefinitions("40,*"),
                Background = Brushes.Transparent,
                [!Visual.IsVisibleProperty] = new Binding("IsActionGroupsColumnVisible") { Source = vm }
            };

            filterGrid.Children.Add(actionsGrid);

            actionsGrid.Children.Add(SelectAllActionsGrid());
            actionsGrid.Children.Add(ActionsListGrid());

            // The button row is centred in the 50-pixel row, with Clear all on the left and Close
            // on the right.
            var buttonGrid = new Grid
            {
                [Grid.RowProperty] = 1,
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 20, 0, 20)
            };

            mainFilterGrid.Children.Add(buttonGrid);

            // This button has no command; its behaviour comes from the Click handler attached
            // below.
            var clearButton = new Button
            {
                [Grid.ColumnProperty] = 0,
                Content = Labels.GetLabel("SearchActionDialog_Button_ClearAll"),
                Classes = { "Once-ButtonGreen" },
                BorderBrush = Brushes.Transparent,
                Margin = new Thickness(20, 0, 10, 0),
                MinWidth = ButtonMinWidth,
                Height = ButtonMinHeight,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            };

            buttonGrid.Children.Add(clearButton);

            // Close runs the view model's close command directly, so the filters are left as they
            // are.
            var closeBtn = new Button
            {
                [Grid.ColumnProperty] = 1,
                Content = Labels.GetLabel("SearchActionDialog_Button_Close"),
                Classes = { "Once-ButtonWhite" },
                Foreground = Brushes.Black,
                BorderBrush = Brushes.Transparent,
                Margin = new Thickness(10, 0, 20, 0),
                MinWidth = ButtonMinWidth,
                Height = ButtonMinHeight,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Command = vm.CloseDialogCommand,
            };

            buttonGrid.Children.Add(closeBtn);
            // The Clear all button clears the filters before closing, through
            // ClearAllAndCloseBtn_Click.
            clearButton.Click += ClearAllAndCloseBtn_Click;

            return border;        
        }

        /// <summary>
        /// Builds the scrolling tree of action groups. Each group row has a filter checkbox, its
        /// title and an eye toggle, and below the row sits a nested list of the group's child
        /// nodes, each with its own checkbox and title.
        /// </summary>
        private Grid ActionsListGrid()
        {
            // Items come from the view model's ActionGroups. Inside the template, vm is the
            // ActionGroupNode being shown, so Title, UseInFilter, ShowActions and Children are
            // read from that node.
            var actionsList = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("ActionGroups") { Source = vm },
                Margin = new Avalonia.Thickness(0, 0, 5, 0),
                ItemTemplate = new FuncDataTemplate<ActionGroupNode>((vm, _) =>
                {


                    // Only the bottom border edge is drawn, giving a one-pixel separator line
                    // under each group, its children included.
                    var mainView = new Border
                    {
                        BorderBrush = SeparatorLinesBrush,
                        Background = Brushes.Transparent,
                        BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                        Margin = new Avalonia.Thickness(0, 0, 0, 5),
                    };

                    var mainFilterGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
                    mainView.Child = mainFilterGrid;

                    // Columns of 30, star and 30 place the checkbox, the title and the eye toggle.
                    // The transparent background and hand cursor make the whole row area
                    // clickable.
                    var filterGrid = new Grid
                    {
                        [Grid.RowProperty] = 0,
                        ColumnDefinitions = new ColumnDefinitions("30,*,30"),
                        Background = Brushes.Transparent,
                        Cursor = new Cursor(StandardCursorType.Hand),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Avalonia.Thickness(0, 5, 0, 5)
                    };

                    mainFilterGrid.Children.Add(filterGrid);

                    // The group checkbox is bound two way to UseInFilter on the node, so a click,
                    // or a toggle through OnLabelPointerPressed, updates the node's filter.
                    filterGrid.Children.Add(new CheckboxControl
                    {
                        [Grid.ColumnProperty] = 0,
                        Width = 16,
                        Height = 16,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!CheckboxControl.IsCheckedProperty] = new Binding("UseInFilter")
                        {
                            Mode = BindingMode.TwoWay,
                            Source = vm
                        }
                    });

                    // The eye toggle is bound two way to ShowActions, and the child list row below
                    // uses the same ShowActions value to decide whether it is visible.
                    filterGrid.Children.Add(new ToggleButtonControl
                    {
                        [Grid.ColumnProperty] = 2,
                        Width = 16,
                        CheckedImage = "avares://AlraLia/Resources/Views/Icons/ConfigurationsView/icon-eye.png",
                        UncheckedImage = "avares://AlraLia/Resources/Views/Icons/ConfigurationsView/icon-eye-disabled.png",
                        UseLayoutRounding = true,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!ToggleButtonControl.IsCheckedProperty] = new Binding("ShowActions")
                        {
                            Mode = BindingMode.TwoWay,
                            Source = vm
                        }
                    });

                    // The group title sits in the same grid as the group checkbox, which is what
                    // OnLabelPointerPressed needs to find it.
                    var actionGroupLbl = new LabelControl
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = RegularTextFontSize,
                        FontWeight = DefaultFontWeight,
                        Foreground = LabelTextBlockForeground,
                        [!LabelControl.TextProperty] = new Binding("Title")
                        {                           
                            Source = vm
                        },
                        Margin = new Avalonia.Thickness(10, 0, 0, 0)
                    };

                    actionGroupLbl.PointerPressed += OnLabelPointerPressed;
                    filterGrid.Children.Add(actionGroupLbl);

                    // Row 1 holds the child actions and is shown only while the node's ShowActions
                    // is true.
                    var actionsGrid = new Grid
                    {
                        [Grid.RowProperty] = 1,
                        [!Visual.IsVisibleProperty] = new Binding("ShowActions")
                        {
                            Source = vm
                        }
                    };
                    mainFilterGrid.Children.Add(actionsGrid);


                    // The child list has no scroll viewer of its own; the outer scroll viewer
                    // scrolls the groups and their children together.
                    var subActionsList = new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Children") { Source = vm },
                        Margin = new Avalonia.Thickness(0, 0, 0, 5),
                    };
                    actionsGrid.Children.Add(subActionsList);

                    // Child items are also ActionGroupNode instances; here vm is the child node,
                    // so its checkbox and title bind to the child and not to its parent group.
                    subActionsList.ItemTemplate = new FuncDataTemplate<ActionGroupNode>((vm, _) =>
                    {
                        var actionsGrid = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("30,*"),
                            Background = Brushes.Transparent,
                            Cursor = new Cursor(StandardCursorType.Hand),
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Avalonia.Thickness(0, 5, 0, 5)
                        };

                        // The child checkbox uses the default binding mode, which for
                        // CheckboxControl is two way.
                        actionsGrid.Children.Add(new CheckboxControl
                        {
                            [Grid.ColumnProperty] = 0,
                            Width = 16,
                            Height = 16,
                            [!CheckboxControl.IsCheckedProperty] = new Binding("UseInFilter")
                            {
                                Source = vm
                            }
                        });

                        // Because the label shares its grid with the child checkbox, clicking the
                        // text toggles that child's UseInFilter through OnLabelPointerPressed.
                        var actionLbl = new LabelControl
                        {
                            [Grid.ColumnProperty] = 1,
                            VerticalAlignment = VerticalAlignment.Center,                            
                            FontSize = RegularTextFontSize,
                            FontWeight = DefaultFontWeight,
                            Foreground = LabelTextBlockForeground,
                            [!LabelControl.TextProperty] = new Binding("Title")
                            {
                                Source = vm
                            },
                            Margin = new Avalonia.Thickness(10, 0, 0, 0)
                        };
                        actionLbl.PointerPressed += OnLabelPointerPressed;
                        actionsGrid.Children.Add(actionLbl);
                        return actionsGrid;
                    });

                    return mainView;

                }),

            };

            // Horizontal scrolling is disabled, so the list is measured to the column width and
            // long content does not widen the column; vertical scrolling appears only when the
            // list is taller than the space left.
            var actionsScrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = actionsList,
            };

            // Placed in row 1 of the actions column, under the 40-pixel select-all row.
            var actionsListGrid = new Grid
            {
                [Grid.RowProperty] = 1,
            };

            actionsListGrid.Children.Add(actionsScrollViewer);
            return actionsListGrid;
        }

        /// <summary>
        /// Builds the select-all line for action groups: a checkbox bound to
        /// AllActionGroupsIsSelected and a text label that flips the same property.
        /// </summary>
        private Grid SelectAllActionsGrid()
        {
            var grid = new Grid
            {
                [Grid.RowProperty] = 0,
                ColumnDefinitions = new ColumnDefinitions("30,*"),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
            };
           
            var checkBox = new CheckboxControl
            {
                [Grid.ColumnProperty] = 0,
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                [!CheckboxControl.IsCheckedProperty] = new Binding("AllActionGroupsIsSelected") { Source = vm }
            };

            grid.Children.Add(checkBox);

            var label = new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Margin = new Avalonia.Thickness(10, 0, 0, 0),
                FontSize = RegularTextFontSize,
                FontWeight = DefaultFontWeight,
                Foreground = LabelTextBlockForeground,
                Text = Labels.GetLabel("PreviewSelectDeselect"),
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The label flips the view model property directly instead of going through
            // OnLabelPointerPressed, and the checkbox follows through its binding. Marking the
            // event handled stops the press from bubbling further up the tree.
            label.PointerPressed += (s, e) =>
            {
                if (vm != null)
                {
                    vm.AllActionGroupsIsSelected = !vm.AllActionGroupsIsSelected;
                }
                e.Handled = true;
            };

            grid.Children.Add(label);

            return grid;
        }

        /// <summary>
        /// Players counterpart of SelectAllActionsGrid, bound to AllPlayersIsSelected.
        /// </summary>
        private Grid SelectAllPlayersGrid()
        {
            // The transparent background makes the empty parts of the grid take pointer input too,
            // so the hand cursor covers the whole line.
            var grid = new Grid
            {
                [Grid.RowProperty] = 0,
                ColumnDefinitions = new ColumnDefinitions("30,*"),
                Cursor = new Cursor(StandardCursorType.Hand),
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var checkBox = new CheckboxControl
            {
                [Grid.ColumnProperty] = 0,
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                [!CheckboxControl.IsCheckedProperty] = new Binding("AllPlayersIsSelected") { Source = vm }
            };

            grid.Children.Add(checkBox);

            var label = new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Margin = new Avalonia.Thickness(10, 0, 0, 0),
                FontSize = RegularTextFontSize,
                FontWeight = DefaultFontWeight,
                Foreground = LabelTextBlockForeground,
                Text = Labels.GetLabel("PreviewSelectDeselect"),
                VerticalAlignment = VerticalAlignment.Center,
            };

            // Flips the select-all value on the view model and marks the press handled, the same
            // way as the actions label.
            label.PointerPressed += (s, e) =>
            {
                if (vm != null)
                {
                    vm.AllPlayersIsSelected = !vm.AllPlayersIsSelected;
                }
                e.Handled = true;
            };

            grid.Children.Add(label);
            return grid;
        }

        /// <summary>
        /// Builds the scrolling list of players, one row per item with a checkbox and a label.
        /// </summary>
        private Grid PlayersListGrid()
        {
            // Items come from the view model's Players; inside the template, vm is the
            // PlayerOrLabelViewModel for the row.
            var playersList = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Players") { Source = vm },
                Margin = new Avalonia.Thickness(0, 0, 0, 0),
                ItemTemplate = new FuncDataTemplate<PlayerOrLabelViewModel>((vm, _) =>
                {
                    var mainFilterGrid = new Border
                    {
                        BorderBrush = SeparatorLinesBrush,
                        Background = Brushes.Transparent,
                    };

                    var filterGrid = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("30,*"),
                        Background = Brushes.Transparent,
                        Cursor = new Cursor(StandardCursorType.Hand),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Avalonia.Thickness(0, 5, 0, 5)
                    };

                    mainFilterGrid.Child = filterGrid;

                    // The player checkbox is bound two way to the item's IsChecked, so a click updates
                    // the item and select-all changes keep showing.
                    filterGrid.Children.Add(new CheckboxControl
                    {
                        [Grid.ColumnProperty] = 0,
                        Width = 16,
                        Height = 16,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!CheckboxControl.IsCheckedProperty] = new Binding("IsChecked")
                        {
                            Mode = BindingMode.TwoWay,
                            Source = vm
                        }
                    });

                    // Shows the item's NameWithCount, and sits in the same grid as the checkbox so
                    // a click on the text toggles IsChecked.
                    var actionGroupLbl = new LabelControl
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = RegularTextFontSize,
                        FontWeight = DefaultFontWeight,
                        Foreground = LabelTextBlockForeground,
                        [!LabelControl.TextProperty] = new Binding("NameWithCount")
                        {
                            Source = vm
                        },
                        Margin = new Avalonia.Thickness(10, 0, 0, 0)
                    };

                    actionGroupLbl.PointerPressed += OnLabelPointerPressed;
                    filterGrid.Children.Add(actionGroupLbl);

                    return mainFilterGrid;
                }),
            };

            // Scrolls the same way as the actions list: vertical only when needed, with width
            // fixed to the column.
            var playersScrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = playersList,
            };

            var playersListGrid = new Grid
            {
                [Grid.RowProperty] = 1,
            };

            playersListGrid.Children.Add(playersScrollViewer);
            return playersListGrid;
        }

        /// <summary>
        /// Builds the 40-pixel toolbar of five equal-width toggles, each bound to one filter flag
        /// on the view model: good, bad, favourite, note and drawings.
        /// </summary>
        private Grid CreateTagFilter()
        {
            var filterToolbar = new Grid
            {
                [Grid.RowProperty] = 1,
                ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*"),
                Background = Brushes.Transparent
            };

            // Good Filter
            var goodBorder = new Border
            {
                [Grid.ColumnProperty] = 0,
                Background = Brushes.Transparent,
                BorderBrush = SeparatorLinesBrush,
                BorderThickness = new Avalonia.Thickness(1)
            };

            // The first cell draws all four border edges. Each later cell omits its left edge, so
            // every shared edge is drawn once and each divider stays one pixel wide.
            goodBorder.Child = new ToggleButtonControl
            {
                Margin = new Avalonia.Thickness(12),
                UncheckedImage = "ThumbsUpOutlineIcon|OnceColor-GreenSelected",
                CheckedImage = "ThumbsUpFillIcon|OnceColor-Green",
                Focusable = true,
                [!ToggleButtonControl.IsCheckedProperty] = new Binding("IsGoodFilterOn")
                {
                    Source = vm
                }
            };
            // Each toggle binds its IsChecked without an explicit mode, so the flow between the
            // toggle and its view model flag follows the property's default binding mode.
            filterToolbar.Children.Add(goodBorder);



            // Bad Filter
            var badBorder = new Border
            {
                [Grid.ColumnProperty] = 1,
                Background = Brushes.Transparent,
                BorderBrush = SeparatorLinesBrush,
                BorderThickness = new Avalonia.Thickness(0, 1, 1, 1)
            };

            // Second cell, bound to IsBadFilterOn, with no left edge for the reason given above.
            badBorder.Child = new ToggleButtonControl
            {
                Margin = new Avalonia.Thickness(12),
                UncheckedImage = "ThumbsDownOutlineIcon|OnceColor-RedDarkOutline",
                CheckedImage = "ThumbsDownFillIcon|OnceColor-Red",
                Focusable = true,
                [!ToggleButtonControl.IsCheckedProperty] = new Binding("IsBadFilterOn")
                {
                    Source = vm
                }
            };
            filterToolbar.Children.Add(badBorder);



            // Favorite Filter
            var favoriteBorder = new Border
            {
                [Grid.ColumnProperty] = 2,
                Background = Brushes.Transparent,
                BorderBrush = SeparatorLinesBrush,
                BorderThickness = new Avalonia.Thickness(0, 1, 1, 1)
            };

            // Third cell, bound to IsFavoriteFilterOn.
            favoriteBorder.Child = new ToggleButtonControl
            {
                Margin = new Avalonia.Thickness(12),
                UncheckedImage = "FavoritesOutlineIcon|OnceColor-BlueGreyLight",
                CheckedImage = "FavoritesFillIcon|OnceColor-ActiveListItemText",
                Focusable = true,
                [!ToggleButtonControl.IsCheckedProperty] = new Binding("IsFavoriteFilterOn")
                {
                    Source = vm
                }
            };
            filterToolbar.Children.Add(favoriteBorder);

            //Note
            var noteBtnBorder = new Border
            {
                [Grid.ColumnProperty] = 3,
                Background = Brushes.Transparent,
                BorderBrush = SeparatorLinesBrush,
                BorderThickness = new Avalonia.Thickness(0, 1, 1, 1)
            };

            // Fourth cell, bound to IsRemarkFilterOn.
            noteBtnBorder.Child = new ToggleButtonControl
            {
                Margin = new Avalonia.Thickness(12),
                UncheckedImage = "NoteIcon|OnceColor-BlueGreyLight",
                CheckedImage = "NoteIcon|OnceColor-Blue",
                Focusable = true,
                [!ToggleButtonControl.IsCheckedProperty] = new Binding("IsRemarkFilterOn")
                {
                    Source = vm
                }
            };
            filterToolbar.Children.Add(noteBtnBorder);

            //Drawing Active
            var drawingBtnBorder = new Border
            {
                [Grid.ColumnProperty] = 4,
                Background = Brushes.Transparent,
                BorderBrush = SeparatorLinesBrush,
                BorderThickness = new Avalonia.Thickness(0, 1, 1, 1)
            };

            // Fifth cell, bound to HasDrawingsFilterOn.
            drawingBtnBorder.Child = new ToggleButtonControl
            {
                Margin = new Avalonia.Thickness(12),
                UncheckedImage = "TelestratorIcon|OnceColor-BlueGreyLight",
                CheckedImage = "TelestratorIcon|OnceColor-Green",
                Focusable = true,
                [!ToggleButtonControl.IsCheckedProperty] = new Binding("HasDrawingsFilterOn")
                {
                    Source = vm
                }
            };
            filterToolbar.Children.Add(drawingBtnBorder);

            return filterToolbar;

        }

        /// <summary>
        /// Builds row 0: a rounded bar with a magnifier icon, the search text box and a Reset
        /// button.
        /// </summary>
        private Border CreateSearchBorder()
        {
            // The 20-pixel bottom margin inside the 60-pixel row leaves 40 pixels for the bar and
            // puts a gap above the toolbar.
            var searchToolBar = new Border
            {
                Background = InputFieldBackgroud,
                Margin = new Avalonia.Thickness(0, 0, 0, 20),
                CornerRadius = new CornerRadius(5),
                [Grid.RowProperty] = 0,
            };

            // A 40-pixel icon column, a star column for the text box and a 70-pixel column for the
            // Reset button.
            var mainGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,*,70"),
                Background = Brushes.Transparent
            };

            searchToolBar.Child = mainGrid;

            mainGrid.Children.Add(new ImageControl
            {
                Source = "MagnifierToolIcon|OnceColor-Green",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                [Grid.ColumnProperty] = 0,
                Width = 20,
            });

            // The text box is bound to the view model's SearchText without an explicit mode.
            var searchInput = new TextBox
            {
                [!TextBox.TextProperty] = new Binding("SearchText") { Source = vm },
                Classes = { "Once-TextboxDark" },
                Watermark = Labels.GetLabel("PreviewActionSearch"),
                Padding = new Avalonia.Thickness(5, 0, 0, 0),
                CaretBrush = Brushes.White,              
                Background = Brushes.Transparent,
                VerticalContentAlignment = VerticalAlignment.Center,
                [Grid.ColumnProperty] = 1,
                FontSize = TitleFontSize
               
            };           
            // Stores the box in the field so OnCreated can focus it once the dialog is shown.
            this.searchInput = searchInput;
            mainGrid.Children.Add(searchInput);

            var eraseBtn = new Button
            {
                [Grid.ColumnProperty] = 2,
                HorizontalAlignment = HorizontalAlignment.Center,
                MinWidth = 50,
                Height = ButtonMinHeight,
                Classes = { "Once-TransparentButtonGrey" },
                BorderBrush = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = "Reset"
            };

            // Reset clears every filter through the view model but leaves the dialog open, unlike
            // the Clear all button below the lists.
            eraseBtn.Click += (s, e) =>
            {
                if (vm != null)
                {
                    vm.ClearAllFilters();
                }
            };
            mainGrid.Children.Add(eraseBtn);
            return searchToolBar;

        }
        /// <summary>
        /// Only the width is fixed here, at 500 pixels.
        /// </summary>
        protected override void SetDialogDimensions()
        {
            Width = 500;
        }
        #endregion
    }
}

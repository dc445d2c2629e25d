/*
 * Shows a vertical strip of recently used drawing symbols in two lists, pinned symbols above and
 * symbols from the current session below, both fed from the collections of a DrawViewModel taken
 * from DataContext. The whole visual tree is built in code when the control is constructed, and
 * the view model is attached only once, when Initialized fires. Picking an item in either list
 * clears the other list, stores the symbol as the view model's SelectedRecentSymbol, loads it into
 * its tool category and selects that tool. The isSyncingSelection flag is shared by the selection
 * handlers so that the updates they push into the lists or the view model do not trigger a second
 * round of syncing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Once.VideoAnalyser.UI.Views.Draw;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;

namespace Once.VideoAnalyser.UI.Controls
{
    public class DrawingSymbolsRecentControl : UserControl
    {
        /// <summary>
        /// Each symbol is meant to appear in only one of the two lists, so together they behave as
        /// a single selection.
        /// </summary>
        private ListBox lbPinnedSymbols;
        private ListBox lbSessionSymbols;

        // True while we are pushing a programmatic SelectedItem update to prevent
        // a feedback loop between the list SelectionChanged handler and SyncSelectionFromViewModel.
        private bool isSyncingSelection = false;

        /// <summary>
        /// Null when DataContext is missing or not a DrawViewModel, so every handler checks it
        /// before doing any work.
        /// </summary>
        private DrawViewModel ViewModel => DataContext as DrawViewModel;

        public DrawingSymbolsRecentControl()
        {
            this.Name = "userControl";
            BuildUI();
            // ItemsSource and the event subscriptions are set only in this handler, so they use
            // whatever DataContext is present when the control is initialized.
            Initialized += DrawingSymbolsRecentControl_Initialized;
        }

        #region UI

        private void BuildUI()
        {
            // Force DrawViewStyles.axaml to be loaded before any Style created here
            // references its tokens
            Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
            {
                Source = new Uri("/Resources/Views/DrawViewStyles.axaml", UriKind.Relative)
            });

            // Selection highlight on the ContentPresenter inside the template (the "stroke" border)
            Styles.Add(new Style(x => x.OfType<ListBoxItem>()
                                       .Class(":selected")
                                       .Template()
                                       .Descendant()
                                       .OfType<ContentPresenter>())
            {
                Setters =
                    {
                        new Setter(Shape.StrokeProperty, Brushes.Blue),
                    }
            });

            // Grid (root)
            Grid grid1 = new Grid()
            {
                Background = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush ?? Brushes.Black
            };

            // The pinned list takes its natural height and the session list fills the remaining
            // space in row 1.
            grid1.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            grid1.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

            grid1.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            // First ListBox (row 0) - pinned symbols
            lbPinnedSymbols = BuildSymbolListBox(isPinnedList: true);
            Grid.SetRow(lbPinnedSymbols, 0);
            grid1.Children.Add(lbPinnedSymbols);

            // Second ListBox (row 1) - session symbols
            lbSessionSymbols = BuildSymbolListBox(isPinnedList: false);
            Grid.SetRow(lbSessionSymbols, 1);
            grid1.Children.Add(lbSessionSymbols);

            Content = grid1;
        }

        private ListBox BuildSymbolListBox(bool isPinnedList)
        {
            ListBox listBox = new ListBox
            {
                SelectionMode = SelectionMode.Single,
                Background = null,
                HorizontalAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                Focusable = true,
            };

            // Hidden until UpdateVisibility finds items in the list's collection.
            listBox.IsVisible = false;
            listBox.ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel
            {
                Orientation = Orientation.Vertical
            });

            // The template ignores its data argument and builds a fresh grid each time; the
            // bindings inside that grid read the item's SymbolTemplate from the inherited
            // DataContext. Recycling is off, so each item gets its own grid and context menu.
            listBox.ItemTemplate = new FuncDataTemplate<SymbolTemplate>((template, scope) =>
            {
                return BuildListItem(isPinnedList);
            }, supportsRecycling: false);

            listBox.SelectionChanged += ListBox_SelectionChanged;
            // A tunnel handler sees the press before the ListBox handles it. Clicking an item that
            // is already selected raises no SelectionChanged, so this handler is the only thing
            // that reacts to that click.
            listBox.AddHandler(InputElement.PointerPressedEvent, ListBox_PointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false);

            return listBox;
        }

        private Grid BuildListItem(bool isPinnedList)
        {
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            // A 1-pixel row for the underline border that shows the selection state.
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Pixel) });

            // InnerGrid
            Grid innerGrid = new Grid();
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            Grid.SetRow(innerGrid, 0);

            // Item of InnerGrid 
            DrawingSymbolPreviewControl symbolPreview = new DrawingSymbolPreviewControl()
            {
                Width = 30,
                Height = 30,
                Margin = new Thickness(5)
            };
            Grid.SetColumn(symbolPreview, 0);
            // Binding "." passes the whole SymbolTemplate to the preview.
            symbolPreview.Bind(DrawingSymbolPreviewControl.SymbolProperty, new Avalonia.Data.Binding("."));
            // Dimmed is the inverse of Available: a symbol with Available false is drawn dimmed.
            symbolPreview.Bind(DrawingSymbolPreviewControl.DimmedProperty,
                new Avalonia.Data.Binding("Available")
                {
                    Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, bool>
                        (available => !available)
                });
            symbolPreview.ContextMenu = BuildContextMenu(isPinnedList);
            symbolPreview.ContextMenu.PlacementTarget = symbolPreview;
            // The menu's DataContext is the preview control itself. The menu item binding to
            // "DataContext" therefore reads the preview's DataContext, which is the
            // SymbolTemplate, and passes it to the command as its parameter.
            symbolPreview.ContextMenu.DataContext = symbolPreview;
            innerGrid.PointerEntered += (s, e) =>
            {
                if (Application.Current?.FindResource("OnceColor-GreyInputBackground") is IBrush hoverBrush)
                    innerGrid.Background = hoverBrush;
            };
            innerGrid.PointerExited += (s, e) => innerGrid.Background = Brushes.Transparent;
            innerGrid.Children.Add(symbolPreview);

            // Pin indicator
            if (isPinnedList)
            {
                // A small triangle in the top-left corner marks pinned items. Because it is not
                // hit-test visible, clicks go through to the preview underneath.
                Polygon pinIndicator = new Polygon()
                {
                    Fill = new SolidColorBrush(Color.Parse("#FFCC00"), 1),
                    Points = new List<Point>(3) 
                    { 
                        { new Point(0, 0) }, 
                        { new Point(8, 0) }, 
                        { new Point( 0, 8) } 
                    },
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                    Margin = new Thickness(0),
                    IsHitTestVisible = false
                };
                innerGrid.Children.Add(pinIndicator);
            }

            grid.Children.Add(innerGrid);

            // Item of Grid
            Border border = new Border()
            {
                Width = 35,
                Height = 1,
                Margin = new Thickness(0),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(border, 1);
            // The underline looks up the hosting ListBoxItem and picks one brush resource when the
            // item is selected and another when it is not. If the resource is missing, the
            // converter returns null and the underline has no background.
            border.Bind(Border.BackgroundProperty,
                        new Avalonia.Data.Binding("IsSelected")
                        {
                            RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor)
                            {
                                AncestorType = typeof(ListBoxItem)
                            },
                            Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, IBrush>(isSelected =>
                            {
                                string resourceKey = isSelected ? "OnceColor-Green" : "OnceColor-GreyInputBackground";
                                return Application.Current?.FindResource(resourceKey) as IBrush;
                            })
                        });
            grid.Children.Add(border);

            return grid;
        }

        private ContextMenu BuildContextMenu(bool isPinnedList)
        {
            ContextMenu contextMenu = new ContextMenu() { Placement = PlacementMode.Left };

            // Delete appears in both lists. The second entry depends on the list: Unpin for pinned
            // items, Pin for session items. Each command does nothing when there is no view model.
            contextMenu.Items.Add(this.BuildContextMenuItem("RecentElement_Delete", "DeleteDrawingIcon", new RelayCommand<SymbolTemplate>(
                s => { ViewModel?.RemoveRecentSymbol(s); }
            )));

            if (isPinnedList)
            {
                contextMenu.Items.Add(this.BuildContextMenuItem("RecentElement_Unpin", "UnpinIcon", new RelayCommand<SymbolTemplate>(
                    s => { ViewModel?.UnpinRecentSymbol(s); }
                )));
            }
            else
            {
                contextMenu.Items.Add(this.BuildContextMenuItem("RecentElement_Pin", "PinIcon", new RelayCommand<SymbolTemplate>(
                    s => { ViewModel?.PinRecentSymbol(s); }
                )));
            }

            return contextMenu;
        }

        private MenuItem BuildContextMenuItem(String labelKey, String iconName, Command command)
        {
            MenuItem menuitem = BuildContextMenuItem(labelKey, iconName);
            menuitem.Command = command;
            menuitem.Bind(MenuItem.CommandParameterProperty, new Avalonia.Data.Binding("DataContext"));
            return menuitem;
        }

        /// <summary>
        /// Builds a menu item with a label and icon but no command, so it can be reused elsewhere
        /// in the assembly. The icon Source joins the icon name and a colour resource key with '|'.
        /// </summary>
        internal static MenuItem BuildContextMenuItem(String labelKey, String iconName)
        {
            MenuItem menuItem = new MenuItem()
            {
                Header = Localization.Labels.GetLabel(labelKey)
            };
            ImageControl icon = new ImageControl
            {
                Source = iconName + "|OnceColor-GreyLight",
                Width = 16,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            menuItem.Icon = icon;
            // The icon brush is switched to one colour resource on hover and back to the original
            // key when the pointer leaves.
            menuItem.PointerEntered += (s, e) => icon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
            menuItem.PointerExited += (s, e) => icon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
            return menuItem;
        }
        #endregion UI

        #region Event Handlers

        private void DrawingSymbolsRecentControl_Initialized(object sender, EventArgs e)
        {
            // Without a view model the lists keep no ItemsSource and stay hidden.
            if (ViewModel is not DrawViewModel dc)
                return;

            lbPinnedSymbols.ItemsSource = dc.PinnedRecentSymbols;
            lbSessionSymbols.ItemsSource = dc.SessionRecentSymbols;

            // Unsubscribing before subscribing keeps a single handler if this method runs more
            // than once on the same view model.
            dc.PinnedRecentSymbols.CollectionChanged -= RecentSymbols_CollectionChanged;
            dc.PinnedRecentSymbols.CollectionChanged += RecentSymbols_CollectionChanged;
            dc.SessionRecentSymbols.CollectionChanged -= RecentSymbols_CollectionChanged;
            dc.SessionRecentSymbols.CollectionChanged += RecentSymbols_CollectionChanged;
            dc.PropertyChanged -= ViewModel_PropertyChanged;
            dc.PropertyChanged += ViewModel_PropertyChanged;

            // Visibility is set first, then the list selection is restored from
            // SelectedRecentSymbol so an existing choice shows right away.
            UpdateVisibility();
            SyncSelectionFromViewModel();
        }

        private void RecentSymbols_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            if (ViewModel is not DrawViewModel dc)
                return;

            lbPinnedSymbols.IsVisible = dc.PinnedRecentSymbols.Count > 0;
            lbSessionSymbols.IsVisible = dc.SessionRecentSymbols.Count > 0;
            // The whole control hides itself when both collections are empty.
            IsVisible = lbPinnedSymbols.IsVisible || lbSessionSymbols.IsVisible;
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes pushed by the syncing code are ignored, as are deselections, where
            // SelectedItem becomes null.
            if (isSyncingSelection || sender is not ListBox changedList)
                return;
            if (changedList.SelectedItem is not SymbolTemplate template)
                return;

            // Whichever list raised the event, the other list is the one to clear.
            ListBox otherList = changedList == lbPinnedSymbols ? lbSessionSymbols : lbPinnedSymbols;

            isSyncingSelection = true;
            try
            {
                // Clearing the other list and setting SelectedRecentSymbol both raise events that
                // lead back to these handlers. With the flag set, those handlers return
                // immediately.
                otherList.SelectedItem = null;
                if (ViewModel is DrawViewModel dc)
                    dc.SelectedRecentSymbol = template;
            }
            finally
            {
                isSyncingSelection = false;
            }

            // Called after the flag is cleared, so that the final SyncSelectionFromViewModel
            // inside it actually runs.
            LoadStyleAndArmItsTool(template);
        }

        private void ListBox_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only left-button presses count; right-clicks are left for the context menu.
            if (sender is not ListBox changedList || e.Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
                return;

            ListBoxItem tappedItem = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>();
            // Acts only on a press over the item that is already selected in this list. Any other
            // press is left to the normal selection path.
            if (tappedItem == null || !tappedItem.IsSelected
                || tappedItem.DataContext is not SymbolTemplate template
                || template != changedList.SelectedItem)
                return;

            // Only an available symbol whose category is the current tool is handled here.
            // Pressing it again deselects the canvas instead of reloading the tool.
            if (ViewModel is not DrawViewModel dc || !template.Available
                    || template.Category != dc.SelectedDrawingToolCategory?.Name)
                return;

            isSyncingSelection = true;
            try
            {
                // Any selection sync triggered while the canvas is deselected is suppressed by the
                // flag.
                dc.DCC?.Deselect();
            }
            finally { isSyncingSelection = false; }

            // Once the flag is cleared, the lists are re-aligned with whatever
            // SelectedRecentSymbol now holds.
            SyncSelectionFromViewModel();
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DrawViewModel.SelectedRecentSymbol))
                SyncSelectionFromViewModel();
        }

        private void SyncSelectionFromViewModel()
        {
            // Guards against re-entry while a list or view model update pushed by this class is in
            // progress.
            if (isSyncingSelection)
                return;
            if (ViewModel is not DrawViewModel dc)
                return;

            isSyncingSelection = true;
            try
            {
                SymbolTemplate current = dc.SelectedRecentSymbol;

                // An item belongs to a single list: take whichever list contains it. The
                // other list is cleared so we never end up with both selected at the same
                // time.
                if (current != null && dc.PinnedRecentSymbols.Contains(current))
                {
                    lbPinnedSymbols.SelectedItem = current;
                    lbSessionSymbols.SelectedItem = null;
                }
                else if (current != null && dc.SessionRecentSymbols.Contains(current))
                {
                    lbSessionSymbols.SelectedItem = current;
                    lbPinnedSymbols.SelectedItem = null;
                }
                else
                {
                    lbPinnedSymbols.SelectedItem = null;
                    lbSessionSymbols.SelectedItem = null;
                }
            }
            finally
            {
                isSyncingSelection = false;
            }
        }

        #endregion

        #region Helpers methods

        private void LoadStyleAndArmItsTool(SymbolTemplate template)
        {
            if (template == null || ViewModel is not DrawViewModel dc)
                return;

            // Unavailable symbol: show the "upgrade your licence" dialog
            // and bail out without arming the tool.
            if (!template.Available)
            {
                // InvokeAsync queues the work on the UI thread instead of running it inside the
                // current SelectionChanged. Clearing SelectedRecentSymbol then raises
                // PropertyChanged, and the sync that follows removes the list selection of the
                // unavailable item.
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    dc.SelectedRecentSymbol = null;
                    dc.DialogService.ShowLicenceUpgradeMessage();
                });
                return;
            }

            // The category is looked up by the template's category name. If none is found, nothing
            // is loaded and the list selection is left as it is.
            DrawingToolCategory category = dc.CategoryNamed(template.Category);
            if (category == null)
                return;

            // Loading a template or switching tools can change view model state. The flag keeps
            // those changes from rewriting the list selection halfway through.
            isSyncingSelection = true;
            try
            {
                // Load the template into its category, then select that category
                // if it is not the current one; otherwise deselect the canvas.
                category.Load(template);

                // Tools are compared by name. When the template already belongs to the current
                // tool, it is simply loaded and the canvas is deselected.
                if (category.Name != dc.SelectedDrawingToolCategory?.Name)
                    SelectDrawingTool(category.Name);
                else
                    dc.DCC?.Deselect();
            }
            finally
            {
                isSyncingSelection = false;
            }

            // Runs after the flag is released so the lists reflect the final SelectedRecentSymbol.
            SyncSelectionFromViewModel();
        }

        // Selects the category with the given name on DrawViewModel, resetting the
        // selection first so the setter runs again.
        private void SelectDrawingTool(string categoryName)
        {
            if (ViewModel is not DrawViewModel dc)
                return;

            // Takes the first category whose name matches exactly. If there is no match, the
            // current tool is left unchanged.
            DrawingToolCategory ellipseCategory = dc.DrawingToolCategories.FirstOrDefault(c => c.Name == categoryName);
            if (ellipseCategory != null)
            {
                // Setting null before the target makes the property change even when the same
                // category is already selected, so its setter logic runs again.
                dc.SelectedDrawingToolCategory = null;
                dc.SelectedDrawingToolCategory = ellipseCategory;
            }
        }

        #endregion
    }
}

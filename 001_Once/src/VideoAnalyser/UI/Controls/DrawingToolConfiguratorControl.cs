/*
 * Builds a pop-up panel entirely in code and keeps its selection in step with a drawing category's
 * current symbol. The panel has two horizontal symbol lists, one for recently used symbols and one
 * for every entry, plus a Confirm button. Setting DrawingToolCategory, or opening the pop-up,
 * calls ShowCategory, which fills both lists and then marks the matching item through
 * SyncSelectionFromCurrent. A click reaches LbSymbol_SelectionChanged, which either clears the
 * other list and loads the chosen template into the category, or, for an unavailable template,
 * restores the previous selection on a later dispatcher turn and asks for the licence message. The
 * shared isSyncingSelection flag keeps programmatic selection changes from being handled as
 * clicks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Once.Drawing;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Once.VideoAnalyser.UI.Views.Draw;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Once.VideoAnalyser.UI.Controls
{

    /// <summary>
    /// Pop-up that lets the driver choose the style a drawing category creates with. It
    /// shows the recently used symbols of the category and every symbol of the category.
    ///
    /// Picking one symbol deselects the other list and loads the selected symbol into
    /// the category. Selecting a symbol that is no longer available with the licence
    /// brings up an upgrade message instead of loading it.
    /// </summary>
    public class DrawingToolConfiguratorControl : UserControl
    {

        /// <summary>
        /// Each new value reaches OnPropertyChanged, which refills both lists for that category.
        /// </summary>
        public static readonly StyledProperty<DrawingToolCategory> DrawingToolCategoryProperty =
            AvaloniaProperty.Register<DrawingToolConfiguratorControl, DrawingToolCategory>(nameof(DrawingToolCategory));

        public DrawingToolCategory DrawingToolCategory {
            // The type is a reference type, since `as` is used on it, so an unset or mismatched
            // value reads as null rather than throwing.
            get { return GetValue(DrawingToolCategoryProperty) as DrawingToolCategory ?? default; }
            set { SetValue(DrawingToolCategoryProperty, value); }
        }

        /// <summary>
        /// Two-way by default, so a bound owner sees the pop-up close when Escape or Confirm sets
        /// this to false.
        /// </summary>
        public static readonly StyledProperty<bool> IsPopupVisibleProperty =
            AvaloniaProperty.Register<DrawingToolConfiguratorControl, bool>(nameof(IsPopupVisible), defaultBindingMode: BindingMode.TwoWay);

        public bool IsPopupVisible {
            get { return GetValue(IsPopupVisibleProperty); }
            set { SetValue(IsPopupVisibleProperty, value); }
        }

        private ListBox lbRecentSymbols;
        private ListBox lbAvailableSymbols;
        private Button btnConfirm;

        /// <summary>
        /// Null when the DataContext is not a DrawViewModel; the recents list is then empty and no
        /// licence message can be shown.
        /// </summary>
        private DrawViewModel ViewModel => DataContext as DrawViewModel;

        // Suppresses the loader call while the selections are set programmatically.
        private bool isSyncingSelection = false;

        public DrawingToolConfiguratorControl()
        {
            Name = "userControl";

            // Must run before the Click wiring below, because BuildUI is what creates btnConfirm.
            BuildUI();

            // Confirms the selection by closing the pop-up.
            btnConfirm.Click += (_, _) => IsPopupVisible = false;

            KeyDown += DrawingToolConfiguratorControl_KeyDown;
            // Without focusability the control could not hold keyboard focus, and the Escape
            // handler would never fire.
            Focusable = true;
            AttachedToVisualTree += DrawingToolConfiguratorControl_AttachedToVisualTree;
        }

        #region Construction

        private void BuildUI()
        {
            Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
            {
                Source = new Uri("/Resources/Views/DrawViewStyles.axaml", UriKind.Relative)
            });

            // Blue stroke for the shapes shown inside the selected list item.
            Styles.Add(new Style(x => x.OfType<ListBoxItem>()
                .Class(":selected").Template().Descendant().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(Shape.StrokeProperty, Brushes.Blue)
                }
            });

            // The 20-pixel right and bottom margin is larger than the shadow's 10-pixel offset
            // plus 5-pixel blur.
            Border border = new Border()
            {
                CornerRadius = new CornerRadius(8),
                Background = (IBrush)(Application.Current?.FindResource("OnceColor-Grey") ?? Brushes.Transparent),
                Margin = new Thickness(0, 0, 20, 20),
                BorderThickness = new Thickness(1),
                BoxShadow = new BoxShadows(new BoxShadow()
                {
                    OffsetX = 10,
                    OffsetY = 10,
                    Blur = 5,
                    Spread = 0,
                    Color = Color.Parse("#CC303133"),
                }),
            };

            // The five auto rows hold, in order: the recent label, the recent list, the customize
            // label, the full list and the button. The single auto column sizes to the widest of
            // them.
            Grid grid = new Grid()
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                },
            };

            TextBlock recentLabel = new TextBlock()
            {
                Text = Labels.GetLabel("Toolbar_Label_RecentlyUsed"),
                Background = Brushes.Transparent,
                Foreground = (IBrush)(Application.Current?.FindResource("OnceColor-GreyLight") ?? Brushes.Gray),
                Padding = new Thickness(5, 3, 0, 3),
                Margin = new Thickness(5, 5, 0, 0)
            };
            Grid.SetRow(recentLabel, 0);
            grid.Children.Add(recentLabel);

            // Only this list sets Single selection explicitly; the full list below keeps the
            // ListBox default.
            lbRecentSymbols = new ListBox()
            {
                SelectionMode = SelectionMode.Single,
                Background = null,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush = (IBrush)(Application.Current?.FindResource("OnceColor-ButtonBackgroundDark") ?? Brushes.Gray),
                Padding = new Thickness(0, 0, 0, 10),
                Margin = new Thickness(10, 5, 0, 0),
            };
            Grid.SetRow(lbRecentSymbols, 1);
            lbRecentSymbols.SelectionChanged += LbSymbol_SelectionChanged;
            // A horizontal StackPanel lays the symbols out in one row with no wrapping.
            lbRecentSymbols.ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel() { Orientation = Orientation.Horizontal });
            // The factory ignores its arguments and builds a fresh item tree each time. Everything
            // inside that tree reaches the SymbolTemplate through bindings on the inherited
            // DataContext.
            lbRecentSymbols.ItemTemplate = new FuncDataTemplate<SymbolTemplate>((template, scope) => BuildSymbolListItem());
            grid.Children.Add(lbRecentSymbols);

            TextBlock customizeLabel = new TextBlock()
            {
                Text = Labels.GetLabel("Toolbar_Label_Customize"),
                Background = Brushes.Transparent,
                Foreground = (IBrush)(Application.Current?.FindResource("OnceColor-GreyLight") ?? Brushes.Gray),
                Padding = new Thickness(5, 3, 0, 3),
                Margin = new Thickness(5, 5, 0, 0)
            };
            Grid.SetRow(customizeLabel, 2);
            grid.Children.Add(customizeLabel);

            lbAvailableSymbols = new ListBox()
            {
                Background = null,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush = (IBrush)(Application.Current?.FindResource("OnceColor-ButtonBackgroundDark") ?? Brushes.Gray),
                Padding = new Thickness(0, 0, 0, 10),
                Margin = new Thickness(10, 5, 0, 0),
            };
            // Row 3 sits under the customize label in row 2, matching the row order of the grid.
            Grid.SetRow(lbAvailableSymbols, 3);
            lbAvailableSymbols.SelectionChanged += LbSymbol_SelectionChanged;
            lbAvailableSymbols.ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel() { Orientation = Orientation.Horizontal });
            lbAvailableSymbols.ItemTemplate = new FuncDataTemplate<SymbolTemplate>((template, scope) => BuildSymbolListItem());
            grid.Children.Add(lbAvailableSymbols);

            btnConfirm = new Button()
            {
                Content = Labels.GetLabel("Toolbar_Label_Confirm"),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(10, 0, 0, 10),
                Width = 120,
                Height = 27,
            };
            // The button's look comes from this style class, not from local setters.
            btnConfirm.Classes.Add("Once-ButtonGreen");
            Grid.SetRow(btnConfirm, 4);
            grid.Children.Add(btnConfirm);

            border.Child = grid;
            Content = border;
        }

        /// <summary>
        /// One symbol of one of the pop-up's lists: the bordered symbol preview
        /// (green outline while selected), dimmed when the symbol is no longer
        /// available with the licence.
        /// </summary>
        private Grid BuildSymbolListItem()
        {
            Grid root = new Grid();

            Border border = new Border()
            {
                Margin = new Thickness(0),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                CornerRadius = new CornerRadius(3),
            };
            // Binds to the IsSelected flag of the enclosing ListBoxItem. True gives the green
            // resource, or Brushes.Green when the resource is missing; false gives a transparent
            // outline, so only the selected item shows a border.
            border.Bind(Border.BorderBrushProperty, new Binding("IsSelected")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ListBoxItem)
                },
                Converter = new FuncValueConverter<bool, IBrush>(isSelected =>
                    isSelected
                        ? (IBrush)(Application.Current?.FindResource("OnceColor-Green") ?? Brushes.Green)
                        : Brushes.Transparent)
            });

            DrawingSymbolPreviewControl preview = new DrawingSymbolPreviewControl()
            {
                Width = 40,
                Height = 40,
                Margin = new Thickness(2)
            };
            // The "." path hands the whole SymbolTemplate item to the preview as its symbol.
            preview.Bind(DrawingSymbolPreviewControl.SymbolProperty, new Binding("."));
            // Inverts Available, so an available template (true) gives Dimmed false, and an
            // unavailable one is drawn dimmed.
            preview.Bind(DrawingSymbolPreviewControl.DimmedProperty, new Binding("Available")
            {
                Converter = new FuncValueConverter<bool, bool>(available => !available)
            });

            border.Child = preview;
            root.Children.Add(border);

            return root;
        }

        #endregion

        private void DrawingToolConfiguratorControl_AttachedToVisualTree(object sender, VisualTreeAttachmentEventArgs e)
        {
            // Taking focus as soon as it is attached lets Escape work without the user first
            // clicking inside the pop-up.
            Focus();
        }

        private void DrawingToolConfiguratorControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the pop-up, the same as the Confirm button.
            if (e.Key == Key.Escape)
            {
                IsPopupVisible = false;
            }
        }

        #region State synchronization

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // Refill the lists when the category changes or the pop-up opens.
            if (change.Property == DrawingToolCategoryProperty)
            {
                // The new value is passed directly, so a null category clears both lists.
                ShowCategory(change.NewValue as DrawingToolCategory);
            }
            else if (change.Property == IsPopupVisibleProperty && change.NewValue is true)
            {
                // Only the false-to-true transition refills the lists; closing leaves them as they
                // are. Reopening therefore picks up recents added since the last opening.
                ShowCategory(DrawingToolCategory);
            }
        }

        /// <summary>
        /// Fills both lists with the category's entries and its recently used symbols
        /// and marks the symbol matching the category's current state.
        /// </summary>
        private void ShowCategory(DrawingToolCategory category)
        {
            // Set before the ItemsSource swaps, because replacing items can raise
            // SelectionChanged, and that must not load anything into the category.
            isSyncingSelection = true;
            try
            {
                // The available symbols of this category; those the licence no longer
                // allows are shown dimmed and load the upgrade message when selected.
                lbAvailableSymbols.ItemsSource = category?.Entries;

                // The pinned and then the session's recently used symbols, limited
                // to this category.
                lbRecentSymbols.ItemsSource = RecentsOf(category);

                // Has to run after the recent list's ItemsSource is assigned, since it reads that
                // list back to find a fallback match.
                SyncSelectionFromCurrent(category);
            }
            finally
            {
                // Reset in finally so that an exception cannot leave later user clicks ignored.
                isSyncingSelection = false;
            }
        }

        /// <summary>
        /// Pinned symbols come first, then the session's, filtered by the category's name. For
        /// example, pinned [A(Lines)] and session [B(Arrows), C(Lines)] for category Lines give [A,
        /// C]. Concat does not remove duplicates, and a null category or a missing view model gives
        /// an empty list.
        /// </summary>
        private List<SymbolTemplate> RecentsOf(DrawingToolCategory category)
        {
            if (category is null || ViewModel is not { } vm)
            {
                return new List<SymbolTemplate>();
            }

            return vm.PinnedRecentSymbols
                .Concat(vm.SessionRecentSymbols)
                .Where(template => template.Category == category.Name)
                .ToList();
        }

        /// <summary>
        /// Selects the symbol matching the category's current symbol in whichever list
        /// offers it; without such a match both stay deselected.
        /// </summary>
        private void SyncSelectionFromCurrent(DrawingToolCategory category)
        {
            // Both lists are cleared first, so that when nothing matches no stale highlight
            // remains.
            lbAvailableSymbols.SelectedItem = null;
            lbRecentSymbols.SelectedItem = null;

            DrawingSymbol current = category?.Current;
            if (current is null)
            {
                return;
            }

            // Entries are matched by style against a template built from the current symbol.
            SymbolTemplate key = new SymbolTemplate(category.Name, current.Clone(), true);

            // The first entry whose style matches is taken, so among several entries with the same
            // style the earliest one is highlighted.
            lbAvailableSymbols.SelectedItem = category.Entries.FirstOrDefault(key.SameStyle);

            // The recents are consulted only when the full list has no match, so at most one list
            // ends up selected. The List pattern works because RecentsOf always returns a List.
            if (lbAvailableSymbols.SelectedItem is null
                && lbRecentSymbols.ItemsSource is List<SymbolTemplate> recents)
            {
                lbRecentSymbols.SelectedItem = recents.FirstOrDefault(key.SameStyle);
            }
        }

        #endregion

        /// <summary>
        /// Both lists share this handler; the sender tells which one the user clicked.
        /// </summary>
        private void LbSymbol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made while the flag is set come from this control's own code and are
            // ignored.
            if (isSyncingSelection || sender is not ListBox listBox)
            {
                return;
            }

            // A deselection leaves SelectedItem null and stops here. That is why clearing the
            // other list, below, does not trigger a second load.
            if (listBox.SelectedItem is not SymbolTemplate selected)
            {
                return;
            }

            // Without a category there is nothing to load into, and the click has no effect.
            if (DrawingToolCategory is not { } category)
            {
                return;
            }

            if (!selected.Available)
            {
                // No licence for this symbol: revert the click to the current state and
                // show the upgrade message instead of loading anything.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // This is queued rather than run inline, so the revert happens after the
                    // current SelectionChanged notification has returned.
                    isSyncingSelection = true;
                    try
                    {
                        SyncSelectionFromCurrent(category);
                    }
                    finally
                    {
                        isSyncingSelection = false;
                    }

                    // If there is no view model or dialog service, the selection is still reverted
                    // but no message appears.
                    ViewModel?.DialogService?.ShowLicenceUpgradeMessage();
                });
                return;
            }

            // Selecting in one list deselects the other; then load the selected symbol.
            isSyncingSelection = true;
            try
            {
                (ReferenceEquals(listBox, lbRecentSymbols) ? lbAvailableSymbols : lbRecentSymbols).SelectedItem = null;
                // Runs while the flag is still set, so any selection changes that loading causes
                // are ignored rather than handled again.
                category.Load(selected);
            }
            finally
            {
                // The finally block clears the flag even if Load throws, so the lists keep
                // responding to clicks.
                isSyncingSelection = false;
            }
        }
    }

}

/*
 * A search field with a suggestion list for picking an action, or for typing the name of a new
 * one. A TextBox is bound two-way to the view model's SearchText, and a Popup under it holds a
 * ListBox bound to FilteredItems and SelectedIndex. The popup's open state follows IsPopupOpen
 * one-way. Every keystroke updates SearchText, which makes the view model refilter and open or
 * close the list. Clicks and the Enter, Up, Down and Escape keys are caught in the tunnel phase
 * and passed to the view model, which ends in the caller's onAccept or onClose.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using ReactiveUI;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis
{
    public class SearchActionPlayerLabelBox : Grid
    {
        private readonly SearchActionPlayerLabelViewModel vm;
        private readonly TextBox searchTextBox;
        private readonly Action<object> onAccept;
        private readonly Action onClose;

        public TextBox SearchTextBox => searchTextBox;

        /// <summary>The typed search text.</summary>
        public string? Text => searchTextBox?.Text;

        public SearchActionPlayerLabelBox(LiveAnalysisViewModel liveAnalysesViewModel, string placeholder, IBrush background, Action<object> onAccept, Action onClose)
        {
            this.onAccept = onAccept;
            this.onClose = onClose;

            // The view model gets both callbacks. Clicks, Enter and AcceptChanges therefore all
            // reach the caller's onAccept without passing back through this control.
            vm = new SearchActionPlayerLabelViewModel(liveAnalysesViewModel, this.onAccept, onClose: () =>
            {
                onClose();
            });

            searchTextBox = new TextBox
            {
                Classes = { "Once-TextboxDark" },
                Watermark = placeholder,
                Padding = new Thickness(15, 0, 0, 0),
                TextWrapping = TextWrapping.NoWrap,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                Cursor = new Cursor(StandardCursorType.Ibeam),
                CaretBrush = Brushes.White,
                BorderThickness = new Thickness(0),
                Focusable = true
            };

            // Two-way binding: each keystroke writes vm.SearchText, whose setter runs
            // RefreshFilter. When the view model clears SearchText, the box is emptied.
            searchTextBox[!TextBox.TextProperty] = new Avalonia.Data.Binding("SearchText") { Source = vm, Mode = Avalonia.Data.BindingMode.TwoWay };

            // Losing focus only closes the list. The text and the highlighted index stay, and the
            // list reopens on the next text change that has matches.
            searchTextBox.LostFocus += SearchTextBox_LostFocus;

            Children.Add(searchTextBox);

            // Starts closed. After this, IsOpen is driven only by the IsPopupOpen binding below.
            Popup popup = new Popup
            {
                IsOpen = false,
                PlacementTarget = searchTextBox,
                Placement = PlacementMode.Bottom,
                MaxHeight = 400,
            };

            // Keeps the popup's width equal to the text box's current width, so the list lines up
            // under the field after every resize.
            searchTextBox.GetObservable(Border.BoundsProperty).Subscribe(bounds =>
            {
                if (popup != null)
                {
                    popup.Width = bounds.Width;
                }
            });

            // One-way binding, so the popup never writes back. Closing the list must go through
            // vm.IsPopupOpen.
            popup[!Popup.IsOpenProperty] = new Avalonia.Data.Binding("IsPopupOpen") { Source = vm, Mode = Avalonia.Data.BindingMode.OneWay };

            Grid popupContent = new Grid { Background = background };

            ListBox listBox = new ListBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                MaxHeight = 300,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Focusable = false
            };

            ScrollViewer.SetAllowAutoHide(listBox, false);

            // Items arrive as object. The template reads a public "Name" property by reflection
            // and shows an empty string when the item is null or has no such property.
            listBox.ItemTemplate = new FuncDataTemplate<object>((item, _) =>
            {
                string name = item?.GetType().GetProperty("Name")?.GetValue(item, null)?.ToString() ?? "";
                return new TextBlock
                {
                    Text = name,
                    Margin = new Thickness(5, 4),
                    MaxWidth = 400,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = Brushes.White
                };
            });

            // Removes the item padding so the template's own margin sets the spacing. The styles
            // that follow make the hovered and selected rows bold, and give the selected row a
            // teal background.
            listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(ListBoxItem.PaddingProperty, new Thickness(0)),
                    new Setter(ListBoxItem.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                }
            });

            listBox.Styles.Add(
                new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Descendant().OfType<TextBlock>())
                {
                    Setters =
                    {
                        new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                    }
                }
            );

            listBox.Styles.Add(
                new Style(x => x.OfType<ListBoxItem>().Class(":selected"))
                {
                    Setters =
                    {
                        new Setter(ListBoxItem.BackgroundProperty, new SolidColorBrush(Color.Parse("#008B8B"))),
                    }
                }
            );

            listBox.Styles.Add(
                new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<TextBlock>())
                {
                    Setters =
                    {
                        new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                    }
                }
            );

            // ItemsSource is the view model's collection instance, which RefreshFilter clears and
            // refills in place. SelectedIndex is two-way, so keyboard moves made in the view model
            // and mouse selection stay in step.
            listBox[!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("FilteredItems") { Source = vm };
            listBox[!SelectingItemsControl.SelectedIndexProperty] = new Avalonia.Data.Binding("SelectedIndex") { Source = vm, Mode = Avalonia.Data.BindingMode.TwoWay };

            // A tunnel handler with handledEventsToo set runs before the ListBoxItem handles the
            // press, so one click accepts at once. The item comes from the DataContext of the
            // pressed control, which inside a templated row is that row's item.
            listBox.AddHandler(InputElement.PointerPressedEvent, (sender, e) =>
            {
                var item = (e.Source as Control)?.DataContext;
                if (item != null)
                {
                    vm.ProcessSelection(item);
                }
            }, RoutingStrategies.Tunnel, true);

            popupContent.Children.Add(listBox);
            popup.Child = popupContent;
            Children.Add(popup);

            // Keys are caught in the tunnel phase on the whole grid, before the TextBox handles
            // them. Up and Down then move the highlight instead of the caret.
            AddHandler(InputElement.KeyDownEvent, OnKeyDownEventHandler, RoutingStrategies.Tunnel, handledEventsToo: false);
        }

        /// <summary>
        /// Resolves the typed text as an action name. The dialog's OK button uses this, and it
        /// ignores any highlighted suggestion.
        /// </summary>
        public void AcceptChanges()
        {
            vm.AcceptChanges();
        }

        public void FocusSearchTextBox()
        {
            searchTextBox.Focus();
            // Selecting the existing text makes the next keystroke replace it.
            searchTextBox.SelectAll();
        }

        private void SearchTextBox_LostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            vm.IsPopupOpen = false;
        }

        private void OnKeyDownEventHandler(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    
                    // ConfirmSelection returns false when no row is highlighted. For example,
                    // typing "pass" with two matches leaves the index at -1, so the else branch
                    // resolves "pass" as an action name. With one match, the index is already 0
                    // and that item is accepted.
                    bool actionAdded = vm.ConfirmSelection();
                    
                    if (actionAdded)
                    {
                        vm.SearchText = string.Empty;
                        vm.IsPopupOpen = false;
                        e.Handled = true;
                    }
                    else
                    {
                        vm.AcceptChanges();
                        vm.SearchText = string.Empty;
                        vm.IsPopupOpen = false;
                        e.Handled = true;
                    }

                    break;
                // Down and Up wrap around the list. Setting Handled keeps the TextBox from acting
                // on them.
                case Key.Down:
                    vm.MoveSelectionDown();
                    e.Handled = true;
                    break;
                case Key.Up:
                    vm.MoveSelectionUp();
                    e.Handled = true;
                    break;
                // Escape works in two stages. The first press clears the text and closes an open
                // list. A press while the list is closed calls onClose.
                case Key.Escape:
                    if (vm.IsPopupOpen)
                    {
                        vm.SearchText = string.Empty;
                        vm.IsPopupOpen = false;
                        e.Handled = true;
                    }
                    else
                    {
                        onClose();
                        e.Handled = true;
                    }
                    break;
            }
        }
    }
}

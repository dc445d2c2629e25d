/*
 * Provides a playback-rate picker: a label shows "x" followed by the current Speed, and pressing
 * it toggles a popup holding a ListBox of fixed rates. Picking an item writes that rate to Speed,
 * and any change to Speed is written back to the ListBox selection through OnPropertyChanged.
 * _isSyncing marks that path so the selection handler does not write Speed again. Every selection
 * change also resizes the label text to suit the rate and closes the popup, and losing focus
 * closes the popup too.
 */
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Once.VideoAnalyser.UI.Controls
{
    public class VideoPlayerSpeedControl : UserControl
    {
        /// <summary>
        /// Defaults to 0.25, the first entry of AvailableSpeedValues, and binds two-way by default
        /// so a bound source receives rates picked in the list.
        /// </summary>
        public static readonly StyledProperty<double> SpeedProperty =
            AvaloniaProperty.Register<VideoPlayerSpeedControl, double>(
             nameof(Speed),
             0.25d,
             defaultBindingMode: BindingMode.TwoWay);

        public double Speed
        {
            get => (double)this.GetValue(SpeedProperty);
            set => this.SetValue(SpeedProperty, value);
        }

        private List<double>? availableSpeedValues;

        /// <summary>
        /// Built once on first access and then reused; the same instance is the ListBox's
        /// ItemsSource, so an index into this list is also a ListBox index, e.g. Speed 1 maps to
        /// index 4.
        /// </summary>
        public List<double> AvailableSpeedValues =>
            availableSpeedValues ?? (availableSpeedValues =
            [0.25, 0.33, 0.5, 0.66, 1, 1.5, 2, 3, 4, 8]);
        public VideoPlayerSpeedControl()
        {
            ConstructControl();

            // When the data context changes, the selection is resynced if nothing is selected (-1)
            // or the first item is; a Speed not in the list gives IndexOf -1, which sets the list
            // to no selection.
            this.DataContextChanged += (s, e) =>
            {
                if (listAvailableSpeedValues.SelectedIndex <= 0)
                {
                    listAvailableSpeedValues.SelectedIndex = AvailableSpeedValues.IndexOf(Speed);
                }
            };
            LostFocus += VideoPlayerVolumeControl_LostFocus;
        }

        /// <summary>
        /// True only while OnPropertyChanged pushes Speed into the ListBox; the SelectionChanged
        /// handler checks it and then skips writing Speed back.
        /// </summary>
        private bool _isSyncing; // prevent feedback loops

        /// <summary>
        /// Selects the list entry exactly equal to Speed; a Speed with no exact match, such as 0.3,
        /// gives index -1 and the current selection is kept, and an already matching selection is
        /// not set again, so no extra SelectionChanged is raised.
        /// </summary>
        private void SyncListBoxToSpeed()
        {
            if (AvailableSpeedValues == null || listAvailableSpeedValues == null) return;

            int index = AvailableSpeedValues.IndexOf(Speed);
            if (index >= 0 && listAvailableSpeedValues.SelectedIndex != index)
            {
                listAvailableSpeedValues.SelectedIndex = index;
            }
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // The flag is raised around the sync so the resulting SelectionChanged is treated as
            // coming from Speed rather than from the user; the handler still resizes the label and
            // closes the popup.
            if (change.Property == SpeedProperty)
            {
                _isSyncing = true;
                SyncListBoxToSpeed();
                _isSyncing = false;
            }
        }

        Grid MainGrid;
        private StackPanel controlBtn;
        Popup popup;
        TextBlock label2;
        TextBlock label1;

        ListBox listAvailableSpeedValues;

        private void ConstructControl()
        {
            MaxWidth = 50;

            if (MainGrid == null)
            {
                MainGrid = new()
                {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Background = Brushes.Transparent,
                };

                Content = MainGrid;
                // Adding the popup to the grid makes it part of this control's tree; where it
                // appears is set by PlacementTarget and Placement when it is opened.
                MainGrid.Children.Add(CreateCurrentSpeedLabel());
                MainGrid.Children.Add(CreateSpeedOptionsPopup());
            }
        }

        private StackPanel CreateCurrentSpeedLabel()
        {
            StackPanel label = new()
            {
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                Orientation = Orientation.Horizontal
            };
            label.PointerPressed += VideoPlayerVolumeControl_Tapped;

            label1 = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 15,
                Foreground = (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-GreyLight"),
                VerticalAlignment = VerticalAlignment.Center,
                Text = "x"
            };

            // Shows Speed through a one-way binding, so next to label1 the text reads e.g. x1.5.
            label2 = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 15,
                Foreground = (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-GreyLight"),
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding { Source = this, Path = nameof(Speed), Mode = BindingMode.OneWay },
            };

            label.PointerEntered += (s, e) =>
            {
                label1.Foreground = (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-Green");
                label2.Foreground = (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-Green");
            };

            label.PointerExited += (s, e) =>
            {
                label1.Foreground = (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-GreyLight");
                label2.Foreground = (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-GreyLight");
            };

            label.Children.Add(label1);
            label.Children.Add(label2);

            return label;
        }


        private Popup CreateSpeedOptionsPopup()
        {
            popup = new()
            {
                Name = "popup",
                MinHeight = 170,
                MinWidth = 40,
                WindowManagerAddShadowHint = false,
                PlacementAnchor = Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.Top,
                PlacementTarget = controlBtn,
                IsLightDismissEnabled = true
            };

            Border popupBorder = new Border
            {
                Background = (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-GreyDark"),
                CornerRadius = new CornerRadius(5, 5, 0, 0),
            };
            popup.Child = popupBorder;

            listAvailableSpeedValues = new()
            {
                Name = "listAvailableSpeedValues",
                Background = (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-GreyDark"),
                ItemsSource = AvailableSpeedValues,

                [ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Hidden,
                Margin = new Avalonia.Thickness(5, 5, 5, 0)
            };

            // Each rate is rendered as its default ToString text, centred on a transparent grid so
            // the whole row area takes pointer input.
            listAvailableSpeedValues.ItemTemplate = new FuncDataTemplate<double>((speed, _) =>
            {
                var panel = new Grid { Background = Brushes.Transparent };
                panel.Children.Add(new TextBlock
                {
                    Text = speed.ToString(),
                    FontSize = 15,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 1)
                });

                return panel;
            });

            // Gives the ContentPresenter inside a selected ListBoxItem's template the grey-light
            // background, marking the current rate.
            var selectedItemStyle = new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>()) { Setters = { new Setter(TemplatedControl.BackgroundProperty, (IBrush)Avalonia.Application.Current?.FindResource("OnceColor-GreyLight")) } };
            listAvailableSpeedValues.Styles.Add(selectedItemStyle);
            // Runs for user picks and for syncs from Speed; only user picks (outside _isSyncing)
            // write Speed, and only when the picked index is valid and differs from Speed's
            // current index.
            listAvailableSpeedValues.SelectionChanged += (s, e) =>
            {
                if (!_isSyncing)
                {
                    int selectedIndex = listAvailableSpeedValues.SelectedIndex;
                    int currentIndex = AvailableSpeedValues.IndexOf(Speed);

                    // Only update if the new selection is different
                    if (selectedIndex >= 0 && selectedIndex != currentIndex)
                    {
                        Speed = AvailableSpeedValues[selectedIndex];
                    }
                }
                // Both paths end here, so the label size follows every selection change and the
                // popup closes even when Speed was set from outside.
                SetLabelSize();
                popup?.Close();
            };

            popupBorder.Child = listAvailableSpeedValues;

            return popup;
        }

        /// <summary>
        /// Scales label1 and label2 by the current Speed using exact double matches: 0.5 and 1.5
        /// use 15, 0.25, 0.33 and 0.66 use 11, and every other value, such as 1, 2 or 8, uses 20.
        /// </summary>
        private void SetLabelSize()
        {
            if (label1 != null && label2 != null)
            {
                switch (Speed)
                {
                    case 1.5:
                    case 0.5:
                        label1.FontSize = 15;
                        label2.FontSize = 15;
                        break;
                    case 0.25:
                    case 0.33:
                    case 0.66:
                        label1.FontSize = 11;
                        label2.FontSize = 11;
                        break;
                    default:
                        label1.FontSize = 20;
                        label2.FontSize = 20;
                        break;
                }
            }
        }

        void VideoPlayerVolumeControl_LostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (popup != null)
                popup.IsOpen = false;
        }

        private void VideoPlayerSpeedControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (popup != null)
                popup.Close();
        }

        /// <summary>
        /// Each press re-anchors the popup above this control and flips IsOpen, so a second press
        /// closes it.
        /// </summary>
        void VideoPlayerVolumeControl_Tapped(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (popup == null)
                return;

            popup.PlacementTarget = this;
            popup.Placement = PlacementMode.Top;

            if (popup.IsOpen)
            {
                popup.IsOpen = false;
            }
            else
            {
                popup.IsOpen = true;
            }
        }
    }

}

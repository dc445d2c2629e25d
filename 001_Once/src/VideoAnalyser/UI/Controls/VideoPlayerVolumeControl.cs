/*
 * Provides a volume button: tapping the icon toggles a popup holding a vertical slider bound
 * two-way to Volume, with a range of 0 to 1 that snaps to steps of 0.1. All parts are built once
 * in the constructor, and the tap handler is attached afterwards because it needs VolumeIcon to
 * exist; losing focus closes the popup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Once.VideoAnalyser.UI.Controls
{
    public class VideoPlayerVolumeControl : UserControl
    {
        /// <summary>
        /// Registered as an attached property with default 0 and two-way binding by default, so a
        /// bound source receives slider changes.
        /// </summary>
        public static readonly StyledProperty<double> VolumeProperty =
    AvaloniaProperty.RegisterAttached<VideoPlayerVolumeControl, double>(
        "Volume",
        typeof(VideoPlayerVolumeControl),
        defaultValue: 0,
        defaultBindingMode: BindingMode.TwoWay);

        public double Volume
        {
            get => (double)this.GetValue(VolumeProperty);
            set => this.SetValue(VolumeProperty, value);
        }

        Grid MainGrid;
        ImageButtonControl VolumeIcon;
        Popup Popup;
        Border PopupBorder;
        Slider VolumeSlider;

        public VideoPlayerVolumeControl()
        {
            ConstructControl();

            VolumeIcon.Tapped += VideoPlayerVolumeControl_Tapped;
            LostFocus += VideoPlayerVolumeControl_LostFocus;
        }

        void ConstructControl()
        {
            MainGrid = new();

            VolumeIcon = new()
            {
                Image = (string?)Application.Current?.FindResource("icon-player-volume"),
                HoverImage = (string?)Application.Current?.FindResource("icon-player-volume-hover"),
            };


            Popup = new()
            {
                Name = "popup",
                Height = 150,
                WindowManagerAddShadowHint = false,
                PlacementTarget = VolumeIcon,
                Placement = PlacementMode.Bottom,
            };

            PopupBorder = new()
            {
                Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#5500ff00"), 1),
                Margin = new Thickness(0),
                CornerRadius = new CornerRadius(10),
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            // Snapping to ticks of 0.1 turns a drag to 0.47 into 0.5, so Volume moves in tenths
            // between 0 and 1.
            VolumeSlider = new()
            {
                Margin = new Thickness(5),
                TickFrequency = 0.1,
                IsSnapToTickEnabled = true,
                Focusable = false,
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                Minimum = 0,
                Maximum = 1,
            };
            VolumeSlider.Classes.Add("Once-Slider");

            // Binds the slider's Value to this control's Volume both ways, so dragging updates
            // Volume and setting Volume moves the thumb.
            var binding = new Binding(nameof(Volume))
            {
                Source = this,
                Mode = BindingMode.TwoWay
            };

            VolumeSlider.Bind(RangeBase.ValueProperty, binding);

            PopupBorder.Child = VolumeSlider;
            Popup.Child = PopupBorder;

            MainGrid.Children.Add(VolumeIcon);
            MainGrid.Children.Add(Popup);

            Content = MainGrid;
        }

        void VideoPlayerVolumeControl_LostFocus(object? sender, RoutedEventArgs e)
        {
            if (Popup.IsOpen)
                Popup.IsOpen = false;
        }

        /// <summary>
        /// PlacementTarget and Placement are reset on each tap to this control and Top, replacing
        /// the icon and Bottom set at construction.
        /// </summary>
        void VideoPlayerVolumeControl_Tapped(object? sender, RoutedEventArgs e)
        {
            Popup.PlacementTarget = this;

            if (Popup.IsOpen)
            {
                Popup.Close();
            }
            else
            {
                Popup.Placement = PlacementMode.Top;

                Popup.Open();

                // The return value of Focus is discarded; the popup stays open whether or not
                // focus moves.
                _ = VolumeSlider.Focus();
            }
        }
    }

}

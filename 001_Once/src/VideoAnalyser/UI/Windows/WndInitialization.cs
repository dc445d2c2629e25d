/*
 * A startup splash window: a fixed 512 by 288 black window with a grey logo, a status line, an
 * indeterminate progress bar and a hidden Skip button. Callers update the text through Status or
 * SetStatus, which write the same TextBlock. They can reveal the button with ShowSkipButton to get
 * a callback when it is clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser;
using Once.VideoAnalyser.UI.Controls;
using System;

namespace Once.VideoAnalyser.UI.Windows
{
    public class WndInitialization : Window
    {
        private readonly TextBlock _statusText;
        private readonly Button _skipButton;

        public string Status
        {
            // This is the same TextBlock that SetStatus writes. As an Avalonia control, it should
            // be changed on the UI thread.
            get => _statusText.Text;
            set => _statusText.Text = value;
        }

        public WndInitialization()
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SystemDecorations = WindowDecorations.Full;
            CanResize = false;
            Width = 512;
            Height = 288;
            Background = Brushes.Black;
            Title = "AlraLia v4.11.7";

            StackPanel panel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 20
            };

            // Logo
            try
            {
                // The logo is path data parsed into a StreamGeometry, filled grey through a
                // GeometryDrawing and a DrawingImage, and shown at 196 by 48. If the lookup or the
                // parse throws, the empty catch leaves the window without a logo.
                StreamGeometry geo1 = StreamGeometry.Parse(StringToIImageResolver.GetIconDrawingPath("OnceLogo"));
                GeometryDrawing geo = new GeometryDrawing()
                {
                    Brush = new SolidColorBrush(Color.FromRgb(153, 153, 153), 1),
                    Geometry = geo1
                };
                DrawingImage geo2 = new DrawingImage()
                {
                    Drawing = geo
                };
                Image geo3 = new Image()
                {
                    Source = geo2
                };
                geo3.Width = 196;
                geo3.Height = 48;
                geo3.HorizontalAlignment = HorizontalAlignment.Center;
                Image image = geo3;
                panel.Children.Add(image);
            }
            catch
            {
            }

            // Status text
            _statusText = new TextBlock
            {
                Text = "Starting...",
                FontSize = 16,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            };
            panel.Children.Add(_statusText);

            // Progress bar
            ProgressBar progressBar = new ProgressBar
            {
                Width = 300,
                Height = 4,
                IsIndeterminate = true,
                Foreground = new SolidColorBrush(Color.FromRgb(69, 138, 63), 1),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Indeterminate, so it keeps animating without showing any progress value.
            panel.Children.Add(progressBar);

            // Stays hidden until ShowSkipButton is called.
            _skipButton = new Button
            {
                Content = "Skip",
                Width = 192,
                Height = 32,
                FontSize = 16,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Classes = { "Once-ButtonGreenBorder" },
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                IsVisible = false
            };
            panel.Children.Add(_skipButton);

            Content = panel;
        }

        public void SetStatus(string status)
        {
            _statusText.Text = status;
        }

        /// <summary>
        /// Each call attaches another Click handler. The handler disables the button before calling
        /// onSkip, so a second click on the same button cannot run the callback again.
        /// </summary>
        public void ShowSkipButton(Action onSkip)
        {
            _skipButton.IsVisible = true;
            _skipButton.Click += (_, _) => 
            { 
                _skipButton.IsEnabled = false;
                onSkip(); 
            };
        }
    }
}

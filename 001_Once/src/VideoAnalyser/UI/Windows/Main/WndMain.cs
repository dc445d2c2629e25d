using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Events;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using System;

namespace Once.VideoAnalyser.UI.Windows.Main
{
    /// <summary>
    /// Main window of the application - it hosts the <see cref="ViewNavigationControl"/> which holds all the different views.
    /// </summary>
    public class WndMain : Window
    {
        /// <summary>
        /// These names are registered in the window's name scope so other code can find the
        /// containers by name.
        /// </summary>
        public const string ViewContainerName = "viewContainer";
        public const string RootOverlayName   = "RootOverlay";
        public const string OverlayGridName   = "OverlayGrid";
        public const string WingmanChatButtonName          = "WingmanChatButton";

        private ViewNavigationControl viewContainer;
        private readonly Grid RootOverlay;
        private readonly Grid OverlayGrid;

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the class.
        /// Builds the whole window programmatically: the style includes, the view model,
        /// the icon from the embedded Common asset and the layout with the view container
        /// and the overlays. The named containers are registered in the window's name scope.
        /// </summary>
        public WndMain()
        {
            #region SetupWindow

            var sourceUri = new Uri("avares://AlraLia/");

            NameScope.SetNameScope(this, new NameScope());
            this.Background = Brushes.Transparent;

            this.WindowState = WindowState.Maximized;
            this.Title = "AlraLia";
            using (var stream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://AlraLia/Resources/Common/app-icon.ico")))
                this.Icon = new WindowIcon(stream);

            #endregion

            #region SetupStyles

            this.Resources.MergedDictionaries.Add(new ResourceInclude(sourceUri) { Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml") });
            this.Styles.Add(new StyleInclude(sourceUri) { Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml") });
            this.Styles.Add(new StyleInclude(sourceUri) { Source = new Uri("avares://AlraLia/Resources/WndMain/WndMainStyles.axaml") });

            this.DataContext = new WndMainViewModel();

            #endregion

            #region UI build

            var layoutRoot = new Grid();
            // Only one row is defined, so row 1 is clamped to row 0 and all children share the
            // same cell.
            layoutRoot.RowDefinitions.Add(new RowDefinition(GridLength.Star));

            viewContainer = new ViewNavigationControl
            {
                Name      = ViewContainerName,
                Focusable = false,
            };
            // Row 1 does not exist; the Grid places the container in the last available row.
            Grid.SetRow(viewContainer, 1);
            viewContainer.Bind(ViewNavigationControl.CurrentViewProperty, new Avalonia.Data.Binding("CurrentView"));
            layoutRoot.Children.Add(viewContainer);
            NameScope.GetNameScope(this).Register(ViewContainerName, viewContainer);

            // Full-window overlays
            RootOverlay = new Grid { Name = RootOverlayName };
            // Spans larger than the grid are clamped, so 10 simply means cover the whole window.
            Grid.SetColumnSpan(RootOverlay, 10);
            Grid.SetRowSpan(RootOverlay, 10);
            layoutRoot.Children.Add(RootOverlay);
            NameScope.GetNameScope(this).Register(RootOverlayName, RootOverlay);

            // Added after the view container and the root overlay, so it draws on top of both at
            // equal ZIndex.
            OverlayGrid = new Grid { Name = OverlayGridName, Focusable = true };
            Grid.SetColumnSpan(OverlayGrid, 10);
            Grid.SetRowSpan(OverlayGrid, 10);
            layoutRoot.Children.Add(OverlayGrid);
            NameScope.GetNameScope(this).Register(OverlayGridName, OverlayGrid);

            // Wingman floating chat button; ZIndex above OverlayGrid so
            // it stays clickable even when overlay controls are mounted.
            var wingmanChat = new WingmanChatBubble
            {
                Name    = WingmanChatButtonName,
                ZIndex  = 50, // above OverlayGrid (0) and any active overlay controls
            };
            Grid.SetColumnSpan(wingmanChat, 10);
            Grid.SetRowSpan(wingmanChat, 10);
            layoutRoot.Children.Add(wingmanChat);
            NameScope.GetNameScope(this).Register(WingmanChatButtonName, wingmanChat);

            this.Content = layoutRoot;

            #endregion

            // macOS: Ctrl+click raises a context request so the context menu opens
            Avalonia.Input.InputElement.PointerPressedEvent.AddClassHandler<Avalonia.Controls.Control>(
                (s, e) =>
                {
                    // apply only to target element
                    if (ReferenceEquals(e.Source, s) &&
                        !e.Handled &&
                        e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control) && OperatingSystem.IsMacOS())
                    {
                        Avalonia.Input.ContextRequestedEventArgs contextRequestedEvent = new Avalonia.Input.ContextRequestedEventArgs(e);

                        // Raise the event explicitly and set the 'handled' flag for the original PointerPressed event
                        s.RaiseEvent(contextRequestedEvent);
                        // Copying Handled stops the press from also acting as a normal click when
                        // a context menu consumed it.
                        e.Handled = contextRequestedEvent.Handled;
                    }
                },
                Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

            viewContainer.OnViewChangedEventHandler += OnViewChanged;
        }
        #endregion

        #region Event handler
        /// <summary>
        /// Rebuilds the title as licence text, version and the current view's title, e.g. "Name
        /// (v4.11.7) Analysis".
        /// </summary>
        private void OnViewChanged(object sender, EventArgs args)
        {
            var vm = (args as OnViewChangedEventArgs).CurrentView as Once.VideoAnalyser.UI.Common.ViewModelBase;

            string text1 = string.Empty;

            // Expired licences show the free-edition text instead of the product name.
            if (VideoAnalyserApplication.UserBaseManager.IsLicenceExpired == true)
            {
                text1 = Once.VideoAnalyser.Localization.Labels.GetLabel("VideoAnalyzerFreeEdition_DurationText");
            }
            else
            {
                text1 = VideoAnalyserApplication.UserBaseManager.LicenceProductName;
            }

            var appText = string.Format("{0} (v{1})", text1, VideoAnalyserApplication.VersionString);

            this.Title = $"{appText} {vm?.Title}";

            Avalonia.Media.RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.HighQuality);
        }
        #endregion

    }
}

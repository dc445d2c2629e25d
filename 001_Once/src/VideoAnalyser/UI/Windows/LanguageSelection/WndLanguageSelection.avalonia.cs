/*
 * Builds, entirely in code, a small fixed-size language prompt: a message, a combo box bound to
 * the data context's Languages and SelectedLanguage, and an OK button bound to its AcceptCommand.
 * Only AcceptAndClose lets the window close normally: it sets the accepted flag before calling
 * Close, so the Closing handler sees it. Any other close ends the whole process. When the window
 * does close, the Closed handler calls Complete on a WndLanguageSelectionViewModel data context,
 * so that view model's Result task resolves with the chosen culture name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using System;

namespace Once.VideoAnalyser.UI.Windows.LanguageSelection
{
    public class WndLanguageSelection : Window
    {
        #region Private variables
        /// <summary>
        /// Read by the Closing handler, so it must be set before Close is called.
        /// </summary>
        private bool _accepted = false;  // set true by AcceptAndClose()
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes new instance of the <see cref="Once.VideoAnalyser.UI.Windows.LanguageSelection.WndLanguageSelection" />
        /// </summary>
        public WndLanguageSelection()
        {
            SetupWindow();
            SetupStyles();

            ConstructControl();

            this.DataContextChanged += WndLanguageSelection_DataContextChanged;

            // Closing without accepting the selection exits the application
            this.Closing += (_, _) =>
            {
                // Environment.Exit ends the process right here, so the Closed handler below and
                // Complete never run on this path.
                if (!_accepted) Environment.Exit(0); // will kill all windows
            };

            // Any close path - complete the VM result
            this.Closed += (_, _) =>
            {
                (this.DataContext as WndLanguageSelectionViewModel)?.Complete();
            };
        }
        #endregion

        #region Private methods
        private void SetupWindow()
        {
            // Gives the window its own name scope, because it is built without markup and has no
            // scope otherwise.
            NameScope.SetNameScope(this, new NameScope());

            Name = "userControl";
            this.Width = 384;
            this.Height = 192;
            this.CanResize = false;
            this.SystemDecorations = WindowDecorations.Full;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.Title = "AlraLia";

            // FindResource searches the application's resources, not the window's own. A missing
            // resource or a non-brush value leaves Background null.
            this.Background = Avalonia.Application.Current?.FindResource("OnceColor-Grey") as IBrush;
        }

        private void SetupStyles()
        {
            // Resources
            var resourceDict = new ResourceDictionary();
            // Replaces the window's Resources with a fresh dictionary that holds only the common
            // resources include.
            resourceDict.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://AlraLia")) { Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml") });
            this.Resources = resourceDict;

            // Styles
            this.Styles.Add(new StyleInclude(new Uri("avares://AlraLia")) { Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml") });
        }

        private void ConstructControl()
        {
            // Despite the variable name this is a Grid. The rows are the message at auto height,
            // then the combo box at 30 px, then the button area at 60 px.
            var rootStackPanel = new Grid() { Margin = new Thickness(20) };
            rootStackPanel.RowDefinitions = new RowDefinitions("Auto, 30, 60");

            var label = new TextBlock();
            label[Grid.RowProperty] = 0;
            label.HorizontalAlignment = HorizontalAlignment.Left;
            label.TextWrapping = TextWrapping.Wrap;
            label.Foreground = Brushes.White;
            // The text comes from the localization labels by key, so it follows whatever language
            // is currently loaded.
            label.Text = Labels.GetLabel("LanguageSelectionDialogMessage");
            label.VerticalAlignment = VerticalAlignment.Top;
            label.FontSize = 14;
            label.Margin = new Thickness(0, 0, 0, 10);
            rootStackPanel.Children.Add(label);

            var comboboxCanvas = new Grid();
            comboboxCanvas[Grid.RowProperty] = 1;
            comboboxCanvas.Margin = new Thickness(40,0,40,0);

            var backgroundBorder = new Border()
            {
                CornerRadius = new CornerRadius(5),
                Background = Brushes.White
            };

            // DisplayMember must match the DisplayName property that the view model fills on each
            // ApplicationLanguage. The bindings resolve against the DataContext, which is assigned
            // from outside this class.
            languageCombobox = new ComboboxControl()
            {
                Foreground = Avalonia.Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
                FontFamily = (FontFamily)Avalonia.Application.Current?.FindResource("UIFont"),
                DisplayMember = "DisplayName",
                [!ComboboxControl.ItemsProperty] = new Avalonia.Data.Binding("Languages"),
                [!ComboboxControl.SelectedItemProperty] = new Avalonia.Data.Binding("SelectedLanguage"),
            };

            backgroundBorder.Child = languageCombobox;
            comboboxCanvas.Children.Add(backgroundBorder);

            rootStackPanel.Children.Add(comboboxCanvas);

            var okButtonCanvas = new Grid();
            okButtonCanvas[Grid.RowProperty] = 2;
            okButtonCanvas.HorizontalAlignment = HorizontalAlignment.Center;
            okButtonCanvas.Margin = new Thickness(0, 30, 0, 0);

            // The button is enabled or disabled by the bound command's CanExecute. It only runs
            // AcceptCommand and does not close the window itself.
            var okButton = new Button()
            {
                Content = Labels.GetLabel("StdButtonOkLabel"),
                [!Button.CommandProperty] = new Avalonia.Data.Binding("AcceptCommand"),
                HorizontalAlignment = HorizontalAlignment.Right,
                MinWidth = 100,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // The style class is defined in the common styles that SetupStyles adds.
            okButton.Classes.Add("Once-ButtonGreen");

            okButtonCanvas.Children.Add(okButton);

            rootStackPanel.Children.Add(okButtonCanvas);

            this.Content = rootStackPanel;
        }
        #endregion

        #region Public method
        /// <summary>
        /// Signals that the user confirmed the selection (Accept path).
        /// Sets the flag before calling Close() so the Closing handler
        /// knows not to exit.
        /// </summary>
        public void AcceptAndClose()
        {
            // Setting the flag first turns the Closing handler's exit check into a no-op for this
            // close.
            _accepted = true;
            this.Close(); // triggers Closing (no-op) then Closed → Complete()
        }
        #endregion

        #region Event handler
        private void WndLanguageSelection_DataContextChanged(object sender, EventArgs e)
        {
        }
        #endregion

        #region Private fields
        /// <summary>
        /// Holds the combo box built in ConstructControl.
        /// </summary>
        private ComboboxControl languageCombobox;
        #endregion
    }
}

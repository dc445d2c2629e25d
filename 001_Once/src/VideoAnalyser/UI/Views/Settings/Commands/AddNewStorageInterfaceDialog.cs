/*
 * A dialog built in code where the user enters a storage definition string and confirms it. It
 * only collects the text and hands it to the onAddClick callback, and closing is left to the
 * onColseClick callback. Pressing Ctrl+O (Cmd+O on macOS) opens a folder picker and fills the box
 * with a local-storage definition built from the chosen path. After the control is initialized,
 * focus moves to the text box.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Win32;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Views.Settings;
using System;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Views.Settings.Commands
{
    public class AddNewStorageInterfaceDialog : UserControl
    {
        private Grid _mainGrid;
        private Border _headerBorder;
        private Border _contentBorder;
        private TextBox _storageDefinitionString;
        private Button _addButton;
        private Button _closeButton;
        private readonly Action<string> OnAddClick;
        private readonly Action OnColseClick;

        /// <summary>
        /// Both callbacks are stored before InitializeComponent runs, because the button handlers
        /// wired up there call them.
        /// </summary>
        public AddNewStorageInterfaceDialog(Action<string> onAddClick, Action onColseClick)
        {
            this.OnAddClick = onAddClick;
            this.OnColseClick = onColseClick;
            InitializeComponent();
            Initialized += CloudStorageSettingInitialized;
        }

        /// <summary>
        /// Lays out a 500 by 200 grid with a 70-pixel header row and a content row that takes the
        /// rest. The folder shortcut builds "name&lt;::sep::&gt;local&lt;::sep::&gt;path", where
        /// the name is the last ten characters of the path, or the whole path if it is shorter. For
        /// "C:\Clips" (8 characters) the text becomes
        /// "C:\Clips&lt;::sep::&gt;local&lt;::sep::&gt;C:\Clips". If the folder's local path can't
        /// be read, the URI's string form is used instead. A cancelled picker leaves the box
        /// unchanged.
        /// </summary>
        private void InitializeComponent()
        {
            _mainGrid = new Grid
            {
                Width = 500,
                Height = 200
            };

            _mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(70) });
            _mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
           
            _mainGrid.Children.Add(CreateHeader());
            _mainGrid.Children.Add(CreateContent());

            var keyBinding = new KeyBinding()
            {
                Gesture = new KeyGesture(Key.O, OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control),
                Command = new RelayCommand<object>(async (o) =>
                {
                    var topLevel = TopLevel.GetTopLevel(this);
                    if (topLevel == null)
                    {
                        return;
                    }

                    IStorageProvider storageProvider = topLevel.StorageProvider;
                    var folder = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                    {
                        Title = "Select Folder",
                        AllowMultiple = false
                    });
                    if (folder.Count == 0)
                    {
                        return;
                    }
                    string path = string.Empty;
                    try
                    {
                        path = folder[0].Path.LocalPath;
                    }
                    catch (Exception)
                    {
                        path = folder[0].Path.ToString();
                    }
                    _storageDefinitionString.Text = (path.Substring(path.Length - Math.Min(10, path.Length))) + "<::sep::>local<::sep::>" + path;
                })
            };

            _mainGrid.KeyBindings.Add(keyBinding);

            Content = _mainGrid;
        }

        /// <summary>
        /// The header holds the title and a close button. The button only calls the close callback
        /// and does not close anything itself.
        /// </summary>
        private Border CreateHeader()
        {
            _headerBorder = new Border
            {
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Background = TryFindResource("OnceColor-Green"),
                [Grid.RowProperty] = 0
            };

            var grid = new Grid();

            var headerText = new TextBlock
            {
                Text = "Add cloud storage settings",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20),
                Foreground = Brushes.White,
                FontSize = 20,
                FontWeight = FontWeight.SemiBold
            };

            var closeButtonContainer = new Grid()
            {
                Margin = new Thickness(20),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            _closeButton = new Button()
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Classes = { "Once-CloseButton" }
            };

            _closeButton.Click += (s, e) =>
            {
                OnColseClick();
            };

            closeButtonContainer.Children.Add(_closeButton);

            grid.Children.Add(headerText);
            grid.Children.Add(closeButtonContainer);

            _headerBorder.Child = grid;
            return _headerBorder;
        }

        private Border CreateContent()
        {
            _contentBorder = new Border
            {
                CornerRadius = new CornerRadius(0, 0, 10, 10),
                Background = TryFindResource("OnceColor-GreyDark"),
                [Grid.RowProperty] = 1
            };

            var mainGrid = new Grid
            {
                Margin = new Thickness(20, 0, 20, 0)
            };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(90) });

            var inputContainer = new Grid()
            {
                [Grid.RowProperty] = 0
            };

            inputContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            inputContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The definition text is masked with asterisks and wraps within the left two-thirds of
            // the row, beside the Add button.
            _storageDefinitionString = new TextBox
            {
                Text = "",
                Foreground = TryFindResource("OnceColor-GreyLight"),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                PasswordChar = '*',
                Margin = new Thickness(0, 0, 5, 0),
                [Grid.ColumnProperty] = 0
            };

            _addButton = new Button
            {
                Content = Labels.GetLabel("SettingsView_CloudStorage_Add"),
                Padding = new Thickness(20, 8),
                MinWidth = 50,
                Height = 30,
                [Grid.ColumnProperty] = 1
            };
            _addButton.Classes.Add("Once-ButtonGreen");

            // Passes the text exactly as typed, with no trimming or checks here.
            _addButton.Click += (s, e) => { OnAddClick(_storageDefinitionString.Text); };

            inputContainer.Children.Add(_storageDefinitionString);
            inputContainer.Children.Add(_addButton);

            mainGrid.Children.Add(inputContainer);

            _contentBorder.Child = mainGrid;
            return _contentBorder;
        }

        /// <summary>
        /// Returns the named brush from the application resources. It returns null when there is no
        /// application, no such key, or the value is not a brush, and in that case the background
        /// or foreground stays unset.
        /// </summary>
        private static IBrush? TryFindResource(string key)
        {
            return Application.Current?.Resources.TryGetResource(key, default, out var value) == true
                ? value as IBrush
                : null;
        }

        /// <summary>
        /// Queues the focus call onto the UI thread after 50 ms instead of setting focus inside the
        /// Initialized handler.
        /// </summary>
        private void CloudStorageSettingInitialized(object sender, EventArgs e)
        {
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await Task.Delay(50);
                _storageDefinitionString?.Focus();
            });
        }
    }
}

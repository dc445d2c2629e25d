/*
 * Manages the app's modal-style dialogs by placing a control inside an overlay panel of the main
 * window, and wraps Avalonia's storage provider file and folder pickers with preset filters. Init
 * must run first: it records the window and looks up the overlay Grid, which the dialog methods
 * use, while the pickers use the window's storage provider. ShowDialog and CloseDialog route onto
 * the UI thread, keep one dialog at a time in the overlay, save and restore keyboard focus, and
 * raise both the assignable handlers and the multicast events. Most Show*Dialog helpers hand back
 * the Task of a shared TaskCompletionSource that CloseDialog completes with its argument, while
 * the yes/no and link message boxes use a private one. The picker helpers return local paths, or
 * an empty string or empty array when nothing is chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Once.CoachBoard;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Dialogs;
using Once.VideoAnalyser.UI.Dialogs.EditActionTime;
using Once.VideoAnalyser.UI.Dialogs.EditPlaylistName;
using Once.VideoAnalyser.UI.Dialogs.Help;
using Once.VideoAnalyser.UI.Dialogs.MessageBox;
using Once.VideoAnalyser.UI.Dialogs.NewActionPlaylist;
using Once.VideoAnalyser.UI.Dialogs.NewAnalysisProject;
using Once.VideoAnalyser.UI.Dialogs.ReplaceAnalysisConfiguration;
using Once.VideoAnalyser.UI.Dialogs.SearchAction;
using Once.VideoAnalyser.UI.Dialogs.TrackingProgress;
using Once.VideoAnalyser.UI.Dialogs.VideoExportProgress;
using Once.VideoAnalyser.UI.Windows.LicenceActivation;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace Once.VideoAnalyser.UI.Core
{
    public class DialogService
    {
        /// <summary>
        /// Extensions are stored without dots; ShowOpenVideoDialog turns each into a "*.ext"
        /// pattern, so "mp4" becomes "*.mp4". Being a public static mutable list, a change made
        /// anywhere affects every later picker.
        /// </summary>
        public static List<string> VideoInputSupportedFormatList =
        [
            "avi",
            "mp4",
            "mkv",
            "mov",
            "3gp",
            "flv",
            "mpg",
            "mxf",
            "mts",
            "m3u8"
        ];

        /// <summary>
        /// Extensions offered by ShowVideoFilepathSelectionDialog, turned into patterns the same
        /// way as the input list.
        /// </summary>
        public static List<string> VideoOutputSupportedFormatList =
        [
            "mp4"
        ];

        /// <summary>
        /// Single assignable handlers, replaced wholesale by the two Set*EventHandler methods;
        /// ShowDialogCore passes them the dialog's DataContext and CloseDialogCore passes the close
        /// argument.
        /// </summary>
        public Action<object> OnDialogOpened;
        public Action<object> OnDialogClosed;

        // Eventi strutturati per consentire più sottoscrittori (ViewModel)
        public event Action<object> DialogOpened;
        public event Action<object> DialogClosed;

        private Action<object> onDialogClose;

        /// <summary>
        /// Window whose TopLevel supplies both the focus manager used to save focus and the
        /// StorageProvider used by every picker; null until Init or SetViewHolder runs.
        /// </summary>
        private Window _viewHolder;
        private Window _extendedMessageBoxWindow;
        /// <summary>
        /// Separate top-level window for export progress, kept so a second request can restore it
        /// instead of opening another.
        /// </summary>
        public Window VideoExportProgressDialogWindow;

        /// <summary>
        /// Overlay panel that hosts the current dialog; it is made visible while a dialog is open
        /// and is hidden, emptied and untinted on close.
        /// </summary>
        private Panel _dialogContainer;

        /// <summary>
        /// Shared completion source returned by ShowDialogTask and most Show*Dialog helpers; each
        /// of those calls replaces it, so only the most recent task is completed by CloseDialog.
        /// </summary>
        private TaskCompletionSource<object> tcs;

        // Saves the focus control when the first dialog open and sets back when no dialog opened
        IInputElement prevFocus;
        /// <summary>
        /// True from ShowDialogCore until CloseDialogCore runs; exposed through IsDialogOpen.
        /// </summary>
        bool hasActiveDialog;

        // Per-dialog callback so single-dialog flows can provide a specific "on closed" action
        Action<object> currentDialogClosedCallback;

        /// <summary>
        /// Must be called before any dialog is shown: it throws for anything but a Window and looks
        /// up the Grid named OverlayGrid, leaving the container null if FindControl finds none.
        /// </summary>
        public void Init(object viewHolder)
        {
            if (viewHolder is not Window window)
            {
                throw new Exception("view holder should be a Window");
            }

            _viewHolder = window;
            _dialogContainer = _viewHolder.FindControl<Grid>("OverlayGrid");
        }

        public Panel GetDialogContainer()
        {
            return _dialogContainer;
        }

        public Window GetViewHolder()
        {
            return _viewHolder;
        }

        /// <summary>
        /// Lets the caller point pickers and focus saving at another window without moving the
        /// overlay; SetDialogContainer does the reverse.
        /// </summary>
        public void SetViewHolder(Window viewHolder)
        {
            _viewHolder = viewHolder;
        }

        public void SetDialogContainer(Panel dialogContainer)
        {
            _dialogContainer = dialogContainer;
        }

        public Window GetExtendedMessageBoxWindow()
        {
            return _extendedMessageBoxWindow;
        }

        public void SetOnDialogOpenedEventHandler(Action<object> handler)
        {
            OnDialogOpened = handler;
        }

        public void SetOnDialogClosedEventHandler(Action<object> handler)
        {
            OnDialogClosed = handler;
        }

        public bool IsDialogOpen => hasActiveDialog;

        /// <summary>
        /// Can be called from any thread. On the UI thread the dialog is shown at once; otherwise
        /// it is posted, so on return from a background thread the dialog may not be in the overlay
        /// yet. onClosed runs once, when this dialog is closed or replaced.
        /// </summary>
        public void ShowDialog(Control dialog, bool focus = false, Action<object> onClosed = null)
        {
            // Ensure Avalonia UI is created from the UI thread.
            if (Dispatcher.UIThread.CheckAccess())
            {
                ShowDialogCore(dialog, focus, onClosed);
            }
            else
            {
                Dispatcher.UIThread.Post(() => ShowDialogCore(dialog, focus, onClosed));
            }
        }

        /// <summary>
        /// Replaces any dialog already in the overlay instead of stacking it. The old dialog's
        /// callback fires with null, but its focus snapshot is kept, so closing the new dialog
        /// returns focus to where it was before the first one opened.
        /// </summary>
        private void ShowDialogCore(Control dialog, bool focus, Action<object> onClosed)
        {
            // If there is already an open dialog, close it to ensure it is properly disposed and not leaked.
            if (_dialogContainer != null && _dialogContainer.Children?.Count > 0)
            {
                // Local copy and clear so no other thread can invoke it later
                var pendingCallback = currentDialogClosedCallback;
                currentDialogClosedCallback = null;

                // Force-clear existing children directly to ensure cleanup
                _dialogContainer.Children?.Clear();

                // If previous had an onClosed, invoke it so the caller receives notification
                pendingCallback?.Invoke(null);
            }
            else
            {
                // store prev focus only when no other dialog opened currently
                prevFocus = TopLevel.GetTopLevel(_viewHolder)?.FocusManager?.GetFocusedElement();
            }
            // Set even when no container was found; in that case the dialog is not added, but the
            // opened notifications below still fire.
            hasActiveDialog = true;
            // store per-dialog callback
            currentDialogClosedCallback = onClosed;
            _dialogContainer?.Children.Add(dialog);
            if (_dialogContainer != null)
            {
                _dialogContainer.IsVisible = true;
            }

            // Focus is optional because some dialogs, such as YesNoDialog, move focus themselves
            // once loaded.
            if (focus)
            {
                dialog.Focus();
            }

            // Both the handler and the event receive the dialog's DataContext, so subscribers see
            // the view model rather than the control.
            OnDialogOpened?.Invoke((dialog as Control)?.DataContext);
            DialogOpened?.Invoke((dialog as Control)?.DataContext);
        }

        /// <summary>
        /// Generic entry point: it stores a fresh shared completion source, shows the dialog, and
        /// returns a task that finishes with whatever object the next CloseDialog call is given,
        /// which is null for a plain close.
        /// </summary>
        public Task<object> ShowDialogTask(Control dialog, bool focus = false)
        {
            tcs = new TaskCompletionSource<object>();
            ShowDialog(dialog, focus);
            return tcs.Task;
        }

        /// <summary>
        /// Uses its own completion source, so this task ignores CloseDialog's argument and finishes
        /// only through the buttons: true for Yes, false for No.
        /// </summary>
        public Task<bool> ShowYesNoDialog(string description)
        {
            var tcs = new TaskCompletionSource<bool>();
            var dialog = new YesNoDialog(description, tcs);
            ShowDialog(dialog);
            return tcs.Task;
        }

        /// <summary>
        /// Card with a message and a Yes/No pair; the buttons set the caller's completion source
        /// before closing the overlay.
        /// </summary>
        private class YesNoDialog : DialogBase
        {
            private readonly string message;
            private readonly TaskCompletionSource<bool> tcs;
            private Button yesButton;
            private Button noButton;

            /// <summary>
            /// The base receives an empty title. The dialog is made focusable, and the Loaded hook
            /// moves focus to Yes once the dialog is in the visual tree.
            /// </summary>
            public YesNoDialog(string message, TaskCompletionSource<bool> tcs)
                : base(string.Empty)
            {
                this.message = message;
                this.tcs = tcs;

                this.Focusable = true;
                this.Loaded += OnDialogLoaded;
            }

            /// <summary>
            /// Builds a two-row grid inside the card, with the message on top and the buttons
            /// centred below it.
            /// </summary>
            protected override void PopulateDialogContent(Grid contentGrid)
            {
                var cardBorder = CreateCard();
                cardBorder.SetValue(Grid.RowProperty, 0);
                contentGrid.Children.Add(cardBorder);

                var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Background = Brushes.Transparent };
                cardBorder.Child = grid;
                grid.Children.Add(new TextBlock()
                {
                    [Grid.RowProperty] = 0,
                    FontSize = RegularTextFontSize,
                    Foreground = HeaderTextBlockForeground,
                    FontWeight = DefaultFontWeight,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Avalonia.Thickness(0, 0, 0, 20),
                    Text = message
                });

                // The transparent background keeps the whole button strip hit-testable, unlike a
                // null background.
                var buttonKO = new Grid()
                {
                    [Grid.RowProperty] = 1,
                    ColumnDefinitions = new ColumnDefinitions("Auto, Auto"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Focusable = true,
                    Background = Brushes.Transparent
                };
                grid.Children.Add(buttonKO);
                // Mode Once makes Tab enter the button strip a single time instead of cycling
                // between Yes and No.
                KeyboardNavigation.SetTabNavigation(buttonKO, KeyboardNavigationMode.Once);

                yesButton = new Button 
                { 
                    [Grid.ColumnProperty] = 0, 
                    Margin = new Avalonia.Thickness(0, 0, 10, 0), 
                    Content = Labels.GetLabel("MessageBoxDialog_ResultYes"), 
                    Classes = { "Once-ButtonGreen" },
                    MinWidth = 80,
                    Height = ButtonMinHeight,
                    Tag = (tcs, this),
                    Focusable = true
                };
                // TrySetResult is used rather than SetResult, so a second click or an earlier
                // completion does not throw. Closing goes through the application-wide
                // DialogService instance, not necessarily this one.
                yesButton.Click += (s, _) =>
                {
                    if (s is Button b)
                    {
                        tcs.TrySetResult(true);
                        VideoAnalyserApplication.DialogService.CloseDialog();
                    }
                };
                buttonKO.Children.Add(yesButton);

                noButton = new Button
                {
                    [Grid.ColumnProperty] = 1, 
                    Margin = new Avalonia.Thickness(10, 0, 0, 0), 
                    Content = Labels.GetLabel("MessageBoxDialog_ResultNo"), 
                    Classes = { "Once-ButtonWhite" }, 
                    Foreground = Avalonia.Media.Brushes.Black,
                    MinWidth = 80,
                    Height = ButtonMinHeight,
                    Tag = (tcs, this),
                    Focusable = true
                };
                // Mirrors the Yes handler, with false as the result.
                noButton.Click += (s, _) =>
                {
                    if (s is Button b)
                    {
                        tcs.TrySetResult(false);
                        VideoAnalyserApplication.DialogService.CloseDialog();
                    }
                };
                buttonKO.Children.Add(noButton);
            }

            /// <summary>
            /// Left empty, so this override sets no dimensions.
            /// </summary>
            protected override void SetDialogDimensions()
            {
            }


            /// <summary>
            /// Loaded is raised on the UI thread, so Invoke runs the focus change synchronously.
            /// </summary>
            private void OnDialogLoaded(object sender, Avalonia.Interactivity.RoutedEventArgs e)
            {
                Dispatcher.UIThread.Invoke(FocusSearchBtn);
            }

            /// <summary>
            /// Focuses the dialog first and then Yes, so Yes ends up holding focus; yesButton is
            /// null only if the content has not been populated yet.
            /// </summary>
            private void FocusSearchBtn()
            {

                this.Focusable = true;
                this.Focus();

                yesButton?.Focus();
            }
        }

        /// <summary>
        /// Close is posted so this can be called from a background thread. The field still refers
        /// to the closed window afterwards, and ShowVideoExportProgressWindow checks IsVisible
        /// before reusing it.
        /// </summary>
        public void CloseVideoExportProgressWindow()
        {
            if (this.VideoExportProgressDialogWindow != null)
            {
                Dispatcher.UIThread.Post(() => this.VideoExportProgressDialogWindow.Close());
            }
        }

        /// <summary>
        /// Callable from any thread. UI cleanup runs inline on the UI thread and is posted
        /// otherwise, while the shared task is completed on the calling thread straight away, so an
        /// awaiter can resume before the overlay has actually been cleared.
        /// </summary>
        public void CloseDialog(object o = null)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                CloseDialogCore(o);
            }
            else
            {
                Dispatcher.UIThread.Post(() => CloseDialogCore(o));
            }

            // Complete any waiting task (even if a different thread calls this)
            try
            {
                // The check and SetResult are not atomic. If another thread completes the task in
                // between, SetResult throws, and the catch below swallows that.
                if (tcs != null && !tcs.Task.IsCompleted)
                {
                    tcs.SetResult(o);
                }
            }
            catch
            {
                // ignore
            }

            onDialogClose?.Invoke(o);
            onDialogClose = null;
        }

        /// <summary>
        /// Order matters: state and hit testing are restored first; then the overlay is untinted
        /// (ShowTrackingProgressDialog may have tinted it), emptied and hidden; then focus is
        /// restored; only after that are listeners told.
        /// </summary>
        private void CloseDialogCore(object o)
        {
            hasActiveDialog = false;
            if (_viewHolder != null)
            {
                _viewHolder.IsHitTestVisible = true;
            }

            if (_dialogContainer != null)
            {
                if (this._dialogContainer.Background != null)
                {
                    this._dialogContainer.Background = null;
                }

                this._dialogContainer.Children?.Clear();
                this._dialogContainer.IsVisible = false;
            }

            // The focus snapshot is used once. If the saved element has since left the visual
            // tree, focusing it would do nothing, so the window gets focus instead.
            var focus = prevFocus;
            prevFocus = null;
            if (focus != null)
            {
                if ((focus as Visual)?.IsAttachedToVisualTree() == true)
                {
                    focus.Focus();
                }
                else
                {
                    _viewHolder?.Focus();
                }
            }

            // The callback is copied and cleared before any notification. If a handler then opens
            // a new dialog, that dialog's callback is not wiped, and the old callback still runs
            // exactly once, last.
            var cb = currentDialogClosedCallback;
            currentDialogClosedCallback = null;

            OnDialogClosed?.Invoke(o);
            DialogClosed?.Invoke(o);

            cb?.Invoke(o);
        }

        /// <summary>
        /// listimg adds JPEG and PNG patterns to the single "Video files" filter. Paths come from
        /// Path.LocalPath, and cancelling returns an empty array.
        /// </summary>
        public async Task<string[]> ShowOpenVideoDialog(string title, bool listimg = false, 
            bool allowMultiple = false )
        {
            var result = new List<string>();

            var topLevel = TopLevel.GetTopLevel(_viewHolder);
            var types = new List<FilePickerFileType>();
            var list = new List<string>();

            var selection = new FilePickerOpenOptions()
            {
                Title = title,
                AllowMultiple = allowMultiple,
            };

            // With the input list this yields ten patterns, "*.avi" through "*.m3u8".
            for (var i = 0; i < VideoInputSupportedFormatList.Count; i++)
            {
                list.Add(string.Format("*.{0}", VideoInputSupportedFormatList[i]));
            }

            if (listimg)
            {
                list.Add("*.jpeg");
                list.Add("*.jpg");
                list.Add("*.png");
            }

            types.Add(new FilePickerFileType("Video files")
            {
                Patterns = list
            });

            selection.FileTypeFilter = types;

            var files = await topLevel?.StorageProvider?.OpenFilePickerAsync(selection);

            if (files != null && files.Count > 0)
            {
                foreach (var file in files)
                {
                    result.Add(file.Path.LocalPath);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns an empty string without showing anything when the window has no storage provider
        /// or that provider cannot open files. Both "*.sdp" and "*.SDP" are listed, and the All
        /// entry lets the user switch to any file.
        /// </summary>
        public async Task<string> ShowOpenStreamDescriptionDialog(string title)
        {
            if (!(TopLevel.GetTopLevel(_viewHolder)?.StorageProvider?.CanOpen ?? false))
            {
                return string.Empty;
            }

            var files = await TopLevel.GetTopLevel(_viewHolder)?.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions()
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = new[] 
                { 
                    new FilePickerFileType("SDP files")
                    {
                        Patterns = new[] { "*.sdp", "*.SDP" }
                    }, 
                    FilePickerFileTypes.All 
                }
            });

            // Only the first file counts; a file without a local path yields an empty string.
            return files.Count > 0 ? files[0].TryGetLocalPath() ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// allowSvg appends "*.svg" to the JPEG and PNG patterns. Cancelling, or picking a file
        /// without a local path, gives an empty string.
        /// </summary>
        public async Task<string> ShowOpenImageDialog(string title, bool allowSvg = false)
        {
            var result = string.Empty;
            var topLevel = TopLevel.GetTopLevel(_viewHolder);
            var types = new List<FilePickerFileType>();
            var list = new List<string>
            {
                "*.jpeg",
                "*.jpg",
                "*.png",
            };

            if(allowSvg)
            {
                list.Add("*.svg");
            }
            
            types.Add(new FilePickerFileType("Image files")
            {
                Patterns = list
            });

            var selection = new FilePickerOpenOptions()
            {
                Title = title,
                FileTypeFilter = types
            };

            var files = await topLevel?.StorageProvider?.OpenFilePickerAsync(selection);

            if (files != null && files.Count > 0)
            {
                result = files[0].TryGetLocalPath() ?? string.Empty;
            }

            return result;
        }
        
        /// <summary>
        /// Save picker limited to mkv and m3u8 that defaults to mkv and asks before overwriting;
        /// cancelling returns an empty string.
        /// </summary>
        public async Task<string> ShowSaveVideostreamDialog(string title)
        {
            var result = string.Empty;

            var topLevel = TopLevel.GetTopLevel(_viewHolder);
            var types = new List<FilePickerFileType>(1);
            types.Add(new FilePickerFileType("Video files")
            {
                Patterns = ["*.mkv", "*.m3u8"]
            });

            var dialog = await topLevel?.StorageProvider
                .SaveFilePickerAsync(new FilePickerSaveOptions()
                {
                    Title = title,
                    DefaultExtension = "mkv",
                    ShowOverwritePrompt = true,
                    FileTypeChoices = types
                });

            if (dialog != null)
            {
                result = dialog.TryGetLocalPath() ?? string.Empty;
            }

            return result;
        }

        /// <summary>
        /// TryGetLocalPath may give null for a folder without a local path; the final coalesce
        /// turns that into an empty string.
        /// </summary>
        public async Task<string> ShowFolderBrowserDialog(string title)
        {
            string result = string.Empty;

            var files = await TopLevel.GetTopLevel(_viewHolder)?.StorageProvider?.OpenFolderPickerAsync(new FolderPickerOpenOptions()
            {
                Title = title
            });

            if (files is not null && files.Count > 0)
            {
                result = files[0].TryGetLocalPath();
            }

            return result ?? string.Empty;
        }

        /// <summary>
        /// Suggests analysesName, an underscore and the current time stamp with file-name-invalid
        /// characters removed, and defaults to png.
        /// </summary>
        public async Task<string> ShowSaveImageDialog(string title, string analysesName)
        {
            var result = string.Empty;

            var topLevel = TopLevel.GetTopLevel(_viewHolder);
            var types = new List<FilePickerFileType>();
            var listExt = new List<string>();

            listExt.Add("jpg");
            listExt.Add("png");
            listExt.Add("jpeg");

            types.Add(new FilePickerFileType("Video files")
            {
                Patterns = listExt
            });

            var selection = new FilePickerSaveOptions()
            {
                Title = title,
                FileTypeChoices = types,
                SuggestedFileName = analysesName + "_" + this.SetDefaultDateTime(DateTime.Now.ToString()),
                DefaultExtension = "png",
            };

            var files = await topLevel?.StorageProvider?.SaveFilePickerAsync(selection);

            if (files != null)
            {
                result = files.TryGetLocalPath() ?? string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Appends ".xml" only when a path was chosen and AnalysisRepository.IsProjectFileName does
        /// not accept it, so an empty result stays empty.
        /// </summary>
        public async Task<string> ShowSaveToXmlDialog(string title, string titleName)
        {
            var result = string.Empty;

            var topLevel = TopLevel.GetTopLevel(_viewHolder);
            var types = new List<FilePickerFileType>();
            var listExt = new List<string>();

            listExt.Add("xml");

            types.Add(new FilePickerFileType("XML file")
            {
                Patterns = listExt
            });

            var selection = new FilePickerSaveOptions()
            {
                Title = title,
                FileTypeChoices = types,
                SuggestedFileName = titleName + "_" + this.SetDefaultDateTime(DateTime.Now.ToString()),
                DefaultExtension = "xml",
            };

            var files = await topLevel?.StorageProvider?.SaveFilePickerAsync(selection);

            if (files != null)
            {
                result = files.TryGetLocalPath() ?? string.Empty;
            }

            if (result.Length > 0 && !AnalysisRepository.IsProjectFileName(result))
            {
                result += ".xml";
            }

            return result;
        }

        /// <summary>
        /// Drops every character that Path.GetInvalidFileNameChars reports for the current platform
        /// and keeps the rest in order. On Windows, where ':' is invalid, "12:30:45" becomes
        /// "123045"; on Linux only '/' and the null character are removed.
        /// </summary>
        String SetDefaultDateTime(String value)
        {
            var cleanValue = new StringBuilder();
            char[] invalidChars = Path.GetInvalidFileNameChars();

            foreach (var c in value) 
            {
                if ((invalidChars.Contains(c) == false))
                {
                    cleanValue.Append(c);
                }
            }

            return cleanValue.ToString();
        }


        /// <summary>
        /// The title is empty and the name is suggested as given. The extension check lowercases,
        /// so "stats.XLS" is kept and "stats" becomes "stats.xlsx"; cancelling returns an empty
        /// string with no extension.
        /// </summary>
        public async Task<string> ShowExportAnalysisStatisticsDialog(string fileName)
        {
            var result = string.Empty;

            var topLevel = TopLevel.GetTopLevel(this._viewHolder);
            var types = new List<FilePickerFileType>();
            var listExt = new List<string>();

            listExt.Add("xlsx");

            types.Add(new FilePickerFileType("Excel files")
            {
                Patterns = listExt
            });

            var selection = new FilePickerSaveOptions()
            {
                Title = "",
                FileTypeChoices = types,
                SuggestedFileName = fileName,
                DefaultExtension = "xlsx",
            };

            var files = await topLevel?.StorageProvider?.SaveFilePickerAsync(selection);

            if (files != null)
            {
                result = files.TryGetLocalPath() ?? string.Empty;

                if (!result.ToLower().EndsWith(".xlsx") && !result.ToLower().EndsWith(".xls"))
                {
                    result += ".xlsx";
                }
            }

            return result;

        }

        /// <summary>
        /// Shows help bound to the given view model, on a fresh shared task that finishes at the
        /// next CloseDialog.
        /// </summary>
        public Task<object> ShowHelpDialog(object viewModel)
        {
            this.tcs = new TaskCompletionSource<object>();

            var dialog = new HelpDialog() { DataContext = viewModel };
            // No strict close callback is needed here; use default behavior

            this.ShowDialog(dialog);

            dialog.Focus();

            return this.tcs.Task;
        }

        /// <summary>
        /// Same flow as ShowHelpDialog, with the tracking help view.
        /// </summary>
        public Task<object> ShowTrackingHelpDialog(object viewModel)
        {
            this.tcs = new TaskCompletionSource<object>();

            var dialog = new HelpTrackingDialog() { DataContext = viewModel };
            // Use the dialog's default close behavior; no need to specify onClosed

            this.ShowDialog(dialog);

            dialog.Focus();

            return this.tcs.Task;
        }

        /// <summary>
        /// With a null view model nothing is shown, and the returned task is the fresh shared one,
        /// which finishes only if some later CloseDialog completes it.
        /// </summary>
        public Task<object> ShowFieldMappingGuideDialog(FieldMappingGuideDialogViewModel viewModel = null)
        {
            this.tcs = new TaskCompletionSource<object>();

            if (viewModel is null)
            {
                return this.tcs.Task;
            }

            var guideDialog = new FieldMappingGuideDialog(viewModel);
            // Use default close behavior from Dialog handling; no need to specify a callback
            this.ShowDialog(guideDialog);

            guideDialog.Focus();

            return this.tcs.Task;
        }

        /// <summary>
        /// Shows the new project dialog with the caller's view model as DataContext; the result is
        /// whatever CloseDialog receives.
        /// </summary>
        public Task<object> ShowNewAnalysisProjectDialog(object viewModel)
        {
            this.tcs = new TaskCompletionSource<object>();

            var dialog = new NewAnalysisProjectDialog();
            dialog.DataContext = viewModel;
            this.ShowDialog(dialog);

            return this.tcs.Task;
        }

        /// <summary>
        /// The dialog's constructor gets the caller's view model when it has the right type and a
        /// new default one otherwise, while DataContext is set to the argument as given.
        /// </summary>
        public Task<object> ShowNewActionPlaylistDialog(object viewModel)
        {
            this.tcs = new TaskCompletionSource<object>();

            var vm = (viewModel != null && viewModel is NewActionPlaylistDialogViewModel) ? viewModel as NewActionPlaylistDialogViewModel : new NewActionPlaylistDialogViewModel();

            NewActionPlaylistDialog dialog = new NewActionPlaylistDialog(vm);
            dialog.DataContext = viewModel;
            this.ShowDialog(dialog);

            return this.tcs.Task;
        }

        /// <summary>
        /// Same pattern as ShowNewActionPlaylistDialog, for renaming a playlist.
        /// </summary>
        public Task<object> ShowEditPlaylistNameDialog(object viewModel)
        {
            this.tcs = new TaskCompletionSource<object>();

            var vm = (viewModel != null && viewModel is EditPlaylistNameDialogViewModel) ? viewModel as EditPlaylistNameDialogViewModel : new EditPlaylistNameDialogViewModel();

            var dialog = new EditPlaylistNameDialog(vm);
            dialog.DataContext = viewModel;
            this.ShowDialog(dialog);

            return this.tcs.Task;
        }

        /// <summary>
        /// Same pattern again; the fallback view model is built with a null argument.
        /// </summary>
        public Task<object> ShowReplaceActionConfigurationDialog(object viewModel)
        {
            this.tcs = new TaskCompletionSource<object>();

            var vm = (viewModel != null && viewModel is ReplaceAnalysisConfigurationDialogViewModel) ? viewModel as ReplaceAnalysisConfigurationDialogViewModel : new ReplaceAnalysisConfigurationDialogViewModel(null);

            var dialog = new ReplaceAnalysisConfigurationDialog(vm);
            dialog.DataContext = viewModel;
            this.ShowDialog(dialog);

            return this.tcs.Task;
        }

        /// <summary>
        /// The dialog reads and writes the action's start and end times through the getter/setter
        /// pairs instead of holding copies; onDone and log are passed straight to it.
        /// </summary>
        public Task<object> ShowEditActionTimeDialog(string videopath, (Func<double> getter, Action<double> setter) startTimeWrapper,
                                                       (Func<double> getter, Action<double> setter) endTimeWrapper, Action onDone, Action<String> log)
        {
            this.tcs = new TaskCompletionSource<object>();

            var dialog = new EditActionTimeDialog(videopath, startTimeWrapper, endTimeWrapper, onDone, log);
            this.ShowDialog(dialog);

            return this.tcs.Task;
        }

        /// <summary>
        /// Only a SearchActionDialogViewModel shows anything; any other value still returns the
        /// fresh shared task without opening a dialog.
        /// </summary>
        public Task<object> ShowSearchActionDialog(object viewModel)
        {
            this.tcs = new TaskCompletionSource<object>();

            if ((viewModel != null) && viewModel is SearchActionDialogViewModel)
            {
                var dialog = new SearchActionDialog(viewModel as SearchActionDialogViewModel);
                this.ShowDialog(dialog);
            }

            return this.tcs.Task;
        }
        /// <summary>
        /// The constructor flag is true only when the view model is a NewProjectDialogViewModel
        /// whose TrainingViewModel is set.
        /// </summary>
        public Task<object> ShowNewTrainingDialog(object viewModel)
        {
            this.tcs = new TaskCompletionSource<object>();

            Control dialog;
            dialog = new NewCoachBoardProjectDialog(viewModel is NewProjectDialogViewModel { TrainingViewModel: not null });
            dialog.DataContext = viewModel;

            this.ShowDialog(dialog);

            return this.tcs.Task;
        }

        /// <summary>
        /// No type filter is given here. The ".xml" suffix is added whenever IsProjectFileName
        /// rejects the chosen path, and cancelling leaves an empty string.
        /// </summary>
        public async Task<string> ShowExportAnalysisToXmlDialog(string title, string fileName)
        {
            var result = string.Empty;

            var topLevel = TopLevel.GetTopLevel(this._viewHolder);

            var selection = new FilePickerSaveOptions()
            {
                Title = title,
                DefaultExtension = "xml",
                SuggestedFileName = fileName,
                ShowOverwritePrompt = true
            };

            var files = await topLevel?.StorageProvider?.SaveFilePickerAsync(selection);

            if (files != null)
            {
                result = files.TryGetLocalPath() ?? string.Empty;

                if (!AnalysisRepository.IsProjectFileName(result))
                {
                    result += ".xml";
                }
            }

            return result;

        }

        /// <summary>
        /// Same as the analysis export, but with a configuration filter and no suggested name.
        /// </summary>
        public async Task<string> ShowExportConfigurationToXmlDialog(string title)
        {
            var result = string.Empty;

            var topLevel = TopLevel.GetTopLevel(this._viewHolder);
            var types = new List<FilePickerFileType>();
            var listExt = new List<string>();

            listExt.Add("xml");

            types.Add(new FilePickerFileType("Configuration file")
            {
                Patterns = listExt
            });

            var selection = new FilePickerSaveOptions()
            {
                Title = title,
                FileTypeChoices = types,
                DefaultExtension = "xml",
            };

            var files = await topLevel?.StorageProvider?.SaveFilePickerAsync(selection);

            if (files != null)
            {
                result = files.TryGetLocalPath() ?? string.Empty;

                if (!AnalysisRepository.IsProjectFileName(result))
                {
                    result += ".xml";
                }
            }

            return result;

        }

        /// <summary>
        /// Single-selection XML picker that still returns an array; cancelling yields an empty
        /// array, and files without a local path become empty strings.
        /// </summary>
        public async Task<string[]> ShowImportConfigurationDialog(string title)
        {
            var result = new List<string>();

            var topLevel = TopLevel.GetTopLevel(this._viewHolder);
            var types = new List<FilePickerFileType>();
            var list = new List<string>();

            list.Add("*.xml");

            types.Add(new FilePickerFileType("Configuration file")
            {
                Patterns = list
            });

            var selection = new FilePickerOpenOptions()
            {
                Title = title,
                FileTypeFilter = types
            };

            var files = await topLevel?.StorageProvider?.OpenFilePickerAsync(selection);

            if (files != null && files.Count > 0)
            {
                foreach (var file in files)
                {
                    result.Add(file.TryGetLocalPath() ?? string.Empty);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// One filter covers XML, gzip-compressed XML, CSV and JSON Lines; "*.gz" also admits any
        /// gzip file.
        /// </summary>
        public async Task<string[]> ShowImportAnalysisXmlDialog(string title)
        {
            var result = new List<string>();

            var topLevel = TopLevel.GetTopLevel(this._viewHolder);
            var types = new List<FilePickerFileType>();
            var list = new List<string>();

            list.Add("*.xml");
            list.Add("*.xml.gz");
            list.Add("*.gz");

            list.Add("*.csv");
            list.Add("*.jsonl");

            types.Add(new FilePickerFileType("Analysis files")
            {
                Patterns = list
            });

            var selection = new FilePickerOpenOptions()
            {
                Title = title,
                FileTypeFilter = types
            };

            var files = await topLevel?.StorageProvider?.OpenFilePickerAsync(selection);

            if (files != null && files.Count > 0)
            {
                foreach (var file in files)
                {
                    result.Add(file.TryGetLocalPath() ?? string.Empty);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Training import accepts XML and CSV under one filter, with the same empty-array and
        /// empty-string rules.
        /// </summary>
        public async Task<string[]> ShowImportTrainingXmlDialog(string title)
        {
            var result = new List<string>();

            var topLevel = TopLevel.GetTopLevel(this._viewHolder);
            var types = new List<FilePickerFileType>();
            var list = new List<string>();

            list.Add("*.xml");
            list.Add("*.csv");

            types.Add(new FilePickerFileType("Training files")
            {
                Patterns = list
            });

            var selection = new FilePickerOpenOptions()
            {
                Title = title,
                FileTypeFilter = types
            };

            var files = await topLevel?.StorageProvider?.OpenFilePickerAsync(selection);

            if (files != null && files.Count > 0)
            {
                foreach (var file in files)
                {
                    result.Add(file.TryGetLocalPath() ?? string.Empty);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// OK-only box on the shared task; it finishes with whatever the closing path passes to
        /// CloseDialog.
        /// </summary>
        public Task<object> ShowOkMessageBox(string title, string message)
        {
            this.tcs = new TaskCompletionSource<object>();

            var dialog = new MessageBoxDialog(message, title, MessageBoxDialog.MessageBoxButtons.Ok);
            // Use default close behavior; no onClosed callback needed

            this.ShowDialog(dialog);

            return tcs.Task;
        }

        /// <summary>
        /// Uses a private source that the dialog's callback completes with true before closing, so
        /// the result does not depend on CloseDialog's argument.
        /// </summary>
        public Task<object> ShowOkMessageboxWithLink(string title, string message, string link)
        {
            var tcs = new TaskCompletionSource<object>();

            var dialog = new MessageBoxWithLinkDialog(message, title, link, () =>
            {
                tcs.TrySetResult(true);
                CloseDialog(null);
            });

            this.ShowDialog(dialog);

            return tcs.Task;
        }

        /// <summary>
        /// The dialog receives the completion source and sets the bool itself; this method only
        /// shows it.
        /// </summary>
        public Task<bool> ShowOkMessageboxWithLinkAndButton(string title, string message, string link, string buttonText)
        {
            var tcs = new TaskCompletionSource<bool>();

            var dialog = new MessageBoxWithLinkAndButtonDialog(message, title, link, buttonText, tcs);

            this.ShowDialog(dialog);

            var result = tcs.Task;


            return result;
        }

        /// <summary>
        /// Completion can come from the dialog, which holds tcs, or from the close callback with
        /// the close argument. TrySetResult lets whichever runs first win, including a null when
        /// another dialog replaces this one.
        /// </summary>
        public Task<object> ShowActivationMessageBox(string title, string message)
        {
            var tcs = new TaskCompletionSource<object>();

            var dialog = new MessageBoxWithLicenceActivation(new WndLicenceActivationViewModel(), title, message, tcs);
            this.ShowDialog(dialog, onClosed: (o) => tcs.TrySetResult(o));

            return tcs.Task;
        }

        /// <summary>
        /// Expired licences get the activation box; otherwise an informational upgrade message is
        /// shown.
        /// </summary>
        public Task<object> ShowLicenceUpgradeMessage()
        {
            if (VideoAnalyserApplication.UserBaseManager.IsLicenceExpired)
            {
                return ShowActivationMessageBox("Upgrade licence", Labels.GetLabel("LicenceDialog_Label_EnterKeyText"));
            }

            return ShowOkMessageBox("Information", Labels.GetLabel("Messages_Info_UpgradeToProVersion"));
        }

        /// <summary>
        /// Uses a separate window rather than the overlay. If one is already visible it is only
        /// restored to normal state and the new view model is ignored; a view model of another type
        /// becomes null.
        /// </summary>
        public void ShowVideoExportProgressWindow(object viewModel = null)
        {
            if (this.VideoExportProgressDialogWindow != null && this.VideoExportProgressDialogWindow.IsVisible)
            {
                this.VideoExportProgressDialogWindow.WindowState = WindowState.Normal;
                return;
            }

            this.VideoExportProgressDialogWindow = new VideoExportProgressDialog(viewModel as VideoExportProgressDialogViewModel);
            this.VideoExportProgressDialogWindow.Show();
        }

        /// <summary>
        /// Null view models are ignored. The overlay is tinted translucent black behind the
        /// progress dialog, and CloseDialogCore removes the tint.
        /// </summary>
        public void ShowTrackingProgressDialog(TrackingProgressDialogViewModel viewModel)
        {
            if (viewModel is null)
            {
                return;
            }

            if (this._dialogContainer != null)
            {
                this._dialogContainer.Background = new SolidColorBrush(Color.Parse("#33000000"), 1);
            }

            var dialog = new Dialogs.TrackingProgress.TrackingProgressDialog(viewModel, Labels.GetLabel("Toolbar_ToolTracking_Tooltip"));

            this.ShowDialog(dialog);
        }

        /// <summary>
        /// Save picker for exported video built from the output list, which holds only mp4, with no
        /// default extension or overwrite prompt set; cancelling gives an empty string.
        /// </summary>
        public async Task<string> ShowVideoFilepathSelectionDialog(string title)
        {
            var result = string.Empty;

            var topLevel = TopLevel.GetTopLevel(this._viewHolder);
            var types = new List<FilePickerFileType>();
            var list = new List<string>();

            for (var i = 0; i < VideoOutputSupportedFormatList.Count; i++)
            {
                list.Add(string.Format("*.{0}", VideoOutputSupportedFormatList[i]));
            }

            types.Add(new FilePickerFileType("Video files")
            {
                Patterns = list
            });

            var selection = new FilePickerSaveOptions()
            {
                Title = title,
                FileTypeChoices = types
            };

            var files = await topLevel?.StorageProvider?.SaveFilePickerAsync(selection);

            if (files != null)
            {
                result = files.TryGetLocalPath() ?? string.Empty;
            }

            return result;
        }
    }
}

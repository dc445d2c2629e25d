/*
 * Implements IUpdaterUI with Avalonia windows built in code: a modal OK/Cancel confirmation and a
 * modal progress window with a cancel button. ConfirmAsync awaits its window and turns the button
 * pressed into a bool. The three Progress methods post their work to the UI thread, so the
 * download loop can call them from any thread. They share _progressDialog, which ProgressStart
 * sets and ProgressDone clears; updates arriving while it is null are dropped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;


namespace Once.VideoAnalyser.UI.Views.Autocam;

public class UpdateDialog : IUpdaterUI {
    private readonly Window _owner;
    /// <summary>
    /// Read and written only inside callbacks posted to the UI thread.
    /// </summary>
    private ProgressDialog _progressDialog;

    private class ProgressDialog :Window {
        private readonly Window _owner;
        private readonly ProgressBar _progressBar;
        /// <summary>
        /// Owned by the caller; this window only calls Cancel on it.
        /// </summary>
        private readonly CancellationTokenSource _downloadtCTS;

        public ProgressDialog(Window owner, string title, string message, CancellationTokenSource cts) {
            _owner = owner;
            Title = title;
            Width = 400;
            Height = 150;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            CanResize = false;

            _downloadtCTS = cts;

            var pnl = new StackPanel {
                Margin = new Thickness(20),
                Spacing = 15,
            };

            pnl.Children.Add(new TextBlock {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            pnl.Children.Add(_progressBar = new ProgressBar {
                Height = 30,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Foreground = Brush.Parse("#23D186"),
                ShowProgressText = true,
            });

            var cancelButton = new Button {
                Content = "Cancel",
                Width = 80,
                Background = Brush.Parse("#A6ABAE"),
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -5, 0, 10),
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            // Cancelling makes the download loop throw OperationCanceledException, so the caller
            // deletes the partial file; the window then closes itself.
            cancelButton.Click += (s, e) => {
                _downloadtCTS.Cancel();
                Close();
            };

            pnl.Children.Add(cancelButton);

            Content = pnl;
        }

        /// <summary>
        /// The value is expected in 0 to 100, matching the bar's Minimum and Maximum.
        /// </summary>
        public void UpdateProgress(int percent) {
            _progressBar.Value = percent;
        }
    }

    public UpdateDialog(Window owner) {
        _owner = owner;
    }

    /// <summary>
    /// Returns true only when OK is clicked; Cancel, or closing the window any other way, gives
    /// false.
    /// </summary>
    public async Task<bool> ConfirmAsync(string message, string title) {
        var dialog = new Window {
            Title = title,
            Width = 400,
            Height = 100,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };
        var pnl = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 15,
            Children =
            {
                new TextBlock
                {
                        Text    = message,
                        TextWrapping = TextWrapping.Wrap,
                        HorizontalAlignment = HorizontalAlignment.Center
                },
            new StackPanel
            {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 10,
                    Children =
                    {
                        new Button { Content = "Cancel",
                                    Width = 80,
                                    Background = Brush.Parse("#A6ABAE"),
                                    Foreground = Brushes.White,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    VerticalContentAlignment = VerticalAlignment.Center,
                                    Cursor = new Cursor(StandardCursorType.Hand)},
                        new Button { Content = "OK",
                                    Width = 80,
                                    Background = Brush.Parse("#23D186"),
                                    Foreground = Brushes.White,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    VerticalContentAlignment = VerticalAlignment.Center,
                            Cursor = new Cursor(StandardCursorType.Hand) }
                    }
                }
                }
        };

        dialog.Content = pnl;

        var tcs = new TaskCompletionSource<bool>();

        // Finds the buttons by position: the outer panel's second child is the horizontal row,
        // where index 0 is Cancel and index 1 is OK. Reordering the initializer swaps their
        // meaning.
        var buttons = ((StackPanel)((StackPanel)dialog.Content).Children[1]).Children;

        ((Button)buttons[0]).Click += (s, e) => {
            // Once a button sets the result, the TrySetResult after the dialog closes does
            // nothing.
            tcs.SetResult(false);
            dialog.Close();
        };

        ((Button)buttons[1]).Click += (s, e) => {
            tcs.SetResult(true);
            dialog.Close();
        };

        // Completes when the window closes, whether by a button or by the title bar.
        await dialog.ShowDialog(_owner);
        // Covers a close with no button pressed, so the awaited task below always finishes.
        tcs.TrySetResult(false);
        return await tcs.Task;
    }

    public void ProgressStart(string title, string message, CancellationTokenSource cts) {
        Dispatcher.UIThread.Post(() => {
            // ShowDialog is not awaited, so the posted callback returns while the window stays
            // open.
            _progressDialog = new UpdateDialog.ProgressDialog(_owner, title, message, cts);
            _progressDialog.ShowDialog(_owner);
        });
    }

    public void ProgressUpdate(int percent) {
        Dispatcher.UIThread.Post(() => {
            // The null check drops updates posted before the window exists or after ProgressDone.
            _progressDialog?.UpdateProgress(percent);
        });
    }
    public void ProgressDone() {
        Dispatcher.UIThread.Post(() => {
            // Cleared after closing so later posted updates find no window and are ignored.
            _progressDialog?.Close();
            _progressDialog = null;
        });
    }
}

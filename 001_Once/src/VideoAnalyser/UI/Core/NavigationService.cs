/*
 * Tracks the application's Avalonia windows in one list and routes open, show, hide and close
 * requests through it. Init must be called first with the main window, which becomes the owner,
 * the first tracked window and the container whose "viewContainer" control serves the view
 * navigation methods. Closing the owner is gated by CanClose, and both a blocked owner close and
 * the Closed event of each window opened here raise OnWindowClosing with a data context. Callers
 * identify windows by their GetHashCode value, which CloseWindow matches later. Video player
 * windows are kept apart, keyed by file path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Events;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Core
{
    public class NavigationService
    {
        /// <summary>
        /// Most recently opened window; after it closes this falls back to that window's Owner, or
        /// to null when the service has no owner.
        /// </summary>
        private Window? _currentWindow;
        /// <summary>
        /// Searched by data context type or by hash code; Init adds the owner and OpenWindow adds
        /// the rest.
        /// </summary>
        private readonly List<Window> windows = new();
        private Window? _container;
        /// <summary>
        /// One player window per path, so a repeated request brings the open window forward instead
        /// of opening another.
        /// </summary>
        private readonly Dictionary<string, Window> _videoPlayerWindows = new();

        private Window? Owner { get; set; }
        public bool IsClosing { get; set; }
        /// <summary>
        /// Read by Owner_Closing; while false, every attempt to close the main window is cancelled.
        /// </summary>
        public bool CanClose { get; set; }
        public bool NavigationCanceled { get; set; }

        /// <summary>
        /// A single handler slot, replaced rather than combined by
        /// AddCloseWindowEventRequestHandler.
        /// </summary>
        public EventHandler? OnWindowClosing;

        /// <summary>
        /// If container is not a Window, Owner, container and current window all stay null, nothing
        /// is tracked and the view methods do nothing.
        /// </summary>
        public void Init(object container)
        {
            Owner = container as Window;
            _container = container as Window;
            _currentWindow = Owner;

            if (Owner != null)
            {
                windows?.Add(Owner);
                Owner.Closing += Owner_Closing;
            }
        }

        /// <summary>
        /// While CanClose is false, listeners get the owner's DataContext and the close is
        /// cancelled; it proceeds only after CloseCurrentWindow or CloseMainWindow has set
        /// CanClose.
        /// </summary>
        private void Owner_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!CanClose)
            {
                var args = new CloseWindowEventArgs
                {
                    DataContext = Owner?.DataContext
                };
                OnWindowClosing?.Invoke(sender, args);
            }

            e.Cancel = !CanClose;
        }

        public void AddCloseWindowEventRequestHandler(EventHandler? e)
        {
            // Assignment drops any earlier handler, and passing null removes notification
            // entirely.
            OnWindowClosing = e;
        }

        public object GetCurrentWindow()
        {
            return _currentWindow;
        }

        /// <summary>
        /// The Closed subscription is what later removes w from the list and moves the current
        /// window back; the returned hash is the handle CloseWindow expects.
        /// </summary>
        public int OpenWindow(Window w)
        {
            windows?.Add(w);
            w.Show();
            _currentWindow = w;
            _currentWindow.Closed += CurrentWindow_Closed;

            return w.GetHashCode();
        }

        /// <summary>
        /// Matches on the exact runtime type of DataContext, so a subclass does not match. The
        /// first match in list order wins.
        /// </summary>
        public int ShowWindow(Type dataContext, string? windowTitle = null)
        {
            var win = windows?.FirstOrDefault(win => win?.DataContext?.GetType() == dataContext);

            if (win is not null)
            {
                // A hidden window with no platform implementation cannot be shown again, so it is
                // dropped and reported as not found (-1).
                if(!win.IsVisible && win.PlatformImpl == null)
                {
                    // practically the window is closed, because the platform resources are released
                    windows?.Remove(win);
                    return -1;
                }
                win?.Show();

                if (!string.IsNullOrEmpty(windowTitle))
                {
                    win!.Title = windowTitle;
                }

                return win.GetHashCode();
            }

            return -1;
        }

        /// <summary>
        /// An unknown hash does nothing; closing the owner this way is still subject to CanClose.
        /// </summary>
        public void CloseWindow(int windowHash)
        {
            var win = windows?.FirstOrDefault(win => win?.GetHashCode() == windowHash);

            if (win is not null)
            {
                win.Close();
            }
        }

        /// <summary>
        /// The window stays in the list, so ShowWindow can bring it back later.
        /// </summary>
        public void HideWindow(Type dataContext)
        {
            var win = windows?.FirstOrDefault(win => win?.DataContext?.GetType() == dataContext);

            if (win is not null)
            {
                win.Hide();
            }
        }

        private void CurrentWindow_Closed(object? sender, EventArgs e)
        {
            var w = sender as Window;
            if (w != null)
            {
                windows?.Remove(w);
            }

            // The reported DataContext is that of _currentWindow at this moment, which is the
            // closed window only if no other window was opened after it.
            var args = new CloseWindowEventArgs
            {
                DataContext = _currentWindow?.DataContext
            };
            OnWindowClosing?.Invoke(this, args);

            if (Owner != null)
            {
                // Yields null if the closed window had no Owner assigned.
                _currentWindow = w?.Owner as Window;
            }
            else
            {
                _currentWindow = null;
            }
        }

        public void OpenWndLicenceActivation(object viewModel)
        {
            var wnd = new UI.Windows.LicenceActivation.WindowLicenceActivation()
            {
                DataContext = viewModel
            };
            OpenWindow(wnd);
        }

        /// <summary>
        /// The window's PlayVideo callback is wired to this service, so videos it requests open
        /// through PlayVideo.
        /// </summary>
        public int OpenWndVikon(Dictionary<string, string> D)
        {
            var wnd = new Vikon.WndVikon(D)
            {
                PlayVideo = PlayVideo
            };

            return this.OpenWindow(wnd);
        }

        /// <summary>
        /// async void: callers cannot await it, so every exception is caught below and only logged.
        /// </summary>
        public async void PlayVideo(string path)
        {
            try
            {
                VideoAnalyserApplication.Log($"PlayVideo: {path}");

                // Reuse requires the stored window to still have platform resources and be
                // visible; otherwise a new window replaces the entry.
                if (_videoPlayerWindows.TryGetValue(path, out var existing) && existing.PlatformImpl != null && existing.IsVisible)
                {
                    existing.Activate();
                    if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                    return;
                }

                var W = new Window { Title = "Demo Nornevia Video Player", Background = Avalonia.Media.Brushes.Black, Width = 1280, Height = 720 };

                // Nothing here cancels it; it is disposed when the method returns.
                using var cts = new CancellationTokenSource();

                // The overload returns the live VideoPlayer alongside the
                // control, so it can be closed together with the window.
                var (control, player) = await Nornevia.Controls.VideoPlayerControl.ConstructVideoPlayerControlWithSlider(
                    path,
                    Console.WriteLine,
                    () => Avalonia.Threading.Dispatcher.UIThread.Post(() => W.Close()),
                    backgroundColor: "#00000000",
                    avoptions: new Dictionary<string, string>
                    {
                        { "protocol_whitelist", "file,crypto,data,http,https,srt,tcp,tls,async" }
                    },
                    cancellationToken: cts.Token,
                    enableHoverThumbnail: true,
                    configureSlider: null);

                // On failure W is never shown, and the message window takes its place.
                if (control == null || player == null)
                {
                    VideoAnalyserApplication.Log($"PlayVideo: could not open {path}");
                    // Replace the black void with something useful instead of just
                    // closing silently.
                    ShowErrorMessageWindow("Error", $"Could not open video:\n{System.IO.Path.GetFileName(path)}");
                    return;
                }

                W.Content = control;
                W.Title = System.IO.Path.GetFileName(path);

                // Close the player when the window is closed.
                W.Closed += (_, __) =>
                {
                    player.Close();
                    _videoPlayerWindows.Remove(path);
                };

                // The indexer overwrites any stale entry left for this path.
                _videoPlayerWindows[path] = W;
                W.Show();
            }
            catch (Exception ex)
            {
                VideoAnalyserApplication.Log($"PlayVideo error: {ex}");
            }
        }

        /// <summary>
        /// A fixed-size, centred window with no owner; it is not added to the tracked list.
        /// </summary>
        private static void ShowErrorMessageWindow(string title, string text)
        {
            var win = new Window
            {
                Title = title,
                Width = 360,
                Height = 130,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#252628")),
                Content = new Avalonia.Controls.TextBlock
                {
                    Text = text,
                    Foreground = Avalonia.Media.Brushes.White,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(16)
                }
            };
            win.Show();
        }

        public int OpenActivateLicenceWindow(object viewModel)
        {
            var wnd = new UI.Windows.LicenceActivation.WindowLicenceActivation
            {
                DataContext = viewModel
            };

            return this.OpenWindow(wnd);
        }

        public void CloseCurrentWindow()
        {
            // CanClose is raised only around Close, so an owner being current can close, and later
            // attempts are gated again.
            CanClose = true;

            _currentWindow?.Close();
            CanClose = false;
        }

        public void CloseMainWindow()
        {
            // Kills the helper processes before the owner closes; CanClose is then left set.
            StopAllProcesses();

            CanClose = true;
            Owner?.Close();
        }

        public void SetMainWindowTitle(string title)
        {
            if (Owner != null)
            {
                Owner.Title = title;
                // Requests a redraw so the new title is rendered.
                Owner.InvalidateVisual();

            }
        }

        #region Xtream navigation (by name)
        /// <summary>
        /// Looks up "viewContainer" on each call; the request is logged remotely even when no
        /// container control is found, and then nothing is shown.
        /// </summary>
        public void ShowView(string viewName, object? parameters = null)
        {
            var viewContainer = _container?.FindControl<ViewNavigationControl>("viewContainer");
            VideoAnalyserApplication.LogToRemote("NavigationService.ShowView", viewName);

            viewContainer?.ShowView(viewName, parameters);
        }

        /// <summary>
        /// Parameters are passed through to the container's GoBack.
        /// </summary>
        public void GoBack(object? parameters = null)
        {
            var viewContainer = _container?.FindControl<ViewNavigationControl>("viewContainer");
            VideoAnalyserApplication.LogToRemote("NavigationService.GoBack", string.Empty);

            viewContainer?.GoBack(parameters);
        }
        #endregion

        /// <summary>
        /// Returns quietly when Init received no window or the control is missing.
        /// </summary>
        public void RefreshView()
        {
            if (_container == null) return;
            var viewContainer = _container.FindControl<ViewNavigationControl>("viewContainer");
            viewContainer?.RefreshView();
        }

        /// <summary>
        /// Null when there is no container or no "viewContainer" control.
        /// </summary>
        public string? GetCurrentView()
        {
            if (_container == null) return null;
            var viewContainer = _container.FindControl<ViewNavigationControl>("viewContainer");
            return viewContainer?.CurrentView;
        }

        /// <summary>
        /// Returns whatever view model the container control reports for its current view, or null
        /// without a container.
        /// </summary>
        public object? GetViewModelBase()
        {
            if (_container == null) return null;
            var viewContainer = _container.FindControl<ViewNavigationControl>("viewContainer");
            return viewContainer?.GetCurrentViewModel();
        }

        /// <summary>
        /// Kills every process on the machine with any of the three names, not only ones started
        /// here; per-process errors are swallowed so one failure does not stop the rest.
        /// </summary>
        public void StopAllProcesses()
        {
            Console.WriteLine("* violently killing all the (hopefully) hanging processes ...");

            foreach (var p in System.Diagnostics.Process.GetProcessesByName("ffmpeg"))
            {
                try { p.Kill(); } catch (Exception) { }
            }

            foreach (var p in System.Diagnostics.Process.GetProcessesByName("ffmpeg_x86_64"))
            {
                try { p.Kill(); } catch (Exception) { }
            }

            foreach (var p in System.Diagnostics.Process.GetProcessesByName("ffmpeg_arm64"))
            {
                try { p.Kill(); } catch (Exception) { }
            }
        }
    }
}

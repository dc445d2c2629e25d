/*
 * Keeps the draw view in step with its view model and drives a hover video preview. On activation,
 * the nested state caches sorted actions and hooks the playlist collection, then reruns those
 * steps whenever FilteredActions or ActionPlaylists is replaced, with the subscriptions owned by
 * the caller's disposable. The splitter handlers share a drag flag. StartHoverVideo opens one
 * preview player at a time and reads its frames on a background loop until cancelled or stopped.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.Infrastructure.Resources;
using Nornevia;
using ReactiveUI.Binding.ObservableForProperty;

namespace Once.VideoAnalyser.UI.Views.Draw
{
    public partial class DrawView : UserControl
    {
        private sealed partial class ActivationState
        {
            internal void WirePropertyChanged()
            {
                // Runs before the null check, so playlist items are wired even when
                // ActionPlaylists is null.
                WirePlaylistItems();
                if (vm.ActionPlaylists == null)
                    return;

                // Removing before adding keeps a single handler when this reruns on the same
                // collection.
                vm.ActionPlaylists.CollectionChanged -= OnActionPlaylistsChanged;
                vm.ActionPlaylists.CollectionChanged += OnActionPlaylistsChanged;
            }

            internal void Activate(CompositeDisposable subscriptions)
            {
                CacheSortedActions();
                WirePropertyChanged();

                // Écoute les changements de FilteredActions et ActionPlaylists
                subscriptions.Add(vm.ObservableForProperty(x => x.FilteredActions)
                    .Subscribe(_ => CacheSortedActions()));

                subscriptions.Add(vm.ObservableForProperty(x => x.ActionPlaylists)
                    .Subscribe(_ => WirePropertyChanged()));
            }

            internal void OnPlaylistHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
            {
                // Marks the press handled before running the command; if the command is null,
                // nothing executes.
                e.Handled = true;
                vm.CreateNewPlaylistCommand?.Execute(null);
            }

            internal void UpdateSplitterColor()
            {
                // The drag flag keeps the highlight while dragging even after the pointer leaves;
                // the splitter is transparent only when neither holds.
                IBrush background = splitter.IsPointerOver || splitterDragged ? GreenDarkColor : Brushes.Transparent;
                splitter.Background = background;
            }

            internal void OnSplitterPointerEntered(object? sender, PointerEventArgs e)
            {
                UpdateSplitterColor();
            }

            internal void OnSplitterPointerExited(object? sender, PointerEventArgs e)
            {
                UpdateSplitterColor();
            }

            internal void OnSplitterDragStarted(object? sender, VectorEventArgs e)
            {
                splitterDragged = true;
                UpdateSplitterColor();
            }

            internal void OnSplitterDragCompleted(object? sender, VectorEventArgs e)
            {
                splitterDragged = false;
                UpdateSplitterColor();
            }
        }

        private async void StartHoverVideo(string videoFilePath)
        {
            // Only one hover player at a time: an existing player or an empty path makes this a
            // no-op.
            if (_hoverPlayer != null || string.IsNullOrEmpty(videoFilePath))
                return;

            _hoverCts = new CancellationTokenSource();
            // A local copy lets the read loop keep its own token even if _hoverCts is later
            // replaced.
            var cts = _hoverCts;

            var hoverPlayer = new Nornevia.VideoPlayer();
            _hoverPlayer = hoverPlayer;
            _hoverPlayerVideoPath = videoFilePath;
            var ok = await hoverPlayer.Open(videoFilePath, null, null, (HoverPreviewMaxHeight, HoverPreviewMaxWidth), message => Console.WriteLine($"[HoverPlayer] {message}"), ResourceManager.ResolvePathIfLink);

            // vérifier aussi qu'on est toujours sur le même player que le demandeur
            if (!ok || !ReferenceEquals(_hoverPlayer, hoverPlayer))
            {
                hoverPlayer.Close();
                // During the await, another call may have replaced _hoverPlayer, so the fields are
                // cleared only if they still refer to this player.
                if (ReferenceEquals(_hoverPlayer, hoverPlayer))
                {
                    _hoverPlayer = null;
                    _hoverPlayerVideoPath = null;
                }
                return;
            }

            _hoverStopped = false;
            hoverPlayer.OnNewFrame += t => OnHoverFrame(hoverPlayer, t);

            _ = Task.Run(async () =>
            {
                // The loop ends on cancellation, when _hoverStopped is set, or at the first read
                // exception.
                while (!cts.IsCancellationRequested && !_hoverStopped)
                {
                    try
                    {
                        await hoverPlayer.ReadFrameAsync();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[HoverPlayer] {ex.Message}");
                        break;
                    }

                    // 1000 / 33 gives about 30 reads per second; Thread.Sleep blocks a pool thread
                    // rather than yielding it.
                    Thread.Sleep(33); // ~30 FPS
                }
            }, cts.Token);
        }
    }
}

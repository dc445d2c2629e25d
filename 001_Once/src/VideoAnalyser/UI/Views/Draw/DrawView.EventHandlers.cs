/*
 * Handles user input on the drawing view: drag-and-drop onto playlists, keyboard shortcuts,
 * seek-bar scrubbing and hover previews, sidebar splitter feedback, modal dismissal, context-menu
 * state and the presentation window. A drop either imports external files as new video actions
 * inserted into a playlist, or passes an in-process dragged video action or playlist to the view
 * model's move and copy methods. Attaching to the visual tree starts the autosave timer, listens
 * to the host window and builds view-model subscriptions once, and detaching undoes these so the
 * next attach starts fresh. The seek-bar and hover-player methods share hover fields guarded by
 * _hoverLock, and both key handlers read the same keyBindings list.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;

namespace Once.VideoAnalyser.UI.Views.Draw
{
    public partial class DrawView : UserControl
    {
        // Custom DataFormat for action playlist drag-and-drop between panels
        private static readonly DataFormat<ActionPlaylistViewModel> PlaylistDragFormat =
            DataFormat.CreateInProcessFormat<ActionPlaylistViewModel>("once.video-analyser.action-playlist");

        // Custom DataFormat for video action drag-and-drop from VideoPlaylist to ActionPlaylists
        private static readonly DataFormat<VideoActionViewModel> VideoActionDragFormat =
            DataFormat.CreateInProcessFormat<VideoActionViewModel>("once.video-analyser.video-action");

        #region Drop On Playlist

        /// <summary>
        /// The target is the DataContext of the control the drop landed on, matched by its type's
        /// simple name against the two view-model types. File drops are checked first and that
        /// branch returns on every path, so the in-process formats are read only when the transfer
        /// carries no files.
        /// </summary>
        private async void DropOnPlaylist(object sender, DragEventArgs e)
        {
            // Cleared before any check so the indicator disappears even when one of the early
            // returns below rejects the drop.
            ClearDropIndicator();
            var dropTarget = e.Source as Control;
            if (dropTarget == null || dropTarget.DataContext == null)
                return;

            // GetType gives the runtime type, so a DataContext whose class has a different simple
            // name matches neither branch and the drop is ignored.
            var targetType = (e.Source as Control)!.DataContext!.GetType();
            var vm = this.DataContext as DrawViewModel;

            // External file drop (from Finder/Explorer)
            var items = e.DataTransfer.TryGetFiles();
            // A non-null result means the drag carries files from outside the app.
            if (items is not null)
            {
                ActionPlaylistViewModel? targetPlaylist = null;
                // Stays null for a drop on the playlist itself and is set only for a drop onto a
                // video action row.
                int? insertIndex = null;

                if (targetType.Name == nameof(ActionPlaylistViewModel))
                {
                    // Drop on a playlist name → append to end
                    targetPlaylist = dropTarget.DataContext as ActionPlaylistViewModel;
                }
                else if (targetType.Name == nameof(VideoActionViewModel))
                {
                    // Dropping onto a video action row → insert right after it
                    var targetVideoAction = dropTarget.DataContext as VideoActionViewModel;
                    var targetDbPlaylist = targetVideoAction!.DBVideoAction.Playlist;
                    if (targetDbPlaylist == null) return;

                    // Finds the view model wrapping the row's database playlist; if none matches,
                    // targetPlaylist stays null and the check below drops the request.
                    targetPlaylist = vm!.ActionPlaylists.FirstOrDefault(a => a.DBPlaylist == targetDbPlaylist);
                    // Example: dropping on the row at index 2 gives insertIndex 3; a row not found
                    // in Actions gives IndexOf -1, so insertIndex becomes 0.
                    if (targetPlaylist != null)
                        insertIndex = targetPlaylist.Actions.IndexOf(targetVideoAction) + 1; // position after target video action
                }

                if (targetPlaylist == null)
                    return; // Clips can only be dropped on playlists or video actions, not on UI chrome.

                // Files with no local path, where TryGetLocalPath yields null or empty, are left
                // out, so the array may be empty.
                var paths = items
                    .Select(f => f.TryGetLocalPath())
                    .Where(path => !string.IsNullOrEmpty(path))
                    .ToArray();

                // Awaited before any insertion; the view model decides which paths become video
                // actions.
                var createdActions = await vm!.CreateVideoActionsFromPathsAsync(paths);
                if (createdActions == null || createdActions.Count == 0)
                    return; // No valid video files were imported, so don't attempt to insert clip copies.

                // With insertIndex 3 and three created actions, they land at 3, 4 and 5 in the
                // order the view model returned them; with a null index each is passed null.
                foreach (var item in createdActions)
                {
                    targetPlaylist.AddVideoActionToPlaylist(item, false, insertIndex);
                    if (insertIndex.HasValue)
                        insertIndex = insertIndex + 1; // keep following items in order
                }
                // Saved once after all insertions rather than per item, then the event is marked
                // handled.
                vm.SaveChanges();
                e.Handled = true;
                return;
            }

            // In-process drag of a video action or a playlist
            VideoActionViewModel? dragVA = e.DataTransfer.TryGetValue(VideoActionDragFormat);
            // TryGetValue yields null when the transfer lacks that format, so at most one of the
            // two branches below runs per drop.
            ActionPlaylistViewModel? dragPL = e.DataTransfer.TryGetValue(PlaylistDragFormat);
            if (dragVA == null && dragPL == null)
                return;

            // A dragged video action wins if both formats are somehow present.
            if (dragVA != null)
            {
                if (targetType.Name == nameof(VideoActionViewModel) ||
                    targetType.Name == nameof(ActionPlaylistViewModel))
                {
                    var dropTargetVM = dropTarget.DataContext;
                    // A clip that already belongs to a playlist is moved; any other video action
                    // is copied, and the view model receives the row or playlist the drop landed
                    // on.
                    if (DrawViewModel.IsPlaylistClip(dragVA))
                        vm!.MovePlaylistItem(dragVA, dropTargetVM);
                    else
                        vm!.CopyActionToPlaylist(dragVA, dropTargetVM);
                }
                else
                {
                    return; // Dropping on the UI chrome: a video action only knows how to copy into a playlist. No-op.
                }
            }
            else if (dragPL != null)
            {
                // Resolved to a playlist view model whether the drop landed on a playlist name or
                // on one of its rows.
                ActionPlaylistViewModel? targetPL;
                if (targetType.Name == nameof(VideoActionViewModel))
                {
                    // Dropped onto a video action row: the target is the playlist that action belongs to
                    var targetVideoAction = dropTarget.DataContext as VideoActionViewModel;
                    var targetDbPlaylist = targetVideoAction!.DBVideoAction.Playlist;
                    if (targetDbPlaylist == null) return;
                    // FirstOrDefault returns null when no playlist matches, and the drop is then
                    // ignored by the null check below.
                    targetPL = vm!.ActionPlaylists.FirstOrDefault(a => a.DBPlaylist == targetDbPlaylist);
                    if (targetPL == null) return;
                }
                else if (targetType.Name == nameof(ActionPlaylistViewModel))
                {
                    targetPL = dropTarget.DataContext as ActionPlaylistViewModel;
                }
                else
                {
                    return;
                }
                // Unlike the file branch, this path neither saves nor sets Handled here.
                vm!.MovePlaylist(dragPL, targetPL);
            }
        }

        #endregion

        #region SHIM

        /// <summary>
        /// Forwards the Initialized event to DrawView_Initialized.
        /// </summary>
        private void OnViewInitialized(object a,System.EventArgs b)
    {
        
            this.DrawView_Initialized();
    }

        /// <summary>
        /// Base is called first, then the timer, window listener and subscriptions are set up in
        /// that order.
        /// </summary>
        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            autosaveTimer.Start();
            // GetTopLevel yields something other than a Window, or null, when the view is not
            // hosted in a window; then no window listener is added.
            _window = Avalonia.Controls.TopLevel.GetTopLevel(this) as Avalonia.Controls.Window;
            if (_window != null)
                _window.PropertyChanged += Window_PropertyChanged;
            // The null check stops a second attach without a detach from subscribing twice; the
            // callback fills the fresh container that detach later disposes.
            if (viewModelSubscriptions == null && subscribeToViewModel != null)
            {
                viewModelSubscriptions = new();
                subscribeToViewModel(viewModelSubscriptions);
            }
        }

        /// <summary>
        /// Mirrors the attach steps; nulling _window and viewModelSubscriptions lets the next
        /// attach re-hook the window and rerun the subscription callback.
        /// </summary>
        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            autosaveTimer.Stop();
            if (_window != null)
                _window.PropertyChanged -= Window_PropertyChanged;
            _window = null;
            viewModelSubscriptions?.Dispose();
            viewModelSubscriptions = null;
        }

        private void Window_PropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
        {
            // Every window property change arrives here; only a WindowState change, such as
            // minimising or maximising, closes open modals.
            if (e.Property != Avalonia.Controls.Window.WindowStateProperty)
                return;
            // The ?? 0 treats a missing view model or modal container as having no children.
            if (((DataContext as DrawViewModel)?.ModalContainer?.Children.Count ?? 0) > 0)
                (DataContext as DrawViewModel)?.CloseAnyModalDialogIfOpened();
        }
        private void OnViewTapped(object s,Avalonia.Input.TappedEventArgs e)
    {
        
            // A tap anywhere in the view closes any open modal and then hides the extra options
            // panel.
            if (((DataContext as DrawViewModel)?.ModalContainer?.Children.Count ?? 0) > 0)
                (DataContext as DrawViewModel)?.CloseAnyModalDialogIfOpened();
            if (DataContext != null)
            {
                DrawViewModel? dci = DataContext as DrawViewModel;
                if (dci != null && dci.ShowExtraOptions == true)
                {
                    dci.ShowExtraOptions = false;
                }
            }
    }
        public void ActionContextMenuOpened(object sender, RoutedEventArgs e)
        {
            // Reads the DataContext of the sender's Parent, not of the sender, and flags the video
            // action while its menu is open; ActionContextMenuClosed clears the same flag.
            if (sender is Avalonia.Controls.Control)
            {
                Avalonia.Controls.Control? control = sender as Avalonia.Controls.Control;

                object? dc = sender is Avalonia.Controls.Control ? (sender as Avalonia.Controls.Control)!.Parent?.DataContext : null;
                if (dc != null && dc is VideoActionViewModel)
                {
                    VideoActionViewModel? dci = dc as VideoActionViewModel;

                    if (dc is VideoActionViewModel actionViewModel)
                        actionViewModel.ContextMenuOpened = true;
                }
            }
        }

        public void ActionContextMenuClosed(object sender, RoutedEventArgs e)
        {
            // Counterpart of ActionContextMenuOpened, resetting the flag on the same parent
            // DataContext.
            if (sender is Avalonia.Controls.Control)
            {
                Avalonia.Controls.Control? control = sender as Avalonia.Controls.Control;

                var dc = sender is Avalonia.Controls.Control ? (sender as Avalonia.Controls.Control)!.Parent?.DataContext : null;
                if (dc != null && dc is VideoActionViewModel)
                {
                    VideoActionViewModel? dci = dc as VideoActionViewModel;

                    if (dc is VideoActionViewModel actionViewModel)
                        actionViewModel.ContextMenuOpened = false;
                }
            }
        }

        #endregion

        // Scoped keyboard shortcuts that stop working when a text field has keyboard focus.
        private void OnKeyDownEvent(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            // Skips keys already consumed elsewhere, including by OnActionShortcutTunnel.
            if (e.Handled)
                return;
            if (e.Source is TextBox)
                return;

            // Left and Right step the canvas selection, but only when no modifiers are held.
            if ((e.Key == Avalonia.Input.Key.Left || e.Key == Avalonia.Input.Key.Right)
                && e.KeyModifiers == Avalonia.Input.KeyModifiers.None
                && keyBindings.Count > 0)
            {
                var drawVM = this.DataContext as DrawViewModel;
                if (drawVM?.DCC != null)
                {
                    // Left steps by -1 and Right by +1; if StepSelection returns false, the key
                    // falls through to the bindings below.
                    if (drawVM.DCC.StepSelection(e.Key == Avalonia.Input.Key.Left ? -1 : 1))
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Bindings are tried in list order.
            foreach (var binding in keyBindings)
            {
                // Handled is re-checked each iteration: an earlier binding we executed may have set it.
                if (!binding.Gesture.Matches(e) || !binding.Command.CanExecute(binding.CommandParameter) || e.Handled)
                    continue;

                // Mark the key as handled before running the command.
                e.Handled = true;
                // Since Handled is set before Execute, only the first binding that matches and can
                // execute runs; later ones fail the Handled check.
                binding.Command.Execute(binding.CommandParameter);
            }
        }

        // Runs only the previous/next playlist action shortcuts, before a focused child handles the key.
        private void OnActionShortcutTunnel(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            // Same focus guard as OnKeyDownEvent.
            if (e.Handled || e.Source is TextBox)
                return;

            // Without a DrawViewModel the commands cannot be compared, so the key is left for the
            // bubbling handler.
            var drawVM = this.DataContext as DrawViewModel;
            if (drawVM == null)
                return;
            // Only the play-previous and play-next commands are considered here; all other
            // bindings are left to OnKeyDownEvent.
            foreach (var binding in keyBindings)
            {
                if (binding.Command == null ||
                    (binding.Command != drawVM.PlaylistPlayPreviousActionCommand &&
                     binding.Command != drawVM.PlaylistPlayNextActionCommand))
                    continue;

                // Mark Handled before Execute, as in OnKeyDownEvent.
                if (binding.Gesture.Matches(e))
                {
                    // The first matching gesture consumes the key even when its command cannot
                    // execute, so the focused child never receives it.
                    e.Handled = true;
                    if (binding.Command.CanExecute(binding.CommandParameter))
                        binding.Command.Execute(binding.CommandParameter);
                    return;
                }
            }
        }

        
        private void SidebarSplitter_PointerEntered(object s, Avalonia.Input.PointerEventArgs e)
    {
        // Entering or leaving the splitter only refreshes its look; drag state is unchanged.
        UpdateSidebarSplitter();
    }

        private void SidebarSplitter_PointerExited(object s, Avalonia.Input.PointerEventArgs e)
    {
        UpdateSidebarSplitter();
    }

        private void SidebarSplitter_DragStarted(object s, Avalonia.Input.VectorEventArgs e)
    {
        // The flag is set before the refresh so UpdateSidebarSplitter sees the drag as active.
        isSidebarSplitterActive = true;
        UpdateSidebarSplitter();
    }

        private void SidebarSplitter_DragCompleted(object s, Avalonia.Input.VectorEventArgs e)
    {
        // Cleared before the refresh so the splitter returns to its idle look.
        isSidebarSplitterActive = false;
        UpdateSidebarSplitter();
    }

        /// <summary>
        /// Marks that a seek began on the bar and clears any hover preview.
        /// </summary>
        private void OnSeekBarSeekStarted()
        {
            canvasControl?.PlayerSliderSeek(false);
            seekBarLineSeek = true;
            // The hover fields are changed under _hoverLock, as in OnSeekBarHover and
            // CleanupHoverPlayer.
            using (_hoverLock.EnterScope())
            {
                _hoverBitmap = null;
                _hoverFraction = null;
            }
            canvasControl?.ClearHoverThumbnail();
        }

        private void OnSeekBarSeekCompleted()
        {
            canvasControl?.PlayerSliderSeek(false);
            // Only a seek begun in OnSeekBarSeekStarted is followed up; resetting the flag makes a
            // repeated completion a no-op.
            if (!seekBarLineSeek)
                return;
            
            seekBarLineSeek = false;

            // Copied to a local so the null check and the calls below use the same instance.
            var dcc = canvasControl;
            if (dcc == null)
                return;
            
            var doc = dcc.DocumentNew().Item2;
            var clip = VideoPlayerSliderControl.LastRequestedTime;
            
            // If the last requested time lands on a pause in the current document, the playhead is
            // snapped to that pause's Video time; otherwise it stays where the slider left it.
            var pause = BasicTimelineOverlay.SeekLandingPause(doc, clip);
            if (pause != null)
            {
                dcc.PlayheadSeek(new TimelineTime(pause.Video, 0), false);
            }
        }

        /// <summary>
        /// Drives the hover preview: a missing, empty or nonexistent video path does nothing.
        /// </summary>
        private void OnSeekBarHover(double? time, PointerEventArgs pointerEventArgs)
        {
            string? videoPath = (this.DataContext as DrawViewModel)?.CurrentVideoAction?.VideoFilepath;

            if (videoPath is not { Length: > 0 } || !System.IO.File.Exists(videoPath))
                return;

            // The hover player is created lazily and rebuilt when the current video path changes;
            // the comparison is ordinal, so a path differing only in letter case counts as a new
            // video.
            if (_hoverPlayer == null)
            {
                StartHoverVideo(videoPath);
            }
            else if (!string.Equals(_hoverPlayerVideoPath, videoPath, StringComparison.Ordinal))
            {
                CleanupHoverPlayer();
                StartHoverVideo(videoPath);
            }

            using (_hoverLock.EnterScope())
            {
                // With a hover time, the pointer's X position relative to canvasControl is stored
                // in _hoverFraction, and the hover player is queued to seek to that time and
                // continue.
                if (time is { } t && _hoverPlayer != null)
                {
                    var duration = VideoPlayerSliderControl.Duration;
                    var minTime = VideoPlayerSliderControl.MinTime;
                    _hoverFraction = (float)pointerEventArgs.GetPosition(canvasControl).X;
                    _hoverPlayer.QueueMessages(
                    [
                        new Nornevia.VideoPlayerMessage_Seek { Time = t },
                        new Nornevia.VideoPlayerMessage_Continue()
                    ]);
                }
                else
                {
                    // A null time, meaning the pointer left the bar, clears the stored preview.
                    _hoverBitmap = null;
                    _hoverFraction = null;
                }

                // Passes the currently stored bitmap and position, so a null time clears the
                // thumbnail.
                canvasControl?.SetHoverThumbnail(_hoverBitmap, _hoverFraction);
            }
        }

        private void OnSeekBarPointerWheel(object a, Avalonia.Input.PointerWheelEventArgs b)
        {
            // Wheel scrolling on the bar makes the same PlayerSliderSeek(false) call as the seek
            // start and completion handlers.
            canvasControl?.PlayerSliderSeek(false);
        }
        
        #region Experiments

        private void NotesButton_PointerPressed(object s, Avalonia.Input.PointerPressedEventArgs e)
    {
        
            // Handled stops ancestors from also processing the press before the popup is toggled.
            e.Handled = true;
            notesPopup.IsOpen = !notesPopup.IsOpen;
    }

        // Lazy-init for the presentation window: constructed on first click, then shown (or
        // focused if already visible) on every subsequent click. It mirrors the main canvas.
        private void PresentationWindowButton_PointerPressed(object s, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Ignores presses routed from any control other than the presentation button.
        if (s != PresentationWindowButton) return;

            var vm = this.DataContext;
            var dataContext = vm as DrawViewModel;
            if (dataContext == null)
            {
                return;
            }
            var dcc = dataContext.DCC;
            // The frame's width and height size the presentation window, so nothing happens until
            // a video frame exists.
            if (dcc?.VideoFrameAsSkia == null)
            {
                return;
            }
            // Lazy-init on first click: subscribe to the window's Closed so we can drop the
            // cached reference. Without this, a user closing the window would leave us with a
            // dead-but-not-null reference, and the next click would call Activate() on a window
            // that's no longer alive.
            if (dataContext.PresentationWindow == null)
            {
                dataContext.PresentationWindow = new Once.CoachBoard.UI.PresentationWindow("Once.VideoAnalyser / Presentation");
                dataContext.PresentationWindow.SetRenderingStuff(
                    canvas => dcc.RenderToCanvas(canvas),
                    dcc.VideoFrameAsSkia.Width,
                    dcc.VideoFrameAsSkia.Height);

                // Key presses in the presentation window go to the same shortcut handler.
                dataContext.PresentationWindow.AddHandler(
                    Avalonia.Input.InputElement.KeyDownEvent,
                    OnKeyDownEvent,
                    Avalonia.Interactivity.RoutingStrategies.Bubble);

                // Capture this specific window in the closed handler — otherwise a late Closed event
                // from a window we already discarded would clobber the current PresentationWindow reference.
                var presentationWindow = dataContext.PresentationWindow;
                presentationWindow.Closed += (sender, args) =>
                {
                    presentationWindow.RemoveHandler(
                        Avalonia.Input.InputElement.KeyDownEvent,
                        OnKeyDownEvent);
                    if (ReferenceEquals(dataContext.PresentationWindow, presentationWindow))
                        dataContext.PresentationWindow = null;
                };
            }
            // Reapplied on every click so the window uses the current frame's width and height.
            dataContext.PresentationWindow.SetRenderingStuff(
                canvas => dcc.RenderToCanvas(canvas),
                dcc.VideoFrameAsSkia.Width,
                dcc.VideoFrameAsSkia.Height);
            // A visible window is brought to the front; a hidden or new one is shown.
            if (dataContext.PresentationWindow.IsVisible)
                dataContext.PresentationWindow.Activate();
            else
                dataContext.PresentationWindow.Show();
    }

        #endregion

        #region Button Styling

        // Dark background in every state; white text when selected, grey otherwise, and white on hover and press.
        internal static void ApplyButtonStyle(Button button, bool selected)
        {
            button.Background = GreyDarkColor;
            button.Foreground = selected ? Avalonia.Media.Brushes.White : GreyLightColor;
            // The chained assignment gives both keys the same brush; these per-button resources
            // override the theme's pointer-over and pressed brushes for this button only.
            button.Resources["ButtonBackgroundPointerOver"] =
            button.Resources["ButtonBackgroundPressed"] = GreyDarkColor;
            button.Resources["ButtonForegroundPointerOver"] =
            button.Resources["ButtonForegroundPressed"] = Avalonia.Media.Brushes.White;
        }

        #endregion
        /// <summary>
        /// Colours the notes-button icon green while checked and grey light while unchecked.
        /// </summary>
        private void UpdateNotesButtonIcon(bool? isChecked)
        {
            // A null state leaves the icon unchanged.
            if (isChecked.HasValue)
            {
                notesControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(
                    isChecked.Value ? "OnceColor-Green" : "OnceColor-GreyLight");
            }
        }

        private sealed record SubmenuItem(string Title, bool IsEnabled, System.Action Run);

        #region Hover Player

        /// <summary>
        /// Tears down the hover player and resets every hover field so OnSeekBarHover starts a new
        /// player on its next call.
        /// </summary>
        private void CleanupHoverPlayer()
        {
            var player = _hoverPlayer;
            // The field is cleared before closing, so the player is reached only through the local
            // from here on.
            _hoverPlayer = null;
            _hoverPlayerVideoPath = null;
            _hoverCts?.Cancel();
            _hoverCts?.Dispose();
            _hoverCts = null;
            using (_hoverLock.EnterScope())
            {
                // Set under the same lock that guards the bitmap and position fields.
                _hoverStopped = true;
                _hoverBitmap = null;
                _hoverFraction = null;
            }
            if (player is { })
            {
                // The frame callback is detached before Close so the closing player no longer
                // reports frames to this view.
                player.OnNewFrame = null;
                player.Close();
            }
        }

        #endregion
    }
}

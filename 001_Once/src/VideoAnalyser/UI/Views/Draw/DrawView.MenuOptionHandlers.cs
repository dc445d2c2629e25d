/*
 * Small nested handler classes of DrawView, each holding the controls and state that one part of
 * the view's UI needs, so that event handlers are instance methods instead of closures. Menu
 * options highlight on hover and run a command on press. Submenu options rebuild their popup items
 * from a callback on each open and close the popup through a posted hover check. Playlist rows
 * turn a left press followed by movement into a drag, and action group nodes accept file drops and
 * action moves. Note size changes are saved after a timer delay, and hover preview frames are
 * copied into a shared bitmap under a lock before a redraw is posted.
 */
using System.Reactive.Disposables;
using System.Globalization;
using System.Timers;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Presenters;
using Avalonia.Skia;
using global::Avalonia.Interactivity;
using global::Avalonia.Threading;
using Nornevia;
using SkiaSharp;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Infrastructure.Statistics;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Hud;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views;
using Dispatcher = Avalonia.Threading.Dispatcher;

namespace Once.VideoAnalyser.UI.Views.Draw
{
	public partial class DrawView : UserControl
    {
        private sealed partial class MenuOptionHandlers
        {
            /// <summary>
            /// Undoes the hover highlight. The label brush comes from application resources, so the
            /// foreground becomes null if there is no current application or the resource is not a
            /// SolidColorBrush.
            /// </summary>
            internal void OnPointerExited(object s, PointerEventArgs e)
            {
                border.Background = Brushes.Transparent;
                optionLabel.Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush;
                optionIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
            }

            internal void OnPointerPressed(object s, PointerPressedEventArgs e)
            {
                // Marking the press handled stops it from bubbling to parent controls. A null
                // command, or one whose CanExecute is false for the stored parameter, makes the
                // press do nothing more.
                e.Handled = true;
                if (command != null && command.CanExecute(commandParameter))
                {
                    command.Execute(commandParameter);
                }
            }
        }

        /// <summary>
        /// Holds the state of one menu option that may open a popup of SubmenuItems; the creator
        /// fills in the public fields before wiring the handlers.
        /// </summary>
        private sealed class SubmenuOptionHandlers
        {
            /// <summary>
            /// Null means the option is treated as having a submenu (see HasSubmenu).
            /// </summary>
            public Func<bool> hasSubmenu;
            public string icon;
            public IBrush highlightColor;
            public Popup subMenuPopup;
            public StackPanel subMenuItems;
            /// <summary>
            /// Called on every open, so the popup always shows the current list rather than a
            /// cached one.
            /// </summary>
            public Func<IReadOnlyList<SubmenuItem>> items;
            public Border border;
            public LabelControl optionLabel;
            public ImageControl optionIcon;
            public Avalonia.Controls.Shapes.Path chevron;
            public Border subMenuBorder;
            /// <summary>
            /// Runs on press only when HasSubmenu is false.
            /// </summary>
            public Action direct;

            internal bool HasSubmenu()
            {
                // An unset callback defaults to true, so the option then always behaves as a
                // submenu opener.
                return hasSubmenu?.Invoke() ?? true;
            }

            /// <summary>
            /// Builds one popup row with a 36-pixel icon column and a label column. A disabled item
            /// is drawn at 40% opacity with the default cursor and returned before any handler is
            /// attached, so it neither highlights nor runs.
            /// </summary>
            internal Border CreateSubmenuItem(SubmenuItem item)
            {
                // The per-row handler object keeps a reference to this option so that a press can
                // close the shared popup.
                var handlers = new SubmenuItemHandlers { parent = this, item = item };

                handlers.subBorder = new Border
                {
                    Background = Brushes.Transparent,
                    CornerRadius = new CornerRadius(9),
                    Height = 36,
                    Margin = new Thickness(6, 1, 6, 1),
                    Cursor = item.IsEnabled ? new Cursor(StandardCursorType.Hand) : Cursor.Default,
                    Opacity = item.IsEnabled ? 1 : 0.4,
                };

                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("36,*") };
                handlers.subBorder.Child = grid;

                // Every row reuses the option's own icon, not a per-item one.
                handlers.subIcon = new ImageControl
                {
                    Source = icon,
                    Width = 16,
                    Height = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    [Grid.ColumnProperty] = 0,
                };
                grid.Children.Add(handlers.subIcon);

                handlers.subLabel = new LabelControl
                {
                    Text = item.Title,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = GreyLightColor,
                    Margin = new Thickness(0, 0, 26, 0),
                    [Grid.ColumnProperty] = 1,
                };
                grid.Children.Add(handlers.subLabel);

                if (!item.IsEnabled)
                {
                    return handlers.subBorder;
                }

                handlers.subBorder.PointerEntered += handlers.OnPointerEntered;
                handlers.subBorder.PointerExited += handlers.OnPointerExited;
                handlers.subBorder.PointerPressed += handlers.OnPointerPressed;
                return handlers.subBorder;
            }

            internal void OpenSubmenu()
            {
                // The early return keeps an already open popup from being cleared and refilled
                // each time the pointer re-enters the option. It also keeps options without a
                // submenu from opening an empty popup.
                if (subMenuPopup.IsOpen || !HasSubmenu())
                {
                    return;
                }

                subMenuItems.Children.Clear();
                foreach (var item in items())
                {
                    subMenuItems.Children.Add(CreateSubmenuItem(item));
                }
                subMenuPopup.IsOpen = true;
            }

            internal void OnPointerEntered(object s, PointerEventArgs e)
            {
                border.Background = highlightColor;
                optionLabel.Foreground = Brushes.White;
                optionIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
                chevron.Fill = Brushes.White;
                // Hovering alone opens the submenu; a press is not needed.
                OpenSubmenu();
            }

            internal void OnPointerExited(object s, PointerEventArgs e)
            {
                border.Background = Brushes.Transparent;
                optionLabel.Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush;
                optionIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
                chevron.Fill = GreyLightColor;
                // The close check is posted to run after this exit event instead of now, so it
                // reads IsPointerOver after the pointer has had the chance to arrive on the popup
                // border.
                Dispatcher.UIThread.Post(CloseSubmenuIfNotHovered);
            }

            internal void CloseSubmenuIfNotHovered()
            {
                // Closes only when the pointer is over neither the option nor the popup. Moving
                // between the two therefore keeps the popup open.
                if (subMenuPopup.IsOpen && !subMenuBorder.IsPointerOver && !border.IsPointerOver)
                {
                    subMenuPopup.IsOpen = false;
                }
            }

            internal void OnSubmenuPointerExited(object s, PointerEventArgs e)
            {
                // Uses the same deferred check, so moving from the popup back onto the option does
                // not close it.
                Dispatcher.UIThread.Post(CloseSubmenuIfNotHovered);
            }

            internal void OnPointerPressed(object s, PointerPressedEventArgs e)
            {
                // A press acts as a toggle. With no submenu it runs direct, and a null direct does
                // nothing. Otherwise it closes an open popup or opens a closed one.
                e.Handled = true;
                if (!HasSubmenu())
                {
                    direct?.Invoke();
                    return;
                }

                if (subMenuPopup.IsOpen)
                {
                    subMenuPopup.IsOpen = false;
                    return;
                }

                OpenSubmenu();
            }

            internal void UpdateChevronVisibility(object s, EventArgs e)
            {
                // Has an (object, EventArgs) signature so it can be hooked to an event; the
                // chevron shows only while the option has a submenu.
                chevron.IsVisible = HasSubmenu();
            }

            internal void CloseSubmenu(object s, EventArgs e)
            {
                // Closes the popup whatever the hover state.
                subMenuPopup.IsOpen = false;
            }
        }

        private sealed class SubmenuItemHandlers
        {
            public Border subBorder;
            public LabelControl subLabel;
            public ImageControl subIcon;
            public SubmenuItem item;
            public SubmenuOptionHandlers parent;

            internal void OnPointerEntered(object s, PointerEventArgs e)
            {
                // Uses the parent option's highlight colour, so rows match the option that opened
                // them.
                subBorder.Background = parent.highlightColor;
                subLabel.Foreground = Brushes.White;
                subIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
            }

            internal void OnPointerExited(object s, PointerEventArgs e)
            {
                subBorder.Background = Brushes.Transparent;
                subLabel.Foreground = GreyLightColor;
                subIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
            }

            internal void OnPointerPressed(object s, PointerPressedEventArgs e)
            {
                e.Handled = true;
                // The popup is closed before the item runs, so it is already closed even if Run
                // throws.
                parent.subMenuPopup.IsOpen = false;
                item.Run();
            }
        }

        /// <summary>
        /// Supplies the two export format entries. Both are gated on
        /// ExportAnalysisStatisticsCommand.CanExecute(null).
        /// </summary>
        private sealed class StatisticsExportMenu
        {
            public DrawViewModel vm;

            internal void ExportIfAllowed(Action export)
            {
                if (vm.ExportAnalysisStatisticsCommand.CanExecute(null))
                {
                    export();
                }
            }

            internal IReadOnlyList<SubmenuItem> GetExportItems()
            {
                // A new list is built on each call, and both entries are always enabled.
                return
                [
                    new SubmenuItem("HTML", true, ExportHtml),
                    new SubmenuItem("XLSX", true, ExportXlsx),
                ];
            }

            internal void ExportHtml()
            {
                // The HTML export calls AnalysisStatisticsHtml directly on vm.Analysis instead of
                // executing the command, but it still uses the command's CanExecute as its gate.
                ExportIfAllowed(() => AnalysisStatisticsHtml.ExportAndOpen(vm.Analysis, null));
            }

            internal void ExportXlsx()
            {
                // The XLSX export runs the command itself.
                ExportIfAllowed(() => vm.ExportAnalysisStatisticsCommand.Execute(null));
            }
        }

        /// <summary>
        /// State of one playlist row. A left press arms it, the first move starts a drag, and a
        /// release, or the end of the drag, clears it.
        /// </summary>
        private sealed class PlaylistItemHandlers
        {
            public DrawView owner;
            public bool isPressed;
            public PointerPressedEventArgs dragStartEventArgs;
            public int clickCnt;
            /// <summary>
            /// Stays true while the awaited drag runs, so later moves cannot start a second drag.
            /// </summary>
            public bool isDragging;
            public DrawViewModel parentVm;
            public DataTransfer dragData;
            public ActionPlaylistViewModel actionPlaylist;
            public Grid grid;

            internal void OnPointerPressed(object s, PointerPressedEventArgs e)
            {
                // Only a left-button press arms a drag. Other buttons return without marking the
                // event handled, so they still reach other handlers.
                if (e.GetCurrentPoint(owner).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
                {
                    return;
                }

                isPressed = true;
                // The press event is kept because DoDragDropAsync needs the pointer event that
                // began the drag.
                dragStartEventArgs = e;
                clickCnt = e.ClickCount;
                e.Handled = true;
            }

            /// <summary>
            /// This is async void because it is an event handler. Only the first move after a press
            /// does anything until the drag state is cleared.
            /// </summary>
            internal async void OnPointerMoved(object s, PointerEventArgs e)
            {
                if (!isPressed || isDragging)
                {
                    return;
                }

                // If the video is playing, it is paused and all playlists are deselected before
                // the drag begins.
                if (parentVm.VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
                {
                    parentVm.VideoPlayer.Pause(null, null, null);
                    parentVm.DeselectAllPlaylists(null);
                }

                isDragging = true;
                dragData = new DataTransfer();
                var item = new DataTransferItem();
                // The payload carries the playlist view model under the custom drag format, plus
                // its name as text, or "playlist" when there is no view model.
                item.Set(PlaylistDragFormat, actionPlaylist);
                item.Set(DataFormat.Text, actionPlaylist?.PlaylistName ?? "playlist");
                dragData.Add(item);

                // The row stays dark for the length of the awaited drag and is reset to
                // transparent when the drag finishes.
                grid.Background = GreyDarkColor;
                if (dragStartEventArgs != null)
                {
                    // If the stored press was cleared, no drag starts, but the cleanup below still
                    // runs.
                    await DragDrop.DoDragDropAsync(dragStartEventArgs, dragData, DragDropEffects.Link);
                }

                grid.Background = new SolidColorBrush(Colors.Transparent, 1);
                owner.EndSidebarDrag();
                // The drag takes the pointer release, so the row's drag state is cleared here as a
                // release would.
                OnPointerReleased(s, null);
            }

            /// <summary>
            /// The event args are not read, so passing null, as OnPointerMoved does, is allowed.
            /// </summary>
            internal void OnPointerReleased(object s, PointerReleasedEventArgs e)
            {
                dragData = null;
                dragStartEventArgs = null;
                isPressed = false;
                isDragging = false;
            }

            internal void OnAddMediaPressed(object s, PointerPressedEventArgs e)
            {
                e.Handled = true;
                // A null command is skipped, and the press is marked handled either way.
                parentVm.AddMediaFromDiskToPlaylistCommand?.Execute(actionPlaylist);
            }

            internal void PlayPlaylist(ActionPlaylistViewModel p)
            {
                // Plays the given playlist; OnTapped plays this row's own playlist.
                parentVm.PlayActionPlaylistCommand.Execute(p);
            }

            internal void OnTapped(object s, TappedEventArgs e)
            {
                e.Handled = true;
                parentVm.PlayActionPlaylistCommand.Execute(actionPlaylist);
            }
        }

        /// <summary>
        /// Drop target behaviour for one action group node and for the area holding its children.
        /// </summary>
        private sealed class ActionGroupNodeHandlers
        {
            public DrawViewModel vm;
            public ActionGroupNode node;
            public DrawView owner;
            public bool hasContextMenu;
            public Border nodeBorder;

            internal void OnAddMediaPressed(object s, PointerPressedEventArgs e)
            {
                e.Handled = true;
                vm?.AddMediaFromDiskToActionGroupCommand?.Execute(node);
            }

            internal Control CreateChildTemplate(ActionGroupNode childNode, INameScope scope)
            {
                // Each child node is built with this node's hasContextMenu flag and false for the
                // other two flags.
                return owner.CreateActionGroupNodeTemplate(childNode, false, hasContextMenu, false);
            }

            internal void OnDragOver(object s, DragEventArgs e)
            {
                // The drag is handled in one of three ways. Files get the Copy effect and a green
                // border. A playlist drag is refused with None and no highlight. Anything else
                // gets the highlight, and its effects are ANDed with Link, which leaves None if
                // the source did not offer Link. Only the last case leaves the event unhandled.
                if (e.DataTransfer.TryGetFiles() != null)
                {
                    nodeBorder.BorderBrush = GreenDarkColor;
                    e.DragEffects = DragDropEffects.Copy;
                    e.Handled = true;
                    return;
                }

                if (owner.IsPlaylistDrag(e))
                {
                    e.DragEffects = DragDropEffects.None;
                    e.Handled = true;
                    return;
                }

                nodeBorder.BorderBrush = GreenDarkColor;
                e.DragEffects &= DragDropEffects.Link;
            }

            internal void OnDragLeave(object s, DragEventArgs e)
            {
                // Clears the highlight set by OnDragOver.
                nodeBorder.BorderBrush = Brushes.Transparent;
            }

            internal async void OnDrop(object s, DragEventArgs e)
            {
                e.Handled = true;
                nodeBorder.BorderBrush = Brushes.Transparent;

                // Files take priority. Entries without a local path, or with an empty one, are
                // dropped, and actions are created from the rest inside this node.
                var files = e.DataTransfer.TryGetFiles();
                if (files != null)
                {
                    var paths = files
                        .Select(f => f.TryGetLocalPath())
                        .Where(path => !string.IsNullOrEmpty(path))
                        .ToArray();
                    await vm.CreateActionsFromPaths(paths, null, node, null);
                    return;
                }

                var action = e.DataTransfer.TryGetValue<VideoActionViewModel>(VideoActionDragFormat);
                // Otherwise a dragged action moves into this group, unless it is a playlist clip.
                if (action != null && !DrawViewModel.IsPlaylistClip(action))
                {
                    vm.MoveActionToGroup(action, node);
                }
            }

            internal void OnChildrenDragOver(object s, DragEventArgs e)
            {
                // Returns without marking the event handled, so file drags are left to other
                // handlers.
                if (e.DataTransfer.TryGetFiles() != null)
                {
                    return;
                }

                e.DragEffects = owner.IsPlaylistDrag(e) ? DragDropEffects.None : e.DragEffects & DragDropEffects.Link;
                e.Handled = true;
            }

            internal void OnChildrenDrop(object s, DragEventArgs e)
            {
                // The drop indicator is cleared on every drop. The event is marked handled only
                // when an action was actually moved.
                owner.ClearDropIndicator();
                var action = e.DataTransfer.TryGetValue<VideoActionViewModel>(VideoActionDragFormat);
                if (action != null && !DrawViewModel.IsPlaylistClip(action))
                {
                    vm.MoveActionToGroup(action, node);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Drives the note font size slider. User changes update the label and the canvas at once,
        /// but saving waits for fontSizeWrite. Setting the slider from code raises puttingFontSize
        /// so that the change handler ignores it.
        /// </summary>
        private sealed class NoteSizeSettings
        {
            public bool puttingFontSize;
            public Slider fontSizeSlider;
            public TextBlock fontSizeShown;
            public DispatcherTimer fontSizeWrite;
            public StackPanel speedBlock;
            public Grid showValueRow;
            public Grid showColorRow;
            public DrawView owner;

            internal void PutFontSize(int size)
            {
                // The flag is reset in finally, so an exception cannot leave it set and block
                // later user changes.
                puttingFontSize = true;
                try
                {
                    fontSizeSlider.Value = size;
                }
                finally
                {
                    puttingFontSize = false;
                }
                fontSizeShown.Text = size + " %";
            }

            internal void WriteFontSize()
            {
                // The timer is stopped first so that a pending tick cannot save a second time.
                fontSizeWrite.Stop();
                NoteStrip.SaveSize((int)Math.Round(fontSizeSlider.Value));
            }

            internal void OnFontSizeWriteTick(object sender, EventArgs e)
            {
                // Each tick saves once and stops the timer, so a burst of slider moves ends in a
                // single save.
                WriteFontSize();
            }

            internal void OnSliderPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs args)
            {
                // Changes to other properties and changes made by PutFontSize are ignored.
                if (puttingFontSize || args.Property != RangeBase.ValueProperty)
                {
                    return;
                }

                int size = (int)Math.Round(fontSizeSlider.Value);
                fontSizeShown.Text = size + " %";
                NoteStrip.ShowSize(size);
                owner.canvasControl?.NoteSizeChanged(size);
                // Stop then Start restarts the delay, so the save happens only once the interval
                // passes with no further change. For example, dragging from 100 to 120 in several
                // steps saves 120 once.
                fontSizeWrite.Stop();
                fontSizeWrite.Start();
            }

            internal void OnDetached(object sender, VisualTreeAttachmentEventArgs e)
            {
                // Flushes a save that is still pending when the control leaves the tree, so the
                // last value is not lost.
                if (fontSizeWrite.IsEnabled)
                {
                    WriteFontSize();
                }
            }

            /// <summary>
            /// An explicit value cancels any pending save, is applied and saved at once, and is
            /// then put on the slider quietly so no second delayed save starts.
            /// </summary>
            internal void ApplyFontSize(int size)
            {
                fontSizeWrite.Stop();
                owner.canvasControl?.NoteSizeChanged(size);
                NoteStrip.SaveSize(size);
                PutFontSize(size);
            }

            internal string FormatFontSize()
            {
                // Uses the invariant culture on the rounded value; a slider value of 149.6 gives
                // "150".
                return ((int)Math.Round(fontSizeSlider.Value)).ToString(CultureInfo.InvariantCulture);
            }

            internal void OnFontSizeTyped(double typed)
            {
                // The typed value is clamped to 50–300 and then rounded: 20 becomes 50, 412.7
                // becomes 300, and 87.4 becomes 87.
                ApplyFontSize((int)Math.Round(Math.Clamp(typed, 50, 300)));
            }

            internal double GetFontSize()
            {
                return fontSizeSlider.Value;
            }

            /// <summary>
            /// Adds a checkbox bound two-way to the vm property named by property, with a localized
            /// label. The row is appended to speedBlock and returned so the caller can keep it.
            /// </summary>
            internal Grid AddCheckboxRow(string property, string labelKey, DrawViewModel vm)
            {
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto, *"),
                    Height = 26,
                    Margin = new Thickness(0, 3, 0, 0),
                };

                row.Children.Add(new CheckboxControl
                {
                    [Grid.ColumnProperty] = 0,
                    Height = 15,
                    Width = 15,
                    [!CheckboxControl.IsCheckedProperty] = new Binding(property)
                    {
                        Source = vm,
                        Mode = BindingMode.TwoWay,
                    },
                });

                var label = SidebarBuilder.RowLabel(Labels.GetLabel(labelKey));
                label.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetColumn(label, 1);
                row.Children.Add(label);

                speedBlock.Children.Add(row);
                return row;
            }

            internal void SetShowRowsEnabled(bool on)
            {
                // Enables or disables both rows together and dims them to half opacity when off.
                showValueRow.IsEnabled = showColorRow.IsEnabled = on;
                showValueRow.Opacity = showColorRow.Opacity = on ? 1 : 0.5;
            }
        }

        /// <summary>
        /// Frames arrive from the player's loop. OnFrame copies each one into the owner's shared
        /// bitmap under _hoverLock and posts a canvas redraw, while RunLoop drives the player until
        /// it is cancelled or closed.
        /// </summary>
        private sealed class HoverPreview
        {
            public DrawView owner;
            public Nornevia.VideoPlayer player;
            public CancellationTokenSource cts;

            /// <summary>
            /// Only the pointer part of the frame tuple is read here.
            /// </summary>
            internal unsafe void OnFrame((nint, double) frame)
            {
                using (owner._hoverLock.EnterScope())
                {
                    // Once the preview is stopped, incoming frames are ignored so the bitmap is
                    // not written after teardown.
                    if (owner._hoverStopped)
                    {
                        return;
                    }

                    if (owner._hoverBitmap == null)
                    {
                        // The bitmap is created from the first frame, taking Item2 of
                        // OutputResolution as the width and Item1 as the height.
                        owner._hoverBitmap = new SKBitmap(player.OutputResolution.Item2, player.OutputResolution.Item1, SKColorType.Bgra8888, SKAlphaType.Premul);
                    }

                    // The byte count is height × width × 4 BGRA bytes; a 360×640 frame copies
                    // 921,600 bytes in one block.
                    int size = player.OutputResolution.Item1 * player.OutputResolution.Item2 * 4;
                    Buffer.MemoryCopy(frame.Item1.ToPointer(), owner._hoverBitmap.GetPixels().ToPointer(), size, size);
                }

                // The redraw is posted after the lock is released, so the UI thread never waits on
                // the frame copy to queue it.
                Dispatcher.UIThread.Post(InvalidateCanvas);
            }

            internal void InvalidateCanvas()
            {
                owner.canvasControl?.InvalidateVisual();
            }

            internal void RunLoop()
            {
                // Each StartLoop call is given a pause message. When it returns, the loop repeats
                // until cancellation is requested or the player is no longer open, and the player
                // is then closed once.
                while (!cts.IsCancellationRequested && player.IsOpen)
                {
                    player.StartLoop([new VideoPlayerMessage_Pause()]);
                }
                player.Close();
            }
        }

        private sealed partial class SidebarSettingsHandlers
        {
            /// <summary>
            /// References shared by the sidebar settings handlers.
            /// </summary>
            public DrawViewModel vm;
            public DrawView owner;
        }
    }
}

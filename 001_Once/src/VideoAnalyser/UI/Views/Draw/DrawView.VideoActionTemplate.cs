/*
 * Builds the data template factory that turns each VideoActionViewModel into a
 * TaggedActionMiniPanelControl, either for the playlists tab or for the plain action list. The
 * panel's commands come from the view's DrawViewModel, and forPlaylistsTab decides which of them
 * are passed and which are left null or default. Each panel sits in a Grid with a thin bottom
 * Border that acts as a drop indicator. DragOver and DragLeave handlers show and hide that
 * indicator through the shared currentDropIndicator field, so only one item's indicator is visible
 * at a time.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.LiveAnalysis.Controls;
using System;

namespace Once.VideoAnalyser.UI.Views.Draw
{
    public partial class DrawView : UserControl
    {
        private Func<VideoActionViewModel, INameScope, Control> Create_FuncDataTemplate_VideoActionViewModel(bool forPlaylistsTab, ActionGroupNode? parentNode = null, ActionPlaylistViewModel? actionPlaylistViewModel = null)
        {
            // The name scope argument is ignored, and a null item yields no control.
            return (VideoActionViewModel vamv, INameScope _) =>
            {
                if (vamv == null)
                    return null;

                DrawViewModel parentVM = this.DataContext as DrawViewModel;

                // The panel receives what forPlaylistsTab selects: play-from-here, duplicate and
                // delete-from-playlist on the playlists tab, or delete, add-to-playlist,
                // new-playlist and replace-source on the action list.
                TaggedActionMiniPanelControl vavmControl = new TaggedActionMiniPanelControl(vamv,
                    parentVM.LaunchEditTaggedActionDialog,
                    parentVM.VideoActionPlayCommand,
                    forPlaylistsTab ? parentVM.ActionPlaylistPlayFromActionCommand : null,
                    null,
                    null,
                    parentVM.VideoActionEditTimeCommand,
                    parentVM.ShowRenameActionDialogCommand,
                    forPlaylistsTab ? parentVM.DeleteVideoActionFromPlaylistCommand : parentVM.VideoActionDeleteCommand,
                    (forPlaylistsTab) ? default :
                        parentVM.AddVideoActionToPlaylistCommand.CanExecute(null) ? parentVM.AddVideoActionToPlaylistCommand : default,
                    forPlaylistsTab ? default : parentVM.AddSelectedVideoActionToPlaylistCommand,
                    forPlaylistsTab ? default : parentVM.CreateNewPlaylistCommand,
                    parentVM.VideoActionPlayWithoutDrawingsCommand,
                    parentVM.VideoActionDeleteDrawingsCommand,
                    parentVM.ExportAnalysisVideoCommand,
                    forPlaylistsTab ? parentVM.PlaylistDuplicateVideoActionCommand : null,
                    (forPlaylistsTab) ? default : new RelayCommand<object>(o => ReplaceVideoSource(parentVM, o as VideoActionViewModel), null))
                {
                    // Lets the panel persist changes through the view model's SaveChanges.
                    TriggerSave = () => parentVM.SaveChanges(),
                    ActionPlaylists = parentVM.ActionPlaylists
                };

                if (forPlaylistsTab)
                {
                    // Wraps the control with a drop indicator for reordering
                    SetupClipDrag(vavmControl, vamv, parentVM, false);

                    var dropIndicator = new Border
                    {
                        Background = GreenDarkColor,
                        Height = 2,
                        IsVisible = false,
                        IsHitTestVisible = false,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };

                    var grid = new Grid();
                    grid.Children.Add(vavmControl);
                    grid.Children.Add(dropIndicator);
                    DragDrop.SetAllowDrop(grid, true);

                    grid.AddHandler(DragDrop.DragOverEvent, (s, e) =>
                    {
                        // Hides whichever indicator another item showed last before this item
                        // decides whether to show its own.
                        ClearDropIndicator();

                        var playlist = e.DataTransfer.TryGetValue(PlaylistDragFormat);
                        // Dragging a playlist over one of its own items only masks the effects to
                        // Link and returns, so no indicator appears and the event is left
                        // unhandled.
                        if (playlist != null && actionPlaylistViewModel != null && actionPlaylistViewModel == playlist)
                        {
                            // The bitwise AND keeps Link only if the drag source offered it;
                            // otherwise the effects become None.
                            e.DragEffects &= DragDropEffects.Link;
                            return;
                        }

                        dropIndicator.IsVisible = true;
                        currentDropIndicator = dropIndicator;
                        // Dropped files are accepted as Copy, while other payloads such as dragged
                        // clips are limited to Link.
                        var files = e.DataTransfer.TryGetFiles();
                        if (files != null)
                            e.DragEffects = DragDropEffects.Copy;
                        else
                            e.DragEffects &= DragDropEffects.Link;

                        e.Handled = true;
                    }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

                    grid.AddHandler(DragDrop.DragLeaveEvent, (s, e) =>
                    {
                        // Clears only when this item's indicator is still the current one, so a
                        // late leave event can't hide the indicator another item has just shown.
                        if (currentDropIndicator == dropIndicator)
                            ClearDropIndicator();
                    }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

                    return grid;
                }

                // Same clip drag setup as the playlists branch, but with true as the last argument
                // instead of false.
                SetupClipDrag(vavmControl, vamv, parentVM, true);

                var dropIndicatorSimple = new Border
                {
                    Background = GreenDarkColor,
                    Height = 2,
                    IsVisible = false,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsHitTestVisible = false
                };

                var gridSimple = new Grid();
                gridSimple.Children.Add(vavmControl);
                gridSimple.Children.Add(dropIndicatorSimple);
                DragDrop.SetAllowDrop(gridSimple, true);

                gridSimple.AddHandler(DragDrop.DragOverEvent, (s, e) =>
                {
                    ClearDropIndicator();

                    // Playlists can't be dropped onto plain actions, so the drag is refused and
                    // marked handled.
                    if (IsPlaylistDrag(e)) { e.DragEffects = DragDropEffects.None; e.Handled = true; return; }

                    dropIndicatorSimple.IsVisible = true;
                    currentDropIndicator = dropIndicatorSimple;

                    var files = e.DataTransfer.TryGetFiles();
                    // A file drag gets Copy but stays unhandled, so it keeps bubbling to ancestor
                    // handlers, while every other drag is handled here.
                    if (files != null) 
                        e.DragEffects = DragDropEffects.Copy;
                    else
                    { 
                        e.DragEffects &= DragDropEffects.Link;
                        e.Handled = true;
                    }
                }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

                gridSimple.AddHandler(DragDrop.DragLeaveEvent, (s, e) =>
                {
                    // Uses the same ownership check as the playlists branch before clearing the
                    // indicator.
                    if (currentDropIndicator == dropIndicatorSimple)
                        ClearDropIndicator();
                }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

                return gridSimple;
            };
        }
    }
}

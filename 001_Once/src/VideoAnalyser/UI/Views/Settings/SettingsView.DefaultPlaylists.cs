/*
 * Builds part of the settings screen in code: a cloud-sharing details card and its title, handlers
 * that pick a custom yt-dlp executable or open an automatic installer dialog, and an editable,
 * reorderable list of default playlists. Every control is created imperatively, with brushes
 * looked up by key from the application resources and texts taken from Labels.GetLabel. The
 * playlist list is bound to the static SettingsViewModel.DefaultPlaylists collection, so edits,
 * deletions and additions made through dialogs change that collection and the list re-renders from
 * it. The handlers and the cloud card read DataContext as a SettingsViewModel, so they expect the
 * view model to be set before they run.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using DynamicData;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs;
using Once.VideoAnalyser.UI.Dialogs.CustomUserControl;

namespace Once.VideoAnalyser.UI.Views.Settings;

public partial class SettingsView : UserControl
{
    #region BaseGrid
    /// <summary>
    /// Builds the rounded card that is placed in row 1 of its parent grid. Inside it, a three-row
    /// grid stacks the cloud limits view, a thin divider and an explanatory sentence.
    /// </summary>
    Border ConstructCloudLinksDetails()
    {
        // CloudLimits is read through vm! without a check below, so this method expects
        // DataContext to already be a SettingsViewModel when it is called.
        SettingsViewModel? vm = DataContext as SettingsViewModel;

        Border mainGrid = new()
        {
            [Grid.RowProperty] = 1,
            Background = Avalonia.Application.Current?.FindResource("OnceColor-GreyDark") as SolidColorBrush,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0,0,0,15)
        };

        // The fixed middle row of height 1 holds only the divider border, which draws its line
        // through a 0.5 top border.
        Grid innerGrid = new()
        {
            Margin = new Thickness(10),
            RowDefinitions = new RowDefinitions("Auto,1,Auto")
        };

        mainGrid.Child = innerGrid;

        innerGrid.Children.Add(new CloudLimitsView(vm!.CloudLimits) { [Grid.RowProperty] = 0, Margin = new Thickness(0,0,0,15) });

        //Divider
        innerGrid.Children.Add(new Border()
        {
            [Grid.RowProperty] = 1,
            BorderBrush = Avalonia.Application.Current?.FindResource("OnceColor-Disabled") as IBrush,
            BorderThickness = new Thickness(0,0.5,0,0)
        });

        // Two Runs share one wrapping TextBlock, so the light grey lead-in and the bold white part
        // flow as a single paragraph with different styling.
        innerGrid.Children.Add(new TextBlock()
        {
            Inlines =
            {
                new Avalonia.Controls.Documents.Run {
                    Text = Labels.GetLabel("SettingsView_CloudCurrentlySupports"),
                    Foreground = (SolidColorBrush?)Avalonia.Application.Current?.FindResource("OnceColor-GreyLight")
                },
                new Avalonia.Controls.Documents.Run {
                    Text = Labels.GetLabel("SettingsView_OnlySingleVideoFileExport"),
                    FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White
                }
            },
            Margin = new Thickness(0, 15,0,15),
            [Grid.RowProperty] = 2,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        return mainGrid;
    }

    /// <summary>
    /// Title row for the cloud section, placed in row 0 with 15 units of spacing below.
    /// </summary>
    Grid CloudLinksTitle()
    {
        Grid titleGrid = new()
        {
            [Grid.RowProperty] = 0,
            Margin = new Thickness(0, 0, 0, 15)
        };

        titleGrid.Children.Add(new TextBlock { 
                Text = Labels.GetLabel("SettingsView_CloudSharingBETA"),
                FontWeight = FontWeight.Bold,
                FontSize = 14
            }
        );

        return titleGrid;
    }

    #endregion

    /// <summary>
    /// async void is used because this is a UI event handler; nothing awaits it, so the work
    /// finishes after the click event has returned.
    /// </summary>
    private async void BrowseCustomYtDlpBtn_Click(object? sender, RoutedEventArgs e)
    {
        // The event is marked handled before the first await, because the routed event finishes
        // propagating while the picker is still open.
        e.Handled = true;

        // A control that is not attached to a window has no TopLevel and therefore no
        // StorageProvider, so the click then does nothing.
        TopLevel? top = TopLevel.GetTopLevel(this);
        if (top is null)
        {
            return;
        }

        IReadOnlyList<Avalonia.Platform.Storage.IStorageFile> picked = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Labels.GetLabel("SettingsView_YTDLP_CustomPathPickerTitle"),
            AllowMultiple = false
        });

        // A cancelled picker gives an empty list, and TryGetLocalPath gives null for a file that
        // has no local file system path. Both cases end in the early return, leaving the settings
        // unchanged.
        string? path = picked is { Count: > 0 } ? picked[0].TryGetLocalPath() : null;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // If the DataContext is not a SettingsViewModel, the chosen path is discarded. Otherwise
        // the text property is set first and then CommitCustomYtDlpPath is called with it.
        if (DataContext is SettingsViewModel settingsVm)
        {
            settingsVm.CustomYtDlpPathText = path;
            settingsVm.CommitCustomYtDlpPath(true);
        }
    }

    /// <summary>
    /// Opens the installer in a dialog, or shows only an OK message box when OncePyManager reports
    /// the platform as unsupported.
    /// </summary>
    private void AutomaticYtDlpInstallInstructionsBtn_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if (!OncePyManager.IsPlatformSupported)
        {
            VideoAnalyserApplication.DialogService.ShowOkMessageBox(Labels.GetLabel("YTDLP_AutomaticInstalationWindowTitleLabel"),Labels.GetLabel("SettingsView_YTDLP_AutoInstallNotSupported"));
            return;
        }

        YTdlpInstaller installerCtrl = new();
        // A style scoped to the installer control sets every TextBlock inside it to the white
        // resource brush. It does not change text elsewhere in the view.
        installerCtrl.Styles.Add(new Style(x => x.OfType<TextBlock>()) { Setters = { new Setter(TextBlock.ForegroundProperty, Avalonia.Application.Current?.FindResource("OnceColor-White") as SolidColorBrush) } });
        
        installerCtrl.InstallButtonText = Labels.GetLabel("YTDLP_AutomaticInstalation_InstallButtonText");
        installerCtrl.UpdateButtonText = Labels.GetLabel("YTDLP_AutomaticInstalation_UpdateButtonText");
        
        if (DataContext is SettingsViewModel settingsVm)
        {
            // Refreshes the view model's yt-dlp stack versions each time the installer reports an
            // installed component, while the dialog is still open; the returned task is not
            // awaited.
            installerCtrl.ComponentInstalled += () => { settingsVm.RefreshYtDlpStackVersionsAsync(); };
        }

        // One close action is shared by the installer's own CloseRequested event and the dialog's
        // close callback. Either way, the dialog closes and the versions are refreshed.
        // DataContext is read again at close time rather than captured.
        Action closeInstaller = () =>
        {
            VideoAnalyserApplication.DialogService.CloseDialog();
            if (DataContext is SettingsViewModel s)
            {
                s.RefreshYtDlpStackVersionsAsync();
            }
        };

        installerCtrl.CloseRequested += closeInstaller;

        CustomUserControlDialog dialog = new(installerCtrl, Labels.GetLabel("YTDLP_AutomaticInstalationWindowTitleLabel"), () => closeInstaller());
        VideoAnalyserApplication.DialogService.ShowDialog(dialog);
    }

    /// <summary>
    /// Builds the default playlists panel in three rows: a title, the list that takes the remaining
    /// height, and an add button footer.
    /// </summary>
    private Grid DefaultPlaylistsGrid()
    {
        Grid container = new()
        {
            Margin = new Thickness(25, 20, 25, 20),
            RowDefinitions = new RowDefinitions("Auto, *, Auto")
        };

        TextBlock title = new()
        {
            Text = Labels.GetLabel("SettingsView_DefaultPlaylist_Title"),
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0,0,0,10),
            Foreground = Brushes.White,
            [Grid.RowProperty] = 0
        };
        container.Children.Add(title);

        // Each item is a plain string from the static collection, and the template builds a fresh
        // row for it.
        ItemsControl playlistsList = new()
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(0,10,0,0),
            ItemsSource = SettingsViewModel.DefaultPlaylists,
            ItemTemplate = new FuncDataTemplate<string>((item, scope) =>
            {
                // Columns are, from left to right, the drag handle, the name, which stretches, and
                // the delete button.
                Grid innerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*, Auto" ) };

                // The row's DataContext is the playlist string, so the drop handler can find which
                // row received a drop.
                Border playlistBorder = new()
                {
                    Background = Avalonia.Application.Current?.FindResource("OnceColor-GreyDark") as SolidColorBrush,
                    CornerRadius = new CornerRadius(8),
                    Margin = new Thickness(0,0,0,5),
                    Padding = new Thickness(10),
                    Child = innerGrid,
                    DataContext = item
                };

                // Every row accepts drops, so a row dragged by its handle can be dropped onto any
                // other row.
                DragDrop.SetAllowDrop(playlistBorder, true);
                playlistBorder.AddHandler(DragDrop.DropEvent, DropDefaultPlaylist);

                ImageControl dragIcon = new ImageControl
                {
                    Source = "DragHandle|OnceColor-GreyLight",
                    Height = 12,
                    Width = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                Border dragHandle = new Border
                {
                    [Grid.ColumnProperty] = 0,
                    Background = Brushes.Transparent,
                    Padding = new Thickness(4),
                    Child = dragIcon,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    DataContext = item
                };

                // drag state tracking
                bool isDragging = false;
                // These flags live in the closure of this template call, so each row keeps its own
                // drag state.
                bool isPressed = false;
                DataTransfer? dragData = null;
                PointerPressedEventArgs? dragStartEventArgs = null;

                dragHandle.PointerPressed += (s, e) =>
                {
                    // Only a left-button press arms a drag; right or middle presses leave the
                    // state untouched.
                    Avalonia.Input.PointerUpdateKind kind = e.GetCurrentPoint(this).Properties.PointerUpdateKind;
                    if (kind != Avalonia.Input.PointerUpdateKind.LeftButtonPressed)
                        return;

                    isPressed = true;
                    // The press event is kept because DoDragDropAsync must be started from the
                    // pointer event that began the gesture, even though the drag starts later on a
                    // move.
                    dragStartEventArgs = e;

                    // prepare data transfer but don't start yet - wait for the pointer to move
                    dragData = new DataTransfer();
                    DataTransferItem transferItem = new DataTransferItem();
                    // Each transfer carries two formats. PlaylistDragFormat holds the playlist
                    // name for reordering, and a text copy, which falls back to "playlist" if the
                    // item is null, keeps the text value non-null.
                    transferItem.Set<string>(PlaylistDragFormat, item);
                    transferItem.Set<string>(DataFormat.Text, item ?? "playlist");
                    dragData.Add(transferItem);
                };

                dragHandle.PointerMoved += async (s, e) =>
                {
                    // The first move after an armed press starts the drag. isDragging is set
                    // before the await, so moves that arrive during the drag loop do not start a
                    // second drag.
                    if (isPressed && !isDragging)
                    {
                        isDragging = true;
                        await DragDrop.DoDragDropAsync(dragStartEventArgs!, dragData!, DragDropEffects.Link);
                        // The drag loop consumes the button release, so the gesture state is
                        // cleared here once the drag completes.
                        isPressed = false;
                        isDragging = false;
                        dragData = null;
                        dragStartEventArgs = null;
                    }
                };

                // A press followed by a release with no movement clears the armed state, so a
                // later move does not start a stale drag.
                dragHandle.PointerReleased += (s, e) =>
                {
                    isPressed = false;
                    isDragging = false;
                    dragData = null;
                    dragStartEventArgs = null;
                };

                innerGrid.Children.Add(dragHandle);

                TextBlock playlistName = new()
                {
                    Margin = new Thickness(10,0,10,0),
                    Text = item,
                    FontSize = 12,
                    Foreground = Avalonia.Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.NoWrap
                };

                Border playlistNameContainer = new Border
                {
                    [Grid.ColumnProperty] =1,
                    Background = Brushes.Transparent,
                    Child = playlistName,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                // The transparent background makes the whole name column hit-testable, not only
                // the glyphs, for hover and click.
                innerGrid.Children.Add(playlistNameContainer);
                // Hover turns the name white, and leaving restores the grey resource brush. Both
                // events are marked handled so they do not reach the row.
                playlistNameContainer.PointerEntered += (s, e) =>
                {
                    e.Handled = true;
                    playlistName.Foreground = Brushes.White;
                };
                playlistNameContainer.PointerExited += (s, e) =>
                {
                    e.Handled = true;
                    playlistName.Foreground = Avalonia.Application.Current?.FindResource("OnceColor-GreyLight") as IBrush;
                };

                // Clicking the name opens an edit dialog prefilled with the row's string. On Done,
                // Replace swaps that original string for the new name in the shared collection,
                // and the list re-renders.
                playlistNameContainer.PointerPressed += (s, e) =>
                {
                    e.Handled = true;
                    EditStringControl editCtrl = new(Labels.GetLabel("SettingsView_DefaultPlaylist_Edit"), item, (string newName) =>
                    {
                        SettingsViewModel.DefaultPlaylists.Replace(item, newName);
                        VideoAnalyserApplication.DialogService.CloseDialog();
                    }, VideoAnalyserApplication.Log, () =>
                    {
                        VideoAnalyserApplication.DialogService.CloseDialog();
                    }, "Done", "Close");
                    VideoAnalyserApplication.DialogService.ShowDialog(editCtrl);
                };

                // delete button
                ImageControl deleteBtn = new()
                {
                    Source = "DeleteAnalysisIcon|OnceColor-GreyLight",
                    Height = 12,
                    Width = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Border deleteBtnContainer = new()
                {
                    [Grid.ColumnProperty] = 2,
                    Background = Brushes.Transparent,
                    Padding = new Thickness(4),
                    Child = deleteBtn,
                    Cursor = new Cursor(StandardCursorType.Hand),    
                };
                // The delete icon is recoloured on hover through its geometry drawing brush rather
                // than by swapping images.
                deleteBtnContainer.PointerEntered += (s, e) =>
                {
                    e.Handled = true;
                    deleteBtn.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
                };
                deleteBtnContainer.PointerExited += (s, e) =>
                {
                    e.Handled = true;
                    deleteBtn.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
                };
                // The result is compared with == true, so a dismissed dialog, null, behaves like
                // No. Remove deletes the first entry equal to this row's string.
                deleteBtnContainer.PointerPressed += async (s, e) =>
                {
                    if (await VideoAnalyserApplication.DialogService.ShowYesNoDialog(Labels.GetLabel("SettingsView_DefaultPlaylist_Delete")) == true)
                    {
                        SettingsViewModel.DefaultPlaylists.Remove(item);
                    }
                };
                    innerGrid.Children.Add(deleteBtnContainer);

                return playlistBorder;
            })
            
        };
        container.Children.Add(playlistsList);

        #region Footer

        // Footer: icon and label together form one clickable "new playlist" control.
        ImageControl addIcon = new()
        {
            Source = "NewAnalysisIcon|OnceColor-GreyLight",
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 10, 0)
        };
        TextBlock addLabel = new()
        {
            Text = Labels.GetLabel("SettingsView_DefaultPlaylist_New"),
            Foreground = Avalonia.Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The transparent background lets the gap between the icon and the label also receive
        // hover and presses.
        StackPanel addStack = new StackPanel
        {
            [Grid.RowProperty] = 2,
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Children = { addIcon, addLabel },
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 15, 0, 0)
        };
        addStack.PointerEntered += (s, e) =>
        {
            addIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
            addLabel.Foreground = Brushes.White;
        };
        addStack.PointerExited += (s, e) =>
        {
            addIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
            addLabel.Foreground = Avalonia.Application.Current?.FindResource("OnceColor-GreyLight") as IBrush;
        };
        // The icon and label are reset to their idle grey as the dialog opens, the same colours
        // the exit handler would set.
        addStack.PointerPressed += (s, e) =>
        {
            addIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
            addLabel.Foreground = Avalonia.Application.Current?.FindResource("OnceColor-GreyLight") as IBrush;

            EditStringControl editCtrl = new(Labels.GetLabel("SettingsView_DefaultPlaylist_New"), "", (string newPlaylistName) =>
            {
                // Empty or whitespace-only names, such as "   ", are not added, but the dialog
                // still closes, so the entry is silently dropped.
                if (!string.IsNullOrWhiteSpace(newPlaylistName))
                {
                    SettingsViewModel.DefaultPlaylists.Add(newPlaylistName);
                }
                VideoAnalyserApplication.DialogService.CloseDialog();
            }, VideoAnalyserApplication.Log, () =>
            {
                VideoAnalyserApplication.DialogService.CloseDialog();
            }, "Done", "Close");
            VideoAnalyserApplication.DialogService.ShowDialog(editCtrl);
        };
        container.Children.Add(addStack);

        #endregion

        return container;
    }
}

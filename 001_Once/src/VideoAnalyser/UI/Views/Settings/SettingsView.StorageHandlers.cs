/*
 * Handles the storage and log parts of the settings view: pointer hover handlers recolour icons,
 * labels and buttons from app resources, and press handlers change the SettingsViewModel's
 * CloudStorageSettings. Adding cloud or local storage reuses the first slot without a value, or
 * appends a new slot whose order is one past the highest, then either runs
 * AddNewStorageInterfaceCommand or fills the slot from a folder picker. Renames go through an
 * EditStringControl dialog whose callback validates the name, and deletes run
 * DeleteStorageInterfaceCommand once its CanExecute allows. Log files become styled rows with copy
 * and save buttons, and BorderHighlight puts a border back one second after it was highlighted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using System.Diagnostics;

namespace Once.VideoAnalyser.UI.Views.Settings;

public partial class SettingsView : UserControl
{
    private void AddCloudPointerEntered(ImageControl addCloudIcon, TextBlock addCloudLabel)
    {
        addCloudIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
        addCloudLabel.Foreground = Brushes.White;
    }

    private void AddCloudPointerExited(ImageControl addCloudIcon, TextBlock addCloudLabel)
    {
        addCloudIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
        addCloudLabel.Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush;
    }

    private void AddCloudPointerPressed()
    {
        if (DataContext is not SettingsViewModel vm)
            return;
        // A slot is reused before a new one is made, so repeated clicks do not pile up empty
        // entries.
        StorageInterfaceInAppSettingsViewModel emptySlot = vm.CloudStorageSettings.FirstOrDefault((StorageInterfaceInAppSettingsViewModel x) => !x.HasValue);
        if (emptySlot == null)
        {
            // New slots go after the highest existing order: if orders 0, 1 and 2 are all filled,
            // the new slot gets order 3.
            emptySlot = new StorageInterfaceInAppSettingsViewModel(vm.CloudStorageSettings.Max((StorageInterfaceInAppSettingsViewModel f) => f.Order) + 1);
            vm.CloudStorageSettings.Add(emptySlot);
        }
        // The command decides whether the slot may be filled; if CanExecute is false, nothing
        // happens, and an appended slot stays in the list empty.
        if (emptySlot != null && vm.AddNewStorageInterfaceCommand.CanExecute(emptySlot))
        {
            vm.AddNewStorageInterfaceCommand.Execute(emptySlot);
        }
    }

    private void AddLocalStoragePointerEntered(ImageControl addLocalRepoIcon, TextBlock addLocalRepoLabel) => AddCloudPointerEntered(addLocalRepoIcon, addLocalRepoLabel);

    private void AddLocalStoragePointerExited(ImageControl addLocalRepoIcon, TextBlock addLocalRepoLabel) => AddCloudPointerExited(addLocalRepoIcon, addLocalRepoLabel);

    private async void AddLocalStoragePointerPressed()
    {
        if (DataContext is not SettingsViewModel vm)
            return;
        StorageInterfaceInAppSettingsViewModel emptyRepo = vm.CloudStorageSettings.FirstOrDefault((StorageInterfaceInAppSettingsViewModel x) => !x.HasValue);
        if (emptyRepo == null)
        {
            int order = vm.CloudStorageSettings.Max((StorageInterfaceInAppSettingsViewModel h) => h.Order) + 1;
            emptyRepo = new StorageInterfaceInAppSettingsViewModel(order);
            vm.CloudStorageSettings.Add(emptyRepo);
        }
        // This leaves without opening the picker if the chosen slot already holds a value.
        if (emptyRepo == null || emptyRepo.HasValue)
        {
            return;
        }
        // The folder picker needs the window's storage provider, so a view that is not attached to
        // a top level does nothing.
        TopLevel topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
        {
            return;
        }
        IStorageProvider sp = topLevel.StorageProvider;
        IReadOnlyList<IStorageFolder> src = await sp.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Folder",
            AllowMultiple = false
        });
        // Cancelling the picker yields an empty list and returns silently, without an error box.
        if (src.Count == 0)
        {
            return;
        }
        string path;
        try
        {
            // Uri.LocalPath throws for URIs it cannot express as a local path, so the fallback
            // stores the URI's string form.
            path = src[0].Path.LocalPath;
        }
        catch
        {
            path = src[0].Path.ToString();
        }
        // The storage is named after the last path segment, so "C:\Videos\Match" gives "Match".
        string folderName = new DirectoryInfo(path).Name;
        // "Local" is refused by an exact, case-sensitive comparison, so "local" passes this check
        // and still depends on IsValidFileName.
        if (IsValidFileName(folderName) && !string.Equals("Local", folderName))
        {
            // The stored value is name, separator, the "local" kind, separator, full path, for
            // example "Match<::sep::>local<::sep::>C:\Videos\Match".
            emptyRepo.Set(folderName + "<::sep::>local<::sep::>" + path);
            return;
        }
        await VideoAnalyserApplication.DialogService.ShowOkMessageBox(Labels.GetLabel("SettingsView_Error_Title"), Labels.GetLabel("SettingsView_LocalStorage_RenameStorage_Error"));
    }

    private void EditCloudStorageRepoPointerEntered(StorageInterfaceInAppSettingsViewModel storageInterface, Border editButton, PointerEventArgs e)
    {
        // Marking the event handled stops it from bubbling up to handlers on the enclosing
        // elements.
        e.Handled = true;
        ((TextBlock)editButton.Child!).Foreground = Brushes.White;
    }

    private void EditCloudStorageRepoPointerExited(StorageInterfaceInAppSettingsViewModel storageInterface, Border editButton, PointerEventArgs e)
    {
        e.Handled = true;
        ((TextBlock)editButton.Child!).Foreground = Application.Current?.FindResource("OnceColor-Disabled") as IBrush;
    }

    private void EditCloudStorageRepoPointerPressed(StorageInterfaceInAppSettingsViewModel storageInterface, Border editButton, PointerPressedEventArgs e)
    {
        // Storages that do not allow in-app changes ignore the press, so no rename dialog opens.
        if (storageInterface.AllowsInAppSettingsChangesInPreferences)
        {
            // The dialog's callback passes the entered text to RenameStorage, and Close shuts the
            // dialog without renaming.
            EditStringControl view = new EditStringControl(Labels.GetLabel("ProjectsView_SetStorageInterfaceName"), storageInterface.CloudRepositoryName, newName => RenameStorage(storageInterface, newName), VideoAnalyserApplication.Log, () => VideoAnalyserApplication.DialogService.CloseDialog(null), "Done", "Close", false);
            VideoAnalyserApplication.DialogService.ShowDialog(view, false, null);
        }
    }

    private static void RenameStorage(StorageInterfaceInAppSettingsViewModel storageInterface, string newName)
    {
        // The rule is the same one used when adding local storage: a valid file name that is not
        // exactly "Local".
        bool flag = IsValidFileName(newName) && !string.Equals("Local", newName);
        // The edit dialog is closed on both paths before the rename or the error box happens.
        VideoAnalyserApplication.DialogService.CloseDialog(null);
        if (flag)
        {
            storageInterface.Rename(newName);
        }
        else
        {
            // The error box is queued on the UI thread instead of awaited here, so this static
            // method stays synchronous.
            Dispatcher.UIThread.InvokeAsync((Func<Task>)(async () => await VideoAnalyserApplication.DialogService.ShowOkMessageBox(Labels.GetLabel("SettingsView_Error_Title"), Labels.GetLabel("SettingsView_LocalStorage_RenameStorage_Error"))));
        }
    }

    private void DeleteCloudStorageRepoPointerEntered(StorageInterfaceInAppSettingsViewModel storageInterface, Border deleteButton, PointerEventArgs e)
    {
        e.Handled = true;
        ((Shape)deleteButton.Child!).Stroke = Brushes.White;
    }

    private void DeleteCloudStorageRepoPointerExited(StorageInterfaceInAppSettingsViewModel storageInterface, Border deleteButton, PointerEventArgs e)
    {
        e.Handled = true;
        ((Shape)deleteButton.Child!).Stroke = Application.Current?.FindResource("OnceColor-Red") as IBrush;
    }

    private void DeleteCloudStorageRepoPointerPressed(StorageInterfaceInAppSettingsViewModel storageInterface, PointerPressedEventArgs e)
    {
        // Deletion happens only when the view model is bound and the command accepts this storage.
        if (DataContext is SettingsViewModel vm && vm.DeleteStorageInterfaceCommand.CanExecute(storageInterface))
        {
            vm.DeleteStorageInterfaceCommand.Execute(storageInterface);
        }
    }

    /// <summary>
    /// One log row: icon, name, the current-session marker, then copy and save buttons.
    /// </summary>
    private Control CreateLogFileRow(LogFileViewModel logFile)
    {
        // Columns: icon, name, current-session marker, copy button, save button; the star column
        // takes the spare width, so the buttons stay at the right edge even when there is no
        // marker.
        Grid row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto, Auto, *, Auto, Auto") };
        // No column is set, so the icon sits in column 0.
        row.Children.Add(new ImageControl { Source = "NoteIcon|OnceColor-GreyLight", Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Text = logFile.DisplayName,
            Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        // Only the log of the running session gets the "(current)" style marker; other rows leave
        // column 2 empty.
        if (logFile.IsCurrentSession)
        {
            row.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 2,
                Text = "(" + Labels.GetLabel("SettingsView_Logs_Current") + ")",
                Foreground = Application.Current?.FindResource("OnceColor-Green") as IBrush,
                FontSize = 10,
                Margin = new Thickness(8, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        // The copy action gets the clicked button along with the log file, while the save action
        // ignores it.
        row.Children.Add(CreateLogActionButton("copyIcon", 3, Labels.GetLabel("SettingsView_Logs_Copy_Tooltip"), b => CopyLogToClipboard(logFile, b)));
        row.Children.Add(CreateLogActionButton("ImportFileIcon", 4, Labels.GetLabel("SettingsView_Logs_Save_Tooltip"), _ => SaveLogToFile(logFile)));
        return new Border
        {
            Background = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 5),
            Padding = new Thickness(10),
            Child = row
        };
    }

    private sealed class BorderHighlight
    {
        /// <summary>
        /// The border to restore; while it is null, RestoreAfterDelay changes nothing.
        /// </summary>
        public Border border;
        /// <summary>
        /// The brush the border had before highlighting, put back once the delay ends.
        /// </summary>
        public IBrush originalBrush;
        public BorderHighlight()
        {
        }
        /// <summary>
        /// Waits 1000 ms, then sets the original brush again and sets the thickness to zero, which
        /// hides the border even if it was visible before.
        /// </summary>
        internal async Task RestoreAfterDelay()
        {
            await Task.Delay(1000);
            if (border != null)
            {
                border.BorderBrush = originalBrush;
            }
            if (border != null)
            {
                border.BorderThickness = new Avalonia.Thickness(0.0);
            }
        }
    }
}

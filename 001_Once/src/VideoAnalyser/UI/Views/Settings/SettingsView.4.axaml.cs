using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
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
    private sealed partial class vw
    {
        internal void gdk(object s, PointerPressedEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            addCloudIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
            TextBlock obj = addCloudLabel;
            Application val = Application.Current;
            obj.Foreground = (IBrush)(((val != null) ? ResourceNodeExtensions.FindResource((IResourceHost)val, (object)"OnceColor-GreyLight") : null) as IBrush);
            // Reuse the first empty slot before creating a new one, so repeated clicks do not pile
            // up blank entries.
            StorageInterfaceInAppSettingsViewModel val2 = vm.CloudStorageSettings.FirstOrDefault((StorageInterfaceInAppSettingsViewModel x) => !x.HasValue);
            if (val2 == null)
            {
                // The new slot takes the highest existing Order plus one, e.g. orders 1,2,5 give
                // 6. Max throws on an empty list, so at least one storage entry must already
                // exist.
                val2 = new StorageInterfaceInAppSettingsViewModel(vm.CloudStorageSettings.Max((StorageInterfaceInAppSettingsViewModel f) => f.Order) + 1);
                vm.CloudStorageSettings.Add(val2);
            }
            if (val2 != null && vm.AddNewStorageInterfaceCommand.CanExecute((object)val2))
            {
                vm.AddNewStorageInterfaceCommand.Execute((object)val2);
            }
        }
        internal void gdl(object s, PointerEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            addLocalRepoIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
            addLocalRepoLabel.Foreground = (IBrush)(object)Brushes.White;
        }
        internal void gdm(object s, PointerEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            addLocalRepoIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
            TextBlock obj = addLocalRepoLabel;
            Application val = Application.Current;
            obj.Foreground = (IBrush)(((val != null) ? ResourceNodeExtensions.FindResource((IResourceHost)val, (object)"OnceColor-GreyLight") : null) as IBrush);
        }
        internal async void gdn(object s, PointerPressedEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            addLocalRepoIcon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
            TextBlock obj = addLocalRepoLabel;
            Application val = Application.Current;
            obj.Foreground = (IBrush)(((val != null) ? ResourceNodeExtensions.FindResource((IResourceHost)val, (object)"OnceColor-GreyLight") : null) as IBrush);
            StorageInterfaceInAppSettingsViewModel emptyRepo = vm.CloudStorageSettings.FirstOrDefault((StorageInterfaceInAppSettingsViewModel x) => !x.HasValue);
            if (emptyRepo == null)
            {
                // Same ordering rule as the cloud add path: highest Order plus one, and the list
                // must not be empty.
                int order = vm.CloudStorageSettings.Max((StorageInterfaceInAppSettingsViewModel h) => h.Order) + 1;
                emptyRepo = new StorageInterfaceInAppSettingsViewModel(order);
                vm.CloudStorageSettings.Add(emptyRepo);
            }
            // A freshly created slot is never filled, so this only stops when an existing slot
            // already holds a value.
            if (emptyRepo == null || emptyRepo.HasValue)
            {
                return;
            }
            // The folder picker needs the window's storage provider; if the view is not attached
            // to a window there is nothing to open it from, so the click does nothing.
            TopLevel topLevel = TopLevel.GetTopLevel((Visual)(object)gdg);
            if ((object)topLevel == null)
            {
                return;
            }
            IStorageProvider sp = topLevel.StorageProvider;
            IReadOnlyList<IStorageFolder> src = await sp.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Folder",
                AllowMultiple = false
            });
            // An empty result means the user cancelled the picker.
            if (src.Count == 0)
            {
                return;
            }
            string path;
            try
            {
                // LocalPath throws for non-file URIs, so the raw URI text is used as a fallback
                // path.
                path = src[0].Path.LocalPath;
            }
            catch
            {
                path = src[0].Path.ToString();
            }
            // DirectoryInfo.Name is the last path segment, so a folder such as "C:\Clips\Match1"
            // yields "Match1"; a drive root yields the root text itself, which the name check
            // below is expected to reject.
            string folderName = new DirectoryInfo(path).Name;
            // "Local" is refused as a repository name here and in rename, so a user folder can
            // never take the name used to recognise the built-in local entry.
            if (IsValidFileName(folderName) && !string.Equals("Local", folderName))
            {
                // The stored value packs name, kind and path into one string split by "<::sep::>",
                // e.g. "Match1<::sep::>local<::sep::>C:\Clips\Match1"; a name containing that
                // marker would break the split, which is one reason it must pass IsValidFileName
                // first.
                emptyRepo.Set(folderName + "<::sep::>local<::sep::>" + path);
                return;
            }
            await VideoAnalyserApplication.DialogService.ShowOkMessageBox(Labels.GetLabel("SettingsView_Error_Title"), Labels.GetLabel("SettingsView_LocalStorage_RenameStorage_Error"));
        }
    }

    private sealed class vy
    {
        public TextBlock storageInfo;
        public StorageInterfaceInAppSettingsViewModel storageInterface;
        public Border deleteBorder;
        public SettingsViewModel parentVm;
        public ImageControl deleteBtn;
        public vw gdu;
        public Action<string> gdv;
        public vy()
        {
        }
        internal void gdw(object s, PointerEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            storageInfo.Foreground = (IBrush)(object)Brushes.White;
        }
        internal void gdx(object s, PointerEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            TextBlock obj = storageInfo;
            Application val = Application.Current;
            obj.Foreground = (IBrush)(((val != null) ? ResourceNodeExtensions.FindResource((IResourceHost)val, (object)"OnceColor-GreyLight") : null) as IBrush);
        }
        internal void gdy(object s, PointerPressedEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            // Only filled, non-"Local" entries with storage info can be renamed; empty slots and
            // the built-in local entry ignore the click.
            if (storageInterface != null && storageInterface.HasValue && !string.IsNullOrEmpty(storageInterface.CloudStorageInfo) && !string.Equals("Local", storageInterface.CloudRepositoryName))
            {
                // The rename callback is created once and cached in gdv, so repeated clicks reuse
                // the same delegate.
                EditStringControl view = new EditStringControl(Labels.GetLabel("ProjectsView_SetStorageInterfaceName"), storageInterface.CloudRepositoryName, gdv ?? (gdv = gdz), VideoAnalyserApplication.Log, vj.gbk ?? (vj.gbk = vj.gbg.gbw), "Done", "Close", false);
                VideoAnalyserApplication.DialogService.ShowDialog(view, false, null);
            }
        }
        internal void gdz(string newName)
        {
            // The dialog is closed before the result is acted on, so an invalid name shows its
            // error box without the edit dialog still open on top.
            bool flag = IsValidFileName(newName) && !string.Equals("Local", newName);
            VideoAnalyserApplication.DialogService.CloseDialog(null);
            if (flag)
            {
                storageInterface.Rename(newName);
            }
            else
            {
                // The error box is queued on the UI thread rather than awaited, because this
                // callback returns void and must not block while the dialog closes.
                Dispatcher.UIThread.InvokeAsync((Func<Task>)(async () => await VideoAnalyserApplication.DialogService.ShowOkMessageBox(Labels.GetLabel("SettingsView_Error_Title"), Labels.GetLabel("SettingsView_LocalStorage_RenameStorage_Error"))));
            }
        }
        internal void gea(Command a)
        {
            ((InputElement)deleteBorder).IsEnabled = parentVm.DeleteStorageInterfaceCommand?.CanExecute(storageInterface) ?? false;
        }
        internal void geb(object s, PointerEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            deleteBtn.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
        }
        internal void gec(object s, PointerEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            deleteBtn.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
        }
        internal void ged(object s, PointerPressedEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            // The delete uses the root view model reached through gdu, not parentVm.
            if (gdu.vm.DeleteStorageInterfaceCommand.CanExecute((object)storageInterface))
            {
                gdu.vm.DeleteStorageInterfaceCommand.Execute((object)storageInterface);
            }
        }
    }

    private sealed class vz
    {
        public TextBlock link;
        public GeneratedCloudLinksViewModel cloudLink;
        public ImageControl copyBtn;
        public SettingsView gee;
        public vz()
        {
        }
        internal void gef(object s, PointerEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            link.Foreground = (IBrush)(object)Brushes.White;
        }
        internal void geg(object s, PointerEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            TextBlock obj = link;
            Application val = Application.Current;
            obj.Foreground = (IBrush)(((val != null) ? ResourceNodeExtensions.FindResource((IResourceHost)val, (object)"OnceColor-GreyLight") : null) as IBrush);
        }
        internal void geh(object s, TappedEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            // Nothing to open when no link has been generated yet.
            if (string.IsNullOrEmpty(cloudLink.GeneratedLink))
            {
                return;
            }
            try
            {
                using Process process = new Process();
                process.StartInfo.FileName = cloudLink.GeneratedLink;
                // UseShellExecute makes the OS open the link with its default handler, such as a
                // browser, instead of treating it as an executable.
                process.StartInfo.UseShellExecute = true;
                process.Start();
            }
            catch (Exception ex)
            {
                // A failure to launch is only written to the console and the view stays usable.
                Console.WriteLine("Failed to open link: " + ex.Message);
            }
        }
        internal void gei(object s, PointerEventArgs e)
        {
            copyBtn.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
        }
        internal void gej(object s, PointerEventArgs e)
        {
            copyBtn.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
        }
        internal async void gek(object s, TappedEventArgs e)
        {
            // async void wrapper so the tap event can use the awaitable copy routine.
            await gel(s, e);
        }
        internal async Task gel(object sender, TappedEventArgs e)
        {
            ((RoutedEventArgs)(object)e).Handled = true;
            if (cloudLink != null && !string.IsNullOrEmpty(cloudLink.GeneratedLink))
            {
                // Clipboard access goes through the top-level window; when the view is detached it
                // is null and nothing is copied.
                IClipboard clipboard = TopLevel.GetTopLevel((Visual)(object)gee)?.Clipboard;
                if (clipboard != null)
                {
                    await ClipboardExtensions.SetTextAsync(clipboard, cloudLink.GeneratedLink);
                    // The confirmation tooltip is shown only when the tap came from a Border;
                    // other senders just copy silently.
                    if (sender is Border)
                    {
                        ToolTip.SetTip((Control?)(object)(sender as Border), (object)Labels.GetLabel("GeneratedCloudLink_Copied_Tooltip"));
                        ToolTip.SetIsOpen((Control?)(object)(sender as Border), true);
                        // The "copied" tip stays open for 2 seconds, then the normal copy tooltip
                        // text is restored for the next hover.
                        await Task.Delay(2000);
                        ToolTip.SetIsOpen((Control?)(object)(sender as Border), false);
                        ToolTip.SetTip((Control?)(object)(sender as Border), (object)Labels.GetLabel("GeneratedCloudLink_Copy_Tooltip"));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds a border and its earlier brush so a temporary highlight can be undone after a delay.
    /// </summary>
    private sealed class wj
    {
        public Border b;
        public IBrush originalBrush;
        public wj()
        {
        }
        internal async Task ggf()
        {
            // After one second, the brush is restored and the thickness reset to zero; the null
            // checks allow the border to be cleared meanwhile.
            await Task.Delay(1000);
            if (b != null)
            {
                b.BorderBrush = originalBrush;
            }
            if (b != null)
            {
                b.BorderThickness = new Avalonia.Thickness(0.0);
            }
        }
    }
}

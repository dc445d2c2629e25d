/*
 * Deletes, trashes, copies, moves and zips storage items for the explorer control, working through
 * the storageInterface abstraction and a local temp folder. Deletion and trashing first check that
 * each item still exists and ask for confirmation, then report problems through events such as
 * FileNotFound and FileNotDeleted. Copy stores a clipboard in copyData. Paste then uses the
 * store's own move and copy calls when both sides report the same store name; otherwise it
 * downloads everything into a temp folder and uploads it to the other store. ZipFileList reuses
 * that download path, filters the local tree and packs it into an archive, while long operations
 * wrap their work in StartProgressBar and EndProgressBar and share the cts token for cancelling.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using StorageInterfaces;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;

namespace FileExplorer
{
    public partial class FileExplorer_ : UserControl
    {
        /// <summary>
        /// Deletes one entry permanently after the user confirms. Errors from the storage delete
        /// call are raised as FileNotDeleted instead of escaping to the caller, and every failure
        /// path returns before the list is refreshed.
        /// </summary>
        public async Task DeleteSingleItem(FileEntry entry)
        {
            StorageInterface.DirectoryListItem item = entry.Item;
            bool isDirectory = item.IsDirectory;

            // A stale entry whose item is already gone ends here with FileNotFound carrying its
            // path, before any dialog is shown.
            if (isDirectory && !await storageInterface.DirectoryExists(item.Path) ||
                !isDirectory && !await storageInterface.FileExists(item.Path))
            {
                FileNotFound?.Invoke(this, new ErrorEventArgs(new Exception(item.Path.ToString())));
                return;
            }

            // The dialog takes a list so the same confirmation serves the batch paths as well; a
            // false result means the user declined and nothing is touched.
            if (!await ConfirmDeleteDialog(new List<StorageInterface.DirectoryListItem> { item }))
            {
                return;
            }

            try
            {
                if (isDirectory)
                {
                    await storageInterface.DirectoryDelete(item.Path, true);
                }
                else
                {
                    await storageInterface.FileDelete(item.Path);
                }
            }
            catch (Exception ex)
            {
                FileNotDeleted?.Invoke(this, new ErrorEventArgs(ex));
                return;
            }

            // Check if the item still exists
            if (isDirectory && await storageInterface.DirectoryExists(item.Path) ||
                !isDirectory && await storageInterface.FileExists(item.Path))
            {
                // A delete call that returns without error but leaves the item in place still
                // counts as a failure and is reported with FileNotDeleted.
                FileNotDeleted?.Invoke(this, new ErrorEventArgs(
                    new Exception("Item not deleted" + item.Path)));
                return;
            }

            // The listing is refreshed only after a removal that the check above has confirmed.
            await RefreshListPartial();
        }

        /// <summary>
        /// When set, this delegate replaces the whole built-in behaviour of DeleteShortcut; the
        /// default, null, keeps the built-in path.
        /// </summary>
        public Func<Task> DeleteShortcutFunction
        {
            get;
            set;
        } = null;

        public async Task DeleteShortcut()
        {
            if (DeleteShortcutFunction != null)
            {
                await DeleteShortcutFunction.Invoke();
                return;
            }

            List<StorageInterface.DirectoryListItem> SelectedItems = this.SelectedItems;

            // An empty selection does nothing, which also keeps SelectedItems[0] below in range.
            if (SelectedItems.Count == 0)
            {
                return;
            }

            // The first selected item's path alone decides for the whole selection: if
            // DeletesOutright returns false, every item goes to the trash, otherwise every item is
            // deleted permanently through DeleteSelected.
            if (!DeletesOutright(SelectedItems[0].Path))
            {
                await MoveSelectedToTrash();
            }
            else
            {
                await DeleteSelected();
            }
        }
        
        /// <summary>
        /// Works on the current selection and returns early when it is empty, so no progress bar or
        /// dialog appears.
        /// </summary>
        public async Task MoveSelectedToTrash()
        {
            List<StorageInterface.DirectoryListItem> itemList = SelectedItems;
            if (itemList.Count == 0)
            {
                return;
            }

            await MoveSelectedToTrash(itemList);
        }

        /// <summary>
        /// Asks once for the whole batch, then trashes each item with confirmed set to true so the
        /// per-item dialog is skipped. The progress bar starts before the dialog and ends after the
        /// refresh, so a declined dialog still ends the bar and reloads the list.
        /// </summary>
        private async Task MoveSelectedToTrash(List<StorageInterface.DirectoryListItem> itemList)
        {
            StartProgressBar(DeleteStatusText);
            bool cancelled = false;

            // With onlySelectDeleteOverride set, the dialog is skipped and cancelled stays false,
            // so the items move without asking.
            if (!mainFileExplorer.onlySelectDeleteOverride)
            {
                cancelled = !await ConfirmMoveToTrashDialog(itemList);
            }

            if (!cancelled)
            {
                foreach (StorageInterface.DirectoryListItem item in itemList)
                {
                    // Each item is wrapped in a new FileEntry because MoveSingleItemToTrash takes
                    // one. Its own existence check and error events still run per item, so one
                    // missing item does not stop the rest of the loop.
                    await MoveSingleItemToTrash(new FileEntry(item), true);
                }
            }

            await RefreshListPartial();

            EndProgressBar();
        }

        /// <summary>
        /// Moves the item into the storage's trash folder under a free name; confirmed skips the
        /// question when the caller has already asked for the whole batch.
        /// </summary>
        public async Task MoveSingleItemToTrash(FileEntry entry, bool confirmed = false)
        {
            StorageInterface.DirectoryListItem item = entry.Item;
            bool isDirectory = item.IsDirectory;
            // As in DeleteSingleItem, a missing source raises FileNotFound with its path and
            // nothing else happens.
            if (isDirectory && !await storageInterface.DirectoryExists(item.Path) ||
                !isDirectory && !await storageInterface.FileExists(item.Path))
            {
                FileNotFound?.Invoke(this, new ErrorEventArgs(new Exception(item.Path.ToString())));
                return;
            }

            // A single item asks for its own confirmation unless the batch asked already or the
            // override flag is set.
            if (!confirmed && !mainFileExplorer.onlySelectDeleteOverride)
            {
                bool cancelled = !await ConfirmMoveToTrashDialog(new List<StorageInterface.DirectoryListItem> { item });
                if (cancelled)
                {
                    return;
                }
            }
            
            try
            {
                // The trash folder is created on demand the first time anything is trashed in this
                // store.
                if (!await storageInterface.DirectoryExists(TrashPath))
                    await storageInterface.DirectoryCreate(TrashPath);
                // The name is chosen by AlternativeName against the contents of TrashPath, so an
                // item whose name is already used in the trash gets a different name instead of
                // clashing.
                StoragePath trashItem = TrashPath.Append(await AlternativeName(storageInterface, item.Path.Name, isDirectory, TrashPath, false));
                // Trashing is a move inside the same store, so no content passes through the app.
                if (isDirectory) await storageInterface.DirectoryMove(item.Path, trashItem);
                else await storageInterface.FileMove(item.Path, trashItem);
                await RefreshListPartial();
            }
            catch (Exception ex)
            {
                // Any failure while creating the trash folder, choosing a name, moving or
                // refreshing is reported as FileNotDeleted.
                FileNotDeleted?.Invoke(this, new ErrorEventArgs(ex));
            }
        }
        
        public bool HasCopyData => hasCopyData;

        /// <summary>
        /// Records a clipboard for a later Paste: the source store, the list items, whether this is
        /// a copy or a cut (isCopy false), and the folder they came from. Any earlier clipboard is
        /// replaced by a new CopyData, and nothing is read from storage at this point.
        /// </summary>
        public void Copy(List<FileEntry> items, bool isCopy)
        {
            copyData = new CopyData();
            hasCopyData = true;

            // Add data
            copyData.storageInterface = storageInterface;
            List<StorageInterface.DirectoryListItem> list = new();
            foreach (FileEntry item in items)
            {
                list.Add(item.Item);
            }
            copyData.items = list;
            copyData.isCopy = isCopy;
            // copiedFrom is the current folder, not each item's own folder; the cross-store paste
            // path uses it as the base for relative paths.
            copyData.copiedFrom = currentLocation;
        }

        public async Task Paste()
        {
            // Check if there's anything to copy
            if (!hasCopyData || copyData.items.Count == 0)
            {
                // After a cut has been pasted its item list is cleared, so a second Paste ends
                // here. A copied list is kept and can be pasted again.
                return;
            }

            // Show processing status
            StartProgressBar(storageInterface.GetName() == copyData.storageInterface.GetName() && !copyData.isCopy
                ? MoveStatusText
                : CopyStatusText);

            // Collect missing items
            List<StorageInterface.DirectoryListItem> missingFiles = new();

            // Each item is checked against the store saved in copyData, not the current one,
            // because the clipboard may come from another store.
            foreach (StorageInterface.DirectoryListItem item in copyData.items)
            {
                bool isDirectory = item.IsDirectory;

                if (
                    isDirectory && !await copyData.storageInterface.DirectoryExists(item.Path) ||
                    !isDirectory && !await copyData.storageInterface.FileExists(item.Path)
                )
                {
                    missingFiles.Add(item);
                }
            }

            // Check if there are any missing items
            if (missingFiles.Count > 0)
            {
                // Create filename string
                string filename;

                // The message carries the path when one item is missing and only the count when
                // several are; for example, three missing items give "3".
                if (missingFiles.Count == 1)
                {
                    filename = missingFiles[0].Path.ToString();
                }
                else
                {
                    filename = missingFiles.Count.ToString();
                }

                FileNotFound?.Invoke(this, new ErrorEventArgs(new Exception(filename)));

                // The whole paste is abandoned if any item is missing, so a partial transfer never
                // starts.
                EndProgressBar();
                return;
            }

            // Do the copy process

            // If copying/moving in the same store use native functions
            if (storageInterface.GetName() == copyData.storageInterface.GetName())
            {
                // A matching store name means the store can move or copy natively, so nothing is
                // downloaded.
                await MoveCopyListLocal(copyData.items, currentLocation, copyData.isCopy);

                // Reset copy data if is a move otherwise the copied path needs updating
                if (!copyData.isCopy)
                {
                    // Remove copied items
                    copyData.items.Clear();
                }

                // When the recorded source folder differs from the destination, mainFileExplorer's
                // cached data for the source folder is cleared so its listing is read again.
                if (!copyData.copiedFrom.Equals(currentLocation))
                {
                    // Clear cached data in from and to directories for moves
                    mainFileExplorer.ClearCash(copyData.copiedFrom);
                }
            }
            else
            {
                // Different stores use the download-and-upload path, with currentLocation as the
                // destination and copiedFrom as the base for relative paths.
                await CopyFileListGlobal(copyData.items, copyData.storageInterface, copyData.copiedFrom, currentLocation);
            }
            EndProgressBar();
        }

        // Items need to be the same storage interface as destination
        private async Task MoveCopyListLocal(List<StorageInterface.DirectoryListItem> list, StoragePath destinationPath, bool isCopy)
        {
            int count = list.Count;
            for (int i = 0; i < count; i++)
            {
                // Each destination name comes from AlternativeName against the destination folder,
                // so pasting into the folder the items came from gives new names instead of
                // overwriting. Single-item refresh is turned off here.
                await MoveCopySingleLocal(list[i], destinationPath.Append(await AlternativeName(storageInterface, list[i].Path.Name, list[i].IsDirectory, destinationPath, false)), isCopy, false);
                // Progress is the fraction of items done; for example, the second of four items
                // reports 0.5.
                UpdateProgress((double)(i + 1) / count);
            }

            // One refresh runs after the whole list instead of one per item.
            await RefreshListPartial();
        }

        /// <summary>
        /// Moves or copies one item to an exact path in this store after three checks: the
        /// destination's parent folder exists, the source still exists, and a folder is not being
        /// placed inside itself. A failed check raises its event and returns without touching
        /// storage.
        /// </summary>
        private async Task MoveCopySingleLocal(StorageInterface.DirectoryListItem sourceItem, StoragePath destinationPath, bool isCopy, bool refresh = true)
        {
            if (!await storageInterface.DirectoryExists(destinationPath.Directory))
            {
                FileNotFound?.Invoke(this, new ErrorEventArgs(new Exception(destinationPath.ToString())));
                RefreshList();
                return;
            }

            bool notExists = false;

            if (sourceItem.IsDirectory)
            {
                notExists = !await storageInterface.DirectoryExists(sourceItem.Path);
            }
            else
            {
                notExists = !await storageInterface.FileExists(sourceItem.Path);
            }

            if (notExists)
            {
                FileNotFound?.Invoke(this, new ErrorEventArgs(new Exception(sourceItem.Path.ToString())));
                RefreshList();
                return;
            }

            // IsPathPrefixOf catches a folder pasted into itself or into one of its subfolders;
            // for example, moving /a to /a/b/a has /a as a prefix of the target and raises
            // RecursionError with an empty exception.
            if (sourceItem.IsDirectory && IsPathPrefixOf(sourceItem.Path, destinationPath))
            {
                RecursionError?.Invoke(this, new ErrorEventArgs(new Exception()));
                return;
            }

            if (sourceItem.IsDirectory)
            {
                if (isCopy)
                {
                    await storageInterface.DirectoryCopy(sourceItem.Path, destinationPath);
                }
                else
                {
                    await storageInterface.DirectoryMove(sourceItem.Path, destinationPath);
                }
            }
            else
            {
                if (isCopy)
                {
                    await storageInterface.FileCopy(sourceItem.Path, destinationPath);
                }
                else
                {
                    await storageInterface.FileMove(sourceItem.Path, destinationPath);
                }
            }
            
            // refresh defaults to true for single calls; MoveCopyListLocal passes false and
            // refreshes once at the end.
            if (refresh)
            {
                await RefreshListPartial();
            }
        }

        /// <summary>
        /// Overload that uses this control's own store as the destination and keeps the refresh on
        /// so the list updates.
        /// </summary>
        private async Task CopyFileListGlobal(List<StorageInterface.DirectoryListItem> list, StorageInterface sourceInterface, StoragePath copiedFrom, StoragePath destinationPath)
        {
            // Refresh list within this function
            await CopyFileListGlobal(list, sourceInterface, copiedFrom, destinationPath, storageInterface);
        }

        /// <summary>
        /// Copies the current selection from this store into the root of another store and returns
        /// false for a null destination or a failed transfer. The root is a path made of one empty
        /// segment. The list is not refreshed, because it shows the source store.
        /// </summary>
        public async Task<bool> TransferSelectedFilesBetweenInterfaces(StorageInterface destinationInterface)
        {
            if (destinationInterface == null)
            {
                return false;
            }

            // Show processing status
            StartProgressBar(CopyStatusText);

            // Do the copy
            bool success = await CopyFileListGlobal(
                SelectedItems,
                storageInterface,
                currentLocation,
                new StoragePath([""]),
                destinationInterface,
                false
            );

            // Hide progress bar
            EndProgressBar();
            
            return success;
        }

        /// <summary>
        /// Transfers items between two stores through a local temp folder. The order is: check both
        /// folders, empty the temp folder, download every file, upload it under the same relative
        /// layout, then remove the temp folder. Download or upload failures return false after
        /// cleanup. Errors are reported only while the shared cts has not been cancelled, so a user
        /// cancel ends without an error event.
        /// </summary>
        private async Task<bool> CopyFileListGlobal(
            List<StorageInterface.DirectoryListItem> list,
            StorageInterface sourceInterface,
            StoragePath copiedFrom,
            StoragePath destinationPath,
            StorageInterface destinationInterface,
            bool refreshList = true
        )
        {
            // A missing destination or source folder raises FileNotFound with that path and
            // reloads the list before anything is downloaded.
            if (!await destinationInterface.DirectoryExists(destinationPath, cts.Token))
            {
                FileNotFound?.Invoke(this, new ErrorEventArgs(new Exception(destinationPath.ToString())));
                RefreshList();
                return true;
            }

            if (!await sourceInterface.DirectoryExists(copiedFrom, cts.Token))
            {
                FileNotFound?.Invoke(this, new ErrorEventArgs(new Exception(copiedFrom.ToString())));
                RefreshList();
                return true;
            }

            // Setup download directory
            string tempDir = Path.Combine(Path.GetTempPath(), "Once_StorageSync");

            try
            {
                // The temp folder name is fixed and also used by LocalZipFileList, so anything a
                // previous run left there is deleted first to keep stale files out of the upload.
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
                Directory.CreateDirectory(tempDir);
            }
            catch (Exception ex)
            {
                GenericError?.Invoke(this, new ErrorEventArgs(new Exception("Failed to clean temp storage: " + ex.Message)));
                return false;
            }

            // Setup download
            List<(StoragePath originalPath, string localPath)> downloadItems = new();
            List<StoragePath> downloadItemsDir = new();

            try
            {
                // Download fills downloadItems with paths made relative to copiedFrom, each paired
                // with its local temp file, and fills downloadItemsDir with relative folder paths.
                // Upload rebuilds both under the destination.
                await Download(list, sourceInterface, tempDir, downloadItems, downloadItemsDir, copiedFrom);
            }
            catch (Exception downloadEx)
            {
                if (!cts.IsCancellationRequested)
                {
                    GenericError?.Invoke(this, new ErrorEventArgs(downloadEx));
                }
                
                // Cleanup temp directory on failure
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch { }
                
                return false;
            }

            // Setup upload
            try
            {
                // Upload starts only after every download has succeeded, because Download throws
                // on any failed item.
                await Upload(destinationPath, downloadItems, downloadItemsDir, destinationInterface);
            }
            catch (Exception uploadEx)
            {
                if (!cts.IsCancellationRequested)
                {
                    GenericError?.Invoke(this, new ErrorEventArgs(uploadEx));
                }
                
                // Cleanup temp directory on failure
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch { }
                
                return false;
            }

            // Cleanup
            try
            {
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
            }
            catch (Exception ex)
            {
                // A failed final cleanup is reported, but the transfer still returns true because
                // the upload already finished.
                GenericError?.Invoke(this, new ErrorEventArgs(new Exception("Failed to clean temp storage: " + ex.Message)));
            }

            // Refresh list
            if (refreshList)
            {
                await RefreshListPartial();
            }

            return true;
        }

        /// <summary>
        /// Builds the full list of files to fetch, walking folders through RecursiveDownload, then
        /// streams them all in one DownloadBatch call. Top-level files go straight into the temp
        /// folder by name, while files inside folders go under the folder's full store path. At
        /// this level the optional DownloadCondition can skip folders as well as files;
        /// RecursiveDownload applies it only to files.
        /// </summary>
        private async Task Download(
            List<StorageInterface.DirectoryListItem> list,
            StorageInterface sourceInterface,
            string downloadTempDir,
            List<(StoragePath originalPath, string localPath)> downloadItems,
            List<StoragePath> downloadItemsDir,
            StoragePath copiedFrom,
            Func<StorageInterface.DirectoryListItem, bool> DownloadCondition = null
        )
        {
            // Local lists are filled first and copied into the caller's lists only after every
            // file has arrived, so on failure the caller's lists stay unchanged.
            List<(StoragePath, string)> downloadItemsLocal = new();
            List<StoragePath> downloadItemsDirLocal = new();

            // Get all items and subitems to download
            foreach (StorageInterface.DirectoryListItem item in list)
            {
                if (DownloadCondition != null && !DownloadCondition(item))
                {
                    continue;
                }

                if (!item.IsDirectory)
                {
                    // Make download local directory
                    string tempFilePath = Path.Combine(downloadTempDir, item.Path.Name);

                    // Add to download items local
                    downloadItemsLocal.Add((item.Path, tempFilePath));
                }
                else
                {
                    // Get the subitems of the directory
                    await RecursiveDownload(item, sourceInterface, downloadItemsLocal, downloadItemsDirLocal, downloadTempDir, DownloadCondition);
                }
            }

            // Download all files using streaming and collect any failures
            List<(StoragePath, Exception)> downloadResults = new();
            
            try
            {
                // Track streams for disposal once the batch has ended
                List<FileStream> downloadStreams = new();
                try
                {
                    // Create progress reporter for overall download (0-50% of total progress)
                    Progress<double> downloadProgress = new Progress<double>(p => UpdateProgress(p * 0.5, false));

                    // DownloadBatch pulls items from the lazy enumerable and yields one result per
                    // item, with a null exception on success. Each error is raised at once and
                    // also kept for the count check below.
                    await foreach ((StoragePath name, Exception ex) in sourceInterface.DownloadBatch(
                        CreateDownloadEnumerable(downloadItemsLocal, downloadStreams, downloadProgress),
                        cts.Token))
                    {
                        downloadResults.Add((name, ex));
                        if (ex != null)
                        {
                            GenericError?.Invoke(this, new ErrorEventArgs(ex));
                        }
                    }
                }
                finally
                {
                    // Dispose all streams
                    foreach (FileStream stream in downloadStreams)
                    {
                        // Streams are disposed whether the batch finished or threw, and a failing
                        // Dispose is ignored so the remaining streams still close.
                        try { stream.Dispose(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the batch itself is rethrown with only its message kept,
                // after a "Download failed" prefix.
                throw new Exception("Download failed: " + ex.Message);
            }

            // Check for download failures
            List<(StoragePath, Exception)> failures = downloadResults.Where(r => r.Item2 != null).ToList();
            // Per-item failures do not stop the batch; they end here as one exception with the
            // count, so two failed items give "Download failed for 2 items".
            if (failures.Count > 0)
            {
                throw new Exception($"Download failed for {failures.Count} items");
            }

            // Add downloaded items to return
            foreach ((StoragePath, string) item in downloadItemsLocal)
            {
                // GetRelativePath takes copiedFrom as the base, so Upload can append only the part
                // below the copied folder to its destination.
                downloadItems.Add((GetRelativePath(copiedFrom, item.Item1), item.Item2));
            }
            foreach (StoragePath item in downloadItemsDirLocal)
            {
                downloadItemsDir.Add(GetRelativePath(copiedFrom, item));
            }
        }

        /// <summary>
        /// Adds every file below dir to downloadItems and every folder, dir included, to
        /// downloadItemsDir, creating matching local folders along the way. The local folder is the
        /// temp folder plus every segment of the folder's full store path, so a store folder
        /// home/docs becomes tempdir/home/docs.
        /// </summary>
        private async Task RecursiveDownload(
            StorageInterface.DirectoryListItem dir,
            StorageInterface sourceInterface,
            List<(StoragePath originalPath, string localPath)> downloadItems,
            List<StoragePath> downloadItemsDir,
            string downloadTempDir,
            Func<StorageInterface.DirectoryListItem, bool> DownloadCondition = null
        )
        {
            // Called on a file, it returns at once without adding anything.
            if (!dir.IsDirectory)
            {
                return;
            }

            // Build local path properly
            string newDownloadTempDir = downloadTempDir;
            foreach (string segment in dir.Path.Segments)
            {
                newDownloadTempDir = Path.Combine(newDownloadTempDir, segment);
            }

            // Create local directory
            if (!Directory.Exists(newDownloadTempDir))
            {
                Directory.CreateDirectory(newDownloadTempDir);
            }

            // The folder is recorded even if the condition later keeps none of its files, so empty
            // folders are still created on upload.
            downloadItemsDir.Add(dir.Path);

            await foreach (StorageInterface.DirectoryListItem item in sourceInterface.DirectoryList(dir.Path, null, cts.Token))
            {
                if (!item.IsDirectory)
                {
                    // Only files are filtered here; subfolders are always walked.
                    if (DownloadCondition != null && !DownloadCondition(item))
                    {
                        continue;
                    }
                    string tempFilePath = Path.Combine(newDownloadTempDir, item.Path.Name);
                    downloadItems.Add((item.Path, tempFilePath));
                }
                else
                {
                    await RecursiveDownload(item, sourceInterface, downloadItems, downloadItemsDir, downloadTempDir, DownloadCondition);
                }
            }
        }

        /// <summary>
        /// Recreates the folder tree under destinationPath first, then streams every file in one
        /// UploadBatch call. File names are chosen per destination folder through AlternativeName,
        /// so existing files there are not overwritten.
        /// </summary>
        private async Task Upload(
            StoragePath destinationPath,
            List<(StoragePath originalPath, string localPath)> downloadItems,
            List<StoragePath> downloadItemsDir,
            StorageInterface destinationInterface
        )
        {
            // Create destination directories
            foreach (StoragePath subPath in downloadItemsDir)
            {
                StoragePath destinationFolder = destinationPath;
                // Segments are appended one by one; for example, a relative folder docs/sub under
                // /backup gives /backup/docs/sub.
                foreach (string segment in subPath.Segments)
                {
                    destinationFolder = destinationFolder.Append(segment);
                }

                // Existing folders are reused, so pasting a tree whose folder already exists
                // merges into it.
                if (!await destinationInterface.DirectoryExists(destinationFolder))
                {
                    await destinationInterface.DirectoryCreate(destinationFolder, cts.Token);
                }
            }

            // A cancel after the folders are created stops before any file is opened, and the
            // method returns without throwing.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            // Upload all files using streaming and collect any failures
            List<(string localPath, StoragePath destPath)> uploadItems = new();
            // taken holds the destinations chosen so far in this batch and is passed to
            // AlternativeName. None of these files exists on the destination yet, so without the
            // set two items with the same name aimed at the same folder could be given the same
            // target.
            HashSet<StoragePath> taken = new HashSet<StoragePath>();
            foreach ((StoragePath originalPath, string localPath) item in downloadItems)
            {
                StoragePath destinationFolder = destinationPath;
                foreach (string path in item.originalPath.Directory.Segments)
                {
                    destinationFolder = destinationFolder.Append(path);
                }

                // The false argument is the isDirectory position used in the other AlternativeName
                // calls, marking the item as a file.
                string destName = await AlternativeName(destinationInterface, item.originalPath.Name, false, destinationFolder, false, taken);
                taken.Add(destinationFolder.Append(destName));
                uploadItems.Add((item.localPath, destinationFolder.Append(destName)));
            }

            List<(StoragePath, Exception)> uploadResults = new();
            
            try
            {
                // Track streams for disposal once the batch has ended
                List<FileStream> uploadStreams = new();
                try
                {
                    // Create progress reporter for overall upload (50-100% of total progress)
                    Progress<double> uploadProgress = new Progress<double>(p => UpdateProgress(0.5 + p * 0.5, false));

                    // Upload progress fills the upper half of the bar; for example, halfway
                    // through the uploads the bar shows 0.75, after the downloads filled 0 to 0.5.
                    await foreach ((StoragePath owningPath, Exception ex) in destinationInterface.UploadBatch(
                        CreateUploadEnumerable(uploadItems, uploadStreams, uploadProgress),
                        cts.Token))
                    {
                        uploadResults.Add((owningPath, ex));
                        if (ex != null)
                        {
                            GenericError?.Invoke(this, new ErrorEventArgs(ex));
                        }
                    }
                }
                finally
                {
                    // Dispose all streams
                    foreach (FileStream stream in uploadStreams)
                    {
                        try { stream.Dispose(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Upload failed: " + ex.Message);
            }

            // A cancel during the batch returns before the failure check, so items stopped by the
            // cancel raise no exception here.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            // Check for upload failures
            List<(StoragePath, Exception)> failures = uploadResults.Where(r => r.Item2 != null).ToList();
            if (failures.Count > 0)
            {
                throw new Exception($"Upload failed for {failures.Count} items");
            }
        }

        /// <summary>
        /// Lazily opens one temp file per item for writing, creating or truncating it, and hands it
        /// to the batch with a progress reporter. Each stream is added to streamTracker before it
        /// is yielded, so the caller can dispose it even if the batch stops early.
        /// </summary>
        private async IAsyncEnumerable<(StoragePath Path, Stream Content, IProgress<double> Progress)> CreateDownloadEnumerable(
            List<(StoragePath originalPath, string localPath)> items,
            List<FileStream> streamTracker,
            IProgress<double> overallProgress = null)
        {
            int totalItems = items.Count;
            
            for (int i = 0; i < items.Count; i++)
            {
                (StoragePath originalPath, string localPath) item = items[i];
                // Create stream explicitly from persistent path
                FileStream stream = new FileStream(
                    item.localPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    useAsync: true
                );
                streamTracker.Add(stream);
                
                // Create progress reporter that calculates overall progress
                Progress<double> fileProgress = new Progress<double>(p =>
                {
                    // Overall progress is the item index plus the item's own fraction, divided by
                    // the item count, so it runs from 0 to 1 across the whole list; the outer
                    // reporter then scales it into its half of the bar.
                    double overallP = (i + p) / totalItems;
                    overallProgress?.Report(overallP);
                });
                
                // The batch runs items in parallel and asks for the next one before this one is
                // done, so the stream stays open; the caller disposes the tracked streams after
                // the batch.
                yield return (item.originalPath, stream, fileProgress);
            }
        }

        /// <summary>
        /// The upload counterpart. It opens each temp file for reading, and the same tracking rule
        /// applies.
        /// </summary>
        private async IAsyncEnumerable<(Stream Content, StoragePath Path, IProgress<double> Progress)> CreateUploadEnumerable(
            List<(string localPath, StoragePath destPath)> items,
            List<FileStream> streamTracker,
            IProgress<double> overallProgress = null)
        {
            int totalItems = items.Count;
            
            for (int i = 0; i < items.Count; i++)
            {
                (string localPath, StoragePath destPath) item = items[i];
                // Create stream explicitly from persistent path for upload
                FileStream stream = new FileStream(
                    item.localPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 4096,
                    useAsync: true
                );
                // Files are opened with FileMode.Open, so a temp file that has disappeared since
                // the download makes the enumeration throw when the batch asks for that item.
                streamTracker.Add(stream);
                
                // Create progress reporter that calculates overall progress
                Progress<double> fileProgress = new Progress<double>(p =>
                {
                    double overallP = (i + p) / totalItems;
                    overallProgress?.Report(overallP);
                });
                
                yield return (stream, item.destPath, fileProgress);
            }
        }

        /// <summary>
        /// Shows the progress bar around LocalZipFileList and passes its result code through
        /// unchanged. downloadCondition filters store items before download, and
        /// keepDownloadedCondition filters local files afterwards by full path.
        /// </summary>
        public async Task<int> ZipFileList(List<StorageInterface.DirectoryListItem> list, StorageInterface sourceInterface, StoragePath copiedFrom, string destinationPath, Func<StorageInterface.DirectoryListItem, bool> downloadCondition, Func<string, bool> keepDownloadedCondition)
        {
            // Setup progress bar
            StartProgressBar(ProcessingStatusText);

            // Download and process files
            int success = await LocalZipFileList(list, sourceInterface, copiedFrom, destinationPath, downloadCondition, keepDownloadedCondition);

            // End progress bar
            EndProgressBar();

            return success;
        }

        // -1 = download failed -2 = no items need zipping -3 = can't create destination -4 = source directory doesn't exist
        private async Task<int> LocalZipFileList(List<StorageInterface.DirectoryListItem> list, StorageInterface sourceInterface, StoragePath copiedFrom, string destinationPath, Func<StorageInterface.DirectoryListItem, bool> downloadCondition, Func<string, bool> keepDownloadedCondition)
        {
            // Besides the codes listed above, 0 means the archive was written, 1 a cancel during
            // download, -5 a temp folder that could not be reset, and -6 a failure while arranging
            // files or writing the archive.
            if (!await sourceInterface.DirectoryExists(copiedFrom, cts.Token))
            {
                await RefreshList();
                return -4;
            }

            try
            {
                // A probe that the destination can be created and written. An existing file is
                // opened for writing without truncating it; a new one is created with
                // DeleteOnClose, so nothing is left behind.
                using (File.Exists(destinationPath) ? File.OpenWrite(destinationPath) : File.Create(destinationPath, 1, FileOptions.DeleteOnClose))
                {
                }
            }
            catch
            {
                return -3;
            }

            // Get list of all folder
            if (list == null)
            {
                // A null list stands for the whole content of copiedFrom, which is read from the
                // store here.
                list = new List<StorageInterface.DirectoryListItem>();
                await foreach (StorageInterface.DirectoryListItem item in sourceInterface.DirectoryList(copiedFrom))
                {
                    list.Add(item);
                }
            }

            // Setup temp directory
            string tempDir = Path.Combine(Path.GetTempPath(), "Once_StorageSync");

            try
            {
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
                Directory.CreateDirectory(tempDir);
            }
            catch
            {
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch { }
                return -5;
            }

            // Download files
            List<(StoragePath originalPath, string localPath)> downloadItems = new();
            List<StoragePath> downloadItemsDir = new();

            // Download items
            try
            {
                // The condition is passed into Download, so items it rejects are never fetched.
                await Download(list, sourceInterface, tempDir, downloadItems, downloadItemsDir, copiedFrom, downloadCondition);
            }
            catch
            {
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch
                {
                    // When the temp folder cannot be removed this returns -1 even after a cancel;
                    // a cancel gives 1 only after cleanup succeeds.
                    return -1;
                }
                if (cts.IsCancellationRequested)
                {
                    return 1;
                }
                return -1;
            }

            // Create zip folder with original folder structure
            try
            {
                // Files inside folders were downloaded under the temp folder plus their full store
                // path, while top-level files sit in the temp root. For copiedFrom a/b with a
                // folder c and a file x.txt, c lands in temp/a/b/c and x.txt in temp. x.txt is
                // then moved to temp/a/b, which becomes the zip root, so the archive holds c and
                // x.txt at its top level.
                string newTemp = tempDir;
                foreach (string segment in copiedFrom.Segments)
                {
                    newTemp = Path.Combine(newTemp, segment);
                }

                // If only files were downloaded, newTemp was never created and the temp root
                // itself is zipped.
                if (newTemp != tempDir && Directory.Exists(newTemp))
                {
                    foreach (string filePath in Directory.GetFiles(tempDir))
                    {
                        FileInfo fileInfo = new FileInfo(filePath);
                        Directory.Move(filePath, Path.Combine(newTemp, fileInfo.Name));
                    }
                    tempDir = newTemp;
                }
            }
            catch
            {
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch { }
                return -6;
            }

            // Process files to ensure there's at least one match to keep
            try
            {
                // ProcessFolder deletes rejected files and folders left with none; false means
                // nothing is kept, and the result is -2.
                if (!ProcessFolder(tempDir, keepDownloadedCondition))
                {
                    return -2;
                }
            }
            catch
            {
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch { }
                return -1;
            }

            // Zip subset folder and move to destination
            try
            {
                // ZipFile.CreateFromDirectory throws when the archive file already exists, so an
                // old file at the destination is deleted first.
                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }
                ZipFile.CreateFromDirectory(tempDir, destinationPath);
            }
            catch
            {
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch { }
                return -6;
            }

            // Cleanup temp storage
            try
            {
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Walks the tree bottom-up: subfolders are processed first and deleted when they keep
        /// nothing, then each file is kept or deleted by keepDownloadedCondition. The result tells
        /// the parent whether this folder keeps at least one file. For example, for a folder
        /// holding a.log and an empty sub, with a condition that accepts only .txt, both sub and
        /// a.log are deleted and false is returned.
        /// </summary>
        private static bool ProcessFolder(string folderPath, Func<string, bool> keepDownloadedCondition)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(folderPath);
            bool hasFile = false;
            foreach (DirectoryInfo subDir in directoryInfo.GetDirectories())
            {
                if (!ProcessFolder(subDir.FullName, keepDownloadedCondition))
                {
                    // Delete folder
                    subDir.Delete(true);
                }
                else
                {
                    hasFile = true;
                }
            }

            foreach (FileInfo file in directoryInfo.GetFiles())
            {
                if (!keepDownloadedCondition(file.FullName))
                {
                    // Delete file
                    file.Delete();
                }
                else
                {
                    hasFile = true;
                }
            }

            return hasFile;
        }
    }
}

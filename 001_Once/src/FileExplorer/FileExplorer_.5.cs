using System.Runtime.CompilerServices;
using Avalonia.Controls;
using StorageInterfaces;

namespace FileExplorer;

public partial class FileExplorer_ : UserControl
{
    // Recursive directory listing with an item limit
    private async IAsyncEnumerable<StorageInterface.DirectoryListItem> GetAllItemsRecursivelyLimitedAsync(StoragePath storagePath)
    {
        // Counts every yielded entry at any depth, so the cap covers the whole tree, not one
        // folder.
        int itemCount = 0;

        await foreach (var item in GetAllItemsRecursivelyInternal(storagePath, cts.Token))
        {
            // Checked before yielding, so exactly 1000 entries reach the caller and the throw
            // fires only when a 1001st entry exists.
            if (itemCount >= 1000)
            {
                throw new OperationCanceledException("Recursive search exceeded maximum item limit of 1000 items");
            }
            itemCount++;
            yield return item;
        }
    }

    /// <summary>
    /// Walks one folder level: it yields the items of storagePath first, then the contents of each
    /// child folder, so a folder always comes before its contents. With the search box shown, items
    /// that fail SearchFilter are skipped, and a skipped folder is not opened. Loading stops as soon
    /// as activelyLoadingFileList turns false, which the cancellation registration in
    /// GetAllItemsRecursively or NavigationHistory_Reset can cause between two yields.
    /// </summary>
    private async IAsyncEnumerable<StorageInterface.DirectoryListItem> GetAllItemsRecursivelyInternal(
        StoragePath storagePath, 
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Set again on every level, so a nested level marks loading as active while it starts.
        activelyLoadingFileList = true;
        List<StorageInterface.DirectoryListItem> listDirs = new();

        await foreach (var item in storageInterface.DirectoryList(storagePath, (string?) null, cts.Token).WithCancellation(cancellationToken))
        {
            if (searchIcon.IsVisible && !SearchFilter(new FileEntry(item), searchBox.Text)) continue;
            if (!activelyLoadingFileList) yield break;
            yield return item;
            if (item.IsDirectory) listDirs.Add(item);
        }

        // A child folder whose listing fails ends there, keeping what it yielded, and uses up one
        // of the failures allowed: as many as there are child folders, or a single one without
        // internet access, so the walk does not keep trying an unreachable online storage.
        int remainingRetries = InternetAccessChecker.HasInternetAccess() ? listDirs.Count : 1;
        foreach (var dir in listDirs)
        {
            if (remainingRetries <= 0 || !activelyLoadingFileList) yield break;
            await using var innerItems = GetAllItemsRecursivelyInternal(dir.Path, cancellationToken).GetAsyncEnumerator(cancellationToken);
            while (true)
            {
                try
                {
                    if (!await innerItems.MoveNextAsync()) break;
                }
                catch
                {
                    remainingRetries--;
                    break;
                }
                if (!activelyLoadingFileList) yield break;
                yield return innerItems.Current;
            }
        }
    }
}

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
    /// Yields the items of storagePath, then the contents of each child folder, so a folder comes
    /// before its contents. With the search box shown, items failing SearchFilter are skipped and
    /// not opened. Loading stops once activelyLoadingFileList turns false.
    /// </summary>
    private async IAsyncEnumerable<StorageInterface.DirectoryListItem> GetAllItemsRecursivelyInternal(
        StoragePath storagePath, 
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        activelyLoadingFileList = true;
        List<StorageInterface.DirectoryListItem> listDirs = new();

        await foreach (var item in storageInterface.DirectoryList(storagePath, (string?) null, cts.Token).WithCancellation(cancellationToken))
        {
            if (searchIcon.IsVisible && !SearchFilter(new FileEntry(item), searchBox.Text)) continue;
            if (!activelyLoadingFileList) yield break;
            yield return item;
            if (item.IsDirectory) listDirs.Add(item);
        }

        // A child folder whose listing fails ends there and uses up one of the failures allowed:
        // one per child folder, or a single one without internet access.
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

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

    private async IAsyncEnumerable<StorageInterface.DirectoryListItem> GetAllItemsRecursivelyInternal(
        StoragePath storagePath, 
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {

        await foreach (var item in storageInterface.DirectoryList(storagePath, (string?) null, cts.Token).WithCancellation(cancellationToken))
        {
            // A directory is yielded before its contents, giving a depth-first, parent-first
            // order.
            yield return item;
            
            if (item.IsDirectory)
            {
                await foreach (var subItem in GetAllItemsRecursivelyInternal(item.Path, cancellationToken))
                {
                    yield return subItem;
                }
            }
        }
    }
}

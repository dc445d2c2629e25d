/*
 * Bundles a storage interface, a list of directory items, a source path and a flag into one
 * private value.
 */
using Avalonia.Controls;
using StorageInterfaces;
using System.Collections.Generic;
using static StorageInterfaces.StorageInterface;

namespace FileExplorer;

public partial class FileExplorer_ : UserControl
{
    /// <summary>
    /// Being a struct, assigning it copies the field values, so both copies still share the same
    /// items list.
    /// </summary>
    private struct CopyData
    {
        public StorageInterface storageInterface;
        public List<DirectoryListItem> items;
        public StoragePath copiedFrom;
        public bool isCopy;
    }
}

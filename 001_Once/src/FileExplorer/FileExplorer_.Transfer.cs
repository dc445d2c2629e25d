/*
 * Moves or copies listed storage items into a destination folder, and lazily pairs each transfer
 * item with a local file stream and a per-item progress reporter. MoveOrCopyItems reports progress
 * through UpdateProgress and collects name collisions and failed items into lists the caller
 * passes in. Both stream generators open one local file per item only as it is enumerated and add
 * it to the caller's tracker list. Each item's reports are averaged with those of the other items
 * enumerated so far into overallProgress, guarded by the shared calculatingProgressFlag.
 */
using Avalonia.Controls;
using StorageInterfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FileItem = StorageInterfaces.StorageInterface.DirectoryListItem;

namespace FileExplorer;

public partial class FileExplorer_ : UserControl
{
	private async Task MoveOrCopyItems(List<FileItem> list, StoragePath destinationPath, bool isCopy, List<StoragePath> fileAlreadyExistsList, List<FileItem> fileErrorList)
	{
		int doneCount = 0;
		foreach (FileItem item in list)
		{
			string name = await AlternativeName(storageInterface, item.Path.Name, item.IsDirectory, destinationPath, false, null);
			// When moving, a name that differs from the original means that name is taken at the
			// destination. The item is recorded under its original destination path and skipped,
			// and it counts as done without a progress update.
			if (!isCopy && name != item.Path.Name)
			{
				fileAlreadyExistsList.Add(destinationPath.Append(item.Path.Name));
				doneCount++;
				continue;
			}
			StoragePath targetPath = destinationPath.Append(name);
			try
			{
				if (item.IsDirectory)
				{
					if (isCopy)
					{
						await storageInterface.DirectoryCopy(item.Path, targetPath, cts.Token);
					}
					else
					{
						await storageInterface.DirectoryMove(item.Path, targetPath, cts.Token);
					}
				}
				else if (isCopy)
				{
					await storageInterface.FileCopy(item.Path, targetPath, cts.Token);
				}
				else
				{
					await storageInterface.FileMove(item.Path, targetPath, cts.Token);
				}
			}
			catch
			{
				// Any exception from the transfer records the item as failed, and the loop goes on
				// to the next item.
				fileErrorList.Add(item);
			}
			doneCount++;
			// For example, with four items the report after the third is 3 / 4 = 0.75.
			UpdateProgress((double)doneCount / (double)list.Count, false);
		}
	}

	private async IAsyncEnumerable<(StoragePath path, Stream stream, IProgress<double> progress)> GetDownloadStreams(List<(StoragePath path, string localPath)> items, List<FileStream> streamTracker, IProgress<double>? overallProgress)
	{
		List<ProgressHolder> ProgressList = new List<ProgressHolder>();
		foreach ((StoragePath path, string localPath) item in items)
		{
			ProgressHolder ph = new ProgressHolder();
			ProgressList.Add(ph);
			FileStream fileStream = File.Create(item.localPath);
			streamTracker.Add(fileStream);
			Progress<double> progress = new Progress<double>(p =>
			{
				// A report that arrives while another is being summed is dropped, and this holder
				// keeps its previous value.
				if (calculatingProgressFlag)
				{
					return;
				}
				calculatingProgressFlag = true;
				ph.progress = p;
				// The count covers only the items enumerated so far. For example, holders at 1,
				// 0.5 and 0 report 0.5 overall.
				int count = ProgressList.Count;
				double total = 0d;
				try
				{
					foreach (ProgressHolder holder in ProgressList)
					{
						total += holder.progress;
					}
					overallProgress?.Report(total / count);
				}
				catch
				{
				}
				calculatingProgressFlag = false;
			});
			yield return (item.path, fileStream, progress);
		}
	}

	private async IAsyncEnumerable<(Stream stream, StoragePath path, IProgress<double> progress)> GetUploadStreams(List<(string localPath, StoragePath path)> items, List<FileStream> streamTracker, IProgress<double>? overallProgress)
	{
		List<ProgressHolder> ProgressList = new List<ProgressHolder>();
		foreach ((string localPath, StoragePath path) item in items)
		{
			ProgressHolder ph = new ProgressHolder();
			ProgressList.Add(ph);
			Progress<double> progress = new Progress<double>(p =>
			{
				if (calculatingProgressFlag)
				{
					return;
				}
				calculatingProgressFlag = true;
				ph.progress = p;
				int count = ProgressList.Count;
				double total = 0d;
				try
				{
					foreach (ProgressHolder holder in ProgressList)
					{
						total += holder.progress;
					}
					overallProgress?.Report(total / count);
				}
				catch
				{
				}
				calculatingProgressFlag = false;
			});
			FileStream fileStream = File.OpenRead(item.localPath);
			streamTracker.Add(fileStream);
			yield return ((Stream)fileStream, item.path, progress);
		}
	}
}

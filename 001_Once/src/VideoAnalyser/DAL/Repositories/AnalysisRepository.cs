/*
 * Loads and saves video analyses as XML project files, either through a storage interface or
 * directly on the local file system, plain or gzip-compressed. Save requests from SaveAll are
 * coalesced: the queue holds only placeholder items as a signal, and a background loop started by
 * the constructor calls SaveFunction at most once per interval. SaveNow and SaveOnExit share a
 * semaphore with that loop, so SaveFunction never runs twice at once. Trash and backup helpers
 * move or copy files into folders supplied by the file explorer.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using FileExplorer;
using Once.VideoAnalyser.DAL.AnalysisRW;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Infrastructure.Resources;
using StorageInterfaces;

namespace Once.VideoAnalyser.DAL.Repositories;

public class AnalysisRepository
{
    public const string DEFAULT_LOCAL_REPO_NAME = "Local";

    private readonly string Name;
    /// <summary>
    /// Appended after a dot to an analysis id to form its file name in MoveToTrash.
    /// </summary>
    public readonly string Extension; // xml  or  xml.gz
    private readonly StorageInterface Storage;
    private readonly StoragePath ProjDirStoragePath;

    public static bool IsGzippedProjectFileName(string fileName) => fileName.EndsWith(".xml.gz", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case is ignored. Example: "Match.XML" and "match.xml.gz" both count as project files, but
    /// "match.gz" does not.
    /// </summary>
    public static bool IsProjectFileName(string fileName) => fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || IsGzippedProjectFileName(fileName);

    /// <summary>
    /// Defaults to a no-op returning true; the repository decides when to call it but not what it
    /// saves.
    /// </summary>
    public Func<Task<bool>> SaveFunction { get; set; } = new(async () => true);

    private readonly CancellationTokenSource cts = new();
    private readonly ConcurrentQueue<DBVideoAnalysis> SaveQueue = new();
    /// <summary>
    /// Allows one holder at a time and is shared by the loop and SaveNow.
    /// </summary>
    private readonly SemaphoreSlim _saving = new(1, 1); // (initial free count, max parallel count);

    public AnalysisRepository(string name, StorageInterface storage, string extension, double saveFreqSeconds = 4)
    {
        Name = name;
        Storage = storage;
        Extension = extension;
        // A path of one empty segment, which Connect creates when missing.
        ProjDirStoragePath = new StoragePath([string.Empty]);
        Task.Run(async () => await SaveQueueLoop(saveFreqSeconds, cts.Token));
    }

    public async Task<string> Connect(CancellationToken ct = default)
    {
        try
        {
            if (!await Storage.DirectoryExists(ProjDirStoragePath, ct))
                await Storage.DirectoryCreate(ProjDirStoragePath, ct);
        }
        catch (Exception e)
        {
            // Returns the exception text on failure and an empty string on success, so callers
            // test for emptiness.
            return e.ToString();
        }
        return string.Empty;
    }

    public string GetName() => Name;

    public string GetStorageInfo() => Storage.GetDisplayInfo();

    public StorageInterface GetStorageInterface() => Storage;

    public async Task<bool> Save(DBVideoAnalysis analysis, StoragePath path, CancellationToken ct = default)
    {
        if (analysis == null)
            return false;
        // Only names ending in .xml or .xml.gz are accepted, and the name also decides
        // compression.
        if (!IsProjectFileName(path.Name))
        {
            DatabaseContext.Log?.Invoke($"{nameof(AnalysisRepository)}.{nameof(Save)} '{path}' - FAILURE: not a project file name");
            return false;
        }
        try
        {
            // Serialises into memory first, so a failing serialiser throws before anything is
            // uploaded.
            using var memstream = new MemoryStream();
            AnalysisRW.AnalysisRW.Save(memstream, analysis);
            await memstream.FlushAsync(ct);
            memstream.Seek(0, SeekOrigin.Begin);

            var stream = memstream;
            if (IsGzippedProjectFileName(path.Name))
            {
                stream = new MemoryStream();
                // The using var ends with this block, so the gzip stream is disposed and its final
                // bytes flushed before the Seek below; leaveOpen keeps the target stream usable
                // after that.
                using var zipstream = new GZipStream(stream, CompressionLevel.Optimal, leaveOpen: true);
                await memstream.CopyToAsync(zipstream, ct);
            }
            stream.Seek(0, SeekOrigin.Begin);

            await Storage.Upload(stream, path, onProgress: null, ct);
            DatabaseContext.Log?.Invoke($"{nameof(AnalysisRepository)}.{nameof(Save)} '{path}' - SUCCESS");
            return true;
        }
        catch (Exception e)
        {
            DatabaseContext.Log?.Invoke($"{nameof(AnalysisRepository)}.{nameof(Save)} '{path}' - FAILURE:\n{e}");
            return false;
        }
    }

    public async Task<bool> SaveNow()
    {
        await _saving.WaitAsync();
        try
        {
            // Returns true when nothing is queued. Otherwise all pending requests are dropped and
            // served by one SaveFunction call, whose result is returned.
            if (!SaveQueue.TryDequeue(out _))
                return true;
            SaveQueue.Clear();
            return await SaveFunction();
        }
        finally
        {
            _saving.Release();
        }
    }

    public Task<bool> SaveOnExit()
    {
        // Cancelling first stops the loop from starting another round; SaveNow then waits for any
        // loop save in progress before flushing what is left.
        cts.Cancel();
        return SaveNow();
    }

    private async Task SaveQueueLoop(double saveFreqSeconds, CancellationToken ct = default)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (!SaveQueue.IsEmpty)
                {
                    // Checking IsEmpty before taking the semaphore avoids locking on idle ticks.
                    // TryDequeue inside is still needed because SaveNow may have emptied the queue
                    // meanwhile.
                    await _saving.WaitAsync(ct);
                    try
                    {
                        if (SaveQueue.TryDequeue(out _))
                        {
                            SaveQueue.Clear();
                            await SaveFunction();
                        }
                    }
                    finally
                    {
                        _saving.Release();
                    }
                }
                // Example: with the default 4 seconds, a burst of SaveAll calls inside one
                // interval yields a single SaveFunction call. Cancellation during the wait exits
                // through the catch below.
                await Task.Delay(TimeSpan.FromSeconds(saveFreqSeconds), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    public async Task<bool> MoveToTrash(DBVideoAnalysis analysis, CancellationToken ct = default)
    {
        if (analysis == null)
            return false;

        // Example: id "abc" with extension "xml.gz" moves "abc.xml.gz" into the trash folder under
        // the same name.
        var path = new StoragePath([analysis.Id + '.' + Extension]);

        try
        {
            var trashPath = FileExplorer_.TrashPath;
            if (!await Storage.DirectoryExists(trashPath, ct))
                await Storage.DirectoryCreate(trashPath, ct);

            await Storage.FileMove(path, trashPath.Append(path.Name), ct);

            DatabaseContext.Log?.Invoke($"{nameof(AnalysisRepository)}.{nameof(MoveToTrash)} '{path}' - SUCCESS");
            return true;
        }
        catch (Exception e)
        {
            DatabaseContext.Log?.Invoke($"{nameof(AnalysisRepository)}.{nameof(MoveToTrash)} '{path}' - FAILURE:\n{e}");
            return false;
        }
    }

    public async Task<StoragePath?> CopyToBackup(StoragePath path, CancellationToken ct = default)
    {
        try
        {
            var backupPath = FileExplorer_.BackupPath;
            if (!await Storage.DirectoryExists(backupPath, ct))
                await Storage.DirectoryCreate(backupPath, ct);

            // AlternativeName picks a name not already taken in the backup folder, without a
            // timestamp. The copy's path is returned, or null on any failure.
            var newname = await FileExplorer_.AlternativeName(Storage, path.Name, isDirectory: false, destination: backupPath, addTimeStamp: false);
            var copy = backupPath.Append(newname);
            await Storage.FileCopy(path, copy, ct);

            DatabaseContext.Log?.Invoke($"{nameof(AnalysisRepository)}.{nameof(CopyToBackup)} '{path}' -> '{copy}' - SUCCESS");
            return copy;
        }
        catch (Exception e)
        {
            DatabaseContext.Log?.Invoke($"{nameof(AnalysisRepository)}.{nameof(CopyToBackup)} '{path}' - FAILURE:\n{e}");
            return null;
        }
    }

    public void SaveAll()
    {
        // The analysis object is only a signal; its contents are never read, since the loop and
        // SaveNow discard dequeued items.
        SaveQueue.Enqueue(new DBVideoAnalysis());
    }

    public static void SaveGeneratedLink(string newLink)
    {
        string path = Path.Join(ResourceManager.GetDataDirectory(), "cloud_share_links.txt");
        if (!string.IsNullOrEmpty(path))
        {
            try
            {
                List<string> list = [];
                if (File.Exists(path))
                {
                    list.AddRange(File.ReadAllLines(path));
                }

                // The newest link goes first, tab-separated from a local timestamp in invariant
                // year-month-day_hour-minute-second form. The whole file is rewritten, and any IO
                // error is ignored.
                list.Insert(0, newLink + "\t" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture));
                File.WriteAllLines(path, list);
            }
            catch (Exception)
            {
            }
        }
    }

    public static DBVideoAnalysis? ConvertFromLocalFile(string filepath)
    {
        return DatabaseContext.ConvertVideoAnalysis(filepath);
    }

    public static bool SaveAnalysisToLocalFile(DBVideoAnalysis analysis, string filepath)
    {
        // Writes uncompressed XML whatever the file extension, while holding DatabaseContext.Lock
        // for both serialising and writing.
        DatabaseContext.Lock.Wait();
        try
        {
            using (var stream = new MemoryStream())
            {
                AnalysisRW.AnalysisRW.Save(stream, analysis);
                stream.Flush();
                File.WriteAllBytes(filepath, stream.ToArray());
            }
        }
        catch (Exception e)
        {
            DatabaseContext.Log?.Invoke($"{nameof(AnalysisRepository)}.SaveAnalysisToFile '{filepath}' - FAILURE:\n{e}");
            return false;
        }
        finally
        {
            DatabaseContext.Lock.Release();
        }

        DatabaseContext.Log?.Invoke($"{nameof(AnalysisRepository)}.SaveAnalysisToFile '{filepath}' - SUCCESS");
        return true;
    }

    public static DBVideoAnalysis? LoadAnalysisFromLocalFile(string filepath, bool loadAllData = true)
    {
        DatabaseContext.Lock.Wait();
        try
        {
            using (var filestream = File.OpenRead(filepath))
            {
                // Any name ending in .gz is decompressed here, not only the .xml.gz names accepted
                // by IsGzippedProjectFileName.
                var analysis = filepath.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                    ? AnalysisRW.AnalysisRW.Load(new GZipStream(filestream, CompressionMode.Decompress), loadAllData)
                    : AnalysisRW.AnalysisRW.Load(filestream, loadAllData);
                if (analysis != null)
                    analysis.FilePath = filepath;
                DatabaseContext.Log?.Invoke($"{nameof(AnalysisRepository)}.LoadAnalysisFromFile '{filepath}' - SUCCESS");
                return analysis;
            }
        }
        catch (Exception e)
        {
            DatabaseContext.Log?.Invoke($"{nameof(AnalysisRepository)}.LoadAnalysisFromFile '{filepath}' - FAILURE:\n{e}");
            return null;
        }
        finally
        {
            DatabaseContext.Lock.Release();
        }
    }

    ~AnalysisRepository()
    {
        // Stops the background loop and swaps in a no-op, so no save runs after finalisation.
        cts.Cancel();

        SaveFunction = new(async () => true);
    }
}

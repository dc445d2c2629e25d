/*
 * Maps each storage operation onto a folder of the local file system. MapPath turns every
 * StoragePath into a full path below the root fixed at construction, and each operation calls the
 * matching System.IO method, then returns an already finished task. The batch methods pass the
 * single-item methods to Helpers.RunBatch, 16 at a time. DirectoryCopy walks DirectoryList
 * recursively and copies through FileCopy, so all three use the same mapping. Metadata covers only
 * name, size and the two file times.
 */
namespace StorageInterfaces
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Text.RegularExpressions;

    /// <summary>
    /// A folder of the local file system; StoragePath segments are joined below RootPath.
    /// </summary>
    public class LocalInterface : StorageInterface
    {
        private readonly string Name;
        private readonly string RootPath;

        public LocalInterface(string name, string rootPath)
        {
            this.Name = name;
            // GetFullPath resolves a relative root once, against the current directory at
            // construction, so a later change of the current directory does not move the storage.
            this.RootPath = Path.GetFullPath(rootPath);
        }

        public string GetName() => this.Name;

        // "Local /" marks local storages for the callers (plain .xml files, IsLocalRepository)
        public string GetDisplayInfo() => $"Local / {this.RootPath}";

        public Task<IReadOnlyDictionary<string, string>> GetMetadata(StoragePath path, CancellationToken ct = default)
        {
            var full = MapPath(path);
            // A directory is checked first and anything else is taken as a file, so a missing path
            // becomes a FileInfo whose Exists is false and throws below.
            FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
            if (!info.Exists)
                throw new FileNotFoundException($"File not found: {path}");
            // Keys compare ignoring case, and a directory reports size 0. Times are UTC in the
            // round-trip "o" format, which SetMetadata parses back.
            IReadOnlyDictionary<string, string> metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Name"] = info.Name,
                ["Size"] = (info is FileInfo file ? file.Length : 0).ToString(),
                ["CreatedAt"] = info.CreationTimeUtc.ToString("o"),
                ["ModifiedAt"] = info.LastWriteTimeUtc.ToString("o"),
            };
            return Task.FromResult(metadata);
        }

        // The file system keeps only its own times
        public Task SetMetadata(StoragePath path, IReadOnlyDictionary<string, string> metadata, CancellationToken ct = default)
        {
            var full = MapPath(path);
            foreach (var item in metadata)
            {
                // Each value is parsed as a time before its key is looked at. A key with a
                // non-time value therefore raises a FormatException rather than
                // NotSupportedException, and keys applied before the failing one stay set.
                var time = DateTimeOffset.Parse(item.Value, System.Globalization.CultureInfo.InvariantCulture).UtcDateTime;
                if (string.Equals(item.Key, "ModifiedAt", StringComparison.OrdinalIgnoreCase))
                    File.SetLastWriteTimeUtc(full, time);
                else if (string.Equals(item.Key, "CreatedAt", StringComparison.OrdinalIgnoreCase))
                    File.SetCreationTimeUtc(full, time);
                else
                    throw new NotSupportedException($"Local storage cannot keep metadata '{item.Key}'");
            }
            return Task.CompletedTask;
        }

        public Task<bool> FileExists(StoragePath path, CancellationToken ct = default)
            => Task.FromResult(File.Exists(MapPath(path)));

        public Task FileMove(StoragePath path, StoragePath dst, CancellationToken ct = default)
        {
            // overwrite: true replaces an existing destination file instead of throwing.
            File.Move(MapPath(path), MapPath(dst), overwrite: true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Results are keyed by the source path. A failed move comes back as its own exception in
        /// the result stream and does not stop the other moves.
        /// </summary>
        public IAsyncEnumerable<(StoragePath, Exception?)> FileMoveBatch(IAsyncEnumerable<(StoragePath, StoragePath Dest)> items, CancellationToken ct = default)
            => Helpers.RunBatch(items, x => x.Item1, (x, token) => FileMove(x.Item1, x.Item2, token), 16, ct);

        public Task FileCopy(StoragePath path, StoragePath dst, CancellationToken ct = default)
        {
            File.Copy(MapPath(path), MapPath(dst), overwrite: true);
            return Task.CompletedTask;
        }

        public Task FileDelete(StoragePath src, CancellationToken ct = default)
        {
            File.Delete(MapPath(src));
            return Task.CompletedTask;
        }

        public IAsyncEnumerable<(StoragePath Path, Exception? e)> FileDeleteBatch(IAsyncEnumerable<StoragePath> items, CancellationToken ct = default)
            => Helpers.RunBatch(items, x => x, FileDelete, 16, ct);

        // The full local path, which players and the shell open as it is
        public Task<string> FileGetLink(StoragePath src, CancellationToken ct = default)
            => Task.FromResult(MapPath(src));

        public Task<bool> DirectoryExists(StoragePath path, CancellationToken ct = default)
            => Task.FromResult(Directory.Exists(MapPath(path)));

        public async IAsyncEnumerable<StorageInterface.DirectoryListItem> DirectoryList(StoragePath dir, string? nameRegexPattern = null, [EnumeratorCancellation] CancellationToken ct = default)
        {
            // The pattern uses Regex defaults, so matching is case sensitive, and it is tested
            // against the entry name only, not the full path.
            var regex = nameRegexPattern != null ? new Regex(nameRegexPattern) : null;
            foreach (var info in new DirectoryInfo(MapPath(dir)).EnumerateFileSystemInfos())
            {
                // EnumerateFileSystemInfos yields lazily, so entries are streamed and cancellation
                // is checked once per entry.
                ct.ThrowIfCancellationRequested();
                if (regex != null && !regex.IsMatch(info.Name)) continue;
                // Size is null for directories. The UTC times become offsets of zero.
                bool isDirectory = info is DirectoryInfo;
                yield return new StorageInterface.DirectoryListItem(
                    dir.Append(info.Name),
                    IsDirectory: isDirectory,
                    ModifiedAt: new DateTimeOffset(info.LastWriteTimeUtc),
                    CreatedAt: new DateTimeOffset(info.CreationTimeUtc),
                    Size: isDirectory ? null : (ulong)((FileInfo)info).Length
                );
            }
        }

        public Task DirectoryCreate(StoragePath path, CancellationToken ct = default)
        {
            Directory.CreateDirectory(MapPath(path));
            return Task.CompletedTask;
        }

        public Task DirectoryDelete(StoragePath path, bool recursive = false, CancellationToken ct = default)
        {
            Directory.Delete(MapPath(path), recursive);
            return Task.CompletedTask;
        }

        public Task DirectoryMove(StoragePath path, StoragePath dst, CancellationToken ct = default)
        {
            Directory.Move(MapPath(path), MapPath(dst));
            return Task.CompletedTask;
        }

        public async Task DirectoryCopy(StoragePath path, StoragePath dst, CancellationToken ct = default)
        {
            // The destination folder is created first so the copies below have somewhere to land,
            // and each subfolder repeats the same steps. FileCopy overwrites files that already
            // exist at the destination.
            await DirectoryCreate(dst, ct);
            await foreach (var item in DirectoryList(path, null, ct))
            {
                if (item.IsDirectory)
                    await DirectoryCopy(item.Path, dst.Append(item.Path.Name), ct);
                else
                    await FileCopy(item.Path, dst.Append(item.Path.Name), ct);
            }
        }

        public async Task Upload(Stream localSrc, StoragePath dst, IProgress<double>? onProgress = null, CancellationToken ct = default)
        {
            onProgress?.Report(0);
            // FileMode.Create truncates an existing file, and the parent folder must already
            // exist. Progress goes straight from 0 to 1 because CopyToAsync reports nothing in
            // between.
            await using (var file = new FileStream(MapPath(dst), FileMode.Create, FileAccess.Write))
                await localSrc.CopyToAsync(file, ct);
            onProgress?.Report(1);
        }

        public async Task Download(StoragePath src, Stream localDst, IProgress<double>? onProgress = null, CancellationToken ct = default)
        {
            onProgress?.Report(0);
            // FileShare.ReadWrite lets the file be read while another handle still has it open for
            // writing.
            await using (var file = new FileStream(MapPath(src), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                await file.CopyToAsync(localDst, ct);
            onProgress?.Report(1);
        }

        public IAsyncEnumerable<(StoragePath, Exception?)> UploadBatch(IAsyncEnumerable<(Stream, StoragePath, IProgress<double>?)> items, CancellationToken ct = default)
            => Helpers.RunBatch(items, x => x.Item2, (x, token) => Upload(x.Item1, x.Item2, x.Item3, token), 16, ct);

        public IAsyncEnumerable<(StoragePath, Exception?)> DownloadBatch(IAsyncEnumerable<(StoragePath, Stream, IProgress<double>?)> items, CancellationToken ct = default)
            => Helpers.RunBatch(items, x => x.Item1, (x, token) => Download(x.Item1, x.Item2, x.Item3, token), 16, ct);

        public async Task<Stream> StreamRange(StoragePath src, long offset, long? length = null, CancellationToken ct = default)
        {
            if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset), "Offset cannot be negative");
            if (length.HasValue && length.Value < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length cannot be negative");

            // With no length, the open stream positioned at offset is returned as is, and the
            // caller owns it and must dispose it.
            var file = new FileStream(MapPath(src), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            file.Seek(offset, SeekOrigin.Begin);
            if (!length.HasValue)
                return file;

            // A bounded range is read out, so the caller gets a stream that ends with the range
            await using (file)
            {
                // The size is clamped to the bytes left after offset. A 100-byte file read at
                // offset 90 with length 50 gives min(50, 10) = 10 bytes, and an offset past the
                // end gives 0 through Math.Max.
                var buffer = new byte[Math.Max(0, Math.Min(length.Value, file.Length - offset))];
                await file.ReadExactlyAsync(buffer, ct);
                return new MemoryStream(buffer);
            }
        }

        /// <summary>
        /// The segments are combined after the root; root /data with segments a and b gives
        /// /data/a/b.
        /// </summary>
        private string MapPath(StoragePath path)
            => Path.Combine([this.RootPath, .. path.Segments]);
    }
}

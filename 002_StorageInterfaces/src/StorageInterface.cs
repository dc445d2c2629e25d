/*
 * Defines the contract for a storage backend addressed by StoragePath, covering metadata, file and
 * directory operations, links, stream transfers, ranged reads and text search. Every operation is
 * asynchronous and accepts an optional CancellationToken. The batch methods take an async sequence
 * of items and yield each path paired with a nullable exception. Grep is the only member with a
 * body: it hands this instance to a shared helper.
 */
namespace StorageInterfaces;

public interface StorageInterface {

  /// <summary>
  /// ModifiedAt must be passed but may be null, while CreatedAt and Size default to null, so a
  /// backend can leave out any of these values.
  /// </summary>
  public readonly record struct DirectoryListItem(StoragePath Path, bool IsDirectory, DateTimeOffset? ModifiedAt, DateTimeOffset? CreatedAt = null, ulong? Size = null);

  // Name of the storage
  string GetName();

  // Info about the storage, e.g. the username on a webdav host
  string GetDisplayInfo();

  Task<IReadOnlyDictionary<string, string>> GetMetadata(StoragePath path, CancellationToken ct = default);
  Task SetMetadata(StoragePath path, IReadOnlyDictionary<string, string> metadata, CancellationToken ct = default);

  Task<bool> FileExists(StoragePath path, CancellationToken ct = default);

  Task FileMove(StoragePath path, StoragePath dst, CancellationToken ct = default);
  /// <summary>
  /// Each input pair holds a source and a destination, and each result pairs a path with an
  /// exception or null.
  /// </summary>
  IAsyncEnumerable<(StoragePath, Exception?)> FileMoveBatch(IAsyncEnumerable<(StoragePath,StoragePath Dest)> items, CancellationToken ct = default);

  Task FileCopy(StoragePath path, StoragePath dst, CancellationToken ct = default);

  Task FileDelete(StoragePath src, CancellationToken ct = default);
  /// <summary>
  /// Works like the move batch, but each input item is a single path.
  /// </summary>
  IAsyncEnumerable<(StoragePath Path, Exception? e)> FileDeleteBatch(IAsyncEnumerable<StoragePath> items, CancellationToken ct = default);

  Task<string> FileGetLink(StoragePath src, CancellationToken ct = default);

  Task<bool> DirectoryExists(StoragePath path, CancellationToken ct = default);

  IAsyncEnumerable<DirectoryListItem> DirectoryList(StoragePath dir, string? nameRegexPattern = null, CancellationToken ct = default);

  Task DirectoryCreate(StoragePath path, CancellationToken ct = default);
  Task DirectoryDelete(StoragePath path, bool recursive = false, CancellationToken ct = default);

  Task DirectoryMove(StoragePath path, StoragePath dst, CancellationToken ct = default);
  Task DirectoryCopy(StoragePath path, StoragePath dst, CancellationToken ct = default);

  /// <summary>
  /// The data is read from a stream the caller supplies, and progress is reported as a double
  /// through the optional IProgress.
  /// </summary>
  Task Upload(Stream localSrc, StoragePath dst, IProgress<double>? onProgress = null, CancellationToken ct = default);
  Task Download(StoragePath src, Stream localDst, IProgress<double>? onProgress = null, CancellationToken ct = default);

  IAsyncEnumerable<(StoragePath,Exception?)> UploadBatch(IAsyncEnumerable<(Stream,StoragePath,IProgress<double>?)> items, CancellationToken ct = default);

  IAsyncEnumerable<(StoragePath,Exception?)> DownloadBatch(IAsyncEnumerable<(StoragePath,Stream,IProgress<double>?)> items, CancellationToken ct = default);

  /// <summary>
  /// Starts reading at offset, and length is optional.
  /// </summary>
  Task<Stream> StreamRange(StoragePath src, long offset, long? length = null, CancellationToken ct = default);

  /// <summary>
  /// Regex search files under the path for matching lines, optionally including subdirectories
  /// </summary>
  IAsyncEnumerable<GrepMatch> Grep(StoragePath path, string pattern, bool ignoreCase = false, bool recursive = false, CancellationToken ct = default) {
    // Implementations get this default unless they override it, and passing this lets the helper
    // work against the same storage instance.
    return StorageInterfaces.Helpers.Grep(this, path, pattern, ignoreCase, recursive, ct);
  }
}

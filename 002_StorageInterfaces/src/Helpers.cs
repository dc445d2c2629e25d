using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace StorageInterfaces;

public static class Helpers
{
  /// <summary>
  /// Runs the items with at most parallel operations at once and yields one result per item,
  /// keyed by the given selector, with a null exception on success.
  /// </summary>
  public static async IAsyncEnumerable<(StoragePath, Exception?)> RunBatch<T>(IAsyncEnumerable<T> items, Func<T, StoragePath> key, Func<T, CancellationToken, Task> action, int parallel, [EnumeratorCancellation] CancellationToken ct = default)
  {
    var results = Channel.CreateUnbounded<(StoragePath, Exception?)>();
    var producer = Parallel.ForEachAsync(items, new ParallelOptions { MaxDegreeOfParallelism = parallel, CancellationToken = ct }, async (item, token) =>
    {
      try { await action(item, token); results.Writer.TryWrite((key(item), null)); }
      catch (Exception e) { results.Writer.TryWrite((key(item), e)); }
    }).ContinueWith(t => results.Writer.TryComplete(t.Exception?.InnerException));
    await foreach (var result in results.Reader.ReadAllAsync(ct))
      yield return result;
    await producer;
  }

  private const string Separator = "<::sep::>";

  /// <summary>
  /// Builds a storage from its definition "NAME&lt;::sep::&gt;KIND&lt;::sep::&gt;FIELDS...":
  /// local: PATH; s3: URL, BUCKET, PREFIX, ACCESSKEY, SECRETKEY (or one s3://bucket/prefix URI);
  /// webdav: SERVERURL, BASEPATH, USERNAME, PASSWORD; nextcloud: SHARELINK.
  /// On failure the reason goes to log and false is returned.
  /// </summary>
  public static bool TryCreate(string storageDef, out StorageInterface? storage, Action<string> log)
  {
    storage = null;
    string[] f = (storageDef ?? string.Empty).Split(Separator);
    if (f.Length < 3 || string.IsNullOrWhiteSpace(f[0]))
    {
      log($"expected NAME{Separator}KIND{Separator}..., got {f.Length} field(s)");
      return false;
    }
    try
    {
      storage = (f[1].ToLowerInvariant(), f.Length) switch
      {
        ("local", 3) => new LocalInterface(f[0], f[2]),
        ("s3", 3) => new S3Interface(f[2]),
        ("s3", 7) => new S3Interface(f[0], f[2], f[3], f[4], f[5], f[6]),
        ("webdav", 6) => new WebDAVInterface(f[0], f[2], f[3], f[4], f[5]),
        ("nextcloud", 3) => new WebDAVInterface(f[0], f[2]),
        _ => null,
      };
    }
    catch (Exception e)
    {
      log($"cannot create {f[1]} storage '{f[0]}': {e.Message}");
      return false;
    }
    if (storage == null)
      log($"unknown storage kind '{f[1]}' with {f.Length} fields");
    return storage != null;
  }

  public enum EntryNameResult { OK, Empty, InvalidCharacters }

  /// <summary>
  /// A name must be a StoragePath segment every backend takes: not "." or "..", and without
  /// separators, control characters or characters Windows refuses.
  /// </summary>
  public static EntryNameResult ValidateFilename(string name)
  {
    if (string.IsNullOrWhiteSpace(name))
      return EntryNameResult.Empty;
    if (name is "." or ".." || name.Any(ch => ch <= '\x1F' || ch == '\x7F' || "/\\:*?\"<>|".Contains(ch)))
      return EntryNameResult.InvalidCharacters;
    return EntryNameResult.OK;
  }

  public static async IAsyncEnumerable<GrepMatch> Grep(StorageInterface storage, StoragePath path, string pattern, bool ignoreCase, bool recursive, [EnumeratorCancellation] CancellationToken ct = default)
  {
    var regex = new Regex(pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
    await foreach (var item in storage.DirectoryList(path, null, ct))
    {
      if (item.IsDirectory)
      {
        if (recursive)
          await foreach (var match in Grep(storage, item.Path, pattern, ignoreCase, recursive, ct))
            yield return match;
        continue;
      }
      using var stream = new MemoryStream();
      await storage.Download(item.Path, stream, null, ct);
      stream.Position = 0;
      using var reader = new StreamReader(stream);
      int lineNumber = 0;
      while (await reader.ReadLineAsync(ct) is { } line)
      {
        lineNumber++;
        if (regex.IsMatch(line))
          yield return new GrepMatch(item.Path, lineNumber, line);
      }
    }
  }
}

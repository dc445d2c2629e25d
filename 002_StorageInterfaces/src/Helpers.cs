using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace StorageInterfaces;

public static class Helpers
{
  /// <summary>
  /// Runs the items with at most maxParallel operations at once and yields one result per item,
  /// keyed by the given selector, with a null exception on success.
  /// </summary>
  public static async IAsyncEnumerable<(StoragePath, Exception?)> RunBatch<T>(IAsyncEnumerable<T> items, Func<T, StoragePath> key, Func<T, CancellationToken, Task> action, int maxParallel, [EnumeratorCancellation] CancellationToken ct = default)
  {
    var results = Channel.CreateUnbounded<(StoragePath, Exception?)>();
    var producer = Task.Run(async () =>
    {
      using var gate = new SemaphoreSlim(maxParallel);
      var running = new List<Task>();
      try
      {
        await foreach (var item in items.WithCancellation(ct))
        {
          await gate.WaitAsync(ct);
          running.Add(Task.Run(async () =>
          {
            try { await action(item, ct); results.Writer.TryWrite((key(item), null)); }
            catch (Exception e) { results.Writer.TryWrite((key(item), e)); }
            finally { gate.Release(); }
          }));
        }
        await Task.WhenAll(running);
        results.Writer.TryComplete();
      }
      catch (Exception e) { await Task.WhenAll(running); results.Writer.TryComplete(e); }
    });
    await foreach (var result in results.Reader.ReadAllAsync(ct))
      yield return result;
    await producer;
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

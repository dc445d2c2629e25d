using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Once.CoachBoard.DAL.Repositories;

/// <summary>Training saves still being written, so the program can wait for them before it exits.</summary>
public static class PendingBoardSaves
{
    private static readonly ConcurrentDictionary<Task, byte> pending = new();

    public static bool IsEmpty => pending.IsEmpty;

    public static Task Track(Task save)
    {
        pending[save] = 0;
        save.ContinueWith(t => pending.TryRemove(t, out _), TaskScheduler.Default);
        return save;
    }

    /// <summary>Waits for the pending saves, at most for <paramref name="timeout"/>.</summary>
    public static Task DrainAsync(TimeSpan timeout) =>
        Task.WhenAny(Task.WhenAll(pending.Keys.ToArray()), Task.Delay(timeout));
}

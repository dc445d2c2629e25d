using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.VideoPlayer;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis;

/// <summary>
/// Один живой источник: запись в БД, свой видеоплеер,
/// свои дочерние процессы и свой CancellationTokenSource.
/// </summary>
public sealed class LiveSourceSession
{
    /// <summary>Уникальный id источника.</summary>
    public System.Guid Id { get; } = System.Guid.NewGuid();

    /// <summary>Запись в БД — как у любого локального видео.</summary>
    public DBVideoAnalysis Analysis = null!;

    /// <summary>Видеоплеер этого источника.</summary>
    public VideoPlayer.VideoPlayer SourcePlayer = null!;

    /// <summary>Источник отмены для этого источника.</summary>
    public CancellationTokenSource Cts = new();

    /// <summary>Задача запуска источника.</summary>
    public Task<LiveStartStatus>? StartTask;

    /// <summary>Имя потока.</summary>
    public string? StreamToLink;

    /// <summary>Процесс фейкового слушателя.</summary>
    public Process? FakeListenerProcess;

    /// <summary>Процесс вывода потока.</summary>
    public Process? StreamOutProcess;

    /// <summary>
    /// После пометки как disposed последующие операции (Cancel/Remove) должны быть no-op.
    /// </summary>
    public volatile bool Disposed;

    /// <summary>
    /// Синхронно килим отслеживаемые процессы без ожидания и обнуляем ссылки на них.
    /// </summary>
    public void KillTracked()
    {
        // Kill failures are swallowed so one exited process does not stop the other from being
        // killed.
        try { FakeListenerProcess?.Kill(); } catch { /* Already gone. */ }
        FakeListenerProcess = null;

        try { StreamOutProcess?.Kill(); } catch { /* Already gone. */ }
        StreamOutProcess = null;
    }

    /// <summary>
    /// Синхронный cancel-and-forget для пути удаления: выполняется один раз,
    /// останавливает процессы, освобождает AwakeLease и закрывает плеер,
    /// если источник был открыт.
    /// </summary>
    public void CancelAndCleanup()
    {
        // Interlocked.Exchange lets only the first caller past, even if several threads call at
        // once; every later call returns here without touching the processes, lease or player.
        if (Interlocked.Exchange(ref _cleanupStarted, 1) != 0) return;
        // Set before cancelling, so Cancel/Remove paths that check Disposed treat the session as
        // finished.
        Disposed = true;
        try { Cts.Cancel(); } catch { /* Already cancelled. */ }
        KillTracked();

        try { AwakeLease?.Dispose(); } catch { /* Lease already disposed. */ }
        AwakeLease = null;

        // Read once into a local so the continuation uses the same task that was checked for null.
        var task = StartTask;
        if (task == null) return;
        // Closing runs after the start task settles, so this method never blocks on it. The player
        // is closed only when start completed with Opened; a faulted, cancelled or non-opened
        // start leaves it alone.
        task.ContinueWith(t =>
        {
            if (t.Status == TaskStatus.RanToCompletion && t.Result == LiveStartStatus.Opened)
            {
                try { SourcePlayer?.CloseVideo(); }
                catch { /* Do nothing */ }
            }
        });
    }

    private int _cleanupStarted;
    public IDisposable? AwakeLease;
}

/*
 * Records whole-document undo steps by serializing every symbol, the pause timeline and the camera
 * into a DocState, then restoring such a state on undo or redo. Discrete actions call Capture,
 * make their change, then Push, which snapshots again and stores a step only if the two states
 * differ. Property edits instead open a run with BeginRun; the first call captures the
 * before-state, later calls on the same key and timeline place extend it, and FlushPendingRun
 * turns it into one step. Undo, Redo, Capture, Unchanged and Push all flush an open run first, so
 * a run always lands as its own step before anything else.
 */
using System;
using System.Collections.Generic;
using NLog;
using Once.Drawing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Timeline;
using Once.Drawing.Undo;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Whole-document undo: one step per symbol and label action, with
/// property edits on the same key merged into a single run step.
/// </summary>
internal sealed class DocumentUndo
{
    /// <summary>
    /// Required hooks into the host that reach selection, timeline, seeking and redraw; Snapshot
    /// and Restore call them without null checks.
    /// </summary>
    public required Func<PauseTimeline> GetPauses;
    public required Func<DrawingSymbol[]> GetSelection;
    public required Action<DrawingSymbol[], bool> SetSelection;
    public required Func<TimelineTime> GetNow;
    public required Func<double> GetAmbientNow;
    public required Action<TimelineTime> RestoreSeek;
    public required Action<TimelineTime> RestoreWithoutSeek;
    public required Action AfterRestore;
    public required Action AfterChange;
    public required Action<string> ForeignStep;
    public required Action Invalidate;
    /// <summary>
    /// Optional hooks: without GetCamera no camera is saved, and without SetCamera a restore leaves
    /// the camera alone.
    /// </summary>
    public Func<CameraPerspective> GetCamera;
    public Action<CameraPerspective> SetCamera;
    public Action BeforeStep;
    public Action<bool> AfterStep;
    public bool OwnScope;

    private readonly UndoRedoStack _stack = new(200);
    /// <summary>
    /// The owner's live symbol list and its lock; every read or write of the list here happens
    /// inside that lock.
    /// </summary>
    private readonly List<DrawingSymbol> _symbols;
    private readonly object _symbolsLock;
    private static readonly Logger NewLog = LogManager.GetLogger("NewDrawing");

    public DocumentUndo(List<DrawingSymbol> symbols, object symbolsLock)
    {
        _symbols = symbols;
        _symbolsLock = symbolsLock;
    }

    /// <summary>
    /// An open run counts as undoable because Undo flushes it into a step before undoing.
    /// </summary>
    public bool CanUndo => _stack.CanUndo || _pendingPropUndo != null;
    /// <summary>
    /// Redo is off while a run is open, since Redo would first flush that run as a new step.
    /// </summary>
    public bool CanRedo => _stack.CanRedo && _pendingPropUndo == null;
    public event Action Changed { add => _stack.Changed += value; remove => _stack.Changed -= value; }

    /// <summary>
    /// "6->5 syms, 3 changed[, pauses]" between two captured states - undo
    /// inspection, not logic.
    /// </summary>
    private static string DocDelta(object afterState, object beforeState)
    {
        // Yields counts for log lines only. Example: 6 symbols before, 5 after, 3 differing
        // strings in the first 5 slots, pause JSON changed gives "6->5 syms, 3 changed, pauses".
        if (afterState is not DocState a || beforeState is not DocState b)
        {
            return "?";
        }

        var changed = 0;
        var n = Math.Min(a.Symbols.Count, b.Symbols.Count);
        for (var i = 0; i < n; i++)
        {
            // The reference check is a fast path: Snapshot shares unchanged strings, so most equal
            // slots match without a string compare.
            if (!ReferenceEquals(a.Symbols[i], b.Symbols[i]) && a.Symbols[i] != b.Symbols[i])
            {
                changed++;
            }
        }

        var syms = a.Symbols.Count == b.Symbols.Count
            ? $"{a.Symbols.Count} syms"
            : $"{b.Symbols.Count}->{a.Symbols.Count} syms";
        return $"{syms}, {changed} changed" + (a.Pauses == b.Pauses ? "" : ", pauses");
    }

    private static bool DocEquals(object afterState, object beforeState)
    {
        if (afterState is not DocState a || beforeState is not DocState b)
        {
            return false;
        }

        if (a.Pauses != b.Pauses || a.Symbols.Count != b.Symbols.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Symbols.Count; i++)
        {
            if (!ReferenceEquals(a.Symbols[i], b.Symbols[i]) && a.Symbols[i] != b.Symbols[i])
            {
                return false;
            }
        }

        // Pending keys are compared as sets of equal size; null and an empty list both count as
        // zero keys.
        for (var i = 0; i < a.Symbols.Count; i++)
        {
            var pa = i < a.Pending.Count ? a.Pending[i] : null;
            var pb = i < b.Pending.Count ? b.Pending[i] : null;
            if ((pa?.Count ?? 0) != (pb?.Count ?? 0)
                || pa != null && pb != null && !pa.TrueForAll(pb.Contains))
            {
                return false;
            }
        }

        return true;
    }

    public object Capture()
    {
        // An open run is flushed first so its after-state is not folded into the new action's
        // before-state.
        FlushPendingRun();
        BeforeStep?.Invoke();
        return Snapshot();
    }

    private List<string> _lastCaptureSymbols;

    private object Snapshot()
    {
        var symbols = new List<string>();
        var pending = new List<List<string>>();
        var indices = new List<int>();
        lock (_symbolsLock)
        {
            foreach (var symbol in _symbols)
            {
                symbols.Add(SymbolJson.Serialize(symbol));
                var keys = symbol.PendingEditKeys;
                pending.Add(keys is { Count: > 0 } ? new List<string>(keys) : null);
            }

            foreach (var selected in GetSelection())
            {
                var index = _symbols.IndexOf(selected);
                if (index >= 0)
                {
                    indices.Add(index);
                }
            }
        }

        // Reuses string instances from the previous capture for symbols whose JSON is unchanged,
        // so stored states share memory and DocEquals hits the reference fast path.
        if (_lastCaptureSymbols != null)
        {
            var last = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in _lastCaptureSymbols)
            {
                last.TryAdd(item, item);
            }

            for (var i = 0; i < symbols.Count; i++)
            {
                if (last.TryGetValue(symbols[i], out var shared))
                {
                    symbols[i] = shared;
                }
            }
        }

        _lastCaptureSymbols = symbols;
        // Symbols are serialized one by one above, so this document holds only the pauses and the
        // camera.
        var pauses = SymbolJson.SerializeDocument([], GetPauses(), GetCamera?.Invoke());
        return new DocState(symbols, pauses, indices.ToArray(), GetNow(), pending);
    }

    private bool Restore(object state, bool seek = true)
    {
        if (state is not DocState doc)
        {
            return false;
        }

        // All symbols are deserialized before the shared list is touched, so a parse failure
        // returns false with the list as it was.
        var symbols = new List<DrawingSymbol>(doc.Symbols.Count);
        try
        {
            foreach (var json in doc.Symbols)
            {
                var symbol = SymbolJson.Deserialize(json);
                if (symbol != null)
                {
                    symbols.Add(symbol);
                }
            }

            var (_, pauses, _, _, camera) = SymbolJson.DeserializeDocument(doc.Pauses, 5d);
            GetPauses().ReplaceAll(pauses.Pauses, pauses.Segments);
            SetCamera?.Invoke(camera);
        }
        catch (Exception exception)
        {
            NewLog.Info("UNDO restore failed: " + exception.Message);
            return false;
        }

        int selectedIndex;
        lock (_symbolsLock)
        {
            var selection = GetSelection();
            // Taken before Clear, while the old first selected symbol can still be found in the
            // list.
            selectedIndex = selection is { Length: > 0 } ? _symbols.IndexOf(selection[0]) : -1;
            _symbols.Clear();
            _symbols.AddRange(symbols);
        }

        // Restored symbols are new objects, so the next snapshot starts without the sharing cache.
        _lastCaptureSymbols = null;

        var ambientNow = GetAmbientNow();
        foreach (var symbol in symbols)
        {
            symbol.MarkIntroPlayed(ambientNow);
        }

        // Pending edit keys are put back by position, parallel to the symbol order of the state.
        for (var i = 0; i < symbols.Count && i < doc.Pending.Count; i++)
        {
            var keys = doc.Pending[i];
            if (keys == null)
            {
                continue;
            }

            foreach (var key in keys)
            {
                symbols[i].MarkPendingEdit(key);
            }
        }

        // With seek the playhead moves before selection is set; without it RestoreWithoutSeek runs
        // after selection.
        if (seek)
        {
            RestoreSeek(doc.At);
        }

        var selected = new List<DrawingSymbol>();
        foreach (var index in doc.SelectedIndices)
        {
            // Indices outside the restored list are skipped, e.g. when a symbol failed to
            // deserialize and the list is shorter.
            if (index >= 0 && index < symbols.Count)
            {
                selected.Add(symbols[index]);
            }
        }

        // The flag is true only when the restored first selected index equals the first selected
        // index before the restore.
        SetSelection(selected.ToArray(), doc.SelectedIndices.Length > 0 && doc.SelectedIndices[0] == selectedIndex);
        if (!seek)
        {
            RestoreWithoutSeek(doc.At);
        }

        AfterRestore();
        AfterChange();
        return true;
    }

    /// <summary>
    /// A step that half-applied (a capture failed midway) disappears again by
    /// restoring the captured state; the attempt is logged either way.
    /// </summary>
    public bool Rollback(object before, string logText = "UNDO rollback", bool seek = true)
    {
        var ok = Restore(before, seek);
        NewLog.Info(ok ? logText : logText + " FAILED - the document keeps the state it was left in");
        return ok;
    }

    /// <summary>
    /// The open run: its key, the before-state, the UTC time of its latest edit (idle timer), and
    /// its timeline place.
    /// </summary>
    private (string Key, object Before, DateTime At, TimelineTime? Time)? _pendingPropUndo;
    private string _heldRun;
    /// <summary>
    /// Static, so it is shared by every instance; EndPreview invokes it once and clears it.
    /// </summary>
    public static Action OpenPreview;
    /// <summary>
    /// True only while EndPreview runs the preview callback, so a release in HoldRun then discards
    /// the run instead of recording it.
    /// </summary>
    private bool _dropRun;

    /// <summary>
    /// While <paramref name="key"/> is held, the run that follows it stays
    /// one step instead of flushing on its own timeout. Releasing flushes at
    /// once, so Ctrl+Z reverses the whole drag.
    /// </summary>
    public void HoldRun(string key, bool hold)
    {
        // Releasing a key other than the held one is ignored; holding always flushes any open run
        // first so the held run starts fresh.
        if (!hold && _heldRun != key)
        {
            return;
        }

        if (!hold && _dropRun && _pendingPropUndo is { } dropped && dropped.Key == key)
        {
            _pendingPropUndo = null;
        }

        FlushPendingRun();
        _heldRun = hold ? key : null;
    }

    /// <summary>
    /// The open run on <paramref name="key"/> is cancelled: its captured
    /// state is restored and the run dropped, so nothing is recorded for it.
    /// </summary>
    public bool CancelRun(string key)
    {
        if (_pendingPropUndo is not { } run || run.Key != key)
        {
            return false;
        }

        _pendingPropUndo = null;
        // Rolled back without seeking, so the playhead stays where the cancel happened.
        return Rollback(run.Before, $"UNDO cancel 'edit {key}'", seek: false);
    }

    public bool Unchanged(object before)
    {
        // Flushing first keeps an open run out of this comparison; it becomes its own step.
        FlushPendingRun();
        return DocEquals(Snapshot(), before);
    }

    public void Push(string label, object before, bool look = false) => Push(label, before, look, null);

    public void Push(string label, object before, bool look, Func<(Action Undo, Action Redo)?> alongside)
    {
        FlushPendingRun();
        var after = Snapshot();
        if (DocEquals(after, before))
        {
            return;
        }

        NewLog.Info($"UNDO push '{label}' ({DocDelta(after, before)})");
        // The extra actions are taken only once a step is certain, and run only when the document
        // restore succeeded.
        var extra = alongside?.Invoke();
        _stack.Push(new UndoableAction(
            () =>
            {
                if (Restore(after))
                {
                    extra?.Redo();
                }
            },
            () =>
            {
                if (Restore(before))
                {
                    extra?.Undo();
                }
            },
            label));
        // Steps recorded outside the owner's own scope are reported through ForeignStep; flushed
        // runs do the same.
        if (!OwnScope)
        {
            ForeignStep(label);
        }

        AfterStep?.Invoke(look);
        AfterChange();
    }

    public void FlushPendingRun()
    {
        if (_pendingPropUndo is not (var key, var before, _, _))
        {
            return;
        }

        _pendingPropUndo = null;
        var after = Snapshot();
        if (DocEquals(after, before))
        {
            return;
        }

        NewLog.Info($"UNDO push 'edit {key}' ({DocDelta(after, before)})");
        _stack.Push(new UndoableAction(
            () => Restore(after),
            () => Restore(before),
            "edit " + key));
        if (!OwnScope)
        {
            ForeignStep("edit " + key);
        }

        AfterStep?.Invoke(true);
        AfterChange();
    }

    public void BeginRun(string key, TimelineTime? at = null)
    {
        if (_pendingPropUndo is (var openKey, _, _, var openAt))
        {
            // A missing time on either side counts as the same place. Example: run on "color" at
            // video 12.0; a call at 12.0005 extends it, one at 13.0 flushes and opens a new run.
            var sameTimelinePlace = at is not { } a || openAt is not { } b || SameKeyTime(b, a);
            if (openKey != key || !sameTimelinePlace)
            {
                FlushPendingRun();
            }
        }

        // Capture runs only when no run is open, so the before-state is taken once per run.
        var run = _pendingPropUndo ?? (key, Capture(), DateTime.UtcNow, at);
        if (_pendingPropUndo == null)
        {
            _pendingPropUndo = run;
        }

        // Every call refreshes the idle timer that FlushIfQuiet checks.
        _pendingPropUndo = run with { At = DateTime.UtcNow };
    }

    private static bool SameKeyTime(TimelineTime a, TimelineTime b) =>
        Math.Abs(a.Video - b.Video) < 0.001 && Math.Abs(a.Pause - b.Pause) < 0.001;

    /// <summary>
    /// A held run is still in progress - never flush; every other open run
    /// is flushed once idle for <paramref name="seconds"/>.
    /// </summary>
    public void FlushIfQuiet(double seconds)
    {
        // Example: seconds 1.5 and the last edit 2 s ago flushes the run, unless its key is held.
        if (_pendingPropUndo is (var key, _, var at, _)
            && key != _heldRun
            && (DateTime.UtcNow - at).TotalSeconds > seconds)
        {
            FlushPendingRun();
        }
    }

    public void Undo()
    {
        // A pending preview is closed first, with runs released during it dropped, then any
        // remaining run is flushed before the stack moves.
        EndPreview();
        FlushPendingRun();
        NewLog.Info("UNDO apply");
        _stack.UndoLast();
        Invalidate();
    }

    public void Redo()
    {
        EndPreview();
        FlushPendingRun();
        NewLog.Info("REDO apply");
        _stack.Redo();
        Invalidate();
    }

    private void EndPreview()
    {
        var open = OpenPreview;
        if (open == null)
        {
            return;
        }

        // Cleared before invoking, so a callback that reaches Undo or Redo again finds nothing to
        // close.
        OpenPreview = null;
        _dropRun = true;
        try
        {
            open();
        }
        finally
        {
            // Reset in finally so a throwing callback cannot leave later releases dropping runs.
            _dropRun = false;
        }
    }

    public void Clear() => _stack.Clear();
    public void PushAction(UndoableAction action) => _stack.Push(action);
    public bool TryPopLast(string label) => _stack.TryPopLast(label);

    /// <summary>
    /// One captured document: symbol JSON in list order, pause and camera JSON, selected positions,
    /// playhead time, and per-symbol pending edit keys (null when none).
    /// </summary>
    private sealed record DocState(
        List<string> Symbols,
        string Pauses,
        int[] SelectedIndices,
        TimelineTime At,
        List<List<string>> Pending);
}

/*
 * Keeps a bounded linear history of do/undo pairs. Perform runs an action and then records it,
 * while Push records one the caller has already applied. The undo side is a linked list so the
 * oldest entry can be dropped from the front when Capacity is exceeded. Every change raises
 * Changed.
 */
namespace Once.Drawing.Undo;

using System;
using System.Collections.Generic;

public readonly struct UndoableAction(
    Action @do,
    Action undo,
    string? label = null
){
    public Action Do { get; } = @do;
    public Action Undo { get; } = undo;
    public string? Label { get; } = label;
}

// Linear stack (not a graph): mutate, Push; Undo/Redo move.
public sealed class UndoRedoStack
{
    private readonly LinkedList<UndoableAction> _undo = new();
    private readonly Stack<UndoableAction> _redo = new();

    public UndoRedoStack(int capacity = 200)
    {
        Capacity = capacity;
    }

    public int Capacity { get; set; }
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public event Action? Changed;

    public void Perform(UndoableAction action)
    {
        action.Do();
        Push(action);
    }

    public void Push(UndoableAction action)
    {
        _undo.AddLast(action);
        // With Capacity at zero or below, each push empties the history.
        while (_undo.Count > Capacity && _undo.First is not null)
            _undo.RemoveFirst();
        // A new action makes the undone ones unreachable, so redo history is dropped.
        _redo.Clear();
        Changed?.Invoke();
    }

    public void UndoLast()
    {
        if (_undo.Last is null)
            return;
        var a = _undo.Last.Value;
        _undo.RemoveLast();
        a.Undo();
        _redo.Push(a);
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (_redo.Count == 0)
            return;
        var a = _redo.Pop();
        a.Do();
        _undo.AddLast(a);
        Changed?.Invoke();
    }

    // Drop the newest action when its Label matches
    public bool TryPopLast(string label)
    {
        // Ordinal label match; a null label matches only null. Unlike UndoLast, the action's Undo
        // is not run, only its entry removed.
        if (_undo.Last is null || !string.Equals(_undo.Last.Value.Label, label, StringComparison.Ordinal))
            return false;
        _undo.RemoveLast();
        _redo.Clear();
        Changed?.Invoke();
        return true;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        Changed?.Invoke();
    }
}

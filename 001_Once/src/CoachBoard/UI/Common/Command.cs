using System;
using System.Windows.Input;
using Avalonia.Threading;

namespace Once.CoachBoard.UI.Common;

/// <summary>The coach board's command base.</summary>
public abstract class Command : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public abstract bool CanExecute(object? parameter);

    public abstract void Execute(object? parameter);

    /// <summary>Raised on the UI thread, posted there when called from another thread.</summary>
    public void RaiseCanExecuteChanged()
    {
        if (Dispatcher.UIThread.CheckAccess())
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        else
            Dispatcher.UIThread.Post(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
    }
}

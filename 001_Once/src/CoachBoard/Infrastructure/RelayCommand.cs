using System;
using Once.CoachBoard.UI.Common;

namespace Once.CoachBoard.Infrastructure;

/// <summary>A command with a parameter of type <typeparamref name="T"/>.</summary>
public class RelayCommand<T>(Action<T> execute, Func<T, bool>? canExecute = null) : Command
{
    public override bool CanExecute(object? parameter) => canExecute == null || canExecute(parameter is T t ? t : default!);

    public override void Execute(object? parameter) => execute(parameter is T t ? t : default!);
}

/// <summary>A command without a parameter.</summary>
public class RelayCommand(Action execute, Func<bool>? canExecute = null) : Command
{
    public override bool CanExecute(object? parameter) => canExecute == null || canExecute();

    public override void Execute(object? parameter) => execute();
}

using System;

namespace Once.VideoAnalyser.UI.Common;
    /// <summary>
    /// A generic <see cref="Command"/> class that implements, <see cref="RelayCommand{T}.CanExecute"/> and
    /// <see cref="RelayCommand{T}.Execute"/> for a specific object type <typeparamref name="T"/>
    /// </summary>
    /// <typeparam name="T">The command type.</typeparam>
    public class RelayCommand<T> : Command
    {
	/// <summary>
	/// The command.
	/// </summary>
	private readonly Action<T?> _execute;

	/// <summary>
	/// The execution status logic.
	/// </summary>
	private readonly Func<T?, bool>? _canExecute;

	/// <summary>
	/// Initializes a new instance of the <see cref="RelayCommand{T}"/> class.
	/// </summary>
	/// <param name="execute">The execution logic.</param>
	/// <param name="canExecute">The execution status logic.</param>
	/// <exception cref="ArgumentNullException">
	/// If the <paramref name="execute"/> is <see langword="null"/>.
	/// </exception>
	public RelayCommand(Action<T> execute, Func<T?, bool>? canExecute = null)
        {
            // A null execute is rejected here, so Execute never needs a null check.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <inheritdoc cref="Command.CanExecute"/>
        public override bool CanExecute(object parameter)
        {
            // A null canExecute means the command is always executable. The parameter is cast to
            // T, so a parameter of another type throws InvalidCastException. A null parameter
            // passes for reference types but throws for a value-type T.
            return _canExecute is null || _canExecute((T)parameter);
        }

        /// <inheritdoc cref="Command.Execute"/>
        public override void Execute(object parameter)
        {
            // Uses the same cast as CanExecute, with the same exceptions for a wrongly typed or
            // null parameter.
            _execute((T)parameter);
        }
    }
   
    /// <summary>
    /// A <see cref="Command"/> class that implements, <see cref="RelayCommand.CanExecute"/> and
    /// <see cref="RelayCommand.Execute"/> without a command parameter
    /// </summary>
    public class RelayCommand : Command
    {
	/// <summary>
	/// The command.
	/// </summary>
	private readonly Action _execute;

	/// <summary>
	/// The execution status logic.
	/// </summary>
	private readonly Func<bool>? _canExecute;

	/// <summary>
	/// Initializes a new instance of the <see cref="RelayCommand"/> class.
	/// </summary>
	/// <param name="execute">The execution logic.</param>
	/// <param name="canExecute">The execution status logic.</param>
	/// <exception cref="ArgumentNullException">
	/// If the <paramref name="execute"/> is <see langword="null"/>.
	/// </exception>
	public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <inheritdoc cref="Command.CanExecute"/>
        public override bool CanExecute(object parameter)
        {
            // The command parameter is ignored; only the parameterless delegate decides.
            return _canExecute is null || _canExecute();
        }

        /// <inheritdoc cref="Command.Execute"/>
        public override void Execute(object parameter)
        {
            _execute();
        }
    }

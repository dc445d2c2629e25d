using Avalonia.Threading;
using System.Windows.Input;

namespace Once.VideoAnalyser.UI.Common;


/// <summary>
/// Toolkit Command
/// </summary>
public abstract class Command : ICommand
{
	/// <summary>
	/// CanExecute changed event.
	/// </summary>
	public event EventHandler? CanExecuteChanged;

	/// <inheritdoc/>
	public virtual void Execute(object parameter)
	{
		return;
	}

	/// <inheritdoc/>
	public virtual bool CanExecute(object parameter = null)
	{
		return true;
	}

	/// <summary>
	/// Notifies that can execute has changed.
	/// </summary>
	protected void NotifyExecutionChanged()
	{
		// Raised on the calling thread; RaiseCanExecuteChanged below is the thread-aware variant.
		CanExecuteChanged?.Invoke(this, new EventArgs());
	}

		/// <summary>
		/// Can be called from any thread: raised inline on the UI thread, otherwise posted there
		/// for bound controls.
		/// </summary>
		public void RaiseCanExecuteChanged()
		{
			if (Dispatcher.UIThread.CheckAccess())
				CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			else
				Dispatcher.UIThread.Post(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
		}
}

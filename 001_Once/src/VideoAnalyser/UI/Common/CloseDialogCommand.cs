using Once.VideoAnalyser.Infrastructure.AppEditions;

namespace Once.VideoAnalyser.UI.Common;

/// <summary>
/// Command to close dialogs.
/// </summary>
public class CloseDialogCommand : Command
{
	/// <summary>
	/// The viewmodel.
	/// </summary>
	private readonly DialogViewModelBase viewModel;

	/// <summary>
	/// Initializes a new instance of the <see cref="CloseDialogCommand"/> class.
	/// </summary>
	/// <param name="viewModel">The viewmodel.</param>
	public CloseDialogCommand(DialogViewModelBase viewModel)
	{
		this.viewModel = viewModel;
	}

	/// <inheritdoc/>
	public override bool CanExecute(object parameter)
	{
		return true;
	}

	/// <inheritdoc/>
	public override void Execute(object parameter)
	{
		// Closes the dialog passed as the command parameter through the application-wide dialog
		// service. CanExecute is always true.
		VideoAnalyserApplication.DialogService.CloseDialog(parameter);
	}
}

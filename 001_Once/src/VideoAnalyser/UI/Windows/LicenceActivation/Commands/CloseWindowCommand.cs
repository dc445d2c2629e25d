using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Windows.LicenceActivation.Commands;

/// <summary>
/// Closes the activation window without activating: OnClose gets an empty message.
/// </summary>
public class CloseWindowCommand : Common.Command
{
    private readonly WndLicenceActivationViewModel viewModel;

    public CloseWindowCommand(WndLicenceActivationViewModel viewModel)
    {
        this.viewModel = viewModel;
    }

    public override bool CanExecute(object parameter)
    {
        return true;
    }

    public override void Execute(object parameter)
    {
        viewModel.OnClose?.Invoke(string.Empty);
    }
}

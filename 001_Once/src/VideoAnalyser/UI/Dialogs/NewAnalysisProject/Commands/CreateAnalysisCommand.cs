/*
 * Validates the analysis name before closing the new analysis dialog. It can always run, and a
 * null or empty AnalysisName clears IsValidAnalysisName and returns without closing.
 */
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Dialogs.NewAnalysisProject.Commands;

public class CreateAnalysisCommand : Command
{
    private NewAnalysisProjectDialogViewModel viewModel;

    public CreateAnalysisCommand(NewAnalysisProjectDialogViewModel viewModel)
    {
        this.viewModel = viewModel;
    }

    public override bool CanExecute(object parameter)
    {
        return true;
    }

    public override void Execute(object parameter)
    {
        // Reset first, so a flag left false by an earlier attempt clears once a name is given.
        viewModel.IsValidAnalysisName = true;
        if (string.IsNullOrEmpty(viewModel.AnalysisName))
        {
            viewModel.IsValidAnalysisName = false;
            return;
        }
        viewModel.CloseDialogCommand.Execute(viewModel);
    }
}

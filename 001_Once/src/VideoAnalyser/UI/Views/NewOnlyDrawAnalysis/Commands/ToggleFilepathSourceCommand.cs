/*
 * Switches the form between file-system and URL input, based on a string parameter from the view
 * that must be "FileSystem" or "Url".
 */
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Views.NewOnlyDrawAnalysis.Commands
{
    public class ToggleFilepathSourceCommand : Command
    {
        private NewOnlyDrawAnalysisViewModel viewModel;

        public ToggleFilepathSourceCommand(NewOnlyDrawAnalysisViewModel viewModel) => this.viewModel = viewModel;

        public override bool CanExecute(object? parameter) => true;

        public override void Execute(object? parameter)
        {
            // Any other parameter returns before anything is cleared, so an unknown value leaves
            // the form untouched.
            if(parameter == null || !IsParameterValid(parameter as string))
            { return; }

            // Switching clears path and name, so a value entered for one source is never carried
            // into the other.
            viewModel.VideoFilepath = string.Empty;
            viewModel.AnalysisName = string.Empty;

            // Both branches set the two flags as a pair, keeping exactly one source active.
            if (parameter as string == "FileSystem")
            {
                viewModel.IsFilepathFromComputer = true;
                viewModel.IsFilepathFromUrl = false;
            }
            else if (parameter as string == "Url")
            {
                viewModel.IsFilepathFromComputer = false;
                viewModel.IsFilepathFromUrl = true;
            }
        }

        private bool IsParameterValid(string parameter)
        {
            var isValid = false;

            if(parameter == "FileSystem" || parameter ==  "Url")
            {
                isValid = true;
            }

            return isValid;
        }
    }
}

/*
 * Switches the New Analysis form between file system, URL and camera sources. It clears the video
 * path and name, then sets exactly one of the three source flags on the view model.
 */
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Views.NewAnalysis.Commands
{
    public class ToggleFilepathSourceCommand : Common.Command
    {
        private NewAnalysisViewModel viewModel;

        public ToggleFilepathSourceCommand(NewAnalysisViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }

        public override void Execute(object parameter)
        {
            // A non-string or unrecognised parameter is ignored, and the form keeps its values.
            if (parameter == null || !IsParameterValid(parameter as string))
            {
                return;
            }

            // Camera is refused when live analysis is not licensed; this check runs before the
            // fields are cleared, so the form keeps its values.
            if (parameter as string == "Camera" && !viewModel.IsLiveAvailableInProduct)
            {
                return;
            }

            // Clear Textbox
            viewModel.VideoFilepath = string.Empty;
            viewModel.AnalysisName = string.Empty;
        
            // Setting IsFilepathFromComputer also raises notices for the watermark and icon, so
            // the input switches between its folder and link look.
            if (parameter as string == "FileSystem")
            {
                viewModel.IsFilepathFromComputer = true;
                viewModel.IsFilepathFromUrl = false;
                viewModel.IsLiveAnalysis = false;
                return;
            }

            if (parameter as string == "Url")
            {
                viewModel.IsFilepathFromComputer = false;
                viewModel.IsFilepathFromUrl = true;
                viewModel.IsLiveAnalysis = false;
                return;
            }

            if (parameter as string == "Camera")
            {
                viewModel.IsFilepathFromComputer = false;
                viewModel.IsFilepathFromUrl = false;
                viewModel.IsLiveAnalysis = true;
                return;
            }
        }

        /// <summary>
        /// Check if parameter is set to either "FileSystem", "Url" or "Camera"
        /// </summary>
        private bool IsParameterValid(string parameter)
        {
            var result = false;

            if (parameter == "FileSystem" || parameter == "Url" || parameter == "Camera")
            {
                result = true;
            }

            return result;
        }
    }
}

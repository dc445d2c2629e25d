/*
 * Opens a video file dialog and fills the form's video path and analysis name from the chosen
 * file, with the name taken as the file name without extension.
 */
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Views.Settings;
using System.IO;

namespace Once.VideoAnalyser.UI.Views.NewOnlyDrawAnalysis.Commands
{
    public class SetVideoFilepathCommand : Command
    {
        private NewOnlyDrawAnalysisViewModel viewModel;

        public SetVideoFilepathCommand(NewOnlyDrawAnalysisViewModel viewModel) => this.viewModel = viewModel;

        /// <summary>
        /// The browse action is enabled only while the source is the computer, not in URL mode.
        /// </summary>
        public override bool CanExecute(object? parameter) => viewModel.IsFilepathFromComputer;

        public override void Execute(object? parameter)
        {
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var filepaths = await viewModel.DialogService.ShowOpenVideoDialog(Labels.GetLabel("AnalyseOFDTitle"), true, false);
                if (filepaths != null)
                {
                    viewModel.VideoFilepath = filepaths[0];
                    // For example, choosing match.mp4 sets the name to match, overwriting any name
                    // typed earlier.
                    viewModel.AnalysisName = Path.GetFileNameWithoutExtension(filepaths[0]);
                }
            });
        }
    }
}

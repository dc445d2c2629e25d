/*
 * Opens a video file dialog and puts the first chosen file into the form, naming the analysis
 * after it.
 */
using System.IO;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Avalonia.Threading;

namespace Once.VideoAnalyser.UI.Views.NewAnalysis.Commands
{
    public class SetVideoFilepathCommand : Common.Command
    {
        private NewAnalysisViewModel viewModel;

        public SetVideoFilepathCommand(NewAnalysisViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public override bool CanExecute(object parameter)
        {
            // Enabled only while the file system is the selected source.
            return viewModel.IsFilepathFromComputer;
        }

        public override void Execute(object parameter)
        {
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // prompt for File path
                var filepaths = await viewModel.DialogService.ShowOpenVideoDialog(
                    Labels.GetLabel("AnalyseOFDTitle"), false,false);
                if (filepaths != null)
                {
                    viewModel.VideoFilepath = filepaths[0];
                    // Replaces any typed name with the file name minus its extension; for example,
                    // "/videos/final.mp4" gives "final".
                    viewModel.AnalysisName = Path.GetFileNameWithoutExtension(filepaths[0]);    
                }
            });
            
        }
    }
}

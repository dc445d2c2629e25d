/*
 * Lets the user pick where the live video stream is saved: it runs the save dialog on the UI
 * thread and stores the chosen path in the view model.
 */
using System;
using Avalonia.Threading;
using UICommon = Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Views.NewLiveAnalysis.Commands
{
    public class SetVideoFilepathCommand : UICommon.Command
    {
        NewLiveAnalysisViewModel viewModel;

        public SetVideoFilepathCommand(NewLiveAnalysisViewModel viewModel)
        {
            this.viewModel = viewModel;
        }
        public override bool CanExecute(object? parameter)
        {
            return true;
        }

        public override void Execute(object? parameter)
        {
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var filePath = await viewModel.DialogService.ShowSaveVideostreamDialog("Where to save the video stream");
                // A cancelled or empty choice keeps the previous path.
                if (string.IsNullOrEmpty(filePath) == false)
                {
                    viewModel.VideoFilepath = filePath;
                }
            });
        }
    }
}

/*
 * Lets the user pick an analysis file and stores its path on the view model, where
 * CreateAnalysisCommand uses it to import instead of creating a fresh analysis.
 */
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Views.NewOnlyDrawAnalysis.Commands
{
    public class ImportAnalysisCommand : Command
    {
        private NewOnlyDrawAnalysisViewModel viewModel;

        public ImportAnalysisCommand(NewOnlyDrawAnalysisViewModel viewModel) => this.viewModel = viewModel;

        public override bool CanExecute(object? parameter) => true;

        public override void Execute(object? parameter)
        {
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var filepaths = await viewModel.DialogService.ShowImportAnalysisXmlDialog(Labels.GetLabel("AnalysisImportXmlDialog_Title"));
                // Cancelling keeps the previous import path; only the first chosen file is kept.
                if (filepaths != null && filepaths.Length > 0)
                {
                    viewModel.ImportAnalysisFilepath = filepaths[0];
                }
            });
        }
    }}

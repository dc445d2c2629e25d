/*
 * Lets the user pick an analysis file and stores it as the import path. If the file parses as XML,
 * an empty analysis name and an empty video path are filled from the root element's title and
 * videoFilepath attributes.
 */
using System.IO;
using Once.VideoAnalyser.Localization;
using System.Xml.Linq;
using System.Linq;
using Once.VideoAnalyser.UI.Common;
using Avalonia.Threading;

namespace Once.VideoAnalyser.UI.Views.NewAnalysis.Commands
{
    public class ImportAnalysisCommand : Common.Command
    {
        private NewAnalysisViewModel viewModel;

        public ImportAnalysisCommand(NewAnalysisViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }

        public override void Execute(object parameter)
        {
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // prompt for File path
                var filepaths = await viewModel.DialogService.ShowImportAnalysisXmlDialog(
                    Labels.GetLabel("AnalysisImportXmlDialog_Title"));

                // Nothing to import when the dialog was cancelled.
                if (filepaths == null || !filepaths.Any())
                {
                    return;
                }

                // Stored before parsing, so a file that is not XML is still handed to
                // CreateAnalysisCommand as the import.
                viewModel.ImportAnalysisFilepath = filepaths[0];

                try
                {
                    var xmlContent = System.IO.File.ReadAllText(filepaths[0]);
                    var parsedContent = XDocument.Parse(xmlContent);

                    // check nul title => read xml title
                    if (string.IsNullOrEmpty(viewModel.AnalysisName))
                    {
                        // A missing attribute makes .Value throw, and the catch below skips the
                        // remaining step, so a file with no title leaves the video path untouched
                        // too.
                        viewModel.AnalysisName = parsedContent.Root
                            .Attribute("title").Value;
                    }

                    if (string.IsNullOrEmpty(viewModel.VideoFilepath))
                    {
                        viewModel.VideoFilepath = parsedContent.Root
                            .Attribute("videoFilepath").Value;
                    }
                }
                catch
                {
                    // error while fetching Xml values
                }
            });
        }
    }
}

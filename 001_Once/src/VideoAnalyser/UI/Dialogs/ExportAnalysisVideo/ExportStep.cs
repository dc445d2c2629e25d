/*
 * Names two dialog steps; SelectExportType is 0, which makes it the default.
 */
namespace Once.VideoAnalyser.UI.Dialogs.ExportAnalysisVideo;

public enum ExportStep
{
    SelectExportType,
    SetupActionsExport
}

/*
 * Three export layouts; SingleVideoFile is 0, so it is the default.
 */
namespace Once.VideoAnalyser.UI.Dialogs.ExportAnalysisVideo;

public enum VideoExportType
{
    SingleVideoFile,
    SingleVideoFolder,
    MultipleVideoFolders
}

using System;
using System.Threading;
using System.Threading.Tasks;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.Dialogs.Common;
using Once.VideoAnalyser.UI.Dialogs.ExportAnalysisVideo;
using Once.VideoAnalyser.UI.Dialogs.VideoExportProgress;

namespace Once.VideoAnalyser.UI.Dialogs.ExportOptions;

/// <summary>Runs an export chosen in the export options dialog behind the export progress dialog.</summary>
public static class ExportOptionsProgress
{
    /// <summary>
    /// Asks for the target (a file for a single video, else a folder), then runs the export and
    /// tells how it ended; no target counts as cancelled.
    /// </summary>
    public static async Task<StateProgressDialog> ShowExportOptionsDialogViewModel_ProcessFilePathAsync(this VideoExportProgressDialogViewModel progress,
        ExportOptionsDialogViewModel options, Func<VideoExportType, string> askPath, Func<CancellationToken, Task> process)
    {
        if (string.IsNullOrEmpty(askPath(options.ExportType)))
        {
            return StateProgressDialog.Canceled;
        }

        using var cancellation = new CancellationTokenSource();
        try
        {
            await process(cancellation.Token);
            progress.Complete();
            return cancellation.IsCancellationRequested ? StateProgressDialog.Canceled : StateProgressDialog.Completed;
        }
        catch (OperationCanceledException)
        {
            return StateProgressDialog.Canceled;
        }
        catch (Exception)
        {
            return StateProgressDialog.Faulted;
        }
    }

    /// <summary>The target of an export: a video file for a single video, else a folder.</summary>
    public static async Task<Uri> ShowSaveFileDialog(this DialogService dialogService, VideoExportType exportType)
    {
        string path = exportType == VideoExportType.SingleVideoFile
            ? await dialogService.ShowSaveVideostreamDialog(Labels.GetLabel("ExportOptionsDialog_Title"))
            : await dialogService.ShowFolderBrowserDialog(Labels.GetLabel("ExportOptionsDialog_Title"));
        return string.IsNullOrEmpty(path) ? null : new Uri(path);
    }
}

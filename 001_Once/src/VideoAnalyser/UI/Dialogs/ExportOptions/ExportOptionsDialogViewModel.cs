using System.Collections.ObjectModel;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Dialogs.ExportAnalysisVideo;

namespace Once.VideoAnalyser.UI.Dialogs.ExportOptions;

/// <summary>
/// The choices of the older export options dialog: what is exported, how, and which texts are
/// burnt into the video.
/// </summary>
public class ExportOptionsDialogViewModel : DialogViewModelBase
{
    public VideoExportType ExportType { get; set; }
    public bool IsUploadToCloudOptionSelected { get; set; }
    public BitrateOption Bitrate { get; set; } = new("8M", "libx264");
    public double Framerate { get; set; } = 25;
    public bool CopyAudioIfAvailable { get; set; } = true;
    public bool IncludeActionName { get; set; }
    public bool IncludeActionNumber { get; set; }
    public bool IncludeCategoryName { get; set; }
    public bool IncludeNotes { get; set; }
    public bool IncludeLabels { get; set; }
    public bool IncludeActionVideoActionName { get; set; }
    public bool IncludeActionVideoActionNumber { get; set; }
    public bool IncludeActionVideoCategoryName { get; set; }
    public bool IncludeActionVideoNote { get; set; }
    public bool IsActionVideoRemarkEnabled { get; set; }

    /// <summary>A link is shared only when the export is uploaded.</summary>
    public bool LinkShared => IsUploadToCloudOptionSelected;

    /// <summary>The actions to export, in export order.</summary>
    public ObservableCollection<DBVideoAction> SortedActionList { get; set; } = new();

    public static string GetExportTypeString(VideoExportType exportType) => exportType.ToString();
}

/// <summary>A video bitrate ("8M") with the codec it is encoded with; reads as the bitrate text.</summary>
public sealed record BitrateOption(string Value, string Codec)
{
    public static implicit operator string(BitrateOption option) => option?.Value;
}

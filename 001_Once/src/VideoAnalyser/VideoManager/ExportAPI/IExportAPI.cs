namespace Once.VideoAnalyser.VideoManager.ExportAPI;

/// <summary>
/// The client of the maker's cloud video export service, handed to VideoExportManager for uploads.
/// That service cannot be reached from here, so it offers nothing and uploads are not made.
/// </summary>
public class IExportAPI
{
}

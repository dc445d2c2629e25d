namespace Once.VideoAnalyser.Communication.Mobile.Uploaders;

/// <summary>
/// Uploads the notes of an exported video to the maker's cloud, for the mobile app. That service
/// cannot be reached from here, so it offers nothing and no notes are uploaded.
/// </summary>
public class CloudNotesUploader
{
}

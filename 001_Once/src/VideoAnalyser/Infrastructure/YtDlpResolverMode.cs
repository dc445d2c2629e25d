namespace Once.VideoAnalyser.Infrastructure;

/// <summary>
/// Which yt-dlp resolves online video links: the one the program installs and manages, or an
/// executable the user names in Settings.
/// </summary>
public enum YtDlpResolverMode
{
    Managed,
    Custom,
}

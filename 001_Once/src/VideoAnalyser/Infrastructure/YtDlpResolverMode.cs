namespace Once.VideoAnalyser.Infrastructure;

/// <summary>Which yt-dlp resolves video page links: the managed install or the user's own program.</summary>
public enum YtDlpResolverMode
{
    Managed,
    Custom
}

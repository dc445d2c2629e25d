namespace Once.VideoAnalyser.Infrastructure.Enums;

/// <summary>The state a video player reports to the views.</summary>
public enum VideoPlayerState
{
    UNDEFINED,
    STOPPED,
    PLAYING,
    PAUSED,
    ENDED
}

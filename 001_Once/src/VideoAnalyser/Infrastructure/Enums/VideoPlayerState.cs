namespace Once.VideoAnalyser.Infrastructure.Enums;

public enum VideoPlayerState
{
    UNDEFINED,
    PLAYING,
    PAUSED,
    STOPPED,
    ENDED
}

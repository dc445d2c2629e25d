namespace Once.VideoAnalyser.AI;

/// <summary>
/// A member of a media set: the frame producers that decode a video and the consumers (trackers)
/// that take their frames. Start begins the member's work, Stop ends it.
/// </summary>
public interface MediaSetInterface
{
    void Start();
    void Stop();
}

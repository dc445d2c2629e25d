// Stand-in for the messages of the maker's native media engine (Nornevia): the commands a
// VideoPlayer loop takes from its queue, in order. OnProcessed runs once the loop has applied a
// message, OnRejected when the player cannot take it.
namespace Nornevia;

public class VideoPlayerMessage
{
    public Action? OnProcessed;
    public Action<string>? OnRejected;
}

public class VideoPlayerMessage_Seek : VideoPlayerMessage { public double Time; }
public class VideoPlayerMessage_SetEndTime : VideoPlayerMessage { public double Time; }
public class VideoPlayerMessage_SetSpeed : VideoPlayerMessage { public double Speed; }
public class VideoPlayerMessage_Continue : VideoPlayerMessage { }
public class VideoPlayerMessage_Pause : VideoPlayerMessage { }
public class VideoPlayerMessage_Play : VideoPlayerMessage { }
public class VideoPlayerMessage_TogglePlayPause : VideoPlayerMessage { }
public class VideoPlayerMessage_ExitLoop : VideoPlayerMessage { }

using System;

namespace Once.Drawing.Timeline;

/// <summary>
/// The heart of the timeline editor: where the editor is right now and
/// the rules that move it. A pure value — every transition returns the
/// next state — so each rule is testable without a player, a screen or
/// a file.
///
/// The video is the source: playback advances the video time and the
/// pause belongs to the frame reached, never the reverse.
/// </summary>
public sealed record Playhead(TimelineTime At, bool Playing)
{
    public static readonly Playhead Stopped = new(TimelineTime.Zero, false);

    /// <summary>
    /// Where playback must stop besides the pauses it reaches: holding
    /// at every pause, and the end of the track when one is given.
    /// </summary>
    public readonly record struct Stops(bool AtPauses, double? TrackEnd);

    /// <summary>Stops playing.</summary>
    public Playhead Halt() => this with { Playing = false };

    /// <summary>The pause authored at this video time, if any.</summary>
    public PauseInterval PauseAt(PauseTimeline map) => map.At(At.Video);

    /// <summary>True while inside the hold of the pause at the current video time.</summary>
    public bool InPauseTime(PauseTimeline map)
    {
        var pause = map.At(At.Video);
        return pause is not null && At.Pause < pause.Duration;
    }

    /// <summary>
    /// The player reported a new video frame. Normal playback is one
    /// transition per device sample: it reaches a pause, hits the end
    /// of the track, or advances to the device's video time. A stopped
    /// device lands the position canonically.
    /// </summary>
    public Playhead OnFrame(
        double video, bool playerPlaying, double actionStart, PauseTimeline map, Stops stops,
        out PlayheadCommand command)
    {
        command = PlayheadCommand.None;
        // The device still shows this video time: the position stays,
        // only whether it plays follows the device.
        if (Math.Abs(video - At.Video) <= map.AtTolerance)
            return this with { Playing = playerPlaying || (Playing && InPauseTime(map)) };

        // A stopped device asserts its time: the frame lands
        // canonically — inside a pause it lands on the pause's start,
        // the only position the editor stores.
        if (!playerPlaying) return new(new(Canonical(video, map), 0), false);
        // While a hold runs, video frames arriving from the device are held back and the position
        // does not advance.
        if (InPauseTime(map))
        {
            command = PlayheadCommand.HoldFrame;
            return this with { Playing = true };
        }

        PauseInterval arrived = null;
        // Forwards, the first pause crossed since the last position;
        // backwards, a pause at the frame reached.
        var from = Math.Max(At.Video, actionStart - map.FrameSeconds);
        if (video > At.Video)
        {
            var crossed = map.Crossed(from, video);
            if (crossed.Count > 0) arrived = crossed[0];
        }
        else arrived = map.At(video);
        var tolerance = map.AtTolerance;

        // The device reports its last frame without ever signalling
        // the end of the track, so running past it is tracked here:
        // unless a pause comes first, the position stays on the end,
        // holding instead of advancing past it.
        var atEnd = stops.TrackEnd is { } end && end > from + tolerance && end <= video + tolerance;
        // The end stops playback only when it comes before the first pause reached; otherwise the
        // pause wins.
        if (atEnd && (arrived is null || stops.TrackEnd.Value < arrived.Video - tolerance))
        {
            command = PlayheadCommand.HoldFrame;
            return new(new(Canonical(Math.Min(video, stops.TrackEnd.Value), map), 0), false);
        }
        if (arrived is null) return new(new(video, 0), true);
        command = PlayheadCommand.HoldFrame;
        // Playback keeps going into the pause's hold unless every pause stops it or the track end
        // was reached too.
        return new(new(arrived.Video, 0), !stops.AtPauses && !atEnd);
    }

    /// <summary>
    /// The canonical position on a video time the device cannot land
    /// on exactly: inside a pause's video the start of its hold,
    /// elsewhere the time unchanged.
    /// </summary>
    public static double Canonical(double video, PauseTimeline map) => map.At(video)?.Video ?? video;

    /// <summary>
    /// Time advanced outside the device frame callback. The elapsed
    /// seconds run down the hold of the pause the position sits on; an
    /// interactive transport keeps the frame held instead, and a hold
    /// run out either asks a paused transport to play or halts. Off a
    /// hold, an ended transport halts and a paused one stops playing.
    /// Returns the desired command so an embedding runtime can enact it.
    /// </summary>
    public Playhead OnTick(double seconds, Transport transport, PauseTimeline map, out PlayheadCommand command)
    {
        command = PlayheadCommand.None;
        var pause = map.At(At.Video);

        // A leftover hold value off any pause is cleared, and one past
        // the pause's hold is clamped to it; a playing position clamped
        // under a paused transport asks for playback.
        var pos = this;
        // A fresh record is built from this one, so the original value stays as it was.
        if (pause is null && At.Pause != 0) pos = this with { At = new(At.Video, 0) };
        if (pause is not null && At.Pause > pause.Duration)
        {
            pos = this with { At = new(At.Video, pause.Duration) };
            // The clamped position has finished its hold, so a paused device is asked to resume
            // video.
            if (Playing && transport == Transport.Paused) command = PlayheadCommand.Play;
        }

        if (!pos.Playing) return pos;

        if (pause is not null && pos.At.Pause < pause.Duration)
        {
            if (transport == Transport.Interactive)
            {
                command = PlayheadCommand.HoldFrame;
                return pos;
            }
            // A negative elapsed time is treated as zero so a hold never runs backwards.
            var t = Math.Min(pos.At.Pause + Math.Max(0, seconds), pause.Duration);
            pos = pos with { At = new(pos.At.Video, t) };
            if (t >= pause.Duration)
            {
                // A hold run out under a paused transport resumes video; under any other transport
                // the position halts.
                if (transport == Transport.Paused) command = PlayheadCommand.Play;
                else pos = pos.Halt();
            }
            return pos;
        }
        if (transport == Transport.Ended) return pos.Halt();
        // A pause whose hold is already fully spent keeps playing until the device moves on, even
        // while the transport reports paused.
        var shown = pause is not null && pos.At.Pause >= pause.Duration;
        return transport == Transport.Paused && !shown ? pos with { Playing = false } : pos;
    }

    /// <summary>
    /// The space key: halts a playing position or starts a stopped one.
    ///
    /// Halting reports the key consumed unless the transport is
    /// interactive, and asks a paused transport to hold its frame when
    /// not inside a pause's hold. Starting reports the key consumed
    /// only inside a pause's hold.
    /// </summary>
    public Playhead OnToggle(Transport transport, PauseTimeline map, out bool consumed, out PlayheadCommand command)
    {
        command = PlayheadCommand.None;
        if (Playing)
        {
            consumed = transport != Transport.Interactive;
            // Outside a hold the device's current frame is held so the halt takes effect on the
            // device too.
            if (transport == Transport.Paused && !InPauseTime(map)) command = PlayheadCommand.HoldFrame;
            return Halt();
        }
        consumed = InPauseTime(map);
        return this with { Playing = true };
    }

    /// <summary>
    /// An explicit move — the slider or a click on the symbols row. The
    /// target lands canonically: inside a pause's video on the pause,
    /// its hold clamped to the pause's length. The position follows an
    /// interactive transport, or a paused one while playing; an
    /// interactive transport holds the frame when the target enters a
    /// pause's hold, a paused one is asked to play when it does not.
    /// </summary>
    public Playhead OnSeek(TimelineTime to, Transport transport, PauseTimeline map, out PlayheadCommand command)
    {
        var pause = map.At(to.Video);
        var position = new TimelineTime(
            pause?.Video ?? to.Video,
            pause is not null ? Math.Clamp(to.Pause, 0, pause.Duration) : 0);
        // A stopped position seeking on a paused transport stays stopped, and an ended transport
        // never follows.
        var following = transport == Transport.Interactive || (Playing && transport == Transport.Paused);
        var enters = pause is not null && position.Pause < pause.Duration;
        command = !following
            ? PlayheadCommand.None
            : transport == Transport.Interactive
                ? enters ? PlayheadCommand.HoldFrame : PlayheadCommand.None
                : enters ? PlayheadCommand.None : PlayheadCommand.Play;
        return new(position, following);
    }
}

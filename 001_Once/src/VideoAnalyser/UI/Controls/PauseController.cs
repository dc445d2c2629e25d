/*
 * Keeps the pauses and speed segments of a PauseTimeline in step with the drawing symbols whose
 * windows, animation keys and effect windows sit on those pauses. The host wires in callbacks for
 * the video time, picture time, play state, pause progress, action bounds and redraw. Instance
 * methods then add, plan, resize, move, merge and remove parts, rewriting every affected symbol
 * under the shared lock. Static helpers read and write user defaults (pause length, new-part
 * length, speed rates, time kind) through AppSettings. Further static helpers decide how the
 * playhead behaves around pauses that hold symbols.
 */
using NLog;
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Effects;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Infrastructure;
using System.Globalization;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>Pauses and speed segments on the time line, and the drawing symbols resting in them.</summary>
internal sealed class PauseController(List<DrawingSymbol> symbols, object symbolsLock)
{
    /// <summary>
    /// Shared with the owner of the symbols list; every scan or rewrite of that list here takes
    /// this lock.
    /// </summary>
    private readonly object _symbolsLock = symbolsLock;
    /// <summary>
    /// Host callbacks, all required at construction; instance methods call them each time they need
    /// the current state rather than caching it.
    /// </summary>
    public required Func<double> GetVideoTime;
    public required Func<double> GetPictureTime;
    public required Func<bool> IsPlayheadPlaying;
    public required Func<double> GetPauseElapsed;
    public required Func<(double Start, double End)?> GetActionTimes;
    public required Action Invalidate;
    /// <summary>
    /// The map every instance method reads and mutates; Replace swaps in a whole new map, and later
    /// calls act on that one.
    /// </summary>
    public PauseTimeline Timeline { get; private set; } = new();

    public void Replace(PauseTimeline timeline) => Timeline = timeline;

    /// <summary>
    /// Fallback pause length used when no stored value parses.
    /// </summary>
    public const double BuiltinPauseSeconds = 5;
    /// <summary>
    /// Used as the length of a newly hosted symbol and as the fallback shown length when a symbol's
    /// presentation span can't be measured.
    /// </summary>
    public required Func<double> GetDefaultPauseSeconds;
    public const string DefaultPauseKey = "DefaultPauseSeconds";
    public const string DefaultSlowRateKey = "DefaultSlowMotionRate";
    public const string DefaultFastRateKey = "DefaultFastForwardRate";
    public const string LastSpeedKindKey = "LastSpeedKind";
    /// <summary>
    /// Allowed rate ranges; SnapSlow and SnapFast clamp into them, so a stored rate outside the
    /// range comes back at the nearest bound.
    /// </summary>
    public const double MinSlowRate = 0.1;
    public const double MaxSlowRate = 0.9;
    public const double MinFastRate = 1.1;
    public const double MaxFastRate = 10;
    public const string TimeKindKey = "TimeSegmentKind";
    /// <summary>
    /// Upper clamp for stored pause and new-part seconds.
    /// </summary>
    public const double MaxPauseSeconds = 600;
    /// <summary>
    /// Smallest forward jump that DirectSeekLands counts as a real seek.
    /// </summary>
    public const double DirectSeekGapSeconds = 0.5;
    /// <summary>
    /// Rates returned by DefaultRateOf when nothing usable is stored.
    /// </summary>
    public const double SlowMotionRate = 0.5;
    public const double FastMotionRate = 2;

    private static readonly Logger NewLog = LogManager.GetLogger("NewDrawing");

    /// <summary>
    /// Effective default: the stored text run through DefaultPauseSecondsOf.
    /// </summary>
    public static double DefaultPauseSeconds() =>
        DefaultPauseSecondsOf(Stored(DefaultPauseKey));

    public static double DefaultPauseSecondsOf(string? stored)
    {
        // Invariant culture so "2.5" parses the same on every locale; text that is null,
        // unparsable, NaN or infinite gives 5. Otherwise the value is clamped, so "900" gives 600
        // and a value under PauseTimeline.MinDuration is raised to it.
        if (!double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var value) || !double.IsFinite(value))
            return BuiltinPauseSeconds;
        return Math.Clamp(value, PauseTimeline.MinDuration, MaxPauseSeconds);
    }

    /// <summary>
    /// Any exception from the settings store becomes null, so a failed read falls through to the
    /// built-in defaults.
    /// </summary>
    private static string? Stored(string key)
    {
        try { return AppSettings.Get(key); }
        catch { return null; }
    }


    public static void SaveDefaultPauseSeconds(double seconds)
    {
        // Compares against the effective (clamped, defaulted) value, so saving 5 when nothing is
        // stored writes nothing.
        if (seconds == DefaultPauseSeconds()) return;
        try
        {
            // "R" round-trips the double exactly, so the next read parses back the same value.
            AppSettings.Set(DefaultPauseKey,
                seconds.ToString("R", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) { NewLog.Warn($"DEFAULT pause {seconds:0.##}s not stored: {ex.Message}"); }
    }


    /// <summary>
    /// A pause shares the default-pause key; slow and fast parts each keep their own stored length.
    /// </summary>
    public static string NewPartKey(BandKind kind) =>
        kind == BandKind.Slow ? "NewSlowMotionSeconds" :
        kind == BandKind.Fast ? "NewFastForwardSeconds" : DefaultPauseKey;

    /// <summary>
    /// Slow and pause fall back to 5 seconds, fast to MaxFastRate.
    /// </summary>
    public static double NewPartBuiltin(BandKind kind) => kind switch
    {
        BandKind.Slow => BuiltinPauseSeconds,
        BandKind.Fast => MaxFastRate,
        _ => BuiltinPauseSeconds,
    };

    /// <summary>
    /// Same parsing as DefaultPauseSecondsOf but per kind. For example, a stored "0.1" for Slow is
    /// raised to SpeedSegment.MinDuration, and unparsable text gives NewPartBuiltin.
    /// </summary>
    public static double NewPartSecondsOf(BandKind kind, string? stored)
    {
        if (!double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var seconds) || !double.IsFinite(seconds))
            return NewPartBuiltin(kind);
        // a pause's floor is 0.2s, a speed segment's 0.4s
        return Math.Clamp(seconds, kind == BandKind.Pause ? PauseTimeline.MinDuration : SpeedSegment.MinDuration, MaxPauseSeconds);
    }

    public static double NewPartSeconds(BandKind kind) => NewPartSecondsOf(kind, Stored(NewPartKey(kind)));

    /// <summary>
    /// A rate of exactly 1.0 counts as Fast.
    /// </summary>
    public static BandKind SpeedKindOf(double rate) =>
        rate < 1.0 ? BandKind.Slow : BandKind.Fast;


    public static void SaveNewPartSeconds(BandKind kind, double seconds)
    {
        // Skips the write when the value equals the current effective one for that kind.
        if (seconds == NewPartSeconds(kind)) return;
        try
        {
            AppSettings.Set(NewPartKey(kind),
                seconds.ToString("R", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) { NewLog.Warn($"NEW {kind} {seconds:0.##}s not stored: {ex.Message}"); }
    }

    /// <summary>A FAST rate's steps: 0.1 under 4x, 0.5 above.</summary>
    public static double SnapFast(double rate) => Math.Clamp(
        rate < 4 ? Math.Round(rate, 1, MidpointRounding.AwayFromZero) : Math.Round(rate * 2, MidpointRounding.AwayFromZero) / 2,
        MinFastRate, MaxFastRate);

    /// <summary>A SLOW rate's steps: 0.05.</summary>
    public static double SnapSlow(double rate) =>
        Math.Clamp(Math.Round(rate * 20, MidpointRounding.AwayFromZero) / 20, MinSlowRate, MaxSlowRate);

    /// <summary>
    /// Unusable text gives 2 for Fast or 0.5 for Slow; anything else is snapped. For example,
    /// "3.14" Fast gives 3.1, and "5.3" Fast gives 5.5 (10.6 rounds to 11, halved). "0.33" Slow
    /// gives 0.35 (6.6 rounds to 7, divided by 20).
    /// </summary>
    public static double DefaultRateOf(BandKind kind, string? stored)
    {
        var fast = kind == BandKind.Fast;
        if (!double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var rate) || !double.IsFinite(rate))
            return fast ? FastMotionRate : SlowMotionRate;
        return fast ? SnapFast(rate) : SnapSlow(rate);
    }

    public static double DefaultRate(BandKind kind) =>
        DefaultRateOf(kind, Stored(kind == BandKind.Fast ? DefaultFastRateKey : DefaultSlowRateKey));

    /// <summary>
    /// Only the exact text "Fast" selects Fast; null or anything else means Slow.
    /// </summary>
    public static BandKind LastSpeedKindOf(string? stored) =>
        stored == nameof(BandKind.Fast) ? BandKind.Fast : BandKind.Slow;


    /// <summary>
    /// Rate of whichever speed kind was saved last, read through DefaultRate so it comes back
    /// snapped.
    /// </summary>
    public static double LastSpeedRate() =>
        DefaultRate(LastSpeedKindOf(Stored(LastSpeedKindKey)));


    public static void SaveDefaultRate(BandKind kind, double rate)
    {
        try
        {
            // The stored rate is compared with the snapped effective rate; the rate itself is
            // written unsnapped and only snapped on the next read.
            if (rate != DefaultRate(kind))
                Once.VideoAnalyser.Infrastructure.AppSettings.Set(kind == BandKind.Fast ? DefaultFastRateKey : DefaultSlowRateKey,
                    rate.ToString("R", CultureInfo.InvariantCulture));
            // Both writes share one try, so a failure on the rate write also skips recording the
            // last kind.
            if (kind != LastSpeedKindOf(Stored(LastSpeedKindKey)))
                Once.VideoAnalyser.Infrastructure.AppSettings.Set(LastSpeedKindKey, kind.ToString());
        }
        catch (Exception ex) { NewLog.Warn($"DEFAULT {kind} {rate:0.##}x not stored: {ex.Message}"); }
    }

    /// <summary>A copy of the map with one part set to the given length; every other part untouched.</summary>
    public static PauseTimeline PreviewMap(PauseTimeline map, Guid part, double length)
    {
        // Each pause is rebuilt as a new PauseInterval, so SetDuration on the preview leaves the
        // original map's pause objects unchanged.
        var preview = new PauseTimeline { FrameSeconds = map.FrameSeconds };
        preview.ReplaceAll(map.Pauses.Select(pause => new PauseInterval
        {
            Id = pause.Id,
            Video = pause.Video,
            Duration = pause.Duration,
            AutoDelete = pause.AutoDelete,
            LengthBeforeSymbols = pause.LengthBeforeSymbols,
        }), map.Segments);
        // The id is tried as a pause first, then as a segment; an unknown id returns the plain
        // copy.
        if (preview.Find(part) != null)
            preview.SetDuration(part, length);
        else if (preview.FindSegment(part) != null)
            preview.SetSegmentDuration(part, length);
        return preview;
    }

    /// <summary>
    /// A pause holds a video time within AtTolerance of its frame. A segment holds from its start
    /// minus the tolerance up to, but not including, its end plus the tolerance. An id found as
    /// neither counts as holding.
    /// </summary>
    public static bool PartHolds(PauseTimeline map, Guid part, double video)
    {
        var pause = map.Find(part);
        if (pause != null)
            return Math.Abs(video - pause.Video) <= map.AtTolerance;
        var segment = map.FindSegment(part);
        return segment == null ||
            (video >= segment.Video - map.AtTolerance && video < segment.End + map.AtTolerance);
    }


    /// <summary>
    /// Unrecognised or missing text falls back to Pause.
    /// </summary>
    public static BandKind TimeKindOf(string? stored) => stored switch
    {
        nameof(BandKind.Slow) => BandKind.Slow,
        nameof(BandKind.Fast) => BandKind.Fast,
        _ => BandKind.Pause,
    };

    public static BandKind TimeKind() => TimeKindOf(Stored(TimeKindKey));


    public static void SaveTimeKind(BandKind kind)
    {
        // Always writes, unlike the other savers, which skip unchanged values.
        try { AppSettings.Set(TimeKindKey, kind.ToString()); }
        catch (Exception ex) { NewLog.Warn($"TIME kind {kind} not stored: {ex.Message}"); }
    }

    /// <summary>
    /// Passes the current default length to EnsureAt along with the video time.
    /// </summary>
    public PauseInterval EnsurePause(double video) => Timeline.EnsureAt(video, GetDefaultPauseSeconds());

    public void HostInPause(DrawingSymbol symbol, bool forceStatic = false, double? length = null)
    {
        // While playing, hosting only happens when forced. Only symbols with a StaticAnimation are
        // ever hosted.
        if (IsPlayheadPlaying() && !forceStatic) return;
        if (symbol.Animation is not StaticAnimation) return;
        // Symbols preferring overlay placement get an open-ended window on the video instead of a
        // pause, unless forced.
        if (symbol.PrefersOverlayPlacement && !forceStatic)
        {
            PlaceOverlay(symbol);
            return;
        }
        // Starts the symbol at the playhead's current elapsed time inside the pause.
        var pause = HostAt(symbol, GetVideoTime(), GetPauseElapsed(), length);
        NewLog.Info($"Symbol hosted in pause @{pause.Video:F2}s ({pause.Duration:F1}s, auto={pause.AutoDelete}): {symbol.GetType().Name}");
    }

    private void PlaceOverlay(DrawingSymbol symbol)
    {
        // The window starts PlacementLead before the current video time at pause offset 0 and has
        // a pinned, open end.
        if (symbol.Animation is StaticAnimation animation)
            animation.Reference = TimeReference.VideoAbsolute;
        symbol.Window = TimelineWindow.PinnedTo(new TimelineTime(GetVideoTime() - Timeline.PlacementLead, 0));
        NewLog.Info($"Overlay placement (no pause): {symbol.GetType().Name} @{GetVideoTime():F2}s, runs to the end of the clip");
    }

    public void HostPasted(DrawingSymbol symbol)
    {
        // Captured before re-hosting so the key shift below can compare old and new starts.
        var was = symbol.Window;
        if (was.IsToPinned)
            PlaceOverlay(symbol);
        else
            HostInPause(symbol, false, was.PauseFrame.HasValue ? was.To.Pause - was.From.Pause : default(double?));
        // Moves the animation keys by the same video and pause offsets the start moved, so they
        // stay relative to the window start; a pinned start has no offset to follow.
        if (!was.IsFromPinned)
            symbol.ShiftKeys(symbol.Window.From.Video - was.From.Video, symbol.Window.From.Pause - was.From.Pause);
    }

    public PauseInterval HostAt(DrawingSymbol symbol, double video, double pauseElapsed = 0, double? length = null)
    {
        // Example: pause 5s, pauseElapsed 3, seconds 5 gives a window from 3 to 8. Because 8
        // exceeds 5.01, the pause first remembers 5 as LengthBeforeSymbols and then grows to 8.
        var pause = EnsurePause(video);
        var seconds = length ?? GetDefaultPauseSeconds();
        if (symbol.Animation is StaticAnimation animation)
            animation.Reference = TimeReference.VideoAbsolute;
        // The start is clamped into the pause's current length, so an elapsed value past the end
        // starts at the end.
        var from = Math.Clamp(pauseElapsed, 0, pause.Duration);
        symbol.Window = new TimelineWindow(new TimelineTime(pause.Video, from), new TimelineTime(pause.Video, from + seconds));
        // The 0.01 slack keeps rounding noise from growing the pause.
        if (from + seconds > pause.Duration + 0.01)
        {
            // ??= keeps the first recorded length, so repeated growth still remembers the length
            // from before any symbol stretched it.
            pause.LengthBeforeSymbols ??= pause.Duration;
            // byUser false keeps LengthBeforeSymbols, which ShrinkToHosts later uses to shrink
            // back.
            Resize(pause.Id, from + seconds, byUser: false);
        }
        return pause;
    }

    /// <summary>The symbols resting on one pause.</summary>
    internal List<DrawingSymbol> HostsOf(Guid id)
    {
        // Timeline.HostOf decides which pause, if any, each symbol rests on.
        lock (_symbolsLock) return symbols.FindAll(symbol => Timeline.HostOf(symbol)?.Id == id);
    }

    public bool SoleHostOfAutoPause(DrawingSymbol symbol)
    {
        var pause = Timeline.HostOf(symbol);
        // Only an auto-delete pause qualifies, and only when this symbol is its single host.
        if (pause == null || !pause.AutoDelete) return false;
        var hosts = HostsOf(pause.Id);
        return hosts is { Count: 1 } && ReferenceEquals(hosts[0], symbol);
    }

    /// <summary>
    /// Used before a symbol starts running on the video. If it alone holds an auto pause, its
    /// window becomes open-ended. It keeps its start when it began partway into the pause;
    /// otherwise it starts at frame 0 of the given video time. keptStart reports the kept start.
    /// </summary>
    public bool LeaveAutoPauseForRun(DrawingSymbol symbol, double start, out TimelineTime? keptStart)
    {
        keptStart = null;
        if (!SoleHostOfAutoPause(symbol)) return false;
        var keepStart = symbol.Window.From.Pause > 0;
        LeavePause(symbol, new TimelineWindow(keepStart ? symbol.Window.From : new TimelineTime(start, 0), TimelineWindow.PinnedEnd));
        if (keepStart) keptStart = symbol.Window.From;
        return true;
    }

    /// <summary>
    /// The deleted symbol must already be out of the shared list; otherwise HostsOf still counts it
    /// and the pause stays. A pause that survives is shrunk back toward its pre-symbol length.
    /// </summary>
    public void DropEmptyAutoPause(DrawingSymbol deleted)
    {
        var pause = Timeline.HostOf(deleted);
        if (pause == null) return;
        DropEmptyAutoPause(pause);
        var kept = Timeline.Find(pause.Id);
        if (kept != null) ShrinkToHosts(kept, null);
    }

    private void DropEmptyAutoPause(PauseInterval pause)
    {
        // Manual pauses are never removed here, even when they hold nothing.
        if (!pause.AutoDelete)
        {
            NewLog.Info($"Host released from MANUAL pause @{pause.Video:F2}s - pause stays.");
            return;
        }
        if (HostsOf(pause.Id).Count == 0)
        {
            Timeline.Remove(pause.Id);
            NewLog.Info($"Auto pause @{pause.Video:F2}s removed (last host gone).");
            return;
        }
        NewLog.Info($"Host released from pause @{pause.Video:F2}s - other hosts remain, pause stays.");
    }

    public void LeavePause(DrawingSymbol symbol, TimelineWindow next)
    {
        // The host is read before the window changes, since the new window may no longer rest on
        // the pause.
        var pause = Timeline.HostOf(symbol);
        symbol.Window = next;
        if (pause == null) return;

        // Collects every other symbol that starts partway into this pause, with its shown length
        // measured while the pause is still in the map.
        var starts = new List<(DrawingSymbol Symbol, double Length)>();
        lock (_symbolsLock)
            foreach (var other in symbols)
                if (!ReferenceEquals(other, symbol) && other.Window.From.Pause > 0 &&
                    Math.Abs(other.Window.From.Video - pause.Video) <= Timeline.AtTolerance)
                    starts.Add((other, ShownLength(other)));
        // The leaving symbol goes first in the list when its new window still starts inside the
        // pause.
        if (next.From.Pause > 0)
            starts.Insert(0, (symbol, ShownLength(symbol)));

        DropEmptyAutoPause(pause);
        var kept = Timeline.Find(pause.Id);
        // A surviving pause only shrinks when the symbol really left it.
        if (kept != null)
        {
            NewLog.Info($"Static converted away from its pause @{pause.Video:F2}s: keeps its coordinates, the pause stays");
            if (Timeline.HostOf(symbol) == null) ShrinkToHosts(kept, symbol);
            return;
        }
        // The pause was removed. Each collected start moves to frame 0 of that video time and
        // keeps its earlier presentation length, or its open end if pinned.
        if (starts.Count == 0) return;

        var frame = new TimelineTime(pause.Video, 0);
        foreach (var (moved, length) in starts)
            moved.Window = moved.Window.IsToPinned
                ? TimelineWindow.PinnedTo(frame)
                : new TimelineWindow(frame, Timeline.FromPresentation(Timeline.ToPresentation(frame) + length));
        NewLog.Info($"Static leaves its pause @{pause.Video:F2}s: starts on its frame (the auto pause went with its last host){(starts.Count > 1 ? $", {starts.Count} starts moved" : "")}");
    }

    private double ShownLength(DrawingSymbol symbol)
    {
        // Presentation length of the resolved window, at least 0.05s. An open end (infinite
        // length) or an unresolved window falls back to the default pause seconds.
        if (symbol.ResolvedPres(Timeline, Timeline.FrameSeconds) is (double start, double end) && !double.IsInfinity(end - start))
            return Math.Max(0.05, end - start);
        return GetDefaultPauseSeconds();
    }

    private void ShrinkToHosts(PauseInterval pause, DrawingSymbol? left)
    {
        // Only pauses that grew for a symbol remember a length to shrink back to.
        if (pause.LengthBeforeSymbols is not double before) return;
        var oldDuration = pause.Duration;
        // A host with a pinned end counts as ending at the full duration, so it keeps the pause
        // from shrinking.
        var ends = PauseEndAfterHostLeft(oldDuration, before,
            HostsOf(pause.Id).Select(host => host.Window.IsToPinned ? oldDuration : host.Window.To.Pause));
        // Nothing to do unless the result is shorter than the current duration.
        if (ends >= oldDuration - 1e-6) return;
        Resize(pause.Id, ends, byUser: false);
        // A leaving symbol whose start now lies past the new end is pulled back onto that end.
        if (left != null && !left.Window.IsFromPinned && OnPause(left.Window.From, pause.Video) && left.Window.From.Pause > ends)
            left.Window = left.Window with { From = new TimelineTime(pause.Video, ends) };
        NewLog.Info($"Pause @{pause.Video:F2}s shrinks {oldDuration:F2}s -> {ends:F2}s: a symbol set its length last");
    }

    /// <summary>
    /// Example: duration 8, before 5, host ends {6} gives 6. With no hosts, DefaultIfEmpty gives 0,
    /// so the remembered length wins, clamped between MinDuration and the current duration.
    /// </summary>
    public static double PauseEndAfterHostLeft(double duration, double lengthBeforeSymbols, IEnumerable<double> hostEnds) =>
        Math.Clamp(Math.Max(lengthBeforeSymbols, hostEnds.DefaultIfEmpty(0).Max()), PauseTimeline.MinDuration, duration);

    public void PutOnVideo(DrawingSymbol symbol, TimelineTime now)
    {
        // The symbol leaves any pause with an open window pinned at its resolved start, then
        // HoldAt fixes it at the given time.
        var resolved = symbol.ResolvedWindow(Timeline.FrameSeconds);
        LeavePause(symbol, TimelineWindow.PinnedTo(resolved?.From ?? symbol.Window.From));
        symbol.HoldAt(now, Timeline);
    }

    public bool EndAt(DrawingSymbol symbol, TimelineTime now)
    {
        // Presentation times are compared, so an end inside a pause counts by elapsed pause time
        // as well as by video time.
        var start = (symbol.ResolvedWindow(Timeline.FrameSeconds) ?? symbol.Window).From;
        if (Timeline.ToPresentation(now) <= Timeline.ToPresentation(start))
        {
            NewLog.Info($"End refused @{Timeline.ToPresentation(now):F2}s: the playhead is not past the start");
            return false;
        }
        // LeavePause can move this symbol's start when its auto pause goes away, so the end is set
        // again afterwards if it no longer equals now.
        LeavePause(symbol, symbol.Window with { To = now });
        if (symbol.Window.To != now)
            symbol.Window = symbol.Window with { To = now };
        NewLog.Info($"End @{Timeline.ToPresentation(now):F2}s: {symbol.GetType().Name}");
        return true;
    }

    public (double Start, double End) ActionBounds()
    {
        // With no action, the bounds run from 0 to a minute past the playhead and are at least 1s
        // long. For example, video 10 gives (0, 70).
        var times = GetActionTimes();
        if (times is not { } action)
            return (0, Math.Max(1, GetVideoTime() + 60));
        return BoundsOf(action.Start, action.End);
    }

    /// <summary>
    /// The span is always at least 1s: (5, 5.2) becomes (5, 6).
    /// </summary>
    public static (double Start, double End) BoundsOf(double start, double end) =>
        (start, Math.Max(start + 1, end));

    /// <summary>
    /// Presentation times of both bounds at pause offset 0.
    /// </summary>
    public static (double Start, double End) AnchorsOf(PauseTimeline pauses, (double Start, double End) bounds) =>
        (pauses.ToPresentation(new TimelineTime(bounds.Start, 0)), pauses.ToPresentation(new TimelineTime(bounds.End, 0)));

    /// <summary>
    /// The frame grid is anchored at the current picture time rather than at 0, so it follows the
    /// real frame positions.
    /// </summary>
    public double OnFrameGrid(double video) => OnFrameGrid(video, GetPictureTime(), Timeline.FrameSeconds);

    /// <summary>
    /// Clamps into the action bounds, then snaps to the frame grid.
    /// </summary>
    private double FrameInAction(double video)
    {
        var (first, last) = ActionBounds();
        return OnFrameGrid(Math.Clamp(video, first, last));
    }

    /// <summary>
    /// Nearest frame. Example: anchor 0.02, frame 0.04, video 0.11 gives 2.25 steps, rounded to 2,
    /// so 0.10. Math.Round's default rounds an exact half to the even step.
    /// </summary>
    public static double OnFrameGrid(double video, double anchor, double frameSeconds) =>
        anchor + Math.Round((video - anchor) / frameSeconds) * frameSeconds;

    public double FrameAtOrBefore(double video) => FrameAtOrBefore(video, GetPictureTime(), Timeline.FrameSeconds);

    /// <summary>
    /// The 1e-6 nudge counts a time a hair below a frame, from float error, as that frame. Example:
    /// anchor 0, frame 0.04, video 0.0799999999 gives 0.08, not 0.04.
    /// </summary>
    public static double FrameAtOrBefore(double video, double anchor, double frameSeconds) =>
        anchor + Math.Floor((video - anchor) / frameSeconds + 1e-6) * frameSeconds;

    /// <summary>
    /// Accepts a landing from half a frame before the target to one frame after it. Target 1.0 at
    /// 0.04s frames accepts 0.98 to 1.04.
    /// </summary>
    public static bool SeekLands(double frame, double target, double frameSeconds) =>
        frame >= target - frameSeconds / 2 && frame <= target + frameSeconds;

    public static bool HiddenStripFlow(bool basicTimelineHidden, bool realTime, bool fullTimelineOpen) =>
        basicTimelineHidden && !realTime && !fullTimelineOpen;

    public static bool StandsInPause(Playhead playhead, PauseTimeline map, Func<PauseInterval, bool> hasSymbols) =>
        !playhead.Playing && playhead.InPauseTime(map) && hasSymbols(map.At(playhead.At.Video)!);

    /// <summary>
    /// Playing into a pause the playhead was already standing still in, same pause, holding
    /// symbols, is turned into a halt. Every other change passes through as given.
    /// </summary>
    public static Playhead HiddenFrame(Playhead before, Playhead next, PauseTimeline map, Func<PauseInterval, bool> hasSymbols)
    {
        if (!next.Playing || map.At(next.At.Video) is not { } pause) return next;
        if (map.At(before.At.Video)?.Id != pause.Id || before.Playing || !before.InPauseTime(map) || !hasSymbols(pause))
            return next;
        return next.Halt();
    }

    public static Playhead HiddenSeek(Playhead next, ref PlayheadCommand command, PauseTimeline map, Func<PauseInterval, bool> hasSymbols)
    {
        // A seek that lands playing inside the pause time of a pause with symbols is halted, and
        // the command is replaced by HoldFrame.
        if (!next.Playing || !next.InPauseTime(map) || !hasSymbols(map.At(next.At.Video)!)) return next;
        command = PlayheadCommand.HoldFrame;
        return next.Halt();
    }

    public static Playhead? HiddenStop(Playhead playhead, PauseTimeline map, Func<PauseInterval, bool> hasSymbols)
    {
        // Playing or standing partway into a pause with symbols returns a stopped playhead at that
        // pause's frame 0; null means leave the playhead as it is.
        if ((playhead.Playing || playhead.At.Pause > 0) && playhead.InPauseTime(map) &&
            map.At(playhead.At.Video) is { } pause && hasSymbols(pause))
            return new Playhead(new TimelineTime(pause.Video, 0), false);
        return null;
    }

    /// <summary>
    /// Within one frame of the scene's start or end there is no landing to report (null); farther
    /// out the landing comes from BasicTimelineOverlay.PlayheadInScene.
    /// </summary>
    public static double? ScissorsLanding(double video, double start, double end, double frameSeconds) =>
        video >= start - frameSeconds && video <= end + frameSeconds
            ? null
            : BasicTimelineOverlay.PlayheadInScene(video, (start, end), frameSeconds);

    /// <summary>
    /// Frame indices are compared. Example: 0.04s frames, end 1.00 gives last index 25; video 1.02
    /// rounds to index 26 and is past the end, 1.01 rounds to 25 and is not. Without a frame
    /// length, 1ms of slack is allowed.
    /// </summary>
    public static bool PastActionEnd(double video, double end, double frameSeconds) =>
        frameSeconds > 0
            ? Math.Round(video / frameSeconds) > Math.Floor(end / frameSeconds + 1e-6)
            : video > end + 0.001;

    public static bool OpenPauseFlow(bool basicTimelineOpen, bool realTime, bool fullTimelineOpen) =>
        basicTimelineOpen && !realTime && !fullTimelineOpen;

    public static PauseFold? RunOutFold(Playhead before, PlayheadCommand command, PauseTimeline map, bool openFlow,
        Func<Guid, bool>? axisHolds, bool atActionEnd, long nowMs)
    {
        // A fold starts only on a Play command in the open flow while the playhead was playing
        // inside a pause the axis still holds. atActionEnd becomes the fold's Stays flag.
        if (command == PlayheadCommand.Play && openFlow && before.Playing && before.InPauseTime(map) &&
            map.At(before.At.Video) is { } pause && axisHolds != null && axisHolds(pause.Id))
            return new PauseFold(pause.Id, nowMs, atActionEnd);
        return null;
    }

    /// <summary>
    /// Reports the folded pause while the playhead sits on its video time but outside its pause
    /// time; otherwise Guid.Empty.
    /// </summary>
    public static Guid FoldedAway(PauseFold? fold, Playhead playhead, PauseTimeline map) =>
        fold != null && map.At(playhead.At.Video)?.Id == fold.PauseId && !playhead.InPauseTime(map)
            ? fold.PauseId
            : Guid.Empty;

    public static Playhead PauseFoldDone(Playhead playhead, PauseTimeline map, PauseFold fold, long nowMs, int foldMs,
        out PlayheadCommand command, bool axisFolded = true, bool stripShown = true)
    {
        command = PlayheadCommand.None;
        // While the strip is shown, the playhead is left alone until foldMs have passed since
        // StartMs and the axis has folded. StartMs 1000, foldMs 300, now 1200 still waits.
        if (stripShown && (nowMs - fold.StartMs < foldMs || !axisFolded)) return playhead;
        // Acts only when stopped inside the pause time of the same pause the fold began on.
        if (playhead.Playing || !playhead.InPauseTime(map) ||
            map.At(playhead.At.Video) is not { } pause || pause.Id != fold.PauseId)
            return playhead;
        // Jumps to the pause's end. A staying fold stops there; otherwise playback resumes with a
        // Play command.
        var end = new TimelineTime(pause.Video, pause.Duration);
        if (fold.Stays) return new Playhead(end, false);
        command = PlayheadCommand.Play;
        return new Playhead(end, true);
    }

    /// <summary>
    /// True for any jump back beyond AtTolerance, or forward beyond the larger of 0.5s and one
    /// frame. At 10.0 with 0.04s frames, 10.3 is false and 10.6 is true.
    /// </summary>
    public static bool DirectSeekLands(Playhead playhead, double video, PauseTimeline map) =>
        video < playhead.At.Video - map.AtTolerance ||
        video > playhead.At.Video + Math.Max(DirectSeekGapSeconds, map.FrameSeconds);

    public static Playhead DirectSeekFrame(Playhead playhead, double video, PauseTimeline map, bool hiddenFlow,
        Func<PauseInterval, bool> hasSymbols, out PlayheadCommand command)
    {
        // Seeks to pause offset 0 of the target with the transport playing; in the hidden flow
        // HiddenSeek may then halt it there.
        var next = playhead.OnSeek(new TimelineTime(video, 0), Transport.Playing, map, out command);
        return hiddenFlow ? HiddenSeek(next, ref command, map, hasSymbols) : next;
    }

    /// <summary>A pause always takes the time; a speed segment takes it for every kind but a pause.</summary>
    public static bool TimeTaken(PauseTimeline map, double video, BandKind kind = BandKind.Slow) =>
        map.At(video) != null || (kind != BandKind.Pause && map.SegmentAt(video) != null);

    public bool InsertManual(double video, double duration)
    {
        // Snapped into the action first. BandKind.Pause makes only another pause block it, so a
        // manual pause can sit inside a speed segment.
        video = FrameInAction(video);
        if (TimeTaken(Timeline, video, BandKind.Pause))
        {
            NewLog.Info($"Add pause refused @{video:F2}s: a pause is there");
            return false;
        }
        // AutoDelete false, so the pause stays when its last host goes.
        Timeline.Insert(new PauseInterval { Video = video, Duration = Math.Max(PauseTimeline.MinDuration, duration), AutoDelete = false });
        Invalidate();
        return true;
    }

    public (TimeAdd Result, Guid Placed) AddPause(double video, double duration)
    {
        // Any failure, whether in the plan or in the insert, is reported as Taken.
        var plan = PlanAdd(BandKind.Pause, video, duration, 0);
        return plan.Result == TimeAdd.Added && InsertManual(plan.Start, plan.Length)
            ? (TimeAdd.Added, Timeline.At(plan.Start)!.Id) : (TimeAdd.Taken, Guid.Empty);
    }


    /// <summary>The part an add would place: taken, no room, or added with its start, length and
    /// where it was cut short. AddPause/AddSegment run on the plan.</summary>
    public TimePlan PlanAdd(BandKind kind, double video, double duration, double rate)
    {
        // Speed kinds are refused over a segment as well as a pause; a pause only over a pause.
        var start = FrameInAction(video);
        if (TimeTaken(Timeline, start, kind))
            return new TimePlan(TimeAdd.Taken, kind, start, 0, rate, TimeCut.None);
        // A pause plan is never cut; its length is just raised to the minimum.
        if (kind == BandKind.Pause)
            return new TimePlan(TimeAdd.Added, kind, start, Math.Max(PauseTimeline.MinDuration, duration), 0, TimeCut.None);
        const double floor = SpeedSegment.MinDuration;
        var asked = Math.Max(floor, duration);
        var length = asked;
        // a pause inside the span cuts the segment at its video
        foreach (var pause in Timeline.Pauses)
            if (pause.Video > start && pause.Video < start + asked)
            {
                var room = pause.Video - start;
                if (room < floor - Timeline.AtTolerance) return new TimePlan(TimeAdd.NoRoom, kind, start, 0, rate, TimeCut.ToNextPart);
                length = Math.Min(length, room);
            }
        // SegmentSpan then cuts further at the next segment and at the action's end.
        var span = SegmentSpan(start, length);
        if (span == null) return new TimePlan(TimeAdd.NoRoom, kind, start, 0, rate, TimeCut.ToNextPart);
        var (at, ends, toEnd) = span.Value;
        // Lifts a span that passed SegmentSpan just within tolerance up to the full floor.
        ends = at + Math.Max(floor, ends - at);
        // Shorter than asked (less tolerance) counts as cut, at the action end when that was the
        // limit, otherwise at the next part.
        var cut = ends >= at + asked - Timeline.AtTolerance ? TimeCut.None
            : toEnd ? TimeCut.ToActionEnd : TimeCut.ToNextPart;
        return new TimePlan(TimeAdd.Added, kind, at, ends - at, rate, cut);
    }

    /// <summary>A speed segment's own start and end: cut at the next segment and at the action's end;
    /// a segment already holding the frame, or too little room, is no span</summary>
    private (double At, double Ends, bool ToEnd)? SegmentSpan(double video, double duration)
    {
        // Start clamped into the action and snapped; a segment already covering that frame gives
        // no span.
        var (first, last) = ActionBounds();
        var at = OnFrameGrid(Math.Clamp(video, first, last));
        var holding = Timeline.SegmentAt(at);
        if (holding != null)
        {
            NewLog.Info($"Speed segment not added @{at:F2}s: the {holding.Rate:0.##}x segment @{holding.Video:F2}s holds the frame");
            return null;
        }
        // The end is capped at the action's end; toEnd records that the cap was the limit.
        var ends = Math.Min(at + Math.Max(SpeedSegment.MinDuration, duration), last);
        var toEnd = ends >= last;
        // Each segment starting inside the span pulls the end back to its start, so the earliest
        // one wins whatever the order.
        foreach (var existing in Timeline.Segments)
            if (existing.Video > at && existing.Video < ends)
            {
                ends = existing.Video;
                toEnd = false;
            }
        // Snapping can shorten the span; under the minimum (less tolerance) there is no span.
        ends = OnFrameGrid(ends);
        if (ends - at < SpeedSegment.MinDuration - Timeline.AtTolerance)
        {
            NewLog.Info($"Speed segment not added @{at:F2}s: {ends - at:F2}s is under the minimum");
            return null;
        }
        return (at, ends, toEnd);
    }

    /// <summary>
    /// A user edit also forgets the remembered pre-symbol length.
    /// </summary>
    public void SetDuration(Guid id, double duration) => Resize(id, duration, byUser: true);

    public void SetAllDurations(double duration)
    {
        // For each pause, symbols that would start at or past the new end are moved before the
        // pause is resized.
        var seconds = Math.Max(PauseTimeline.MinDuration, duration);
        foreach (var pause in Timeline.Pauses)
        {
            lock (_symbolsLock)
            {
                foreach (var symbol in symbols)
                {
                    var was = symbol.Window;
                    if (!CutAway(was, pause, seconds)) continue;
                    // Keeps the symbol's length but caps it at the new pause length, with at least
                    // 0.05s.
                    var length = was.IsToPinned ? seconds : was.To.Pause - was.From.Pause;
                    symbol.Window = new TimelineWindow(
                        new TimelineTime(pause.Video, 0),
                        was.IsToPinned ? was.To
                            : new TimelineTime(pause.Video, Math.Max(.05, Math.Min(length, seconds))));
                    // Keys move back by the old start offset so they keep their place relative to
                    // the window start.
                    symbol.ShiftKeys(0, -was.From.Pause);
                    NewLog.Info($"ALL PAUSES: {symbol.GetType().Name} restarts at the start of the pause @{pause.Video:F2}s (it began {was.From.Pause:F2}s in, past the new end)");
                }
            }
            Resize(pause.Id, seconds, byUser: true);
        }
        NewLog.Info($"ALL PAUSES: {Timeline.Pauses.Count} pause(s) set to {seconds:0.##}s");
    }

    /// <summary>How many symbols setting every pause to this length would restart at the pause's start.</summary>
    public int CountCutAway(double duration)
    {
        // Same test as SetAllDurations, so the count matches the restarts that call would make; a
        // symbol is counted once per pause it is cut on.
        var seconds = Math.Max(PauseTimeline.MinDuration, duration);
        var n = 0;
        lock (_symbolsLock)
            foreach (var pause in Timeline.Pauses)
                foreach (var symbol in symbols)
                    if (CutAway(symbol.Window, pause, seconds)) n++;
        return n;
    }

    /// <summary>
    /// Cut when the start sits within 0.05s of the new end or beyond it. With clamped 2, a start at
    /// 1.96 is cut and one at 1.94 is not.
    /// </summary>
    private static bool CutAway(TimelineWindow at, PauseInterval pause, double clamped) =>
        !at.IsFromPinned && OnPause(at, pause.Video) && at.From.Pause > clamped - .05;

    /// <summary>
    /// Snapshot of one pause at drag start: its duration and every window, key time and effect
    /// window resting on it, so each drag step works from the originals.
    /// </summary>
    internal sealed class ResizeStart
    {
        public required Guid Id;
        public required double Duration;
        public readonly List<(DrawingSymbol Symbol, TimelineWindow At)> Windows = [];
        public readonly List<(PropertyTrack Track, PropertyKeyFrame Key, TimelineTime Was)> Keys = [];
        public readonly List<(DrawingEffectBase Effect, int Index, TimelineWindow At)> EffectWindows = [];
    }

    /// <summary>
    /// Null when the pause no longer exists; otherwise pass the result to ResizeFrom on every drag
    /// step.
    /// </summary>
    public ResizeStart? BeginResize(Guid id)
    {
        var pause = Timeline.Find(id);
        if (pause == null) return null;
        var begun = new ResizeStart { Id = id, Duration = pause.Duration };
        lock (_symbolsLock)
            foreach (var symbol in symbols)
            {
                if (OnPause(symbol.Window, pause.Video)) begun.Windows.Add((symbol, symbol.Window));
                var timeline = symbol.Timeline;
                if (timeline != null)
                    foreach (var track in timeline.Tracks)
                        foreach (var key in track.Frames)
                            if (OnPause(key.Time, pause.Video)) begun.Keys.Add((track, key, key.Time));
                foreach (var effect in symbol.Effects)
                    if (effect is DrawingEffectBase built)
                        for (var i = 0; i < built.VisibilityWindows.Count; i++)
                            if (OnPause(built.VisibilityWindows[i], pause.Video))
                                begun.EffectWindows.Add((built, i, built.VisibilityWindows[i]));
            }
        return begun;
    }

    public void ResizeFrom(ResizeStart start, double duration)
    {
        // Comparisons below detect changes made during the drag.
        if (Timeline.Find(start.Id) == null) return; // deleted during the drag

        lock (_symbolsLock)
        {
            // Restores each snapshot value first, so shortening then lengthening within one drag
            // brings clamped symbols back instead of compounding the cuts.
            foreach (var (symbol, at) in start.Windows)
                if (symbol.Window != at) symbol.Window = at;
            foreach (var (track, key, was) in start.Keys)
                if (key.Time != was && track.Frames.Contains(key))
                    MoveKey(track, key, was, "Pause resize");
            foreach (var (effect, index, was) in start.EffectWindows)
                if (index < effect.VisibilityWindows.Count && effect.VisibilityWindows[index] != was)
                    effect.ReplaceWindow(index, was);
        }

        // Restores the original duration so Resize compares the new length against the drag start
        // and shrinks or stretches accordingly.
        Timeline.SetDuration(start.Id, start.Duration);
        Resize(start.Id, duration, byUser: true);
    }

    private void Resize(Guid id, double duration, bool byUser)
    {
        var pause = Timeline.Find(id);
        if (pause == null) return;
        // Every length is raised to at least PauseTimeline.MinDuration.
        var clamped = Math.Max(PauseTimeline.MinDuration, duration);

        var oldDuration = pause.Duration;
        if (byUser) pause.LengthBeforeSymbols = null; // a user edit forgets the length before symbols
        Timeline.SetDuration(id, clamped);
        // Shortening pulls every symbol's window, keys and effect windows on this pause back
        // inside the new end.
        if (clamped < oldDuration)
            lock (_symbolsLock)
                foreach (var symbol in symbols) ClampToPause(symbol, pause.Video, clamped);
        else if (byUser && clamped > oldDuration)
            // a symbol that ended at the old end keeps ending at the new one
            lock (_symbolsLock)
                foreach (var symbol in symbols)
                    if (OnPause(symbol.Window, pause.Video) && !symbol.Window.IsToPinned &&
                        EndSticks(symbol.Window.To.Pause, oldDuration))
                        symbol.Window = symbol.Window with { To = new TimelineTime(pause.Video, clamped) };
        Invalidate();
    }


    /// <summary>
    /// An end within 1e-6 of the pause length counts as sitting at the end.
    /// </summary>
    public static bool EndSticks(double endPause, double pauseDuration) =>
        Math.Abs(endPause - pauseDuration) < 1e-6;

    public void SetVideo(Guid id, double video)
    {
        var pause = Timeline.Find(id);
        if (pause == null) return;
        var (first, last) = ActionBounds();
        // Clamped into the action and snapped. Another pause at the target blocks the move; the
        // same position, or a refusal by the map, changes nothing.
        var target = OnFrameGrid(Math.Clamp(video, first, last));
        var there = Timeline.At(target);
        if (there != null && there.Id != id) return;
        var oldVideo = pause.Video;
        if (Math.Abs(target - oldVideo) < 1e-9) return;
        if (!Timeline.SetVideo(id, target)) return;
        lock (_symbolsLock)
            foreach (var symbol in symbols) Rehome(symbol, oldVideo, target, 0);
        Invalidate();
    }

    /// <summary>Carries a symbol's window, keys and effect windows from one pause to another,
    /// their pause seconds shifted by the offset.</summary>
    private void Rehome(DrawingSymbol symbol, double oldVideo, double target, double offset)
    {
        // Pinned ends stay where they are; every other time moves to the target video time with
        // its pause seconds shifted by the offset.
        TimelineTime Moved(TimelineTime time) => new(target, time.Pause + offset);
        TimelineWindow Carried(TimelineWindow at) => new(at.IsFromPinned ? at.From : Moved(at.From),
            at.IsToPinned ? at.To : Moved(at.To));

        // A window moves only when each unpinned end lies on the old pause; keys and effect
        // windows are tested on their own.
        if (OnPause(symbol.Window, oldVideo))
            symbol.Window = Carried(symbol.Window);
        var timeline = symbol.Timeline;
        if (timeline != null)
            foreach (var track in timeline.Tracks)
                for (var j = track.Frames.Count - 1; j >= 0; j--)
                    if (OnPause(track.Frames[j].Time, oldVideo))
                        MoveKey(track, track.Frames[j], Moved(track.Frames[j].Time), "Pause move");
        foreach (var effect in symbol.Effects)
            if (effect is DrawingEffectBase built)
                for (var i = 0; i < built.VisibilityWindows.Count; i++)
                {
                    var window = built.VisibilityWindows[i];
                    if (OnPause(window, oldVideo)) built.ReplaceWindow(i, Carried(window));
                }
    }

    /// <summary>Cuts a symbol's window, keys and effect windows back to a shortened pause.</summary>
    private void ClampToPause(DrawingSymbol symbol, double video, double clamped)
    {
        // Example: clamped 2, window 1.9 to 3 gives a start of min(1.9, 1.8) = 1.8 and an end of
        // clamp(3, 1.85, 2) = 2. A start stays at least 0.2s before the end when possible, and the
        // end at least 0.05s after the start.
        TimelineWindow Shrunk(TimelineWindow at)
        {
            var from = Math.Min(at.IsFromPinned ? 0 : at.From.Pause, Math.Max(0, clamped - .2));
            var to = Math.Clamp(at.IsToPinned ? clamped : at.To.Pause, from + .05, clamped);
            return new TimelineWindow(
                at.IsFromPinned ? at.From : new TimelineTime(video, from),
                at.IsToPinned ? at.To : new TimelineTime(video, to));
        }

        // Needs shrinking when the end runs past the new length or the start sits within 0.05s of
        // it.
        bool PastEnd(TimelineWindow at) => OnPause(at, video) &&
            ((!at.IsToPinned && at.To.Pause > clamped) || (!at.IsFromPinned && at.From.Pause > clamped - .05));

        if (PastEnd(symbol.Window))
            symbol.Window = Shrunk(symbol.Window);
        var timeline = symbol.Timeline;
        if (timeline != null)
            foreach (var track in timeline.Tracks)
                foreach (var key in track.Frames)
                    if (OnPause(key.Time, video) && key.Time.Pause > clamped)
                        MoveKey(track, key, new TimelineTime(video, clamped), "Pause shrink"); // keys past the new end are pulled to it
        foreach (var effect in symbol.Effects)
            if (effect is DrawingEffectBase built)
                for (var i = 0; i < built.VisibilityWindows.Count; i++)
                {
                    var window = built.VisibilityWindows[i];
                    if (PastEnd(window))
                        built.ReplaceWindow(i, Shrunk(window));
                }
    }



    public void Merge(Guid sourceId, Guid targetId)
    {
        var source = Timeline.Find(sourceId);
        var target = Timeline.Find(targetId);
        // Merging a pause with itself, or with a missing one, does nothing.
        if (source == null || target == null || sourceId == targetId) return;

        var oldTargetDuration = target.Duration;
        // The result is auto-delete only when both were, and its length is a user-visible total
        // with no pre-symbol length to shrink back to.
        target.Duration = oldTargetDuration + source.Duration;
        target.AutoDelete = target.AutoDelete && source.AutoDelete;
        target.LengthBeforeSymbols = null;
        // The source object is still read below for its video time and duration after removal from
        // the map.
        Timeline.Remove(sourceId);

        // If the source came first, the target's own content moves later by the source's length
        // before the source's content comes in at offset 0, so the source's seconds come first.
        // Doing it the other way round would shift the moved content twice.
        var sourceBeforeTarget = source.Video < target.Video;
        lock (_symbolsLock)
            foreach (var symbol in symbols)
            {
                if (sourceBeforeTarget) Rehome(symbol, target.Video, target.Video, source.Duration);
                // A source after the target is appended behind the target's old duration.
                Rehome(symbol, source.Video, target.Video, sourceBeforeTarget ? 0 : oldTargetDuration);
            }
        NewLog.Info($"Pauses merged: +{source.Duration:F1}s into @{target.Video:F2}s -> {target.Duration:F1}s");
        Invalidate();
    }

    public bool Remove(Guid id)
    {
        var pause = Timeline.Find(id);
        if (pause == null) return false;
        // A pause with hosted symbols is kept until they are converted or deleted.
        var hosts = HostsOf(id).Count;
        if (hosts > 0)
        {
            NewLog.Info($"Pause @{pause.Video:F2}s not deleted: {hosts} hosted static(s) - convert or delete them first");
            return false;
        }
        Timeline.Remove(id);
        Invalidate();
        return true;
    }

    public bool InsertSegment(double video, double rate, double duration)
    {
        // The span already stops at the next segment and the action end; Insert still lets the map
        // refuse an overlap.
        if (SegmentSpan(video, duration) is not (double start, double ends, _)) return false;
        return Insert(start, Math.Max(SpeedSegment.MinDuration, ends - start), rate);
    }

    private bool Insert(double start, double length, double rate)
    {
        // The map refuses a segment that would overlap another.
        if (!Timeline.InsertSegment(SpeedSegment.Create(start, length, rate)))
        {
            NewLog.Info($"Speed segment not added @{start:F2}s: it would overlap another");
            return false;
        }
        NewLog.Info($"Speed segment {rate:0.##}x added @{start:F2}s for {length:F2}s");
        Invalidate();
        return true;
    }

    public (TimeAdd Result, Guid Placed) AddSegment(double video, double rate, double duration)
    {
        // Planned as Slow whatever the rate; PlanAdd treats both speed kinds alike.
        var plan = PlanAdd(BandKind.Slow, video, duration, rate);
        if (plan.Result != TimeAdd.Added)
        {
            NewLog.Info($"Speed segment refused @{plan.Start:F2}s: {(plan.Result == TimeAdd.Taken ? "a pause or a speed segment is there" : "no room before the next part")}");
            return (plan.Result, Guid.Empty);
        }
        // A refused insert after a good plan is reported as NoRoom.
        if (!Insert(plan.Start, plan.Length, rate)) return (TimeAdd.NoRoom, Guid.Empty);
        return (TimeAdd.Added, Timeline.SegmentAt(plan.Start)!.Id);
    }

    public void SetSegmentVideo(Guid id, double video)
    {
        var segment = Timeline.FindSegment(id);
        if (segment is null) return;
        var (first, last) = ActionBounds();
        // The start is clamped so the whole segment stays inside the action. Example: action 0 to
        // 20, duration 3, video 19 gives 17.
        var target = OnFrameGrid(Math.Max(first, Math.Min(video, last - segment.Duration)));
        if (Math.Abs(target - segment.Video) < 1e-9) return;
        if (Timeline.SetSegmentVideo(id, target)) Invalidate();
    }

    public void SetSegmentStart(Guid id, double video)
    {
        // Only the action start bounds a new start; the map decides whether it fits.
        var target = OnFrameGrid(Math.Max(ActionBounds().Start, video));
        if (Timeline.SetSegmentStart(id, target)) Invalidate();
    }

    public void SetSegmentDuration(Guid id, double duration)
    {
        var segment = Timeline.FindSegment(id);
        if (segment is null) return;
        // The end is capped at the action end, then snapped; the map decides whether the new
        // length fits.
        var ends = OnFrameGrid(Math.Min(segment.Video + duration, ActionBounds().End));
        if (Timeline.SetSegmentDuration(id, ends - segment.Video)) Invalidate();
    }

    /// <summary>The length a segment would get for the asked duration: on the frame grid, inside the
    /// action, and stopped by the next segment.</summary>
    public double SegmentLengthFor(Guid id, double duration)
    {
        // An unknown id returns the asked duration unchanged.
        var segment = Timeline.FindSegment(id);
        if (segment is null) return duration;
        var ends = OnFrameGrid(Math.Min(segment.Video + duration, ActionBounds().End));
        // Segments starting at or after this one's current end limit how far it can grow.
        foreach (var other in Timeline.Segments)
            if (other.Id != segment.Id && other.Video >= segment.End - 1e-9)
                ends = Math.Min(ends, other.Video);
        // Never below the minimum, even when the next segment leaves less room.
        return Math.Max(SpeedSegment.MinDuration, ends - segment.Video);
    }

    public bool SetSegmentRate(Guid id, double rate)
    {
        // The map decides whether the rate is accepted; the log reads the rate back as the map
        // stored it.
        if (!Timeline.SetSegmentRate(id, rate)) return false;
        var segment = Timeline.FindSegment(id);
        if (segment is not null)
            NewLog.Info($"Speed segment set to {segment.Rate:0.##}x @{segment.Video:F2}s");
        Invalidate();
        return true;
    }

    public bool RemoveSegment(Guid id)
    {
        if (!Timeline.RemoveSegment(id)) return false;
        Invalidate();
        return true;
    }


    /// <summary>
    /// A time is on a pause when its video time is within 1ms of the pause's frame.
    /// </summary>
    private static bool OnPause(TimelineTime time, double video) => Math.Abs(time.Video - video) < .001;

    /// <summary>
    /// A window pinned at both ends is on no pause; otherwise each unpinned end must be on it.
    /// </summary>
    private static bool OnPause(TimelineWindow at, double video) =>
        !(at.IsFromPinned && at.IsToPinned) &&
        (at.IsFromPinned || OnPause(at.From, video)) && (at.IsToPinned || OnPause(at.To, video));


    /// <summary>Move a key, but only onto a free time - two keys at the same
    /// time would leave the track ambiguous.</summary>
    private static void MoveKey(PropertyTrack track, PropertyKeyFrame frame, TimelineTime to, string edit)
    {
        // The key is skipped when another key already sits at the target time.
        var occupant = track.FindAt(to);
        if (occupant != null && !ReferenceEquals(occupant, frame))
        {
            NewLog.Info($"{edit}: key '{track.Key}' @{frame.Time.Video:F3}s+{frame.Time.Pause:F2}s not moved, another key sits at @{to.Video:F3}s+{to.Pause:F2}s");
            return;
        }
        track.Move(frame, to);
    }

    /// <summary>
    /// StartMs is in the caller's millisecond clock; Stays means the playhead stops at the pause
    /// end instead of playing on.
    /// </summary>
    public sealed record PauseFold(Guid PauseId, long StartMs, bool Stays = false)
    {
        public bool Stayed { get; init; }
        public bool Released { get; init; }
    }

    /// <summary>
    /// Length is 0 unless Result is Added; Cut says what shortened an added part.
    /// </summary>
    public readonly record struct TimePlan(TimeAdd Result, BandKind Kind, double Start, double Length, double Rate, TimeCut Cut);

    public enum TimeAdd
    {
        Added = 0,
        Taken = 1,
        NoRoom = 2,
    }

    /// <summary>
    /// ToNextPart is also the cut given with NoRoom when a pause or segment leaves too little
    /// space.
    /// </summary>
    public enum TimeCut
    {
        None = 0,
        ToNextPart = 1,
        ToActionEnd = 2,
    }
}

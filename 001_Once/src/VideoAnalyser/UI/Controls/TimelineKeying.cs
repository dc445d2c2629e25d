using System;
using System.Collections.Generic;
using System.Linq;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Timeline;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Keying and drag-limit rules for drawings on the paused timeline; everything here is static and
/// keeps no state between calls.
/// </summary>
internal static class TimelineKeying
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetLogger("NewDrawing");

    /// Tracks whose value CHANGES already at the key: these kinds cannot be
    /// averaged, so they always step.
    public static bool ForcedStep(PropertyTrack track) =>
        track.Kind is PropertyValueKind.Action or PropertyValueKind.Text;

    public static KeyInterpolation DisplayMode(PropertyTrack track, PropertyKeyFrame frame) =>
        ForcedStep(track) ? KeyInterpolation.Step : frame.Interpolation;

    /// <summary>
    /// Falls back to the authored value when the drawn value cannot be turned into a PropertyValue.
    /// </summary>
    internal static PropertyValue Drawn(DrawingSymbol symbol, string key, TimelineTime now,
        PauseTimeline pauses, PropertyValue authored) =>
        PropertyValue.TryFromBoxed(symbol.DrawnValue(key, now, pauses, authored.ToBoxed()), out PropertyValue value)
            ? value
            : authored;

    /// Writes the drawn values at `now` back to their authored fields for every
    /// given key that has a keyed track. Property rows are written through their
    /// own setter, effect dimensions through the effect's drag hook; chroma has
    /// no `EditProperty` row, its authored value is `IsChromaKeyOn`.
    public static void SyncAuthoredFromTracks(DrawingSymbol symbol,
        IEnumerable<string> keys, TimelineTime now, PauseTimeline pauses)
    {
        // A symbol without a timeline has no keyed tracks, so nothing is written.
        if (symbol.Timeline == null) return;
        // Collect the keyed parts BEFORE writing anything.
        var parts = new List<(string Key, PropertyTrack Track)>();
        // Keys whose track is missing or empty are left out, so their authored values stay as they
        // are.
        foreach (string key in keys)
        {
            var track = symbol.Timeline.FindTrack(key);
            if (track?.Frames is { Count: > 0 }) parts.Add((key, track));
        }
        // Text tracks are applied first, all others after.
        foreach (var (key, track) in parts.OrderBy(entry => entry.Track.Kind == PropertyValueKind.Text ? 0 : 1))
        {
            // Chroma has no edit property row, so it is written straight to IsChromaKeyOn and only
            // when the drawn value is a bool.
            if (key == "chroma")
            {
                if (symbol.DrawnValue(key, now, pauses, symbol.IsChromaKeyOn) is bool on)
                    symbol.IsChromaKeyOn = on;
            }
            else if (symbol.FindEditProperty(key) is { } property)
            {
                // A null drawn value leaves the property untouched.
                if (symbol.DrawnValue(key, now, pauses, property.GetBoxed()) is { } boxed)
                    property.SetBoxed(boxed);
            }
            else if (DrawingSymbol.TryParseFxKey(key, out int effectIndex, out string effectKey)
                && effectIndex < symbol.Effects.Count)
            {
                // Effect scalar dimensions: write through the effect's drag hook.
                foreach (DragValue value in symbol.Effects[effectIndex].DragValues())
                    if (value.Key == effectKey)
                        value.Write(Drawn(symbol, key, now, pauses, value.Read()));
            }
        }
    }

    /// INSERT snapshot: the symbol's current values captured as linear
    /// KEYFRAMES at the given presentation frame, using the drawn value there.
    /// Returns the number of keys inserted.
    public static int InsertSnapshot(DrawingSymbol symbol, TimelineTime now, PauseTimeline pauses,
        Func<string, bool>? licensed = null)
    {
        // The timeline is created up front, so a symbol ends up with one even when every key is
        // skipped.
        var timeline = symbol.GetOrCreateTimeline();
        int added = 0;
        void Snapshot(string key, PropertyValue authored)
        {
            // A key whose paid Feature is not licensed is skipped entirely — no
            // track, no key.
            if (licensed?.Invoke(key) == false) return;
            // An existing track keeps its own kind; the authored kind is used only when the track
            // is new.
            var track = timeline.FindTrack(key) ?? timeline.GetOrCreateTrack(key, authored.Kind);
            // AddOrUpdate replaces any key already at `now`, so inserting twice at the same moment
            // adds no extra frame.
            track.AddOrUpdate(now, Drawn(symbol, key, now, pauses, authored), KeyInterpolation.Linear);
            added++;
        }

        foreach (EditProperty property in symbol.GetEditProperties())
        {
            // Action rows are skipped, and enums are keyed only when marked Keyable.
            if (property.Kind == EditPropertyKind.Action) continue;
            if (property.Kind == EditPropertyKind.Enum && property is not EnumEditProperty { Keyable: true }) continue;
            if (PropertyValue.TryFromBoxed(property.GetBoxed(), out PropertyValue value))
                Snapshot(property.Key, value);
        }
        // Geometry (mask drags) keys the same way.
        foreach (EditProperty geometry in symbol.GetGeometryProperties())
        {
            if (PropertyValue.TryFromBoxed(geometry.GetBoxed(), out PropertyValue value))
                Snapshot(geometry.Key, value);
        }
        // Chroma keys only when it already has keys or an edit of it is pending.
        var chromaTrack = symbol.Timeline?.FindTrack("chroma");
        // Chroma is left untracked unless it is already keyed or pending, so an insert does not
        // start a chroma track on its own.
        if ((chromaTrack?.Frames is { Count: > 0 }) || symbol.HasPendingEdit("chroma"))
            Snapshot("chroma", PropertyValue.Of(symbol.IsChromaKeyOn));
        // Only non-effect stamps are cleared here, and only licensed ones; effect stamps wait for
        // InsertEffectSnapshot. An unset licence check treats every key as licensed.
        int committed = symbol.PendingEditKeys?.RemoveWhere(key =>
            !key.StartsWith("fx:", StringComparison.Ordinal) && (licensed?.Invoke(key) ?? true)) ?? 0;
        Log.Info($"INSERT {symbol.GetType().Name} at ({now.Video:0.##},{now.Pause:0.##}): {added} key(s), pending committed: {committed}");
        symbol.Invalidate();
        return added;
    }

    /// INSERT one effect: snapshot its properties as linear keys on
    /// `fx:{index}:<key>` tracks — the same discipline as `InsertSnapshot`,
    /// clearing only that effect's pending stamps. Returns how many tracks
    /// received a key.
    public static int InsertEffectSnapshot(DrawingSymbol symbol, int effectIndex, TimelineTime now,
        PauseTimeline pauses, Func<string, bool>? licensed = null)
    {
        // An index outside the effect list inserts nothing and leaves pending stamps as they are.
        if (effectIndex < 0 || effectIndex >= symbol.Effects.Count) return 0;
        int added = 0;
        var timeline = symbol.GetOrCreateTimeline();
        string prefix = $"fx:{effectIndex}:";
        var handled = new HashSet<string>(StringComparer.Ordinal);
        foreach (EditProperty property in symbol.Effects[effectIndex].GetEditProperties())
        {
            if (!KeyableEffectProperty(property)) continue;
            if (!PropertyValue.TryFromBoxed(property.GetBoxed(), out PropertyValue value)) continue;
            string scoped = prefix + property.Key;
            if (licensed?.Invoke(scoped) == false) continue; // pay-to-unplug
            // Recorded so the drag-value pass below does not key the same scoped track a second
            // time.
            handled.Add(scoped);
            var track = timeline.FindTrack(scoped) ?? timeline.GetOrCreateTrack(scoped, value.Kind);
            track.AddOrUpdate(now, Drawn(symbol, scoped, now, pauses, value), KeyInterpolation.Linear);
            added++;
        }
        // Effect geometry drags (RedactBox) not already keyed by a property above.
        foreach (DragValue dv in symbol.Effects[effectIndex].DragValues())
        {
            string scoped = prefix + dv.Key;
            if (licensed?.Invoke(scoped) == false) continue; // pay-to-unplug
            // HashSet.Add returns false for a key already handled, which is what skips it here.
            if (!handled.Add(scoped)) continue;
            var value = dv.Read();
            var track = timeline.FindTrack(scoped) ?? timeline.GetOrCreateTrack(scoped, value.Kind);
            track.AddOrUpdate(now, Drawn(symbol, scoped, now, pauses, value), KeyInterpolation.Linear);
            added++;
        }
        Log.Info($"INSERT fx:{effectIndex} on {symbol.GetType().Name} at ({now.Video:0.##},{now.Pause:0.##}): {added} key(s)");
        // Only stamps under this effect's prefix are cleared, and only the licensed ones.
        symbol.PendingEditKeys?.RemoveWhere(pendingKey => pendingKey.StartsWith(prefix, StringComparison.Ordinal)
            && (licensed?.Invoke(pendingKey) ?? true));
        symbol.Invalidate();
        return added;
    }

    /// Effect properties that can be keyed: Actions and non-keyable enums are
    /// excluded.
    public static bool KeyableEffectProperty(EditProperty property)
    {
        if (property.Kind == EditPropertyKind.Action) return false;
        if (property.Kind == EditPropertyKind.Enum && property is not EnumEditProperty { Keyable: true }) return false;
        return true;
    }

    /// Whether a symbol holds at least ONE pending (not-yet-INSERTed) property
    /// edit. Effect-scoped stamps (`fx:*`) are excluded.
    public static bool HasPending(DrawingSymbol symbol, Func<string, bool>? licensed = null)
    {
        var pending = symbol?.PendingEditKeys;
        // A null or empty pending set means no pending edit.
        if (pending == null || pending.Count == 0) return false;
        foreach (string key in pending)
            if (!key.StartsWith("fx:", StringComparison.Ordinal)
                && (licensed?.Invoke(key) ?? true)) // unlicensed stamps are dead
                return true;
        return false;
    }

    /// The drag CAGE (absolute presentation seconds): the host pause's span
    /// when the symbol has one, otherwise the symbol's clip window.
    /// (±inf when neither exists: no wall.)
    public static (double Start, double End) DragCage(DrawingSymbol symbol, PauseTimeline pauses)
    {
        var host = pauses.HostOf(symbol);
        if (host != null)
        {
            // The cage runs from the host pause's start in presentation time across its whole
            // duration. Example: pause at video 4 presenting at 6 with a 2 s duration gives (6,
            // 8).
            double begin = pauses.ToPresentation(new TimelineTime(host.Video, 0));
            return (begin, begin + host.Duration);
        }
        if (symbol.DataExtent(pauses.FrameSeconds) is { } clip)
            return (pauses.ToPresentation(clip.From), pauses.ToPresentation(clip.To));
        // With neither a host pause nor a clip window there is no wall, so every delta is allowed.
        return (double.NegativeInfinity, double.PositiveInfinity);
    }

    /// A symbol's whole-span release range — the intersection, over every
    /// moving piece, of the deltas that keep that piece inside its domain;
    /// each part is widened to include zero first.
    public static (double Low, double High) MoveRange(IEnumerable<(double Low, double High)> parts)
    {
        double low = double.NegativeInfinity, high = double.PositiveInfinity;
        foreach (var (lo, hi) in parts)
        {
            // Each part is widened to include zero so the unmoved position always stays valid.
            // Example: parts (1,3) and (-2,-1) give (0,0).
            low = Math.Max(low, Math.Min(0, lo));
            high = Math.Min(high, Math.Max(0, hi));
        }
        return (low, high);
    }

    /// The acceptable release deltas of each moving clip piece, as [Low, High]
    /// intervals relative to the grab: the span within the domain and cage,
    /// plus, when a cage exists, one per unpinned side of every effect window.
    public static IEnumerable<(double Low, double High)> ClipMoveParts(DrawingSymbol symbol,
        double startAtGrab, double duration,
        IEnumerable<TimelineWindow> effectWindowsAtGrab,
        (double From, double To) domain, PauseTimeline pauses)
    {
        var (cageStart, cageEnd) = DragCage(symbol, pauses);
        // The whole span must stay within both the domain and the cage; the upper bound subtracts
        // the duration so the span's end fits as well.
        yield return (Math.Max(domain.From, cageStart) - startAtGrab,
            Math.Min(domain.To, cageEnd) - duration - startAtGrab);
        // Effect window sides only get limits when a cage exists.
        if (double.IsInfinity(cageStart)) yield break;
        foreach (var window in effectWindowsAtGrab)
        {
            // Pinned sides never move.
            if (!window.IsFromPinned)
            {
                double low = pauses.ToPresentation(window.From);
                // An unpinned side is kept inside the cage by limiting how far it can move.
                yield return (cageStart - low, cageEnd - low);
            }
            if (!window.IsToPinned)
            {
                double high = pauses.ToPresentation(window.To);
                yield return (cageStart - high, cageEnd - high);
            }
        }
    }

    /// The effect windows' acceptable release deltas (relative to grab): for a
    /// MOVE (both sides unpinned) the window keeps its width and may slide
    /// anywhere inside its owner; otherwise one interval per unpinned side.
    public static IEnumerable<(double Low, double High)> EffectMoveParts(
        IEnumerable<TimelineWindow> windowsAtGrab, (double Start, double End) ownerClip,
        double minWidthSeconds, PauseTimeline pauses)
    {
        foreach (var window in windowsAtGrab)
        {
            if (!window.IsFromPinned && !window.IsToPinned)
            {
                // A MOVE (both sides unpinned): the window keeps its width
                // and slides anywhere INSIDE its owner.
                double startMin = ownerClip.Start - pauses.ToPresentation(window.From);
                double startMax = ownerClip.End - pauses.ToPresentation(window.To);
                // Min and Max keep the interval ordered even when the window is wider than its
                // owner.
                yield return (Math.Min(startMin, startMax), Math.Max(startMin, startMax));
                continue;
            }
            // A pinned side keeps at least minWidthSeconds free from the owner edge it is pinned
            // to, so the free side cannot fold the window shut.
            double low = ownerClip.Start + (window.IsFromPinned ? minWidthSeconds : 0);
            double high = ownerClip.End - (window.IsToPinned ? minWidthSeconds : 0);
            if (!window.IsFromPinned)
            {
                double wStart = pauses.ToPresentation(window.From);
                yield return (low - wStart, high - wStart);
            }
            if (!window.IsToPinned)
            {
                double wEnd = pauses.ToPresentation(window.To);
                yield return (low - wEnd, high - wEnd);
            }
        }
    }

    /// The frame correction for a dragged window start: the offset that snaps
    /// its video position onto the frame grid. Null when the start is pinned,
    /// inside a pause, or would snap onto a pause.
    public static double? FrameCorrection(TimelineWindow window,
        Func<double, double> grid, PauseTimeline pauses)
    {
        // Pinned starts and starts inside or at a pause are not snapped.
        if (window.IsFromPinned || window.From.Pause > 0 || pauses.At(window.From.Video) != null) return null;
        double onFrame = grid(window.From.Video);
        // A snap that would land on a pause is rejected so the start stays off pauses.
        return pauses.At(onFrame) != null ? null : onFrame - window.From.Video;
    }

    /// Plants a dragged START: within one grip of the clip's start it PINS
    /// there instead.
    public static TimelineTime PlantStart(DrawingSymbol symbol, double presentationStart,
        double gripSeconds, PauseTimeline pauses)
    {
        // Within one grip of the clip start, the start pins to it instead of holding an absolute
        // time, so it then follows the clip.
        if (symbol.DataExtent(pauses.FrameSeconds) is { } clip
            && presentationStart <= pauses.ToPresentation(clip.From) + gripSeconds)
            return TimelineWindow.PinnedStart;
        return pauses.FromPresentation(presentationStart);
    }

    /// The END-side plant clamp: within one grip of the clip's end it PINS
    /// there.
    public static TimelineTime PlantEnd(DrawingSymbol symbol, double presentationEnd,
        double gripSeconds, PauseTimeline pauses)
    {
        // Mirrors PlantStart: within one grip of the clip end, the end pins to it.
        if (symbol.DataExtent(pauses.FrameSeconds) is { } clip
            && presentationEnd >= pauses.ToPresentation(clip.To) - gripSeconds)
            return TimelineWindow.PinnedEnd;
        return pauses.FromPresentation(presentationEnd);
    }

    /// The ONE live-time membership relation: whether `now` lies within the
    /// symbol's resolved window.
    public static bool IsActiveAt(DrawingSymbol symbol, TimelineTime now, PauseTimeline pauses)
    {
        // A symbol with no resolved window is never active.
        if (symbol.ResolvedWindow(pauses.FrameSeconds) is not { } window) return false;
        return window.Contains(now);
    }

    /// "Collapsed": inside a pause, past the pause's linger.
    public static bool IsCollapsed(TimelineTime time, PauseTimeline pauses)
    {
        // The 0.02 s tolerance keeps the first moments of a pause from counting as collapsed.
        if (time.Pause <= 0.02) return false;
        var pause = pauses.At(time.Video);
        // A pause offset with no pause at that video time counts as collapsed, as does an offset
        // past the pause's duration plus 0.02 s.
        return pause == null || time.Pause > pause.Duration + 0.02;
    }
}

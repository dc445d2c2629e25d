using System.Collections.Generic;
using System.Linq;
using Once.Drawing.Animation;
using Once.Drawing.Rendering;
using Once.Drawing.Tracking;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// The rules of how a target drawn onto the pitch is kept and replayed, kept
/// pure so they are testable apart from the canvas gesture state and the live
/// mapper: how each kept leg of the drag is deployed so that every new leg
/// <i>replaces</i> the part of history it covers, how the piece the target
/// is drawn through is judged first run or re-run, and where a drawn split is
/// pinned and where it renders.
/// </summary>
internal static class TerrainTracking
{
    /// <summary>
    /// How one kept leg of a drag is deployed: the key track the target is
    /// deployed along, and whether the target's moved offset should replay
    /// over the span - true for a first run (the stroke is following the
    /// play), false for a re-run (it lands raw at every stored key, so
    /// replaying the offset too would displace it).
    /// </summary>
    /// <remarks>
    /// The kept stroke lies between the key found at the drag's first
    /// gesture event and the key found at its last, which are often not the
    /// target's existing terrain times, so the track may carry keys that
    /// already exist away from the keep. They are carried through unchanged,
    /// and the two keys at the kept times are always re-set, so on the kept
    /// interval the track is the kept points alone: the stroke replaces that
    /// part of history however many touches end up kept. An unmoved object is
    /// a moved object still at its base position, so a drag of it keys a real
    /// track like any other movement - uniform across roots, wherever the
    /// base lies relative to the viewport.
    /// </remarks>
    /// <param name="target">The tracked target whose terrain track to carry forward.</param>
    /// <param name="from">The kept leg's start time, in seconds.</param>
    /// <param name="to">The kept leg's end time, in seconds.</param>
    /// <param name="pitch">The kept leg's pitch rest point.</param>
    /// <returns>The key track to deploy, in time order.</returns>
    public static IReadOnlyList<KeyFrame> Keys(TrackedTarget target, double from, double to, SKPoint pitch)
    {
        // Built in time order: old keys before the leg, the leg itself, then old keys after it.
        var keys = new List<KeyFrame>();
        var terrain = target.Terrain;
        if (terrain != null)
            keys.AddRange(terrain.Frames.Where(frame => frame.Time < from && frame.Time < to));
        keys.Add(new KeyFrame(from, pitch));
        // A zero-length or reversed leg keys once, at from; e.g. from 3.0 and to 3.0 gives a
        // single key, not two at the same time.
        if (to > from)
            keys.Add(new KeyFrame(to, pitch));
        if (terrain != null)
            keys.AddRange(terrain.Frames.Where(frame => frame.Time > to && frame.Time > from));
        return keys;
    }

    /// <summary>
    /// Whether none of the targets has a terrain history yet - the first
    /// moment of the play being tracked, when a moved target is bound to the
    /// context and follows the play through the moved mapping. The next run
    /// re-deploys it raw instead, since what it now reflects is its own
    /// history.
    /// </summary>
    /// <param name="targets">The targets drawn into the moment.</param>
    public static bool IsFirstRun(IEnumerable<TrackedTarget> targets) =>
        !targets.Any(IsRerun);

    /// <summary>
    /// Whether the target already has a drawn pitch history.
    /// </summary>
    /// <param name="target">The tracked target.</param>
    public static bool IsRerun(TrackedTarget target) =>
        target.Terrain?.Frames != null && target.Terrain.Frames.Count > 0;

    /// <summary>
    /// Where an above-pitch drawn target is drawn right now: the screen of
    /// its rest position through the mapping at its held pitch time,
    /// adjusted by the offset unless the target already reflects the body -
    /// a moved target shows historically, where its tracked body is, the
    /// offset then being only how it reads off that body.
    /// </summary>
    /// <param name="target">The target to draw.</param>
    /// <param name="map">The context's projection.</param>
    /// <param name="pitchTime">The target's pitch time, in seconds.</param>
    /// <param name="clock">The target's animation clock.</param>
    /// <param name="offsetStays">Whether the target reflects the body.</param>
    /// <param name="spot">The drawn spot, in screen coordinates.</param>
    public static bool DrawnSpot(TrackedTarget target, IFieldProjection map,
        double pitchTime, double clock, bool offsetStays, out SKPoint spot)
    {
        // Screen position of the body before the offset is applied.
        SKPoint body;
        if (target.Terrain != null)
        {
            // A terrain track with no point at this time, or a point the mapping cannot project,
            // yields no spot at all; the method never falls back to the base position.
            if (!(target.Terrain.TerrainPointAt(pitchTime) is { } ground) ||
                !map.TerrainToScreen(ground, pitchTime, out body))
            {
                spot = default;
                return false;
            }
        }
        else
        {
            // With no terrain track, the position comes from the animation clock instead of the
            // pitch time.
            body = target.Position.GetPosition(clock, target.BasePosition);
        }
        // When offsetStays is true, the offset is already reflected in the body, so adding it
        // again would displace the target twice.
        spot = offsetStays
            ? body
            : new SKPoint(body.X + target.Offset.X, body.Y + target.Offset.Y);
        return true;
    }

    /// <summary>
    /// Where an above-pitch drawn target sits on the pitch right now: the
    /// grab-time draw, through the inverse mapping at the held pitch time.
    /// </summary>
    /// <param name="target">The target to pin.</param>
    /// <param name="map">The context's projection.</param>
    /// <param name="pitchTime">The target's pitch time, in seconds.</param>
    /// <param name="clock">The target's animation clock.</param>
    /// <param name="keyedOffset">Whether the target's first keys carry its offset.</param>
    /// <param name="spot">The draw position, in screen coordinates.</param>
    /// <param name="pitch">The pitch position held by the mapping.</param>
    /// <param name="offsetStays">Whether the target reflects the body - the
    /// offset shift then cancels for the keys too, unless opted to stay.</param>
    public static bool Pin(TrackedTarget target, IFieldProjection map, double pitchTime,
        double clock, bool keyedOffset, out SKPoint spot, out SKPoint pitch,
        out bool offsetStays)
    {
        // Assigned first so every false return still leaves the out parameter defined.
        pitch = default;
        // A target with any pitch history is always treated as reflecting the body, whatever
        // keyedOffset says.
        offsetStays = keyedOffset || IsRerun(target);
        if (!DrawnSpot(target, map, pitchTime, clock, offsetStays, out spot))
            return false;
        // A stored terrain point is used as the pitch position directly, so the screen spot is not
        // round-tripped through the inverse mapping.
        if (target.Terrain != null && target.Terrain.TerrainPointAt(pitchTime) is { } rest)
        {
            pitch = rest;
            return true;
        }
        // Without a stored point, the pitch position is recovered from the drawn spot, offset
        // included when it applies; false if the inverse mapping fails.
        return map.ScreenToTerrain(spot, pitchTime, out pitch);
    }
}

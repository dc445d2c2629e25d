using Once.Drawing.Animation;
using Once.Drawing.Tracking;
using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.Localization;
using System.Linq;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;
/// <summary>
/// The pure rules of automatic mapping creation: after a point that was
/// meant as marked is moved by hand, the opted-in tracked targets are
/// replayed over video (on a validation clone of the mapper), and only a
/// clone asking for nothing is promoted onto the live mapper.
/// </summary>
internal static class AutomaticMapping
{
    /// <summary>
    /// The outcome that means a mapping was created.
    /// </summary>
    public const string Accepted = "accepted";

    /// <summary>
    /// The outcome label of a run: <see cref="Accepted"/> when a mapping was
    /// created, otherwise the reason it was discarded - a failed replay, a
    /// point the replay left behind, a mapping structure change during the
    /// run, or a mapping that appeared underneath it.
    /// </summary>
    /// <param name="live">The mapper the feature applied to.</param>
    /// <param name="scratch">The validation clone the replay ran on.</param>
    /// <param name="videoTime">The edited moment, in seconds.</param>
    /// <param name="error">The replay's recorded-target error, or null.</param>
    public static string MoveResult(FieldMapper live, FieldMapper scratch,
        double videoTime, string? error)
    {
        // A replay error outranks every other check, so its text is what the outcome reports.
        if (!string.IsNullOrEmpty(error))
            return "rejected - " + error;

        // The clone cannot replace the layer until there is an actual paired
        // point to promote.
        if (!scratch.TemporalPointMapper.ExistsAtTime(videoTime, false))
            return "rejected - no mapping found";

        // Anything which changes the Terrain structure would make the clone
        // unusable as a replacement for the physical mappings that are
        // currently present.
        if (live.Type != scratch.Type ||
            live.Width != scratch.Width ||
            live.Height != scratch.Height)
        {
            // Type, width and height are compared, so the clone's pitch coordinates would not line
            // up with the live mapper's if any of them differs.
            return "discarded - the terrain changed during the run";
        }

        // Do not rewrite history underneath a mapping which already exists at
        // this moment.
        if (live.TemporalPointMapper.ExistsAtTime(videoTime, false))
            return "discarded - a mapping already exists at this moment";

        // Each pair carries two coordinates per side: items 1 and 2 form one point, items 3 and 4
        // its partner.
        var pairs = scratch.GetPairedPoints(videoTime).ToArray();
        var mapper = new SimpleHomographyPointMapper();
        // The homography is fitted from the paired points alone; too few or degenerate pairs come
        // back as a non-empty error rather than a mapping.
        string learnError = mapper.LearnMapping(
            pairs.Select(pair => (pair.Item1, pair.Item2)).ToArray(),
            pairs.Select(pair => (pair.Item3, pair.Item4)).ToArray());
        if (!string.IsNullOrEmpty(learnError))
            return "rejected - " + learnError;
        // Only this line changes the live mapper, and only once every check above has passed, so a
        // rejected or discarded run leaves it untouched.
        live.TemporalPointMapper.Add(mapper, videoTime);

        return Accepted;
    }
}

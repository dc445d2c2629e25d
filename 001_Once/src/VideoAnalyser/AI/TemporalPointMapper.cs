using System;
using System.Collections.Generic;
using System.Linq;

namespace Once.VideoAnalyser.AI;

/// <summary>
/// The field mappings of one video over time: one <see cref="SimpleHomographyPointMapper"/> per
/// mapped moment (video seconds). A moment answers for HoldSeconds before and after it; between two
/// moments whose hold windows touch, the answers of both are blended by time.
/// </summary>
public class TemporalPointMapper
{
    /// <summary>How long, in seconds, a mapped moment still answers before and after it.</summary>
    private const double HoldSeconds = 1.5;

    /// <summary>Times closer than this are the same moment.</summary>
    private const double SameTime = 0.000001;

    private readonly SortedList<double, SimpleHomographyPointMapper> _moments = new();

    /// <summary>One stored moment: its time and the pairs (video x, video y, terrain x, terrain y) it was learned from.</summary>
    public sealed class SerializationEntry
    {
        public double Time { get; set; }
        public List<double[]> Pairs { get; set; } = new();
    }

    /// <summary>The mapped moments, ascending.</summary>
    public IEnumerable<double> MappedTimeValues => _moments.Keys;

    /// <summary>Stores the mapping at time, in place of one already there.</summary>
    public void Add(SimpleHomographyPointMapper mapper, double time)
    {
        RemoveAtTime(time);
        _moments[time] = mapper;
    }

    public void RemoveAtTime(double time)
    {
        int at = IndexAt(time);
        if (at >= 0) _moments.RemoveAt(at);
    }

    public void RemoveAll() => _moments.Clear();

    /// <summary>Whether a moment is stored at time; with orAnswering, whether any moment answers at time.</summary>
    public bool ExistsAtTime(double time, bool orAnswering = false)
        => orAnswering ? Around(time).Any() : IndexAt(time) >= 0;

    /// <summary>The mapper stored at exactly time, or null.</summary>
    public SimpleHomographyPointMapper? MapperAt(double time)
    {
        int at = IndexAt(time);
        return at >= 0 ? _moments.Values[at] : null;
    }

    /// <summary>Video point ([0;1]) to terrain meters at time; false where no moment answers.</summary>
    public ((double, double), bool) TransformPoint((double x, double y) point, double time)
        => Blend(time, mapper => mapper.TransformPoint(point));

    /// <summary>Terrain meters to video point ([0;1]) at time; false where no moment answers.</summary>
    public ((double, double), bool) InverseTransformPoint((double x, double y) point, double time)
        => Blend(time, mapper => mapper.InverseTransformPoint(point));

    /// <summary>TransformPoint, or InverseTransformPoint when inverse.</summary>
    public ((double, double), bool) GetTransformMapPoint((double x, double y) point, double time, bool inverse)
        => inverse ? InverseTransformPoint(point, time) : TransformPoint(point, time);

    internal IEnumerable<SerializationEntry> Entries => _moments.Select(m => new SerializationEntry
    {
        Time = m.Key,
        Pairs = m.Value.Pairs.Select(p => new[] { p.videoX, p.videoY, p.terrainX, p.terrainY }).ToList()
    });

    private int IndexAt(double time)
    {
        var (before, after) = Neighbours(time);
        if (before >= 0 && time - _moments.Keys[before] <= SameTime) return before;
        if (after >= 0 && _moments.Keys[after] - time <= SameTime) return after;
        return -1;
    }

    /// <summary>The last moment at or before time and the first after it (-1 when none).</summary>
    private (int before, int after) Neighbours(double time)
    {
        var keys = _moments.Keys;
        int lo = 0, hi = keys.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (keys[mid] <= time) lo = mid + 1; else hi = mid;
        }
        return (lo - 1, lo < keys.Count ? lo : -1);
    }

    /// <summary>The answering moments around time with their blend weights: an exact moment alone;
    /// two neighbours whose hold windows touch, weighted by closeness; else the one within its hold.</summary>
    private IEnumerable<(SimpleHomographyPointMapper mapper, double weight)> Around(double time)
    {
        int exact = IndexAt(time);
        if (exact >= 0)
        {
            yield return (_moments.Values[exact], 1);
            yield break;
        }
        var (before, after) = Neighbours(time);
        double tb = before >= 0 ? _moments.Keys[before] : double.NegativeInfinity;
        double ta = after >= 0 ? _moments.Keys[after] : double.PositiveInfinity;
        if (before >= 0 && after >= 0 && ta - tb <= 2 * HoldSeconds)
        {
            double w = (time - tb) / (ta - tb);
            yield return (_moments.Values[before], 1 - w);
            yield return (_moments.Values[after], w);
        }
        else if (time - tb <= HoldSeconds)
            yield return (_moments.Values[before], 1);
        else if (ta - time <= HoldSeconds)
            yield return (_moments.Values[after], 1);
    }

    private ((double, double), bool) Blend(double time, Func<SimpleHomographyPointMapper, (double, double)> map)
    {
        double x = 0, y = 0;
        bool any = false;
        foreach (var (mapper, weight) in Around(time))
        {
            var (px, py) = map(mapper);
            x += weight * px;
            y += weight * py;
            any = true;
        }
        return any && double.IsFinite(x) && double.IsFinite(y) ? ((x, y), true) : ((0, 0), false);
    }
}

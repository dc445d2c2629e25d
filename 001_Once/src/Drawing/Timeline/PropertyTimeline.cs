using System;
using System.Collections.Generic;
using Once.Drawing.Animation;
using SkiaSharp;

namespace Once.Drawing.Timeline;

/// <summary>One key of a property track: a value at an instant and how it travels to the next key.</summary>
public sealed class PropertyKeyFrame
{
    public TimelineTime Time { get; set; }
    public PropertyValue Value { get; set; }
    public KeyInterpolation Interpolation { get; set; }
    /// <summary>Who wrote the key ("auto" for keys the editor set by itself), or null.</summary>
    public string Source { get; set; }
    /// <summary>Bezier handles, as (time, value) fractions of the span, or null.</summary>
    public SKPoint? HandleIn { get; set; }
    public SKPoint? HandleOut { get; set; }

    public PropertyKeyFrame Clone() => (PropertyKeyFrame)MemberwiseClone();
}

/// <summary>The keys of one property, in time order.</summary>
public sealed class PropertyTrack
{
    /// <summary>Two keys closer than this are at the same instant.</summary>
    const double SameTime = 1e-4;

    private List<PropertyKeyFrame> _frames = new();

    public PropertyTrack(string key, PropertyValueKind kind)
    {
        Key = key;
        Kind = kind;
    }

    public string Key { get; internal set; }
    public PropertyValueKind Kind { get; }
    public IReadOnlyList<PropertyKeyFrame> Frames => _frames;

    static bool Same(TimelineTime a, TimelineTime b) =>
        Math.Abs(a.Video - b.Video) < SameTime && Math.Abs(a.Pause - b.Pause) < SameTime;

    /// <summary>The key at this instant, or null.</summary>
    public PropertyKeyFrame FindAt(TimelineTime time) => _frames.Find(frame => Same(frame.Time, time));

    /// <summary>
    /// Sets the value at an instant: a key already there takes the value and source and keeps its
    /// interpolation; otherwise a new key is added in time order.
    /// </summary>
    public PropertyKeyFrame AddOrUpdate(TimelineTime time, PropertyValue value, KeyInterpolation interpolation, string source = null)
    {
        var frame = FindAt(time);
        if (frame is not null)
        {
            frame.Value = value;
            frame.Source = source;
            return frame;
        }
        frame = new PropertyKeyFrame { Time = time, Value = value, Interpolation = interpolation, Source = source };
        _frames.Add(frame);
        Sort();
        return frame;
    }

    public bool Remove(PropertyKeyFrame frame)
    {
        // A new list, so a reader iterating Frames keeps a consistent one.
        var rest = new List<PropertyKeyFrame>(_frames);
        if (!rest.Remove(frame)) return false;
        _frames = rest;
        return true;
    }

    /// <summary>Moves a key to another instant, keeping the time order.</summary>
    public void Move(PropertyKeyFrame frame, TimelineTime to)
    {
        frame.Time = to;
        Sort();
    }

    void Sort()
    {
        var ordered = new List<PropertyKeyFrame>(_frames);
        ordered.Sort((a, b) => a.Time.CompareTo(b.Time));
        _frames = ordered;
    }

    /// <summary>
    /// The value at an instant, on the presentation clock of the pauses: the first key's value
    /// before it, the last one's after it, and between two keys the left key's interpolation
    /// (held where <paramref name="mayBlend"/> refuses the span). Default with no keys.
    /// </summary>
    public PropertyValue Resolve(TimelineTime now, PauseTimeline pauses, Func<TimelineTime, TimelineTime, bool> mayBlend = null)
    {
        var frames = _frames;
        if (frames.Count == 0) return default;
        if (now <= frames[0].Time) return frames[0].Value;
        if (now >= frames[^1].Time) return frames[^1].Value;
        int right = 1;
        while (frames[right].Time <= now) right++;
        var l = frames[right - 1];
        var r = frames[right];
        if (l.Interpolation is KeyInterpolation.Hold or KeyInterpolation.Step
            || (mayBlend is not null && !mayBlend(l.Time, r.Time)))
            return l.Value;
        double Pres(TimelineTime t) => pauses is null ? t.Video : pauses.ToPresentation(t);
        double from = Pres(l.Time), span = Pres(r.Time) - from;
        float t = span <= 0 ? 1f : (float)Math.Clamp((Pres(now) - from) / span, 0, 1);
        t = l.Interpolation switch
        {
            KeyInterpolation.EaseIn => Easing.InCubic(t),
            KeyInterpolation.EaseOut => Easing.OutCubic(t),
            KeyInterpolation.Bezier => Bezier(t, l.HandleOut ?? new SKPoint(1 / 3f, 0), r.HandleIn is { } h ? new SKPoint(1 + h.X, 1 + h.Y) : new SKPoint(2 / 3f, 1)),
            _ => t,
        };
        return PropertyValue.Lerp(l.Value, r.Value, t);
    }

    /// <summary>The y of a cubic Bezier from (0,0) to (1,1) through two handles where its x is t.</summary>
    static float Bezier(float t, SKPoint p1, SKPoint p2)
    {
        static float At(float u, float a, float b) => 3 * (1 - u) * (1 - u) * u * a + 3 * (1 - u) * u * u * b + u * u * u;
        float lo = 0, hi = 1, u = t;
        for (int i = 0; i < 30; i++)
        {
            u = (lo + hi) / 2;
            if (At(u, p1.X, p2.X) < t) lo = u; else hi = u;
        }
        return At(u, p1.Y, p2.Y);
    }

    public PropertyTrack DeepClone()
    {
        var copy = new PropertyTrack(Key, Kind);
        copy._frames = _frames.ConvertAll(frame => frame.Clone());
        return copy;
    }
}

/// <summary>The keyed properties of one symbol: one track per property key.</summary>
public sealed class PropertyTimeline
{
    private readonly List<PropertyTrack> _tracks = new();

    public IReadOnlyList<PropertyTrack> Tracks => _tracks;

    public PropertyTrack FindTrack(string key) => _tracks.Find(track => track.Key == key);

    public PropertyTrack GetOrCreateTrack(string key, PropertyValueKind kind)
    {
        var track = FindTrack(key);
        if (track is null)
        {
            track = new PropertyTrack(key, kind);
            _tracks.Add(track);
        }
        return track;
    }

    /// <summary>The keyed value of a property at an instant; false without keys.</summary>
    public bool TryResolve(string key, TimelineTime now, PauseTimeline pauses, out PropertyValue value)
    {
        var track = FindTrack(key);
        if (track is null || track.Frames.Count == 0)
        {
            value = default;
            return false;
        }
        value = track.Resolve(now, pauses);
        return true;
    }

    public bool TryResolve(string key, TimelineTime now, out PropertyValue value) => TryResolve(key, now, null, out value);

    /// <summary>Renames tracks: null keeps a key, empty drops its track, anything else renames it.</summary>
    public void RenameTracks(Func<string, string> rename)
    {
        for (int i = _tracks.Count - 1; i >= 0; i--)
        {
            string now = rename(_tracks[i].Key);
            if (now is null) continue;
            if (now.Length == 0) _tracks.RemoveAt(i);
            else _tracks[i].Key = now;
        }
    }

    public PropertyTimeline DeepClone()
    {
        var copy = new PropertyTimeline();
        foreach (var track in _tracks) copy._tracks.Add(track.DeepClone());
        return copy;
    }
}

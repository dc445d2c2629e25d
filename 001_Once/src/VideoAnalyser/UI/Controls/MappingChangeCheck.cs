using System;

using NLog;

using Once.VideoAnalyser.AI;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Remembers the axes as they were last written, so a view asking again does
/// not serialize what it already did.
/// </summary>
internal sealed class MappingChangeCheck
{
    /// <summary>
    /// How many checks with an unchanged shape pass before the axes are serialized again anyway.
    /// </summary>
    public const int FullCheckTicks = 15;

    private FieldMapper? _mapper;
    private string? _source;
    private (string Type, double W, double H, int N, double Sum) _shape;
    private int _ticks;

    /// <summary>
    /// The axes as they should now be written, or null when they are no
    /// different from what was written last.
    /// </summary>
    public string? Changed(FieldMapper mapper)
    {
        var shape = ShapeOf(mapper);
        var same = ReferenceEquals(mapper, _mapper);
        // A different mapper or a changed shape always serializes; an unchanged one is only
        // serialized every FullCheckTicks checks, so changes the shape misses still surface.
        if (same && shape == _shape && ++_ticks < FullCheckTicks)
            return null;
        // The count restarts whenever the axes are serialized, whether or not they turn out
        // changed.
        _ticks = 0;
        _shape = shape;
        var source = mapper.Serialize();
        // A new mapper is always reported, even when its text matches the last one.
        if (same && source == _source)
            return null;
        _mapper = mapper;
        _source = source;
        return source;
    }

    /// <summary>
    /// Remembers the mapper without a written form, so its next serialization counts as a change.
    /// </summary>
    public void Unreadable(FieldMapper mapper)
    {
        _mapper = mapper;
        // A null source never equals a serialized one, so the next full check reports it.
        _source = null;
    }

    /// <summary>Forgets the axes written last.</summary>
    public void Forget()
    {
        _mapper = null;
        _source = null;
        // The shape is kept, but with no mapper remembered the next check still serializes.
        _ticks = 0;
    }

    private static (string Type, double W, double H, int N, double Sum) ShapeOf(FieldMapper mapper)
    {
        int n = 0;
        double sum = 0;
        // Count and sum of the mapped times stand in for the whole list; equal counts and sums
        // read as unchanged.
        foreach (var t in mapper.TemporalPointMapper.MappedTimeValues)
        {
            n++;
            sum += t;
        }
        return (mapper.Type, mapper.Width, mapper.Height, n, sum);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Once.Drawing.Rendering;
using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Views.Draw;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.DrawingSymbols.Migration;

/// <summary>
/// The legacy timeshifted mapper behind the renderer's projection seam.
///
/// It prefers the mapper SNAPSHOT the file stores (SnapshotFrom) over the
/// action's live mapping. No fallbacks inside: this adapter answers only what
/// its mapper answers, and the renderer decides what "no answer" draws.
///
/// All coordinates are SCREEN pixels; the terrain extents come from the
/// mapper's size and its terrain implementation's offsets.
/// </summary>
public sealed class FieldProjectionAdapter : IFieldProjection
{
    private readonly TemporalPointMapper _mapper;
    private readonly Func<(double width, double height, double offsetX, double offsetY)> _extents;

    // How long, in seconds, a mapped moment still answers before and after it;
    // moments closer than that join one mapped span.
    private const double HoldSeconds = 1.5;

    public FieldProjectionAdapter(
        TemporalPointMapper mapper,
        Func<(double width, double height, double offsetX, double offsetY)> extents)
    {
        // Both arguments are required; the extents are read lazily at each GetTerrainExtents call.
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        _extents = extents ?? throw new ArgumentNullException(nameof(extents));
    }

    /// <summary>How many mapped moments the projection answers with.</summary>
    internal int MomentCount => _mapper.MappedTimeValues.Count();

    /// <summary>Builds the projection the action's own mapping implies,
    /// against the pitch it renders on. No mapping yields null.</summary>
    public static FieldProjectionAdapter? ForAction(DBVideoAction action)
    {
        var mapper = action?.FieldMapper;
        var temporal = mapper?.TemporalPointMapper;
        if (temporal is null)
            return null;

        // The mapper is captured, not copied, so later edits to the action's mapping change these
        // extents.
        var implementation = FieldMappingTerrainPreviewControl.GetTerrainImplementation(mapper.Type);
        return new FieldProjectionAdapter(
            temporal,
            () => (mapper.Width, mapper.Height, implementation.Offset, implementation.OffsetY));
    }

    /// <summary>The mapper the serialized mapping implies, not the live record
    /// of the action. The explanation says why the mapping could not be used.</summary>
    public static (FieldProjectionAdapter? Mapper, string? Explanation) SnapshotFrom(string serialized)
    {
        try
        {
            var snapshot = FieldMapper.Deserialize(serialized);
            if (snapshot?.TemporalPointMapper is null)
                return (null, "the mapping did not load");
            // What the file claims to hold: the entry list of its fourth part.
            // A snapshot that loaded fewer or more moments is refused.
            var parts = serialized.Split(" ;;fm;; ");
            // A missing fourth part counts as zero claimed, so a snapshot that loaded moments
            // without one is refused.
            var claimed = parts.Length >= 4
                ? JsonSerializer.Deserialize<List<TemporalPointMapper.SerializationEntry>>(parts[3])?.Count ?? 0
                : 0;
            var loaded = snapshot.TemporalPointMapper.MappedTimeValues.Count();
            // A count mismatch means the mapper dropped or invented moments, and its answers would
            // not match the file.
            if (loaded != claimed)
                return (null, $"{loaded} of {claimed} moments loaded");
            var implementation = FieldMappingTerrainPreviewControl.GetTerrainImplementation(snapshot.Type);
            // Values copied out now so the snapshot's extents stay fixed whatever happens to the
            // record later.
            var width = snapshot.Width;
            var height = snapshot.Height;
            var offsetX = implementation.Offset;
            var offsetY = implementation.OffsetY;
            return (new FieldProjectionAdapter(snapshot.TemporalPointMapper, () => (width, height, offsetX, offsetY)), null);
        }
        catch (Exception e)
        {
            return (null, $"{e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>The projection the document LOADS with: the file's own
    /// mapping (SnapshotFrom), and when that answers nothing, the action's
    /// mapping together with the explanation. Nothing at all only for an
    /// action that has no mapping.</summary>
    public static (FieldProjectionAdapter? Mapper, string? Explanation) ProjectionFor(DBVideoAction? action, string serialized)
    {
        // An action without its own mapping gets no projection, even when the file holds a usable
        // snapshot.
        if (action?.FieldMapper?.TemporalPointMapper is null)
            return (null, null);
        var (mapper, why) = SnapshotFrom(serialized);
        if (mapper is not null)
            return (mapper, null);
        try
        {
            // The snapshot's reason travels with the live mapper so the caller can report why the
            // file's own one was not used.
            return (ForAction(action), why);
        }
        catch (Exception fallback)
        {
            return (null, $"{why}; live fallback failed too: {fallback.GetType().Name}");
        }
    }

    public bool ScreenToTerrain(SKPoint screen, double time, out SKPoint terrain)
    {
        var (point, found) = _mapper.TransformPoint((screen.X, screen.Y), time);
        // A point outside the mapping reports false and leaves the output at (0, 0).
        terrain = found ? new SKPoint((float)point.Item1, (float)point.Item2) : default;
        return found;
    }

    public bool TerrainToScreen(SKPoint terrain, double time, out SKPoint screen)
    {
        var (point, inside) = _mapper.InverseTransformPoint((terrain.X, terrain.Y), time);
        screen = inside ? new SKPoint((float)point.Item1, (float)point.Item2) : default;
        return inside;
    }

    public (double width, double height, double offsetX, double offsetY) GetTerrainExtents() => _extents();

    /// <summary>
    /// Assumes MappedTimeValues ascend. Moments whose hold windows touch, i.e. at most 3 s apart,
    /// join a span; e.g. stamps 1, 3, 10 with time 2 give span -0.5 to 4.5.
    /// </summary>
    public bool MappedSpan(double time, out double from, out double to)
    {
        double first = 0, last = 0;
        var any = false;
        try
        {
            foreach (var stamp in _mapper.MappedTimeValues)
            {
                // Extends the current span; the check reduces to stamp - last <= 3.
                if (any && stamp - HoldSeconds <= last + HoldSeconds)
                    last = stamp;
                else if (any && time <= last + HoldSeconds)
                    break;
                else
                {
                    // Starts a new span; an earlier span that ended before time minus the hold is
                    // dropped.
                    first = last = stamp;
                    any = true;
                }
            }
        }
        catch (InvalidOperationException)
        {
            // Treats a mapper that changes while enumerated as unmapped.
            any = false;
        }

        if (any && first - HoldSeconds <= time && time <= last + HoldSeconds)
        {
            // A single moment gets its full hold window, e.g. a lone stamp 5 yields 3.5 to 6.5; a
            // joined span likewise keeps the hold on either end.
            from = first - HoldSeconds;
            to = last + HoldSeconds;
            return true;
        }

        // With no span, from and to both equal time.
        from = to = time;
        return false;
    }
}

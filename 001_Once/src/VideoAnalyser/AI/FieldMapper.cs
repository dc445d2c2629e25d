using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Once.VideoAnalyser.AI;

/// <summary>
/// The field mapping of an action: the terrain (type key and size in meters) and its mapped moments.
/// Written as "Type ;;fm;; Width ;;fm;; Height ;;fm;; [moments as JSON]"; the settings' field
/// mapping default is the same string without the moments.
/// </summary>
public partial class FieldMapper
{
    private const string Separator = " ;;fm;; ";

    public FieldMapper(string type, double width, double height)
    {
        Type = type;
        Width = width;
        Height = height;
    }

    private string _type;
    private double _width, _height;

    /// <summary>The terrain key, see FieldMappingTerrainRegistry. Another terrain key or size drops
    /// the mapped moments: they are in the old terrain's meters (the settings' "change and delete").</summary>
    public string Type { get => _type; set => SetTerrain(ref _type, value); }
    public double Width { get => _width; set => SetTerrain(ref _width, value); }
    public double Height { get => _height; set => SetTerrain(ref _height, value); }
    public TemporalPointMapper TemporalPointMapper { get; } = new();

    private void SetTerrain<T>(ref T field, T value)
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
            TemporalPointMapper.RemoveAll();
        field = value;
    }

    /// <summary>The pairs (video x, video y, terrain x, terrain y) of the moment stored at videoTime;
    /// none when no moment is stored there.</summary>
    public IEnumerable<(double, double, double, double)> GetPairedPoints(double videoTime)
        => TemporalPointMapper.MapperAt(videoTime)?.Pairs ?? Enumerable.Empty<(double, double, double, double)>();

    public string Serialize()
        => Type + Separator + Width.ToString("R") + Separator + Height.ToString("R") + Separator
           + JsonSerializer.Serialize(TemporalPointMapper.Entries.ToList());

    /// <summary>The mapper the string describes; null when it is not one. A stored moment whose pairs
    /// no longer give a mapping is left out.</summary>
    public static FieldMapper? Deserialize(string? serialized)
    {
        if (string.IsNullOrEmpty(serialized)) return null;
        var parts = serialized.Split(Separator);
        if (parts.Length < 3 || !double.TryParse(parts[1], out var width) || !double.TryParse(parts[2], out var height))
            return null;
        var mapper = new FieldMapper(parts[0], width, height);
        if (parts.Length < 4) return mapper;
        try
        {
            foreach (var entry in JsonSerializer.Deserialize<List<TemporalPointMapper.SerializationEntry>>(parts[3]) ?? new())
            {
                var pairs = entry.Pairs.Where(p => p?.Length == 4).ToArray();
                var moment = new SimpleHomographyPointMapper();
                if (moment.LearnMapping(pairs.Select(p => (p[0], p[1])).ToArray(), pairs.Select(p => (p[2], p[3])).ToArray()) is null)
                    mapper.TemporalPointMapper.Add(moment, entry.Time);
            }
        }
        catch (JsonException)
        {
            return null;
        }
        return mapper;
    }
}

/*
 * Bundles a target's position animation with its base position, offset, offset key and optional
 * region, plus optional callbacks for setting the region, offset or animation and for hit-testing
 * children. Tracking state comes from the animation's runtime type: anything but a StaticAnimation
 * counts as tracked, and placement is asked of a TerrainAnimation and is true for every other
 * kind. The static helpers build and parse keys of the form "offset:N", with the first 64
 * prebuilt.
 */
using System;
using System.Globalization;

using Once.Drawing.Animation;
using Once.Drawing.Rendering;

using SkiaSharp;

namespace Once.Drawing.Tracking;

public sealed class TrackedTarget(
    IAnimation position,
    SKPoint basePosition,
    SKPoint offset,
    string offsetKey,
    SKRect? region,
    Action<SKRect?>? setRegion = null,
    Action<SKPoint>? setOffset = null,
    Func<SKPoint, bool>? hitTestChild = null,
    Action<IAnimation>? setAnimation = null
){
    public Action<IAnimation>? SetAnimation { get; } = setAnimation;
    public Func<SKPoint, bool>? HitTestChild { get; } = hitTestChild;
    public IAnimation Position { get; } = position;
    public bool IsTracked => Position is not StaticAnimation;
    public TerrainAnimation? Terrain => Position as TerrainAnimation;
    public KeyframeAnimation? Keyed => Position as KeyframeAnimation;
    public bool IsPlaced(IFieldProjection map, double clock) => Terrain?.IsPlaced(map, clock) ?? true;
    public SKPoint BasePosition { get; } = basePosition;
    public SKPoint Offset { get; } = offset;
    public string OffsetKey { get; } = offsetKey;
    private const string OffsetKeyPrefix = "offset:";
    /// <summary>
    /// Keys for indices 0 to 63 are built once, so those indices reuse one string each.
    /// </summary>
    private static readonly string[] IndexedOffsetKeys = BuildIndexedOffsetKeys(64);
    public static string IndexedOffsetKey(int index)
    {
        // Negative or larger indices get a key built on demand, e.g. 100 gives "offset:100".
        if (index >= 0 && index < IndexedOffsetKeys.Length)
            return IndexedOffsetKeys[index];
        return OffsetKeyPrefix + index.ToString(CultureInfo.InvariantCulture);
    }

    public static bool TryParseIndexedOffsetKey(string key, out int index)
    {
        index = -1;
        // NumberStyles.None rejects signs and spaces, and the round-trip through IndexedOffsetKey
        // rejects forms like "offset:007", which parses to 7 but rebuilds as "offset:7". Rely on
        // index only when this returns true.
        return key.StartsWith(OffsetKeyPrefix, StringComparison.Ordinal) &&
               int.TryParse(
                   key.AsSpan(OffsetKeyPrefix.Length),
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out index
               ) &&
               IndexedOffsetKey(index) == key;
    }

    private static string[] BuildIndexedOffsetKeys(int count)
    {
        var keys = new string[count];
        for (var index = 0; index < count; index++)
            keys[index] = OffsetKeyPrefix + index.ToString(CultureInfo.InvariantCulture);
        return keys;
    }
    public SKRect? Region { get; } = region;
    public Action<SKRect?>? SetRegion { get; } = setRegion;
    public Action<SKPoint>? SetOffset { get; } = setOffset;
}

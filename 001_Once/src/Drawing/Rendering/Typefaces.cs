using SkiaSharp;

namespace Once.Drawing.Rendering;

/// <summary>
/// Shared typeface resolution so the designer picker, the displayers, and a design file on another
/// machine all agree on which font a symbol means. Resolving once and caching means equality
/// compares references, not rebuilt objects.
/// </summary>
public static class Typefaces
{
    /// <summary>
    /// Cached typefaces are never removed or disposed, so each family and style pair is resolved
    /// once per process.
    /// </summary>
    private static readonly Dictionary<(string Family, bool Bold, bool Italic), SKTypeface> _cache = new();
    private static readonly object _lock = new();


    /// <summary>
    /// Whether <see cref="Get"/> for this key would be served from the cache rather than a fresh
    /// <see cref="SKTypeface.FromFamilyName(string, SKFontStyleWeight, SKFontStyleWidth, SKFontStyleSlant)"/> lookup.
    /// </summary>
    public static bool IsCached(string family, bool bold = false, bool italic = false)
    {
        lock (_lock)
        {
            // A null family is keyed as an empty string, the same as Get does, so the two agree on
            // lookups.
            return _cache.ContainsKey((family ?? string.Empty, bold, italic));
        }
    }

    public static SKTypeface Get(string family, bool bold = false, bool italic = false)
    {
        var key = (family ?? string.Empty, bold, italic);
        lock (_lock)
        {
            if (_cache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var resolved = SKTypeface.FromFamilyName(
                key.Item1,
                bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal,
                italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright)
                ?? SKTypeface.Default;

            _cache[key] = resolved;
            return resolved;
        }
    }
}

using System.Reflection;
using Once.Drawing.Effects;

namespace Once.Drawing.Serialization;

/// <summary>
/// The document's effect-kind registry: maps <c>"kind"</c> strings to <see cref="IDrawingEffect"/>
/// types, discovered by scanning for <see cref="DrawingEffectTypeAttribute"/>.
/// </summary>
public sealed class DrawingEffectRegistry
{
    public static DrawingEffectRegistry Default => _default.Value;

    static readonly Lazy<DrawingEffectRegistry> _default = new(() =>
    {
        var registry = new DrawingEffectRegistry();
        // The default registry scans only the assembly that holds this class.
        registry.ScanAssembly(typeof(DrawingEffectRegistry).Assembly);
        return registry;
    });

    readonly Dictionary<string, Type> _byKey = new(StringComparer.Ordinal);
    readonly Dictionary<Type, string> _byType = new();
    readonly Dictionary<string, string> _names = new(StringComparer.Ordinal);
    readonly List<string> _order = new();

    /// <summary>
    /// Registers every <see cref="IDrawingEffect"/> in <paramref name="assembly"/> carrying a
    /// <see cref="DrawingEffectTypeAttribute"/> — a discovery rule, not a hardcoded list of
    /// effect names here.
    /// </summary>
    public void ScanAssembly(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes())
        {
            var attribute = type.GetCustomAttribute<DrawingEffectTypeAttribute>();
            // Abstract types and types that don't implement IDrawingEffect are skipped, even when
            // they carry the attribute.
            if (attribute is null || type.IsAbstract || !typeof(IDrawingEffect).IsAssignableFrom(type))
                continue;
            Register(attribute.Key, type, attribute.DisplayName);
        }

        // Ordinal and sorted once here rather than per read — AttachableTo below can still
        // filter this as it's consumed, but the default order itself never varies at runtime.
        _order.Sort(StringComparer.Ordinal);
    }

    public void Register(string key, Type type, string displayName)
    {
        // Registering the same key again replaces its type and name but keeps its one place in the
        // order.
        if (!_byKey.ContainsKey(key))
            _order.Add(key);
        _byKey[key] = type;
        // The earlier type of a replaced key stays in the reverse map and still resolves to that
        // key.
        _byType[type] = key;
        _names[key] = displayName;
    }

    public IReadOnlyList<string> Keys => _order;
    public IReadOnlyDictionary<string, Type> All => _byKey;

    public bool TryGetType(string key, out Type type) => _byKey.TryGetValue(key, out type!);

    /// <summary>The registered key for <paramref name="effect"/>'s exact runtime type, or null.</summary>
    public string? KeyFor(IDrawingEffect effect) => _byType.TryGetValue(effect.GetType(), out var key) ? key : null;

    public string DisplayName(string key) => _names.TryGetValue(key, out var name) ? name : key;

    /// <summary>
    /// A fresh instance of <paramref name="key"/>'s type, using its parameterless constructor.
    /// Throws if <paramref name="key"/> isn't registered.
    /// </summary>
    public IDrawingEffect Create(string key)
    {
        if (!_byKey.TryGetValue(key, out var type))
            throw new KeyNotFoundException($"No registered drawing effect for kind '{key}'.");
        // The registered type needs a public parameterless constructor, or this throws.
        return (IDrawingEffect)Activator.CreateInstance(type)!;
    }

    /// <summary>
    /// <paramref name="owner"/>'s effect kinds that currently offer themselves.
    /// </summary>
    public IEnumerable<string> AttachableTo(DrawingSymbol owner)
    {
        foreach (var key in _order)
        {
            // Each check builds a new instance, so asking for the list creates one effect for
            // every registered kind.
            if (Create(key).CanAttach(owner))
                yield return key;
        }
    }
}

using System.Reflection;

namespace Once.Drawing.Serialization;

/// <summary>Maps a stable type key to a <see cref="DrawingSymbol"/> to construct.</summary>
public sealed class DrawingSymbolRegistry
{
    /// <summary>
    /// Keys compare ordinally, so a key differing only in case is a different symbol type.
    /// </summary>
    private readonly Dictionary<string, Type> _byKey = new(StringComparer.Ordinal);
    private readonly Dictionary<Type, string> _byType = [];
    public static DrawingSymbolRegistry Default => _default.Value;

    private static readonly Lazy<DrawingSymbolRegistry> _default = new(() =>
    {
        var registry = new DrawingSymbolRegistry();
        // Only this assembly is scanned by default; symbol types elsewhere need ScanAssembly or
        // Register called on this instance.
        registry.ScanAssembly(typeof(DrawingSymbolRegistry).Assembly);
        return registry;
    });

    public void ScanAssembly(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes())
        {
            var attribute = type.GetCustomAttribute<DrawingSymbolTypeAttribute>();
            // A stamped class that is not a DrawingSymbol is ignored rather than rejected.
            if (attribute is not null && typeof(DrawingSymbol).IsAssignableFrom(type))
                Register(attribute.TypeKey, type);
        }
    }

    public void Register(string typeKey, Type type)
    {
        // Re-registering a key or type overwrites the earlier mapping, so the last registration
        // wins in each direction.
        _byKey[typeKey] = type;
        _byType[type] = typeKey;
    }

    public string GetTypeKey(DrawingSymbol symbol)
        => _byType.TryGetValue(symbol.GetType(), out var key) ? key : throw new
            InvalidOperationException($"Symbol type {symbol.GetType().FullName} is not registered with a [DrawingSymbolType].");

    public bool TryGetTypeKey(Type type, out string typeKey) => _byType.TryGetValue(type, out typeKey!);

    public DrawingSymbol Create(string typeKey)
        => !_byKey.TryGetValue(typeKey, out var type)
            ? throw new KeyNotFoundException($"No registered drawing symbol for type key '{typeKey}'.")
            : (DrawingSymbol)Activator.CreateInstance(type)!;

    /// <summary>True when the key names a known symbol, so an unknown type can be skipped rather than thrown on.</summary>
    public bool IsRegistered(string typeKey) => _byKey.ContainsKey(typeKey);

    /// <summary>Resolves a type key to its symbol type, so a caller can act on the type without constructing one.</summary>
    public bool TryGetType(string typeKey, out Type type) => _byKey.TryGetValue(typeKey, out type!);

    /// <summary>Every registered symbol type, by its stable key.</summary>
    public IReadOnlyDictionary<string, Type> All => _byKey;
}

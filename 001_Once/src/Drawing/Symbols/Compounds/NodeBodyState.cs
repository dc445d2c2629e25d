using System.Text.Json.Serialization;

namespace Once.Drawing.Symbols.Compounds;

/// <summary>The stored body of one node: an optional symbol, an optional seed and a size.</summary>
public sealed class NodeBodyState
{
    /// <summary>
    /// A null symbol is left out of the JSON, so an empty body stays short.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DrawingSymbol Symbol { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Seed { get; set; }

    /// <summary>
    /// The symbol is deep-cloned so a copied node never shares its body with the original.
    /// </summary>
    public NodeBodyState Clone() => new NodeBodyState { Size = Size, Symbol = Symbol?.Clone(), Seed = Seed };

    /// <summary>
    /// A missing size reads as 0.04 (relative units).
    /// </summary>
    public float Size { get; set; } = 0.04f;
}

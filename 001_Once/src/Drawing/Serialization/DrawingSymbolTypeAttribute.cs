namespace Once.Drawing.Serialization;

/// <summary>Stamps a stable type key onto a <see cref="DrawingSymbol"/> for serialization.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class DrawingSymbolTypeAttribute(string typeKey) : Attribute
{
    /// <summary>
    /// Written into every saved envelope, so changing a key stops older files from loading that
    /// symbol.
    /// </summary>
    public string TypeKey { get; } = typeKey;
}

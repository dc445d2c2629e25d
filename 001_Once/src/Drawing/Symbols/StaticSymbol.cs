namespace Once.Drawing.Symbols;

/// <summary>
/// The base of every symbol drawn from authored geometry (not a picture of a recorded scene):
/// what it draws, its handles and properties come from the overrides of <see cref="DrawingSymbol"/>.
/// </summary>
public abstract class StaticSymbol : DrawingSymbol
{
}

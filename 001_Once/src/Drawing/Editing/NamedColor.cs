using SkiaSharp;

namespace Once.Drawing.Editing;

// A color and the name it goes by.
public readonly record struct NamedColor(SKColor Color, string Name);

using SkiaSharp;

namespace Once.Drawing.Animation;

/// <summary>
/// A position a symbol is held at a particular moment.
/// </summary>
/// <param name="Time">The moment the key frame is taken at, in seconds.</param>
/// <param name="Position">
/// The proportional 0..1 canvas position, interpreted relative to how the symbol is
/// anchored.
/// </param>
public readonly record struct KeyFrame(double Time, SKPoint Position);

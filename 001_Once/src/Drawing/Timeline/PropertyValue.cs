/*
 * Holds one keyed value of a property track as a record struct tagged by Kind, with one field per
 * kind and only the field matching Kind meaningful. The Of overloads build each kind, ToBoxed and
 * TryFromBoxed convert to and from the plain objects edit properties use, and Lerp blends two keys
 * of one kind at a fraction t for interpolation between them.
 */
using SkiaSharp;

namespace Once.Drawing.Timeline;

/// <summary>One keyed value of a property track, of one of the <see cref="PropertyValueKind"/>s.</summary>
public readonly record struct PropertyValue(PropertyValueKind Kind, float Float, SKPoint Point, SKSize Size,
    SKColor Color, bool Bool, string Text)
{
    /// <summary>
    /// Each factory sets Kind and only its own field; the other fields keep their defaults, so a
    /// reader must switch on Kind before reading a field.
    /// </summary>
    public static PropertyValue Of(float value) => new() { Kind = PropertyValueKind.Float, Float = value };
    public static PropertyValue Of(SKPoint value) => new() { Kind = PropertyValueKind.Point, Point = value };
    public static PropertyValue Of(SKSize value) => new() { Kind = PropertyValueKind.Size, Size = value };
    public static PropertyValue Of(SKColor value) => new() { Kind = PropertyValueKind.Color, Color = value };
    public static PropertyValue Of(bool value) => new() { Kind = PropertyValueKind.Bool, Bool = value };
    public static PropertyValue Of(string value) => new() { Kind = PropertyValueKind.Text, Text = value };

    /// <summary>The value as the edit properties box it.</summary>
    public object ToBoxed() => Kind switch
    {
        PropertyValueKind.Float => Float,
        PropertyValueKind.Point => Point,
        PropertyValueKind.Size => Size,
        PropertyValueKind.Color => Color,
        PropertyValueKind.Bool => Bool,
        _ => Text,
    };

    /// <summary>A boxed edit-property value as a keyable value; false for types no track keys.</summary>
    public static bool TryFromBoxed(object boxed, out PropertyValue value)
    {
        // Numeric types are narrowed to Float, so a boxed int 3 becomes 3f and a double keeps only
        // float precision.
        switch (boxed)
        {
            case float f: value = Of(f); return true;
            case double d: value = Of((float)d); return true;
            case int i: value = Of((float)i); return true;
            case SKPoint p: value = Of(p); return true;
            case SKSize s: value = Of(s); return true;
            case SKColor c: value = Of(c); return true;
            case bool b: value = Of(b); return true;
            case string t: value = Of(t); return true;
            // Null and every unlisted type land here; the out value is the default struct, whose
            // Kind reads as Float with 0, so callers must check the return.
            default: value = default; return false;
        }
    }

    /// <summary>Between two values of one kind at t; values that do not blend hold the left one.</summary>
    internal static PropertyValue Lerp(PropertyValue left, PropertyValue right, float t)
    {
        // Keys of different kinds cannot blend, so the left key is held.
        if (left.Kind != right.Kind) return left;
        // Not clamped: t of 0.25 between 2 and 6 gives 3, while t above 1 runs past the right key.
        static float L(float a, float b, float t) => a + (b - a) * t;
        // Each colour channel is rounded and clamped to a byte; from 0 to 255 at t 0.5 gives
        // 127.5, which MathF.Round takes to the even 128.
        static byte B(byte a, byte b, float t) => (byte)Math.Clamp(MathF.Round(L(a, b, t)), 0, 255);
        // Bool, Text and Action values fall to the last arm and hold the left key until the next
        // one.
        return left.Kind switch
        {
            PropertyValueKind.Float => Of(L(left.Float, right.Float, t)),
            PropertyValueKind.Point => Of(new SKPoint(L(left.Point.X, right.Point.X, t), L(left.Point.Y, right.Point.Y, t))),
            PropertyValueKind.Size => Of(new SKSize(L(left.Size.Width, right.Size.Width, t), L(left.Size.Height, right.Size.Height, t))),
            PropertyValueKind.Color => Of(new SKColor(B(left.Color.Red, right.Color.Red, t), B(left.Color.Green, right.Color.Green, t),
                B(left.Color.Blue, right.Color.Blue, t), B(left.Color.Alpha, right.Color.Alpha, t))),
            _ => left,
        };
    }
}

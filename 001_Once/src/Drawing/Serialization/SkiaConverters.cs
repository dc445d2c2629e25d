/*
 * Provides System.Text.Json converters for the SkiaSharp colour, point, size and rectangle values.
 * A colour round-trips through SKColor's string form and SKColor.Parse. The geometric types are
 * flat arrays of numbers in a fixed order, written and read by position. The readers step through
 * tokens by hand without looking at their types, so the input must be laid out exactly as the
 * matching Write produces it.
 */
using SkiaSharp;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Once.Drawing.Serialization;

/// <summary>
/// System.Text.Json converters for the small Skia value types. A color is written in its string form.
/// </summary>
internal sealed class SKColorJsonConverter : JsonConverter<SKColor>
{
    /// <summary>
    /// Parse is the counterpart of the ToString call in Write, so a colour saved here reads back as
    /// the same value.
    /// </summary>
    public override SKColor Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => SKColor.Parse(reader.GetString());

    public override void Write(Utf8JsonWriter writer, SKColor value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

/// <summary>SKPoint as a two-element array.</summary>
internal sealed class SKPointJsonConverter : JsonConverter<SKPoint>
{
    /// <summary>
    /// On entry the reader sits on StartArray. Two Reads reach x and y, and the third leaves the
    /// reader on EndArray, where System.Text.Json expects a converter to stop. For example, [3.5,
    /// -2] gives SKPoint(3.5, -2).
    /// </summary>
    public override SKPoint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        reader.Read();
        var x = reader.GetSingle();
        reader.Read();
        var y = reader.GetSingle();
        reader.Read();
        return new SKPoint(x, y);
    }

    /// <summary>
    /// X comes before Y, the order Read takes them in.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, SKPoint value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.X);
        writer.WriteNumberValue(value.Y);
        writer.WriteEndArray();
    }
}

/// <summary>SKSize as a two-element array.</summary>
internal sealed class SKSizeJsonConverter : JsonConverter<SKSize>
{
    /// <summary>
    /// Follows the same positional pattern as the point reader: width, then height, then one more
    /// Read to land on EndArray.
    /// </summary>
    public override SKSize Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        reader.Read();
        var width = reader.GetSingle();
        reader.Read();
        var height = reader.GetSingle();
        reader.Read();
        return new SKSize(width, height);
    }

    public override void Write(Utf8JsonWriter writer, SKSize value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.Width);
        writer.WriteNumberValue(value.Height);
        writer.WriteEndArray();
    }
}

/// <summary>SKRect as a four-element array.</summary>
internal sealed class SKRectJsonConverter : JsonConverter<SKRect>
{
    /// <summary>
    /// Four Reads take left, top, right and bottom, and a fifth lands on EndArray. The values are
    /// edges, not x, y, width and height, so [0, 0, 10, 5] is a 10 by 5 rectangle at the origin.
    /// </summary>
    public override SKRect Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        reader.Read();
        var left = reader.GetSingle();
        reader.Read();
        var top = reader.GetSingle();
        reader.Read();
        var right = reader.GetSingle();
        reader.Read();
        var bottom = reader.GetSingle();
        reader.Read();
        return new SKRect(left, top, right, bottom);
    }

    /// <summary>
    /// Writes the edges in the same order Read consumes them.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, SKRect value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.Left);
        writer.WriteNumberValue(value.Top);
        writer.WriteNumberValue(value.Right);
        writer.WriteNumberValue(value.Bottom);
        writer.WriteEndArray();
    }
}

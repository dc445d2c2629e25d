/*
 * Converts an animation to and from a JSON object tagged by a "kind" string, picking keyframe,
 * terrain or static on read and matching the runtime class on write. Read loads the whole value
 * into a JsonDocument, builds an empty instance of the tagged kind, and then fills only the fields
 * that kind writes: a time reference for static and keyframe, a segment easing for keyframe, and a
 * frames array for keyframe and terrain. Frames are stored as compact [time, x, y] triples by
 * WriteFrames and read back by ReadFrames.
 */
using Once.Drawing.Animation;
using SkiaSharp;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Once.Drawing.Serialization;

/// <summary>
/// Serializes the animation polymorphically — a keyframed path persists with its keys and references,
/// not as a static point. Each kind writes its own shape under a <c>kind</c> tag; a static animation
/// keeps its single reference frame.
/// </summary>
internal sealed class AnimationJsonConverter : JsonConverter<IAnimation>
{
    /// <summary>
    /// Claims IAnimation and every type assignable to it, not only the interface itself.
    /// </summary>
    public override bool CanConvert(Type typeToConvert) => typeof(IAnimation).IsAssignableFrom(typeToConvert);

    public override IAnimation Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole object and moves the reader past it, so properties can
        // then be looked up by name in any order.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // GetProperty throws when "kind" is absent, and GetString throws when it is not a string;
        // only a JSON null tag falls back to "static".
        var kind = root.GetProperty("kind").GetString() ?? "static";

        // Any tag not listed here, known or misspelt, yields a StaticAnimation instead of an
        // error.
        AnimationBase animation = kind switch
        {
            "keyframe" => new KeyframeAnimation(),
            "terrain" => new TerrainAnimation(),
            _ => new StaticAnimation()
        };
        // A missing property, a null value, or a string that names no TimeReference member all
        // give TimeReference.Video.
        var reference = root.TryGetProperty("reference", out var referenceElement) && Enum.TryParse<TimeReference>(referenceElement.GetString(), out var parsedReference)
            ? parsedReference : TimeReference.Video;

        switch (animation)
        {
            case StaticAnimation staticAnimation:
                staticAnimation.Reference = reference;
                break;
            case KeyframeAnimation keyframeAnimation:
                keyframeAnimation.Reference = reference;
                // When the easing is absent or unparsable, the value the new instance already
                // holds is kept.
                if (root.TryGetProperty("segmentEasing", out var easingElement) && Enum.TryParse<EasingKind>(easingElement.GetString(), out var easing))
                    keyframeAnimation.SegmentEasing = easing;
                if (root.TryGetProperty("frames", out var keyFramesElement))
                    keyframeAnimation.Set(ReadFrames(keyFramesElement));
                break;
            // Terrain stores no reference, so any "reference" property in its object is ignored.
            case TerrainAnimation terrainAnimation:
                if (root.TryGetProperty("frames", out var terrainFramesElement))
                    terrainAnimation.Set(ReadFrames(terrainFramesElement));
                break;
        }
        return animation;
    }

    /// <summary>
    /// Each element must be an array of at least three numbers: time as a double, then x and y as
    /// floats. For example, [1.5, 10, 20] becomes a key at 1.5 placed at (10, 20). A shorter or
    /// non-numeric element throws, and extra trailing numbers are ignored.
    /// </summary>
    private static List<KeyFrame> ReadFrames(JsonElement framesElement)
    {
        var keys = new List<KeyFrame>();
        foreach (var pair in framesElement.EnumerateArray())
            keys.Add(new KeyFrame(pair[0].GetDouble(), new SKPoint(pair[1].GetSingle(), pair[2].GetSingle())));
        return keys;
    }

    /// <summary>
    /// The caller must already be inside an open object, because this writes a property name before
    /// the array.
    /// </summary>
    private static void WriteFrames(Utf8JsonWriter writer, IReadOnlyList<KeyFrame> frames)
    {
        writer.WritePropertyName("frames");
        writer.WriteStartArray();
        foreach (var frame in frames)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(frame.Time);
            writer.WriteNumberValue(frame.Position.X);
            writer.WriteNumberValue(frame.Position.Y);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
    }

    private static double GetDouble(JsonElement element, string name, double fallback)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : fallback;

    /// <summary>
    /// Each case writes exactly the properties the matching Read case looks for.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, IAnimation value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        switch (value)
        {
            case KeyframeAnimation keyframeAnimation:
                writer.WriteString("kind", "keyframe");
                writer.WriteString("reference", keyframeAnimation.Reference.ToString());
                writer.WriteString("segmentEasing", keyframeAnimation.SegmentEasing.ToString());
                WriteFrames(writer, keyframeAnimation.Frames);
                break;
            case TerrainAnimation terrainAnimation:
                writer.WriteString("kind", "terrain");
                WriteFrames(writer, terrainAnimation.Frames);
                break;
            case StaticAnimation staticAnimation:
                writer.WriteString("kind", "static");
                writer.WriteString("reference", staticAnimation.Reference.ToString());
                break;
            // An animation of any other class keeps only the static tag, so reading it back gives
            // a StaticAnimation with reference Video.
            default:
                writer.WriteString("kind", "static");
                break;
        }
        writer.WriteEndObject();
    }
}

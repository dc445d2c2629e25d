using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Once.Drawing.Effects;
using Once.Drawing.Rendering;
using Once.Drawing.Symbols;
using Once.Drawing.Symbols.Areas;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Symbols.Text;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Serialization;

/// <summary>
/// Serializes camera perspective as tilt plus perspective. Any other shape decodes as the default camera.
/// </summary>
internal sealed class PerspectiveJsonConverter : JsonConverter<IPerspective>
{
    public override bool CanConvert(Type typeToConvert) => typeof(IPerspective).IsAssignableFrom(typeToConvert);

    public override IPerspective? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        using var document = JsonDocument.ParseValue(ref reader);
        // A JSON null still decodes as null. Any other value that fails the shape check becomes
        // the default camera instead of failing the load.
        return ReadCamera(document.RootElement) ?? CameraPerspective.Default;
    }

    /// <summary>Reads the `{tilt, perspective}` shape, or returns null when another shape is present.</summary>
    internal static CameraPerspective? ReadCamera(JsonElement element)
    {
        // `perspective` is mandatory and must be a finite number that fits a float. Without it the
        // whole object is treated as some other shape.
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty("perspective", out var perspectiveElement)
            || perspectiveElement.ValueKind != JsonValueKind.Number
            || !perspectiveElement.TryGetSingle(out var perspective)
            || !float.IsFinite(perspective)) return null;
        // `tilt` is optional. A missing, non-numeric or non-finite tilt becomes 0, so
        // `{"perspective": 1}` reads as tilt 0, perspective 1.
        var tilt = element.TryGetProperty("tilt", out var tiltElement)
                   && tiltElement.ValueKind == JsonValueKind.Number
                   && tiltElement.TryGetSingle(out var value) && float.IsFinite(value) ? value : 0f;
        // Out-of-range values from hand edits are clamped, not rejected.
        return CameraPerspective.Clamped(tilt, perspective);
    }

    internal static void WriteCamera(Utf8JsonWriter writer, CameraPerspective camera)
    {
        writer.WriteStartObject();
        writer.WriteNumber("tilt", camera.Tilt);
        writer.WriteNumber("perspective", camera.Perspective);
        writer.WriteEndObject();
    }

    public override void Write(Utf8JsonWriter writer, IPerspective value, JsonSerializerOptions options)
    {
        // Only the concrete camera type is written. Any other `IPerspective` is stored as null and
        // reads back as null.
        if (value is not CameraPerspective camera)
        {
            writer.WriteNullValue();
            return;
        }
        WriteCamera(writer, camera);
    }
}

/// <summary>
/// Serializes a line component with its semantic `key`.
/// </summary>
internal sealed class LineFillJsonConverter : JsonConverter<ILineFill>
{
    public override bool CanConvert(Type typeToConvert) => typeof(ILineFill).IsAssignableFrom(typeToConvert);

    public override ILineFill? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A legacy clip persisted the fill as the bare string its removed `Paint` property held ("solid").
        // Resolving that string to a fill both preserves those clips and migrates them.
        if (reader.TokenType == JsonTokenType.String)
            return LineComponentCatalog.CreateFill(reader.GetString() ?? "solid");
        using var document = JsonDocument.ParseValue(ref reader);
        var key = document.RootElement.TryGetProperty("key", out var keyElement)
            ? keyElement.GetString() ?? "solid" : "solid";
        var fill = LineComponentCatalog.CreateFill(key);
        return document.RootElement.TryGetProperty("data", out var dataElement)
            ? (ILineFill?)JsonSerializer.Deserialize(dataElement, fill.GetType(), SymbolJson.ComponentOptions) ?? fill
            : fill;
    }

    public override void Write(Utf8JsonWriter writer, ILineFill value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("key", value.Key);
        writer.WritePropertyName("data");
        // The component options are used instead of the caller's options. This keeps the fill's
        // fields from being routed back through this converter.
        JsonSerializer.Serialize(writer, value, value.GetType(), SymbolJson.ComponentOptions);
        writer.WriteEndObject();
    }
}

/// <summary>
/// Serializes an area fill with its semantic `key`.
/// </summary>
internal sealed class AreaFillJsonConverter : JsonConverter<IAreaFill>
{
    public override bool CanConvert(Type typeToConvert) => typeof(IAreaFill).IsAssignableFrom(typeToConvert);

    public override IAreaFill? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A legacy clip persisted the fill as the bare string its removed `Paint` property held ("solid").
        if (reader.TokenType == JsonTokenType.String)
            return AreaFillCatalog.Create(reader.GetString() ?? "solid");
        using var document = JsonDocument.ParseValue(ref reader);
        var key = document.RootElement.TryGetProperty("key", out var keyElement)
            ? keyElement.GetString() ?? "solid" : "solid";
        var fill = AreaFillCatalog.Create(key);
        if (!document.RootElement.TryGetProperty("data", out var dataElement)) return fill;
        var deserialized = (IAreaFill?)JsonSerializer.Deserialize(dataElement, fill.GetType(), SymbolJson.ComponentOptions) ?? fill;
        // Compatibility: the stripe's cycle spacing was renamed (`PeriodPx` -> `StripeWidthPx`); read the old
        // name too so an area persisted before the rename keeps its spacing.
        if (deserialized is StripeAreaFill stripe
            && dataElement.TryGetProperty("PeriodPx", out var legacyPeriod)
            && legacyPeriod.ValueKind == JsonValueKind.Number)
            stripe.StripeWidthPx = legacyPeriod.GetSingle();
        return deserialized;
    }

    public override void Write(Utf8JsonWriter writer, IAreaFill value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("key", value.Key);
        writer.WritePropertyName("data");
        JsonSerializer.Serialize(writer, value, value.GetType(), SymbolJson.ComponentOptions);
        writer.WriteEndObject();
    }
}

/// <summary>
/// Serializes an area ambient with its semantic `key`.
/// </summary>
internal sealed class AreaAmbientJsonConverter : JsonConverter<IAreaAmbient>
{
    public override bool CanConvert(Type typeToConvert) => typeof(IAreaAmbient).IsAssignableFrom(typeToConvert);

    public override IAreaAmbient? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The bare-string legacy form is read here too. Here the default key is "sweep".
        if (reader.TokenType == JsonTokenType.String)
            return AreaAmbientCatalog.Create(reader.GetString() ?? "sweep");
        using var document = JsonDocument.ParseValue(ref reader);
        var key = document.RootElement.TryGetProperty("key", out var keyElement)
            ? keyElement.GetString() ?? "sweep" : "sweep";
        var ambient = AreaAmbientCatalog.Create(key);
        return document.RootElement.TryGetProperty("data", out var dataElement)
            ? (IAreaAmbient?)JsonSerializer.Deserialize(dataElement, ambient.GetType(), SymbolJson.ComponentOptions) ?? ambient
            : ambient;
    }

    public override void Write(Utf8JsonWriter writer, IAreaAmbient value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("key", value.Key);
        writer.WritePropertyName("data");
        JsonSerializer.Serialize(writer, value, value.GetType(), SymbolJson.ComponentOptions);
        writer.WriteEndObject();
    }
}

/// <summary>
/// Serializes a measurement label's visual style with its catalog key. The element stays a
/// `TextBase`-derived symbol of the matching concrete class so its label properties survive the round trip.
/// A clip written before the styles existed carries no `key` and decodes as the default `box` style, so it
/// loads exactly as it always did.
/// </summary>
internal sealed class MeasureLabelJsonConverter : JsonConverter<TextBaseSymbol?>
{
    /// <summary>
    /// This matches the exact base type only. Concrete label classes deserialized below bypass this
    /// converter, so there is no recursion.
    /// </summary>
    public override bool CanConvert(Type typeToConvert) => typeToConvert == typeof(TextBaseSymbol);

    public override TextBaseSymbol? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        using var document = JsonDocument.ParseValue(ref reader);
        // A bare object with no `key` is a plain label element (legacy and round-trip-safe): decode it as a
        // plain measurement label.
        if (!document.RootElement.TryGetProperty("key", out var keyElement)
            || !document.RootElement.TryGetProperty("data", out var dataElement))
            return (TextBaseSymbol?)JsonSerializer.Deserialize(document.RootElement, typeof(MeasureLabelSymbol), options);
        var style = MeasureLabelStyleCatalog.Create(keyElement.GetString() ?? "box");
        // The caller's options are used here, unlike the line and area components, so nested
        // symbols and effects inside a label still decode.
        return (TextBaseSymbol?)JsonSerializer.Deserialize(dataElement, style.GetType(), options) ?? style;
    }

    public override void Write(Utf8JsonWriter writer, TextBaseSymbol? value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("key", MeasureLabelStyleCatalog.KeyFor(value));
        writer.WritePropertyName("data");
        // Write assumes a non-null label, even though the converter type allows null, and
        // dereferences it without checking.
        JsonSerializer.Serialize(writer, value!, value!.GetType(), options);
        writer.WriteEndObject();
    }
}

/// <summary>
/// JSON converter for the [DrawingSymbol] base class. Reads the polymorphic `type` discriminator and
/// resolves the matching concrete type from [DrawingSymbolRegistry]. Each concrete symbol lives in its own
/// file but shares this single dispatcher; without it the polymorphism would be lost in the envelope round-
/// trip because none of the symbol sub-classes carry their own converter.
/// </summary>
internal sealed class DrawingSymbolJsonConverter : JsonConverter<DrawingSymbol>
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert == typeof(DrawingSymbol);

    public override DrawingSymbol? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        using var document = JsonDocument.ParseValue(ref reader);
        if (!document.RootElement.TryGetProperty("type", out var typeElement)) return null;
        var typeKey = typeElement.GetString() ?? "";
        // Registry lookup happens before any type check, so an unknown or blank `type` decodes as
        // null. The envelope never throws for an unrecognised symbol.
        if (!DrawingSymbolRegistry.Default.TryGetType(typeKey, out var type) || type is null) return null;
        // Guard against JSON corruption / hand-edits: the polymorphic nodes collection
        // must never resolve to a compound type, which lives in its own Compounds
        // sibling so it cannot be nested as a node (the compound-as-node invariant).
        if (typeof(Once.Drawing.Symbols.Compounds.PolyBase).IsAssignableFrom(type)) return null;
        // Only types implementing `INodeBody` may appear as nodes. A registered type outside that
        // set is dropped rather than built.
        if (!typeof(Once.Drawing.Symbols.INodeBody).IsAssignableFrom(type)) return null;
        // The `type` tag alone is not enough: an envelope without `data` decodes as null, not as a
        // default instance of the type.
        if (!document.RootElement.TryGetProperty("data", out var dataElement)) return null;
        // `options` is passed on, not the component options, so symbols nested inside `data` go
        // through this same dispatcher and its guards.
        return (DrawingSymbol?)JsonSerializer.Deserialize(dataElement, type, options);
    }

    public override void Write(Utf8JsonWriter writer, DrawingSymbol value, JsonSerializerOptions options)
    {
        // Mirror the Read guard: a compound must never be nested as a node. Throwing here
        // surfaces a wired-in compound serialize-write immediately instead of producing an
        // unreadable file that Read would silently drop.
        if (value is Once.Drawing.Symbols.Compounds.PolyBase)
            throw new System.InvalidOperationException("A compound cannot be nested as a node symbol.");
        writer.WriteStartObject();
        writer.WriteString("type", DrawingSymbolRegistry.Default.GetTypeKey(value));
        writer.WritePropertyName("data");
        // The cast to object together with the runtime type makes the serializer write the
        // concrete symbol's fields. Serializing as `DrawingSymbol` would come back to this
        // converter and loop.
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
        writer.WriteEndObject();
    }
}

/// <summary>
/// Custom converter for [PropertyTimeline]: walks the tracks and writes them as
/// `{key, kind, frames:[{t:[video,pause], v, i, h:[in,out], src}]}` so the stored file is independent of the
/// [SKPoint]/[TimelineTime] struct layouts. `v` is a number, a pair, a color string, a boolean or text,
/// matching the track's declared `kind`.
/// </summary>
internal sealed class PropertyTimelineJsonConverter : JsonConverter<PropertyTimeline>
{
    public override PropertyTimeline? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        using var document = JsonDocument.ParseValue(ref reader);
        var timeline = new PropertyTimeline();
        if (!document.RootElement.TryGetProperty("tracks", out var tracks))
            return timeline;
        foreach (var tick in tracks.EnumerateArray())
        {
            var key = tick.GetProperty("key").GetString() ?? "";
            // Compatibility: the stripe-cycle track was renamed (`areafill-period` -> `areafill-stripe-width`);
            // remap the key so a clip persisted before the rename keeps its animated cycle spacing.
            if (key == "areafill-period") key = "areafill-stripe-width";
            // Compatibility: the line-cap size tracks `head-len`/`head-wid` are no longer read; skip them.
            if (key == "head-len" || key == "head-wid") continue;
            // A missing `kind` property throws. An unrecognised kind string skips the whole track,
            // frames included. Parsing ignores case, matching the `ToString` casing written below.
            if (!Enum.TryParse<PropertyValueKind>(tick.GetProperty("kind").GetString(), true, out var kind)) continue;
            // The track is created even when `frames` is missing. An empty track survives the
            // round trip.
            var track = timeline.GetOrCreateTrack(key, kind);
            if (!tick.TryGetProperty("frames", out var frames)) continue;
            foreach (var frameElement in frames.EnumerateArray())
            {
                var tArr = frameElement.GetProperty("t");
                // `t` must be a two-element `[video, pause]` array. A shorter array throws rather
                // than defaulting the pause to zero.
                var time = new TimelineTime(tArr[0].GetDouble(), tArr[1].GetDouble());
                var value = ReadValue(frameElement.GetProperty("v"), kind);
                var interp = frameElement.TryGetProperty("i", out var iElement) &&
                             Enum.TryParse<KeyInterpolation>(iElement.GetString(), true, out var iv)
                    ? iv
                    : KeyInterpolation.Hold;
                var source = frameElement.TryGetProperty("src", out var srcElement) ? srcElement.GetString() : null;
                var frame = track.AddOrUpdate(time, value, interp, source);
                // Handles are read only as a pair. Write emits `h` only when both handles exist,
                // so a frame with one handle loads with neither from its own data.
                if (frameElement.TryGetProperty("h", out var handleElement))
                {
                    frame.HandleIn = new SKPoint(handleElement[0][0].GetSingle(), handleElement[0][1].GetSingle());
                    frame.HandleOut = new SKPoint(handleElement[1][0].GetSingle(), handleElement[1][1].GetSingle());
                }
            }
        }
        return timeline;
    }

    private static PropertyValue ReadValue(JsonElement value, PropertyValueKind kind) => kind switch
    {
        PropertyValueKind.Float => PropertyValue.Of(value.GetSingle()),
        PropertyValueKind.Point => PropertyValue.Of(new SKPoint(value[0].GetSingle(), value[1].GetSingle())),
        PropertyValueKind.Size => PropertyValue.Of(new SKSize(value[0].GetSingle(), value[1].GetSingle())),
        PropertyValueKind.Color => PropertyValue.Of(SKColor.Parse(value.GetString()!)),
        PropertyValueKind.Bool => PropertyValue.Of(value.GetBoolean()),
        _ => PropertyValue.Of(value.GetString() ?? "")
    };

    public override void Write(Utf8JsonWriter writer, PropertyTimeline value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("tracks");
        writer.WriteStartArray();
        foreach (var track in value.Tracks)
        {
            writer.WriteStartObject();
            writer.WriteString("key", track.Key);
            writer.WriteString("kind", track.Kind.ToString());
            writer.WritePropertyName("frames");
            writer.WriteStartArray();
            foreach (var frame in track.Frames)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("t");
                writer.WriteStartArray();
                writer.WriteNumberValue(frame.Time.Video);
                writer.WriteNumberValue(frame.Time.Pause);
                writer.WriteEndArray();
                writer.WritePropertyName("v");
                WriteValue(writer, frame.Value);
                writer.WriteString("i", frame.Interpolation.ToString());
                // Write and Read must stay in step on this shape: `h` is `[[inX, inY], [outX,
                // outY]]`, for example `[[-0.2, 0], [0.3, 1]]`.
                if (frame.HandleIn is { } handleIn && frame.HandleOut is { } handleOut)
                {
                    writer.WritePropertyName("h");
                    writer.WriteStartArray();
                    writer.WriteStartArray();
                    writer.WriteNumberValue(handleIn.X);
                    writer.WriteNumberValue(handleIn.Y);
                    writer.WriteEndArray();
                    writer.WriteStartArray();
                    writer.WriteNumberValue(handleOut.X);
                    writer.WriteNumberValue(handleOut.Y);
                    writer.WriteEndArray();
                    writer.WriteEndArray();
                }
                // `src` is omitted when null, and Read then passes null back, so absence and null
                // are equivalent.
                if (frame.Source is not null) writer.WriteString("src", frame.Source);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    private static void WriteValue(Utf8JsonWriter writer, PropertyValue value)
    {
        switch (value.Kind)
        {
            case PropertyValueKind.Float:
                writer.WriteNumberValue(value.Float);
                break;
            case PropertyValueKind.Point:
                writer.WriteStartArray();
                writer.WriteNumberValue(value.Point.X);
                writer.WriteNumberValue(value.Point.Y);
                writer.WriteEndArray();
                break;
            case PropertyValueKind.Size:
                writer.WriteStartArray();
                writer.WriteNumberValue(value.Size.Width);
                writer.WriteNumberValue(value.Size.Height);
                writer.WriteEndArray();
                break;
            case PropertyValueKind.Color:
                writer.WriteStringValue(value.Color.ToString());
                break;
            case PropertyValueKind.Bool:
                writer.WriteBooleanValue(value.Bool);
                break;
            default:
                writer.WriteStringValue(value.Text ?? "");
                break;
        }
    }
}

/// <summary>
/// JSON converter for [TimelineWindow]: writes it as a four-element array `[videoFrom,
/// pauseFrom, videoTo, pauseTo]` so the [TimelineTime.Pause] component survives.
/// </summary>
internal sealed class TimelineWindowJsonConverter : JsonConverter<TimelineWindow>
{
    public override TimelineWindow Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The reader ends on the closing element of the array, as the framework expects.
        reader.Read();
        double videoFrom = reader.GetDouble();
        reader.Read();
        double pauseFrom = reader.GetDouble();
        reader.Read();
        double videoTo = reader.GetDouble();
        reader.Read();
        double pauseTo = reader.GetDouble();
        reader.Read();
        // Example: `[12.5, 0, 14, 1.5]` becomes From(video 12.5, pause 0) to To(video 14, pause
        // 1.5).
        return new TimelineWindow(new TimelineTime(videoFrom, pauseFrom), new TimelineTime(videoTo, pauseTo));
    }

    public override void Write(Utf8JsonWriter writer, TimelineWindow value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.From.Video);
        writer.WriteNumberValue(value.From.Pause);
        writer.WriteNumberValue(value.To.Video);
        writer.WriteNumberValue(value.To.Pause);
        writer.WriteEndArray();
    }
}

/// <summary>
/// JSON converter for [IDrawingEffect] applied to effects and color filter. Without a discriminator for
/// interface-typed values the concrete effect and its changed parameters would be lost. This converter
/// writes `{kind, data}` and uses the global [DrawingEffectRegistry] to rebuild each concrete effect.
/// </summary>
internal sealed class EffectJsonConverter : JsonConverter<IDrawingEffect>
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert == typeof(IDrawingEffect);

    public override IDrawingEffect? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        using var document = JsonDocument.ParseValue(ref reader);
        var kind = document.RootElement.TryGetProperty("kind", out var kindElement)
            ? kindElement.GetString() ?? ""
            : "";
        // An unregistered or missing `kind` yields null, so the effect is dropped rather than
        // failing the clip.
        if (!DrawingEffectRegistry.Default.TryGetType(kind, out var type) || type is null) return null;
        if (document.RootElement.TryGetProperty("data", out var dataElement))
            return (IDrawingEffect?)JsonSerializer.Deserialize(dataElement, type, options);
        // Without `data`, the effect is built through its parameterless constructor with default
        // parameters.
        return (IDrawingEffect?)Activator.CreateInstance(type);
    }

    public override void Write(Utf8JsonWriter writer, IDrawingEffect value, JsonSerializerOptions options)
    {
        var kind = DrawingEffectRegistry.Default.KeyFor(value);
        // Effects the registry cannot name are written as null, and they read back as null.
        if (kind is null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WriteString("kind", kind);
        writer.WritePropertyName("data");
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
        writer.WriteEndObject();
    }
}

/// <summary>
/// JSON serializer/deserializer for <see cref="ILineCap"/> line caps with a small tagged envelope
/// storing the catalog key (e.g. `"arrow"`) plus the cap's own field payload.
/// </summary>
internal sealed class LineCapJsonConverter : JsonConverter<ILineCap>
{
    public override bool CanConvert(Type typeToConvert) => typeof(ILineCap).IsAssignableFrom(typeToConvert);

    public override ILineCap? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
            return LineComponentCatalog.CreateCap(reader.GetString() ?? "none");
        using var document = JsonDocument.ParseValue(ref reader);
        var key = document.RootElement.TryGetProperty("key", out var keyElement)
            ? keyElement.GetString() ?? "none"
            : "none";
        var cap = LineComponentCatalog.CreateCap(key);
        if (document.RootElement.TryGetProperty("data", out var dataElement))
        {
            // When `data` is present, it alone is used, and any legacy `len`/`wid` beside it is
            // ignored.
            return (ILineCap?)JsonSerializer.Deserialize(dataElement, cap.GetType(), SymbolJson.ComponentOptions) ?? cap;
        }
        // Legacy shape: the cap's size factors sit beside the key instead of in a data payload.
        if (cap is ArrowCap legacyArrow)
        {
            // Legacy factors apply only where present. A missing one keeps the catalog default for
            // that cap.
            if (document.RootElement.TryGetProperty("len", out var lenElement))
                legacyArrow.LengthFactor = lenElement.GetSingle();
            if (document.RootElement.TryGetProperty("wid", out var widElement))
                legacyArrow.WidthFactor = widElement.GetSingle();
        }
        else if (cap is BarCap legacyBar && document.RootElement.TryGetProperty("len", out var barLenElement))
        {
            legacyBar.HalfLengthFactor = barLenElement.GetSingle();
        }
        return cap;
    }

    public override void Write(Utf8JsonWriter writer, ILineCap value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("key", value.Key);
        writer.WritePropertyName("data");
        JsonSerializer.Serialize(writer, value, value.GetType(), SymbolJson.ComponentOptions);
        writer.WriteEndObject();
    }
}

/*
 * Turns drawing symbols and whole drawing documents into JSON text and back. Each symbol is
 * wrapped in an envelope holding a schema number, its registry type key and its data, serialized
 * with shared options that carry the Skia and model converters. Lists, the clipboard payload and
 * documents all reuse this per-symbol envelope. A document also holds pauses, speed segments and
 * an optional camera, written by hand with culture-invariant round-trip numbers. Loading a
 * document repairs damaged timings and logs each repair, counts symbols that could not be rebuilt,
 * and refuses a different document schema number.
 */
using Once.Drawing.Animation;
using Once.Drawing.Timeline;
using SkiaSharp;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Once.Drawing.Serialization;

/// <summary>Serializes drawing symbols to and from a versioned, registry-driven JSON envelope.</summary>
public static class SymbolJson
{
    /// <summary>
    /// SchemaVersion is written into every symbol envelope. DocumentSchema is compared on load, and
    /// any other numeric value aborts DeserializeDocument.
    /// </summary>
    public const int SchemaVersion = 1;
    public const int DocumentSchema = 4;
    /// <summary>
    /// A paste compares this value with ordinal string equality.
    /// </summary>
    private const string ClipboardMarker = "once-symbols";

    /// <summary>Serialization options with converters for Skia and symbol-model types.</summary>
    public static JsonSerializerOptions Options => _options.Value;

    /// <summary>The Skia converters and enum names only, without the symbol-model converters.</summary>
    internal static JsonSerializerOptions ComponentOptions => _componentOptions.Value;

    /// <summary>
    /// GetTypeKey throws for an unregistered type before any output is produced. A successful call
    /// yields {"schema":1,"type":key,"data":{...}}, with the data serialized under the symbol's
    /// runtime type rather than the base class.
    /// </summary>
    public static string Serialize(DrawingSymbol symbol)
    {
        var typeKey = DrawingSymbolRegistry.Default.GetTypeKey(symbol);
        using var buffer = new MemoryStream();
        // The inner block disposes the writer, which flushes it, before buffer.ToArray runs;
        // without this the buffered bytes might not have reached the stream yet.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema", SchemaVersion);
            writer.WriteString("type", typeKey);
            writer.WritePropertyName("data");
            JsonSerializer.Serialize(writer, symbol, symbol.GetType(), Options);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Returns null for a null or unregistered type key, so callers can count that entry as
    /// dropped. Malformed JSON, or a missing "type" or "data" property, throws instead.
    /// </summary>
    public static DrawingSymbol? Deserialize(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var typeKey = root.GetProperty("type").GetString();
        return typeKey is null || !DrawingSymbolRegistry.Default.TryGetType(typeKey, out var type) || type is null
            ? null
            : (DrawingSymbol?)root.GetProperty("data").Deserialize(type, Options);
    }

    /// <summary>
    /// Unregistered symbols are skipped here instead of throwing as Serialize would. Each item is
    /// already complete JSON, so joining the items with commas inside brackets gives a valid array,
    /// and empty input gives "[]".
    /// </summary>
    public static string SerializeList(IEnumerable<DrawingSymbol> symbols)
    {
        var items = new List<string>();
        foreach (var symbol in symbols)
        {
            if (DrawingSymbolRegistry.Default.TryGetTypeKey(symbol.GetType(), out _))
                items.Add(Serialize(symbol));
        }
        return "[" + string.Join(",", items) + "]";
    }

    /// <summary>
    /// Each element is re-parsed from its raw text through Deserialize. Unknown kinds are left out
    /// without being counted, so the result can be shorter than the array.
    /// </summary>
    public static List<DrawingSymbol> DeserializeList(string json)
    {
        var list = new List<DrawingSymbol>();
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        foreach (var element in root.EnumerateArray())
        {
            var symbol = Deserialize(element.GetRawText());
            if (symbol is not null)
                list.Add(symbol);
        }
        return list;
    }

    /// <summary>Writes symbols to the clipboard with a private marker so a paste can tell the app's own payload from arbitrary text.</summary>
    public static string SerializeClipboard(IEnumerable<DrawingSymbol> symbols)
        => $"{{\"clipboard\":\"{ClipboardMarker}\",\"symbols\":{SerializeList(symbols)}}}";

    /// <summary>Reads the clipboard payload back, or <see langword="null"/> when it isn't ours.</summary>
    public static List<DrawingSymbol>? DeserializeClipboard(string? text)
    {
        // This prefix test avoids parsing arbitrary text. It requires the exact opening that
        // SerializeClipboard writes, with no leading whitespace.
        if (text is null || !text.StartsWith("{\"clipboard\"", StringComparison.Ordinal))
            return null;
        // Any failure, whether malformed JSON or a symbol that cannot be read, is treated the same
        // as foreign text and returns null.
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            return !root.TryGetProperty("clipboard", out var marker) || marker.GetString() != ClipboardMarker ||
                !root.TryGetProperty("symbols", out var symbols) || symbols.ValueKind != JsonValueKind.Array
                ? null
                : DeserializeList(symbols.GetRawText());
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Whole document: pauses, timed speed regions, the camera perspective and the symbols, in one envelope.</summary>
    public static string SerializeDocument(IEnumerable<DrawingSymbol> symbols, PauseTimeline pauses, Rendering.CameraPerspective? camera = null)
    {
        // Schema comes first and pauses are always written, even as an empty array. Speeds and
        // camera appear only when they hold something, and symbols come last. Formatting with "R"
        // and the invariant culture keeps each double exact and uses '.' as the decimal separator
        // in every locale.
        var builder = new StringBuilder();
        builder.Append("{\"schema\":").Append(DocumentSchema).Append(",\"pauses\":[");
        var first = true;
        if (pauses is not null)
        {
            foreach (var pause in pauses.Pauses)
            {
                if (!first) builder.Append(',');
                first = false;
                builder.Append("{\"video\":").Append(pause.Video.ToString("R", CultureInfo.InvariantCulture))
                    .Append(",\"duration\":").Append(pause.Duration.ToString("R", CultureInfo.InvariantCulture))
                    .Append(",\"auto\":").Append(pause.AutoDelete ? "true" : "false");
                // The property is written only when it has a value, and the reader turns its
                // absence back into null.
                if (pause.LengthBeforeSymbols is { } before)
                    builder.Append(",\"lengthBeforeSymbols\":").Append(before.ToString("R", CultureInfo.InvariantCulture));
                builder.Append('}');
            }
        }
        builder.Append(']');
        var segments = pauses?.Segments;
        if (segments is { Count: > 0 })
        {
            builder.Append(",\"speeds\":[");
            first = true;
            foreach (var segment in segments)
            {
                if (!first) builder.Append(',');
                first = false;
                builder.Append("{\"video\":").Append(segment.Video.ToString("R", CultureInfo.InvariantCulture))
                    .Append(",\"duration\":").Append(segment.Duration.ToString("R", CultureInfo.InvariantCulture))
                    .Append(",\"rate\":").Append(segment.Rate.ToString("R", CultureInfo.InvariantCulture))
                    .Append('}');
            }
            builder.Append(']');
        }
        // The camera is left out when it is null or equal to Default, and the reader restores
        // Default when it is absent, so both cases read back the same way.
        if (camera is not null && camera != Rendering.CameraPerspective.Default)
            builder.Append(",\"camera\":{\"tilt\":").Append(camera.Tilt.ToString("R", CultureInfo.InvariantCulture))
                .Append(",\"perspective\":").Append(camera.Perspective.ToString("R", CultureInfo.InvariantCulture)).Append('}');
        // SerializeList is used here, so symbols of unregistered types are left out of the file.
        builder.Append(",\"symbols\":").Append(SerializeList(symbols));
        builder.Append('}');
        return builder.ToString();
    }

    /// <returns>The symbols, the pauses, how many symbols the file had but this build could not read, the log of repaired timings, and the camera perspective.</returns>
    public static (List<DrawingSymbol> Symbols, PauseTimeline Pauses, int Dropped, List<string> Timing, Rendering.CameraPerspective Camera) DeserializeDocument(string json, double defaultPauseSeconds = 5.0)
    {
        var pauses = new PauseTimeline();
        var timingLog = new List<string>();
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // The envelope is a versioned object; the very first format was a bare array of symbols, which still opens.
        if (root.ValueKind == JsonValueKind.Array)
        {
            // Dropped is the number of array entries minus the symbols actually built, plus the
            // effect panels lost inside them. For example, 5 entries and 4 symbols, one of which
            // lost 2 effects, give 1 + 2 = 3.
            var bare = DeserializeList(json);
            return (bare, pauses, root.GetArrayLength() - bare.Count + DroppedEffects(bare), timingLog, Rendering.CameraPerspective.Default);
        }
        // Only a numeric schema that differs from DocumentSchema throws; a missing or non-numeric
        // schema is read as the current format.
        if (root.TryGetProperty("schema", out var schema) && schema.ValueKind == JsonValueKind.Number && schema.GetInt32() != DocumentSchema)
            throw new NotSupportedException($"drawing document schema {schema.GetInt32()} is not this app's {DocumentSchema}");
        var loadedPauses = new List<PauseInterval>();
        var loadedSegments = new List<SpeedSegment>();
        if (root.TryGetProperty("pauses", out var pausesElement))
        {
            foreach (var pair in pausesElement.EnumerateArray())
            {
                // "video" is required and its absence throws. The duration, by contrast, may be
                // missing or damaged and then arrives as null.
                var video = pair.GetProperty("video").GetDouble();
                var duration = Number(pair, "duration", out var durationRead);
                // The raw duration goes to PauseTimeline.StoredDuration together with the caller's
                // default and 0.2. Whenever the returned value differs from the stored one, the
                // log records both the text Number found and the value now used.
                var restored = PauseTimeline.StoredDuration(duration, defaultPauseSeconds, 0.2);
                if (duration != restored)
                    timingLog.Add(string.Format(CultureInfo.InvariantCulture, "pause @{0:F2}s: duration {1} read as {2:R}", video, durationRead, restored));
                // A missing "auto" means false, while a present non-boolean makes GetBoolean
                // throw. A non-numeric lengthBeforeSymbols becomes null.
                loadedPauses.Add(new PauseInterval { Video = video, Duration = restored, AutoDelete = pair.TryGetProperty("auto", out var auto) && auto.GetBoolean(),
                    LengthBeforeSymbols = pair.TryGetProperty("lengthBeforeSymbols", out var before) && before.ValueKind == JsonValueKind.Number
                        ? before.GetDouble() : null });
            }
        }
        if (root.TryGetProperty("speeds", out var speedsElement))
        {
            foreach (var pair in speedsElement.EnumerateArray())
            {
                var video = pair.GetProperty("video").GetDouble();
                var duration = Number(pair, "duration", out var durationRead);
                // Speed durations use 0.4 for both of the other arguments. The rate is checked
                // separately through SpeedSegment.StoredRate, so one segment can produce two log
                // lines.
                var restoredDuration = PauseTimeline.StoredDuration(duration, 0.4, 0.4);
                if (duration != restoredDuration)
                    timingLog.Add(string.Format(CultureInfo.InvariantCulture, "speed @{0:F2}s: duration {1} read as {2:R}", video, durationRead, restoredDuration));
                var rate = Number(pair, "rate", out var rateRead);
                var restoredRate = SpeedSegment.StoredRate(rate);
                if (rate != restoredRate)
                    timingLog.Add(string.Format(CultureInfo.InvariantCulture, "speed @{0:F2}s: rate {1} read as {2:R}", video, rateRead, restoredRate));
                loadedSegments.Add(SpeedSegment.Create(video, restoredDuration, restoredRate));
            }
        }
        // The timeline is filled in a single call, and only after both arrays have been fully
        // parsed.
        pauses.ReplaceAll(loadedPauses, loadedSegments);
        // Both a missing camera object and a null result from ReadCamera end up as the Default
        // perspective.
        var camera =
            root.TryGetProperty("camera", out var cameraElement) ? PerspectiveJsonConverter.ReadCamera(cameraElement) : null;
        camera ??= Rendering.CameraPerspective.Default;
        var list = new List<DrawingSymbol>();
        var dropped = 0;
        if (root.TryGetProperty("symbols", out var symbolsElement))
        {
            // Unlike DeserializeList, this loop counts each unreadable entry, so the reported
            // total matches what the file holds.
            foreach (var element in symbolsElement.EnumerateArray())
            {
                var symbol = Deserialize(element.GetRawText());
                if (symbol is not null)
                    list.Add(symbol);
                else
                    dropped++;
            }
        }
        // The total also includes effect panels lost inside symbols that did load.
        return (list, pauses, dropped + DroppedEffects(list), timingLog, camera);
    }

    /// <summary>A stored numeric field, or null when it is missing or not a number; <paramref name="text"/> says what was found, so a damaged value can be reported rather than silently read as zero.</summary>
    private static double? Number(JsonElement element, string name, out string text)
    {
        // There are three outcomes: missing, a readable number, or something else. Each one sets
        // text so that a repair can be logged with what was actually stored.
        if (!element.TryGetProperty(name, out var value))
        {
            text = "missing";
            return null;
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
        {
            // The raw text keeps the file's own spelling of the number, such as "1e3", for the
            // log.
            text = value.GetRawText();
            return number;
        }
        text = "not a number";
        return null;
    }

    /// <summary>How many symbols a file holds, read without building them — so "2 skipped" means what's in the file.</summary>
    public static int SymbolCount(string? json)
    {
        // Elements are counted without being deserialized, so unknown kinds count too. Malformed
        // JSON, or a "symbols" value that is not an array, gives 0.
        if (json is null) return 0;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
                return root.GetArrayLength();
            return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("symbols", out var symbols) && symbols.ValueKind == JsonValueKind.Array
                ? symbols.GetArrayLength()
                : 0;
        }
        catch (JsonException) { return 0; }
    }

    /// <summary>Effect panels whose save couldn't be decoded and were dropped.</summary>
    private static int DroppedEffects(List<DrawingSymbol> symbols)
    {
        // Adds up the LoadDroppedEffects value of each symbol.
        var dropped = 0;
        foreach (var symbol in symbols)
            dropped += symbol.LoadDroppedEffects;
        return dropped;
    }

   /// <summary>
   /// System.Text.Json uses the first listed converter that can handle a type, and the enum
   /// converter at the end writes enums as names. Never writes null properties explicitly, and
   /// getter-only properties are skipped.
   /// </summary>
   private static readonly Lazy<JsonSerializerOptions> _options = new (() => new JsonSerializerOptions
    {
        IncludeFields = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        IgnoreReadOnlyProperties = true,
        Converters =
        {
            new SKColorJsonConverter(),
            new SKPointJsonConverter(),
            new SKSizeJsonConverter(),
            new SKRectJsonConverter(),
            new AnimationJsonConverter(),
            new PerspectiveJsonConverter(),
            new LineFillJsonConverter(),
            new LineCapJsonConverter(),
            new AreaFillJsonConverter(),
            new AreaAmbientJsonConverter(),
            new MeasureLabelJsonConverter(),
            new DrawingSymbolJsonConverter(),
            new PropertyTimelineJsonConverter(),
            new TimelineWindowJsonConverter(),
            new EffectJsonConverter(),
            new JsonStringEnumConverter()
        }
    });

    /// <summary>
    /// Uses the same Skia converters and enum naming, but none of the model converters and the
    /// default ignore condition.
    /// </summary>
    private static readonly Lazy<JsonSerializerOptions> _componentOptions = new(() => new JsonSerializerOptions
    {
        IncludeFields = false,
        IgnoreReadOnlyProperties = true,
        Converters =
        {
            new SKColorJsonConverter(),
            new SKPointJsonConverter(),
            new SKSizeJsonConverter(),
            new SKRectJsonConverter(),
            new JsonStringEnumConverter()
        }
    });
}

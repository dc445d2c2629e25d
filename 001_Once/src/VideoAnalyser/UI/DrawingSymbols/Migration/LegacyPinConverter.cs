using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using NLog;
using SkiaSharp;
using Once.Drawing;
using Once.Drawing.Symbols;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;

namespace Once.VideoAnalyser.UI.DrawingSymbols.Migration
{
    /// <remarks>
    /// Converts the old toolbar's persisted pins (Settings value
    /// <c>PinnedRecentDrawingSymbols</c>, gzip+base64 of JSON) into new-toolbar templates. The
    /// legacy element types are matched by name. A pin converts when it has a category in this
    /// toolbar AND its native design exists; the rest are dropped and simply not offered.
    /// </remarks>
    public static class LegacyPinConverter
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger("NewDrawing");

        /// <summary>The settings key the legacy pins are stored under</summary>
        public const string OldSettingsKey = "PinnedRecentDrawingSymbols";

        /// <summary>
        /// Converts a legacy pins value into new templates; unconvertible pins never make it to the
        /// toolbar. Never throws - a damaged value yields nothing.
        /// </summary>
        public static List<SymbolTemplate> FromEncoded(string value)
        {
            List<SymbolTemplate> templates = new List<SymbolTemplate>();

            if (string.IsNullOrEmpty(value))
            {
                return templates;
            }

            List<PinnedSymbolDto> pins;

            try
            {
                // A JSON "null" deserialises to null and is treated as an empty pin list, so the
                // log below still reports 0 of 0.
                pins = JsonSerializer.Deserialize<List<PinnedSymbolDto>>(Decode(value)) ?? new List<PinnedSymbolDto>();
            }
            catch (Exception ex)
            {
                // Bad base64, a non-gzip payload and malformed JSON all land here; the value as a
                // whole yields no templates.
                Log.Info("PINS legacy value unreadable, no pins converted: " + ex.Message);

                return templates;
            }

            foreach (PinnedSymbolDto pin in pins)
            {
                // Each pin is converted on its own, so one failing pin drops only itself and the
                // rest still convert.
                try
                {
                    SymbolTemplate template = Convert(pin);

                    if (template != null)
                    {
                        templates.Add(template);
                    }
                }
                catch (Exception ex)
                {
                    // The null-conditional keeps this log line from throwing when the JSON held a
                    // null entry in the list.
                    Log.Info("PINS legacy pin '" + pin?.Stringdef + "' dropped: " + ex.Message);
                }
            }

            // Example: 7 stored pins with 2 lacking a category gives "5 of 7".
            Log.Info($"PINS legacy pins converted: {templates.Count} of {pins.Count}");

            return templates;
        }

        /// <returns>the template, or null when the pin is not convertible</returns>
        private static SymbolTemplate? Convert(PinnedSymbolDto dto)
        {
            // A pin without a type string cannot be matched to any legacy element type, so it
            // converts to nothing.
            if (string.IsNullOrEmpty(dto.Stringdef))
            {
                return null;
            }

            DBDrawingElement element = new DBDrawingElement { Type = dto.Stringdef };

            // Properties can be null when the JSON holds an explicit null, despite the
            // initialiser.
            foreach (PinnedPropertyDto property in dto.Properties ?? new List<PinnedPropertyDto>())
            {
                if (string.IsNullOrEmpty(property.Name) || property.Value == null)
                {
                    continue;
                }

                // A kind that is known but holds an unparsable value also falls through to the
                // default branch and is skipped, not guessed.
                switch (property.Kind)
                {
                    case "skcolor" when SKColor.TryParse(property.Value, out SKColor color):
                        element.SetColor(property.Name, color);
                        break;
                    case "bool" when bool.TryParse(property.Value, out bool b):
                        element.SetValue(property.Name, b);
                        break;
                    // Invariant culture so "0.5" parses the same on machines with a comma decimal
                    // separator.
                    case "double" when double.TryParse(property.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d):
                        element.SetValue(property.Name, d);
                        break;
                    case "string":
                        element.SetValue(property.Name, property.Value);
                        break;
                    default:
                        Log.Info($"PINS legacy property '{property.Name}' ({property.Kind}) on '{dto.Stringdef}' skipped");
                        break;
                }
            }

            // This must be set after the properties are applied: ParabolicArrow2's default reads
            // HasShadow from them.
            element.IsChromaKeyOn = ChromaDefault(element);

            // The category is checked before the costlier design conversion; either missing drops
            // the pin.
            string? category = CategoryFor(element);

            if (category == null)
            {
                Log.Info("PINS legacy pin '" + dto.Stringdef + "' has no category in this toolbar - dropped");

                return null;
            }

            DrawingSymbol? design = LegacyDrawingConverter.ToNew(element, true);

            if (design == null)
            {
                Log.Info("PINS legacy pin '" + dto.Stringdef + "' has no native design - dropped");

                return null;
            }

            return new SymbolTemplate(category, design, available: true);
        }

        /// <summary>
        /// The default of IsChromaKeyOn for a legacy element: off for SimpleText2D,
        /// SimpleText2DWithTriangle, SimpleText2DAndNumber and PlayerVision, on for ParabolicArrow2
        /// only when it has no shadow, on for everything else.
        /// </summary>
        public static bool ChromaDefault(DBDrawingElement element)
        {
            // Type strings are compared exactly and case-sensitively; an unknown type gets chroma
            // on.
            return element.Type switch
            {
                "SimpleText2D" or "SimpleText2DWithTriangle" or "SimpleText2DAndNumber" or "PlayerVision" => false,
                "ParabolicArrow2" => !element.GetValueOrDefault<bool>("HasShadow"),
                _ => true
            };
        }

        /// <summary>
        /// The new toolbar's category of a legacy element, by the TYPE string. "SimpleText2D"
        /// splits by IsTimer. Null when no category of this toolbar belongs to the type.
        /// </summary>
        private static string? CategoryFor(DBDrawingElement element)
        {
            // Every type string not listed here has no category in this toolbar and its pin is
            // dropped.
            return element.Type switch
            {
                "PlayerCircle" or "TargetObject" or "PlayerCircle2" or "RadarAndDashedCircle" or "DashedCircleAndRadar" or "CircleWithRadar" or "PlayerCross" => "PlayerHighlight",
                "TerrainLine" => "TerrainLine",
                "DistanceArrow" or "ParabolicPickAndRoll" or "ParabolicArrow2" or "CurvedLineArrow" or "FieldDashedLine" or "FieldCurvedLine" or "PlayerArrow" or "PickAndRoll" or "PlayerDashedArrow" or "DashedPickAndRoll" or "FieldLine" => "PlayerMovement",
                "PlayerFormation" or "PlayerFormationWithPlayerCircle2" or "PlayerFormationWithSpotlight" or "PlayerFormationWithRadarAndDashedCircle" or "PlayerFormationWithDashedCircleAndRadar" or "PlayerFormationWithFilledCircleAndRadar" => "PlayerFormation",
                "PlayerArea" or "PlayerAreaWithTexture" or "PlayerAreaWithDashedCircleAndRadar" or "PlayerAreaWithFilledCircleAndRadar" or "PlayerAreaWithRadarAndDashedCircle" or "PlayerAreaWithTextureDashedCircleAndRadar" or "PlayerAreaWithTextureFilledCircleAndRadar" or "PlayerAreaWithTextureRadarAndDashedCircle" or "PlayerAreaWithTextureAndPlayerCircle2" or "PlayerAreaWithTextureAndSpotlight" => "PlayerArea",
                "AreaWithTexture" or "FieldArea" or "FieldAreaWithDynamicLines" or "AreaWithTextureAndDynamicLines" => "FieldArea",
                "Spotlight3D" or "Spotlight" => "Spotlight",
                "Magnifier" => "Magnifier",
                "SimpleText2D" => element.GetValueOrDefault<bool>("IsTimer") ? "Timer" : "Text2D",
                "SimpleText2DAndNumber" or "SimpleText2DWithTriangle" or "SimpleText2DWithNumber" => "Text2D",
                "Freehand2D" => "Freehand2D",
                "PlayerVision" => "PlayerVision",
                "PlayerGhost" => "PlayerMove",
                _ => null
            };
        }

        /// <remarks>GZip-compressed, base64-wrapped UTF8 of the JSON</remarks>
        private static string Decode(string value)
        {
            // This throws FormatException on invalid base64, and the caller's catch turns that
            // into an empty result.
            byte[] data = System.Convert.FromBase64String(value);

            using (GZipStream stream = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                stream.CopyTo(output);

                return Encoding.UTF8.GetString(output.ToArray());
            }
        }

        /// <summary>The legacy pin records, name-compatible</summary>
        private sealed class PinnedSymbolDto
        {
            /// <summary>
            /// This is read only to match the stored shape; conversion never branches on it.
            /// </summary>
            public int Version { get; set; }
            public string Stringdef { get; set; } = "";
            public List<PinnedPropertyDto> Properties { get; set; } = new List<PinnedPropertyDto>();
        }

        private sealed class PinnedPropertyDto
        {
            public string Name { get; set; } = "";
            public string Kind { get; set; } = "";
            public string Value { get; set; } = "";
        }
    }
}

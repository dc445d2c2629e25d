using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using NLog;
using Once.Drawing;
using Once.Drawing.Serialization;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Once.VideoAnalyser.UI.DrawingSymbols.Migration;

namespace Once.VideoAnalyser.DAL
{
    /// <summary>
    /// The pinned toolbar symbols and their categories in <see cref="AppSettings" />, one key. Under
    /// the old key (see <see cref="LegacyPinConverter" />) they are read once and, from the converted
    /// list, stored under the new key.
    /// </summary>
    public static class PinnedRecentSymbolsStore
    {
        /// <summary>The settings key of the pins: a UTF-8 JSON document, gzipped and base64'ed.</summary>
        public const string SettingsKey = "PinnedToolbarTemplates";

        private static readonly NLog.Logger Log = LogManager.GetLogger("NewDrawing");

        /// <summary>
        /// The pins; from the old key, converted once, when the new key is not there yet.
        /// </summary>
        public static List<SymbolTemplate> Load()
        {
            // The new key wins whenever it holds any value, so the old key is read only until the
            // first save; an empty result from the old key is not written.
            List<SymbolTemplate> templates = Resolve(AppSettings.Get(SettingsKey), AppSettings.Get("PinnedRecentDrawingSymbols"), out bool write);
            // Written at once so the old list is converted only one time; a failed save is
            // swallowed by Save, and the conversion then repeats on the next load.
            if (write) Save(templates);
            return templates;
        }

        /// <summary>The pins for two stored sides; nothing is written; <paramref name="write" /> tells whether the converted old list should be written.</summary>
        public static List<SymbolTemplate> Resolve(string? stored, string? legacy, out bool write)
        {
            write = false;
            // An unreadable value under the new key yields no pins and does not fall back to the
            // old key, so the old pins are not brought back over it.
            if (!string.IsNullOrEmpty(stored))
            {
                try
                {
                    return Deserialize(stored);
                }
                catch (Exception ex)
                {
                    Log.Info("PINS unreadable value in settings, no pins loaded: " + ex.Message);
                    return new List<SymbolTemplate>();
                }
            }
            if (string.IsNullOrEmpty(legacy)) return new List<SymbolTemplate>();
            // Set only on the legacy path: pins read from the new key are already in the stored
            // form and need no write.
            write = true;
            return LegacyPinConverter.FromEncoded(legacy);
        }

        /// <summary>Stores the serialized list; a failure is logged and the list stays as it was.</summary>
        public static void Save(IEnumerable<SymbolTemplate> templates)
        {
            try
            {
                AppSettings.Set(SettingsKey, Serialize(templates));
            }
            catch (Exception ex)
            {
                Log.Info("PINS failed to save: " + ex.Message);
            }
        }

        /// <summary>The pins as UTF-8 JSON array text, gzipped and base64'ed.</summary>
        public static string Serialize(IEnumerable<SymbolTemplate> templates)
        {
            var entries = new List<string>();
            foreach (SymbolTemplate template in templates)
            {
                try
                {
                    // Each entry is built as text so the symbol's own JSON from StyleKey is
                    // embedded raw, not quoted as a string; Deserialize reads it back with
                    // GetRawText.
                    entries.Add("{\"category\":" + JsonSerializer.Serialize(template.Category)
                              + ",\"symbol\":" + template.StyleKey() + "}");
                }
                catch (Exception ex)
                {
                    // one unserializable pin does not lose the rest
                    Log.Info($"PINS pin of category '{template?.Category}' not serializable, skipped: {ex.Message}");
                }
            }

            // An empty or fully skipped list still encodes "[]", so the key exists afterwards and
            // the old key is not converted again.
            return Encode("[" + string.Join(",", entries) + "]");
        }

        /// <summary>The storable pins of serialized text like <see cref="Serialize" />; pins whose design is missing are dropped, the drop is logged.</summary>
        public static List<SymbolTemplate> Deserialize(string value)
        {
            var templates = new List<SymbolTemplate>();
            using JsonDocument document = JsonDocument.Parse(Decode(value));
            foreach (JsonElement entry in document.RootElement.EnumerateArray())
            {
                try
                {
                    SymbolTemplate? template = Read(entry);
                    if (template != null) templates.Add(template);
                }
                catch (Exception ex)
                {
                    // a malformed element does not lose the other pins
                    Log.Info("PINS entry dropped: " + ex.Message);
                }
            }

            return templates;
        }

        private static SymbolTemplate? Read(JsonElement entry)
        {
            // A non-object entry or a category that is not a string both end as a null category
            // and are dropped below.
            string? category = entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("category", out JsonElement cat) ? cat.GetString() : null;
            if (category == null || !entry.TryGetProperty("symbol", out JsonElement symbol))
            {
                Log.Info("PINS entry without a category or a symbol dropped");
                return null;
            }

            DrawingSymbol? drawing = null;
            try
            {
                drawing = SymbolJson.Deserialize(symbol.GetRawText());
            }
            catch (Exception ex)
            {
                // one unreadable design does not lose the other pins
                Log.Info($"PINS entry of category '{category}' unreadable: {ex.Message}");
            }

            if (drawing == null)
            {
                Log.Info($"PINS entry of category '{category}' has no design here - dropped");
                return null;
            }

            // Every pin read back is marked as pinned, whatever it was when saved.
            return new SymbolTemplate(category, drawing, available: true);
        }

        private static string Encode(string json)
        {
            byte[] raw = Encoding.UTF8.GetBytes(json);
            using var compressed = new MemoryStream();
            // The gzip stream is disposed before ToArray so its final block and trailer are in the
            // buffer; reading inside the using would give a truncated stream.
            using (var gzip = new GZipStream(compressed, CompressionLevel.Optimal))
                gzip.Write(raw, 0, raw.Length);
            return Convert.ToBase64String(compressed.ToArray());
        }

        private static string Decode(string value)
        {
            using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(value)), CompressionMode.Decompress);
            using var raw = new MemoryStream();
            gzip.CopyTo(raw);
            return Encoding.UTF8.GetString(raw.ToArray());
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Once.Drawing;
using Once.Drawing.Serialization;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.DrawingSymbols.Migration;
using NLog;

namespace Once.VideoAnalyser.DAL.Upgrade
{
    /// <summary>
    /// Brings an analysis to the version this build writes (<see cref="Current" />).
    /// A document from an older version has to be converted; a document from a newer version is
    /// left as it is - writing it back would throw away what the newer version put in it.
    /// </summary>
    public static class AnalysisUpgrader
    {
        private static readonly Logger NewLog = LogManager.GetLogger("NewDrawing");

        /// <summary>
        /// Backup marks a step that changes stored data in a way the older version cannot recover,
        /// so the file must be copied before the write.
        /// </summary>
        private readonly record struct Step(Version Target, Func<DBVideoAnalysis, string> Run, bool Backup);

        /// <summary>Upgrades are applied one at a time, in this order.</summary>
        private static readonly Step[] Steps =
        {
            new Step(new Version(5, 2, 1), DrawingsToNative, Backup: true),
            new Step(new Version(5, 2, 2), StripLegacyDrawings, Backup: true),
            new Step(new Version(5, 2, 3), TerrainLineDistance, Backup: false),
        };

        /// <summary>The version this build writes. 5.2.1 is the first version with drawings in JSON, 5.2.2 dropped the legacy drawing storage.</summary>
        public static Version Current
        {
            get { return Version.Parse("5.2.3"); }
        }

        /// <summary>
        /// Runs every upgrade above the analysis' version; the result tells whether anything changed,
        /// which versions were passed and whether a backup is needed before writing.
        /// </summary>
        public static UpgradeResult Upgrade(DBVideoAnalysis analysis)
        {
            string detected = analysis.DbVersion ?? string.Empty;
            // A null version is treated the same as an empty one.
            if (detected.Length == 0)
            {
                // a training file - nothing to convert or back up
                return new UpgradeResult(false, detected, detected, "no version (a training file)");
            }

            if (!Version.TryParse(detected, out Version? current))
            {
                NewLog.Warn($"TRAIN skipped: file version '{detected}' is not a version - left as it is");
                return new UpgradeResult(false, detected, detected, $"file version '{detected}' is not a version");
            }

            Version latest = Current;
            if (current > latest)
            {
                // newer files may not be changed - writing one back would erase what it holds
                NewLog.Warn($"TRAIN skipped: file version {detected} is newer than this app's {latest} - left as it is");
                return new UpgradeResult(false, detected, detected, $"file version {detected} is newer than this app's {latest}");
            }

            // every step up to the detected version was already written
            bool changed = false;
            bool backup = false;
            string from = detected;
            foreach (Step step in Steps)
            {
                // Example: a file at 5.2.1 runs only 5.2.2 and 5.2.3, and ends at 5.2.3.
                if (step.Target <= current) continue;

                string target = step.Target.ToString(3);
                string summary;
                try
                {
                    summary = step.Run(analysis);
                }
                catch (Exception ex)
                {
                    // the steps before it are written, this one is not - the version stays on it
                    NewLog.Error($"TRAIN {from} -> {target} FAILED: {ex.Message} - version left as it is");
                    // A step that threw may have changed part of the analysis already; the version
                    // stays at the last finished step, and the backup flag of the steps already
                    // run is kept.
                    return new UpgradeResult(changed, detected, from, $"step {target} failed: {ex.Message}", backup);
                }

                NewLog.Info($"TRAIN {from} -> {target}: {summary}");
                // Stamped after each step, so a later failure leaves the version on the last step
                // that finished.
                analysis.DbVersion = from = target;
                changed = true;
                // Any one step asking for a backup makes the whole upgrade ask for one.
                backup |= step.Backup;
            }

            return new UpgradeResult(changed, detected, from, null, backup);
        }

        /// <summary>
        /// 5.2.1: legacy drawing elements move into the JSON document; an action that already has
        /// JSON keeps it, the legacy elements left beside it are emptied by the next step.
        /// </summary>
        private static string DrawingsToNative(DBVideoAnalysis analysis)
        {
            int converted = 0;
            int kept = 0;
            foreach (DBVideoAction action in AllActions(analysis))
            {
                // An existing JSON document is never overwritten by converting the legacy
                // elements.
                if (action.DrawingDocument != null)
                {
                    kept++;
                    continue;
                }

                (List<Once.Drawing.DrawingSymbol> symbols, Once.Drawing.Timeline.PauseTimeline pauses, Once.Drawing.Rendering.CameraPerspective camera) =
                    LegacyActionConverter.Convert(action.DrawingElements, action.StartTime, action.EndTime);
                action.DrawingDocument = SymbolJson.SerializeDocument(symbols, pauses, camera);

                NewLog.Info($"TRAIN action '{action.ActionName}': {action.DrawingElements.Count} element(s) -> {symbols.Count} symbol(s), {pauses.Pauses.Count} pause(s)");
                converted++;
            }

            return $"{converted} action(s) converted, {kept} already native";
        }

        /// <summary>
        /// 5.2.2: every action with legacy elements is checked against <see cref="ActionDocument" /> - a
        /// legacy action it cannot load fails the whole upgrade before anything is emptied.
        /// </summary>
        private static string StripLegacyDrawings(DBVideoAnalysis analysis)
        {
            // Run again so a file at 5.2.1 whose legacy elements were left without a document
            // still gets converted before they are emptied.
            DrawingsToNative(analysis); // converts what is still legacy first

            var legacyActions = new List<DBVideoAction>();
            foreach (DBVideoAction action in AllActions(analysis))
            {
                if (action.DrawingElements.Count == 0) continue;
                // The legacy elements are cleared only after every action has been checked, so one
                // failure throws with nothing emptied by this step.
                ActionDocument.Result result = ActionDocument.Load(action, 1.0 / 30);
                if (result.Error != null) throw new InvalidOperationException($"action '{action.ActionName}': {result.Error}");
                legacyActions.Add(action);
            }

            int elements = 0;
            foreach (DBVideoAction action in legacyActions)
            {
                elements += action.DrawingElements.Count;
                action.DrawingElements.Clear();
            }

            return $"{legacyActions.Count} action(s) stripped of {elements} legacy element(s)";
        }

        /// <summary>
        /// 5.2.3: the distance effects of every terrain line are removed, together with their
        /// timeline tracks.
        /// </summary>
        /// <remarks>
        /// The edit goes on the JSON node, not through <see cref="SymbolJson" />: an element the app in
        /// hand cannot read keeps every detail. Timeline tracks are addressed by effect index (the
        /// <c>fx:N:</c> keys), so every effect removed closes the numbering of the tracks that follow it.
        /// </remarks>
        private static string TerrainLineDistance(DBVideoAnalysis analysis)
        {
            int moved = 0;
            foreach (DBVideoAction action in AllActions(analysis))
            {
                if (string.IsNullOrEmpty(action.DrawingDocument)) continue;

                JsonNode? root;
                try
                {
                    root = JsonNode.Parse(action.DrawingDocument);
                }
                catch (JsonException ex)
                {
                    NewLog.Warn($"TRAIN action '{action.ActionName}': document not parsed ({ex.Message}) - left as it is");
                    continue;
                }

                if (root is not JsonObject doc) continue;
                if (doc["symbols"] is not JsonArray symbols) continue;

                bool changed = false;
                foreach (JsonNode? node in symbols)
                {
                    if (node is not JsonObject symbol) continue;
                    if (symbol["data"] is not JsonObject data) continue;
                    if (Str(symbol["type"]) != "TerrainLine") continue;
                    if (data["EffectsData"] is not JsonArray effects) continue;

                    // the timeline keys address the effects by their index in the symbol
                    var remap = new int?[effects.Count];
                    int next = 0;
                    for (int i = 0; i < effects.Count; i++)
                    {
                        remap[i] = effects[i] is JsonObject effect && Str(effect["kind"]) == "distance" ? (int?)null : next++;
                    }

                    // next equals the count only when no effect was mapped to null.
                    if (next == effects.Count) continue; // no distance effect

                    // Removed from the end so the indexes still to be visited keep pointing at the
                    // same effects.
                    for (int i = effects.Count - 1; i >= 0; i--)
                    {
                        if (remap[i] == null) effects.RemoveAt(i);
                    }
                    if (effects.Count == 0) data.Remove("EffectsData");
                    changed = true;
                    moved++;

                    if (data["Timeline"] is not JsonObject timeline) continue;
                    if (timeline["tracks"] is not JsonArray tracks) continue;
                    for (int i = tracks.Count - 1; i >= 0; i--)
                    {
                        if (tracks[i] is not JsonObject track) continue;
                        string? key = Str(track["key"]);
                        if (key == null) continue;
                        if (!DrawingSymbol.TryParseFxKey(key, out int effect, out string param)) continue;
                        // A key past the old effect count is left untouched.
                        if (effect >= remap.Length) continue;
                        if (remap[effect] is int renumber) track["key"] = "fx:" + renumber + ":" + param;
                        else tracks.RemoveAt(i);
                    }
                }

                // Only changed documents are rewritten, so an untouched document keeps its exact
                // text.
                if (changed) action.DrawingDocument = doc.ToJsonString();
            }

            return $"{moved} terrain line(s) lost their distance";
        }

        /// <summary>A string value of a JSON node, or null when it is not a string.</summary>
        internal static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;

        /// <summary>Every action of the analysis - its own and the one in each play list.</summary>
        internal static IEnumerable<DBVideoAction> AllActions(DBVideoAnalysis analysis)
        {
            // An action held both directly and in a play list is yielded twice; the steps above
            // check for existing state before changing it.
            foreach (DBVideoAction action in analysis.VideoActions) yield return action;
            foreach (DBActionPlaylist playlist in analysis.ActionPlaylists)
                foreach (DBVideoAction action in playlist.VideoActions) yield return action;
        }

        /// <summary>What <see cref="Upgrade" /> did; the changed analysis is written by the caller if <see cref="Changed" />.</summary>
        public readonly record struct UpgradeResult(bool Changed, string From, string To, string? Skipped, bool Backup = false);
    }
}

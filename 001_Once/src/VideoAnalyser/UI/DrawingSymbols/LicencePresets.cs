/*
 * Three fixed lists of licence keys, from smallest to largest, in the form that FeatureGate's
 * licensed lookup is queried with. Every Basic key is also in Pro, and Elite copies all of Pro and
 * adds more.
 */
using System.Linq;

namespace Once.VideoAnalyser.UI.DrawingSymbols;

/// <summary>
/// The per-role licence keys of the three presets (Basic, Pro, Elite).
/// Elite is Pro plus the streaming and further tracking keys.
/// </summary>
internal static class LicencePresets
{
    /// <summary>
    /// This list holds none of the blanket keys that FeatureGate reads. Under it, effects allow
    /// only the distance kind, only offset keys may be keyed, and tracking and overlay stay with
    /// the free categories.
    /// </summary>
    public static readonly string[] Basic = {
        "ActionHotkey", "actions_and_players", "HotkeyTagging", "new_analysis", "only_draw", "projects",
        "Tool-Camera2D", "Tool-Camera3D", "Tool-FieldArea", "Tool-FieldLine", "Tool-Freehand2D",
        "Tool-PlayerHighlight", "Tool-PlayerMovement", "Tool-Screenshot", "Tool-Selection",
        "Tool-Spotlight", "Tool-TerrainLine", "Tool-Text2D", "Tool-Text2DSimple", "Tool-Tracking",
        "Tool-Tracking-Spotlight", "trainings", "vikon",
    };

    /// <summary>
    /// Adds FeatureGate's four blanket switches (Tool-Effects, Tool-PropertyKeyframes,
    /// Tool-TerrainImage and Tool-TimeControl) and per-category Tool-Tracking-&lt;name&gt; keys.
    /// For example, Tool-Tracking-TerrainLine puts TerrainLine into the gate's tracking set.
    /// </summary>
    public static readonly string[] Pro = {
        "ActionHotkey", "actions_and_players", "CreateNewAnalysisProject", "HotkeyTagging",
        "new_analysis", "new_liveanalysis", "only_draw", "projects",
        "Tool-Camera2D", "Tool-Camera3D", "Tool-Chromakey", "Tool-FieldArea", "Tool-FieldLine",
        "Tool-FieldMappingTransformedText", "Tool-FieldMappingTransformedText3D", "Tool-Formation",
        "Tool-FormationArea", "Tool-Freehand2D", "Tool-ImportImage", "Tool-Magnifier", "Tool-PlayerArea",
        "Tool-PlayerFormation", "Tool-PlayerHighlight", "Tool-PlayerMove", "Tool-PlayerMovement",
        "Tool-PlayerVision", "Tool-Screenshot", "Tool-Selection", "Tool-Spotlight", "Tool-StaticTracking",
        "Tool-TerrainLine", "Tool-Text2D", "Tool-Text2DSimple", "Tool-Text2DWithDecoration",
        "Tool-Text2DWithNumber", "Tool-Timer", "Tool-Tracking", "Tool-Tracking-PlayerFormation",
        "Tool-Tracking-PlayerFormation-PlayerFormationWithPlayerCircle2",
        "Tool-Tracking-PlayerFormation-PlayerFormationWithPlayerCircle2FieldMapping",
        "Tool-Tracking-PlayerFormation-PlayerFormationWithSpotlight",
        "Tool-Tracking-PlayerFormation-RadarAndDashedCircle", "Tool-Tracking-Spotlight",
        "Tool-Tracking-TerrainLine", "Tool-Tracking-Freehand2D", "Tool-Tracking-ImportImage",
        "Tool-Effects", "Tool-PropertyKeyframes", "Tool-TerrainImage", "Tool-TimeControl",
        "trainings", "vikon",
    };

    /// <summary>
    /// Static initializers run in declaration order, so Pro must stay above this field; below it,
    /// Concat would receive null and type initialization would fail. The added Tool-TrackPlayer,
    /// Tool-TrackOverlay and Tool-TrackTerrain keys are blanket grants that give every catalog
    /// category tracking, overlay and terrain tracking.
    /// </summary>
    public static readonly string[] Elite =
        Pro.Concat(new[] {
            "autocam", "LiveAnalysisStream", "Tool-TrackPlayer", "Tool-TrackOverlay", "Tool-TrackTerrain",
            "Tool-Tracking-AreaWithTextureAndDynamicLinesSymbol",
            "Tool-Tracking-AreaWithTextureAndDynamicLinesSymbolFieldMapping", "Tool-Tracking-FieldArea",
            "Tool-Tracking-FieldAreaWithDynamicLinesSymbol", "Tool-Tracking-PlayerArea",
            "Tool-Tracking-PlayerAreaWithTextureAndPlayerCircle2Symbol",
            "Tool-Tracking-PlayerAreaWithTextureAndPlayerCircle2SymbolFieldMapping",
            "Tool-Tracking-PlayerAreaWithTextureAndSpotlightSymbol", "Tool-Tracking-PlayerCircle2",
            "Tool-Tracking-Target", "Tool-Tracking-Text2DWithNumber",
        }).ToArray();
}

using System;
using System.Collections.Generic;
using NLog;
using System.Linq;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Tracking;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;

namespace Once.VideoAnalyser.UI.DrawingSymbols;

/// <summary>
/// What this user's licence lets the notation use.
///
/// Each tool category and each available design of the catalog is recorded
/// once, together with the tracking, terrain and overlay grants per category
/// and the blanket switches for effects, property keyframes, the terrain image
/// and time control. A few categories are tracked or overlaid on every
/// licence. The open gate grants everything.
/// </summary>
internal sealed class FeatureGate
{
    /// <summary>
    /// Licence keys read once when the gate is built; a change to the licence needs a new gate
    /// before it shows.
    /// </summary>
    public const string TrackPlayerKey = "Tool-TrackPlayer";
    public const string TrackTerrainKey = "Tool-TrackTerrain";
    public const string TrackOverlayKey = "Tool-TrackOverlay";
    public const string EffectsKey = "Tool-Effects";
    public const string PropertyKeyframesKey = "Tool-PropertyKeyframes";
    public const string TerrainImageKey = "Tool-TerrainImage";
    public const string TimeControlKey = "Tool-TimeControl";
    public const string OverrideKey = "DrawLicenceOverride";

    /// <summary>
    /// The only gate built with the private constructor; every answer short-circuits to true on it.
    /// </summary>
    public static readonly FeatureGate Open = new();

    private readonly bool _open;  // the anonymous open gate
    private readonly bool _anyTracking;
    private readonly bool _anyTerrain;
    private readonly bool _anyOverlay;
    private readonly bool _effects;
    private readonly bool _propertyKeys;
    private readonly bool _terrainImage;
    private readonly bool _timeControl;
    /// <summary>
    /// A design is keyed by its type and a flag, so one type can be available in one variant and
    /// not the other.
    /// </summary>
    private readonly HashSet<(Type, bool)> _designs = new();
    private readonly HashSet<string> _categories = new();
    private readonly HashSet<string> _tracking = new();
    private readonly HashSet<string> _terrain = new();
    private readonly HashSet<string> _overlay = new();

    private FeatureGate()
    {
        _open = true;
    }

    /// <summary>
    /// Categories tracked on every licence, whatever the tracking keys say; FreeOverlay below plays
    /// the same part for overlays.
    /// </summary>
    static readonly string[] FreeTracking = { "PlayerHighlight", "Spotlight", "Text2D", "Timer", "Magnifier" };
    static readonly string[] FreeOverlay = { "Text2D", "ImportImage", "Timer" };
    /// <summary>effect kinds every licence holds without the Effects grant.</summary>
    static readonly string[] FreeEffects = { "distance" };

    /// <summary>
    /// The licensed callback is asked once per blanket key and up to three times per category; a
    /// category that appears twice in the catalog is counted twice in the log total but stored
    /// once.
    /// </summary>
    public FeatureGate(IEnumerable<DrawingToolCategory> catalog, Func<string, bool> licensed)
    {
        _anyTracking = licensed(TrackPlayerKey);
        _anyTerrain = licensed(TrackTerrainKey);
        _anyOverlay = licensed(TrackOverlayKey);
        _effects = licensed(EffectsKey);
        _propertyKeys = licensed(PropertyKeyframesKey);
        _terrainImage = licensed(TerrainImageKey);
        _timeControl = licensed(TimeControlKey);
        var total = 0;
        foreach (var category in catalog)
        {
            total++;
            var name = category.Name;
            // A category's own Licensed flag decides the toolbar; the per-category tracking,
            // terrain and overlay keys below are checked even when the category itself is not
            // licensed.
            if (category.Licensed) _categories.Add(name);
            foreach (var entry in category.Entries)
                if (entry.Available) _designs.Add(ToolbarCatalog.DesignKey(entry.Prototype));

            if (FreeTracking.Contains(name) || _anyTracking || licensed($"Tool-Tracking-{name}")) _tracking.Add(name);
            // Terrain tracking has no free categories, unlike tracking and overlay.
            if (_anyTerrain || licensed($"Tool-TrackTerrain-{name}")) _terrain.Add(name);
            if (FreeOverlay.Contains(name) || _anyOverlay || licensed($"Tool-TrackOverlay-{name}")) _overlay.Add(name);
        }

        // The override state in this line reflects OverrideKeys, not the callback this gate was
        // given.
        NewLog.Info($"LICENCE gate: {_categories.Count} of {total} tools, tracking {_tracking.Count}, terrain {_terrain.Count}, overlay {_overlay.Count}, effects {(_effects ? "on" : "off")}, propertyKeys {(_propertyKeys ? "on" : "off")}, pitchImage {(_terrainImage ? "on" : "off")}, timeControl {(_timeControl ? "on" : "off")}, override {(OverrideKeys() == null ? "off" : "on")}");
    }

    private static readonly Logger NewLog = LogManager.GetLogger("NewDrawing");

    public bool CategoryLicensed(string name) => _open || _categories.Contains(name);

    /// <summary>
    /// Whether this user may change this symbol: its design must be available
    /// in the catalog. A symbol without a design key is open.
    /// </summary>
    public bool Editable(Once.Drawing.DrawingSymbol symbol)
        => _open || SidebarBuilder.DesignKeyOf(symbol) is not { } design || _designs.Contains(design);
    /// <summary>
    /// Whether this tool may carry another symbol's motion.
    /// </summary>
    public bool CanTrack(Once.Drawing.DrawingSymbol symbol) => Answer(symbol, _tracking, _anyTracking);
    /// <summary>
    /// Each of these answers by the symbol's category when it has one, and falls back to the
    /// blanket key only when it has none.
    /// </summary>
    public bool CanTrackTerrain(Once.Drawing.DrawingSymbol symbol) => Answer(symbol, _terrain, _anyTerrain);

    public bool CanOverlay(Once.Drawing.DrawingSymbol symbol) => Answer(symbol, _overlay, _anyOverlay);

    /// <summary>
    /// A symbol with a category answers by that category; one without answers
    /// with the blanket grant. The open gate never asks.
    /// </summary>
    private bool Answer(Once.Drawing.DrawingSymbol symbol, HashSet<string> categories, bool blanket)
        => _open
            || (SidebarBuilder.CategoryOf(symbol) is { } c ? categories.Contains(c) : blanket);

    /// <summary>
    /// Whether a licence key is granted: by the override keys when there are
    /// any, otherwise by the user's licence product.
    /// </summary>
    public static bool Licensed(string key)
        => OverrideKeys() is { } overrides
            ? overrides.Contains(key, StringComparer.OrdinalIgnoreCase)
            : Infrastructure.AppEditions.VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable(key);

    /// <summary> Developer override of the account's licence keys; none is set in this build. </summary>
    public static string[]? OverrideKeys() => null;
    /// <summary> A stored override parsed as a newline list of keys, with blank lines dropped. </summary>
    internal static string[]? OverrideKeysOf(string? stored)
        => string.IsNullOrWhiteSpace(stored)
            ? null
            : stored.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray() is { Length: > 0 } keys
                ? keys
                : null;

    /// <summary>Whether this symbol's keyframe kind may hold a key for this user.
    /// The offset key, and the per-spacing offsets the dynamic-lines tools carry,
    /// decide where the symbol stands and are always allowed. Other property keys
    /// need the property-keyframes grant. Effect keys need that grant too, and then
    /// the effect itself must be allowed.</summary>
    public bool CanKey(Once.Drawing.DrawingSymbol symbol, string key)
    {
        // An fx key is checked before the offset rules, so an effect key never passes on the
        // offset exemption.
        if (_open) return true;
        if (DrawingSymbol.TryParseFxKey(key, out var index, out _))
        {
            // Without the property-keyframes grant no effect key is allowed, not even for the free
            // distance effect.
            if (!_propertyKeys) return false;
            // An index past the symbol's effects cannot name a kind, so it needs the full effects
            // grant; e.g. index 2 on a symbol with 2 effects.
            return index >= symbol.Effects.Count ? _effects : CanEffect(symbol.Effects[index]);
        }
        // Offset keys are always allowed because they place the symbol; every other property key
        // needs the grant.
        return _propertyKeys || key == "offset" || TrackedTarget.TryParseIndexedOffsetKey(key, out _);
    }

    /// <summary>Whether an effect of this kind is allowed for this user.</summary>
    public bool EffectKind(string kind) =>
        _open || _effects || FreeEffects.Contains(kind, StringComparer.Ordinal);

    /// <summary>Whether a symbol's effect may be added, blocked or removed for
    /// this user. Out of its grant the distance measure is still granted.</summary>
    public bool CanEffect(Once.Drawing.Effects.IDrawingEffect effect) =>
        EffectKind(SidebarBuilder.KindOf(effect));

    /// <summary>
    /// Whether a symbol may be laid on the pitch (a terrain image).
    /// </summary>
    public bool CanLayOnPitch => _open || _terrainImage;

    /// <summary>
    /// Whether the time-control inspector is available.
    /// </summary>
    public bool TimeControl => _open || _timeControl;

    /// <summary>
    /// Whether the timeline appears; every licence holds it.
    /// </summary>
    public static bool Timeline => true;
}

using System;
using System.Collections.Generic;
using System.Linq;

using SkiaSharp;

using Once.Drawing;
using Once.Drawing.Symbols;
using Once.Drawing.Effects;
using Once.Drawing.Symbols.Areas;
using Once.Drawing.Symbols.Compounds;
using Once.Drawing.Symbols.Freehand;
using Once.Drawing.Symbols.Images;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Symbols.Magnifier;
using Once.Drawing.Symbols.Players;
using Once.Drawing.Symbols.Spotlights;
using Once.Drawing.Symbols.Text;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;

namespace Once.VideoAnalyser.UI.Views.Draw.Toolbar;

public static class ToolbarCatalog
{
    // The toolbar's buttons, in toolbar order: each names its icon, its category and its tooltip key.
    public static readonly (string Symbol, string Category, string Tooltip)[] Buttons =
    [
        ("HighlightPlayerIcon", "PlayerHighlight", "Toolbar_ToolHighlightPlayer_Tooltip"),
        ("MovePlayerIcon", "PlayerMove", "Toolbar_ToolMovePlayer_Tooltip"),
        ("FormationIcon", "PlayerFormation", "Toolbar_ToolFormation_Tooltip"),
        ("FormationAreaIcon", "PlayerArea", "Toolbar_ToolFormationArea_Tooltip"),
        ("FieldAreaDrawingTool", "FieldArea", "Toolbar_ToolArea_Tooltip"),
        ("PlayerMovementDrawingTool", "PlayerMovement", "Toolbar_ToolArrow_Tooltip"),
        ("MagnifierToolIcon", "Magnifier", "Toolbar_ToolZoom_Tooltip"),
        ("SpotlightIcon", "Spotlight", "Toolbar_ToolSpotlight_Tooltip"),
        ("TextToolIcon", "Text2D", "Toolbar_ToolText_Tooltip"),
        ("TimerToolIcon", "Timer", "Toolbar_ToolTimer_Tooltip"),
        ("FreehandIcon", "Freehand2D", "Toolbar_ToolFreeForm_Tooltip"),
        ("VisionIcon", "PlayerVision", "Toolbar_ToolPlayerVision_Tooltip"),
        ("TerrainLineDrawingTool", "TerrainLine", "Toolbar_ToolTerrainLine"),
    ];

    // The time segment category: it has no symbols and no toolbar button, so `ButtonOf` gives
    // no button for it.
    public const string TimeSegment = "TimeSegment";

    // The legacy thicknesses the pick and roll bars are sized from.
    private const float PickAndRollThickness = 0.012f;
    private const float ClassLineThickness = 0.013333334f;

    private static readonly SKColor ArrowRed = new(255, 0, 0, 255);

    // The toolbar button of a category, or null when the category has none.
    public static (string Symbol, string Category, string Tooltip)? ButtonOf(string category)
    {
        // This is a linear scan in toolbar order, and the first match wins. A category listed on
        // two buttons would therefore only ever return the earlier one.
        foreach (var button in Buttons)
        {
            if (button.Category == category)
            {
                return button;
            }
        }

        // The Selection, TimeSegment and ImportImage categories have no button, so they land here.
        return null;
    }

    /// <summary>
    /// What distinguishes one design of symbol from another: its type, and whether it is a
    /// node chain (<see cref="NodedPolyBase" />) with a node template.
    /// </summary>
    public static (Type Type, bool Chained) DesignKey(DrawingSymbol symbol)
    {
        // Two symbols of the same type still count as different designs when only one of them is a
        // node chain with a node template. This is why formations and areas built from a template
        // key apart from bare ones.
        return (symbol.GetType(), symbol is NodedPolyBase { NodeTemplate: not null });
    }

    // A pick and roll bar cap with primary gizmos, its length scaled from the given legacy
    // thickness against the bare arrow's 0.0057.
    private static BarCap PickAndRollBar(float legacyThickness)
    {
        // The bar scales in proportion to the legacy thickness, measured against the bare arrow's
        // 0.0057. For example, 0.012 gives 4 × 0.012 / 0.0057 ≈ 8.42, and 0.013333334 gives about
        // 9.36.
        return new BarCap { PrimaryGizmos = true, HalfLengthFactor = 4f * legacyThickness / 0.0057f };
    }

    // A fresh arrow head, each call its own instance, so no cap is shared between symbols.
    internal static ArrowCap ArrowHead() => ArrowCap.NewArrowHead();

    // A fresh ball flight with its own flight head, solid unless dashed is asked for.
    internal static ParabolicFlightArrowSymbol NewBallFlight(bool dashed = false) =>
        new()
        {
            IsDashed = dashed,
            Thickness = 0.008226829f,
            EndCap = ParabolicFlightArrowSymbol.NewFlightHead(),
        };

    // Every category of the drawing tool toolbar, each with its default symbols in selection
    // order; licensed(name) decides which features are available.
    public static List<DrawingToolCategory> Build(Func<string, bool> licensed)
    {
        // Categories appear in this list in build order, not in toolbar order, and ButtonOf does
        // the mapping to buttons by name. Each category is seeded inside Category once its entries
        // are built.
        var categories = new List<DrawingToolCategory>
        {
            Category(licensed, "PlayerHighlight", CreationArchetype.ClickPlace,
                detects: true,
                configurable: true,
                Entry(new PlayerCircle2Symbol(), true, true),
                Entry(new RadarSymbol(), true, true),
                Entry(new PlayerCircleSymbol(), true, true),
                Entry(new PlayerCrossSymbol(), true, true),
                Entry(new TargetObjectSymbol(), true, true)),

            Category(licensed, "TerrainLine", CreationArchetype.ClickPlace,
                detects: false,
                configurable: true,
                Entry(new TerrainLineSymbol(), true, true)),

            Category(licensed, "PlayerMovement", CreationArchetype.DragLine,
                detects: false,
                configurable: true,
                // every arrow gets a fresh head of its own (see ArrowHead).
                Entry(new LineSymbol { Color = ArrowRed, EndCap = ArrowHead(), Thickness = 0.0057f }, true, true),
                Entry(new LineSymbol
                {
                    Color = ArrowRed,
                    Fill = new DashedFill(),
                    EndCap = ArrowHead(),
                    Thickness = 0.0057f,
                }, true, true),
                // the ball flights never use the chroma key.
                Entry(NewBallFlight(), true, false),
                Entry(new ParabolicArrowSymbol { EndCap = ArrowHead(), Thickness = 0.0057f }, true, true),
                Entry(new ParabolicArrowSymbol { EndCap = ArrowHead(), IsDashed = true, Thickness = 0.0057f }, true, true),
                Entry(NewBallFlight(dashed: true), true, false),
                Entry(new LineSymbol
                {
                    Color = ArrowRed,
                    Fill = new WavyFill(),
                    EndCap = ArrowHead(),
                    Thickness = 0.0057f,
                }, true, true),
                Entry(new LineSymbol
                {
                    Color = ArrowRed,
                    EndCap = PickAndRollBar(PickAndRollThickness),
                    Thickness = 0.0057f,
                }, true, true),
                Entry(new ParabolicArrowSymbol { EndCap = PickAndRollBar(ClassLineThickness), Thickness = 0.0057f }, true, true),
                Entry(new LineSymbol { Thickness = 0.0057f }, true, true),
                Entry(new LineSymbol { Fill = new DashedFill(), Thickness = 0.0057f }, true, true),
                Entry(new LineSymbol { Fill = new WavyFill(), Thickness = 0.0057f }, true, true),
                Entry(new PolylineArrowSymbol { LineColor = ArrowRed, EndCap = ArrowHead() }, true, true),
                // the measured entries: each carries a distance label.
                Entry(Measuring(new LineSymbol { Color = ArrowRed, EndCap = ArrowHead(), Thickness = 0.0057f }), true, true),
                Entry(Measuring(new LineSymbol
                {
                    Color = ArrowRed,
                    Fill = new DashedFill(),
                    EndCap = ArrowHead(),
                    Thickness = 0.0057f,
                }), true, true),
                Entry(Measuring(new LineSymbol { Thickness = 0.0057f }), true, true),
                Entry(Measuring(new LineSymbol { Fill = new DashedFill(), Thickness = 0.0057f }), true, true),
                Entry(Measuring(NewBallFlight()), true, false)),

            Category(licensed, "PlayerFormation", CreationArchetype.Poly,
                detects: true,
                configurable: true,
                Entry(Formation(NoSubject(new PlayerCircle2Symbol())), true, true),
                Entry(Formation(NoSubject(new Spotlight3DSymbol())), true, true),
                Entry(Formation(NoSubject(new RadarSymbol())), true, true),
                Entry(Formation(NoSubject(new PlayerCircleSymbol())), true, true),
                Entry(Measuring(Formation(NoSubject(new PlayerCircle2Symbol()))), true, true)),

            Category(licensed, "Selection", CreationArchetype.None,
                detects: false,
                configurable: false),

            Category(licensed, TimeSegment, CreationArchetype.None,
                detects: false,
                configurable: false),

            Category(licensed, "Spotlight", CreationArchetype.ClickPlace,
                detects: true,
                configurable: true,
                Entry(new SpotlightBeamSymbol(), true, true),
                Entry(new Spotlight3DSymbol(), true, true),
                Entry(new SpotlightHaloSymbol(), true, true),
                Entry(new SpotlightShadowSymbol(), true, true)),
        };

        // Magnifier: round and rectangular, each at x1.5 / x2 / x3, the round x2 the default.
        var magnifierCategory = Category(licensed, "Magnifier", CreationArchetype.ClickPlace,
            detects: true,
            configurable: true,
            Entry(new MagnifierSymbol { ZoomSize = 1.5f }, true, true),
            Entry(new MagnifierSymbol { ZoomSize = 2f }, true, true),
            Entry(new MagnifierSymbol { ZoomSize = 3f }, true, true),
            Entry(new RectangleMagnifierSymbol { ZoomSize = 1.5f }, true, true),
            Entry(new RectangleMagnifierSymbol { ZoomSize = 2f }, true, true),
            Entry(new RectangleMagnifierSymbol { ZoomSize = 3f }, true, true));
        // Seed ran once inside Category with the default index as it was then. After the round x2
        // magnifier, index 1, is made the default, the category is seeded again so the new default
        // takes effect.
        magnifierCategory.DefaultIndex = 1;
        magnifierCategory.Seed();
        categories.Add(magnifierCategory);

        // Text 2D: one entry per text kind, each gated by its own license.
        categories.Add(Category(licensed, "Text2D", CreationArchetype.ClickPlace,
            detects: false,
            configurable: true,
            Entry(new TextSymbol { ShineColor = SKColors.Transparent }, licensed("Tool-Text2DSimple"), false),
            Entry(new TextLeftTriangleSymbol(), licensed("Tool-Text2DWithDecoration"), false),
            Entry(new TextAndNumberSymbol(), licensed("Tool-Text2DWithNumber"), false),
            Entry(new TerrainTextSymbol { ShineColor = SKColors.Transparent }, licensed("Tool-FieldMappingTransformedText"), false),
            Entry(new Text3DSymbol { FillColor = SKColors.Transparent, ShineColor = SKColors.Transparent },
                licensed("Tool-FieldMappingTransformedText3D"), false)));

        // Timer: one timer text.
        categories.Add(Category(licensed, "Timer", CreationArchetype.ClickPlace,
            detects: false,
            configurable: true,
            Entry(new TimerTextSymbol { ShineColor = SKColors.Transparent }, licensed("Tool-Timer"), false)));

        // Every entry here uses a node template, so each area's line is white.
        categories.Add(Category(licensed, "PlayerArea", CreationArchetype.Poly,
            detects: true,
            configurable: true,
            Entry(StripedArea(NoSubject(new PlayerCircle2Symbol())), true, true),
            Entry(StripedArea(NoSubject(new Spotlight3DSymbol())), true, true),
            Entry(StripedArea(NoSubject(new RadarSymbol())), true, true),
            Entry(StripedArea(NoSubject(new PlayerCircleSymbol())), true, true),
            Entry(SolidPlayerArea(NoSubject(new RadarSymbol())), true, true),
            Entry(SolidPlayerArea(NoSubject(new PlayerCircleSymbol())), true, true),
            Entry(Measuring(StripedArea(NoSubject(new PlayerCircle2Symbol()))), true, true)));

        // Field areas are built with no node template, so they place bare nodes.
        categories.Add(Category(licensed, "FieldArea", CreationArchetype.Poly,
            detects: true,
            configurable: true,
            Entry(StripedArea(null), true, true),
            Entry(SolidFieldArea(), true, true),
            Entry(Measuring(StripedArea(null)), true, true)));

        categories.Add(Category(licensed, "Freehand2D", CreationArchetype.Freehand,
            detects: false,
            configurable: true,
            Entry(new FreehandSymbol(), true, true)));

        // The category is still gated by the "Tool-PlayerVision" license.
        categories.Add(Category(licensed, "PlayerVision", CreationArchetype.ClickPlace,
            detects: false,
            configurable: true,
            // never chroma-keyed.
            Entry(new PlayerVisionSymbol(), true, false)));

        // Import needs no license (see Category), and this entry is always marked available.
        categories.Add(Category(licensed, "ImportImage", CreationArchetype.Import,
            detects: false,
            configurable: false,
            Entry(new ImageSymbol(), true, true)));

        // Two-click move categories are gated by the "Tool-PlayerMove" license like the others.
        categories.Add(Category(licensed, "PlayerMove", CreationArchetype.TwoClickMove,
            detects: true,
            configurable: true,
            // never chroma-keyed.
            Entry(new PlayerMoveSymbol(), true, false)));

        // The Text2D and Timer entries combine the category license with the entry's own
        // per-feature license. A text kind therefore needs both to be available.
        return categories;
    }

    private static T Measuring<T>(T symbol) where T : DrawingSymbol
    {
        // The distance label is drawn as white text on an opaque black fill. It is added as an
        // effect, so the symbol's own drawing stays unchanged.
        symbol.AddEffect(new DistanceEffect { Label = { Color = SKColors.White, FillColor = new SKColor(0, 0, 0, 255) } });
        return symbol;
    }

    // A node template: a tracked disc set to a 0.021 radius.
    private static T NoSubject<T>(T disc) where T : TrackedDiscSymbol
    {
        // Every disc used as a node template is shrunk to the same 0.021 radius. This happens
        // whatever radius the disc was constructed with.
        disc.Radius = 0.021f;
        return disc;
    }

    // A compound that starts with no nodes of its own.
    private static T Pointless<T>(T compound) where T : NodedPolyBase
    {
        // A compound starts with an empty node list, so the prototype holds only its styling and
        // template. The nodes come later, when the user places the shape.
        compound.SetNodes([]);
        return compound;
    }

    // A formation with the given node template and a white line.
    private static FormationSymbol Formation(DrawingSymbol nodeTemplate)
    {
        return Pointless(new FormationSymbol { NodeTemplate = nodeTemplate, LineColor = SKColors.White });
    }

    // A striped green area; with a node template its line is set to white.
    private static AreaSymbol StripedArea(DrawingSymbol? nodeTemplate)
    {
        var area = Pointless(new AreaSymbol
        {
            NodeTemplate = nodeTemplate,
            Fill = new StripeAreaFill(),
            FillColorA = new SKColor(146, 208, 80, 120),
            FillColorB = new SKColor(0, 176, 80, 120),
        });
        // A field area built without a node template keeps its default line colour. Only the
        // player-area variants get a white outline.
        if (nodeTemplate != null)
        {
            area.LineColor = SKColors.White;
        }

        return area;
    }

    // A player area with a white line and a single dark blue fill at 100 alpha.
    private static AreaSymbol SolidPlayerArea(DrawingSymbol nodeTemplate)
    {
        return Pointless(new AreaSymbol
        {
            NodeTemplate = nodeTemplate,
            LineColor = SKColors.White,
            Fill = new SolidAreaFill(),
            FillColorA = new SKColor(0, 32, 96, 100),
        });
    }

    // A field area with no line color set and a single blue fill at 120 alpha.
    private static AreaSymbol SolidFieldArea()
    {
        return Pointless(new AreaSymbol
        {
            Fill = new SolidAreaFill(),
            FillColorA = new SKColor(0, 112, 192, 120),
        });
    }

    // A toolbar entry: the prototype plus its availability, with its chroma key switched
    // on or off.
    private static (DrawingSymbol Prototype, bool Available) Entry(DrawingSymbol prototype, bool available = true, bool chroma = true)
    {
        // This overwrites whatever chroma key setting the prototype had. The default is on, so
        // prototypes that must never be keyed have to pass false explicitly.
        prototype.IsChromaKeyOn = chroma;
        return (prototype, available);
    }

    /// <summary>
    /// An entry is available only when both its own flag and the category's license hold, so an
    /// unlicensed category disables every entry even if the entry's flag is true. The license name
    /// is "Tool-" plus the category name; for example, "Magnifier" is checked as "Tool-Magnifier".
    /// </summary>
    private static DrawingToolCategory Category(Func<string, bool> licensed, string name,
        CreationArchetype archetype, bool detects, bool configurable,
        params (DrawingSymbol Prototype, bool Available)[] entries)
    {
        // Categories without a creation archetype and image import need no license.
        var held = archetype is CreationArchetype.None or CreationArchetype.Import ||
                   licensed("Tool-" + name);
        var category = new DrawingToolCategory
        {
            Name = name,
            Archetype = archetype,
            Detects = detects,
            IsConfigurable = configurable,
            Licensed = held,
            Entries = [.. entries.Select(entry => new SymbolTemplate(name, entry.Prototype, entry.Available && held))],
        };
        category.Seed();
        return category;
    }
}

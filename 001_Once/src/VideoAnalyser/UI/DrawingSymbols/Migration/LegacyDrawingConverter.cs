using Once.Drawing;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Symbols.Players;
using Once.Drawing.Symbols.Text;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Database.db;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.DrawingSymbols.Migration;

/// <summary>
/// Turns one drawing element of the old format (a TYPE string and a property bag, as the old
/// analysis files store it) into today's native drawing: texts, player marks and lines. Types
/// with no native counterpart give null, and the callers skip them.
/// </summary>
public static class LegacyDrawingConverter
{
    /// <summary>
    /// The native drawing for <paramref name="element"/>, or null for an unmapped type. A design
    /// (a pinned toolbar style) keeps the look only; a drawing also keeps its time window.
    /// </summary>
    public static DrawingSymbol? ToNew(DBDrawingElement element, bool asDesign)
    {
        DrawingSymbol? symbol = element.Type switch
        {
            "SimpleText2D" or "SimpleText2DStaticTracking" => Text(new TextSymbol(), element),
            "SimpleText2DWithTriangle" => Text(new TextLeftTriangleSymbol(), element),
            "SimpleText2DAndNumber" or "SimpleText2DWithNumber" => Text(new TextAndNumberSymbol(), element),
            "PlayerCircle" => Colored(new PlayerCircleSymbol(), element, (s, c) => s.Color = c),
            "PlayerCircle2" => new PlayerCircle2Symbol(),
            "PlayerCross" => Colored(new PlayerCrossSymbol(), element, (s, c) => s.Color = c),
            "TargetObject" => new TargetObjectSymbol(),
            "RadarAndDashedCircle" or "DashedCircleAndRadar" or "CircleWithRadar" => new RadarSymbol(),
            "FieldLine" or "FieldDashedLine" or "PlayerArrow" or "PlayerDashedArrow" or "DistanceArrow" => Line(element),
            _ => null,
        };
        if (symbol is null) return null;
        if (element.Properties.ContainsKey("Position") && symbol is not LineSymbol)
            symbol.Position = element.GetPointOrDefault("Position");
        if (!asDesign)
        {
            var from = new TimelineTime(element.DrawingTimeStart, 0);
            symbol.Window = new TimelineWindow(from, element.DrawingTimeEnd > element.DrawingTimeStart
                ? new TimelineTime(element.DrawingTimeEnd, 0) : from);
        }
        return symbol;
    }

    private static T Colored<T>(T symbol, DBDrawingElement element, System.Action<T, SKColor> set) where T : DrawingSymbol
    {
        if (element.Properties.ContainsKey("Color")) set(symbol, element.GetColorOrDefault("Color"));
        return symbol;
    }

    private static TextBaseSymbol Text(TextBaseSymbol symbol, DBDrawingElement element)
    {
        if (element.Properties.TryGetValue("Text", out var text) && text is string value) symbol.Text = value;
        if (element.Properties.ContainsKey("TextColor")) symbol.Color = element.GetColorOrDefault("TextColor");
        return symbol;
    }

    /// <summary>A straight line from StartPoint to EndPoint; the arrow types get an arrow head, the dashed ones a dashed stroke.</summary>
    private static LineSymbol Line(DBDrawingElement element)
    {
        var line = new LineSymbol { Start = element.GetPointOrDefault("StartPoint"), End = element.GetPointOrDefault("EndPoint") };
        if (element.Type.Contains("Arrow")) line.EndCap = ArrowCap.NewArrowHead();
        if (element.Type.Contains("Dashed") || element.GetValueOrDefault<bool>("IsDashed")) line.Fill = new DashedFill();
        if (element.Properties.ContainsKey("Color")) line.Color = element.GetColorOrDefault("Color");
        return line;
    }
}

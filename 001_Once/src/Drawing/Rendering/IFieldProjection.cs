using SkiaSharp;

namespace Once.Drawing.Rendering;

/// <summary>Maps between relative screen points and points on the terrain (the field), over time.</summary>
public interface IFieldProjection
{
    bool ScreenToTerrain(SKPoint screen, double time, out SKPoint terrain);
    bool TerrainToScreen(SKPoint terrain, double time, out SKPoint screen);
    (double width, double height, double offsetX, double offsetY) GetTerrainExtents();
    /// <summary>The span of video time the mapping in force at <paramref name="time"/> covers.</summary>
    bool MappedSpan(double time, out double from, out double to);
}

/// <summary>A perspective a symbol is drawn through.</summary>
public interface IPerspective
{
    SKMatrix GetMatrix();
}

/*
 * Avalonia control that previews a sport field by handing a Skia drawing callback to the renderer.
 * The field type, width and height live on FieldMapper, which must be assigned before Type or
 * TerrainImplementation is read. The terrain drawing class is looked up from the registry by that
 * type on each access. SetTerrain updates the mapper on the UI thread and resizes the control.
 * Rendering draws the terrain, then numbered, coloured markers for the points from GetPoints.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Once.VideoAnalyser.AI;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Once.VideoAnalyser.UI.Controls;

public class FieldMappingTerrainPreviewControl : UserControl
{
    public static readonly float pointCircleRadius = 1.3f;
    public static readonly float selectedPointCircleRadius = 1.6f;
    private static readonly SKPaint TextPaint = new()
    {
        Color = SKColors.White,
        TextAlign = SKTextAlign.Center,
        IsAntialias = true
    };

    public double Offset
    {
        get { return TerrainImplementation.Offset; }
    }

    public string Type
    {
        get { return FieldMapper.Type; }
        set { FieldMapper.Type = value; }
    }

    public float MetersToPreviewPixels
    {
        get { return TerrainImplementation.MetersToPreviewPixels; }
    }

    public Func<List<SKPoint>> GetPoints;
    public FieldMappingTerrainImplementation TerrainImplementation
    {
        // Each read builds a new instance through the registry, so Offset, MetersToPreviewPixels
        // and the UI scale each get a fresh object. An unknown Type throws
        // NotImplementedException.
        get { return GetTerrainImplementation(Type); }
    }

    public FieldMapper FieldMapper;

    public static Dictionary<string, Func<FieldMappingTerrainImplementation>> AvailableTerrainImplementation
    {
        get { return FieldMappingTerrainRegistry.AvailableTerrainImplementation; }
    }

    public static FieldMappingTerrainImplementation GetTerrainImplementation(string key)
    {
        return FieldMappingTerrainRegistry.GetTerrainImplementation(key);
    }

    public float MetersToPreviewPixelsUIScale
    {
        get { return GetTerrainImplementation(Type).MetersToPreviewPixelsUIScale; }
    }

    public void SetTerrain(string type, double width, double height, Action onDone)
    {
        // Posted at background priority, so the changes and onDone run later on the UI thread, not
        // before SetTerrain returns.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            FieldMapper.Height = height;
            FieldMapper.Width = width;
            FieldMapper.Type = type;
            // Field size plus Offset on both sides, converted to pixels. For example, width 40,
            // Offset 3 and 10 pixels per metre give (40 + 6) × 10 = 460.
            Width = (width + 2 * Offset) * MetersToPreviewPixels;
            Height = (height + 2 * Offset) * MetersToPreviewPixels;
            InvalidateVisual();
            onDone();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    public override void Render(DrawingContext context)
    {
        context.Custom(new CustomDrawOp(
            new Rect(0, 0, Width, Height),
            RenderToCanvas
        ));
    }

    private void RenderToCanvas(SKCanvas canvas)
    {
        DrawTerrain(canvas);
        // The terrain is drawn even when there is no point source.
        if (GetPoints is null) return;

        List<SKPoint> points = GetPoints();
        if (points is null || points.Count == 0) return;

        using var paint = new SKPaint()
        {
            Style = SKPaintStyle.Fill,
            Color = SKColors.Red,
            IsAntialias = true
        };

        // Iterates over a copy of the list; each marker's label and colour come from the index
        // that IndexOf returns.
        foreach (var p in points.ToArray())
        {
            int index = points.IndexOf(p);
            paint.Color = Once.VideoAnalyser.UI.Controls.FieldMappingToTerrainControl.Index2Color(index);
            canvas.DrawCircle(p, 2f * MetersToPreviewPixelsUIScale, paint);
            string label = (index + 1).ToString();
            SKRect textRect = default;
            TextPaint.MeasureText(label, ref textRect);
            // Subtracting the vertical middle of the text bounds centres the label on the point.
            float textY = p.Y - textRect.MidY;               // vertically centre
            // Even indexes get white text and odd ones black.
            TextPaint.Color = (index % 2 == 0) ? SKColors.White : SKColors.Black;
            canvas.DrawText(label, p.X, textY, TextPaint);
        }
    }

    public (float x, float y)[] SnapPoints = new (float x, float y)[35];
    public void DrawTerrain(SKCanvas canvas, Func<(float x, float y), (float x, float y)> ptMap = null)
    {
        var terrainImplementation = TerrainImplementation;
        terrainImplementation.DrawTerrain(canvas, (float)FieldMapper.Width, (float)FieldMapper.Height, ptMapInput: ptMap);
        // Replaces this control's initial 35-slot array with the implementation's own array.
        SnapPoints = terrainImplementation.SnapPoints;
    }
}

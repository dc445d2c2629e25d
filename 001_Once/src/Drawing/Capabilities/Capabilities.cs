using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Capabilities;

/// <summary>A symbol that cuts its subject out of the frame with the alpha mask.</summary>
public interface IAlphaAware
{
    /// <summary>The frame region the mask applies to, or null for none.</summary>
    SKRect? MaskRegion(RenderContext ctx);
    void SetAlphaMask(SKBitmap alphaMask);
}

/// <summary>A symbol that draws from the video frame under it.</summary>
public interface IBackgroundAware
{
    void SetBackground(SKBitmap background);
}

/// <summary>A symbol that is laid out through the field projection.</summary>
public interface IFieldMapped
{
    void SetProjection(IFieldProjection projection);
}

/// <summary>A symbol with a start and an end point.</summary>
public interface ILineEndpoints
{
    SKPoint Start { get; set; }
    SKPoint End { get; set; }
    /// <summary>Called once both ends are drawn in.</summary>
    void EndsDrawn();
}

/// <summary>A symbol whose parts move over the field: one subject per part.</summary>
public interface IMotionSubjects
{
    int SubjectCount { get; }
    SKPoint SubjectPosition(int index, double videoTime);
    SKPoint SubjectPosition(int index, RenderContext ctx);
    bool SubjectActive(int index, double videoTime, double frameSeconds);
    bool SubjectActive(int index, TimelineTime at, double frameSeconds);
    bool SubjectHasMotion(int index);
    bool SubjectTerrainPosition(int index, double clock, double videoTime, IFieldProjection map, out SKPoint terrain);
    bool SubjectTerrainPosition(int index, RenderContext ctx, IFieldProjection map, out SKPoint terrain);
    bool SubjectMotionPoint(int index, double clock, double videoTime, IFieldProjection map, out SKPoint terrain);
    float SubjectRadius(int index);
}

/// <summary>Marks a symbol or effect that needs a field mapping (terrain) to draw.</summary>
public interface INeedsTerrain
{
}

/// <summary>Marks a symbol that may be placed as an overlay over the video.</summary>
public interface IOverlayable
{
}

/// <summary>A symbol drawn through a camera perspective.</summary>
public interface IPerspectiveAware
{
    IPerspective Perspective { get; set; }
}

/// <summary>Marks a symbol that can be rotated.</summary>
public interface IRotatable
{
}

/// <summary>A symbol that can size itself to a detected subject.</summary>
public interface ISubjectSized
{
    void SizeToSubject(SKSize? subjectRel, float canvasAspect);
}

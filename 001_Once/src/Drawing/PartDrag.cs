using SkiaSharp;

namespace Once.Drawing;

/// <summary>
/// Edit-mode handle stamped by a part: writes a dragged content point back through the part's
/// own transform into its actor's model (every later part inherits the new geometry) and reports
/// the existing bounding boxes the aids must not cover.
/// </summary>
public sealed record PartDrag(
	Action<SKPoint> Move,
	SKRect? Box,
	IReadOnlyList<SKRect> Stays,
	string? Id = null);

/*
 * Wraps a Skia drawing callback as an Avalonia custom draw operation: Render leases the platform's
 * SkiaSharp canvas and hands it to the callback, and does nothing when there is no callback or no
 * Skia lease feature.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using System;

namespace Nornevia.Controls;

/// <summary>
/// Internal draw operation that renders using Skia API.
/// </summary>
internal class CustomDrawOp(Rect bounds, Action<SKCanvas> drawToCanvas) : ICustomDrawOperation
{
	public Rect Bounds { get; } = bounds;

	public Action<SKCanvas> DrawToCanvas = drawToCanvas;

	public bool HitTest(Point p) => true;
	public bool Equals(ICustomDrawOperation? other) => false;

	public void Render(ImmediateDrawingContext context)
	{
		if (DrawToCanvas == null)
			return;
		if(context.PlatformImpl.GetFeature<ISkiaSharpApiLeaseFeature>() is not { } leaseFeature)
			return;
		// The canvas may be used only until the lease is disposed at the end of Render.
		using var lease = leaseFeature.Lease();
		DrawToCanvas.Invoke(lease.SkCanvas);
	}

	public void Dispose()
	{
	}
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// The Nornevia image control with the analyser's sources: "IconKey|ColorKey" vector icons from
/// StringToIImageResolver as well as avares paths, and recolouring of a shown vector icon.
/// </summary>
public class ImageControl : global::Nornevia.Controls.ImageControl
{
	protected override void UpdateImageSource(string source)
	{
		if (string.IsNullOrEmpty(source))
		{
			base.UpdateImageSource(source);
			return;
		}
		Image.Source = StringToIImageResolver.Resolve(source);
	}

	/// <summary>
	/// Recolours the shown icon with the brush resource colorKey (or a "#rrggbb" colour); bitmaps are
	/// left as they are.
	/// </summary>
	public void SetSourceBrushFromResourcesIfGeometryDrawingIconColor(string colorKey)
	{
		SetSourceBrushFromResourcesIfGeometryDrawingIconColor(Image, colorKey);
	}

	public static void SetSourceBrushFromResourcesIfGeometryDrawingIconColor(Image? image, string colorKey)
	{
		if (image?.Source is not DrawingImage { Drawing: GeometryDrawing drawing })
		{
			return;
		}
		Color color;
		if (colorKey.StartsWith('#'))
		{
			color = Color.Parse(colorKey);
		}
		else if (Application.Current?.FindResource(colorKey) is ISolidColorBrush resource)
		{
			color = resource.Color;
		}
		else
		{
			return;
		}
		// The resolver's brushes carry a colour transition, so setting the colour animates it.
		if (drawing.Brush is SolidColorBrush brush)
		{
			brush.Color = color;
		}
		else
		{
			drawing.Brush = new SolidColorBrush(color);
		}
		image.InvalidateVisual();
	}
}

public static class ImageIconColorExtensions
{
	/// <inheritdoc cref="ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(Image, string)"/>
	public static void SetSourceBrushFromResourcesIfGeometryDrawingIconColor(this Image image, string colorKey)
	{
		ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(image, colorKey);
	}
}

using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Once.VideoAnalyser.UI.Controls;

namespace Once.CoachBoard.Data;

/// <summary>A vector icon drawn as a path: Source names the icon (see StringToIImageResolver).</summary>
public class AvaloniaPathIconHelper : Path
{
    private string source = "";

    public AvaloniaPathIconHelper()
    {
        Stretch = Stretch.Uniform;
    }

    public string Source
    {
        get => source;
        set
        {
            source = value;
            Data = Geometry.Parse(StringToIImageResolver.GetIconDrawingPath(value));
        }
    }
}

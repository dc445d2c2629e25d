namespace Once.VideoAnalyser.AI;

/// <summary>A field keypoint found in a frame: the terrain snap point it stands for (its class),
/// its position in frame pixels and the detector's confidence.</summary>
public sealed class DetectedKeypoint(int templateIndex, float x, float y, float visibility)
{
    public int TemplateIndex { get; } = templateIndex;
    public float X { get; } = x;
    public float Y { get; } = y;
    public float Visibility { get; } = visibility;
}

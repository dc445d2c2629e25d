// Stand-in for the maker's model-based player detector (an ONNX model run by the AI runtime).
// No model or runtime ships, so every instance reports the runtime's error through InitError.
using System.Collections.Generic;

namespace Once.VideoAnalyser.AI;

public sealed class ObjectDetector
{
    public ObjectDetector(string modelPath)
    {
    }

    public string InitError => AiRuntime.LastError;

    public unsafe List<(int, int, int, int)> Detect(byte* pixels, int height, int width, int rowBytes, bool rgb) => new();
}

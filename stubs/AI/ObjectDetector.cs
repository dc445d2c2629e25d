// Stand-in for the maker's model-based player detector (an ONNX model run by the AI runtime).
// No model or runtime ships, so every instance reports its initialisation error through InitError
// and the callers take their "AI not available" path; Detect finds nothing.
using System.Collections.Generic;

namespace Once.VideoAnalyser.AI;

public sealed class ObjectDetector
{
    public ObjectDetector(string modelPath)
    {
        AiRuntime.EnsureAvailable();
        InitError = $"the player detector model '{modelPath}' cannot run: {AiRuntime.LastError}";
    }

    public string InitError { get; }

    public unsafe List<(int, int, int, int)> Detect(byte* pixels, int height, int width, int rowBytes, bool rgb) => new();
}

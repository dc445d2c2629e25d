// Stand-in for the maker's model-based field keypoint detector (an ONNX model run by the AI
// runtime). No model or runtime ships: Detect finds nothing.
using System;

namespace Once.VideoAnalyser.AI;

public sealed class KeypointDetector : IDisposable
{
    public KeypointDetector(string modelPath, int inputSize, int inputHeight, bool half, bool letterbox, string device)
    {
        ModelPath = modelPath;
    }

    public string ModelPath { get; }

    public unsafe DetectedKeypoint[] Detect(byte* pixels, int height, int width, int rowBytes, int topK, float minVisibility)
        => Array.Empty<DetectedKeypoint>();

    public void Dispose()
    {
    }
}

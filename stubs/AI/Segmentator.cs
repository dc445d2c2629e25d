// Stand-in for the maker's model-based player segmentation (chroma keying; an ONNX model run by
// the AI runtime). No model or runtime ships, so every instance reports the runtime's error
// through InitError; ReplaceImageChannel leaves the image.
using System;
using Once.VideoAnalyser;

namespace Once.Analytics.Analysis.Segmentation;

public sealed class Segmentator : IDisposable
{
    public Segmentator(string modelPath)
    {
    }

    public string InitError => AiRuntime.LastError;

    public unsafe void ReplaceImageChannel(byte* pixels, int height, int width, int rowBytes, int targetChannel, int sourceChannel)
    {
    }

    public void Dispose()
    {
    }
}

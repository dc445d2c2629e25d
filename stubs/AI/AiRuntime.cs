// Stand-in for the maker's AI runtime loader (the ONNX Runtime native library it pins and
// preloads). No runtime ships with this build, so it is never available.
using System;
using System.Threading.Tasks;

namespace Once.VideoAnalyser;

public static class AiRuntime
{
    public static string LastError => "no AI runtime ships with this build";

    public static void PinSystemCrt(Action<string> log)
    {
    }

    public static Task PreloadAsync(Action<string> log) => Task.CompletedTask;

    public static bool EnsureAvailable() => false;
}

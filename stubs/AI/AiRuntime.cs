// Stand-in for the maker's AI runtime loader (the ONNX Runtime native library it pins and
// preloads). No runtime or model ships with this build, so the runtime is never available:
// EnsureAvailable answers false with LastError saying why, and callers take their own
// "AI not available" path.
using System;
using System.Threading.Tasks;

namespace Once.VideoAnalyser;

public static class AiRuntime
{
    public static string LastError { get; private set; } = "";

    /// <summary>Notes the system C runtime the native AI library would bind to; there is none to pin.</summary>
    public static void PinSystemCrt(Action<string> log) => log?.Invoke("AI runtime: none in this build, nothing pinned");

    /// <summary>Loads the runtime in the background; here it only records that there is none.</summary>
    public static Task PreloadAsync(Action<string> log) => Task.Run(() =>
    {
        if (!EnsureAvailable()) log?.Invoke("AI runtime: " + LastError);
    });

    public static bool EnsureAvailable()
    {
        LastError = "no AI runtime ships with this build";
        return false;
    }
}

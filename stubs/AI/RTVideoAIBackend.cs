// Stand-in for the maker's real-time video AI backend (model-based live analysis). No model ships
// and the live analysis view only imports its static members, none of which it calls.
namespace Once.VideoAnalyser.AI.Backends;

public static class RTVideoAIBackend
{
}

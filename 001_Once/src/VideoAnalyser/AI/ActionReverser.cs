namespace Once.VideoAnalyser.AI;

/// <summary>The reverse (similarity) analysis of recorded actions, which runs on the AI runtime.</summary>
public static class ActionReverser
{
    /// <summary>True while the AI runtime is not available, so the analysis cannot run.</summary>
    public static bool IsReverseAnalysisDisabled => !AiRuntime.EnsureAvailable();
}

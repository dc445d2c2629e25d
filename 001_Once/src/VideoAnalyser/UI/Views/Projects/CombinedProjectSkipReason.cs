namespace Once.VideoAnalyser.UI.Views.Projects;

/// <summary>
/// Why a project was left out of the combined view: no actions, or not loaded.
/// </summary>
public enum CombinedProjectSkipReason
{
    NoActions,
    NotLoaded
}

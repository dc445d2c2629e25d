namespace Once.VideoAnalyser.UI.ViewModels
{
    /// <summary>
    /// The views a module of the main window opens; DrawView is also passed to live analysis when it is left for the draw view.
    /// </summary>
    public enum ViewType
    {
        NEW_ANALYSIS,
        PROJECTS,
        COACHBOARD_PROJECTS,
        ACTIONS_AND_PLAYERS,
        VIKON,
        AUTOCAM,
        SETTINGS,
        DrawView
    }
}

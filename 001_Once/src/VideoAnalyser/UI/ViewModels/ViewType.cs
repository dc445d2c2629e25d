namespace Once.VideoAnalyser.UI.ViewModels
{
    /// <summary>
    /// The modules of the main window's list, in list order, and the drawing view (the parameter
    /// live analysis gets when coming back from it). A module's licence feature key is its name in
    /// lower case.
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
        DrawView,
    }
}

/*
 * Leaving the projects view sets the application-wide AnalysisRepoIndex on
 * VideoAnalyserApplication back to zero.
 */
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Views.Projects;

public class ProjectsViewModel : ViewModelBase
{

   
    public override void OnNavigatedFrom()
    {

        VideoAnalyserApplication.
            AnalysisRepoIndex = 0;
    }
}

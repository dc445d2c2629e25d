/*
 * Builds and saves a new drawing analysis from the form in NewOnlyDrawAnalysisViewModel, then
 * navigates to the drawing view. With no import file, it creates a Draw analysis whose single
 * empty action spans the whole media duration. That duration is read from the local file or the
 * resolved link, or fixed at 4 seconds for images. With an import file, it loads a saved analysis
 * or, failing that, converts the file, then points it at the chosen video. Both paths save through
 * the live-analysis command's SaveAnalysisToRepo and report failures through the view model's
 * DialogService.
 */
using Avalonia.Threading;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Views.LiveAnalysis;
using Once.VideoAnalyser.UI.Views.NewLiveAnalysis.Commands;
using Once.VideoAnalyser.UI.Views.Settings;
using Once.VideoAnalyser.VideoManager;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Views.NewOnlyDrawAnalysis.Commands
{
    public class CreateAnalysisCommand : Common.Command
    {
        private NewOnlyDrawAnalysisViewModel viewModel;

        public CreateAnalysisCommand(NewOnlyDrawAnalysisViewModel viewModel) => this.viewModel = viewModel;

        public override bool CanExecute(object? parameter) => true;

        /// <summary>
        /// Runs as async void from the command binding and is not awaited by the caller, so
        /// IsLoadingAnalysis is the only signal that work is in progress.
        /// </summary>
        public override async void Execute(object? parameter)
        {
            // Validation runs before the loading flag is set, so an invalid form only marks its
            // fields and leaves the view idle.
            if (!IsFormValid()) { return; }

            viewModel.IsLoadingAnalysis = true;

            _ = VideoAnalyserApplication.AnalysisRepos[0];

            // The target repository is read once here, so changing the selection while later
            // awaits are pending does not change where this analysis is saved.
            var selectedRepo = viewModel.SelectedCloudAnalysisRepository;

            DBVideoAnalysis va;
            // An empty import path means a fresh analysis built from the video alone; otherwise
            // the chosen analysis file is imported.
            if (string.IsNullOrEmpty(viewModel.ImportAnalysisFilepath))
            {
                va = DBVideoAnalysis.CreateNew();
                va.Title = viewModel.AnalysisName;
                va.VideoFilePath = viewModel.VideoFilepath;
                va.CreationDate = DateTime.Now;
                va.Type = (int)AnalysisType.Draw;
                SettingsViewModel.AddDefaultPlaylistToNewAnalysis(va);

                using (var em = new VideoExportManager())
                {
                    var ok = false;
                    double dur = 0;
                    var linkBlockedByMissingResolver = false;
                    // Still images have no duration to read, so they get a fixed 4-second span
                    // that becomes the end time of the single action.
                    if (VideoExportManager.IsImageExtension(viewModel.VideoFilepath))
                    {
                        var imageDurationSec = 4.0;
                        dur = imageDurationSec;
                        ok = true;
                    }
                    else
                    {
                        // A link is recognised by the scheme appearing anywhere in the path, not
                        // only at its start.
                        if (viewModel.VideoFilepath.Contains("http://") || viewModel.VideoFilepath.Contains("https://"))
                        {   //cloud video filepath
                            var repeatCount = 0;
                            var videoLink = string.Empty;

                            // Only the first tuple item, the playable link, is used; a null link
                            // skips the duration attempts, leaving ok false.
                            var link = (await ResourceManager.ResolvePathIfLink(viewModel.VideoFilepath)).Item1;
                            if (link != null)
                            {
                                videoLink = link;
                                // Up to four attempts. For example, if the second call succeeds,
                                // the loop stops with repeatCount 2. The 100 ms wait follows every
                                // attempt, including the successful one.
                                while (!ok && repeatCount < 4)
                                {
                                    (ok, dur) = await em.GetVideoDuration(videoLink);
                                    await Task.Delay(100); // minimal delay
                                    repeatCount++;
                                }
                            }

                            // Checked after the attempts, this only picks the error text below and
                            // does not change ok.
                            linkBlockedByMissingResolver = YtDlpManager.WasBlockedByMissingResolver(viewModel.VideoFilepath, link);
                        }
                        else
                        {   //local video filepath
                            (ok, dur) = await em.GetVideoDuration(va.VideoFilePath);
                        }
                    }

                    // On failure the error is shown, the loading flag is cleared and the method
                    // returns before saving, so the new analysis object is dropped.
                    if (!ok)
                    {
                        var msg = linkBlockedByMissingResolver
                            ? string.Format(Localization.Labels.GetLabel(YtDlpManager.MissingResolverMessageKey), viewModel.VideoFilepath)
                            : "Failed to read video duration";
                        await viewModel.DialogService.ShowOkMessageBox("Error", msg);
                        viewModel.IsLoadingAnalysis = false;
                        return;
                    }
                       
                    // The one action covers 0 to the measured duration, for example 0 to 4.0 for
                    // an image, so the whole video forms a single span to draw on.
                    var va1 = new DBVideoAction()
                    {
                        ActionName = string.Empty, //empty init action
                        ActionType = ActionType.Other,
                        StartTime = 0.0,
                        EndTime = dur
                    };

                    va.VideoActions.Add(va1);

                    // On success the loading flag is not cleared; only the failure branch resets
                    // it.
                    if (await NewLiveAnalysis.Commands.CreateAnalysisCommand.SaveAnalysisToRepo(selectedRepo, va))
                    {
                        viewModel.NavigationService.ShowView("Draw", new List<object>() { va });
                    }
                    else
                    {
                        //wait until window is opened :)
                        Dispatcher.UIThread.Post(async () =>
                        {
                            await viewModel.DialogService.ShowOkMessageBox("An error occured!", "An error occured during creating new analysis");
                        });

                        viewModel.IsLoadingAnalysis = false;
                    }
                }
                
            }
            else
            {
                // A null result means the file could not be loaded as a saved analysis, which
                // triggers the conversion fallback below.
                va = DAL.Repositories.AnalysisRepository.LoadAnalysisFromLocalFile(viewModel.ImportAnalysisFilepath, true);
                if (va == null)
                {
                    // Conversion is the second try; if it also yields null, the corrupted-file
                    // message is shown and nothing is saved.
                    va = DAL.Repositories.AnalysisRepository.ConvertFromLocalFile(viewModel.ImportAnalysisFilepath);
                    if (va == null)
                    {
                        await viewModel.DialogService.ShowOkMessageBox("An error occured!", Labels.GetLabel("Error_0003_File_CorruptedOrIncorrectFormat"));
                        viewModel.IsLoadingAnalysis = false;
                        return;
                    }

                    // A converted analysis takes its title, date and video path from the form and
                    // is marked OnlyDraw.
                    va.Title = viewModel.AnalysisName;

                    va.CreationDate = DateTime.Now;
                    va.VideoFilePath = viewModel.VideoFilepath;

                    //this is an only draw analysis
                    va.Type = (int)AnalysisType.OnlyDraw;
                    SettingsViewModel.AddDefaultPlaylistToNewAnalysis(va);
                }
                else
                {
                    va.Title = viewModel.AnalysisName;
                    va.CreationDate = DateTime.Now;
                    // A new Id gives the imported analysis its own identity instead of the Id
                    // stored in the file.
                    va.Id = DBVideoAnalysis.CreateNewId();
                    // An imported Empty analysis is turned into Draw, so it is saved and opened as
                    // a drawing analysis.
                    if ((AnalysisType)va.Type == AnalysisType.Empty)
                    {
                        va.Type = (int)AnalysisType.Draw;
                    }

                    //cleanup filepath if available
                    va.FilePath = null;

                    SettingsViewModel.AddDefaultPlaylistToNewAnalysis(va);

                    //video actions doesnt have filepath thats why we are changing here
                    if ((AnalysisType)va.Type == AnalysisType.OnlyDraw)
                    {
                        // OnlyDraw analyses keep a video path on each action, so every action is
                        // pointed at the chosen video.
                        foreach(var act in va.VideoActions)
                        {
                            act.VideoFilepath = viewModel.VideoFilepath;
                        }
                    }
                    else
                    {
                        // Other types are relinked as a whole, with the live view's
                        // source-availability check passed along.
                        va.RelinkVideoFilePath(viewModel.VideoFilepath, LiveAnalysisViewModel.IsVideoSourceAvailable);
                    }

                }

                // Both import paths save the same way; the view to open is then chosen by the
                // final Type.
                if (await NewLiveAnalysis.Commands.CreateAnalysisCommand.SaveAnalysisToRepo(selectedRepo, va))
                {
                    // Empty analyses open in LiveAnalysis with the analysis itself as parameter;
                    // all others open in Draw, which takes a list wrapping it.
                    if ((AnalysisType)va.Type == AnalysisType.Empty)
                    {
                        viewModel.NavigationService.ShowView("LiveAnalysis", va);
                    }
                    else
                    {
                        viewModel.NavigationService.ShowView("Draw", new List<object>() { va });
                    }
                }
                else
                {
                    //wait until window is opened :)
                    Dispatcher.UIThread.Post(async () =>
                    {
                        await viewModel.DialogService.ShowOkMessageBox("An error occured!", "An error occured during creating new analysis");
                    });

                    viewModel.IsLoadingAnalysis = false;
                    return;
                }

            }
        }

        /// <summary>
        /// Both fields are checked without stopping at the first failure, so every invalid field is
        /// flagged at once and valid fields clear an error flag left from an earlier attempt.
        /// </summary>
        private bool IsFormValid()
        {
            var isValid = true;

            if (string.IsNullOrEmpty(viewModel.AnalysisName))
            {
                isValid = false;
                viewModel.IsValidAnalysisName = false;
            }
            else { viewModel.IsValidAnalysisName = true; }

            //Validate VideoFilepath
            if(string.IsNullOrEmpty(viewModel.VideoFilepath))
            {
                isValid = false;
                viewModel.IsValidVideoFilepath = false;
            }
            else { viewModel.IsValidVideoFilepath = true; }

            return isValid;
        }
    }
}

/*
 * Turns the New Analysis form into a saved analysis and opens it. Execute validates the form
 * first, then takes one of three paths. With no import file it builds a new analysis. With an
 * import file it either loads the file as an analysis or, if that fails, converts it, and CSV
 * imports have their labels matched against the selected action configuration. Each save goes
 * through SaveAnalysisToRepo, which makes the chosen repository current. Errors appear in message
 * boxes on the UI thread and clear the loading flag.
 */
using Once.VideoAnalyser.Database.db;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.LiveAnalysis;
using Once.VideoAnalyser.UI.Views.Settings;
using StorageInterfaces;
using Avalonia.Threading;

namespace Once.VideoAnalyser.UI.Views.NewAnalysis.Commands
{
    public class CreateAnalysisCommand : Common.Command
    {
        private readonly NewAnalysisViewModel viewModel;

        public CreateAnalysisCommand(NewAnalysisViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }

        public override async void Execute(object parameter)
        {
            // IsFormValid marks each empty field on the view model, so returning here leaves the
            // form showing what is missing.
            if (!IsFormValid())
            {
                return;
            }

            // Set before any awaited work; each error path below sets it back to false.
            viewModel.IsLoadingAnalysis = true;

            var defaultRepo = VideoAnalyserApplication.AnalysisRepos[0];
            var selectedRepo = viewModel.SelectedCloudAnalysisRepository;

            DBVideoAnalysis va;

            // An empty import path means a new analysis built from the video alone; otherwise the
            // import file supplies the content.
            if (string.IsNullOrEmpty(viewModel.ImportAnalysisFilepath))
            {
                // check video format
                if (await viewModel.ShouldConvertToTelestrator())
                {
                    // If the user accepts the switch, a draw-only view model is built from the
                    // current form values and runs its own create command, and this command stops
                    // here.
                    var switchModel =
                        viewModel.CreateOnlyDrawAnalysisModel();
                    switchModel.CreateAnalysisCommand.Execute(null);
                    return;
                }

                // The analysis needs an action configuration id. Post queues the message box on
                // the UI thread and returns at once, so the flag is cleared without waiting for
                // the dialog.
                if (viewModel.SelectedActionConfiguration == null)
                {
                    Dispatcher.UIThread.Post(async () =>
                    {
                        await viewModel.DialogService.ShowOkMessageBox("An error occured!",
                            "Please create Actions and Players before starting an analysis");
                    });
                    viewModel.IsLoadingAnalysis = false;
                    return;
                }

                // A new analysis takes its title and video path from the form and its creation
                // time from the local clock.
                va = DBVideoAnalysis.CreateNew();
                va.Title = viewModel.AnalysisName;
                va.VideoFilePath = viewModel.VideoFilepath;
                va.CreationDate = DateTime.Now;
                va.ActionConfigurationId = viewModel.SelectedActionConfiguration.Id;

                SettingsViewModel.AddDefaultPlaylistToNewAnalysis(va);

                // On success the live analysis view opens with the analysis as its parameter; a
                // failed save keeps the user on the form.
                if (await SaveAnalysisToRepo(selectedRepo, va))
                {
                    viewModel.NavigationService.ShowView("LiveAnalysis", va);
                }
                else
                {
                    Dispatcher.UIThread.Post(async () =>
                    {
                        await viewModel.DialogService.ShowOkMessageBox("An error occured!",
                            "An error occured during creating new analysis");
                    });
                     
                    viewModel.IsLoadingAnalysis = false;
                    return;
                }
            }
            else
            {
                // Tries to read the file as a stored analysis first; null sends it to
                // ConvertFromLocalFile instead.
                va = AnalysisRepository.LoadAnalysisFromLocalFile(viewModel.ImportAnalysisFilepath, true);
                if (va == null)
                {
                    // A converted file becomes an analyser analysis, and its title, video path and
                    // configuration are taken from the form.
                    va = AnalysisRepository.ConvertFromLocalFile(viewModel.ImportAnalysisFilepath);
                    if (va != null)
                    {
                        if (viewModel.SelectedActionConfiguration == null)
                        {
                            Dispatcher.UIThread.Post(async () =>
                            {
                                await viewModel.DialogService.ShowOkMessageBox("An error occured!",
                                    "Please create Actions and Players before starting an analysis");
                            });
                            viewModel.IsLoadingAnalysis = false;
                            return;
                        }

                        va.Title = viewModel.AnalysisName;
                        va.CreationDate = DateTime.Now;
                        va.VideoFilePath = viewModel.VideoFilepath;
                        va.Type = EVideoAnalysisType.Analyser;
                        va.ActionConfigurationId = viewModel.SelectedActionConfiguration.Id;

                        // Matches ".csv" case-insensitively, so "GAME.CSV" also has its labels
                        // reconciled.
                        if (viewModel.ImportAnalysisFilepath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                        {
                            ReconcileImportedLabels(va, viewModel.SelectedActionConfiguration);
                        }

                        SettingsViewModel.AddDefaultPlaylistToNewAnalysis(va);

                        if (await SaveAnalysisToRepo(selectedRepo, va))
                        {
                            viewModel.NavigationService.ShowView("LiveAnalysis", va);
                        }
                        else
                        {
                            // InvokeAsync is awaited here, so the flag is cleared only after the
                            // message box task completes.
                            await Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                await viewModel.DialogService.ShowOkMessageBox("An error occured!",
                                    "An error occured during creating new analysis");
                            });
                            viewModel.IsLoadingAnalysis = false;
                            return;
                        }
                    }
                    else if (va == null)
                    {
                        // Neither loading nor conversion gave an analysis, so the file is reported
                        // as corrupted or in the wrong format; the flag is cleared inside the
                        // UI-thread call.
                        await Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            await viewModel.DialogService.ShowOkMessageBox("An error occured!",
                                Labels.GetLabel("Error_0003_File_CorruptedOrIncorrectFormat"));
                            viewModel.IsLoadingAnalysis = false;
                        });
                    }
                }
                else
                {
                    // A loaded analysis also needs a selected configuration, because its id
                    // replaces the one read from the file.
                    if (viewModel.SelectedActionConfiguration == null)
                    {
                        Dispatcher.UIThread.Post(async () =>
                        {
                            await viewModel.DialogService.ShowOkMessageBox("An error occured!",
                                "Please create Actions and Players before starting an analysis");
                        });
                        viewModel.IsLoadingAnalysis = false;
                        return;
                    }

                    va.CreationDate = DateTime.Now;
                    // SaveAnalysisToRepo builds the storage path from va.Id, so the id from
                    // CreateNewId names the stored file instead of the id read from the import.
                    va.Id = DBVideoAnalysis.CreateNewId();
                    va.FilePath = null;
                    va.Title = viewModel.AnalysisName;
                    va.ActionConfigurationId = viewModel.SelectedActionConfiguration.Id;
                    SettingsViewModel.AddDefaultPlaylistToNewAnalysis(va);

                    // Coach board analyses keep a video path on every action, so each action is
                    // pointed at the chosen video. Other types are relinked through
                    // RelinkVideoFilePath, with LiveAnalysisViewModel.IsVideoSourceAvailable
                    // passed along.
                    if (va.Type == EVideoAnalysisType.CoachBoard)
                    {
                        foreach (var videoAction in va.VideoActions)
                        {
                            videoAction.VideoFilepath = viewModel.VideoFilepath;
                        }
                    }
                    else
                    {
                        va.RelinkVideoFilePath(viewModel.VideoFilepath,LiveAnalysisViewModel.IsVideoSourceAvailable);
                    }

                    if (await SaveAnalysisToRepo(selectedRepo, va))
                    {
                        // Only analyser analyses open in the live analysis view; any other type
                        // opens the Draw view, which receives the analysis wrapped in a list.
                        if (va.Type == EVideoAnalysisType.Analyser)
                        {
                            viewModel.NavigationService.ShowView("LiveAnalysis", va);
                        }
                        else
                        {
                            viewModel.NavigationService.ShowView("Draw", new List<Object>{va});
                        }
                    }
                    else
                    {
                        Dispatcher.UIThread.Post(async () =>
                        {
                            await viewModel.DialogService.ShowOkMessageBox("An error occured!",
                                "An error occured during creating new analysis");
                        });
                        viewModel.IsLoadingAnalysis = false;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Maps imported label names onto the configuration's labels. Keys are the configuration
        /// names, trimmed and compared case-insensitively under the current culture, and the first
        /// name wins if two trim alike. Each action label is normalized and written back. A match
        /// takes the stored spelling. An unknown name is added to the configuration and to the map,
        /// so later actions reuse it rather than adding it twice. Example: the stored name " Goal "
        /// gives the key "Goal", and an imported label that normalizes to "goal" becomes " Goal ".
        /// </summary>
        private static void ReconcileImportedLabels(DBVideoAnalysis va, DBActionConfiguration config)
        {
            if (va == null || config == null)
            {
                return;
            }

            var knownLabels = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

            foreach (var pl in config.PlayersAndLabels)
            {
                if (string.IsNullOrEmpty(pl?.Name))
                {
                    continue;
                }

                var trimmed = pl.Name.Trim();
                if (!knownLabels.ContainsKey(trimmed))
                {
                    knownLabels[trimmed] = pl.Name;
                }
            }

            var configChanged = false;

            foreach (var action in va.VideoActions)
            {
                if (action?.PlayersAndLabels == null)
                {
                    continue;
                }

                for (var i = 0; i < action.PlayersAndLabels.Count; i++)
                {
                    var normalized = DBPlayerOrLabel.NormalizeName(action.PlayersAndLabels[i]);
                    action.PlayersAndLabels[i] = normalized;

                    if (string.IsNullOrEmpty(normalized))
                    {
                        continue;
                    }

                    if (knownLabels.TryGetValue(normalized, out var existing))
                    {
                        action.PlayersAndLabels[i] = existing;
                    }
                    else
                    {
                        config.PlayersAndLabels.Add(new DBPlayerOrLabel { Name = normalized });
                        knownLabels[normalized] = normalized;
                        action.PlayersAndLabels[i] = normalized;
                        configChanged = true;
                    }
                }
            }

            // The configuration repository is written only when at least one new label was added.
            if (configChanged)
            {
                var repo = VideoAnalyserApplication.ActionConfigRepo;
                repo.AddOrUpdate(config);
                repo.Save();
            }
        }

        /// <summary>
        /// Succeeds only when Connect returns a null or empty message; any exception counts as
        /// failure.
        /// </summary>
        private static async Task<bool> ConnectToRepo(
            AnalysisRepository repo)
        {
            var result = false;

            try
            {
                var message =
                    await repo.Connect(new CancellationToken());
                if (string.IsNullOrEmpty(message))
                {
                    result = true;
                }
            }
            catch
            {
                // ignored
            }

            return result;
        }

        /// <summary>
        /// A null repo falls back to the current AnalysisRepo. A target whose name differs from the
        /// current repository must connect first, and a failed connection returns false before
        /// AnalysisRepoIndex changes. Otherwise the target becomes current by index, the current
        /// repository's SaveFunction saves va as "&lt;id&gt;.&lt;Extension&gt;", and SaveAll is
        /// called on the target. Any exception returns false.
        /// </summary>
        private static async Task<bool> SaveAnalysisToRepo(AnalysisRepository repo,
            DBVideoAnalysis va)
        {
            repo ??= VideoAnalyserApplication.AnalysisRepo;

            if (repo == null || va == null)
            {
                return false;
            }

            var saveResult = false;
            try
            {
                var checkNetworkResult = true;

                if (repo != null && repo.GetName() !=
                    VideoAnalyserApplication.AnalysisRepo.GetName())
                {
                    checkNetworkResult = await ConnectToRepo(repo);
                }

                if (!checkNetworkResult)
                {
                    return saveResult;
                }

                VideoAnalyserApplication.AnalysisRepoIndex =
                    VideoAnalyserApplication.AnalysisRepos.IndexOf(repo);

                var currentRepo = VideoAnalyserApplication.AnalysisRepo;
                currentRepo.SaveFunction = async () =>
                 await currentRepo.Save(va,
                     new StoragePath([va.Id + "." + currentRepo.Extension]));

                repo.SaveAll();

                saveResult = true;
            }
            catch (Exception)
            {
            }

            return saveResult;
        }

        /// <summary>
        /// Checks both fields even after the first fails, so both validity flags update in one
        /// pass; returns true only when the name and the video path are both non-empty.
        /// </summary>
        private bool IsFormValid()
        {
            var result = true;

            if (string.IsNullOrEmpty(viewModel.AnalysisName))
            {
                result = false;
                viewModel.IsValidAnalysisName = false;
            }
            else
            {
                viewModel.IsValidAnalysisName = true;
            }

            if (string.IsNullOrEmpty(viewModel.VideoFilepath))
            {
                result = false;
                viewModel.IsValidVideoFilepath = false;
            }
            else
            {
                viewModel.IsValidVideoFilepath = true;
            }

            return result;
        }
    }
}

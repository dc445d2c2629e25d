/*
 * Starts the main window on the "Main" view and queues two behaviours. The first is a
 * fire-and-forget update check on the UI thread that compares the server's version with a built-in
 * one. If the server's is newer, it offers to launch a platform-specific updater and then exits,
 * or otherwise shows a download message. The second is a close-window handler. For the main window
 * outside the analysis views, it drains coach-board saves, saves analyses with time limits, then
 * closes. Inside LiveAnalysis, Draw or CoachBoard, it saves synchronously and navigates back. The
 * drainInProgress flag makes repeated close requests during the asynchronous save do nothing.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Once.CoachBoard;
using Once.UserBase;
using Once.VideoAnalyser.DAL;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Events;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Views.LiveAnalysis;
using Once.VideoAnalyser.UI.Views.Main;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Windows.Main
{
    /// <summary>
    /// ViewModel of WndMain window.
    /// </summary>
    public class WndMainViewModel : ViewModelBase
    {
        /// <summary>
        /// True from the moment the asynchronous exit save is queued until just before
        /// CloseMainWindow. While it is true, close requests for the main window return
        /// immediately.
        /// </summary>
        private bool drainInProgress = false;
        #region Private variables
        private string currentView;
        #endregion
        #region Properties
        /// <summary>
        /// Currently active view name
        /// </summary>
        public string CurrentView
        {
            get { return currentView; }
            set
            {
                currentView = value;
                OnPropertyChanged("CurrentView");
            }
        }
        #endregion
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        public WndMainViewModel()
        {
            // The window binds its view container to CurrentView, so this selects the first view
            // shown.
            CurrentView = "Main";

            // Not awaited: the constructor returns at once and the check runs later on the UI
            // thread.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var updateVersion = await Once.UserBase.Manager.GetAnalyserUpdateVersion();
                var currentVersion = "4.11.7";

                // A null or empty server answer means nothing to compare, so the check stops
                // silently.
                if (string.IsNullOrEmpty(updateVersion))
                    return;

                // Compare Major.Minor.Patch as a single number
                var currentParts = currentVersion.Split(".");
                var updateParts = updateVersion.Split(".");
                // Each version becomes one number. For example, "4.11.7" gives 4,000,000 + 11,000
                // + 7 = 4,011,007. Both strings need at least three numeric dot-separated parts,
                // and each part must stay below 1000 for the ordering to hold.
                int currentNumber = 1000000 * int.Parse(currentParts[0]) + 1000 * int.Parse(currentParts[1]) + int.Parse(currentParts[2]);
                int updateNumber = 1000000 * int.Parse(updateParts[0]) + 1000 * int.Parse(updateParts[1]) + int.Parse(updateParts[2]);

                // Only proceed if the server has a strictly newer version
                if (currentNumber >= updateNumber)
                    return;

                // The updater must exist at this path for either platform branch to run. Otherwise
                // the final else only informs the user.
                var updaterPath = Infrastructure.Resources.ResourceManager.GetUpdaterFullPath();

                #region === MACOS ===
                // On macOS the updater is started directly as an executable.
                if (File.Exists(updaterPath) && RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // Only update from inside the own app bundle
                    if (!updaterPath.Contains("/AlraLia.app/")) {
                        Logger.LogInfo("SKIPPING UPDATE: unexpected app name/location");
                        return;
                    }

                    // Declining the dialog leaves the application running with no further action.
                    if (!await DialogService.ShowYesNoDialog(
                        $"{Labels.GetLabel("WndMain_MessageBox_UpdateAvailableHeader")} {currentVersion} -> {updateVersion}\n\n{Labels.GetLabel("WndMain_MessageBox_UpdateAvailableBody")}"))
                    {
                        return;
                    }

                    // Everything before the bundle name is the install folder passed to the
                    // updater, e.g. "/Applications" for "/Applications/AlraLia.app/...".
                    string applicationInstallFolder = updaterPath.Split("/AlraLia.app/")[0];

                    // The updater receives the install folder as its single argument. The app then
                    // exits so its files can be replaced.
                    Process.Start(updaterPath, new[] { applicationInstallFolder });
                    Environment.Exit(0);
                }
                #endregion
                #region === Windows ===
                else if (File.Exists(updaterPath) && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // The Windows branch asks for the same confirmation as macOS before doing
                    // anything.
                    if (!await DialogService.ShowYesNoDialog(
                        $"{Labels.GetLabel("WndMain_MessageBox_UpdateAvailableHeader")} {currentVersion} -> {updateVersion}\n\n{Labels.GetLabel("WndMain_MessageBox_UpdateAvailableBody")}"))
                    {
                        return;
                    }

                    // Start the PowerShell script without a window
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    // The execution-policy bypass applies to this PowerShell process only, so the
                    // script runs regardless of the machine's policy.
                    startInfo.ArgumentList.Add("-ExecutionPolicy");
                    startInfo.ArgumentList.Add("Bypass");
                    startInfo.ArgumentList.Add("-File");
                    startInfo.ArgumentList.Add(updaterPath);
                    // Process.Start returns once the script is launched, without waiting for it,
                    // so the app exits while the script runs.
                    Process.Start(startInfo);

                    // Close the application
                    Environment.Exit(0);
                }
                #endregion
                else
                {
                    // Reached when the updater is missing or the OS is neither macOS nor Windows.
                    // It shows both versions and a download link.
                    await DialogService.ShowOkMessageboxWithLink($"v{currentVersion} -> v{updateVersion}", Labels.GetLabel("Messages_Info_UpdateAvailable"), "www.sportvendor.example/download");
                }
            });



            // Runs for every close-window request, so it first decides whether this one concerns
            // the main window.
            NavigationService.AddCloseWindowEventRequestHandler((a, b) =>
            {
                // Requests coming from this view model are close attempts on the main window
                // itself.
                if ((b as CloseWindowEventArgs).DataContext is WndMainViewModel)
                {
                    // A second close request during the drain is ignored so saving doesn't start
                    // twice.
                    if (drainInProgress) return;

                    // Captured before the asynchronous work so the later lambda uses the same
                    // repository.
                    var repoA = VideoAnalyserApplication.AnalysisRepo;
                    var viewName = NavigationService.GetCurrentView();

                    // Outside the analysis views the window close saves asynchronously;
                    // inside them everything is saved synchronously and navigation goes back.
                    bool isAnalysisView =
                        viewName == "LiveAnalysis" ||
                        viewName == "Draw" ||
                        viewName == "CoachBoard";

                    // Outside the analysis views, closing really ends the window, so everything is
                    // flushed first.
                    if (!isAnalysisView)
                    {
                        // Set before dispatching, so a request arriving before the lambda starts
                        // is also ignored.
                        drainInProgress = true;
                        Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            // 1. Flush any in-flight coach-board saves before SaveOnExit.
                            //    Backstop timeout - a stuck disk must not block quit.
                            try
                            {
                                // Coach-board saves go first so SaveOnExit sees their results. The
                                // 3-second cap keeps a stuck disk from blocking exit.
                                if (!Once.CoachBoard.DAL.Repositories.PendingBoardSaves.IsEmpty)
                                    await Once.CoachBoard.DAL.Repositories.PendingBoardSaves.DrainAsync(TimeSpan.FromSeconds(3));
                            }
                            catch (Exception ex)
                            {
                                // A failed drain is only logged, and the analysis save still runs.
                                Logger.LogInfo("Coach board save drain failed: " + ex.Message);
                            }

                            // 2. Now save the analyses.
                            var save = repoA.SaveOnExit();

                            // Hard wall-clock timeout: if SaveOnExit hangs or reports
                            // failure, the window MUST still close.
                            var finished = await Task.WhenAny(save, Task.Delay(TimeSpan.FromSeconds(10)));
                            // Logs on timeout, on a faulted or cancelled save, or on a false
                            // result. The short-circuit reads save.Result only after a successful
                            // completion.
                            if (finished != save || !save.IsCompletedSuccessfully || !save.Result)
                                Logger.LogInfo("Exit save failed or timed out - closing anyway");

                            // Cleared before closing so a later close request is handled normally.
                            drainInProgress = false;
                            NavigationService.CloseMainWindow();
                        });
                    }
                    else
                    {
                        // In analysis views the save is synchronous, and closing becomes
                        // navigation back instead of ending the window.
                        repoA.SaveAll();

                        if (viewName == "LiveAnalysis")
                        {
                            var vm = NavigationService.GetViewModelBase();

                            if (vm != null && vm is LiveAnalysisViewModel)
                            {
                                // A captured video analysis asks for confirmation. Declining keeps
                                // the user in the view, already saved.
                                if ((vm as LiveAnalysisViewModel).VideoAnalysis?.Type == (int)AnalysisType.CapturedVideoAnalysis)
                                {
                                    Dispatcher.UIThread.InvokeAsync(async () =>
                                    {
                                        if (await DialogService.ShowYesNoDialog(Labels.GetLabel("AnalyseExitConfirmation")))
                                            NavigationService.GoBack(null);
                                    });
                                }
                                else
                                {
                                    NavigationService.GoBack(null);
                                }
                            }
                            else
                            {
                                NavigationService.GoBack(null);
                            }
                        }
                        else
                        {
                            NavigationService.GoBack(null);
                        }
                    }

                    // Stops here so main-window requests never reach the licence branch below.
                    return;
                }

                // Requests not from this view model reopen the main window when the licence is not
                // expired. Any other value closes the main window instead.
                if (VideoAnalyserApplication.UserBaseManager.IsLicenceExpired == false)
                {
                    NavigationService.ShowWindow(typeof(WndMainViewModel), null);
                }
                else
                {
                    NavigationService.CloseMainWindow();
                }
            });
        }
        #endregion
    }
}

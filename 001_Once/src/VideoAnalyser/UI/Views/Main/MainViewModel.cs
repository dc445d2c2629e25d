/*
 * Drives the main start screen: it holds the module list, tracks the selected module, and shows
 * the licence time left and the language picker. Choosing a module goes through SelectedModule,
 * which may show a licence-upgrade dialog and roll the choice back. The Vikon entry is never kept
 * selected: reading it opens a separate Vikon window and moves the selection to Projects or
 * CoachBoardProjects. The constructor builds the module list first, because the initial selection,
 * OpenVikon and OnNavigatedTo all look entries up in it by ViewName.
 */
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Windows.Main;
using Once.VideoAnalyser.UI.Windows.LicenceActivation;
using Once.VideoAnalyser.UI.Views.Main;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Resources = Once.VideoAnalyser.Infrastructure.Resources.ResourceManager;
using System.IO;

namespace Once.VideoAnalyser.UI.Views.Main
{

    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Hides the main window before opening the licence activation window.
        /// </summary>
        public Command ShowLicenceInfoCommand { get; private set; }

        /// <summary>
        /// The module entries shown on the main screen, in display order; filled by setModuleList.
        /// </summary>
        private List<ModuleViewModel> lista2;
        public List<ModuleViewModel> Lista2
        {
            get
            {
                return this.lista2;
            }
            set
            {
                this.lista2 = value;
                this.OnPropertyChanged("Lista2");
            }
        }

        private ModuleViewModel selectedModule;
        public ModuleViewModel SelectedModule
        {
            get
            {
                // Reading the property is what launches Vikon. When the stored entry is the Vikon
                // one, OpenVikon runs and replaces the selection, so a reader then gets Projects
                // or CoachBoardProjects back.
                if (this.selectedModule != null && this.selectedModule.Type == ViewType.VIKON)
                    this.OpenVikon(this.selectedModule);

                return this.selectedModule;
            }
            set
            {
                // Kept so the deferred licence check can put the previous choice back.
                var origValue = selectedModule;
                this.selectedModule = value;
                // A null value is stored without any change notification.
                if (value != null)
                {
                    // Only a NEW_ANALYSIS entry can pass this chain, and only when neither
                    // new_analysis nor only_draw is licensed; every other type goes straight to
                    // the notification below. Because the condition reads SelectedModule through
                    // its getter, assigning the Vikon entry already triggers OpenVikon here.
                    if (this.SelectedModule.Type != ViewType.VIKON
                        && this.SelectedModule.Type != ViewType.SETTINGS
                        && this.SelectedModule.Type != ViewType.COACHBOARD_PROJECTS
                        && this.SelectedModule.Type != ViewType.AUTOCAM
                        && this.SelectedModule.Type == ViewType.NEW_ANALYSIS
                        && !VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable("new_analysis")
                        && !VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable("only_draw")
                        )
                    {
                        // The lowercased type name serves as the feature key, so NEW_ANALYSIS is
                        // checked as "new_analysis".
                        if (!VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable(this.SelectedModule.Type.ToString().ToLowerInvariant()))
                        {
                            // The dialog runs later on the UI thread, so the setter returns with
                            // the refused module still stored and without notifying. After a 100
                            // ms pause and the dialog, the earlier module is restored.
                            Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                await Task.Delay(100);
                                await DialogService.ShowLicenceUpgradeMessage();
                                selectedModule = origValue;
                                // A null name tells bindings that every property may have changed,
                                // which also updates CurrentView.
                                OnPropertyChanged(null);
                            }, DispatcherPriority.Send);
                            return;
                        }
                    }
                    // Notifies all properties at once, so CurrentView follows the new selection.
                    this.OnPropertyChanged(null);
                }
            }
        }

        /// <summary>
        /// Null when nothing is selected; reading it goes through the SelectedModule getter.
        /// </summary>
        public string CurrentView => this.SelectedModule?.ViewName;

        #region LicenceBox

        /// <summary>
        /// Remaining licence days as text, or the free-edition label once expired; stays null when
        /// no payload file exists.
        /// </summary>
        private string licenceDuration;
        public string LicenceDuration
        {
            get { return this.licenceDuration; }
            set
            {
                this.licenceDuration = value;
                this.OnPropertyChanged("LicenceDuration");
            }
        }

        /// <summary>
        /// Set only in the constructor and raises no change notification.
        /// </summary>
        public bool IsLicenceExpired { get; set; }

        #endregion


        /// <summary>
        /// Opens the vikon.
        /// </summary>
        /// <param name="selectedModule">The selected module.</param>
        public void OpenVikon(ModuleViewModel selectedModule)
        {
            // The module list is needed because the replacement selection is looked up in it.
            if (selectedModule != null && lista2 != null)
            {
                if (VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable("projects"))
                {
                    // Changing the selection first means the main window shows Projects or the
                    // trainings entry when it comes back, instead of the Vikon entry.
                    this.SelectedModule = lista2.FirstOrDefault(a => a.ViewName == "Projects");
                }
                else
                {
                    this.SelectedModule = lista2.FirstOrDefault(a => a.ViewName == "CoachBoardProjects");
                }

                NavigationService.HideWindow(typeof(WndMainViewModel));

                // The Vikon window gets the FFmpeg executable path and a log file named
                // vikon_log.txt in the app data directory.
                var args = new Dictionary<string, string>
                {
                    { "FFmpegExePath", Resources.GetFFmpegPath() },
                    { "LogPath", Path.Join(Resources.GetDataDirectory(), "vikon_log.txt") },
                };
                Logger?.LogInfo("OpenVikon");
                Logger?.LogToRemote("OpenVikon", "");
                NavigationService.OpenWndVikon(args);
                NavigationService.RefreshView();
            }
        }

        public MainViewModel()
        {
            ShowLicenceInfoCommand = new RelayCommand(() =>
            {
                NavigationService.HideWindow(typeof(WndMainViewModel));
                NavigationService.OpenWndLicenceActivation(new WndLicenceActivationViewModel());
            }, null);
            setModuleList();
            // A default module is chosen only when the current window is the main window showing
            // its "Main" view; Projects is preferred when that feature is licensed.
            if (NavigationService.GetCurrentWindow() is WndMain wm && (wm.DataContext as WndMainViewModel).CurrentView == "Main")
            {
                if (VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable("projects"))
                {
                    this.SelectedModule = Lista2.Where(a => a.ViewName == "Projects").FirstOrDefault();
                }
                else
                {
                    this.SelectedModule = Lista2.Where(a => a.ViewName == "CoachBoardProjects").FirstOrDefault();
                }
            }

            // The language field has no initializer, so a new instance always loads its list here.
            if (AvailableCultures == null)
            {
                LoadLanguageList();
                this.OnPropertyChanged("AvailableCultures");
                this.OnPropertyChanged("SelectedLanguage");
            }
            if (VideoAnalyserApplication.UserBaseManager.CheckIfPayloadFileExists())
            {
                if (VideoAnalyserApplication.UserBaseManager.IsLicenceExpired)
                {
                    LicenceDuration = Labels.GetLabel("VideoAnalyzerFreeEdition_DurationText");
                    IsLicenceExpired = true;
                    // Returning leaves the free-edition text in place of a day count.
                    return;
                }

                // Whole days left, truncated: an end time 10 days and 20 hours ahead gives 10.83
                // days and shows "10".
                var duration = VideoAnalyserApplication.UserBaseManager.LicenceEndTime.Subtract(DateTime.Now);
                LicenceDuration = Math.Truncate(duration.TotalDays).ToString();
                IsLicenceExpired = false;
            }
        }

        private void setModuleList()
        {
            // Entries built with a delegate are tied to a licence feature check; Trainings,
            // Autocam and App Settings get none. "Projects" and "CoachBoardProjects" are the keys
            // the selection logic searches for. The Vikon entry has no ViewName because it opens
            // its own window.
            Lista2 =
            [
                new(() => VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable("new_analysis") 
                    || VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable("only_draw")) 
                    { Title = Labels.GetLabel("MainWindow_Label_NewAnalysis"), Type = ViewType.NEW_ANALYSIS, ViewName = "NewAnalysis" },

                new(() => VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable("projects")) 
                    { Title = Labels.GetLabel("MainWindow_Label_Projects"), Type = ViewType.PROJECTS, ViewName = "Projects" },

                new() { Title = Labels.GetLabel("MainWindow_Label_Trainings"), Type = ViewType.COACHBOARD_PROJECTS, ViewName = "CoachBoardProjects" },

                new(() => VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable("actions_and_players")) 
                    { Title = Labels.GetLabel("MainWindow_Label_Settings"), Type = ViewType.ACTIONS_AND_PLAYERS, ViewName = "Configurations" },

                new(() => VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable("vikon")) 
                    { Title = Labels.GetLabel("MainWindow_Label_Vikon"), Type = ViewType.VIKON },

                new() { Title = Labels.GetLabel("MainWindow_Label_Autocam"), Type = ViewType.AUTOCAM, ViewName = "Autocam" },

                new() { Title = Labels.GetLabel("MainWindow_Label_AppSettings"), Type = ViewType.SETTINGS , ViewName = "Settings"},
            ];
        }

        #region Language

        private List<ApplicationLanguage> languages;
        public List<ApplicationLanguage> AvailableCultures
        {
            get { return this.languages; }
            set
            {
                this.languages = value;
                OnPropertyChanged("AvailableCultures");
            }
        }

        private ApplicationLanguage selectedLanguage;
        public ApplicationLanguage SelectedLanguage
        {
            get { return this.selectedLanguage; }
            set
            {
                // A null value is ignored but still raises the notification.
                if (value != null)
                {
                    this.selectedLanguage = value;
                    // Only a code that differs from the stored CurrentLanguageCode is saved,
                    // applied to Labels and followed by a view refresh.
                    if (value.Culture.Name != AppSettings.Get("CurrentLanguageCode"))
                    {
                        AppSettings.Set("CurrentLanguageCode", value.Culture.Name);
                        Localization.Labels.SetLanguageCode(value.Culture.Name);
                        NavigationService.RefreshView();
                    }
                }
                OnPropertyChanged("SelectedLanguage");
            }
        }

        public void LoadLanguageList()
        {
            List<ApplicationLanguage> temp = new List<ApplicationLanguage>();
            foreach (var item in VideoAnalyserApplication.GetAvailableLocales())
            {
                var lang = new ApplicationLanguage();
                lang.Culture = new CultureInfo(item);
                // Names come from the parent culture in its own language, title-cased: "es-ES" has
                // parent "es" with native name "español", shown as "Español".
                lang.DisplayName = lang.Culture.TextInfo.ToTitleCase(lang.Culture.Parent.NativeName);
                temp.Add(lang);
            }
            AvailableCultures = temp;
            // The field is set directly so loading skips the setter's save and refresh. It stays
            // null when no locale matches the active label language, and the first match wins if
            // several do.
            selectedLanguage = AvailableCultures
                .Where(a => a.Culture.Name == Localization.Labels.GetLanguageCode())
                .FirstOrDefault();
        }

        #endregion

        public override void Refresh()
        {
            // Rebuilding the list creates new objects, so SelectedLanguage is announced again for
            // the picker to match the new instance.
            LoadLanguageList();
            this.OnPropertyChanged("SelectedLanguage");
        }

        public override void OnNavigatedTo(object? parameters = null)
        {
            // Arriving on the main view resets the selection unless Trainings is open, choosing
            // Projects when licensed and CoachBoardProjects otherwise.
            if (SelectedModule?.Type != ViewType.COACHBOARD_PROJECTS)
            {
                var targetViewName = VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable("projects")
                    ? "Projects" : "CoachBoardProjects";

                // Assigning only when the target differs avoids running the setter and its
                // notifications for a selection already in place.
                if (SelectedModule?.ViewName != targetViewName)
                    SelectedModule = Lista2.FirstOrDefault(a => a.ViewName == targetViewName);
            }
            NavigationService.RefreshView();
        }

        /// <summary>
        /// Leaving the view keeps the selection and language list as they are.
        /// </summary>
        public override void OnNavigatedFrom()
        {
        }
    }

}

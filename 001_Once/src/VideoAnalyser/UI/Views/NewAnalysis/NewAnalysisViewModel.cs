/*
 * Holds the state of the New Analysis form and supplies the commands that act on it. The
 * constructor wires the create, import, file-pick and source-toggle commands, and loads the action
 * configurations with the preferred one moved first and selected. It lists the analysis
 * repositories when there is more than one and picks the analysis type from the licence and
 * settings. Setters raise notices for derived properties such as IsFilepathTextboxEnabled.
 * CreateAnalysisCommand uses ShouldConvertToTelestrator and CreateOnlyDrawAnalysisModel to hand
 * short videos to a draw-only analysis.
 */
using Nornevia;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.LiveAnalysis;
using Once.VideoAnalyser.UI.Views.NewAnalysis.Commands;
using Once.VideoAnalyser.UI.Views.NewOnlyDrawAnalysis;
using Once.VideoAnalyser.UI.Views.Settings;
using StorageInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia.Media;
using Avalonia.Threading;

namespace Once.VideoAnalyser.UI.Views.NewAnalysis
{
    public class NewAnalysisViewModel : ViewModelBase
    {
        private bool isLoadingAnalysis;
        private string analysisName;
        private bool isValidAnalysisName;
        private string videoFilepath;
        private bool isValidVideoFilepath;
        private string importAnalysisFilepath;
        private DBActionConfiguration selectedActionConfiguration;
        private List<DBActionConfiguration> actionConfigurations;
        private List<AnalysisRepository> cloudAnalysisRepositories;
        private AnalysisRepository selectedCloudAnalysisRepository;
        private bool isFilepathFromComputer;
        private bool isFilepathFromUrl;
        private bool isLiveAnalysis;
        private bool isAnalysis;

        public Command CreateAnalysisCommand { get; set; }

        public Command ImportAnalysisCommand { get; set; }

        public Command SetVideoFilepathCommand { get; set; }

        public Command ToggleFilepathSourceCommand { get; set; }
        public Command ResumeAnalysisCommand { get; set; }

        public bool IsLoadingAnalysis
        {
            get => this.isLoadingAnalysis;
            set
            {
                if (this.isLoadingAnalysis != value)
                {
                    this.isLoadingAnalysis = value;
                    this.OnPropertyChanged("IsLoadingAnalysis");
                }
            }
        }

        public string AnalysisName
        {
            get => this.analysisName;
            set
            {
                this.analysisName = value;
                this.OnPropertyChanged("AnalysisName");
            }
        }

        public bool IsValidAnalysisName
        {
            get => this.isValidAnalysisName;
            set
            {
                this.isValidAnalysisName = value;
                this.OnPropertyChanged("IsValidAnalysisName");
            }
        }

        public string VideoFilepath
        {
            get => this.videoFilepath;
            set => SetProperty(ref videoFilepath, value);
        }

        public bool IsValidVideoFilepath
        {
            get => this.isValidVideoFilepath;
            // IsFilepathTextboxEnabled depends on this flag, so its notice is raised here as well.
            set
            {
                this.isValidVideoFilepath = value;
                this.OnPropertyChanged("IsValidVideoFilepath");
                OnPropertyChanged("IsFilepathTextboxEnabled");
            }
        }

        public string ImportAnalysisFilepath
        {
            get => this.importAnalysisFilepath;
            set => SetProperty(ref this.importAnalysisFilepath, value);
        }

        public DBActionConfiguration SelectedActionConfiguration
        {
            get => this.selectedActionConfiguration;
            set => SetProperty(ref this.selectedActionConfiguration, value);
        }

        public List<DBActionConfiguration> ActionConfigurations
        {
            get => this.actionConfigurations;
            set => SetProperty(ref this.actionConfigurations, value);
        }

        public List<AnalysisRepository> CloudAnalysisRepositories
        {
            get => this.cloudAnalysisRepositories;
            set => SetProperty(ref this.cloudAnalysisRepositories, value);
        }

        public AnalysisRepository SelectedCloudAnalysisRepository
        {
            get => this.selectedCloudAnalysisRepository;
            set => SetProperty(ref this.selectedCloudAnalysisRepository, value);
        }

        /// <summary>
        /// The watermark, icon and textbox state all derive from this flag, so each one gets a
        /// notice when it changes.
        /// </summary>
        public bool IsFilepathFromComputer
        {
            get => this.isFilepathFromComputer;
            set
            {
                if (isFilepathFromComputer != value)
                {
                    isFilepathFromComputer = value;
                    OnPropertyChanged("IsFilepathFromComputer");
                    OnPropertyChanged("IsFilepathTextboxEnabled");
                    OnPropertyChanged("AnalysisFileOrLinkWatermark");
                    OnPropertyChanged("AnalysisFileOrLinkIconKey");
                }
            }
        }

        public bool IsFilepathFromUrl
        {
            get => this.isFilepathFromUrl;
            set
            {
                if (isFilepathFromUrl != value)
                {
                    isFilepathFromUrl = value;
                    OnPropertyChanged("IsFilepathFromUrl");
                    OnPropertyChanged("IsFilepathTextboxEnabled");
                }
            }
        }

        public bool IsLiveAnalysis
        {
            get => this.isLiveAnalysis;
            set
            {
                if (isLiveAnalysis != value)
                {
                    isLiveAnalysis = value;
                    OnPropertyChanged("IsLiveAnalysis");
                }
            }
        }

        public bool IsAnalysis
        {
            get => this.isAnalysis;
            set
            {
                if (isAnalysis != value)
                {
                    isAnalysis = value;
                    OnPropertyChanged("IsAnalysis");
                }
            }
        }

        /// <summary>
        /// True only when more than one analysis repository exists; with one there is no choice to
        /// offer.
        /// </summary>
        public static bool IsCloudReposAvailable =>
            VideoAnalyserApplication.AnalysisRepos.Count() > 1;

        /// <summary>
        /// Every source other than the file system, URL and camera alike, shows the link
        /// placeholder.
        /// </summary>
        public string AnalysisFileOrLinkWatermark
        {
            get
            {
                if (!IsFilepathFromComputer)
                {
                    return Labels.GetLabel("NewAnalysisDialog_Placeholder_InputVideoLink");
                }

                return Labels.GetLabel(
                    "NewAnalysisDialog_Placeholder_InputVideoFilepath");
            }
        }

        
        public IImage AnalysisFileOrLinkIconKey
        {
            get
            {
                if (!IsFilepathFromComputer)
                {
                    return StringToIImageResolver.Resolve("LinkIcon|OnceColor-GreyLight");
                }

                return StringToIImageResolver.Resolve("FolderIcon|OnceColor-GreyLight");
            }
        }

        /// <summary>
        /// String.Contains is case-sensitive here, so only the exact text "Telestrator" in the
        /// licence product name disables analysis.
        /// </summary>
        public bool IsAnalysisAvailableInProduct =>
            !VideoAnalyserApplication.UserBaseManager.LicenceProductName.Contains("Telestrator");

        /// <summary>
        /// ToggleFilepathSourceCommand checks this before allowing the camera source.
        /// </summary>
        public bool IsLiveAvailableInProduct =>
            FeatureGate.Licensed("new_liveanalysis");

        public NewAnalysisViewModel()
        {
            this.CreateAnalysisCommand = new CreateAnalysisCommand(this);
            this.ImportAnalysisCommand = new ImportAnalysisCommand(this);
            this.SetVideoFilepathCommand = new SetVideoFilepathCommand(this);
            this.ToggleFilepathSourceCommand = new ToggleFilepathSourceCommand(this);

            ActionConfigurations = new List<DBActionConfiguration>();
            cloudAnalysisRepositories = new List<AnalysisRepository>();

            IsValidAnalysisName = true;
            IsValidVideoFilepath = true;

            // The form starts in file system mode, which is the only mode in which
            // SetVideoFilepathCommand can execute.
            IsFilepathFromComputer = true;
            IsFilepathFromUrl = false;

            // Sorting before the copy lets First() select the preferred configuration. With none,
            // SelectedActionConfiguration stays null and CreateAnalysisCommand refuses to create.
            var actionConfigurations = VideoAnalyserApplication.ActionConfigRepo.GetAll().ToList();
            if (actionConfigurations.Count != 0)
            {
                SortConfigurations(actionConfigurations);

                ActionConfigurations.AddRange(actionConfigurations.ToList());
                SelectedActionConfiguration = ActionConfigurations.First();
            }

            // The repository list stays empty unless there are at least two repositories, but the
            // current repository is selected either way.
            if (VideoAnalyserApplication.AnalysisRepos.Count > 1)
            {
                CloudAnalysisRepositories.AddRange(
                    VideoAnalyserApplication.AnalysisRepos);
            }

            SelectedCloudAnalysisRepository =
                VideoAnalyserApplication.AnalysisRepo;

            SetAnalysisType();
        }

        /// <summary>
        /// Unlicensed products force IsAnalysis to false. Otherwise an unset DefaultAnalysisType
        /// gives true, and any other value gives true only if it equals "Analyser" exactly, so
        /// "analyser" gives false.
        /// </summary>
        private void SetAnalysisType()
        {
            if (!IsAnalysisAvailableInProduct)
            {
                IsAnalysis = false;
                return;
            }

            var defaultAnalysisType = AppSettings.Get("DefaultAnalysisType");

            if (string.IsNullOrEmpty(defaultAnalysisType))
            {
                IsAnalysis = true;
                return;
            }

            IsAnalysis = defaultAnalysisType == "Analyser";
        }

        /// <summary>
        /// Enabled only in URL mode while the video path is marked valid.
        /// </summary>
        public bool IsFilepathTextboxEnabled => IsFilepathFromUrl && IsValidVideoFilepath;

        /// <summary>
        /// Empty paths, YouTube links and a set DontShowSwitchToTelestratorDialog setting all
        /// return false without reading the video. Otherwise the duration is read, and only a
        /// nonzero value below 300 opens the dialog, whose answer is returned.
        /// </summary>
        public async Task<bool> ShouldConvertToTelestrator()
        {
            if (string.IsNullOrEmpty(VideoFilepath))
            {
                return false;
            }

            var regex = new Regex("(youtube\\.com|youtu\\.be)",
                RegexOptions.IgnoreCase);
            // The pattern matches anywhere in the path and ignores case, so any path containing
            // youtube.com or youtu.be is skipped.
            if (regex.IsMatch(VideoFilepath))
            {
                Logger.LogInfo("skipping ShouldConvertToTelestrator for YouTube links");
                return false;
            }

            // Compared with "True" ignoring case, so a stored "true" also suppresses the dialog.
            if (bool.TrueString.Equals(
                    AppSettings.Get("DontShowSwitchToTelestratorDialog"),
                    StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            var duration = FrameReader.GetDuration(VideoFilepath, Logger.LogInfo,
                new Dictionary<string, string>
                {
                    { "protocol_whitelist", "file,crypto,data,http,https,tcp,tls" }
                });

            // A zero duration returns false, so the dialog is never shown for it.
            if (duration == 0)
            {
                return false;
            }

            if (duration < 300)
            {
                // The dialog is shown through the application dialog service and its result
                // awaited; the dialog is closed before the answer is returned.
                var dialog = new CovertToTelestratorDialog(duration);

                VideoAnalyserApplication.DialogService.ShowDialog(dialog);

                var result = await dialog.ShowResultAsync();

                VideoAnalyserApplication.DialogService.CloseDialog();

                return result;
            }

            return false;
        }

        /// <summary>
        /// Copies the repositories, import path, video path, name, name validity and source flags;
        /// the selected action configuration is not passed on.
        /// </summary>
        public NewOnlyDrawAnalysisViewModel CreateOnlyDrawAnalysisModel()
        {
            return new NewOnlyDrawAnalysisViewModel()
            {
                CloudAnalysisRepositories = CloudAnalysisRepositories,
                SelectedCloudAnalysisRepository = SelectedCloudAnalysisRepository,
                ImportAnalysisFilepath = ImportAnalysisFilepath,
                VideoFilepath = VideoFilepath,
                AnalysisName = AnalysisName,
                IsValidAnalysisName = IsValidAnalysisName,
                IsFilepathFromComputer = IsFilepathFromComputer,
                IsFilepathFromUrl = IsFilepathFromUrl
            };
        }

        /// <summary>
        /// Moves the preferred configuration to index 0 in place. First choice is the
        /// DefaultActionConfigurationId setting, then a configuration named after the localized
        /// label "Sport" plus DefaultSportType, then the localized "SportFootball" label. For
        /// example, with no default id and DefaultSportType "Hockey", it looks for
        /// Labels.GetLabel("SportHockey") and falls back to football if nothing matches. If nothing
        /// matches at all, the order is unchanged.
        /// </summary>
        private void SortConfigurations(List<DBActionConfiguration> f)
        {
            var defaultSport = AppSettings.Get("DefaultSportType");
            var defaultTemplateId = AppSettings.Get("DefaultActionConfigurationId");

            DBActionConfiguration firstTemplate = null;

            if (!string.IsNullOrEmpty(defaultTemplateId))
            {
                firstTemplate = f.Find(x => x.Id == defaultTemplateId);
            }
            if (firstTemplate == null)
            {
                if (!string.IsNullOrEmpty(defaultSport) && f.Exists(x =>
                        x.Name == Labels.GetLabel($"Sport{defaultSport}")))
                {
                    firstTemplate = f.Find(x =>
                        x.Name == Labels.GetLabel($"Sport{defaultSport}"));
                }
                else
                {
                    firstTemplate = f.Find(x => x.Name == Labels.GetLabel("SportFootball"));
                }
            }

            if (firstTemplate != null)
            {
                // Removing and then inserting keeps the other configurations in their original
                // relative order.
                f.Remove(firstTemplate);
                f.Insert(0, firstTemplate);
            }
        }
    }
}

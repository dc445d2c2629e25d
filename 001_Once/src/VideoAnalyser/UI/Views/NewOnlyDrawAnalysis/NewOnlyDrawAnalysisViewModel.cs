/*
 * Holds the state of the form that creates a drawing analysis: name, video source and path,
 * optional import file and target repository. It also holds validity flags that
 * CreateAnalysisCommand sets. The four commands each receive this instance and read or write its
 * properties directly. Computed properties such as the watermark, icon and
 * IsFilepathTextboxEnabled have no storage, so the setters they depend on raise change
 * notifications for them.
 */
using System.Collections.Generic;
using Avalonia.Threading;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Views.NewOnlyDrawAnalysis.Commands;
using Once.VideoAnalyser.UI.Views.NewLiveAnalysis.Commands;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Views.LiveAnalysis;
using Once.VideoAnalyser.UI.Views.Settings;
using Once.VideoAnalyser.VideoManager;
using Avalonia.Media;

namespace Once.VideoAnalyser.UI.Views.NewOnlyDrawAnalysis
{
    public class NewOnlyDrawAnalysisViewModel : ViewModelBase
    {
        private bool isLoadingAnalysis;
        private string _analysisName;
        private bool _isValidAnalysisName;

        private string videoFilepath;
        private bool _isValidVideoFilepath;
        private bool isFilepathFromComputer;
        private bool isFilepathFromUrl;

        /// <summary>
        /// Filled only when several repositories exist; the selection is where
        /// CreateAnalysisCommand saves.
        /// </summary>
        private List<AnalysisRepository> cloudAnalysisRepositories;
        private AnalysisRepository selectedCloudAnalysisRepository;

        /// <summary>
        /// Set by ImportAnalysisCommand; a null or empty value makes CreateAnalysisCommand build a
        /// fresh analysis instead of importing.
        /// </summary>
        private string _importAnalysisFilepath;

        public Command CreateAnalysisCommand { get; set; }
        public Command ImportAnalysisCommand { get; set; }
        public Command SetVideoFilepathCommand { get; set; }
        public Command ToggleFilepathSourceCommand { get; set; }

        public bool IsLoadingAnalysis { get => isLoadingAnalysis; set { if (isLoadingAnalysis != value) { isLoadingAnalysis = value; OnPropertyChanged("IsLoadingAnalysis"); } } }

        /// <summary>
        /// Unlike IsLoadingAnalysis and the source flags, these setters notify on every assignment,
        /// even when the value is unchanged.
        /// </summary>
        public string AnalysisName { get => _analysisName; set { _analysisName = value; OnPropertyChanged("AnalysisName"); } }
        public bool IsValidAnalysisName { get => _isValidAnalysisName; set { _isValidAnalysisName = value; OnPropertyChanged("IsValidAnalysisName"); } }

        public string VideoFilepath { get => videoFilepath; set { videoFilepath = value; OnPropertyChanged("VideoFilepath"); } }
        public bool IsValidVideoFilepath { get => _isValidVideoFilepath; set { _isValidVideoFilepath = value; OnPropertyChanged("IsValidVideoFilepath"); OnPropertyChanged("IsFilepathTextboxEnabled"); } }
        /// <summary>
        /// Placeholder text and icon follow IsFilepathFromComputer, whose setter raises changes for
        /// both; labels are looked up on every read.
        /// </summary>
        public string AnalysisFileOrLinkWatermark => IsFilepathFromComputer ? Labels.GetLabel("NewOnlyDrawAnalysisView_TextBox_InputVideoFilepath") : Labels.GetLabel("NewAnalysisDialog_Placeholder_InputVideoLink");
        public IImage AnalysisFileOrLinkIconKey => IsFilepathFromComputer ? StringToIImageResolver.Resolve("FolderIcon|OnceColor-GreyLight") : StringToIImageResolver.Resolve("LinkIcon|OnceColor-GreyLight");
        public bool IsFilepathFromComputer { get => isFilepathFromComputer; set { if (isFilepathFromComputer != value) { isFilepathFromComputer = value; OnPropertyChanged("IsFilepathFromComputer");  OnPropertyChanged("IsFilepathTextboxEnabled"); OnPropertyChanged("AnalysisFileOrLinkWatermark"); OnPropertyChanged("AnalysisFileOrLinkIconKey"); } } }
        public bool IsFilepathFromUrl { get => isFilepathFromUrl; set { if (isFilepathFromUrl != value) { isFilepathFromUrl = value; OnPropertyChanged("IsFilepathFromUrl"); OnPropertyChanged("IsFilepathTextboxEnabled"); } } }

        public string ImportAnalysisFilepath { get => _importAnalysisFilepath; set { _importAnalysisFilepath = value; OnPropertyChanged("ImportAnalysisFilepath"); } }

        /// <summary>
        /// True only in URL mode with a valid path; for example, a failed validation in URL mode
        /// disables it.
        /// </summary>
        public bool IsFilepathTextboxEnabled { get => IsFilepathFromUrl && IsValidVideoFilepath; }

        public List<AnalysisRepository> CloudAnalysisRepositories { get => cloudAnalysisRepositories; set => SetProperty(ref cloudAnalysisRepositories, value); }

        public AnalysisRepository SelectedCloudAnalysisRepository { get => selectedCloudAnalysisRepository; set => SetProperty(ref selectedCloudAnalysisRepository, value); }

        /// <summary>
        /// More than one repository counts as cloud repositories being available.
        /// </summary>
        public static bool IsCloudReposAvailable { get => VideoAnalyserApplication.AnalysisRepos.Count > 1; }

        public NewOnlyDrawAnalysisViewModel() 
        {
            CreateAnalysisCommand = new Commands.CreateAnalysisCommand(this);
            ImportAnalysisCommand = new Commands.ImportAnalysisCommand(this);
            SetVideoFilepathCommand = new Commands.SetVideoFilepathCommand(this);
            ToggleFilepathSourceCommand = new Commands.ToggleFilepathSourceCommand(this);

            // Created before the conditional AddRange below, so the list is never null even when
            // it stays empty.
            cloudAnalysisRepositories = new List<AnalysisRepository>();

            // Computer mode is the default. Because of the setters' change checks, setting
            // IsFilepathFromComputer from false raises its notifications, while setting
            // IsFilepathFromUrl to false raises nothing.
            IsFilepathFromComputer = true;
            IsFilepathFromUrl = false;

            // Validity starts true, so no field shows an error until the first create attempt.
            IsValidAnalysisName = true;
            IsValidVideoFilepath = true;

            // Same test as IsCloudReposAvailable; with a single repository the list stays empty.
            if (VideoAnalyserApplication.AnalysisRepos.Count > 1)
            {
                CloudAnalysisRepositories.AddRange(VideoAnalyserApplication.AnalysisRepos);
            }
            // The selection defaults to the application's current repository whether or not the
            // list was filled.
            SelectedCloudAnalysisRepository = VideoAnalyserApplication.AnalysisRepo;
        }
    }
}

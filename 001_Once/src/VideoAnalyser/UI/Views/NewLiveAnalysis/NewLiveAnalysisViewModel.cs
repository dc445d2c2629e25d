/*
 * View model for a dialog that sets up a live analysis. It gathers a name, an input source (a
 * capture device, a fake source, a stream link or a stream description file), an output file path,
 * an action configuration, a repository, an audio device and an output bitrate, and exposes a
 * validity flag for most of them. The constructor loads configurations and repositories
 * synchronously, then lists video and audio devices on a background task and assigns those lists
 * on the UI thread. A choice made through ComboboxControlInput flows into Input, which either
 * starts an asynchronous probe of that device's capture modes or clears them. A shared generation
 * counter lets a later choice cancel the result of an earlier probe.
 */
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.Views;
using Once.VideoAnalyser.UI.Views.NewLiveAnalysis.Commands;
using Once.VideoAnalyser.VideoManager;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Reactive;

namespace Once.VideoAnalyser.UI.Views.NewLiveAnalysis
{
    public class NewLiveAnalysisViewModel : ViewModelBase
    {
        //Variables
        private String analysisName;
        private string input;
        private string comboboxControlInput;
        private bool isLinkTextInputVisible;
        /// <summary>
        /// Cached result of File.Exists for the current Input; null means not yet checked, and the
        /// Input setter resets it so the next read hits the disk again.
        /// </summary>
        private bool? streamDescriptionFileExists;
        private string videoFilepath;
        private DBActionConfiguration selectedActionConfiguration;
        private List<DBActionConfiguration> actionConfigurations;
        private List<AnalysisRepository> cloudAnalysisRepositories;
        private AnalysisRepository selectedCloudAnalysisRepository;
        private List<string> videoCaptureDevices;
        private string selectedVideoCaptureDevice;
        private List<string> audioCaptureDevices;
        private string selectedAudioCaptureDevice;
        private List<CaptureMode> inputVideoCaptureDeviceCapabilities;
        private CaptureMode selectedInputVideoCaptureDeviceCapability;
        private List<string> outputVideoBitrates;
        private string streamToLink;
        private string selectedOutputVideoBitrate;
        /// <summary>
        /// These entries are appended to the device lists; Input compares against them to tell a
        /// real device from a pseudo-source.
        /// </summary>
        public const string AUDIO_NONE = "Audio: None";
        public const string FAKE_CAPTURE = "Fake (no video input)";
        public const string LINK_CAPTURE = "Live stream link";
        public const string STREAM_DESCRIPTION_FILE = "Stream description file";
        /// <summary>
        /// Used both for device enumeration in the constructor and for per-device capability
        /// probing.
        /// </summary>
        private readonly VideoExportManager videoExportManager = new VideoExportManager();
        // Disambiguates rapid Input choices: a slow probe for one
        // device must not overwrite the mode list of a later choice.
        private int probeGeneration;
        //Commands
        public Command CreateAnalysisCommand { get; set; }
        public Command SetVideoFilepathCommand { get; set; }
        public Command SetStreamDescriptionFilepathCommand { get; set; }

        //Properties
        public String AnalysisName
        {
            get => analysisName;
            set => SetProperty(ref analysisName, value);
        }
        /// <summary>
        /// Like the other validity flags, this reports valid until ShouldValidate is set, so a
        /// fresh form shows no errors.
        /// </summary>
        public bool IsValidAnalysisName
        {
            get
            {
                if (!ShouldValidate) return true;
                return !string.IsNullOrEmpty(AnalysisName);
            }
        }
        public string Input
        {
            get => input;
            set
            {
                SetProperty(ref input, value);
                // Without this reset, IsInputValid would keep reporting the existence of the
                // previously chosen file.
                streamDescriptionFileExists = null;
                // A probe runs only for a name found in the enumerated device list while file mode
                // is off. Before background enumeration finishes, VideoCaptureDevices is null, so
                // an early choice falls to the else branch.
                if (
                    !IsStreamDescriptionFileInputVisible &&
                    value != FAKE_CAPTURE &&
                    value != LINK_CAPTURE &&
                    value != STREAM_DESCRIPTION_FILE
                    && VideoCaptureDevices != null && VideoCaptureDevices.Contains(value))
                {
                    SelectedVideoCaptureDevice = value;
                    RefreshInputVideoDeviceCapabilityList(input);
                }
                else 
                {
                    // Bumping the counter makes any probe still in flight stale. Example: a probe
                    // for device A holds generation 1, the user then picks the fake source and the
                    // counter becomes 2; when A's probe returns, 1 != 2 and its modes are dropped.
                    Interlocked.Increment(ref probeGeneration);
                    SelectedVideoCaptureDevice = null;
                    InputVideoCaptureDeviceCapabilities = new List<CaptureMode>();
                    SelectedInputVideoCaptureDeviceCapability = null;
                }
                Validate();
            }
        }

        public string ComboboxControlInput
        {
            get => comboboxControlInput;
            set
            {
                // IsLinkTextInputVisible has a plain setter with no notification, so the change is
                // raised by hand on the next line.
                IsLinkTextInputVisible = (value == LINK_CAPTURE);
                OnPropertyChanged(nameof(IsLinkTextInputVisible));
                // The field must be stored before IsStreamDescriptionFileInputVisible is raised
                // and before Input is assigned, because both that getter and the Input setter read
                // it.
                comboboxControlInput = value;
                OnPropertyChanged(nameof(IsStreamDescriptionFileInputVisible));
                // In link and file modes the combobox text is not itself the input. Input is
                // cleared to "" and filled in later by the file dialog; "" is not a device, so the
                // device selection and modes are cleared too.
                if (value == LINK_CAPTURE || value == STREAM_DESCRIPTION_FILE)
                {
                    Input = "";
                }
                else
                {
                    Input = value;
                }
            }
        }

        public bool IsStreamDescriptionFileInputVisible
        {
            get => ComboboxControlInput == STREAM_DESCRIPTION_FILE;
        }

        public bool IsLinkTextInputVisible
        {
            get => isLinkTextInputVisible;
            set => isLinkTextInputVisible = value;
        }

        /// <summary>
        /// Sets the raw Input field without triggering device-compatibility probing.
        /// </summary>
        public void SimpleSetInput(string v)
        {
            // Unlike the Input setter, it raises no change notification, does not reset the cached
            // file-existence result and does not call Validate.
            input = v;
        }
        /// <summary>
        /// Outside file mode, any non-empty Input passes. In file mode, the file must exist and
        /// must not resolve to the same path as the output video.
        /// </summary>
        public bool IsInputValid
        {
            get
            {
                if (!ShouldValidate) return true;
                if (!IsStreamDescriptionFileInputVisible)
                {
                    return !string.IsNullOrEmpty(Input);
                }

                return StreamDescriptionFileExists && !HasInputOutputPathConflict;
            }
        }

        private bool StreamDescriptionFileExists
        {
            get
            {
                if (!streamDescriptionFileExists.HasValue)
                {
                    // File.Exists returns false for a null path, so a null Input simply reads as a
                    // missing file.
                    streamDescriptionFileExists = File.Exists(Input?.Trim());
                }

                return streamDescriptionFileExists.Value;
            }
        }

        /// <summary>
        /// Checked only in file mode with both paths filled in. Comparing full paths catches a
        /// relative and an absolute spelling of the same file, which would otherwise let the output
        /// overwrite the input.
        /// </summary>
        public bool HasInputOutputPathConflict
        {
            get
            {
                if (!IsStreamDescriptionFileInputVisible ||
                    string.IsNullOrWhiteSpace(Input) ||
                    string.IsNullOrWhiteSpace(VideoFilepath))
                {
                    return false;
                }

                try
                {
                    var inputPath = Path.GetFullPath(Input.Trim());
                    var outputPath = Path.GetFullPath(VideoFilepath);
                    // Windows and macOS file systems are usually case-insensitive, so "Clip.json"
                    // and "clip.json" count as the same file there; elsewhere the case must match.
                    var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal;
                    return string.Equals(inputPath, outputPath, comparison);
                }
                catch (Exception ex) when (ex is ArgumentException ||
                                           ex is NotSupportedException ||
                                           ex is PathTooLongException)
                {
                    // A path that cannot be resolved is reported as no conflict; IsInputValid
                    // still fails in that case if File.Exists does not find the file.
                    return false;
                }
            }
        }

        public String VideoFilepath
        {
            get => videoFilepath;
            set
            {
                SetProperty(ref videoFilepath, value);
                // The output path feeds HasInputOutputPathConflict, which IsInputValid also reads,
                // so every flag is re-raised rather than only this property's own flag.
                Validate();
            }
        }
        public bool IsValidVideoFilepath
        {
            get => !ShouldValidate || (!string.IsNullOrEmpty(VideoFilepath) &&
                                       !HasInputOutputPathConflict);
        }
        public DBActionConfiguration SelectedActionConfiguration
        {
            get => selectedActionConfiguration;
            set
            {
                SetProperty(ref selectedActionConfiguration, value);
            }
        }

        public List<DBActionConfiguration> ActionConfigurations
        {
            get => actionConfigurations;
            set
            {
                SetProperty(ref actionConfigurations, value);
            }

        }
        public List<AnalysisRepository> CloudAnalysisRepositories
        {
            get => cloudAnalysisRepositories;
            set => SetProperty(ref cloudAnalysisRepositories, value);
        }

        public AnalysisRepository SelectedCloudAnalysisRepository
        {
            get => selectedCloudAnalysisRepository;
            set => SetProperty(ref selectedCloudAnalysisRepository, value);
        }

        public List<string> VideoCaptureDevices
        {
            get { return videoCaptureDevices; }
            set { SetProperty(ref videoCaptureDevices, value); }
        }
        public string SelectedVideoCaptureDevice
        {
            get => selectedVideoCaptureDevice;
            set
            {
                SetProperty(ref selectedVideoCaptureDevice, value);
                Validate();
                // Validate does not raise this flag, so it is raised here.
                OnPropertyChanged(nameof(IsValidVideoCaptureDevice));
            }
        }

        /// <summary>
        /// This flag ignores ShouldValidate. It is false when nothing is selected or when the
        /// selection is the fake or link entry.
        /// </summary>
        public bool IsValidVideoCaptureDevice
        {
            get => !string.IsNullOrEmpty(SelectedVideoCaptureDevice) &&
                !SelectedVideoCaptureDevice.Equals(FAKE_CAPTURE) &&
                !SelectedVideoCaptureDevice.Equals(LINK_CAPTURE);
        }

        public List<string> AudioCaptureDevices
        {
            get { return audioCaptureDevices; }
            set { SetProperty(ref audioCaptureDevices, value); }
        }
        public string SelectedAudioCaptureDevice
        {
            get => selectedAudioCaptureDevice;
            set
            {
                SetProperty(ref selectedAudioCaptureDevice, value);
                Validate();
            }
        }
        public bool IsValidAudioCaptureDevice
        {
            get
            {
                if (!ShouldValidate) return true;
                return !string.IsNullOrEmpty(SelectedAudioCaptureDevice);
            }
        }
        public List<CaptureMode> InputVideoCaptureDeviceCapabilities
        {
            get => inputVideoCaptureDeviceCapabilities;
            set
            {
                SetProperty(ref inputVideoCaptureDeviceCapabilities, value);
            }
        }
        public CaptureMode SelectedInputVideoCaptureDeviceCapability
        {
            get
            {
                return selectedInputVideoCaptureDeviceCapability;
            }
            set
            {
                SetProperty(ref selectedInputVideoCaptureDeviceCapability, value);
                Validate();
            }
        }

        public bool IsSelectedInputVideoCaptureDeviceCapability
        {
            get
            {
                if (!ShouldValidate) return true;
                return selectedInputVideoCaptureDeviceCapability is not null;
            }
        }
        public List<string> OutputVideoBitrates
        {
            get => outputVideoBitrates;
            set
            {
                SetProperty(ref outputVideoBitrates, value);
            }
        }
        public bool IsStreamAvailableInProduct
        {
            // Whether the stream option is offered depends on the license check for this feature
            // key.
            get => FeatureGate.Licensed("LiveAnalysisStream");
        }

        public string StreamToLink
        {
            get => streamToLink;
            set
            {
                // A null or blank value is ignored and the previous link is kept; otherwise the
                // link is stored trimmed.
                if (value != null && value != null && !string.IsNullOrEmpty(value.Trim()))
                {
                    SetProperty(ref streamToLink, value.Trim());
                }
            }
        }

        public string SelectedOutputVideoBitrate
        {
            get
            {
                return selectedOutputVideoBitrate;
            }
            set
            {
                SetProperty(ref selectedOutputVideoBitrate, value);
                Validate();
            }
        }
        public bool IsValidOutputVideoBitrate
        {
            get
            {
                if (!ShouldValidate) return true;
                return !string.IsNullOrEmpty(selectedOutputVideoBitrate);

            }
        }

        public Boolean ShouldValidate { get; set; }

        /// <summary>
        /// The repository picker is meaningful only with more than one repository, which matches
        /// the constructor filling CloudAnalysisRepositories only in that case.
        /// </summary>
        public bool IsCloudReposAvailable => VideoAnalyserApplication.AnalysisRepos.Count() > 1;


        /// <summary>
        /// Re-raises the validity flags so bound views re-read them after ShouldValidate or any
        /// input changes.
        /// </summary>
        public void Validate()
        {
            OnPropertyChanged(nameof(IsValidAnalysisName));
            OnPropertyChanged(nameof(IsInputValid));
            OnPropertyChanged(nameof(IsSelectedInputVideoCaptureDeviceCapability));
            OnPropertyChanged(nameof(IsValidVideoFilepath));
            OnPropertyChanged(nameof(IsValidAudioCaptureDevice));
            OnPropertyChanged(nameof(IsValidVideoFilepath));
            OnPropertyChanged(nameof(IsValidOutputVideoBitrate));
        }


        //Constructor
        public NewLiveAnalysisViewModel()
        {
            CreateAnalysisCommand = new CreateAnalysisCommand(this);
            SetVideoFilepathCommand = new SetVideoFilepathCommand(this);
            // This captured local acts as a re-entrancy guard. The command's CanExecute returns
            // its negation, so the command is disabled while the dialog is open.
            bool isBrowsingStreamDescription = false;
            SetStreamDescriptionFilepathCommand = new RelayCommand(
                (Action)(async () =>
                {
                    if (isBrowsingStreamDescription) return;

                    isBrowsingStreamDescription = true;
                    SetStreamDescriptionFilepathCommand.RaiseCanExecuteChanged();

                    try
                    {
                        // The file dialog has to run on the UI thread, and the command may be
                        // invoked from a context that is not.
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            var selectedFile = await DialogService.ShowOpenStreamDescriptionDialog("Select stream description file");
                            // The mode is checked again after the dialog closes, because the user
                            // may have switched away from file mode while it was open.
                            if (!string.IsNullOrEmpty(selectedFile) &&
                                IsStreamDescriptionFileInputVisible)
                            {
                                Input = selectedFile;
                            }
                        });
                    }
                    finally
                    {
                        // The finally block re-enables the command even if the dialog throws.
                        isBrowsingStreamDescription = false;
                        SetStreamDescriptionFilepathCommand.RaiseCanExecuteChanged();
                    }
                }),
                (Func<bool>)(() => !isBrowsingStreamDescription));

            ActionConfigurations = new List<DBActionConfiguration>();
            // The configurations are sorted first, so the preferred one lands at index 0 and
            // becomes the initial selection.
            var configs = VideoAnalyserApplication.ActionConfigRepo.GetAll().ToList();
            if (configs.Any())
            {
                SortConfigurations(configs);
                ActionConfigurations.AddRange(configs.ToList());
                SelectedActionConfiguration = ActionConfigurations.First();
            }

            // The field is assigned directly, with no notification, and is left empty when there
            // is only one repository.
            cloudAnalysisRepositories = new List<AnalysisRepository>();
            var repo = VideoAnalyserApplication.ActionConfigRepo;

            if(VideoAnalyserApplication.AnalysisRepos.Count > 1) {
                CloudAnalysisRepositories.AddRange(VideoAnalyserApplication.AnalysisRepos);
            }
            // This requires AnalysisRepos to hold at least one entry; the first one is selected
            // even when the picker list stays empty.
            SelectedCloudAnalysisRepository = VideoAnalyserApplication.AnalysisRepos[0];

            OutputVideoBitrates = new List<string>()
            {
                "1500k (recommended for SD)",
                "3000k (recommended for HD)",
                "4000k (recommended for Full HD)",
                "6000k",
                "8000k",
                "10000k",
                "12000k",
                "16000k (Recommended for 4K)"
            };
            // This string must match an entry above exactly for the bound list to show it as
            // selected.
            SelectedOutputVideoBitrate = "3000k (recommended for HD)";

            // Fire-and-forget enumeration keeps the constructor from blocking. Pseudo-sources are
            // appended after the real devices, so they appear last, and the lists are assigned on
            // the UI thread because they are bound properties.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                var videoDevices = await videoExportManager.GetVideoCaptureDevices();
                videoDevices.Add(FAKE_CAPTURE);
                videoDevices.Add(LINK_CAPTURE);
                videoDevices.Add(STREAM_DESCRIPTION_FILE);
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { VideoCaptureDevices = videoDevices; });
                //Offer CAPTURE DEVICES TO USERS ALONG WITH Type of Device capture MENU ABOVE
                var audioDevices = await videoExportManager.GetAudioCaptureDevices();
                audioDevices.Add(AUDIO_NONE);
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { AudioCaptureDevices = audioDevices; });
            });
        }

        /// <summary>
        /// Picks a preferred configuration in this order: the saved configuration id, then the one
        /// whose name equals the localized label for the saved sport, then the one named after the
        /// football label. That one is moved to the front and the rest keep their order; if none
        /// matches, the list is unchanged. Example: with no saved id and sport "Hockey", the key
        /// "SportHockey" is tried, and if no name matches its label, "SportFootball" is used.
        /// </summary>
        private void SortConfigurations(List<DBActionConfiguration> configurations)
        {
            string? defaultSport = AppSettings.Get("DefaultSportType");
            string? defaultTemplateId = AppSettings.Get("DefaultActionConfigurationId");
            DBActionConfiguration? actionConfiguration = null;
            if (!string.IsNullOrEmpty(defaultTemplateId))
            {
                actionConfiguration = configurations.Find(x => x.Id == defaultTemplateId);
            }
            if (actionConfiguration == null)
            {
                if (string.IsNullOrEmpty(defaultSport) || !configurations.Exists(x => x.Name == Localization.Labels.GetLabel($"Sport{defaultSport}")))
                {
                    actionConfiguration = configurations.Find(x => x.Name == Localization.Labels.GetLabel($"SportFootball"));
                }
                else
                {
                    actionConfiguration = configurations.Find(x => x.Name == Localization.Labels.GetLabel($"Sport{defaultSport}"));
                }
            }
            if (actionConfiguration != null)
            {
                configurations.Remove(actionConfiguration);
                configurations.Insert(0, actionConfiguration);
            }
        }

        /// <summary>
        /// This method is async void, so callers do not wait for it. It bumps the generation
        /// itself, then clears the old modes so a previous device's list is not shown while the
        /// probe runs.
        /// </summary>
        private async void RefreshInputVideoDeviceCapabilityList(string deviceName)
        {
            var generation = Interlocked.Increment(ref probeGeneration);
            InputVideoCaptureDeviceCapabilities = new List<CaptureMode>();
            SelectedInputVideoCaptureDeviceCapability = null;
            var deviceCaptureCapabilities = await videoExportManager.GetVideoCaptureDeviceInfo(deviceName);
            // Only the most recent probe may publish its modes; an older one returns here without
            // touching state.
            if (generation != Volatile.Read(ref probeGeneration)) return; // superseded by a newer Input choice
            InputVideoCaptureDeviceCapabilities = deviceCaptureCapabilities;
            // The default mode comes from CaptureMode.PickDefault over the probed list, and the
            // assignment triggers Validate.
            SelectedInputVideoCaptureDeviceCapability = CaptureMode.PickDefault(deviceCaptureCapabilities);
        }
    }
}

/*
 * Backs the settings screen: licence details, language, default action configuration, analysis
 * type, hotkeys, default playlists, cloud storage slots, recent cloud links, log files and the
 * yt-dlp tool stack (Python, Deno, yt-dlp) in managed or custom mode. Most values are read from
 * AppSettings when the view model is built and written back by property setters when the user
 * changes them. Version probes run on the thread pool, and their results are applied on the UI
 * thread. A refresh generation counter and a validation token make sure only the newest probe
 * result reaches the UI. A custom path flows through CommitCustomYtDlpPath,
 * ValidateCustomYtDlpPathAsync and ApplyCustomYtDlpChange into RefreshYtDlpStackVersionsAsync.
 * Refresh re-reads licence, log and yt-dlp state when the screen is shown again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Views.Main;
using Once.VideoAnalyser.UI.Views.Settings.Commands;
using Once.VideoAnalyser.UI.Windows.LicenceActivation;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Views.Settings;
public class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Version brushes stay gray until the first RefreshYtDlpStackVersionsAsync run finishes and
    /// replaces them with green or red.
    /// </summary>
    private IBrush pythonVersionBrush = Brushes.Gray;
    private IBrush denoVersionBrush = Brushes.Gray;
    private IBrush ytdlpVersionBrush = Brushes.Gray;
    /// <summary>
    /// Kept as RelayCommand as well as exposed through RemoveYtDlpCommand, so that
    /// RaiseCanExecuteChanged can be called after IsYtDlpStackInstalled changes.
    /// </summary>
    private RelayCommand? removeYtDlpCommand;
    private bool isYtDlpStackInstalled;
    private WndLicenceActivationViewModel licenceViewModel;
    private List<ApplicationLanguage> languages;
    private ApplicationLanguage selectedLanguage;
    private List<SettingsSubcategory> generalSubcategories;
    private List<Database.db.DBActionConfiguration> actionConfigurations;
    private Database.db.DBActionConfiguration selectedActionConfiguration;
    private string selectedAnalysisType;
    private KeyBindingOptionGroup selectedPauseAndRecordKey;
    /// <summary>
    /// Re-reads the stored flag and raises the change notification without going through the
    /// IsWingmanChatShown setter, so the value is not written back to AppSettings.
    /// </summary>
    internal void RefreshWingmanChatShown()
    {
        SetProperty(ref isWingmanChatShown, AppSettings.GetWingmanChatShown(), nameof(IsWingmanChatShown));
    }

    public Command AddNewStorageInterfaceCommand { get; private set; }
    public Command DeleteStorageInterfaceCommand { get; private set; }
    public Command CopyGeneratedCloudLinkCommand { get; private set; }
    public Command RemoveYtDlpCommand { get; private set; }

    public bool IsYtDlpStackInstalled
    {
        get => isYtDlpStackInstalled;
        private set { isYtDlpStackInstalled = value; OnPropertyChanged(nameof(IsYtDlpStackInstalled)); }
    }
    /// <summary>
    /// The three version texts start as "…" and keep that placeholder until the probes in
    /// RefreshYtDlpStackVersionsAsync complete.
    /// </summary>
    public string PythonVersionText
    {
        get => pythonVersionText;
        private set { pythonVersionText = value; OnPropertyChanged(nameof(PythonVersionText)); }
    }
    public string DenoVersionText
    {
        get => denoVersionText;
        private set { denoVersionText = value; OnPropertyChanged(nameof(DenoVersionText)); }
    }
    public string YtDlpVersionText
    {
        get => ytdlpVersionText;
        private set { ytdlpVersionText = value; OnPropertyChanged(nameof(YtDlpVersionText)); }
    }
    public IBrush PythonVersionBrush
    {
        get => pythonVersionBrush;
        private set { pythonVersionBrush = value; OnPropertyChanged(nameof(PythonVersionBrush)); }
    }
    public IBrush DenoVersionBrush
    {
        get => denoVersionBrush;
        private set { denoVersionBrush = value; OnPropertyChanged(nameof(DenoVersionBrush)); }
    }
    public IBrush YtDlpVersionBrush
    {
        get => ytdlpVersionBrush;
        private set { ytdlpVersionBrush = value; OnPropertyChanged(nameof(YtDlpVersionBrush)); }
    }

    /// <summary>
    /// Probes Python, Deno and yt-dlp versions concurrently, then updates texts, brushes, the
    /// outdated warning and the installed flag on the UI thread. A null version means the component
    /// is not available, so its text becomes the not-available label and its brush red. Calls can
    /// overlap (constructor, mode change, custom path change, removal, Refresh). Each call takes a
    /// new generation number, and only the call whose number is still current when its UI step runs
    /// applies its results. For example, if calls 3 and 4 overlap and 3 finishes last, 3 sees the
    /// counter at 4 and does nothing.
    /// </summary>
    public async Task RefreshYtDlpStackVersionsAsync()
    {
        // The increment happens before any await, so a later call always gets a higher number than
        // any call still in flight.
        int gen = ++ytDlpVersionRefreshGeneration;

        // All three probes start before the first await, so they run in parallel rather than one
        // after another.
        var pyTask = Task.Run(OncePyManager.GetVersionAsync);
        var denoTask = Task.Run(DenoManager.GetVersionAsync);
        var ytdlpTask = Task.Run(YtDlpManager.GetYtDlpVersionAsync);
        string py = await pyTask;
        string deno = await denoTask;
        string ytdlp = await ytdlpTask;

        // Properties bound to the view are set inside the dispatcher call, because the probe
        // results may come back on a thread-pool thread.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A newer refresh started while this one was probing, so these results are stale and
            // are dropped.
            if (gen != ytDlpVersionRefreshGeneration)
                return;

            // Theme brushes are looked up in the application resources, with built-in colours used
            // when the resource is missing or is not a brush.
            var brushGreen = (Application.Current?.FindResource("OnceColor-Green") as IBrush) ?? Brushes.LightGreen;
            var brushRed = (Application.Current?.FindResource("OnceColor-Red") as IBrush) ?? Brushes.Red;
            var labelNA = Labels.GetLabel("SettingsView_YTDLP_NotAvailable");

            PythonVersionText = py ?? labelNA;
            PythonVersionBrush = py != null ? brushGreen : brushRed;

            DenoVersionText = deno ?? labelNA;
            DenoVersionBrush = deno != null ? brushGreen : brushRed;

            bool outdated = YtDlpManager.IsYtDlpVersionOutdated(ytdlp);
            // In custom mode the probed yt-dlp version is shown as the custom path status instead
            // of the managed version text. With an empty custom path the status is neutral grey
            // rather than red.
            if (YtDlpManager.IsCustomFlowSelected)
            {
                if (string.IsNullOrWhiteSpace(CustomYtDlpPathText))
                {
                    CustomYtDlpStatusText = labelNA;
                    CustomYtDlpStatusBrush = (Application.Current?.FindResource("OnceColor-GreyLight") as IBrush) ?? Brushes.Gray;
                }
                else
                {
                    CustomYtDlpStatusText = ytdlp ?? labelNA;
                    CustomYtDlpStatusBrush = (ytdlp == null || outdated) ? brushRed : brushGreen;
                }
            }
            else
            {
                YtDlpVersionText = ytdlp ?? labelNA;
                YtDlpVersionBrush = (ytdlp == null || outdated) ? brushRed : brushGreen;
            }
            // The warning follows the outdated check in both modes. The format string gets the
            // probed version and a fixed second argument.
            ShowYtDlpVersionWarning = outdated;
            YtDlpVersionWarningText = string.Format(
                Labels.GetLabel("SettingsView_YTDLP_VersionOutdatedWarning"),
                ytdlp,
                "2026.08.19");

            bool pythonInstalled = OncePyManager.IsPythonInstalledFast;
            bool venvInstalled = OncePyManager.IsVenvInstalledFast;
            bool ytdlpInstalled = File.Exists(OncePyManager.YtDlpScriptPath);
            bool denoInstalled = DenoManager.IsInstalledFast;
            // The stack counts as installed if any one of the four parts is present, so a partly
            // installed stack can still be removed.
            IsYtDlpStackInstalled = pythonInstalled || venvInstalled || ytdlpInstalled || denoInstalled;
            // Re-evaluates whether the remove command is enabled, since its CanExecute reads
            // IsYtDlpStackInstalled.
            removeYtDlpCommand?.RaiseCanExecuteChanged();
        });
    }

    /// <summary>
    /// Asks for confirmation, removes the managed stack on a background thread while logging each
    /// progress message, then refreshes the versions and shows a confirmation box. If removal
    /// throws, the error is logged and the versions are still refreshed, so the UI shows whatever
    /// is left, but no success message appears.
    /// </summary>
    private async Task RemoveYtDlpStackAsync()
    {
        var confirmed = await VideoAnalyserApplication.DialogService
            .ShowYesNoDialog(Labels.GetLabel("SettingsView_YTDLP_RemoveConfirmMessage"));
        if (!confirmed)
            return;

        try
        {
            await Task.Run(() => YtDlpManager.RemoveManagedStackAsync(msg =>
                VideoAnalyserApplication.Log.Invoke("yt-dlp remove: " + msg)));
            await RefreshYtDlpStackVersionsAsync();
            await VideoAnalyserApplication.DialogService.ShowOkMessageBox(
                Labels.GetLabel("SettingsView_YTDLP_Title"),
                Labels.GetLabel("SettingsView_YTDLP_RemovedMessage"));
        }
        catch (System.Exception ex)
        {
            VideoAnalyserApplication.Log.Invoke("yt-dlp remove failed: " + ex.Message);
            await RefreshYtDlpStackVersionsAsync();
        }
    }
    /// <summary>
    /// Any property change on CloudLimits reloads the generated links (see the constructor),
    /// because link expiry depends on its retention days.
    /// </summary>
    public CloudLimitsViewModel CloudLimits { get; } = new CloudLimitsViewModel();

    public ObservableCollection<GeneratedCloudLinksViewModel> GeneratedLinks { get; } = new();
    
    public ObservableCollection<LogFileViewModel> LogFiles { get; } = new();

    private string pythonVersionText = "…";
    private string denoVersionText = "…";
    private string ytdlpVersionText = "…";
    /// <summary>
    /// Initialised straight from stored settings, so the setters' save-on-change logic does not run
    /// at construction.
    /// </summary>
    private bool keepDisplayAwakeDuringLive = AppSettings.GetKeepDisplayAwakeDuringLive();
    private bool isCustomResolverMode;
    private string customYtDlpPathText = string.Empty;
    /// <summary>
    /// The last custom path handed to validation. CommitCustomYtDlpPath compares against it to skip
    /// re-validating an unchanged path.
    /// </summary>
    private string lastCommittedCustomPath = string.Empty;
    private string customYtDlpStatusText = string.Empty;
    private IBrush customYtDlpStatusBrush = Brushes.Gray;
    private bool showYtDlpVersionWarning;
    private string ytdlpVersionWarningText = string.Empty;
    private RelayCommand? clearCustomYtDlpCommand;
    /// <summary>
    /// Generation counter for RefreshYtDlpStackVersionsAsync, used to drop results from older
    /// overlapping refreshes.
    /// </summary>
    private int ytDlpVersionRefreshGeneration;
    /// <summary>
    /// Token for ValidateCustomYtDlpPathAsync, so only the latest validation may apply its probe
    /// result. Refresh also bumps it to void any validation still running.
    /// </summary>
    private int customYtDlpValidationToken;
    private bool isWingmanChatShown = AppSettings.GetWingmanChatShown();

    public bool IsWingmanChatShown
    {
        get => isWingmanChatShown;
        // SetProperty returns true only when the value actually changed, so the setting is written
        // once per real change.
        set
        {
            if (SetProperty(ref isWingmanChatShown, value))
                AppSettings.SetWingmanChatShown(value);
        }
    }

    public Command ClearCustomYtDlpCommand { get; private set; }

    public bool KeepDisplayAwakeDuringLive
    {
        get => keepDisplayAwakeDuringLive;
        set
        {
            if (!SetProperty(ref keepDisplayAwakeDuringLive, value))
                return;

            AppSettings.SetKeepDisplayAwakeDuringLive(value);
        }
    }
    public bool IsCustomResolverMode
    {
        get => isCustomResolverMode;
        // Switching mode stores it through YtDlpManager and then refreshes, because the refresh
        // decides from the stored mode whether to fill the managed or the custom status fields.
        set
        {
            if (!SetProperty(ref isCustomResolverMode, value))
                return;

            YtDlpManager.SetResolverMode(value ? YtDlpResolverMode.Custom : YtDlpResolverMode.Managed);
            _ = RefreshYtDlpStackVersionsAsync();
        }
    }


    public string CustomYtDlpPathText
    {
        get => customYtDlpPathText;
        // Typing only updates the text and the clear command's enabled state. Validation waits
        // until CommitCustomYtDlpPath is called.
        set
        {
            if (SetProperty(ref customYtDlpPathText, value))
            {
                clearCustomYtDlpCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Trims and normalises the typed path, writes the normalised form back to the text box, then
    /// starts validation unless the path equals the last committed one. For example, "  yt-dlp  "
    /// becomes "yt-dlp", or whatever ResolveExecutablePath returns for it. Committing the same
    /// value again with force false returns early, while force true always re-validates; the clear
    /// command relies on this even when the committed path was already empty.
    /// </summary>
    internal void CommitCustomYtDlpPath(bool force)
    {
        var trimmed = (CustomYtDlpPathText ?? string.Empty).Trim();
        // When the resolver finds nothing, the trimmed text is kept as typed, so validation still
        // gets a path to check.
        var normalized = trimmed.Length == 0
            ? string.Empty
            : YtDlpManager.ResolveExecutablePath(trimmed) ?? trimmed;
        if (normalized != CustomYtDlpPathText)
            CustomYtDlpPathText = normalized;

        if (!force && normalized == lastCommittedCustomPath)
            return;

        lastCommittedCustomPath = normalized;
        _ = ValidateCustomYtDlpPathAsync();
    }

    public string CustomYtDlpStatusText
    {
        get => customYtDlpStatusText;
        private set { customYtDlpStatusText = value; OnPropertyChanged(nameof(CustomYtDlpStatusText)); }
    }

    public IBrush CustomYtDlpStatusBrush
    {
        get => customYtDlpStatusBrush;
        private set { customYtDlpStatusBrush = value; OnPropertyChanged(nameof(CustomYtDlpStatusBrush)); }
    }

    public bool ShowYtDlpVersionWarning
    {
        get => showYtDlpVersionWarning;
        private set { showYtDlpVersionWarning = value; OnPropertyChanged(nameof(ShowYtDlpVersionWarning)); }
    }

    public string YtDlpVersionWarningText
    {
        get => ytdlpVersionWarningText;
        private set { ytdlpVersionWarningText = value; OnPropertyChanged(nameof(YtDlpVersionWarningText)); }
    }

    /// <summary>
    /// Validates the current custom path and stores it only if a yt-dlp version can be probed from
    /// it. An empty path resets the status to grey, clears any stored custom path and reapplies the
    /// environment. A missing file or a failed probe shows the invalid message in red and leaves
    /// the stored setting untouched. A valid path is saved, its version shown in green, or red when
    /// outdated, and the change applied.
    /// </summary>
    private async Task ValidateCustomYtDlpPathAsync()
    {
        int token = ++customYtDlpValidationToken;
        var trimmed = (CustomYtDlpPathText ?? string.Empty).Trim();
        // The empty branch returns before any await, so it needs no token check.
        if (trimmed.Length == 0)
        {
            CustomYtDlpStatusText = Labels.GetLabel("SettingsView_YTDLP_NotAvailable");
            CustomYtDlpStatusBrush = (Application.Current?.FindResource("OnceColor-GreyLight") as IBrush) ?? Brushes.Gray;
            if (AppSettings.GetCustomYtDlpPath() != null)
            {
                AppSettings.SetCustomYtDlpPath(null);
                ApplyCustomYtDlpChange();
            }
            return;
        }

        // The probe runs only for an existing file; otherwise the version stays null and the
        // invalid-path branch is taken.
        string? version = File.Exists(trimmed)
            ? await Task.Run(() => YtDlpManager.ProbeCustomYtDlpVersionAsync(trimmed))
            : null;

        // Another validation started during the probe, so this result is discarded and the newer
        // one owns the status fields.
        if (token != customYtDlpValidationToken)
            return;

        if (version == null)
        {
            CustomYtDlpStatusText = Labels.GetLabel("SettingsView_YTDLP_CustomPathInvalid");
            CustomYtDlpStatusBrush = Brushes.Red;
            return;
        }

        AppSettings.SetCustomYtDlpPath(trimmed);
        bool outdated = YtDlpManager.IsYtDlpVersionOutdated(version);
        CustomYtDlpStatusText = version;
        CustomYtDlpStatusBrush = outdated ? Brushes.Red : Brushes.Green;
        ApplyCustomYtDlpChange();
    }

    /// <summary>
    /// Rebuilds the yt-dlp environment and clears the resolve cache so the next lookup sees the new
    /// path, then refreshes the displayed versions.
    /// </summary>
    private void ApplyCustomYtDlpChange()
    {
        YtDlpManager.ConfigureEnvironment();
        YtDlpManager.ClearResolveCache();
        _ = RefreshYtDlpStackVersionsAsync();
    }
    private List<string> analysisTypeOptions = new();
    private List<KeyBindingOptionGroup> pauseAndRecordKeyOptions = new();
    private ObservableCollection<StorageInterfaceInAppSettingsViewModel> cloudStorageSettings = new();
    /// <summary>
    /// Builds commands, loads all settings sections and starts the first version probe without
    /// waiting for it. The custom path fields and resolver mode are set before the refresh starts,
    /// because the refresh reads CustomYtDlpPathText and the custom mode.
    /// </summary>
    public SettingsViewModel()
    {
        AddNewStorageInterfaceCommand = new AddNewStorageInterfaceCommand(this);
        DeleteStorageInterfaceCommand = new DeleteStorageInterfaceCommand(this);
        CopyGeneratedCloudLinkCommand = new CopyGeneratedCloudLinkCommand(this);
        // Remove is enabled only while some part of the stack is installed. The async lambda is
        // not awaited by the command, so errors surface inside RemoveYtDlpStackAsync.
        removeYtDlpCommand = new RelayCommand(
            async () => await RemoveYtDlpStackAsync(),
            () => IsYtDlpStackInstalled);
        RemoveYtDlpCommand = removeYtDlpCommand;
        // Clearing empties the text and forces a commit, which runs the empty-path branch of
        // validation and removes the stored custom path.
        clearCustomYtDlpCommand = new RelayCommand(() =>
        {
            CustomYtDlpPathText = string.Empty;
            CommitCustomYtDlpPath(force: true);
        }, () => !string.IsNullOrEmpty(CustomYtDlpPathText));
        ClearCustomYtDlpCommand = clearCustomYtDlpCommand;
        // Fields are assigned directly so the property setters do not trigger a commit or mode
        // change at startup. lastCommittedCustomPath starts equal to the loaded path, so
        // committing it unchanged does nothing.
        customYtDlpPathText = AppSettings.GetCustomYtDlpPath() ?? string.Empty;
        lastCommittedCustomPath = customYtDlpPathText;
        isCustomResolverMode = YtDlpManager.IsCustomFlowSelected;
        _ = RefreshYtDlpStackVersionsAsync();
        LicenceViewModel = new WndLicenceActivationViewModel();
        LoadLanguageList();
        LoadGeneralSettingsSubcategories();

        // Links are loaded once with the retention days as they are now, then again whenever
        // CloudLimits changes, which includes the values set by CloudLimits.Load.
        LoadGeneratedLinksFromFile();
        CloudLimits.PropertyChanged += (_, _) =>
        {
            LoadGeneratedLinksFromFile();
        };
        CloudLimits.Load();
        LoadLogFiles();
        LoadHotKeysConfiguration();
        LoadAnalysisTypeOptions();

        LoadCloadStorageSettings();

        // Action configuration
        ActionConfigurations = new List<Database.db.DBActionConfiguration>();
        // Configurations are sorted so the stored default comes first, and that first item is then
        // selected. If no default was stored or found, the setter saves the first item's Id as the
        // new default.
        var items = VideoAnalyserApplication.ActionConfigRepo.GetAll().ToList();
        if (items.Count > 0)
        {
            SortConfigurations(items);
            ActionConfigurations.AddRange(items);
            SelectedActionConfiguration = ActionConfigurations.First();
        }
    }

    /// <summary>
    /// Offers two hotkey layouts that swap LeftShift and Space between the tag popup and
    /// play/pause. It selects the layout matching the stored bindings, or the first one when none
    /// matches. Setting SelectedPauseAndRecordKey writes that layout's keys to settings, so the
    /// fallback is saved too.
    /// </summary>
    private void LoadHotKeysConfiguration()
    {
        pauseAndRecordKeyOptions = new List<KeyBindingOptionGroup>();
        var cfg1 = new List<KeyBindingConfiguration>
        {
            new() { CommandName = "ShowTagActionPopupCommand", KeyGesture = new(Avalonia.Input.Key.LeftShift) },
            new() { CommandName = "VideoPlayerTogglePlayCommand", KeyGesture = new(Avalonia.Input.Key.Space) }
        };
        pauseAndRecordKeyOptions.Add(new KeyBindingOptionGroup()
        {
            DisplayName = Labels.GetLabel("SettingsView_HotKey_PauseRecording_Option1"),
            Configurations = cfg1,
        });

        var cfg2 = new List<KeyBindingConfiguration>
        {
            new() { CommandName = "ShowTagActionPopupCommand", KeyGesture = new(Avalonia.Input.Key.Space) },
            new() { CommandName = "VideoPlayerTogglePlayCommand", KeyGesture = new(Avalonia.Input.Key.LeftShift) },
        };
        pauseAndRecordKeyOptions.Add(new KeyBindingOptionGroup()
        {
            DisplayName = Labels.GetLabel("SettingsView_HotKey_PauseRecording_Option2"),
            Configurations = cfg2,
        });

        // Load configurtations from settigns
        var pauseTrack = GetKeyBindingsFromSettingsForTagAndPause();

        // Is loaded configurations matching one of default options
        foreach (var or in pauseAndRecordKeyOptions)
        {
            // The match uses KeyBindingOptionGroup.Equals against a group built from stored
            // settings whose DisplayName is empty.
            if (or.Equals(pauseTrack))
            {
                SelectedPauseAndRecordKey = or;
                break;
            }
        }

        if (SelectedPauseAndRecordKey == null)
             SelectedPauseAndRecordKey = pauseAndRecordKeyOptions.FirstOrDefault();
    }

    /// <summary>
    /// Offers one analysis type, "Telestrator" when the licence product name contains that word and
    /// "Analyser" otherwise. The stored default is read first and is then overwritten with
    /// "Analyser" or "Telestrator" according to the licence, but only when it was non-empty.
    /// </summary>
    private void LoadAnalysisTypeOptions()
    {
        AnalysisTypeOptions = new List<string>
        {
            VideoAnalyserApplication.UserBaseManager.LicenceProductName.Contains("Telestrator") ? "Telestrator" : "Analyser"
        };

        string analysisType = AppSettings.Get("DefaultAnalysisType");

        if (!string.IsNullOrEmpty(analysisType)
            && !VideoAnalyserApplication.UserBaseManager.LicenceProductName.Contains("Telestrator"))
        {
            AppSettings.Set("DefaultAnalysisType", "Analyser");
        }
        else if (!string.IsNullOrEmpty(analysisType))
        {
            AppSettings.Set("DefaultAnalysisType", "Telestrator");
        }

        // Selection is matched against the value read before the overwrite. A stored value that is
        // not the single option leaves the selection null.
        SelectedAnalysisType = AnalysisTypeOptions.FirstOrDefault(x => x == analysisType);
    }

    /// <summary>
    /// Builds a group from the two stored bindings, tag popup first and play toggle second, the
    /// same order as the predefined groups.
    /// </summary>
    private KeyBindingOptionGroup GetKeyBindingsFromSettingsForTagAndPause()
    {
        var pLay = AppSettings.Get("VideoPlayerTogglePlayCommand_Tag");
        var pTag = AppSettings.Get("ShowTagActionPopupCommand_Tag");
        var l = new List<KeyBindingConfiguration>();
        var tag = KeyBindingConfiguration.CreateKeyBindingFromText("ShowTagActionPopupCommand_Tag", pTag);
        var pau = KeyBindingConfiguration.CreateKeyBindingFromText("VideoPlayerTogglePlayCommand_Tag", pLay);
        l.Add(tag);
        l.Add(pau);
        return new KeyBindingOptionGroup()
        {
            DisplayName = string.Empty,
            Configurations = l,
        };
    }

    /// <summary>
    /// Loads the first 10 generated cloud links from cloud_share_links.txt located in the data directory
    /// </summary>
    private void LoadGeneratedLinksFromFile()
    {
        // The list is cleared only when the file exists, so a missing file leaves previously
        // loaded links in place.
        var filepath = Path.Join(ResourceManager.GetDataDirectory(), "cloud_share_links.txt");
        if (File.Exists(filepath))
        {
            var lines = File.ReadAllLines(filepath);

            GeneratedLinks.Clear();
            // Only the first ten lines are read, and expired links are then dropped, so fewer than
            // ten may be shown even when later lines are valid.
            foreach (var line in lines.Take(10))
            {
                try
                {
                    var link = new GeneratedCloudLinksViewModel(line);
                    if (link != null)
                    {
                        // A link expires once the days since its generation date exceed
                        // RetentionDays. With 30 retention days, a link from 30 days ago is kept
                        // and one from 31 days ago is dropped.
                        var expired = DateTime.Today.Subtract(link.DateGenerated).TotalDays > CloudLimits.RetentionDays;
                        if (!expired)
                        {
                            GeneratedLinks.Add(link);
                        }
                    }
                }
                catch (Exception)
                {
                    // A line that fails to parse is skipped instead of aborting the whole load.
                    continue;
                }
            }
        }
    }

    public bool HasLogFiles => LogFiles.Count > 0;
    /// <summary>
    /// Rebuilds the log file list, skipping any file whose view model throws. HasLogFiles is
    /// computed, so its change is raised by hand after the rebuild.
    /// </summary>
    public void LoadLogFiles()
    {
        LogFiles.Clear();
        foreach (var filepath in ResourceManager.GetLogFiles())
        {
            try
            {
                LogFiles.Add(new LogFileViewModel(filepath));
            }
            catch (Exception)
            {
                continue;
            }
        }
        OnPropertyChanged(nameof(HasLogFiles));
    }

    /// <summary>
    /// Moves the Default configuration to be first in the list.
    /// </summary>
    private void SortConfigurations(List<Database.db.DBActionConfiguration> configs)
    {
        // If the stored default Id is not among the configurations, the setting is reset to an
        // empty string, so a stale Id is not kept.
        var defaultConfigId = AppSettings.Get("DefaultActionConfigurationId");
        Database.db.DBActionConfiguration? defaultConfig = null;

        if (!string.IsNullOrEmpty(defaultConfigId))
            defaultConfig = configs.Find(x => x.Id == defaultConfigId);

        if (defaultConfig != null)
        {
            configs.Remove(defaultConfig);
            configs.Insert(0, defaultConfig);
        }
        else
        {
            if (!string.IsNullOrEmpty(defaultConfigId))
                AppSettings.Set("DefaultActionConfigurationId", "");
        }
    }

    /// <summary>
    /// LicenceViewModel
    /// </summary>
    public WndLicenceActivationViewModel LicenceViewModel
    {
        get => licenceViewModel;
        // Unsubscribing before subscribing keeps a repeated assignment of the same instance from
        // attaching the change handler twice.
        set
        {
            licenceViewModel = value;
            licenceViewModel.PropertyChanged -= OnLicencePropertyChanged;
            licenceViewModel.PropertyChanged += OnLicencePropertyChanged;
            licenceViewModel.OnClose += (string msg) =>
            {
                OnPropertyChanged(nameof(LicenceViewModel));
            };
            OnPropertyChanged(nameof(LicenceViewModel));
        }
    }

    /// <summary>
    /// Expiration tooltip text.
    /// </summary>
    public string LicenceDownloadExpiresAtTooltip
    {
        get
        {
            return $"{Labels.GetLabel("SettingsView_Licence_LicenceDownloadExpirationTime_ToolTip")}: {LicenceViewModel.LicenceDownloadExpirationTime}";
        }
    }

    /// <summary>
    /// Return boolean value if expiration message should be shown
    /// </summary>
    public bool ShowLicenceDownloadExpiresAt
    {
        // Shown when no download count is stored or the parsed number is below 11. For example,
        // "5" shows it and "11" hides it.
        get
        {
            return string.IsNullOrEmpty(LicenceViewModel.LicenceLastDownloadedOn) ||
                int.Parse(LicenceViewModel.LicenceLastDownloadedOn) < 11;
        }
    }

    /// <summary>
    /// Country name.
    /// </summary>
    public string LicenceCountry
    {
        get
        {
            return VideoAnalyserApplication.UserBaseManager.UserCountry;
        }
    }

    /// <summary>
    /// Refreshing licence info
    /// </summary>
    public void RefreshLicenceInfo()
    {
        // Going through the setter attaches the change handlers to the new licence view model
        // before its expiry check runs.
        LicenceViewModel = new WndLicenceActivationViewModel();
        LicenceViewModel.CheckIfLicenceIsExpiredAndSetWarningMessage();
        OnPropertyChanged(nameof(LicenceCountry));
    }

    /// <summary>
    /// List of available languages.
    /// </summary>
    public List<ApplicationLanguage> AvailableCultures
    {
        get => languages;
        set
        {
            languages = value;
            OnPropertyChanged(nameof(AvailableCultures));
        }
    }

    /// <summary>
    /// Selected language.
    /// </summary>
    public ApplicationLanguage SelectedLanguage
    {
        get => selectedLanguage;
        // Null is ignored. The setting is saved and the view rebuilt only when the chosen culture
        // differs from the stored language code, so reselecting the current language does not
        // reload the view.
        set
        {
            if (value != null && selectedLanguage != value)
            {
                selectedLanguage = value;
                if (value.Culture.Name != AppSettings.Get("CurrentLanguageCode"))
                {
                    AppSettings.Set("CurrentLanguageCode", value.Culture.Name);
                    Labels.SetLanguageCode(value.Culture.Name);
                    NavigationService.RefreshView();
                }
                OnPropertyChanged(nameof(SelectedLanguage));
            }
        }
    }

    /// <summary>
    /// Builds the language list from the available locales and picks the active language, falling
    /// back to "en-GB". The field is set directly, so the setter's save and view refresh do not
    /// run, and Labels is pointed at the selected culture. If neither language is present, the
    /// selection stays null.
    /// </summary>
    public void LoadLanguageList()
    {
        List<ApplicationLanguage> availableCultures = new();

        foreach (var culture in VideoAnalyserApplication.GetAvailableLocales())
        {
            var appLanguage = new ApplicationLanguage();
            appLanguage.Culture = new(culture);
            // The display name is the parent culture's native name in title case, so regional
            // variants such as "en-GB" show the plain language name.
            appLanguage.DisplayName = appLanguage.Culture.TextInfo.ToTitleCase(appLanguage.Culture.Parent.NativeName);
            availableCultures.Add(appLanguage);
        }

        AvailableCultures = availableCultures;

        // Get current language
        selectedLanguage = AvailableCultures
         .Where(a => a.Culture.Name == Labels.GetLanguageCode())
         .FirstOrDefault();

        if (selectedLanguage == null)
            selectedLanguage = AvailableCultures.Where(a => a.Culture.Name == "en-GB").FirstOrDefault();

        if (selectedLanguage != null)
        {
            Labels.SetLanguageCode(selectedLanguage.Culture.Name);
        }
    }

    /// <summary>
    /// General setting panels.
    /// </summary>
    public List<SettingsSubcategory> GeneralSubcategories
    {
        // The list is rebuilt lazily when it is null or empty. Refresh nulls it so labels are read
        // again, for instance after a language change.
        get
        {
            if (generalSubcategories == null || generalSubcategories.Count < 1)
            {
                LoadGeneralSettingsSubcategories();
            }

            return generalSubcategories;
        }
    }

    /// <summary>
    /// Creates the three subcategory links with localised display names and attaches a change
    /// handler to each, detaching first to avoid duplicate subscriptions.
    /// </summary>
    private void LoadGeneralSettingsSubcategories()
    {
        generalSubcategories = new List<SettingsSubcategory>();

        generalSubcategories.Add(new SettingsSubcategory()
        {
            SubcategoryName = "licenceHyperlink",
            DisplayName = Labels.GetLabel("SettingsView_Licence_LicenceInfoText"),
            SubcategoryLinkControlName = "generalSettingsLicence"
        });

        generalSubcategories.Add(new SettingsSubcategory()
        {
            SubcategoryName = "defaultTemplate",
            DisplayName = Labels.GetLabel("SettingsView_Licence_DefaultSportTitle"),
            SubcategoryLinkControlName = "textSportType"
        });

        generalSubcategories.Add(new SettingsSubcategory()
        {
            SubcategoryName = "languageHyperlink",
            DisplayName = Labels.GetLabel("SettingsView_Licence_DefaultLanguage"),
            SubcategoryLinkControlName = "defaultLanguage"
        });

        foreach (var category in generalSubcategories)
        {
            category.PropertyChanged -= OnSubcategoryPropertyChanged;
            category.PropertyChanged += OnSubcategoryPropertyChanged;
        }
    }
    public List<Database.db.DBActionConfiguration> ActionConfigurations
    {
        get => actionConfigurations;
        set => SetProperty(ref actionConfigurations, value);
    }
    public Database.db.DBActionConfiguration SelectedActionConfiguration
    {
        get => selectedActionConfiguration;
        set
        {
            // Selecting a configuration saves its Id as the stored default; a null selection is
            // not saved.
            if (selectedActionConfiguration != value)
            {
                selectedActionConfiguration = value;
                if (selectedActionConfiguration != null)
                {
                    if (AppSettings.Get("DefaultActionConfigurationId") != selectedActionConfiguration.Id)
                        AppSettings.Set("DefaultActionConfigurationId", selectedActionConfiguration.Id);
                }
                OnPropertyChanged(nameof(SelectedActionConfiguration));
            }
        }
    }
    public List<string> AnalysisTypeOptions
    {
        get => analysisTypeOptions;
        set
        {
            analysisTypeOptions = value;
            OnPropertyChanged(nameof(AnalysisTypeOptions));
        }
    }
    public string SelectedAnalysisType
    {
        get => selectedAnalysisType;
        set
        {
            // An empty or null selection is not saved, so the stored default analysis type
            // remains.
            if (selectedAnalysisType != value)
            {
                selectedAnalysisType = value;
                if (!string.IsNullOrEmpty(selectedAnalysisType))
                {
                    AppSettings.Set("DefaultAnalysisType", selectedAnalysisType);
                }
                OnPropertyChanged(nameof(SelectedAnalysisType));
            }
        }
    }
    public List<KeyBindingOptionGroup> PauseAndRecordKeyOptions
    {
        get => pauseAndRecordKeyOptions;
        set => pauseAndRecordKeyOptions = value;
    }
    public KeyBindingOptionGroup SelectedPauseAndRecordKey
    {
        get => selectedPauseAndRecordKey;
        set
        {
            // Writes every binding of the chosen layout to settings, skipping keys that already
            // hold the same value.
            if (selectedPauseAndRecordKey != value)
            {
                selectedPauseAndRecordKey = value;
                if (selectedPauseAndRecordKey != null && selectedPauseAndRecordKey.Configurations != null && selectedPauseAndRecordKey.Configurations.Count > 0)
                {
                    foreach (var kbc in selectedPauseAndRecordKey.Configurations.ToList())
                    {
                        if (AppSettings.Get(kbc.SettingsKey) != kbc.KeyName)
                            AppSettings.Set(kbc.SettingsKey, kbc.KeyName);
                    }
                }


                OnPropertyChanged(nameof(SelectedPauseAndRecordKey));
            }
        }
    }

    /// <summary>
    /// Static, so all settings view models and AddDefaultPlaylistToNewAnalysis share one lazily
    /// built collection.
    /// </summary>
    static ObservableCollection<string> defaultPlaylists = null;
    public static ObservableCollection<string> DefaultPlaylists
    {
        // Playlist names are stored as one string joined with "<:::>". When nothing is stored,
        // "Playlist 1" is saved as the single default. Every later change to the collection saves
        // the whole list again, so ["A", "B"] is stored as "A<:::>B".
        get
        {
            if (defaultPlaylists != null)
                return defaultPlaylists;

            var defPlaylists = AppSettings.Get("DefaultPlaylists");
            if (string.IsNullOrEmpty(defPlaylists))
            {
                defPlaylists = "Playlist 1";
                AppSettings.Set("DefaultPlaylists", defPlaylists);
            }

            var defPlaylistCollecion = new ObservableCollection<string>();
            foreach (var defPl in defPlaylists.Split("<:::>"))
            {
                defPlaylistCollecion.Add(defPl);
            }
            defaultPlaylists = defPlaylistCollecion;

            defaultPlaylists.CollectionChanged += (s, e) =>
            {
                AppSettings.Set("DefaultPlaylists", string.Join("<:::>", defaultPlaylists));
            };

            return defaultPlaylists;
        }
    }

    /// <summary>
    /// Out-of-range indexes are ignored. Move raises CollectionChanged, which saves the new order
    /// through the handler set up in DefaultPlaylists.
    /// </summary>
    public void ReorderDefaultPlaylists(int oldIndex, int newIndex)
    {
        if (oldIndex < 0 || oldIndex >= DefaultPlaylists.Count || newIndex < 0 || newIndex >= DefaultPlaylists.Count)
        {
            return;
        }

        if (DefaultPlaylists[oldIndex] == null)
        {
            return;
        }

        DefaultPlaylists.Move(oldIndex, newIndex);
        OnPropertyChanged(nameof(DefaultPlaylists));
    }

    /// <summary>
    /// Adds one playlist to the analysis for each default name, in order, skipping empty names such
    /// as those left by splitting a stored string that ends with the separator.
    /// </summary>
    public static void AddDefaultPlaylistToNewAnalysis(Database.db.DBVideoAnalysis va)
    {
        foreach (var p in DefaultPlaylists)
        {
            if (!string.IsNullOrEmpty(p))
            {
                va.ActionPlaylists.Add(Database.db.DBActionPlaylist.CreateNew(p));
            }
        }
    }

    /// <summary>
    /// Cloud storage config providers
    /// </summary>
    public ObservableCollection<StorageInterfaceInAppSettingsViewModel> CloudStorageSettings
    {
        get => cloudStorageSettings;
        private set
        {
            cloudStorageSettings = value;
            OnPropertyChanged(nameof(CloudStorageSettings));
        }
    }

    /// <summary>
    /// Loads cloud storage configuration.
    /// </summary>
    private void LoadCloadStorageSettings()
    {
        // Creates the eight storage slots numbered 1 to 8. The field is set directly, so no change
        // notification is raised at this point.
        cloudStorageSettings = new ObservableCollection<StorageInterfaceInAppSettingsViewModel>
        {
            new StorageInterfaceInAppSettingsViewModel(1),
            new StorageInterfaceInAppSettingsViewModel(2),
            new StorageInterfaceInAppSettingsViewModel(3),
            new StorageInterfaceInAppSettingsViewModel(4),
            new StorageInterfaceInAppSettingsViewModel(5),
            new StorageInterfaceInAppSettingsViewModel(6),
            new StorageInterfaceInAppSettingsViewModel(7),
            new StorageInterfaceInAppSettingsViewModel(8)
        };
    }
    private void OnCloudStorageSettingPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Raises CloudStorageSettings and re-evaluates both storage commands, so add and delete
    /// buttons reflect the current slots.
    /// </summary>
    public void RefreshCloudStorageSettings()
    {
        OnPropertyChanged(nameof(CloudStorageSettings));
        AddNewStorageInterfaceCommand.RaiseCanExecuteChanged();
        DeleteStorageInterfaceCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Attached to every general subcategory in LoadGeneralSettingsSubcategories; its body does
    /// nothing with the events.
    /// </summary>
    private void OnSubcategoryPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Any licence view model change is forwarded as a LicenceViewModel change, so bindings that go
    /// through it re-read their values.
    /// </summary>
    private void OnLicencePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(LicenceViewModel));
    }

    private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
    }

    public override void OnNavigatedTo(object parameters = null)
    {
        OnPropertyChanged(nameof(WndLicenceActivationViewModel));
    }
    public override void OnNavigatedFrom()
    {
    }
    /// <summary>
    /// Reloads state when the screen is shown again: a new licence view model, log files, resolver
    /// mode and custom path are read from storage. Fields are assigned directly so the setters'
    /// side effects do not run. Bumping the validation token discards any validation still running,
    /// and OnPropertyChanged(null) tells bindings that every property may have changed.
    /// </summary>
    public override void Refresh()
    {
        // Keep subscription alive
        var closeSubscription = LicenceViewModel.OnClose;
        licenceViewModel = new WndLicenceActivationViewModel();
        licenceViewModel.CheckIfLicenceIsExpiredAndSetWarningMessage();
        if (closeSubscription != null && licenceViewModel.OnClose == null)
            licenceViewModel.OnClose += closeSubscription;
        generalSubcategories = null;
        LoadLogFiles();
        isCustomResolverMode = YtDlpManager.IsCustomFlowSelected;
        customYtDlpPathText = AppSettings.GetCustomYtDlpPath() ?? string.Empty;
        lastCommittedCustomPath = customYtDlpPathText;
        clearCustomYtDlpCommand?.RaiseCanExecuteChanged();
        customYtDlpValidationToken++;
        _ = RefreshYtDlpStackVersionsAsync();
        OnPropertyChanged(null);
    }
}

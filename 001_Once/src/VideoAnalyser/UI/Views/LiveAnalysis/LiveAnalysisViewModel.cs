/*
 * Drives the analysis screen. It owns a playback player and keeps the tagged clips and the clips
 * being recorded in step with the action templates of the analysis's configuration, saving through
 * the analysis repository after tagging, editing and deleting. Navigating in either returns to the
 * current analysis or opens a new one. For a live session it first waits for the source and for
 * the growing recording file, then opens the recording and switches to passthrough. Player events
 * feed shared state: rendered frames, durations and ENDED states drive bounded auto-replay and a
 * link re-open helper, and the openEpoch and clipEpoch counters let delayed work detect that a
 * newer open or clip has replaced it. The view supplies the player control, the slider and the
 * refresh callbacks, and it receives hotkey and focus requests through events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using DynamicData;
using Nornevia;
using Nornevia.Controls;
using SkiaSharp;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.Dialogs.Help;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Configurations;
using Once.VideoAnalyser.UI.Views.LiveAnalysis.Controls;
using Once.VideoAnalyser.UI.Views.NewLiveAnalysis.Commands;
using Once.VideoAnalyser.UI.VideoPlayer;
using Avalonia.Media;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Infrastructure.Logging;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Resources = Once.VideoAnalyser.Infrastructure.Resources;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis
{
    public class LiveAnalysisViewModel : ViewModelBase
    {
        /// <summary>
        /// Hooks the view sets so this model can redraw or close its controls and tool windows.
        /// Every call site uses ?.Invoke, so a hook left null is skipped.
        /// </summary>
        public Action RefreshVideoPlayerControl = null;
        public Action RefreshPlayersAndLabelsListControl = null;
        public Action CloseTaggingWindow = null;
        public Action CloseMultitrackWindow = null;
        public Action RefreshTaggingWindow = null;
        public Action OpenTaggingPanelRequested = null;

        /// <summary>
        /// Re-evaluated on every read: it asks the licence of the user base manager whether the
        /// HotkeyTagging feature is available, with no caching here.
        /// </summary>
        public static bool IsActionHotkeyAvailable => VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable("HotkeyTagging");

        /// <summary>
        /// Occurs when [enable hotkeys event].
        /// </summary>
        public event EventHandler EnableHotkeysEvent;

        /// <summary>
        /// Occurs when [disable hotkeys event].
        /// </summary>
        public event EventHandler DisableHotkeysEvent;

        /// <summary>
        /// Occurs when [focus event].
        /// </summary>
        public event EventHandler FocusEvent;

        /// <summary>
        /// Set by the view, not here. CurrentVideoTime reads VideoPlayerControl.Time directly, so
        /// recording and stepping need the control assigned first. AttachVideoPlayer binds both
        /// controls to the player through ?. and skips any that are still null.
        /// </summary>
        public Nornevia.Controls.VideoPlayerControl VideoPlayerControl;
        public VideoPlayerSliderControl VideoPlayerSliderControl;

        // Frame / link recovery state
        private volatile bool linkSourceProducedFrame;
        /// <summary>
        /// Counts consecutive ENDED events that rendered no frame. A rendered frame, a growing
        /// duration, a new open or PrepareForNewSource sets it back to zero, and
        /// HandleFramelessEnded compares it against the retry caps below. It is read and written
        /// through Interlocked and Volatile calls.
        /// </summary>
        private int zeroFrameEndedRetries;
        /// <summary>
        /// Incremented by each open attempt and by PrepareForNewSource. OpenAnalysisVideoAsync
        /// returns the value it took, and the recovery re-open compares that value with the current
        /// one to tell whether its result is still the newest open.
        /// </summary>
        private int openEpoch;
        /// <summary>
        /// Incremented whenever the clip or the source changes: CurrentVideoAction is assigned, a
        /// new open starts, or PrepareForNewSource runs. A delayed frameless replay captures it and
        /// gives up if it has moved on by the time the delay ends.
        /// </summary>
        private int clipEpoch;
        /// <summary>
        /// Frameless replays allowed before giving up. The link cap applies only while a
        /// recoverable link has never produced a frame; the local cap applies otherwise.
        /// </summary>
        private const int ZeroFrameRetryCapLink = 3;
        private const int ZeroFrameRetryCapLocal = 10;

        // Live startup limits
        private const int LiveStartTimeoutMs = 15000;
        /// <summary>
        /// Readiness limits for the live recording file, polled in 500 ms steps: give up after
        /// LiveFileReadyMaxWaitMs, accept at once at LiveFileMinSizeBytes, and after
        /// LiveStaticContentGraceMs accept at StaticContentFallbackMinBytes if the file also
        /// reports at least StaticContentFallbackMinSeconds of duration.
        /// </summary>
        private const int LiveFileReadyMaxWaitMs = 30000;
        private const int LiveStaticContentGraceMs = 5000;
        private const long LiveFileMinSizeBytes = 2097152L;
        private const long StaticContentFallbackMinBytes = 65536L;
        private const double StaticContentFallbackMinSeconds = 4;

        /// <summary>
        /// Non-null exactly while presentation mode is on. IsPresentationModeOn reads and manages
        /// it, and the window's Closed handler sets it back to null.
        /// </summary>
        private VideoPlayerContainerWindow PresentationWindow;

        /// <summary>
        /// Subscribes to the tagged list and to four player events. The first VideoPlayer access in
        /// here creates the player, so it exists from construction onward.
        /// </summary>
        public LiveAnalysisViewModel()
        {
            // Any change to TaggedVideoActions rebuilds both derived lists from scratch instead of
            // patching them, so they mirror the source list after each add, remove or clear.
            TaggedVideoActions.CollectionChanged += (s, e) =>
            {
                OrderedTaggedVideoActions.Clear();
                OrderedTaggedVideoActions.AddRange(TaggedVideoActions.OrderByDescending(i => i.StartTime));

                RecentTaggedVideoActions.Clear();
                // Recent holds the two most recently added items, newest first: after adding A, B
                // and C in that order it becomes C, B. Ordered sorts by StartTime descending,
                // whatever the insertion order.
                RecentTaggedVideoActions.AddRange(TaggedVideoActions.TakeLast(2).Reverse());

                RefreshVideoPlayerControl?.Invoke();
            };

            InitializeCommands();
            NowRecordingActions = new ObservableCollection<VideoActionViewModel>();

            // A rendered frame shows the source works. The handler records that the link produced
            // a frame, clears the frameless retry counter and tells the recovery helper the open
            // succeeded, and only then updates the current clip's IsPlaying flag.
            this.VideoPlayer.OnPixelsRefreshed += (_, _) =>
            {
                linkSourceProducedFrame = true;
                Interlocked.Exchange(ref zeroFrameEndedRetries, 0);
                linkRecovery.NotifySuccess();

                if (CurrentVideoAction == null)
                {
                    return;
                }

                // The start comparison is rounded to four decimals, so a position just before the
                // start still counts as inside: time 11.99996 rounds to 12.0 and matches a clip
                // starting at 12.0. Outside the clip IsPlaying goes false; inside it goes true
                // only if it is not already set.
                if (Math.Round(CurrentVideoTime, 4) < Math.Round(CurrentVideoAction.StartTime, 4)
                    || CurrentVideoTime > CurrentVideoAction.EndTime)
                {
                    CurrentVideoAction.IsPlaying = false;
                }

                if (Math.Round(CurrentVideoTime, 4) >= Math.Round(CurrentVideoAction.StartTime, 4)
                    && CurrentVideoTime <= CurrentVideoAction.EndTime
                    && !CurrentVideoAction.IsPlaying)
                {
                    CurrentVideoAction.IsPlaying = true;
                }
            };

            // A recoverable link gets a background re-open first. The failure is reported only
            // when no re-open can start, and TryMarkReported lets the message appear once per
            // failed link. Any other source shows a generic error and leaves the view.
            this.VideoPlayer.OnOpenVideoError = (string errmsg) =>
            {
                string src = VideoAnalysis?.VideoFilePath;
                if (LinkOpenRecovery.IsRecoverableLink(src))
                {
                    if (TryBeginLinkRecovery())
                    {
                        return;
                    }

                    // The ticket identifies this report, so ShowLinkRecoveryFailedAndGoBack can
                    // drop it if the recovery state was reset in the meantime.
                    if (linkRecovery.TryMarkReported(out int ticket))
                    {
                        ShowLinkRecoveryFailedAndGoBack(src, ticket);
                    }
                    return;
                }

                // Marshals the error dialog and the navigation onto the UI thread.
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await DialogService.ShowOkMessageBox(VideoAnalyserApplication.Name, Labels.GetLabel("Error_MediaProcessing_Generic"));
                    NavigationService.GoBack();
                });
            };

            this.VideoPlayer.OnDurationChanged += (_, duration) =>
            {
                // A growing duration allows the frameless replay to be retried
                if (duration > VideoDuration)
                {
                    Interlocked.Exchange(ref zeroFrameEndedRetries, 0);
                }

                VideoDuration = duration;
            };

            this.VideoPlayer.OnStateChanged += (_, state) =>
            {
                OnPropertyChanged(nameof(IsVideoPlaying));

                // Auto-replay on ENDED is skipped in passthrough, where the player shows the
                // session's source player.
                if (state == VideoPlayerState.ENDED && !this.VideoPlayer.UsingPassthrough())
                {
                    // A playthrough that ended without a single frame goes to the bounded, delayed
                    // retry logic instead of an immediate replay.
                    if (!this.VideoPlayer.CurrentPlaybackProducedFrame)
                    {
                        HandleFramelessEnded();
                    }
                    else if (CurrentVideoAction != null)
                    {
                        // With a clip selected, playback resumes from the clip's end and pauses
                        // when that run ends, and the clip's IsPlaying flag is cleared. With no
                        // clip, playback restarts from zero.
                        this.VideoPlayer.Play(CurrentVideoAction.EndTime, 50000,
                                              onVideoPlayerEnded: () => this.VideoPlayer.Pause());
                        CurrentVideoAction.IsPlaying = false;
                    }
                    else
                    {
                        this.VideoPlayer.Play(0, 50000);
                    }
                }

                OnPropertyChanged(nameof(PlayPauseToolTip));
            };
        }

        /// <summary>
        /// Built lazily and cached in actionConfigurationViewModel. Lookup order: the analysis's
        /// own ActionConfigurationId, then the repository default, then the default for the sport
        /// type. It returns null if the repository or the analysis is missing, or if all three
        /// lookups fail.
        /// </summary>
        public ConfigurationViewModel? ConfigurationViewModel
        {
            get
            {
                if (actionConfigurationViewModel != null)
                {
                    return actionConfigurationViewModel;
                }

                var actionConfigRepo = VideoAnalyserApplication.ActionConfigRepo;
                if (actionConfigRepo == null)
                {
                    return null;
                }

                if (VideoAnalysis == null)
                {
                    return null;
                }

                // Get the configuration of the analysis
                var defaultConfig = actionConfigRepo.GetById(VideoAnalysis.ActionConfigurationId);

                // If unable to find an action configuration set the default action configuration
                if (defaultConfig == null)
                {
                    defaultConfig = actionConfigRepo.GetDefault() ?? actionConfigRepo.GetByDefaultSportType();
                }

                // If unable to load anything, no configuration has been defined yet
                if (defaultConfig == null)
                {
                    return null;
                }

                // Reading this getter can write: SetNewConfiguration stores the found
                // configuration's Id on the analysis, so a fallback choice becomes the analysis's
                // configuration id.
                SetNewConfiguration(defaultConfig);

                return actionConfigurationViewModel;
            }
        }

        /// <summary>
        /// Swaps in a new configuration view model and moves the change handler to it, so only the
        /// current one triggers Refresh. VideoAnalysis must already be set, because the new Id is
        /// written to it.
        /// </summary>
        public void SetNewConfiguration(DBActionConfiguration actionConfig)
        {
            if (actionConfigurationViewModel != null)
            {
                // Detaching first stops the replaced view model from calling Refresh and
                // RefreshTaggingWindow after it is discarded.
                actionConfigurationViewModel.PropertyChanged -= OnConfigurationViewModelPropertyChanged;
            }

            // Force new initialisation
            actionConfigurationViewModel = new ConfigurationViewModel(actionConfig);
            actionConfigurationViewModel.PropertyChanged += OnConfigurationViewModelPropertyChanged;

            VideoAnalysis.ActionConfigurationId = actionConfig.Id;
            RefreshTaggingWindow?.Invoke();
        }

        /// <summary>
        /// Any property change on the configuration refreshes all bindings, ActionList included,
        /// and the tagging window.
        /// </summary>
        private void OnConfigurationViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Refresh();
            RefreshTaggingWindow?.Invoke();
        }

        /// <summary>
        /// Returns an empty sequence instead of null when no configuration can be resolved, so
        /// callers that enumerate it, such as StopActionRecording and ResetActionTemplate, need no
        /// check. The first read may build the configuration.
        /// </summary>
        public IEnumerable<ActionTemplateViewModel> ActionList
        {
            get
            {
                if (ConfigurationViewModel == null)
                {
                    return Array.Empty<ActionTemplateViewModel>();
                }

                return ConfigurationViewModel.AllActions;
            }
        }

        /// <summary>
        /// Same rule as ActionList: empty when no configuration exists. The IsChecked flags of its
        /// items hold the player and label selection used by the next tag.
        /// </summary>
        public IEnumerable<PlayerOrLabelViewModel> PlayersAndLabelsList
        {
            get
            {
                if (ConfigurationViewModel == null)
                {
                    return Array.Empty<PlayerOrLabelViewModel>();
                }

                return ConfigurationViewModel.PlayersAndLabels;
            }
        }

        #region Commands

        /// <summary>
        /// Gets or sets the  update value video action is good command.
        /// This command is used to update the value updateValueVideoActionIsGoodCommand
        /// </summary>
        /// <value>The update value video action is good command.</value>
        public Command VideoActionToggleIsGoodCommand { get; set; }

        /// <summary>
        /// Gets or sets the  update value video action is bad command.
        /// This command is used to update the value updateValueVideoActionIsBadCommand
        /// </summary>
        /// <value>The update value video action is bad command.</value>
        public Command VideoActionToggleIsBadCommand { get; set; }

        /// <summary>
        /// Gets or sets the  update value video action is favorite command.
        /// This command is used to update the value updateValueVideoActionIsFavoriteCommand
        /// </summary>
        /// <value>The update value video action is favorite command.</value>
        public Command VideoActionToggleIsFavoriteCommand { get; set; }

        /// <summary>
        /// Gets or sets the  stop all action recording.
        /// End all actions and adds new instances of action to the analysis.
        /// </summary>
        /// <value>The stop all action recording.</value>
        public Command StopAllActionRecording { get; set; }

        /// <summary>
        /// Gets or sets the  open search.
        /// Open dialog with a list to search on active Action templates depending on the current ActionType.
        /// </summary>
        /// <value>The open search.</value>
        public Command OpenSimpleSearchOrTagNewDialog { get; set; }

        /// <summary>
        /// When this is null, ShowTaggingWindow does nothing.
        /// </summary>
        public Command OpenTaggingPanelAsDialogCommand { get; set; }

        /// <summary>Quick tagging: starts an unnamed recording at the current time.</summary>
        public Command RecordActionCommand { get; set; }

        /// <summary>Players followed by the tracker, newest last.</summary>
        public ObservableCollection<TrackedVideoPlayer> TrackedVideoPlayers { get; } = new();

        /// <summary>Action templates set up for a person, by person name.</summary>
        public Dictionary<string, List<ActionTemplateViewModel>> ActionTemplatesByPerson { get; } = new();

        public StatisticsPlayerViewModel StatisticsPlayerViewModel { get; } = new();

        /// <summary>Opens the tagging panel for the given template list through the view's command.</summary>
        public Task ShowTaggingWindow(ConfigurationViewModel templates)
        {
            // Returns a completed task right away; nothing here waits for the panel to close.
            OpenTaggingPanelAsDialogCommand?.Execute(templates);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets or sets the  show help popup command.
        /// This command is used to update the value showHelpPopupCommand
        /// </summary>
        /// <value>The request popup command.</value>
        public Command ShowHelpPopupCommand { get; set; }


        /// <summary>
        /// Gets or sets the toggle  delete video action command.
        /// This command is used to update the value deleteVideoActionCommand
        /// </summary>
        public Command VideoActionDeleteCommand { get; set; }

        public Command VideoActionRenameCommand { get; set; }

        /// <summary>
        /// Gets or sets the edit time command.
        /// </summary>
        /// <value>
        /// The edit time command.
        /// </value>
        public Command VideoActionEditTimeCommand { get; set; }

        /// <summary>
        /// Gets or sets the  play video action command.
        /// This command is used to update the value playVideoActionCommand
        /// </summary>
        /// <value>The play video action command.</value>
        public Command VideoActionPlayCommand { get; set; }

        /// <summary>
        /// Gets or sets the  set video speed command.
        /// This command is used to update the value setVideoSpeedCommand
        /// </summary>
        /// <value>The set video speed command.</value>
        public Command VideoPlayerSetVideoSpeedCommand { get; set; }

        /// <summary>
        /// Gets or sets the step backward command.
        /// </summary>
        /// <value>
        /// The step backward command.
        /// </value>
        public Command VideoPlayerStepBackwardCommand { get; set; }
        public Command VideoPlayerFrameStepForwardCommand { get; set; }

        /// <summary>
        /// Gets or sets the  toggle play command.
        /// This command is used to update the value togglePlayCommand
        /// </summary>
        /// <value>The toggle play command.</value>
        public Command VideoPlayerTogglePlayCommand { get; set; }

        /// <summary>
        /// Gets or sets the step forward command.
        /// </summary>
        /// <value>
        /// The step forward command.
        /// </value>
        public Command VideoPlayerStepForwardCommand { get; set; }

        public Command VideoPlayerFrameStepBackwardCommand { get; set; }


        /// <summary>
        /// Gets or sets the  show draw view command.
        /// This command is used to update the value showDrawViewCommand
        /// </summary>
        /// <value>The show draw view command.</value>
        public Command ShowDrawViewCommand { get; set; }

        public Command GoBackCommand { get; set; }

        /// <summary>
        /// Gets or sets the launch edit tagged action dialog command.
        /// </summary>
        /// <value>
        /// The launch edit tagged action dialog command.
        /// </value>
        public Command LaunchEditTaggedActionDialogCommand { get; set; }

        /// <summary>
        /// Gets or sets the edit action command.
        /// This command launches the EditActionDialog popup, allowing the user to edit the action.
        /// </summary>
        /// <value>The edit action command.</value>
        public Command EditActionCommand { get; set; }

        /// <summary>
        /// Gets the save command.
        /// This commands saves the current analysis
        /// </summary>
        /// <value>
        /// The save command.
        /// </value>
        public Command SaveAnalysisCommand { get; private set; }

        /// <summary>
        /// Gets or sets the  delete last tagged video action command.
        /// This command is used to update the value deleteLastTaggedVideoActionCommand
        /// </summary>
        /// <value>The delete last tagged video action command.</value>
        public Command DeleteLastTaggedVideoActionCommand { get; set; }

        /// <summary>
        /// Gets or sets the escape key command.
        /// This command is used when the Escape key is pressed
        /// </summary>
        public Command EscapeKeyCommand { get; set; }

        public Command TogglePassthroughFromLiveCommand { get; set; }

        /// <summary>
        /// The CanExecute predicates tie commands to the player mode. CanPause is false while
        /// passthrough is active, which blocks edit time, draw view and play toggle. Coarse
        /// stepping checks IsPassthroughPlayer. Deleting the last tag needs at least one tag. The
        /// passthrough toggle needs the cool-down lock released and a session source player.
        /// </summary>
        private void InitializeCommands()
        {
            VideoActionToggleIsGoodCommand = new RelayCommand<object>(ExecuteToggleIsGood, (_) => true);
            VideoActionToggleIsBadCommand = new RelayCommand<object>(ExecuteToggleIsBad, (_) => true);
            VideoActionToggleIsFavoriteCommand = new RelayCommand<object>(ExecuteToggleIsFavorite, (_) => true);
            VideoActionDeleteCommand = new RelayCommand<object>(ExecuteDeleteVideoAction, (_) => true);
            VideoActionEditTimeCommand = new RelayCommand<object>(ExecuteEditVideoActionTime, (_) => CanPause);
            VideoActionPlayCommand = new RelayCommand<object>(ExecutePlayVideoAction, (_) => true);
            EditActionCommand = new RelayCommand<object>(ExecuteEditAction, (_) => true);
            LaunchEditTaggedActionDialogCommand = new RelayCommand<VideoActionViewModel>((VideoActionViewModel vamv) => LaunchEditTaggedActionDialog(vamv));
            VideoActionRenameCommand = new RelayCommand<VideoActionViewModel>((VideoActionViewModel videoActionViewModel) => RenameVideoAction(videoActionViewModel));
            VideoPlayerSetVideoSpeedCommand = new RelayCommand<object>(ExecuteSetVideoSpeed, (_) => true);
            VideoPlayerStepBackwardCommand = new RelayCommand<object>(ExecuteStepBackward, (_) => !VideoPlayer.IsPassthroughPlayer);
            VideoPlayerStepForwardCommand = new RelayCommand<object>(ExecuteStepForward, (_) => !VideoPlayer.IsPassthroughPlayer);
            VideoPlayerFrameStepBackwardCommand = new RelayCommand<object>(ExecuteFrameStepBackward, (_) => true);
            VideoPlayerFrameStepForwardCommand = new RelayCommand<object>(ExecuteFrameStepForward, (_) => true);
            StopAllActionRecording = new RelayCommand(ExecuteStopAllActionRecording, () => true);
            SaveAnalysisCommand = new RelayCommand(SaveChanges, () => true);
            ShowHelpPopupCommand = new RelayCommand(ExecuteShowHelpPopup, () => true);
            ShowDrawViewCommand = new RelayCommand<object>(ExecuteShowDrawView, (_) => CanPause);
            GoBackCommand = new RelayCommand(ExecuteGoBack, () => true);
            VideoPlayerTogglePlayCommand = new RelayCommand(ExecuteTogglePlay, () => CanPause);
            DeleteLastTaggedVideoActionCommand = new RelayCommand(ExecuteDeleteLastTaggedAction, () => TaggedVideoActions.Count > 0);
            TogglePassthroughFromLiveCommand = new RelayCommand(ExecuteTogglePassthrough, () => !_togglePassthroughLock && Session?.SourcePlayer != null);
            EscapeKeyCommand = new RelayCommand<object>(ExecuteEscapeKey, null);
            OpenSimpleSearchOrTagNewDialog = new RelayCommand(ExecuteOpenSimpleSearchOrTagNewDialog, () => true);
            RecordActionCommand = new RelayCommand(() => StartAnonymousActionRecording(), () => true);
        }

        /// <summary>
        /// Two kinds of parameter. A tagged or recording clip is flipped, mirrored to its template
        /// if it is still recording, and saved. A template is flipped and copied to the recording
        /// instance of the same action, without saving; that instance is saved when its recording
        /// stops.
        /// </summary>
        private void ExecuteToggleIsGood(object parameter)
        {
            if (parameter is VideoActionViewModel videoAction)
            {
                videoAction.IsGood = !videoAction.IsGood;
                SyncRecordingActionStateToTemplate(videoAction);
                SaveChanges();
            }
            else if (parameter is ActionTemplateViewModel currentAction)
            {
                currentAction.IsGood = !currentAction.IsGood;

                // Also update the matching video action template
                var matchingAction = NowRecordingActions.FirstOrDefault(a => a.Action == currentAction.Action);
                if (matchingAction != null)
                {
                    matchingAction.IsGood = currentAction.IsGood;
                    RefreshVideoPlayerControl?.Invoke();
                }
            }
        }

        private void ExecuteToggleIsBad(object parameter)
        {
            if (parameter is VideoActionViewModel videoAction)
            {
                videoAction.IsBad = !videoAction.IsBad;
                SyncRecordingActionStateToTemplate(videoAction);
                SaveChanges();
            }
            else if (parameter is ActionTemplateViewModel currentAction)
            {
                currentAction.IsBad = !currentAction.IsBad;

                // Also update the matching video action template
                var matchingAction = NowRecordingActions.Where(a => a.Action == currentAction.Action).FirstOrDefault();
                if (matchingAction != null)
                {
                    matchingAction.IsBad = currentAction.IsBad;
                    RefreshVideoPlayerControl?.Invoke();
                }
            }
        }

        private void ExecuteToggleIsFavorite(object parameter)
        {
            if (parameter is VideoActionViewModel videoAction)
            {
                videoAction.IsFavorite = !videoAction.IsFavorite;
                SyncRecordingActionStateToTemplate(videoAction);
                SaveChanges();
            }
            else if (parameter is ActionTemplateViewModel currentAction)
            {
                currentAction.IsFavorite = !currentAction.IsFavorite;

                // Also update the matching video action template
                var matchingAction = NowRecordingActions.Where(a => a.Action == currentAction.Action).FirstOrDefault();
                if (matchingAction != null)
                {
                    matchingAction.IsFavorite = currentAction.IsFavorite;
                    RefreshVideoPlayerControl?.Invoke();
                }
            }
        }

        /// <summary>
        /// Null means every recording, and true unchecks all players and labels once afterwards.
        /// </summary>
        private void ExecuteStopAllActionRecording()
        {
            StopActionRecording(null, true);
        }

        /// <summary>
        /// Executes the open simple search.
        /// </summary>
        private void ExecuteOpenSimpleSearchOrTagNewDialog()
        {
            // Get the state of the video player
            var state = VideoPlayer.GetCurrentState();

            // Pause current video
            VideoPlayer.Pause();

            // Hotkeys stay off while the search dialog has focus. Both the confirm and the cancel
            // callbacks turn them back on and restore focus.
            DisableHotkeys();

            // The state captured before pausing decides resumption: each callback plays again only
            // if the player was PLAYING when the dialog opened.
            var searchDialogView = new SearchActionPlayerLabelDialog(this,
                Labels.GetLabel("TagActionDialog_Button_StartRecording"),
                (obj) =>
                {
                    EnableHotkeys();

                    // Resume video
                    if (state == VideoPlayerState.PLAYING)
                    {
                        VideoPlayerPlay();
                    }

                    // Start New Video Action
                    if (obj == null)
                    {
                        // A null result means the user chose to start recording without picking a
                        // template.
                        StartAnonymousActionRecording();
                    }

                    // add a new video action
                    else if (obj is ActionTemplateViewModel actionTemplateViewModel)
                    {
                        AddAction(actionTemplateViewModel);
                    }

                    // Moves each recording instance's picked players into its players and labels,
                    // then empties the pick list. ToList takes a snapshot, so changes to
                    // NowRecordingActions cannot disturb the loop.
                    foreach (var nowRecordingAction in NowRecordingActions.ToList())
                    {
                        nowRecordingAction.SetPlayersAndLabels(new ArrayFacade<string>(nowRecordingAction.SelectedPlayers.ToArray()));
                        nowRecordingAction.SelectedPlayers.Clear();
                    }

                    Focus();

                    // AddAction may already have closed the dialog through the dialog service;
                    // this call closes it regardless.
                    VideoAnalyserApplication.DialogService.CloseDialog();
                },
                () =>
                {
                    EnableHotkeys();

                    // Resume video if it was playing before the dialog was opened
                    if (state == VideoPlayerState.PLAYING)
                    {
                        VideoPlayerPlay();
                    }

                    VideoAnalyserApplication.DialogService.CloseDialog();
                    Focus();
                }
            );

            VideoAnalyserApplication.DialogService.ShowDialog(searchDialogView);
        }

        /// <summary>
        /// Executes the show help popup.
        /// </summary>
        private void ExecuteShowHelpPopup()
        {
            // Switching to the UI thread, because otherwise you get an InvalidOperationException to combine search control with the DialogService
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                var viewModel = new HelpDialogViewModel();
                viewModel.LanguageCode = AppSettings.Get(AppSettings.Key.CurrentLanguageCode);

                return DialogService.ShowHelpDialog(viewModel);
            });
        }

        /// <summary>
        /// Executes the delete video action.
        /// </summary>
        /// <param name="parameter"> video action to be deleted</param>
        private void ExecuteDeleteVideoAction(object parameter)
        {
            // Only a VideoActionViewModel is accepted; other parameters are ignored. Removal
            // happens only after a yes in the confirmation dialog, and
            // RemoveFromTaggedVideoActions saves.
            if (parameter is not VideoActionViewModel videoAction)
            {
                return;
            }

            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                if (await DialogService.ShowYesNoDialog(Labels.GetLabel("AnalyseActionDeleteConfirmation")))
                {
                    RemoveFromTaggedVideoActions(videoAction);
                }
            });
        }

        /// <summary>
        /// Executes the edit video action time.
        /// </summary>
        /// <param name="parameter">The video action.</param>
        private void ExecuteEditVideoActionTime(object parameter)
        {
            if (parameter is not VideoActionViewModel videoActionVM)
            {
                return;
            }

            // Setting CurrentVideoAction starts playing the clip from its start. The pause right
            // after leaves the player on that frame while the dialog is open.
            this.CurrentVideoAction = videoActionVM;
            this.VideoPlayer.Pause();

            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // Each time bound is passed as a getter and setter pair, so edits in the dialog
                // write straight into the clip and redraw the player control, with no separate
                // save step here.
                await DialogService.ShowEditActionTimeDialog(videoActionVM.VideoFilepath,
                        (
                            () => { return videoActionVM.StartTime; },
                            (double time) => { videoActionVM.StartTime = time; RefreshVideoPlayerControl?.Invoke(); }
                        ),
                        (
                            () => { return videoActionVM.EndTime; },
                            (double time) => { videoActionVM.EndTime = time; RefreshVideoPlayerControl?.Invoke(); }
                        ),
                        () => { DialogService.CloseDialog(); RefreshVideoPlayerControl?.Invoke(); },
                        (string m) => { Logger.LogInfo("[EditActionTimeDialog] " + m); }
                    );

                return;
            });
        }

        /// <summary>
        /// Executes the play video action.
        /// </summary>
        /// <param name="parameter">The video action.</param>
        private void ExecutePlayVideoAction(object parameter)
        {
            // The parameter is optional. A VideoActionViewModel becomes the selection; anything
            // else falls back to the current SelectedTaggedAction. Nothing happens if neither
            // gives a clip.
            if (parameter != null)
            {
                if (parameter is VideoActionViewModel selectedVideoActionVM)
                {
                    SelectedTaggedAction = selectedVideoActionVM;
                }
            }

            var videoActionVM = SelectedTaggedAction;
            if (videoActionVM == null)
            {
                return;
            }

            // Exit passthrough before playing a recorded action
            if (VideoPlayer.UsingPassthrough())
            {
                TogglePassthroughFromLive();
            }

            // The CurrentVideoAction setter does the playing: it bumps clipEpoch and plays from
            // the clip's start to its end.
            this.CurrentVideoAction = videoActionVM;
        }

        /// <summary>
        /// Executes the edit action.
        /// </summary>
        /// <param name="parameter">The video action.</param>
        private void ExecuteEditAction(object parameter)
        {
            if (parameter is not VideoActionViewModel videoActionVM)
            {
                return;
            }

            // Finds the analysis's configuration by scanning GetAll for its ActionConfigurationId.
            // Without a match the command does nothing.
            var actionConfigRepo = VideoAnalyserApplication.ActionConfigRepo;
            var actionConfig = actionConfigRepo.GetAll().FirstOrDefault(i => i.Id == VideoAnalysis.ActionConfigurationId);
            if (actionConfig == null)
            {
                return;
            }

            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                var editActionDialogView = new EditActionDialog(
                    actionConfig,
                    Labels.GetLabel("EditActionDialog_Title"),
                    (DBActionTemplate a) =>
                    {

                        if (videoActionVM == null || a == null)
                        {
                            DialogService.CloseDialog();
                            return;
                        }

                        // Only the name and the type are copied from the chosen template; the
                        // clip's times, flags and remark are kept.
                        videoActionVM.ActionName = a.Name;
                        videoActionVM.ActionType = a.ActionType;
                        SaveChanges();

                        DialogService.CloseDialog();
                    }
                );

                DialogService.ShowDialog(editActionDialogView);
            });
        }

        /// <summary>
        /// Executes the show draw view.
        /// </summary>
        private async void ExecuteShowDrawView(object parameter)
        {
            // async void because a command handler cannot be awaited. With no tagged clips it
            // shows a message and returns to tab 0 instead of navigating.
            if (TaggedVideoActions.Count == 0)
            {
                await DialogService.ShowOkMessageBox(VideoAnalyserApplication.Name, Labels.GetLabel("PreviewPlayError"));
                TabIndex = 0;
                return;
            }

            // The draw view receives the analysis first, then the command parameter if one was
            // given.
            List<object> drawViewParams = new List<object>();
            drawViewParams.Add(VideoAnalysis);

            if (parameter != null)
            {
                drawViewParams.Add(parameter);
            }

            // A live source keeps playing; only non-live playback is paused before switching
            // views.
            if (VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING
                && !VideoPlayer.IsLive())
            {
                VideoPlayer.Pause();
            }

            NavigationService.ShowView("Draw", parameters: drawViewParams);
        }

        /// <summary>
        /// Executes the  go back command.
        /// </summary>
        private void ExecuteGoBack()
        {
            // An analysis of Type 3 asks for confirmation before leaving; other types go back at
            // once.
            if (VideoAnalysis.Type == 3)
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (await DialogService.ShowYesNoDialog(Labels.GetLabel("AnalyseExitConfirmation")))
                    {
                        NavigationService.GoBack();
                    }
                });
            }
            else
            {
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Executes the  toggle play command.
        /// </summary>
        private void ExecuteTogglePlay()
        {
            // PAUSED and STOPPED resume at the current position and at the stored speed.
            switch (VideoPlayer.GetCurrentState())
            {
                case VideoPlayerState.PAUSED:
                case VideoPlayerState.STOPPED:
                    VideoPlayerPlay();
                    break;
                case VideoPlayerState.PLAYING:
                    VideoPlayer.Pause();
                    break;
                case VideoPlayerState.ENDED:
                    if (VideoAnalysis.Type == 3)
                    {
                        // For Type 3, ENDED restarts two seconds before the known duration: with
                        // VideoDuration 120, playback resumes at 118.
                        VideoPlayerPlay(VideoDuration - 2, 86396.400);
                    }
                    else
                    {
                        VideoPlayerPlay();   
                    }
                    break;
            }
        }

        /// <summary>
        /// Executes the delete last tagged video action.
        /// </summary>
        private void ExecuteDeleteLastTaggedAction()
        {
            // The item is read inside the UI-thread callback, and the prompt names it.
            // LastOrDefault picks the most recently added tag, which can differ from the latest
            // one by StartTime.
            if (TaggedVideoActions.Count > 0)
            {
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    VideoActionViewModel videoActionVM = TaggedVideoActions.LastOrDefault();
                    if (await DialogService.ShowYesNoDialog(Labels.GetLabel("SettingsDelAction_1") + " '" + videoActionVM?.ActionName + "' " + Labels.GetLabel("SettingsDelPart_1")))
                    {
                        if (videoActionVM != null)
                        {
                            RemoveFromTaggedVideoActions(videoActionVM);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Escape first closes an open dialog; only when no dialog is open does it cancel the
        /// latest recording.
        /// </summary>
        private void ExecuteEscapeKey(object o)
        {
            // If there is a dialog open, just close it
            if (VideoAnalyserApplication.DialogService.IsDialogOpen)
            {
                VideoAnalyserApplication.DialogService.CloseDialog();
            }
            else
            {
                // Otherwise if an instance of action is recording, cancel the last one.
                if (this.NowRecordingActions.Count > 0)
                {
                    // The cancelled instance is dropped, not stopped. It leaves
                    // NowRecordingActions without passing through AddToTaggedActions, so no tag is
                    // created, and its template flags are reset.
                    var recordingAction = NowRecordingActions.LastOrDefault();
                    if (recordingAction != null)
                    {
                        var matchingActionTemplate = ActionList.FirstOrDefault(a => a.Action == recordingAction.Action);
                        if (matchingActionTemplate != null)
                        {
                            matchingActionTemplate.IsRecording = false;
                            matchingActionTemplate.IsSelected = false;
                        }

                        NowRecordingActions.Remove(recordingAction);
                        // IsActionRecordingInProgress is derived from the count, so its change is
                        // raised by hand.
                        SetOnPropertyChangedForExternal("IsActionRecordingInProgress");
                        ResetActionTemplate(recordingAction);
                    }
                }
            }
        }

        /// <summary>
        /// The lock is set before toggling and cleared one second later on the thread pool. Until
        /// then the command's CanExecute returns false.
        /// </summary>
        private void ExecuteTogglePassthrough()
        {
            _togglePassthroughLock = true;
            TogglePassthroughFromLive();

            // Prevent toggling again too quickly
            Task.Run(() =>
            {
                Thread.Sleep(1000);
                _togglePassthroughLock = false;
            });
        }

        private void ExecuteSetVideoSpeed(object parameter)
        {
            // A string steps through AvailableVideoSpeedValues: "-1" moves one step slower, any
            // other string one step faster, clamped at both ends. From 1.00 (index 4), "-1" gives
            // 0.66 and "1" gives 1.50; at 8.00 a faster step stays at 8.00.
            if (parameter is string direction)
            {
                // If the current speed is not in the list, IndexOf returns -1. Both neighbours
                // then become index 0, so either direction selects 0.25.
                int currentIndex = AvailableVideoSpeedValues.IndexOf(VideoPlayerSpeed);
                int previousIndex = Math.Max(0, currentIndex - 1);
                int nextIndex = Math.Min(AvailableVideoSpeedValues.Count - 1, currentIndex + 1);

                if (direction == "-1")
                {
                    VideoPlayerSpeed = AvailableVideoSpeedValues[previousIndex];
                    return;
                }

                VideoPlayerSpeed = AvailableVideoSpeedValues[nextIndex];
                return;
            }

            // Any non-string parameter must be a boxed double, because this is an unboxing cast.
            VideoPlayerSpeed = (double)parameter;
        }

        /// <summary>
        /// The parameter is a boxed double in seconds. The target is clamped at zero, while
        /// ExecuteStepForward adds without an upper bound.
        /// </summary>
        private void ExecuteStepBackward(object parameter)
        {
            double newTime = Math.Max(0, CurrentVideoTime - (double)parameter);
            this.VideoPlayer.SetCurrentTime(newTime);
        }

        private void ExecuteStepForward(object parameter)
        {
            double newTime = CurrentVideoTime + (double)parameter;
            this.VideoPlayer.SetCurrentTime(newTime);
        }

        /// <summary>
        /// A playing video is paused first. After that the step runs only in PAUSED, so a STOPPED
        /// or ENDED player ignores it.
        /// </summary>
        private void ExecuteFrameStepBackward(object parameter)
        {
            if (this.VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
            {
                this.VideoPlayer.Pause();
            }

            if (this.VideoPlayer.GetCurrentState() != VideoPlayerState.PAUSED)
            {
                return;
            }

            double step = 0;
            // The step may arrive as a double, a float or an invariant-culture string. An
            // unparsable string or any other type leaves it at zero.
            if (parameter is double || parameter is float)
            {
                step = Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
            }

            if (parameter is string stepText)
            {
                double.TryParse(stepText, NumberStyles.Float, CultureInfo.InvariantCulture, out step);
            }

            // Step back at least one frame
            if (this.VideoPlayer.GetFramerate() > 0 && step <= 1.1 / (1e-06 + this.VideoPlayer.GetFramerate()))
            {
                // At 25 fps the minimum is 1.1 / 25.000001, about 0.044 s, so a requested 0.04
                // becomes 0.044. With a frame rate of 0 or less the requested step is used as
                // given.
                step = 1.1 / (1e-06 + this.VideoPlayer.GetFramerate());
            }

            double newTime = Math.Max(0, CurrentVideoTime - step);
            this.VideoPlayer.SetCurrentTime(newTime);
        }

        /// <summary>
        /// Same pause and parse rules as ExecuteFrameStepBackward, but with no minimum step and no
        /// upper clamp, so a zero step leaves the time unchanged.
        /// </summary>
        private void ExecuteFrameStepForward(object parameter)
        {
            if (this.VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
            {
                this.VideoPlayer.Pause();
            }

            if (this.VideoPlayer.GetCurrentState() != VideoPlayerState.PAUSED)
            {
                return;
            }

            double step = 0;
            if (parameter is double || parameter is float)
            {
                step = Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
            }

            if (parameter is string stepText)
            {
                double.TryParse(stepText, NumberStyles.Float, CultureInfo.InvariantCulture, out step);
            }

            double newTime = CurrentVideoTime + step;
            this.VideoPlayer.SetCurrentTime(newTime);
        }

        /// <summary>
        /// Resets the recovery and frame state before a new source is opened.
        /// </summary>
        public void PrepareForNewSource()
        {
            linkRecovery.Reset();
            linkSourceProducedFrame = false;
            Interlocked.Exchange(ref zeroFrameEndedRetries, 0);
            // Bumping both epochs makes in-flight work tied to the previous source obsolete: a
            // delayed frameless replay sees clipEpoch changed, and an earlier recovery re-open
            // sees openEpoch changed.
            Interlocked.Increment(ref openEpoch);
            Interlocked.Increment(ref clipEpoch);
        }

        static readonly TimeSpan ZeroFrameRetryDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Bounded auto-replay for playthroughs that ended with no rendered frame. Each call gives
        /// up, escalates to link recovery, or schedules one replay two seconds later on the UI
        /// thread. It does nothing while a re-open is already recovering.
        /// </summary>
        private void HandleFramelessEnded()
        {
            // A failed re-open is already handling this playthrough.
            if (linkRecovery.State == LinkOpenRecovery.Phase.Recovering)
            {
                return;
            }
            else
            {
                string src = VideoAnalysis?.VideoFilePath;
                // The link cap applies only until the link has rendered once. After that, or for a
                // local path, the larger local cap is used.
                bool isLink = !linkSourceProducedFrame
                    && LinkOpenRecovery.IsRecoverableLink(src);
                int zeroFrameRetryCap = isLink ? ZeroFrameRetryCapLink : ZeroFrameRetryCapLocal;
                // A local directory source skips both the cap check and the final probe, so its
                // replays continue for as long as frameless ENDED events keep arriving.
                bool directoryHls = !isLink
                    && !string.IsNullOrEmpty(src)
                    && Directory.Exists(src);

                // Example for a local file with cap 10: calls 1 to 9 replay (from the clip's end
                // when one is selected), call 10 probes from zero, and the 11th logs that retries
                // are exhausted. A link at cap 3 tries a re-open instead, and if none can start it
                // reports the failure once.
                if (!directoryHls && Volatile.Read(ref zeroFrameEndedRetries) >= zeroFrameRetryCap)
                {
                    if (isLink)
                    {
                        if (TryBeginLinkRecovery())
                        {
                            return;
                        }
                        else if (linkRecovery.TryMarkReported(out int ticket))
                        {
                            ShowLinkRecoveryFailedAndGoBack(src, ticket);
                            return;
                        }
                    }
                    else
                    {
                        Logger.LogInfo("* Frameless-ENDED retries exhausted - auto-replay stays off until a frame renders or the duration grows.");
                        return;
                    }

                    return;
                }

                // Interlocked.Increment returns the new count, so the attempt that equals the cap
                // is the final probe.
                int attempt = Interlocked.Increment(ref zeroFrameEndedRetries);
                bool finalProbe = !directoryHls && attempt == zeroFrameRetryCap;
                // The epoch and the current clip are captured now, so the delayed replay can tell
                // whether the clip was switched or a new source was opened during the delay.
                int clip = Volatile.Read(ref clipEpoch);
                ViewModels.VideoActionViewModel action = this.CurrentVideoAction;
                Logger.LogInfo($"* Playback ended with no rendered frames - delayed auto-replay {attempt}/{zeroFrameRetryCap}" +
                    (finalProbe ? " (probing from start)" : "") + ".");
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await Task.Delay(ZeroFrameRetryDelay);
                    if (clip != Volatile.Read(ref clipEpoch))
                    {
                        // Clip changed
                        return;
                    }
                    // Playback that restarted by other means during the delay is left alone.
                    if (this.VideoPlayer.GetCurrentState() != VideoPlayerState.ENDED)
                    {
                        return;
                    }
                    
                    // Regular attempts resume from the clip's end, as the normal ENDED path does.
                    // The final probe plays from zero; both pause when the run ends. With no clip,
                    // playback simply restarts from zero.
                    if (action != null && !finalProbe)
                    {
                        this.VideoPlayer.Play(action.EndTime, 50000,
                                              onVideoPlayerEnded: () => this.VideoPlayer.Pause());
                    }
                    else if (action != null)
                    {
                        this.VideoPlayer.Play(0, 50000,
                                              onVideoPlayerEnded: () => this.VideoPlayer.Pause());
                    }
                    else
                    {
                        this.VideoPlayer.Play(0, 50000);
                    }
                });
            }
        }


        /// <summary>
        /// Attempts to begin a background re-open of a failed link.
        /// </summary>
        private bool TryBeginLinkRecovery()
        {
            // Returns false when LinkOpenRecovery does not start a new attempt. The re-open closes
            // the player, opens the analysis video again and passes stillCurrent as proceed, so a
            // superseded attempt neither attaches nor resumes playback. Status text is posted to
            // PreVideoMessage on the UI thread.
            return linkRecovery.TryBegin(
                reopen: async stillCurrent =>
                {
                    VideoPlayer.CloseVideo();
                    var (result, ticket) = await OpenAnalysisVideoAsync(proceed: stillCurrent);
                    // A failed attempt closes the player again only if no newer open has started
                    // since; once one has, the player belongs to it.
                    if (!result && ticket == this.openEpoch)
                    {
                        VideoPlayer.CloseVideo();
                    }
                },
                reportStatus: s => Dispatcher.UIThread.Post(() => PreVideoMessage = s),
                log: msg => Logger.LogInfo(msg));
        }

        /// <summary>
        /// Shows the link-recovery-failed message and navigates back (only once
        /// per failed link).
        /// </summary>
        private void ShowLinkRecoveryFailedAndGoBack(string failedPath, int ticket)
        {
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // The ticket from TryMarkReported goes stale if recovery is reset, for example by
                // leaving the view. Then neither the message nor the navigation happens.
                if (!linkRecovery.IsCurrent(ticket))
                {
                    return;
                }
                else
                {
                    // The message key depends on whether the link resolver is installed. The
                    // format string receives the failed path and the log path as its two
                    // arguments.
                    string resourceKey = VideoAnalyser.Infrastructure.YtDlpManager.IsResolverInstalledFast
                        ? "LinkRecovery_FailedContactSupport"
                        : VideoAnalyser.Infrastructure.YtDlpManager.MissingResolverMessageKey;
                    await DialogService.ShowOkMessageBox(VideoAnalyserApplication.Name,
                        string.Format(
                            Labels.GetLabel(resourceKey),
                            failedPath,
                            Resources.ResourceManager.GetLogPath()));
                    NavigationService.GoBack();
                    return;
                }
            });
        }

        /// <summary>
        /// Starts ffmpeg with the given arguments and all three standard streams redirected, then
        /// returns the running process so the caller can keep it. onText first receives the full
        /// command line, then each non-empty, trimmed stderr line.
        /// </summary>
        public static Process LaunchFfmpegProcess(string args, Action<string> onText, Action<bool> onExit)
        {
            string ffmpegFile = Resources.ResourceManager.GetFFmpegPath();
            onText?.Invoke(ffmpegFile + " " + args);

            Process p = new Process();

            p.StartInfo.FileName = ffmpegFile;
            p.StartInfo.Arguments = args;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;

            p.Start();

            // A pool task reads stderr line by line until the process exits, then reports the exit
            // through onText and calls onExit with false. IsStreamToLinkActive is fed through that
            // callback.
            Task.Run(() =>
            {
                while (p != null && !p.HasExited)
                {
                    string t = p.StandardError.ReadLine();
                    if (!string.IsNullOrEmpty(t))
                    {
                        onText?.Invoke(t.Trim());
                    }
                }

                onText?.Invoke("Process.HasExited is true");
                onExit?.Invoke(false);
            });

            return p;
        }

        #endregion

        /// <summary>
        /// Gets the current time of the video in seconds
        /// </summary>
        /// <returns>
        /// Video time in seconds including milliseconds
        /// </returns>
        public double CurrentVideoTime => VideoPlayerControl.Time;
        
        /// <summary>
        /// Gets or sets the video player volume.
        /// </summary>
        public double VideoPlayerVolume
        {
            get
            {
                if (VideoPlayer == null)
                {
                    return 0;
                }
                else
                {
                    return VideoPlayer.GetVolume();
                }
            }
            // The getter reads the volume back from the player instead of caching it; the setter
            // forwards the value and raises the change.
            set
            {
                if (VideoPlayer == null)
                {
                    return;
                }

                VideoPlayer.SetVolume(value);
                OnPropertyChanged(nameof(VideoPlayerVolume));
            }
        }

        /// <summary>
        /// Shared by the error callback, the frameless ENDED handler and the navigation methods.
        /// Reset is called on each navigation, in Dispose and in PrepareForNewSource.
        /// </summary>
        readonly LinkOpenRecovery linkRecovery = new LinkOpenRecovery();

        /// <summary>
        /// Gets or sets the video player.
        /// </summary>
        private VideoPlayer.VideoPlayer videoPlayer;

        /// <summary>
        /// Gets the current video.
        /// </summary>
        public VideoPlayer.VideoPlayer VideoPlayer
        {
            get
            {
                // Created on first access. The constructor's handler wiring is that first access,
                // so the player exists for the whole life of this model.
                if (this.videoPlayer == null)
                {
                    this.videoPlayer = new();
                }

                return this.videoPlayer;
            }
        }

        #region Backing Properties

        /// <summary>
        /// The source list of tags. OrderedTaggedVideoActions and RecentTaggedVideoActions below
        /// are rebuilt from it on every change.
        /// </summary>
        readonly ObservableCollection<VideoActionViewModel> taggedVideoActions = new();
        public readonly ObservableCollection<VideoActionViewModel> OrderedTaggedVideoActions = new();
        public readonly ObservableCollection<VideoActionViewModel> RecentTaggedVideoActions = new();
        /// <summary>
        /// Kept here as well as in the player because VideoPlayerPlay passes it on every play call,
        /// so the speed carries over seeks and clip changes.
        /// </summary>
        private double videoPlayerSpeed = 1;

        /// <summary>
        /// Gets the video player speed.
        /// </summary>
        /// <value>
        /// The video player speed.
        /// </value>
        public double VideoPlayerSpeed
        {
            get
            {
                if (VideoPlayer == null)
                {
                    return 0;
                }

                return videoPlayerSpeed;
            }
            set
            {
                if (VideoPlayer == null)
                {
                    return;
                }

                this.videoPlayerSpeed = value;

                VideoPlayer.SetSpeed(value);
                OnPropertyChanged(nameof(VideoPlayerSpeed));
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is video playing.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is video playing; otherwise, <c>false</c>.
        /// </value>
        public bool IsVideoPlaying => VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING;

        /// <summary>
        /// A new list on each read, sorted ascending. ExecuteSetVideoSpeed depends on that order to
        /// step one speed up or down, and on exact double equality to find the current speed.
        /// </summary>
        public static List<double> AvailableVideoSpeedValues => new List<double>
        {
            0.25,
            0.33,
            0.50,
            0.66,
            1.00,
            1.50,
            2.00,
            3.00,
            4.00,
            8.00
        };

        private ConfigurationViewModel actionConfigurationViewModel;

        private double currentVideoActionTime = 0;

        /// <summary>
        /// Starts false. The first assignment to CurrentVideoActionTime only sets it to true and
        /// discards the value; every later assignment is stored.
        /// </summary>
        private bool overide = false;

        /// <summary>
        /// Gets the current video start time.
        /// </summary>
        /// <value>
        /// The current video start time.
        /// </value>
        public double CurrentVideoStartTime
        {
            get
            {
                if (CurrentVideoAction == null)
                {
                    return 0;
                }

                return CurrentVideoAction.StartTime;
            }
        }

        /// <summary>
        /// Gets the end time of the current video.
        /// </summary>
        /// <value>
        /// The end time of the current video.
        /// </value>
        public double CurrentVideoEndTime
        {
            get
            {
                if (CurrentVideoAction == null)
                {
                    return 0;
                }

                return CurrentVideoAction.EndTime;
            }
        }

        public string PlayPauseToolTip
        {
            get
            {
                if (!IsVideoPlaying)
                {
                    return Labels.GetLabel("VideoPlayer_ToolTip_PlayVideo");
                }

                return Labels.GetLabel("VideoPlayer_ToolTip_PauseVideo");
            }
        }

        /// <summary>
        /// Gets or sets the current video action time.
        /// </summary>
        /// <value>
        /// The current video action time.
        /// </value>
        public double CurrentVideoActionTime
        {
            get => currentVideoActionTime;
            // After that first call, values are clamped into the current clip: with a clip from 10
            // to 15, setting 17 stores 15 and setting 8 stores 10. Once armed, a
            // CurrentVideoAction is required.
            set
            {
                if (this.VideoPlayer == null)
                {
                    return;
                }

                if (overide != true)
                {
                    overide = true;
                    return;
                }

                currentVideoActionTime = value;

                if (currentVideoActionTime < CurrentVideoAction.StartTime)
                {
                    currentVideoActionTime = CurrentVideoAction.StartTime;
                }

                if (currentVideoActionTime > CurrentVideoAction.EndTime)
                {
                    currentVideoActionTime = CurrentVideoAction.EndTime;
                }

                OnPropertyChanged(nameof(CurrentVideoActionTime));
            }
        }

        /// <summary>
        /// Status shown before the video appears; written by the live startup and by the recovery
        /// status callback.
        /// </summary>
        public string preVideoMessage = "Loading ...";
        private bool canPause = true;

        /// <summary>
        /// Turned false while passthrough is active; several commands use it in their CanExecute.
        /// </summary>
        public bool CanPause
        {
            get => canPause;
            set
            {
                canPause = value;
                OnPropertyChanged(nameof(CanPause));
            }
        }

        public string PreVideoMessage
        {
            get => preVideoMessage; set
            {
                // Equal values are ignored, so repeated polling updates raise no redundant change
                // notifications.
                if (preVideoMessage.Equals(value))
                {
                    return;
                }

                preVideoMessage = value;
                OnPropertyChanged(nameof(PreVideoMessage));
            }
        }

        /// <summary>
        /// Case-insensitive check for the http, https and s3 prefixes. Null or empty is not a link.
        /// </summary>
        public static bool IsLink(string video)
        {
            if (string.IsNullOrEmpty(video))
            {
                return false;
            }

            if (video.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || video.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || video.StartsWith("s3://", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True for a link, an existing file, or an existing directory whose path ends in ".hls".
        /// It is passed to RelinkVideoFilePath as the availability test.
        /// </summary>
        public static bool IsVideoSourceAvailable(string video)
        {
            return IsLink(video)
                || File.Exists(video)
                || (Directory.Exists(video) && video.EndsWith(".hls"));
        }

        // Array index 0 - TabIndex "Tagging"
        // Array index 1 - TabIndex "Videos"
        public int TabIndex
        {
            get { return tabIndex; }
            set
            {
                tabIndex = value;
                OnPropertyChanged(nameof(TabIndex));
            }
        }

        public ObservableCollection<VideoActionViewModel> TaggedVideoActions => taggedVideoActions;

        private VideoActionViewModel selectedTaggedAction;
        public VideoActionViewModel SelectedTaggedAction
        {
            get { return selectedTaggedAction; }
            set
            {
                selectedTaggedAction = value;
                OnPropertyChanged(nameof(SelectedTaggedAction));
            }
        }

        private DBVideoAnalysis videoAnalysis;

        /// <summary>
        /// Gets or sets the video analysis.
        /// </summary>
        /// <value>
        /// The video analysis.
        /// </value>
        public DBVideoAnalysis VideoAnalysis
        {
            get { return videoAnalysis; }
            // Setting the analysis appends its actions to TaggedVideoActions without clearing,
            // then refreshes all bindings. A caller holding old tags clears the list first.
            set
            {
                videoAnalysis = value;

                SetupActionLists();
                Refresh();
            }
        }

        /// <summary>
        /// A null property name raises change for every property, so all bindings re-read,
        /// including the lazily built configuration lists.
        /// </summary>
        public override void Refresh()
        {
            OnPropertyChanged(nameof(ActionList));
            RefreshPlayersAndLabelsListControl?.Invoke();
            RefreshVideoPlayerControl?.Invoke();
            OnPropertyChanged(null);
        }

        private ObservableCollection<VideoActionViewModel> nowRecordingActions;

        /// <summary>
        /// Gets or sets the actions that are currently being recorded.
        /// </summary>
        public ObservableCollection<VideoActionViewModel> NowRecordingActions
        {
            get { return nowRecordingActions; }
            // Each assigned collection gets the refresh handler attached. The constructor assigns
            // the one used from then on.
            set
            {
                nowRecordingActions = value;
                nowRecordingActions.CollectionChanged += _nowRecordingActions_CollectionChanged;

                OnPropertyChanged(nameof(NowRecordingActions));
                OnCollectionChanged(nameof(NowRecordingActions));
            }
        }

        /// <summary>
        /// Posted to the UI thread queue so the player control redraws after the add or remove
        /// completes, including removals from the delayed flash task.
        /// </summary>
        private void _nowRecordingActions_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Dispatcher.UIThread.Post(() => { RefreshVideoPlayerControl?.Invoke(); });
        }

        /// <summary>
        /// Null-safe: false when no collection is assigned.
        /// </summary>
        public bool IsActionRecordingInProgress => NowRecordingActions?.Count > 0;

        public bool IsAnalysisResumed { get; set; }

        /// <summary>Gets the current video action.</summary>
        /// <value>The current video action.</value>
        public VideoActionViewModel CurrentVideoAction
        {
            get { return currentVideoAction; }
            // Assigning a clip plays it. Assigning null after a clip pauses and then plays from
            // that clip's end to the video's end.
            set
            {
                var currentTaggedAction = currentVideoAction;
                if (currentTaggedAction != null)
                {
                    currentTaggedAction.IsPlaying = false;
                }

                currentVideoAction = value;

                // Bumped on every assignment, even of the same clip, so any pending frameless
                // replay for the previous selection is dropped.
                Interlocked.Increment(ref clipEpoch);

                if (currentVideoAction != null)
                {
                    // IsPlaying is cleared before the play request and set after it.
                    currentVideoAction.IsPlaying = false;

                    VideoPlayerPlay(currentVideoAction.StartTime, currentVideoAction.EndTime);
                    currentVideoAction.IsPlaying = true;
                }
                else if (currentTaggedAction != null)
                {
                    this.VideoPlayer.Pause();
                    this.VideoPlayer.PlaySegment(currentTaggedAction.EndTime, VideoDuration);
                }

                OnPropertyChanged(nameof(CurrentVideoAction));
            }
        }

        private VideoActionViewModel currentVideoAction;
        private int tabIndex = 0;
        private Avalonia.Controls.Window editTaggedActionWindow;
        private bool isStreamToLinkActive;
        private bool isLiveActive;

        // Live mode: toggle playback between source recording and livestream view
        private bool _togglePassthroughLock = false;

        /// <summary>Starts the new video action.</summary>
        /// <param name="actionTemplate">The video action definition.</param>
        /// <param name="openEditTaggedActionDialog">Opens the EditTaggedActionDialog when recording ends  /  A tagged action within the time window is created</param>
        public void StartActionRecording(ActionTemplateViewModel actionTemplate, bool openEditTaggedActionDialog = false)
        {
            // Acts as a toggle per template Id. If an instance with that Id is already recording,
            // this call stops and tags it. Otherwise a new instance starts at the current time,
            // carrying the template's flags and remark, and the template shows as recording.
            if (actionTemplate == null)
            {
                return;
            }
            else
            {
                var recordingAction = NowRecordingActions.FirstOrDefault(a => a.Action.Id == actionTemplate.Action.Id);
                if (recordingAction != null)
                {
                    actionTemplate.IsSelected = false;
                    StopActionRecording(recordingAction, true, openEditTaggedActionDialog);
                    return;
                }
                else
                {
                    // Turn on the continuous flash indicator - this is turned off when the action recording stopped using the IsRecording = false command.
                    actionTemplate.IsRecording = true;
                    actionTemplate.IsSelected = true;

                    // if not then create a new instance
                    recordingAction = new VideoActionViewModel(new DBVideoAction(actionTemplate.Action))
                    {
                        Action = actionTemplate.Action,
                        IsGood = actionTemplate.IsGood,
                        IsBad = actionTemplate.IsBad,
                        IsFavorite = actionTemplate.IsFavorite,
                        Remark = actionTemplate.Remark,
                        StartTime = CurrentVideoTime
                    };

                    // The optional editor is posted so it opens after this call returns, with the
                    // draw view option hidden.
                    NowRecordingActions.Add(recordingAction);
                    if (openEditTaggedActionDialog)
                    {
                        Dispatcher.UIThread.Post(() => 
                        { LaunchEditTaggedActionDialog(recordingAction, launchDrawViewOptionAvailable: false); });
                    }
                }
            }
        }

        /// <summary>Stops the action recording. When StartTime = EndTime</summary>
        /// <param name="videoAction">The video action - Set to null to stop all instances that are recordings</param>
        /// <param name="resetPlayersAndLabelsSelection">if set to <c>true</c>, Unticks all players and labels </param>
        public void StopActionRecording(VideoActionViewModel videoAction, bool resetPlayersAndLabelsSelection = true, bool openEditTaggedActionDialog = false)
        {
            // Null stops every recording, working from a snapshot array because each stop removes
            // from NowRecordingActions. The per-item calls skip the player reset so it runs once
            // at the end.
            if (videoAction == null)
            {
                // stop all action recordings
                var nowRecordingActionsArray = NowRecordingActions.ToArray();

                for (int i = 0; i < nowRecordingActionsArray.Length; i++)
                {
                    StopActionRecording(nowRecordingActionsArray[i], false);
                }

                // reset the players and parameters selection for the next video action
                if (resetPlayersAndLabelsSelection == true)
                {
                    foreach (var playerOrLabel in this.PlayersAndLabelsList)
                    {
                        playerOrLabel.IsChecked = false;
                    }
                }

                return;
            }

            // An action that is not currently recording, such as one already stopped, is ignored.
            // This makes a repeated stop harmless. A clip that is already tagged and only shown
            // briefly as recording is ignored too.
            if (TaggedVideoActions.Contains(videoAction) || !NowRecordingActions.Remove(videoAction))
            {
                return;
            }

            // Find the matching viewmodel action config
            var matchingAction = ActionList
                .Where(a => a.Action == videoAction.Action)
                .FirstOrDefault();

            if (matchingAction != null)
            {
                // Reset the flash indicator
                matchingAction.IsRecording = false;
                matchingAction.IsSelected = false;
            }

            // set video action end time
            videoAction.EndTime = CurrentVideoTime;

            // Minimum one second in total duration
            if (videoAction.Duration < 1)
            {
                // A stop under one second is widened to one second: start 10.0 and stop 10.4 give
                // end 11.0, capped at VideoDuration. If the stop is at the very end of a 60 s
                // video, the start moves back to 59 instead.
                if (videoAction.EndTime == VideoDuration)
                {
                    videoAction.StartTime = Math.Max(0, videoAction.EndTime - 1);
                }
                else
                {
                    videoAction.EndTime = Math.Min(VideoDuration, videoAction.StartTime + 1);
                }
            }

            // Reset the global action flags after they've been copied
            ResetActionTemplate(videoAction);

            // Order matters: the template flags are reset only after they were copied into this
            // instance at start; then the clip is tagged and saved.
            AddToTaggedActions(videoAction, openEditTaggedActionDialog);
            SaveChanges();

            // A clip without a name, such as an anonymous recording, is saved under the unnamed
            // label, and a rename dialog is queued right after.
            if (string.IsNullOrEmpty(videoAction.ActionName))
            {
                videoAction.ActionName = Labels.GetLabel("AnalyseWindow_Unnamed");
                Dispatcher.UIThread.Post(() => { RenameVideoAction(videoAction); });
            }

            // reset the players and parameters selection for the next video action
            if (resetPlayersAndLabelsSelection == true)
            {
                foreach (var playerOrLabel in this.PlayersAndLabelsList)
                {
                    playerOrLabel.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Only for a clip still recording: its IsGood, IsBad, IsFavorite and Remark are copied
        /// back onto the matching template, so the template's indicators show the instance's state.
        /// </summary>
        public void SyncRecordingActionStateToTemplate(VideoActionViewModel videoAction)
        {
            if (videoAction == null || !NowRecordingActions.Contains(videoAction))
            {
                return;
            }

            var matchingAction = ActionList?.FirstOrDefault(t => t.Action == videoAction.Action);
            if (matchingAction == null)
            {
                return;
            }

            matchingAction.IsGood = videoAction.IsGood;
            matchingAction.IsBad = videoAction.IsBad;
            matchingAction.IsFavorite = videoAction.IsFavorite;
            matchingAction.Remark = videoAction.Remark;
            RefreshVideoPlayerControl?.Invoke();
        }

        /// <summary>
        /// Resets the action template flags.
        /// This prevents the flags being section for the next action instance
        /// </summary>
        public void ResetActionTemplate(VideoActionViewModel videoAction)
        {
            // Clears the flags and the remark on the template with the same Action Id, so the next
            // instance from it starts unmarked. An unknown template is ignored.
            if (videoAction == null || videoAction.Action == null)
            {
                return;
            }

            var matchingAction = ActionList
                .Where(x => x.Action.Id == videoAction.Action.Id)
                .FirstOrDefault();

            if (matchingAction == null)
            {
                return;
            }

            matchingAction.IsBad = false;
            matchingAction.IsGood = false;
            matchingAction.IsFavorite = false;
            matchingAction.Remark = null;
        }

        /// <summary>Launches the edit tagged action dialog.</summary>
        public void LaunchEditTaggedActionDialog(VideoActionViewModel vamv, bool launchDrawViewOptionAvailable = true, Action onClosed = null, Avalonia.Controls.Window ownerWindow = null)
        {
            // Only one standalone editor is kept: an earlier one is closed before this one opens.
            editTaggedActionWindow?.Close();

            // The player is always paused while editing; the state read first decides whether
            // closing resumes it.
            bool requestPause = true;
            var playerState = this.VideoPlayer.GetCurrentState();
            if (requestPause)
            {
                this.VideoPlayer.Pause();
            }

            // While the editor is open, edits to the clip's flags or remark are mirrored to its
            // template. That only has an effect while the clip is still recording.
            PropertyChangedEventHandler mirrorToTemplate = (_, e) =>
            {
                if (e.PropertyName is nameof(VideoActionViewModel.IsGood)
                    or nameof(VideoActionViewModel.IsBad)
                    or nameof(VideoActionViewModel.IsFavorite)
                    or nameof(VideoActionViewModel.Remark))
                {
                    SyncRecordingActionStateToTemplate(vamv);
                }
            };
            vamv.PropertyChanged += mirrorToTemplate;

            // Shared close path for both modes: detaches the mirror handler, resumes playback if
            // it was playing before, saves, then calls onClosed.
            void closeDialog()
            {
                vamv.PropertyChanged -= mirrorToTemplate;

                if (requestPause && playerState == VideoPlayerState.PLAYING)
                {
                    VideoPlayer.Play();
                }
                SaveChanges();
                onClosed?.Invoke();
            }

            // Labels are resolved against the templates of the current configuration; with no
            // configuration a null list is passed.
            var configuredActionLabels = TaggedActionFullPanelControl.ResolveConfiguredActionLabels(
                vamv, ConfigurationViewModel?.AllActions.Select(a => a.Action));

            // Without an owner window the panel goes through the dialog service, whose close
            // callback runs closeDialog.
            if (ownerWindow == null)
            {
                // Route the panel through the dialog service
                var fullPanel = new TaggedActionFullPanelControl(
                    vamv,
                    this.PlayersAndLabelsList.Select(pol => pol.Name),
                    () => VideoAnalyserApplication.DialogService.CloseDialog(),
                    launchDrawViewOptionAvailable ? ShowDrawViewCommand.Execute : null,
                    configuredActionLabels)
                {
                    Log = s => Logger.LogInfo("[TaggedActionFullPanelControl] " + s)
                };
                VideoAnalyserApplication.DialogService.ShowDialog(fullPanel, true, (_) => closeDialog());
                return;
            }

            // Standalone window owned by the given window
            TaggedActionFullPanelControl fullPanelControl = null;
            Avalonia.Controls.Window editWindow = null;
            // With an owner, the panel is hosted in a non-resizable window sized to its content
            // and centred on the owner; its close button closes that window.
            fullPanelControl = new TaggedActionFullPanelControl(
                vamv,
                this.PlayersAndLabelsList.Select(pol => pol.Name),
                () => editWindow?.Close(),
                configuredActionLabels: configuredActionLabels)
            {
                Log = s => Logger.LogInfo("[TaggedActionFullPanelControl] " + s),
                RenderTransform = null
            };

            // Embeds the reusable panel inside a window carrying the subject text
            editWindow = new Avalonia.Controls.Window
            {
                Title = vamv.ActionName ?? string.Empty,
                Content = fullPanelControl,
                SizeToContent = Avalonia.Controls.SizeToContent.WidthAndHeight,
                CanResize = false,
                WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner
            };

            editTaggedActionWindow = editWindow;

            editWindow.Closed += (_, _) =>
            {
                // A newer editor may already have replaced the tracked window, so the field is
                // cleared only if it still points to this one. closeDialog runs either way.
                if (editTaggedActionWindow == editWindow)
                {
                    editTaggedActionWindow = null;
                }
                closeDialog();
            };

            editWindow.Show(ownerWindow);
            fullPanelControl.Focus();
        }

        /// <summary>
        /// A null result is stored as an empty name. The change is saved and the player control
        /// redrawn before the dialog closes.
        /// </summary>
        public void RenameVideoAction(VideoActionViewModel videoActionViewModel)
        {
            var renameDialog = new EditStringControl(
                Labels.GetLabel("RenameActionDialog_Title"),
                videoActionViewModel.ActionName,
                async (string newName) =>
                {
                    if (newName == null)
                    {
                        newName = string.Empty;
                    }

                    videoActionViewModel.ActionName = newName;
                    SaveChanges();

                    RefreshVideoPlayerControl?.Invoke();
                    DialogService.CloseDialog();
                },
               (s) => Logger.LogInfo(s),
               null,
               "Save & Exit", "Close", canSaveTest: true
           );

            DialogService.ShowDialog(renameDialog);
        }

        /// <summary>Adds to tagged actions.</summary>
        /// <param name="action">The action.</param>
        public void AddToTaggedActions(VideoActionViewModel action, bool openEditTaggedActionDialog = false)
        {
            // A clip with no Action, as on the single-click path in AddAction, gets a brief
            // indicator: it sits in NowRecordingActions for about half a second, and a template
            // with the same name flashes IsRecording for 300 ms. StopActionRecording ignores it
            // because it is already in TaggedVideoActions.
            if (action.Action == null)
            {
                // Briefly flash the matching action
                Task.Run(async () =>
                {
                    await Dispatcher.UIThread.InvokeAsync(() => { NowRecordingActions.Add(action); });

                    var currentAction = ActionList.FirstOrDefault(x => x.Action.Name == action.ActionName);

                    if (currentAction != null)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() => currentAction.IsRecording = true);
                    }
                    await Task.Delay(300);
                    if (currentAction != null)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() => currentAction.IsRecording = false);
                    }
                    await Task.Delay(200);
                    await Dispatcher.UIThread.InvokeAsync(() => NowRecordingActions.Remove(action));
                });
            }


            //make sure it is selected
            action.StartTime = Math.Max(action.StartTime, 0);

            // An analysis of Type 3 skips the end clamp; ModifyTaggedActionsEndTime clamps those
            // tags later, when leaving or disposing.
            if (VideoAnalysis?.Type != 3)
            {
                action.EndTime = Math.Min(action.EndTime, VideoDuration);
            }

            // The start is clamped at zero first, then reversed times are swapped: start 8 and end
            // 5 become 5 to 8.
            if (action.EndTime < action.StartTime)
            {
                // swop around the times
                var min = action.StartTime;
                var max = action.EndTime;

                action.EndTime = min;
                action.StartTime = max;
            }

            // check for selected players and add the selected labels
            if (PlayersAndLabelsList.Where(p => p.IsChecked).Any())
            {
                // Checked players and labels are attached only when at least one is checked;
                // otherwise the instance keeps its own selection.
                action.SetPlayersAndLabels(new ListFacade<string>(PlayersAndLabelsList
                    .Where(p => p.IsChecked).Select(p => p.Name).ToList()));
            }

            // add it to the active database entry
            TaggedVideoActions.Add(action);
            // Both the view list and the analysis's database list receive the clip;
            // RemoveFromTaggedVideoActions removes it from both.
            VideoAnalysis?.VideoActions.Add(action.DBVideoAction);

            if (openEditTaggedActionDialog)
            {
                Dispatcher.UIThread.Post(() => { LaunchEditTaggedActionDialog(action, launchDrawViewOptionAvailable: false); });
            }
        }

        /// <summary>
        /// Requires VideoAnalysis to be set. Saves immediately.
        /// </summary>
        public void RemoveFromTaggedVideoActions(VideoActionViewModel videoActionVM)
        {
            TaggedVideoActions.Remove(videoActionVM);
            VideoAnalysis.VideoActions.Remove(videoActionVM.DBVideoAction);
            SaveChanges();
        }

        /// <summary>
        /// The template gets a fresh Guid Id, so it never matches a configured template and no
        /// template button lights up. With the default empty name, stopping it triggers the rename
        /// prompt.
        /// </summary>
        public void StartAnonymousActionRecording(string name = "")
        {
            var actionTemplateViewModel = new ActionTemplateViewModel(new DBActionTemplate
            {
                Id = Guid.NewGuid().ToString(),
                Name = name,
                ActionType = ActionType.Other
            });
            StartActionRecording(actionTemplateViewModel, false);
        }

        /// <summary>
        /// A continuous template toggles a recording. A single-click template tags a fixed window
        /// around the current time at once. Any other recording type changes nothing but still
        /// refreshes and closes the dialog.
        /// </summary>
        public void AddAction(ActionTemplateViewModel actionTemplate, bool openEditTaggedActionDialog = false)
        {
            var recordingType = actionTemplate.RecordingType;

            switch (recordingType)
            {
                case ActionRecordingType.Continuous:

                    StartActionRecording(actionTemplate, openEditTaggedActionDialog);
                    break;

                case ActionRecordingType.Singleclick:

                    // At time 30 with DefaultStart 5 and DefaultEnd 3 the clip spans 25 to 33;
                    // AddToTaggedActions then clamps it to the video.
                    var videoActionVM = new VideoActionViewModel(new DBVideoAction
                    {
                        Id = Guid.NewGuid().ToString(),
                        ActionType = actionTemplate.Action.ActionType,
                        ActionName = actionTemplate.Action.Name,
                        StartTime = CurrentVideoTime - actionTemplate.DefaultStart,
                        EndTime = CurrentVideoTime + actionTemplate.DefaultEnd,
                        IsGood = actionTemplate.IsGood,
                        IsBad = actionTemplate.IsBad,
                        IsFavorite = actionTemplate.IsFavorite,
                        Remark = actionTemplate.Remark
                    });
                    AddToTaggedActions(videoActionVM, openEditTaggedActionDialog);
                    
                    // The clip is created without an Action, so AddToTaggedActions runs its flash;
                    // the Action is attached to the just-added item afterwards.
                    TaggedVideoActions?.LastOrDefault()?.Action = actionTemplate.Action;
                    SaveChanges();
                    
                    // The template flags were copied into the clip above, so they are cleared now;
                    // the template is then deselected and all players and labels unchecked.
                    ResetActionTemplate(TaggedVideoActions.LastOrDefault());
                    actionTemplate.IsSelected = false;
                    
                    // reset the player selection for the next video action
                    foreach (var playerOrLabel in PlayersAndLabelsList)
                    {
                        playerOrLabel.IsChecked = false;
                    }

                    break;
            }

            RefreshVideoPlayerControl?.Invoke();

            // Close search dialog
            if (VideoAnalyserApplication.DialogService.IsDialogOpen)
            {
                VideoAnalyserApplication.DialogService.CloseDialog();
            }
        }

        /// <summary>
        /// Clamps the end of every tag to the current VideoDuration.
        /// </summary>
        public void ModifyTaggedActionsEndTime()
        {
            foreach (var action in TaggedVideoActions)
            {
                if (action.EndTime > VideoDuration)
                {
                    action.EndTime = VideoDuration;
                }
            }
        }

        #endregion



        #region Player Methods

        /// <summary>
        /// Plays the specified start time.
        /// </summary>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        public void VideoPlayerPlay(double? startTime = null, double? endTime = null)
        {
            if (this.VideoPlayer == null)
            {
                return;
            }

            // With no end given, a fixed default end value is used. The start is passed through as
            // given, null included.
            var endTimeValue = 86399.640;
            if (endTime != null) { endTimeValue = (double)endTime; }

            // Passing the stored speed keeps the chosen speed on every new play request.
            this.VideoPlayer.Play(startTime, endTimeValue, speed: this.videoPlayerSpeed);
        }

        /// <summary>
        /// Gets or sets the duration of the video.
        /// </summary>
        /// <value>
        /// The duration of the video.
        /// </value>
        public double VideoDuration { get; set; }

        /// <summary>
        /// Opens the analysis video and starts playback.
        /// Returns whether the video was attached and the open ticket.
        /// </summary>
        private async Task<(bool, int)> OpenAnalysisVideoAsync(Func<bool> proceed = null)
        {
            // Resets the frame state and takes a new openEpoch ticket before the await, so any
            // earlier open or delayed replay is outdated from this point.
            linkSourceProducedFrame = false;
            Interlocked.Exchange(ref zeroFrameEndedRetries, 0);
            int epoch = Interlocked.Increment(ref openEpoch);
            Interlocked.Increment(ref clipEpoch);

            await VideoPlayer.OpenVideo(VideoAnalysis.VideoFilePath);

            // A newer open superseded this one
            if (proceed != null && !proceed())
            {
                // proceed is checked after the await because a newer open may have started while
                // this one was opening. A superseded attempt leaves the player unattached.
                return (false, epoch);
            }

            AttachVideoPlayer();
            // Each successful open sets the volume to 0.2 and resumes from the last tag.
            VideoPlayerVolume = 0.2;
            OnPlayerInitialized();

            return (true, epoch);
        }

        /// <summary>Called when [player initialized].</summary>
        public void OnPlayerInitialized()
        {
            // Resumes after the work already done: playback starts at the latest tag end for this
            // video (tags with no path count as belonging to it) and pauses when that run ends.
            // With no tags it plays from the start.
            string sourceVideo = VideoAnalysis.VideoFilePath;
            var lastActionTime = VideoAnalysis.VideoActions
                .Where(a => string.IsNullOrEmpty(a.VideoFilepath)
                         || string.Equals(a.VideoFilepath, sourceVideo, StringComparison.Ordinal))
                .OrderBy(a => a.EndTime)
                .LastOrDefault();

            if (lastActionTime != null)
            {
                this.VideoPlayer.Play(lastActionTime.EndTime,
                                      onVideoPlayerEnded: () => this.VideoPlayer.Pause());
            }
            else
            {
                this.VideoPlayer.Play();
            }
        }

        #endregion



        #region Helper Methods

        private void SetupActionLists()
        {
            if (VideoAnalysis == null)
            {
                return;
            }

            string sourceVideo = VideoAnalysis.VideoFilePath;
            // Loads tags with an empty path or with a path equal to the analysis video (ordinal,
            // case-sensitive), so tags of other videos stay in the analysis but out of this list.
            // Appends without clearing.
            TaggedVideoActions.AddRange(VideoAnalysis.VideoActions
                .Where(dbva => string.IsNullOrEmpty(dbva.VideoFilepath)
                            || string.Equals(dbva.VideoFilepath, sourceVideo, StringComparison.Ordinal))
                .Select(dbva => new VideoActionViewModel(dbva)));
        }

        /// <summary>Sets the view-model's OnPropertyChanged() for external model triggers.</summary>
        public void SetOnPropertyChangedForExternal(string property)
        {
            OnPropertyChanged(property);
        }

        /// <summary>
        /// Turning the mode on reuses an open presentation window by activating it. Otherwise it
        /// creates one showing the live source player when a session has one, else the playback
        /// player.
        /// </summary>
        public bool IsPresentationModeOn
        {
            get
            {
                return PresentationWindow != null;
            }
            set
            {
                if (!value)
                {
                    PresentationWindow?.Close();
                    PresentationWindow = null;
                }
                else
                {
                    if (PresentationWindow != null)
                    {
                        PresentationWindow.Activate();
                        OnPropertyChanged(nameof(IsPresentationModeOn));
                        return;
                    }

                    if (Session?.SourcePlayer == null)
                    {
                        PresentationWindow = new VideoPlayerContainerWindow(
                            VideoAnalyserApplication.Name + " / Presentation", VideoPlayer);
                    }
                    else
                    {
                        PresentationWindow = new VideoPlayerContainerWindow(
                            VideoAnalyserApplication.Name + " / Live", Session.SourcePlayer);
                    }

                    // Closing the window by hand turns the mode off through this handler.
                    PresentationWindow.Closed += (_, _) =>
                    {
                        PresentationWindow = null;
                        OnPropertyChanged(nameof(IsPresentationModeOn));
                    };
                    PresentationWindow.Show();
                    // The window gets the same hotkeys as the view, and wheel input over it drives
                    // the slider.
                    LiveAnalysisView.SetupHotkeys(PresentationWindow, this);

                    PresentationWindow.PointerWheelChanged += (s, e) =>
                    {
                        VideoPlayerSliderControl?.HandlePointerWheel(e.Delta.X, e.Delta.Y);
                    };
                }

                OnPropertyChanged(nameof(IsPresentationModeOn));
            }
        }

        #endregion

        /// <summary>
        /// Switches between the session's source player and normal playback, then rebinds the
        /// controls. Does nothing without a live source player.
        /// </summary>
        public void TogglePassthroughFromLive()
        {
            if (Session?.SourcePlayer == null)
            {
                return;
            }

            if (this.VideoPlayer.UsingPassthrough())
            {
                // Return to usual playthrough window
                this.VideoPlayer.RemovePassthroughPlayer(true);
            }
            else
            {
                // Use the passthrough mode
                this.VideoPlayer.SetPassthroughPlayer(Session.SourcePlayer);
            }

            AttachVideoPlayer();
            // CanPause follows the mode, which disables the commands that depend on it while
            // passthrough is on.
            CanPause = !VideoPlayer.UsingPassthrough();
        }

        public bool IsStreamToLinkActive
        {
            get => isStreamToLinkActive;
            set
            {
                isStreamToLinkActive = value;
                OnPropertyChanged(nameof(IsStreamToLinkActive));
            }
        }

        public bool IsLiveActive
        {
            get => isLiveActive;
            set
            {
                isLiveActive = value;
                OnPropertyChanged(nameof(IsLiveActive));
            }
        }

        /// <summary>
        /// Set only when navigation brings a live source session; Dispose releases and clears it.
        /// </summary>
        public LiveSourceSession Session { get; private set; }

        public void AttachVideoPlayer()
        {
            var norneviaPlayer = VideoPlayer.GetNorneviaVideoPlayer();

            VideoPlayerControl?.Attach(norneviaPlayer);

            // In passthrough the slider gets no duration provider; otherwise it reads
            // VideoDuration.
            if (this.VideoPlayer.UsingPassthrough())
            {
                VideoPlayerSliderControl?.Attach(norneviaPlayer, null, null);
            }
            else
            {
                VideoPlayerSliderControl?.Attach(norneviaPlayer, null, () => VideoDuration);
            }
        }

        /// <summary>
        /// True between OnNavigatedTo and OnNavigatedFrom or Dispose. A delayed reopen checks it,
        /// so leaving the view cancels the reopen.
        /// </summary>
        bool viewActive = false;

        /// <summary>
        /// Navigated to.
        /// A null parameter or the draw view type means the view is being returned to;
        /// otherwise a live source session or an analysis is opened.
        /// </summary>
        public override void OnNavigatedTo(object parameters = null)
        {
            viewActive = true;
            Focus();

            // A null parameter or a return from the draw view means coming back to the existing
            // analysis. The lists are refreshed and the video is reopened if needed, without
            // starting a new session.
            if (parameters == null || (parameters is ViewType viewType && viewType == ViewType.DrawView))
            {
                OnPropertyChanged(nameof(IsVideoPlaying));
                OnPropertyChanged(nameof(TaggedVideoActions));

                // Reloads the tags from the analysis only when the list already holds some.
                if (TaggedVideoActions != null && TaggedVideoActions.Count > 0)
                {
                    TaggedVideoActions.Clear();
                    SetupActionLists();
                }

                if (parameters is ViewType vt && vt == ViewType.DrawView)
                {
                    TabIndex = 1;
                }

                // Don't open the video if livestreaming is in progress
                if (!string.IsNullOrEmpty(VideoAnalysis?.VideoFilePath)
                    && VideoPlayer?.UsingPassthrough() != true
                    && this.VideoPlayer.IsOpen() == false)
                {
                    // Waits in 100 ms steps while a previous open is still running, then reopens
                    // only if the view is still active and the player is still closed.
                    Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        // This occurs when analyze window is reopened
                        while (this.VideoPlayer.IsOpening)
                        {
                            await Task.Delay(100);
                        }

                        // Reopen the video player if the analysis window has returned
                        if (viewActive && this.VideoPlayer.IsOpen() == false)
                        {
                            Logger.LogInfo("* OnNavigatedTo: player was closed (superseded recovery reopen) - reopening the analysis video");
                            await OpenAnalysisVideoAsync();
                        }
                    });
                }

                return;
            }

            // A new navigation: a live session brings its own analysis, otherwise the parameter is
            // the analysis itself. Setting VideoAnalysis loads its tags.
            var liveSession = parameters as LiveSourceSession;

            if (liveSession != null)
            {
                Session = liveSession;
                VideoAnalysis = liveSession.Analysis;
            }
            else
            {
                VideoAnalysis = parameters as DBVideoAnalysis;
            }

            // A fresh navigation-in is a clean slate for the link-recovery state.
            linkRecovery.Reset();
            // The source is opened asynchronously on the UI thread; EnableHotkeys at the end runs
            // before this work completes.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                //
                // Livestreaming from input link
                //
                if (liveSession != null && VideoAnalysis.VideoFilePath.StartsWith("Live -> "))
                {
                    // Extract the saved video output filepath from the url above
                    VideoAnalysis.VideoFilePath = VideoAnalysis.VideoFilePath.Split("Live -> ")[1];

                    // The "Live -> " marker has been stripped, so the analysis now points at the
                    // recording file. iterations counts nominal milliseconds: each loop adds 1000
                    // even when the start task finishes early, so there are at most
                    // LiveStartTimeoutMs / 1000 polls.
                    int iterations = 0;
                    var startTask = liveSession.StartTask;
                    while (!startTask.IsCompleted && iterations < LiveStartTimeoutMs
                        && !liveSession.Cts.IsCancellationRequested && !liveSession.Disposed)
                    {
                        string message = $"Live source not ready yet (waited: {iterations}ms/{LiveStartTimeoutMs}ms, taskStatus: {startTask.Status}, sourceOpen: {liveSession.SourcePlayer?.IsOpen() ?? false}, cancellationRequested: {liveSession.Cts.IsCancellationRequested}, disposed: {liveSession.Disposed})";
                        Logger.LogInfo(message);
                        PreVideoMessage = $"Opening video source... {iterations / 1000}s/{LiveStartTimeoutMs / 1000}s";
                        // WhenAny returns as soon as the start task completes or a second passes,
                        // whichever comes first.
                        await Task.WhenAny(startTask, Task.Delay(1000));
                        iterations += 1000;
                    }

                    if (liveSession.Cts.IsCancellationRequested || liveSession.Disposed)
                    {
                        Logger.LogInfo($"* Live startup stopped while waiting for source (waited: {iterations}ms/{LiveStartTimeoutMs}ms, taskStatus: {startTask.Status}, cancellationRequested: {liveSession.Cts.IsCancellationRequested}, disposed: {liveSession.Disposed})");
                    }
                    else
                    {
                        // Anything other than a completed task that reports Opened is a failure: a
                        // timeout, a fault or a cancellation maps to SourceNotReady and aborts the
                        // startup.
                        LiveStartStatus status = startTask.Status == TaskStatus.RanToCompletion ? startTask.Result : LiveStartStatus.SourceNotReady;
                        if (status != LiveStartStatus.Opened)
                        {
                            string taskException = startTask.Exception?.GetBaseException().Message;
                            Logger.LogInfo($"* Live source failed to start (status: {status}, taskStatus: {startTask.Status}, waited: {iterations}ms/{LiveStartTimeoutMs}ms, sourceOpen: {liveSession.SourcePlayer?.IsOpen() ?? false}, error: {taskException ?? "none"}) - aborting");
                            PreVideoMessage = "Video source did not become ready - aborting!";
                            await AbortLiveStartup(liveSession);
                        }
                        else
                        {
                            PreVideoMessage = "Video source ready! Preparing recorded video...";
                            Logger.LogInfo($"Live source player is open (waited: {iterations}ms/{LiveStartTimeoutMs}ms, taskStatus: {startTask.Status}, sourceOpen: {liveSession.SourcePlayer?.IsOpen() ?? false})");

                            // Readiness loop: every 500 ms it measures the recording, and it
                            // leaves through the fast path, the static-content fallback, an abort
                            // (time limit or dead source) or a cancellation.
                            int totalWait = 0;
                            var recordingFile = new FileInfo(VideoAnalysis.VideoFilePath);

                            // Wait until the recording has enough content to be opened
                            while (true)
                            {
                                if (liveSession.Cts.IsCancellationRequested || liveSession.Disposed)
                                {
                                    Logger.LogInfo($"* Live recording readiness wait stopped (waited: {totalWait}ms/{LiveFileReadyMaxWaitMs}ms, cancellationRequested: {liveSession.Cts.IsCancellationRequested}, disposed: {liveSession.Disposed})");
                                    return;
                                }

                                long dataSize = 0;
                                bool fileExists = false;
                                bool isHls = VideoAnalysis.VideoFilePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);

                                if (isHls)
                                {
                                    string outputDir = Path.GetDirectoryName(VideoAnalysis.VideoFilePath);
                                    fileExists = Directory.Exists(outputDir) && File.Exists(VideoAnalysis.VideoFilePath);
                                    if (fileExists)
                                    {
                                        try
                                        {
                                            // For an HLS playlist the size is the sum of all files
                                            // in the playlist's folder, since the content is split
                                            // across segment files. An enumeration error counts as
                                            // zero.
                                            dataSize = Directory.GetFiles(outputDir, "*", SearchOption.TopDirectoryOnly)
                                                .Sum(f => new FileInfo(f).Length);
                                        }
                                        catch
                                        {
                                            dataSize = 0;
                                        }
                                    }
                                }
                                else
                                {
                                    fileExists = File.Exists(VideoAnalysis.VideoFilePath);
                                    if (fileExists)
                                    {
                                        recordingFile.Refresh();
                                        dataSize = recordingFile.Length;
                                    }
                                }

                                // Fast path: at LiveFileMinSizeBytes the recording is opened at
                                // once, whatever its duration.
                                if (dataSize >= LiveFileMinSizeBytes)
                                {
                                    Logger.LogInfo($"Live recording readiness satisfied by 2MB fast path (bytes: {dataSize}/{LiveFileMinSizeBytes}, waited: {totalWait}ms, fileExists: {fileExists}, path: {VideoAnalysis.VideoFilePath})");
                                    break;
                                }

                                // Fallback for slowly growing recordings: enough bytes and a long enough duration
                                if (totalWait >= LiveStaticContentGraceMs
                                    && dataSize >= StaticContentFallbackMinBytes)
                                {
                                    // HLS passes the fallback on bytes alone; other files must
                                    // also report at least StaticContentFallbackMinSeconds.
                                    // Example: after 5000 ms, with 100000 bytes and a duration of
                                    // 5.2 s, the recording is accepted.
                                    bool fallbackSatisfied = isHls;
                                    double duration = 0;
                                    if (!isHls)
                                    {
                                        string recordingPath = VideoAnalysis.VideoFilePath;
                                        duration = Nornevia.FrameReader.GetDuration(recordingPath,
                                            msg => Logger.LogInfo($"[GetDuration] {msg}"));
                                        fallbackSatisfied = duration >= StaticContentFallbackMinSeconds;
                                    }

                                    if (fallbackSatisfied)
                                    {
                                        Logger.LogInfo($"Live recording readiness satisfied by static-content fallback " +
                                            $"(bytes: {dataSize}/{StaticContentFallbackMinBytes}, " +
                                            $"duration: {(isHls ? "N/A (HLS)" : $"{duration:F2}s")}/{StaticContentFallbackMinSeconds}s, " +
                                            $"waited: {totalWait}ms/{LiveStaticContentGraceMs}ms, " +
                                            $"fastPathBytes: {LiveFileMinSizeBytes}, " +
                                            $"fileExists: {fileExists}, path: {VideoAnalysis.VideoFilePath})");
                                        break;
                                    }

                                    Logger.LogInfo($"Live recording static-content fallback: file size met but duration too low " +
                                        $"(duration: {duration:F2}s/{StaticContentFallbackMinSeconds}s, bytes: {dataSize}/{StaticContentFallbackMinBytes}, waited: {totalWait}ms/{LiveStaticContentGraceMs}ms)");
                                }

                                Process fakeListenerProcess = liveSession.FakeListenerProcess;
                                bool sourceOpen = liveSession.SourcePlayer?.IsOpen() ?? false;
                                bool fakeListenerExited = fakeListenerProcess != null && fakeListenerProcess.HasExited;
                                // The source counts as dead when its player is closed or when the
                                // listener process, if one exists, has exited; either ends the
                                // wait at once.
                                bool sourceDead = !sourceOpen || fakeListenerExited;

                                // If the source stays alive, the loop runs until totalWait reaches
                                // LiveFileReadyMaxWaitMs, which is 60 polls of 500 ms.
                                if (totalWait >= LiveFileReadyMaxWaitMs || sourceDead)
                                {
                                    Logger.LogInfo($"* Live recording did not become ready (waited: {totalWait}ms/{LiveFileReadyMaxWaitMs}ms, bytes: {dataSize}, fileExists: {fileExists}, fastPathBytes: {LiveFileMinSizeBytes}, staticFallbackMinBytes: {StaticContentFallbackMinBytes}, staticContentGraceMs: {LiveStaticContentGraceMs}, sourceDead: {sourceDead}, sourceOpen: {sourceOpen}, fakeListenerPresent: {fakeListenerProcess != null}, fakeListenerExited: {fakeListenerExited}, path: {VideoAnalysis.VideoFilePath}) - aborting");
                                    PreVideoMessage = sourceDead
                                        ? "Live recording stopped before it became ready - aborting!"
                                        : "Live recording did not become ready in time - aborting!";
                                    await AbortLiveStartup(liveSession);
                                    return;
                                }
                                else
                                {
                                    string pendingMessage = $"Live recording readiness pending (waited: {totalWait}ms/{LiveFileReadyMaxWaitMs}ms, bytes: {dataSize}, fileExists: {fileExists}, fastPathBytes: {LiveFileMinSizeBytes}, staticFallback: waited >= {LiveStaticContentGraceMs}ms and bytes >= {StaticContentFallbackMinBytes}, sourceOpen: {sourceOpen}, fakeListenerPresent: {fakeListenerProcess != null}, fakeListenerExited: {fakeListenerExited})";
                                    Logger.LogInfo(pendingMessage);
                                    PreVideoMessage = fileExists ? $"Preparing recorded video... {(dataSize / 1024)}KB saved" : "Waiting for live recording file to be created...";
                                    await Task.Delay(500);
                                    totalWait += 500;
                                }
                            }

                            PreVideoMessage = "Recorded video ready! Proceeding with video display...";
                            // Opened only after readiness. Cancellation is checked again
                            // afterwards because the session may have been stopped during the
                            // open; in that case the player is closed and nothing is attached.
                            await VideoPlayer.OpenVideo(VideoAnalysis.VideoFilePath);

                            // Exit/abort
                            if (liveSession.Cts.IsCancellationRequested || liveSession.Disposed)
                            {
                                VideoPlayer?.CloseVideo();
                                return;
                            }

                            AttachVideoPlayer();
                            VideoPlayerVolume = 0.2;

                            // Transition to LiveEasy mode on
                            TogglePassthroughFromLive();
                            // Live mode enters passthrough right after the recording is attached.
                            IsLiveActive = true;

                            if (!string.IsNullOrEmpty(liveSession.StreamToLink))
                            {
                                // Quotes would break out of the quoted ffmpeg arguments
                                string inputPath = VideoAnalysis.VideoFilePath.Replace("\"", string.Empty);
                                string outputLink = liveSession.StreamToLink.Trim().Replace("\"", string.Empty);
                                // The rebroadcast reads the recording at its native rate (-re) and
                                // copies the streams unchanged into FLV at the target link. The
                                // process is stored on the session.
                                liveSession.StreamOutProcess = LaunchFfmpegProcess(
                                    $"-re -i \"{inputPath}\" -codec copy -f flv \"{outputLink}\"",
                                    (text) => Logger.LogInfo("StreamToLink: " + text),
                                    (streamActive) => IsStreamToLinkActive = streamActive);
                                IsStreamToLinkActive = true;
                            }
                        }
                    }
                }
                //
                // Ordinary file path
                //
                else
                {
                    // Missing source: the user is told, then asked to pick a file. Only an
                    // existing file is accepted at this point, not a link or a folder; anything
                    // else leaves the view.
                    if (!IsLink(VideoAnalysis.VideoFilePath)
                        && !File.Exists(VideoAnalysis.VideoFilePath)
                        && !(Directory.Exists(VideoAnalysis.VideoFilePath) && VideoAnalysis.VideoFilePath.EndsWith(".hls")))
                    {
                        string filePath = VideoAnalysis.VideoFilePath;

                        Logger.LogInfo("File does not exist: " + filePath);
                        await DialogService.ShowOkMessageBox(Labels.GetLabel("Error_Video_FilepathMessageBox"), string.Format(Labels.GetLabel("Error_Video_FilepathNotFound"), filePath));

                        var selectedFilePath = await DialogService.ShowOpenVideoDialog("Select video");
                        filePath = (selectedFilePath == null || selectedFilePath.Length == 0) ? "" : selectedFilePath[0];

                        if (!File.Exists(filePath))
                        {
                            Logger.LogInfo("Cannot play video: file does not exist!");
                            NavigationService.GoBack();
                            return;
                        }

                        // The analysis is relinked to the chosen file with IsVideoSourceAvailable
                        // as the check, then the tags are reloaded so the path filter sees the new
                        // path.
                        VideoAnalysis.RelinkVideoFilePath(filePath, IsVideoSourceAvailable);
                        TaggedVideoActions.Clear();
                        SetupActionLists();

                    }

                    await OpenAnalysisVideoAsync();
                }
            });

            EnableHotkeys();
        }

        /// <summary>
        /// Aborts a live startup that can never become usable, so the session is released instead of leaking.
        /// </summary>
        private async Task AbortLiveStartup(LiveSourceSession liveSession)
        {
            // Stop the background recorder/rebroadcaster work associated with this session
            liveSession.CancelAndCleanup();

            // The session is cancelled first, before any dialog is awaited. The analysis is then
            // moved to trash with SaveFunction replaced by a stub that completes with true; a
            // failed move is only logged.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var analysisRepo = VideoAnalyserApplication.AnalysisRepo;
                if (analysisRepo != null)
                {
                    analysisRepo.SaveFunction = () => Task.FromResult(true);
                    if (!await analysisRepo.MoveToTrash(VideoAnalysis))
                    {
                        VideoAnalyserApplication.Log.Invoke($"AbortLiveStartup: failed to discard analysis {VideoAnalysis.Id}");
                    }
                }

                await DialogService.ShowOkMessageBox(VideoAnalyserApplication.Name,
                    Labels.GetLabel("Error_LiveVideoPlayer_MaximumIsOpenAttemptsExceeded"));
                NavigationService.GoBack();
            });
        }

        /// <summary>
        /// Leaving the view stops pending reopens, resets recovery, closes the tool windows and
        /// leaves passthrough. A Type 3 analysis without a session gets its tag ends clamped and
        /// becomes Type 0; other types close presentation mode. Saves at the end.
        /// </summary>
        public override void OnNavigatedFrom()
        {
            viewActive = false;
            linkRecovery.Reset();

            //Try to close the ViewConfigurations window
            CloseTaggingWindow?.Invoke();
            CloseMultitrackWindow?.Invoke();

            if (this.VideoPlayer != null && VideoPlayer.UsingPassthrough())
            {
                // Returns from Passthrough mode to traditional playback mode
                VideoPlayer.RemovePassthroughPlayer(false);
            }

            // Captures the final duration from the player so the end clamp below uses it.
            VideoDuration = videoPlayer.GetVideoDuration();
            OnPropertyChanged(nameof(IsVideoPlaying));

            if (VideoAnalysis?.Type == 3)
            {
                if (Session == null)
                {
                    ModifyTaggedActionsEndTime();
                    VideoAnalysis.Type = 0;
                }
            }
            else
            {
                IsPresentationModeOn = false;
            }

            SaveChanges();
        }

        /// <summary>
        /// Full teardown: leaves passthrough, closes the video, cancels any live session, and
        /// clears CreateAnalysisCommand.CurrentSession only if it holds that same session, so a
        /// newer session stays registered.
        /// </summary>
        public override void Dispose()
        {
            viewActive = false;
            linkRecovery.Reset();

            // Releases the source player the playback player is using passthrough
            if (this.VideoPlayer != null && VideoPlayer.UsingPassthrough())
            {
                VideoPlayer.RemovePassthroughPlayer(false);
            }

            this.VideoPlayer?.CloseVideo();

            var session = Session;
            if (session != null)
            {
                // This cancels the live source URL
                session.CancelAndCleanup();
                if (CreateAnalysisCommand.CurrentSession == session)
                {
                    CreateAnalysisCommand.CurrentSession = null;
                }

                // Makes sure nothing references it afterwards
                Session = null;
            }

            // The Type 3 conversion happens here even with a session, unlike in OnNavigatedFrom;
            // tag ends are clamped to the last known VideoDuration.
            if (VideoAnalysis?.Type == 3)
            {
                ModifyTaggedActionsEndTime();
                VideoAnalysis.Type = 0;
                SaveChanges();
            }

            IsPresentationModeOn = false;
        }

        /// <summary>
        /// Hotkey and focus requests are plain events for the view; no state is kept here.
        /// </summary>
        public void EnableHotkeys()
        {
            EnableHotkeysEvent?.Invoke(this, EventArgs.Empty);
        }

        public void Focus()
        {
            FocusEvent?.Invoke(this, EventArgs.Empty);
        }

        public void DisableHotkeys()
        {
            DisableHotkeysEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Saves the changes.
        /// </summary>
        public void SaveChanges()
        {
            // Without a repository nothing is saved; otherwise the repository's SaveAll runs. Most
            // edits in this class end with this call.
            var analysisRepo = VideoAnalyserApplication.AnalysisRepo;
            if (analysisRepo == null)
            {
                return;
            }

            analysisRepo.SaveAll();
        }
    }
}

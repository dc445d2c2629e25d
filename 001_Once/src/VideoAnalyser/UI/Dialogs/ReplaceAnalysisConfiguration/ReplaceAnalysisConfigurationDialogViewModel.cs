/*
 * Backs the replace-configuration dialog for a live analysis. It loads every stored action
 * configuration, preselects the one the parent analysis currently uses, and on confirm applies the
 * chosen one to the parent view. Applying pauses a playing video, hands the configuration to the
 * parent, refreshes the parent and re-enables its hotkeys, then closes the dialog through
 * CloseDialogCommand.
 */
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Views.LiveAnalysis;
using System.Collections.Generic;
using System.Linq;

namespace Once.VideoAnalyser.UI.Dialogs.ReplaceAnalysisConfiguration
{
    public class ReplaceAnalysisConfigurationDialogViewModel : DialogViewModelBase
    {
        public ReplaceAnalysisConfigurationDialogViewModel(LiveAnalysisViewModel parentViewModel) : base()
        {
            ParentViewModel = parentViewModel;

            ActionConfigurationRepository actionConfigurationRepository = VideoAnalyserApplication.ActionConfigRepo;
            List<DBActionConfiguration> allConfigurations = actionConfigurationRepository.GetAll().ToList();

            ActionConfigurations = new List<DBActionConfiguration>();

            if (allConfigurations != null && allConfigurations.Count > 0)
            {
                ActionConfigurations.AddRange(allConfigurations);
            }

            // Preselection needs both a parent and a non-empty configuration id; the selected
            // object comes from a separate GetById call rather than from ActionConfigurations.
            if (ParentViewModel != null && !string.IsNullOrEmpty(ParentViewModel.VideoAnalysis.ActionConfigurationId))
            {
                SelectedActionConfiguration = actionConfigurationRepository.GetById(parentViewModel.VideoAnalysis.ActionConfigurationId);
            }
            else
            {
                SelectedActionConfiguration = null;
            }

            // Does nothing without a parent or a selection. CloseDialogCommand is assigned after
            // this lambda is created, but the lambda reads it only when it runs, and by then the
            // constructor has set it.
            ReplaceActionConfigurationCommand = new RelayCommand(() =>
            {
                if (ParentViewModel == null) return;

                DBActionConfiguration config = SelectedActionConfiguration;

                if (config == null) return;

                // Playback is paused before the new configuration is applied, and only when the
                // player reports PLAYING.
                if (ParentViewModel.VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
                {
                    ParentViewModel.VideoPlayer.Pause();
                }

                ParentViewModel.SetNewConfiguration(config);
                ParentViewModel.Refresh();
                ParentViewModel.EnableHotkeys();

                CloseDialogCommand?.Execute(null);

            }, null);

            CloseDialogCommand = new RelayCommand(() =>
            {
                VideoAnalyserApplication.DialogService.CloseDialog();

            }, () =>
            {
                return true;
            });

            ReplaceActionConfigurationCommand.CanExecute(null);
            CloseDialogCommand.CanExecute(null);
        }

        public Command ReplaceActionConfigurationCommand { get; private set; }
        public Command CloseDialogCommand { get; private set; }

        public List<DBActionConfiguration> ActionConfigurations
        {
            get => actionConfigurations;
            set => SetProperty(ref actionConfigurations, value);
        }

        public DBActionConfiguration SelectedActionConfiguration
        {
            get => selectedActionConfiguration;
            set
            {
                // Notifies only when the new value differs under !=, so assigning the same object
                // again raises no change event.
                if (selectedActionConfiguration != value)
                {
                    selectedActionConfiguration = value;
                    OnPropertyChanged(nameof(SelectedActionConfiguration));
                }
            }
        }

        /// <summary>
        /// Set from the constructor argument; the confirm command reads it at run time, so
        /// replacing it later changes where the configuration is applied.
        /// </summary>
        public LiveAnalysisViewModel ParentViewModel { get; set; }

        private List<DBActionConfiguration> actionConfigurations;
        private DBActionConfiguration selectedActionConfiguration;
    }
}

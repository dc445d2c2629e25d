/*
 * Backs the replace-configuration dialog from an array and a confirmation callback supplied by the
 * caller, rather than reading storage itself. The array is copied into an observable collection
 * and its first element is preselected. Confirming hands the current selection to the callback and
 * then closes the dialog, while the close command closes without calling it.
 */
using Avalonia.Controls;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.UI.Common;
using System;
using System.Collections.ObjectModel;
using System.Linq;



namespace Once.VideoAnalyser.UI.Dialogs.ReplaceAnalysisConfiguration;

public class ReplaceAnalysisConfigurationDialogViewModel : DialogViewModelBase
{
    /// <summary>
    /// Closes the dialog without invoking the confirmation callback, so cancelling leaves the
    /// caller's state untouched.
    /// </summary>
    public Command CloseDialogCommand { get; private set; } = new RelayCommand<object>((o) =>
    {
        VideoAnalyserApplication.DialogService.CloseDialog();
    });

    public Command ReplaceActionConfigurationCommand { get; private set; }

    private ObservableCollection<ActionConfiguration> actionConfigurations = [];
    public ObservableCollection<ActionConfiguration> ActionConfigurations
    {
        get => this.actionConfigurations;
        set
        {
            this.actionConfigurations = value;
            OnPropertyChanged(nameof(ActionConfigurations));
        }
    }
    
    private ActionConfiguration? selectedActionConfiguration;
    public ActionConfiguration? SelectedActionConfiguration
    {
        get => this.selectedActionConfiguration;
        set
        {
            this.selectedActionConfiguration = value;
            OnPropertyChanged(nameof(SelectedActionConfiguration));
        }
    }

    private Action<ActionConfiguration> onActionConfigurationConfirmed;



    public ReplaceAnalysisConfigurationDialogViewModel(ActionConfiguration[] actionConfigurations, Action<ActionConfiguration> onActionConfigurationConfirmed)
    {
        this.ActionConfigurations = [.. actionConfigurations];
        this.onActionConfigurationConfirmed = onActionConfigurationConfirmed;

        // Preselects the first entry; with an empty array this is null, and the confirm command
        // then passes null to the callback.
        this.SelectedActionConfiguration = this.ActionConfigurations.FirstOrDefault();
        this.ReplaceActionConfigurationCommand = new RelayCommand<object>((o) =>
        {
            this.onActionConfigurationConfirmed(this.SelectedActionConfiguration);
            VideoAnalyserApplication.DialogService.CloseDialog();
        });
    }
}

/*
 * Clears a filled storage slot after the user confirms in a yes/no dialog. The clearing itself is
 * done by the slot view model's Set, called with an empty string.
 */
using Avalonia.Threading;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Views.Settings;

namespace Once.VideoAnalyser.UI.Views.Settings.Commands
{
    public class DeleteStorageInterfaceCommand : Command
    {
        private SettingsViewModel viewModel;

        public DeleteStorageInterfaceCommand(SettingsViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public override bool CanExecute(object? parameter)
        {
            // Mirrors the add command's rule: only a slot that holds a definition can be deleted.
            return parameter != null && parameter is StorageInterfaceInAppSettingsViewModel && (parameter as StorageInterfaceInAppSettingsViewModel)!.HasValue;
        }

        public override void Execute(object? parameter)
        {
            var cloudStorageSettings = parameter as StorageInterfaceInAppSettingsViewModel;
            if (cloudStorageSettings == null)
            {
                return;
            }
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var result = await VideoAnalyserApplication.DialogService.ShowYesNoDialog($"{Labels.GetLabel("SettingsView_CloudStorage_Delete")}");
                if (result)
                {
                    // An empty definition makes Set drop the matching repository from the
                    // application's list and remove the slot's settings key.
                    cloudStorageSettings.Set(string.Empty);
                }
            });
        }
    }
}

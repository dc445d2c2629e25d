/*
 * Lets the user fill an empty storage slot from the settings. The command opens a dialog, and the
 * text entered there is checked with StorageInterfaces.Helpers.TryCreate before it is written into
 * the slot view model. Only text that TryCreate accepts is stored. Rejected text is logged and the
 * dialog stays open.
 */
using Avalonia.Layout;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.UI.Common;
using StorageInterfaces;
using System;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Views.Settings.Commands
{
    public class AddNewStorageInterfaceCommand : Command
    {
        private SettingsViewModel viewModel;

        public AddNewStorageInterfaceCommand(SettingsViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public override bool CanExecute(object? parameter)
        {
            // Enabled only for a slot view model with no stored definition, so a filled slot has
            // to be deleted before a new one can be added to it.
            return parameter != null && parameter is StorageInterfaceInAppSettingsViewModel && !(parameter as StorageInterfaceInAppSettingsViewModel)!.HasValue;
        }

        public override void Execute(object? parameter)
        {
            var cloudStorageSettings = parameter as StorageInterfaceInAppSettingsViewModel;
            if (cloudStorageSettings == null)
            {
                return;
            }

            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var addNewCloudStorageSetting = new AddNewStorageInterfaceDialog((storagedef) =>
                {
                    StorageInterface? storage = null;
                    // The created storage object is not kept. TryCreate only decides whether the
                    // definition is accepted, and its messages go to the application log.
                    if (!StorageInterfaces.Helpers.TryCreate(storagedef, out storage, (m) =>
                    {
                        VideoAnalyserApplication.Log($"AddNewStorageInterfaceCommand: StorageInterfaces.Helpers.TryCreate: {m}");
                    }))
                    {
                        return;
                    }
                    // Set writes the definition to encrypted settings and registers the loaded
                    // repository, and the dialog closes after that.
                    cloudStorageSettings.Set(storagedef);
                    VideoAnalyserApplication.DialogService.CloseDialog();
                }, () =>
                {
                    VideoAnalyserApplication.DialogService.CloseDialog();
                });

                VideoAnalyserApplication.DialogService.ShowDialog(addNewCloudStorageSetting);
                await Task.Delay(100);
            });
        }
    }
}

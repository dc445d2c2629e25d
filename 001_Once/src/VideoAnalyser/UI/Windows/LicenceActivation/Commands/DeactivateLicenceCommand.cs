/*
 * Deactivates the licence on the remote backend. On success it deletes the payload file, resets
 * the user base manager, hides the main window and opens a new activation window. That window's
 * close callback closes the main window when there is no message and no payload file, and returns
 * to the main window when a payload file exists. Otherwise it clears the token. On failure the
 * backend's message is shown in a dialog.
 */
using System;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Windows.LicenceActivation;
using Once.VideoAnalyser.UI.Windows.Main;
using Once.VideoAnalyser.Infrastructure.AppEditions;

namespace Once.VideoAnalyser.UI.Windows.LicenceActivation.Commands;

public class DeactivateLicenceCommand : Common.Command
{
    private readonly WndLicenceActivationViewModel viewModel;
    public DeactivateLicenceCommand(WndLicenceActivationViewModel viewModel)
    {
        this.viewModel = viewModel;
    }

    public override bool CanExecute(object parameter)
    {
        return true;
    }

    public override async void Execute(object parameter)
    {
        var (isSucceeded, errorMessage) = await VideoAnalyserApplication.UserBaseManager.DeactivateLicenceOnRemote();
        if (isSucceeded)
        {
            VideoAnalyserApplication.UserBaseManager.RemovePayloadFile();
            // Removing the payload and resetting the manager before the new window opens means the
            // callback's CheckIfPayloadFileExists only reports a licence installed afterwards.
            VideoAnalyserApplication.ResetUserBaseManager();

            viewModel.NavigationService.GoBack();
            viewModel.NavigationService.HideWindow(typeof(WndMainViewModel));

            var activationWindow = new WindowLicenceActivation();

            // The lambda captures this command's viewModel and the new window, so it acts on both
            // when the window reports closing.
            activationWindow.OnClose = (message) =>
                {
                    var isPayloadFileExisting = VideoAnalyserApplication.UserBaseManager.CheckIfPayloadFileExists();
                    if (string.IsNullOrEmpty(message) && !isPayloadFileExisting)
                    {
                        viewModel.NavigationService.CloseMainWindow();
                    }
                    else if (isPayloadFileExisting)
                    {
                        activationWindow.Close();
                        viewModel.NavigationService.ShowWindow(typeof(WndMainViewModel));
                    }
                    else
                    {
                        viewModel.Token = string.Empty;
                    }
                };


            activationWindow.Show();
        }
        else
        {
            await viewModel.DialogService.ShowOkMessageBox("Error", errorMessage);
        }
    }
}

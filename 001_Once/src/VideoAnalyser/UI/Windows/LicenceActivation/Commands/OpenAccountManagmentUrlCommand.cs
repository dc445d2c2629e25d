/*
 * Opens account management for the user. With no saved payload it opens the general account URL
 * directly. Otherwise it requests a dashboard login URL with 15 and opens that, falling back to
 * the general URL after an error dialog or any exception. The inFlight flag disables the command
 * through CanExecute while a request runs.
 */
using System;
using Avalonia.Controls;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.Infrastructure.AppEditions;

namespace Once.VideoAnalyser.UI.Windows.LicenceActivation.Commands;

public class OpenAccountManagmentUrlCommand : Common.Command
{
    private WndLicenceActivationViewModel viewModel;
    private bool inFlight;

    public OpenAccountManagmentUrlCommand(WndLicenceActivationViewModel viewModel)
    {
        this.viewModel = viewModel;
    }

    public override bool CanExecute(object parameter)
    {
        return !inFlight;
    }

    public override async void Execute(object parameter)
    {
        var userBaseManager = VideoAnalyserApplication.UserBaseManager;

        // without a saved payload there is no activated user yet - fall
        // back to the account management page
        if (!userBaseManager.CheckIfPayloadFileExists())
        {
            Infrastructure.Resources.ResourceManager.UrlOpener(VideoAnalyserApplication.AccountManagementURL);
            return;
        }

        // The flag is set only after the payload check, so the direct-open path never toggles it.
        inFlight = true;
        RaiseCanExecuteChanged();

        try
        {
            viewModel.IsLoadingPopupVisible = true;

            var (succeeded, dashboardLoginUrl, errorMessage) = await userBaseManager.GetDashboardMagicLoginUrlAsync(15, System.Threading.CancellationToken.None);
            // The popup is hidden before either the browser opens or the error dialog shows.
            viewModel.IsLoadingPopupVisible = false;

            if (succeeded && !string.IsNullOrEmpty(dashboardLoginUrl))
            {
                Infrastructure.Resources.ResourceManager.UrlOpener(dashboardLoginUrl);
                return;
            }

            // A failing error dialog is only logged, so the fallback URL still opens.
            try
            {
                var dialogService = viewModel.DialogService;
                await dialogService.ShowOkMessageBox("Error", ActivateLicenceCommand.LocalizedErrorMessage(errorMessage));
            }
            catch (Exception dialogEx)
            {
                VideoAnalyserApplication.Log($"OpenAccountManagmentUrlCommand - error dialog failed: {dialogEx.Message}");
            }
            Infrastructure.Resources.ResourceManager.UrlOpener(VideoAnalyserApplication.AccountManagementURL);
        }
        catch (Exception ex)
        {
            // The popup is hidden here too, because the exception may come while it is still
            // showing.
            viewModel.IsLoadingPopupVisible = false;
            VideoAnalyserApplication.Log($"OpenAccountManagmentUrlCommand - {ex}");
            Infrastructure.Resources.ResourceManager.UrlOpener(VideoAnalyserApplication.AccountManagementURL);
        }
        finally
        {
            // The finally block also runs after the early return on success, which re-enables the
            // command.
            inFlight = false;
            RaiseCanExecuteChanged();
        }
    }
}

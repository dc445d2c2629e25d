/*
 * Activates a licence from the token entered in the activation window. Execute either verifies a
 * signed payload on a thread-pool thread or loads the token from the remote backend. It then saves
 * and reloads the licence, updates the main window title and closes the activation window. On
 * failure it clears the token and shows a localized message chosen by LocalizedErrorMessage, which
 * OpenAccountManagmentUrlCommand also calls. After a successful activation, bundled example
 * projects are copied into an empty projects folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Once.VideoAnalyser.DAL;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Windows.LicenceActivation.Commands;
using Once.VideoAnalyser.UI.Windows.Main;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;

namespace Once.VideoAnalyser.UI.Windows.LicenceActivation.Commands;

public class ActivateLicenceCommand : Common.Command
{
    private WndLicenceActivationViewModel viewModel;

    public ActivateLicenceCommand(WndLicenceActivationViewModel viewModel)
    {
        this.viewModel = viewModel;
    }

    public override bool CanExecute(object parameter)
    {
        // The command is always enabled; it has no in-flight flag like
        // OpenAccountManagmentUrlCommand.
        return true;
    }

    //
    // Summary:
    //     Defines the method to be called when the command is invoked.
    public override async void Execute(object parameter)
    {
        string licenceToken = viewModel.Token?.Trim();
        // The warning is cleared on every attempt, so a message from an earlier try does not
        // linger.
        viewModel.WarningMessage = string.Empty;

        // The popup is shown before the empty check, so that branch has to hide it again before
        // returning.
        viewModel.IsLoadingPopupVisible = true;
        if (string.IsNullOrEmpty(licenceToken))
        {
            viewModel.IsLoadingPopupVisible = false;
            viewModel.WarningMessage = Localization.Labels.GetLabel("LicenceActivationError_LicenceTokenMissing");
            return;
        }

        // Two accepted input shapes:
        //   - a signed payload - verify locally, install straight away.
        //   - a bare licence token - load it from the remote backend.
        bool loadSucceeded;
        string loadError;
        // InstallFromPayload runs through Task.Run, off the UI thread. LoadFromRemote is awaited
        // directly with 30 and no cancellation.
        if (UserBase.Manager.LooksLikeSignedPayload(licenceToken))
        {
            (loadSucceeded, loadError) = await Task.Run(() => VideoAnalyserApplication.UserBaseManager.InstallFromPayload(licenceToken));
        }
        else
        {
            (loadSucceeded, loadError) = await VideoAnalyserApplication.UserBaseManager.LoadFromRemote(
                licenceToken, 30, System.Threading.CancellationToken.None);
        }
        // The popup is hidden before any dialog opens, on both the success and failure paths.
        viewModel.IsLoadingPopupVisible = false;
        if (loadSucceeded)
        {
            // Saving and then reloading makes the manager read back the file just written. A
            // failure in either step only shows a dialog, and the flow goes on.
            if (VideoAnalyserApplication.UserBaseManager.SaveToFile())
            {
                var isLoaded = VideoAnalyserApplication.UserBaseManager.LoadFromFile();
                if (!isLoaded)
                {
                    await viewModel.DialogService.ShowOkMessageBox("Error", "Error loading payload. Please check permissions on application folder");

                }
            }
            else
            {
                await viewModel.DialogService.ShowOkMessageBox("Error", "Error saving payload. Please check permissions on application folder");
            }

            // A missing product name returns here and leaves the activation window open.
            if (string.IsNullOrEmpty(VideoAnalyserApplication.UserBaseManager.LicenceProductName))
            {
                await viewModel.DialogService.ShowOkMessageBox("Error", "Product name doesn't exist");
                return;
            }

            string licenceType = string.Empty;
            // An expired licence puts the free-edition label in the title instead of the product
            // name.
            if (VideoAnalyserApplication.UserBaseManager.IsLicenceExpired)
            {
                licenceType = Labels.GetLabel("VideoAnalyzerFreeEdition_DurationText");
            }
            else
            {
                licenceType = VideoAnalyserApplication.UserBaseManager.LicenceProductName;
            }

            // With product name "X", the title reads "X (v4.11.7)".
            string mainWindowTitle = string.Format("{0} (v{1})", licenceType, "4.11.7");

            viewModel.NavigationService.SetMainWindowTitle(mainWindowTitle);
            viewModel.NavigationService.RefreshView();

            // Errors while copying example projects are swallowed, so the window still closes.
            try
            {
                AddExampleProjects();
            }
            catch
            {
            }

            // A caller-supplied OnClose gets "FullLicenceActivated" and decides what to do.
            // Otherwise the navigation service closes the current window.
            if (viewModel.OnClose != null)
            {
                viewModel.OnClose("FullLicenceActivated");
            }
            else
            {
                viewModel.NavigationService.CloseCurrentWindow();
            }

        }
        else
        {
            // This fallback text matches none of the phrases in LocalizedErrorMessage, so the
            // general error label is shown.
            if (string.IsNullOrEmpty(loadError))
            {
                loadError = "An error has occured";
            }

            viewModel.Token = string.Empty;
            viewModel.WarningMessage = LocalizedErrorMessage(loadError);
        }
    }

    // Adds some custom projects by copying them into files. Project files need
    // to be embeded as content.
    private void AddExampleProjects()
    {
        var projectPath = Path.Combine(DatabaseContext.GetDefaultDatabaseDirectoryPath(), "projects");
        if (!Directory.Exists(projectPath))
        {
            Directory.CreateDirectory(projectPath);
        }

        // Any existing file or folder under projects stops the copy, so examples are only added to
        // a folder that was empty.
        if (Directory.GetFiles(projectPath).Length > 0 || Directory.GetDirectories(projectPath).Length > 0)
        {
            return;
        }

        projectPath = Path.Combine(projectPath, "Example projects");
        if (!Directory.Exists(projectPath))
        {
            Directory.CreateDirectory(projectPath);
        }

        var bundledProjects = Infrastructure.Resources.ResourceManager.GetDefaultXmlProjects("analysis_*.xml");

        foreach(var fullProjectName in bundledProjects)
        {
            // copy file to destination
            try
            {
                // Existing files are overwritten. A failed copy is skipped, and the remaining
                // files are still tried.
                File.Copy(fullProjectName, Path.Join(projectPath, Path.GetFileName(fullProjectName)), true);
            }
            catch {
            }
        }
    }

    /// <summary>
    /// Maps backend error text to a localization key by case-insensitive substring search. The
    /// checks run in order and a later match overrides an earlier one, so text containing both
    /// "invalid licencetoken" and "licence has expired" yields LicenceExpired. Null, empty or
    /// unmatched text gives GeneralError.
    /// </summary>
    internal static string LocalizedErrorMessage(string message)
    {
        string key = "LicenceActivationError_GeneralError";

        if (!string.IsNullOrEmpty(message))
        {
            message = message.ToLower();
            if (message.Contains("licencetoken is missing"))
            {
                key = "LicenceActivationError_LicenceTokenMissing";
            }
            if (message.Contains("machineid is missing"))
            {
                key = "LicenceActivationError_MachineIdMissing";
            }
            if (message.Contains("invalid licencetoken"))
            {
                key = "LicenceActivationError_LicenceTokenInvalid";
            }
            if (message.Contains("invalid machineid"))
            {
                key = "LicenceActivationError_MachineIdInvalid";
            }
            if (message.Contains("licence has expired"))
            {
                key = "LicenceActivationError_LicenceExpired";
            }
            if (message.Contains("payload is too old"))
            {
                key = "LicenceActivationError_PayloadTooOld";
            }
            if (message.Contains("invalid licence payload"))
            {
                key = "LicenceActivationError_PayloadInvalid";
            }
            if (message.Contains("different machine"))
            {
                key = "LicenceActivationError_PayloadMachineMismatch";
            }
            if (message.Contains("error saving payload"))
            {
                key = "LicenceActivationError_PayloadNotSaved";
            }
            if (message.Contains("already used the free trial"))
            {
                key = "LicenceActivationError_TrialLimitReached";
            }
        }

        return Localization.Labels.GetLabel(key);
    }

}

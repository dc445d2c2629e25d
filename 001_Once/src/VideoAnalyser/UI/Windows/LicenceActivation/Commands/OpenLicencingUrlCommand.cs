/*
 * A command that can always run and opens the licence purchase page through
 * ResourceManager.UrlOpener.
 */
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Windows.LicenceActivation.Commands;

/// <summary>
/// Opens the page where a licence is bought, in the browser.
/// </summary>
public class OpenLicencingUrlCommand : Common.Command
{
    public const string LicencingURL = "https://vendor.example/pricing";

    private readonly WndLicenceActivationViewModel viewModel;

    public OpenLicencingUrlCommand(WndLicenceActivationViewModel viewModel)
    {
        this.viewModel = viewModel;
    }

    public override bool CanExecute(object parameter)
    {
        return true;
    }

    public override void Execute(object parameter)
    {
        // When the opener reports failure, the address is written to the application log, if a log
        // delegate is set; nothing is shown to the user.
        if (!ResourceManager.UrlOpener(LicencingURL))
        {
            VideoAnalyserApplication.Log?.Invoke("OpenLicencingUrlCommand - cannot open " + LicencingURL);
        }
    }
}

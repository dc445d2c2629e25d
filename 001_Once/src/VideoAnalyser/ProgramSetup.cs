using System.IO;
using Avalonia.Controls;
using Avalonia.Media;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Resources;

namespace Once.VideoAnalyser;

/// <summary>
/// Creates the data folders the program writes into.
/// </summary>
public class ProgramSetup
{
    private readonly bool showMessages;

    /// <summary>
    /// With <paramref name="showMessages"/> a failure is also shown in a message box; the parent
    /// view is the one the setup runs for.
    /// </summary>
    public ProgramSetup(bool showMessages, UserControl parent)
    {
        this.showMessages = showMessages;
    }

    /// <summary>
    /// Makes the "Trajectories" folder in the data directory when missing; true when it exists
    /// afterwards. A failure is logged.
    /// </summary>
    public async Task<bool> CreateTrajctoryFolder(ISolidColorBrush messageBrush)
    {
        string path = Path.Combine(ResourceManager.GetDataDirectory(), "Trajectories");
        try
        {
            await Task.Run(() => Directory.CreateDirectory(path));
            VideoAnalyserApplication.Log?.Invoke("ProgramSetup: trajectory folder ready: " + path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            VideoAnalyserApplication.Log?.Invoke($"ProgramSetup: cannot create {path}: {ex.Message}");
            if (showMessages && VideoAnalyserApplication.DialogService != null)
            {
                await VideoAnalyserApplication.DialogService.ShowOkMessageBox(VideoAnalyserApplication.Name, ex.Message);
            }
            return false;
        }
    }
}

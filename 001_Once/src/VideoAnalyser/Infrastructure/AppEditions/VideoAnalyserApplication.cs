using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Threading;
using Once.UserBase;
using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure.Logging;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Core;

namespace Once.VideoAnalyser.Infrastructure.AppEditions;

/// <summary>
/// The program's shared services and state: licence manager, dialog and navigation services,
/// repositories, log hooks and the start timer.
/// </summary>
public static class VideoAnalyserApplication
{
    public const string Name = "AlraLia";
    public const string VersionString = "4.11.7";
    public const string AccountManagementURL = "https://vendor.example/account";

    private static readonly string[] locales =
    {
        "en-GB", "de-DE", "hr-HR", "it-IT", "es-ES", "fr-FR", "pl-PL", "pt-PT", "el-GR", "bg-BG", "ru-RU", "hu-HU", "zh-HANS", "ar-AR", "ro-RO", "he-IL"
    };

    private static readonly HashSet<string> aiNotices = new();
    private static readonly DefaultLogger<App> logger = new();

    /// <summary>
    /// The licence manager, made with the constructor's own defaults.
    /// </summary>
    public static Manager UserBaseManager { get; private set; } = new Manager();

    public static DialogService DialogService { get; set; }

    public static NavigationService NavigationService { get; set; }

    public static ActionConfigurationRepository ActionConfigRepo { get; set; }

    /// <summary>
    /// The project stores: the local one first, then the user's cloud stores.
    /// </summary>
    public static ObservableCollection<AnalysisRepository> AnalysisRepos { get; } = new();

    /// <summary>
    /// Index in <see cref="AnalysisRepos"/> of the store in use.
    /// </summary>
    public static int AnalysisRepoIndex { get; set; }

    /// <summary>
    /// The store in use, or null while there is none.
    /// </summary>
    public static AnalysisRepository AnalysisRepo =>
        AnalysisRepoIndex >= 0 && AnalysisRepoIndex < AnalysisRepos.Count ? AnalysisRepos[AnalysisRepoIndex] : null;

    /// <summary>
    /// Makes a store from its stored description; null when it cannot be made.
    /// </summary>
    public static Func<string, AnalysisRepository> LoadRemoteRepoFromString { get; set; }

    public static Action<string> Log { get; set; } = logger.LogInfo;

    public static Action<string, string> LogToRemote { get; set; } = logger.LogToRemote;

    /// <summary>
    /// Runs from the start of AppMain; the start steps log their times from it.
    /// </summary>
    public static Stopwatch Timer { get; } = new Stopwatch();

    /// <summary>
    /// The licence server the manager uses.
    /// </summary>
    public static string RemoteAddress => UserBaseManager.RemoteAddress;

    /// <summary>
    /// Replaces the licence manager with a new one, e.g. after the licence was deactivated.
    /// </summary>
    public static void ResetUserBaseManager()
    {
        UserBaseManager = new Manager { Log = UserBaseManager.Log };
    }

    /// <summary>
    /// Culture names of the languages the user can choose.
    /// </summary>
    public static IEnumerable<string> GetAvailableLocales() => locales;

    /// <summary>
    /// True when the AI runtime can be used. Otherwise the message <paramref name="errorLabelKey"/>
    /// is shown, once per key and run, and false is returned.
    /// </summary>
    public static bool EnsureAiAvailableOrNotifyOnce(string errorLabelKey)
    {
        if (AiRuntime.EnsureAvailable())
        {
            return true;
        }

        Log?.Invoke($"AI runtime not available ({errorLabelKey}): {AiRuntime.LastError}");
        bool first;
        lock (aiNotices)
        {
            first = aiNotices.Add(errorLabelKey);
        }
        if (first && DialogService != null)
        {
            Dispatcher.UIThread.Post(() => ShowAiNotice(errorLabelKey));
        }
        return false;
    }

    /// <summary>
    /// Shows the notice once no dialog is open. The dialog service shows one dialog at a time, so a
    /// notice from a background run (player detection on a frame stepped to while field mapping is
    /// open) would otherwise replace the dialog the user works in.
    /// </summary>
    private static void ShowAiNotice(string errorLabelKey)
    {
        if (!DialogService.IsDialogOpen)
        {
            DialogService.ShowOkMessageBox(Name, Labels.GetLabel(errorLabelKey));
            return;
        }
        Action<object> closed = null;
        closed = _ =>
        {
            DialogService.DialogClosed -= closed;
            Dispatcher.UIThread.Post(() => ShowAiNotice(errorLabelKey));
        };
        DialogService.DialogClosed += closed;
    }
}

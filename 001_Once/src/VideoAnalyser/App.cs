/*
 * Configures the Avalonia application. Initialize sets the name, the light theme, the Fluent
 * styles and the shared style and resource files. OnFrameworkInitializationCompleted then wires
 * static services before the base class finishes startup. It initialises the database context,
 * routes its messages to a logger, and assigns the repository loader and the navigation and dialog
 * services. It also registers three URI resolvers on the resource manager, one for presigned
 * storage URLs and two for share links, and supplies the export tool path and the font language
 * code.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Styling;
using Once.UserBase;
using Once.VideoAnalyser.DAL;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Logging;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.VideoManager;
using Nornevia;
using StorageInterfaces;

namespace Once.VideoAnalyser;

public class App : Application
{
    public override void Initialize()
    {
        Name = "AlraLia";
        RequestedThemeVariant = ThemeVariant.Light;
        
        Styles.Add(new FluentTheme());
        // The avares scheme loads the file from the application's embedded resources.
        Styles.Add(new StyleInclude(new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml"))
        {
            Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml")
        });
        Resources = new ResourceDictionary
        {
            MergedDictionaries =
            {
                new ResourceInclude(new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml"))
                {
                    Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml")
                }
            }
        };

        // Prevent avalonia from creating a new NativeMenu
        NativeMenu.SetMenu(this, new NativeMenu());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // This one logger is captured by both the database log callback and the share-link
        // resolver below.
        var logger = new DefaultLogger<App>();

        DatabaseContext.GlobalInit();
        DatabaseContext.Log = m => logger.LogInfo("DatabaseContext|" + m);
        // Assigned as a delegate, so the loader runs only when the application later loads a
        // remote repository from a string.
        VideoAnalyserApplication.LoadRemoteRepoFromString = EncryptedStorageLoader.LoadFromString;
        VideoAnalyserApplication.NavigationService = new NavigationService();
        VideoAnalyserApplication.DialogService = new DialogService();

        // Hook up S3 presigned URL resolver
        ResourceManager.ExtraResolvers.Add(async uri => S3Interface.GetPresignedUrl(uri));

        // Hook up Pixellot Cloud share link resolver, logging any resolution error
        ResourceManager.ExtraResolvers.Add(async uri =>
        {
            // A resolution error is only logged at info level, and resolvedUri is returned either
            // way.
            var (resolvedUri, error) = await PixellotShare.TryResolve(uri);
            if (!string.IsNullOrEmpty(error))
            {
                logger.LogInfo($"PixellotShare: {error}");
            }
            return resolvedUri;
        });

        // Hook up Nextcloud share link resolver
        ResourceManager.ExtraResolvers.Add(uri =>
        {
            var resolved = Nornevia.VideoPlayer.ResolveNextcloudShare(uri);
            // A null result becomes an empty string, so this resolver's task never yields null.
            return System.Threading.Tasks.Task.FromResult(resolved ?? string.Empty);
        });

        // Hook up FFmpeg path provider
        // Uses unified ResourceManager path
        VideoExportManager.FFmpegPathProvider = () => ResourceManager.GetFFmpegPath();

        // Hook up font code provider to use application locale
        Once.CoachBoard.UI.Helper.FontHelper.GetLanguageCode = Localization.Labels.GetLanguageCode;

        // The base call comes after every hook above has been assigned.
        base.OnFrameworkInitializationCompleted();
    }
}

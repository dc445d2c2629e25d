/*
 * Starts the desktop video analyser and takes it through startup until the main window is open. A
 * named mutex keeps a second instance from starting. Native library and ffmpeg paths are resolved,
 * and then the program takes one of two paths. With "--export-analysis" it runs a headless export
 * and exits. Otherwise it starts a one-time database backup in the background and sets up Avalonia
 * with explicit shutdown. AppMain then runs the UI dispatcher loop until the shared `stop` token
 * is cancelled. On the UI thread, startup goes from language choice to the initialization window,
 * the server/time update, the licence check (possibly through the activation window) and finally
 * StartApplication, which the mainWindowStartRequested flag lets open the main window only once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Nornevia;
using Once.VideoAnalyser.VideoManager;
using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.DAL;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Logging;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Windows;
using Once.VideoAnalyser.UI.Windows.LanguageSelection;
using Once.VideoAnalyser.UI.Windows.LicenceActivation;
using Once.VideoAnalyser.UI.Windows.Main;
using ReactiveUI.Avalonia;
using ReactiveUI.Builder;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Once.VideoAnalyser;

internal class Program
{
    /// <summary>
    /// Created with initial ownership in Main; the static field keeps it reachable for the whole
    /// process lifetime, so the single-instance lock is held until exit.
    /// </summary>
    private static Mutex mutex;
    private static DefaultLogger<Program> logger;
    /// <summary>
    /// Used as a 0/1 flag through Interlocked.Exchange in StartApplication; the activation window's
    /// Closed handler also reads it to tell a started app from an aborted one.
    /// </summary>
    private static int mainWindowStartRequested;
    /// <summary>
    /// Set right after the main window is constructed; a repeated StartApplication call returns it
    /// instead of building a second window.
    /// </summary>
    private static WndMain mainWindowInstance;

    /// <summary>
    /// Created lazily, on first use, after NLogSetup.EnsureConfigured has run in Main.
    /// </summary>
    private static DefaultLogger<Program> Logger => logger ??= new DefaultLogger<Program>();

    [STAThread]
    public static void Main(string[] args)
    {
        // If another process already owns the mutex, immediatelyGranted is false and this instance
        // returns before logging, the UI or any file work is set up.
        mutex = new Mutex(true, "Once.VideoAnalyser", out bool immediatelyGranted);
        if (!immediatelyGranted)
        {
            return;
        }

        NLogSetup.EnsureConfigured();

        AiRuntime.PinSystemCrt(Logger.LogInfo);

        Splat.Builder.IAppBuilder appBuilder = ((Splat.Builder.AppBuilder)RxAppBuilder.CreateReactiveUIBuilder()).WithCoreServices();
        appBuilder.BuildApp();
        // Tries the "mio" folder next to the executable first. When it is absent, it tries four
        // levels up, e.g. BaseDirectory "/r/src/VideoAnalyser/bin/Debug/net8.0/" resolves to
        // "/r/src/Nornevia/mio".
        string rootPath = Path.Combine(AppContext.BaseDirectory, "mio");
        if (!Directory.Exists(rootPath))
        {
            string developmentPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Nornevia", "mio"));
            if (Directory.Exists(developmentPath))
            {
                rootPath = developmentPath;
            }
            else
            {
                // Neither location exists, so rootPath keeps the production path; the warning goes
                // to both the log and stderr so it is visible in export mode too.
                string diagnostic = $"WARNING: Nornevia mio directory not found. Checked production path '{rootPath}' and development path '{developmentPath}'.";
                Logger.LogInfo(diagnostic);
                Console.Error.WriteLine(diagnostic);
            }
        }

        NativeLibraryLoader.ConfigurePath(rootPath);
        // Picks "ffmpeg.exe" on Windows and "ffmpeg" elsewhere, inside the same resolved root as
        // the native libraries.
        FFmpegUtils.Configure(Path.Combine(rootPath, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ffmpeg.exe" : "ffmpeg"));

        YTdlpInstaller.SourceEnvironment();

        // Assembly.Location can be empty for single-file apps, which makes GetDirectoryName return
        // null; the guard then leaves the working directory unchanged. Earlier paths were built
        // from AppContext.BaseDirectory, so they don't depend on this change.
        string assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (!string.IsNullOrEmpty(assemblyLocation))
        {
            Directory.SetCurrentDirectory(assemblyLocation); // change working directory to exe
        }

        // The call is not awaited, so preloading overlaps with the rest of startup.
        AiRuntime.PreloadAsync(Logger.LogInfo);

        Console.WriteLine("* args:");
        for (int i = 0; i < args.Length; i++)
        {
            Console.WriteLine("  > " + args[i]);
        }
        Console.WriteLine("");

        // Export mode expects args[1] to be the analysis file and args[2] the output path; it
        // never reaches the backup or any UI setup.
        if (args.Length > 0 && args[0] == "--export-analysis")
        {
            JustExport(args);
            return;
        }

        // Runs on the thread pool and is not awaited here; other code can observe completion
        // through the Backup property.
        Backup = Task.Run(BackupDatabase);

        // Only sets Avalonia up; AppMain below drives the dispatcher loop itself instead of
        // starting the lifetime.
        AppBuilder app = BuildAvaloniaApp().SetupWithClassicDesktopLifetime(args);
        if (app.Instance is not { } instance)
        {
            return;
        }

        if (instance.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // With explicit shutdown, closing the language, initialization or activation window
            // does not end the app; only cancelling `stop` ends MainLoop.
            lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        AppMain(instance, args);
    }

    /// <summary>
    /// Loads an analysis file and exports all its video actions to one file, ending the process
    /// with exit code 0 on success and 1 on failure or exception.
    /// </summary>
    private static void JustExport(string[] args)
    {
        VideoExportManager vem = new VideoExportManager();
        DatabaseContext.Log = Console.WriteLine;
        // The text is read as UTF-8 and re-encoded into an in-memory stream, so the loader works
        // on a memory copy rather than on the file handle.
        string fileContents = File.ReadAllText(args[1], Encoding.UTF8);
        byte[] fileBytes = Encoding.UTF8.GetBytes(fileContents);
        using MemoryStream stream = new MemoryStream(fileBytes);
        using StreamReader sr = new StreamReader(stream);
        Once.VideoAnalyser.Database.db.DBVideoAnalysis va = Once.VideoAnalyser.DAL.AnalysisRW.AnalysisRW.Load(sr.BaseStream, true);
        // The export runs on the thread pool while the main thread blocks; Environment.Exit inside
        // the task is what ends the process in the normal case.
        Task.Run(async () =>
        {
            try
            {
                if (!await vem.ExportToSingleFile(va.VideoActions.ToList(), 25, "8M", false, args[2], true, true))
                {
                    Console.Error.WriteLine("Export failed: " + vem.ErrorMessage);
                    Environment.Exit(1);
                }
                if (vem.ChromaKeyingSkipped)
                {
                    Console.Error.WriteLine(
                        "WARNING: chroma keying was skipped, the AI component could not be loaded. Drawings that rely on transparency will look different. See the application log for details.");
                    Console.WriteLine("Export finished with warnings.");
                }
                else
                {
                    Console.WriteLine("Export finished.");
                }
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Environment.Exit(1);
            }
        });
        // Waits 300000 ms (five minutes). If the task has not exited the process by then, the
        // message is printed and control returns to Main, which then returns.
        Thread.Sleep(300000);
        Console.WriteLine("Export should have finished by now. Aborting ...");
    }

    /// <summary>
    /// Makes a one-time zip of the top-level files in four database subfolders, and never throws so
    /// that startup is not affected.
    /// </summary>
    private static void BackupDatabase()
    {
        string backupPath = string.Empty;
        string tempPath = string.Empty;
        try
        {
            string directoryPath = Path.Join(ResourceManager.GetDataDirectory(), "Database");
            backupPath = Path.Join(directoryPath, "4.11.7_bak.zip");
            // The existing archive marks the backup as done, so the backup is attempted only until
            // one archive is created.
            if (File.Exists(backupPath))
            {
                return;
            }

            string[] directories = new[] { "configurations", "projects", "recentelements", "trainings" };
            // Writing to a ".tmp" file and renaming it only after success means a half-written
            // archive never has the final name and cannot satisfy the existence check above.
            tempPath = backupPath + ".tmp";

            int entryCount = 0;
            using (FileStream archiveStream = new FileStream(tempPath, FileMode.Create))
            using (ZipArchive archive = new ZipArchive(archiveStream, ZipArchiveMode.Create))
            {
                foreach (string directoryName in directories)
                {
                    string directoryToBackup = Path.Combine(directoryPath, directoryName);
                    if (!Directory.Exists(directoryToBackup))
                    {
                        continue;
                    }

                    // TopDirectoryOnly: files in nested folders are not included. Entries are
                    // named "folder/file", e.g. "projects/a.db".
                    IEnumerable<string> files = Directory.EnumerateFiles(directoryToBackup, "*", SearchOption.TopDirectoryOnly);
                    foreach (string filePath in files)
                    {
                        string entryName = directoryName + "/" + Path.GetFileName(filePath);
                        archive.CreateEntryFromFile(filePath, entryName, CompressionLevel.Optimal);
                        entryCount++;
                    }
                }
            }

            // With no entries, no archive is left behind, so the next start tries the backup
            // again.
            if (entryCount == 0)
            {
                File.Delete(tempPath);
                Logger.LogInfo("Backup skipped: no files found to back up.");
                return;
            }

            File.Move(tempPath, backupPath);
            // Cleared after the move so the catch block does not try to delete a temp file that
            // has already been renamed.
            tempPath = string.Empty;
            Logger.LogInfo($"Backup created: {backupPath} ({entryCount} files)");
        }
        catch (Exception ex)
        {
            if (!string.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                    // Ignore cleanup failures: backup must not block startup.
                }
            }
            Logger.LogException(ex, "BackupDatabase");
        }
    }

    /// <summary>
    /// Starts as a completed task, so anything awaiting it before the backup is scheduled (or in
    /// export mode) continues immediately.
    /// </summary>
    internal static Task Backup { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Cancelling this ends MainLoop. It happens when the user closes the initialization window,
    /// when the activation window closes without a licence, or when the main window closes.
    /// </summary>
    private static readonly CancellationTokenSource stop = new CancellationTokenSource();

    /// <summary>
    /// Core source of application execution flow.
    /// </summary>
    private static void AppMain(Application app, string[] args)
    {
        // Log delegates for the application and CoachBoard are wired first, so the startup
        // messages that follow go to this logger.
        VideoAnalyserApplication.Log = Logger.LogInfo;
        VideoAnalyserApplication.LogToRemote = Logger.LogToRemote;
        CoachBoard.Infrastructure.CoachBoardLog.LogToRemote = Logger.LogToRemote;
        CoachBoard.Infrastructure.CoachBoardLog.Info = Logger.LogInfo;
        VideoAnalyserApplication.Timer.Start();
        VideoAnalyserApplication.Log($"[TIMER] AppMain entry: {VideoAnalyserApplication.Timer.Elapsed.TotalMilliseconds}");
        RegisterUnhandledExceptionHandlers();

        // Settings must be loaded before any AppSettings getter below is read.
        AppSettings.Load();
        Once.CoachBoard.Drawings.Paths.MovementPathFeature.CurvedMovementEnabled = AppSettings.GetCurvedMovementEnabled();
        Once.CoachBoard.Drawings.Paths.MovementPathFeature.DefaultDisplay = AppSettings.GetMovementPathDisplay();

        string lang = AppSettings.Get("CurrentLanguageCode");
        if (!string.IsNullOrEmpty(lang))
        {
            Labels.SetLanguageCode(lang);
        }

        // Start of the one-second minimum display time; it is reset later if the language window
        // is shown first.
        DateTime initWindowShownAt = DateTime.UtcNow;
        // Set only by CloseInitWindow, so the Closed handler can tell a programmatic close (keep
        // running) from the user closing the window (exit).
        bool initWindowClosed = false;
        WndInitialization initWindow = new WndInitialization();
        initWindow.Closed += (_, _) =>
        {
            if (!initWindowClosed)
            {
                Program.Logger.LogInfo("Initialization window closed by user. Exiting application.");
                stop.Cancel();
            }
        };
        // Without a stored language, the initialization window is held back until the language
        // window closes.
        if (!string.IsNullOrEmpty(lang))
        {
            initWindow.Show();
        }

        // Keeps the initialization window up for at least one second; e.g. shown 300 ms ago, it
        // waits another 700 ms, and with more than a second elapsed it returns at once.
        async Task ShowInitWindowAtLeast()
        {
            TimeSpan remaining = TimeSpan.FromSeconds(1) - (DateTime.UtcNow - initWindowShownAt);
            if (remaining > TimeSpan.Zero)
            {
                await Task.Delay(remaining);
            }
        }

        // Setting the flag before Close stops the Closed handler from cancelling `stop`; repeated
        // calls do nothing.
        void CloseInitWindow()
        {
            if (initWindowClosed)
            {
                return;
            }

            initWindowClosed = true;
            initWindow.Close();
        }

        // The startup sequence is queued on the UI dispatcher and is processed by the MainLoop
        // call at the end of this method.
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                if (string.IsNullOrEmpty(lang))
                {
                    WndLanguageSelection langWindow = new WndLanguageSelection();
                    WndLanguageSelectionViewModel vm = new WndLanguageSelectionViewModel();
                    vm.CloseWindowRequestEventHandler += (_, _) => langWindow.AcceptAndClose();
                    langWindow.DataContext = vm;
                    TaskCompletionSource<string> langTcs = new();
                    // Closing the window in any way completes the task; with no selection the
                    // language falls back to "en-GB".
                    langWindow.Closed += (_, _) => langTcs.TrySetResult(vm.SelectedLanguage?.Culture?.Name ?? "en-GB");
                    langWindow.Show();
                    lang = await langTcs.Task;
                    AppSettings.Set("CurrentLanguageCode", lang);
                    Labels.SetLanguageCode(lang);
                    initWindowShownAt = DateTime.UtcNow;
                    initWindow.Show();
                }

                initWindow.SetStatus("Connecting to server...");

                // Cancelled only by the skip button; the same token is passed to the server update
                // and to the licence refresh.
                CancellationTokenSource skipCts = new CancellationTokenSource();
                // The stored payload is loaded before IsLicenceExpired is read in the next
                // condition.
                if (VideoAnalyserApplication.UserBaseManager.CheckIfPayloadFileExists())
                {
                    VideoAnalyserApplication.UserBaseManager.LoadFromFile();
                }
                if (VideoAnalyserApplication.UserBaseManager.CheckIfPayloadFileExists() &&
                    !VideoAnalyserApplication.UserBaseManager.IsLicenceExpired)
                {
                    // The skip option appears only when a payload file exists and the licence is
                    // not expired, so skipping always continues on a cached licence. After 4
                    // seconds it is offered only if the initialization window is still open.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(4000);
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (initWindowClosed)
                            {
                                return;
                            }

                            initWindow.SetStatus("Server connection is slow. You may skip the backend licence check.");
                            initWindow.ShowSkipButton(() =>
                            {
                                VideoAnalyserApplication.Log("[TIMER] User pressed skip — proceeding with cached licence.");
                                skipCts.Cancel();
                            });
                        });
                    });
                }

                string remoteAddress;
                try
                {
                    VideoAnalyserApplication.Log($"[TIMER] UserBaseManager.UpdateServerAndTime init - start: {VideoAnalyserApplication.Timer.Elapsed.TotalMilliseconds}");
                    remoteAddress = await VideoAnalyserApplication.UserBaseManager.UpdateServerAndTime(16, skipCts.Token);
                    VideoAnalyserApplication.Log($"[TIMER] UserBaseManager.UpdateServerAndTime init - end: {VideoAnalyserApplication.Timer.Elapsed.TotalMilliseconds} ms");
                }
                catch (OperationCanceledException)
                {
                    // A skip during the server update goes straight to the main window and
                    // bypasses CheckLicenceAsync.
                    VideoAnalyserApplication.Log("[TIMER] UpdateServerAndTime cancelled by user — proceeding with cached licence.");
                    await ShowInitWindowAtLeast();
                    CloseInitWindow();
                    StartApplication();
                    return;
                }
                if (!string.IsNullOrEmpty(remoteAddress))
                {
                    initWindow.SetStatus($"UserBase.Manager.UpdateServerAndTime failed");
                }
                initWindow.SetStatus($"Using server: {VideoAnalyserApplication.RemoteAddress}");
                initWindow.SetStatus($"Checking licence...");
                // onProceed posts to the UI thread so the minimum display wait and window switch
                // happen there. beforeShowLicenceActivation closes the initialization window
                // before the activation window appears.
                await CheckLicenceAsync(
                    onProceed: () =>
                    {
                        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                        {
                            await ShowInitWindowAtLeast();
                            CloseInitWindow();

                            StartApplication();
                        });
                    },
                    beforeShowLicenceActivation: async () =>
                    {
                        await ShowInitWindowAtLeast();
                        CloseInitWindow();
                    },
                    cancellationToken: skipCts.Token);
            }
            catch (Exception ex)
            {
                // After a failure the initialization window stays open with the message; `stop` is
                // not cancelled, so the app runs until the user closes that window.
                LogStartupException(ex, "Exception@startup initialization");
                initWindow.SetStatus($"Startup failed: {ex.Message}");
            }
        });
        Logger.LogInfo($"[TIMER] app.Initialize start: {VideoAnalyserApplication.Timer.Elapsed.TotalMilliseconds}");
        app.Initialize();
        Logger.LogInfo($"[TIMER] app.Initialize finish: {VideoAnalyserApplication.Timer.Elapsed.TotalMilliseconds}");
        try
        {
            // Blocks until `stop` is cancelled; AppMain, and with it Main, returns afterwards.
            Avalonia.Threading.Dispatcher.UIThread.MainLoop(stop.Token);
        }
        catch (Exception ex)
        {
            DefaultLogger<Program> logger = new DefaultLogger<Program>();
            if (logger != null)
            {
                logger.LogException(ex, "Exception@Dispatcher.UIThread.MainLoop");
                logger.LogToRemote("Exception@Dispatcher.UIThread.MainLoop", ex.ToString());
                Thread.Sleep(200);
            }
        }
    }

    private static void RegisterUnhandledExceptionHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Non-Exception throw objects are ignored; everything else is logged locally and
            // remotely.
            if (args?.ExceptionObject is not Exception ex)
            {
                return;
            }

            LogStartupException(ex, "AppDomain.CurrentDomain.UnhandledException");
            Thread.Sleep(200);
        };
    }

    private static void LogStartupException(Exception ex, string source)
    {
        Logger.LogException(ex, source);
        Logger.LogToRemote(source, ex.ToString());
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
                     .UsePlatformDetect()
                     .UseSkia()
                     .UseHarfBuzz()
                     .WithInterFont()
                     .LogToTrace()
                     .With(new AvaloniaNativePlatformOptions { OverlayPopups = true });

    /// <summary>
    /// Decides between a cached licence and the activation window. onProceed is called for a cached
    /// or refreshed licence, after a skip, or after a successful activation.
    /// </summary>
    private static async Task CheckLicenceAsync(Action onProceed, Func<Task> beforeShowLicenceActivation, CancellationToken cancellationToken = default)
    {
        VideoAnalyserApplication.UserBaseManager.Log = Logger.LogInfo;
        Logger.LogInfo("MachineId: " + UserBase.MachineId.Get("Once.Salt"));
        Logger.LogInfo("Remote: " + VideoAnalyserApplication.UserBaseManager.RemoteAddress);
        // Stays true, so the activation window is shown, unless a local payload exists and loads.
        bool showTokenInputWnd = true;

        // If the payload file exists and passes all checks, user doesn't need to reauthenticate.
        if (VideoAnalyserApplication.UserBaseManager.CheckIfPayloadFileExists() && VideoAnalyserApplication.UserBaseManager.LoadFromFile())
        {
            showTokenInputWnd = false; // At this point the payload file is readable but could be changed in next step.

            Logger.LogInfo($"[TIMER] UserBaseManager.LoadFromRemote start: {VideoAnalyserApplication.Timer.Elapsed.TotalMilliseconds}");
            Task<(bool ok, string message)> loadTask = VideoAnalyserApplication.UserBaseManager.LoadFromRemote(null, 30, cancellationToken);
            // This delay never completes on its own; it finishes only when the token is cancelled,
            // so WhenAny returns it only after a skip. The load task is then left running without
            // being awaited.
            Task cancelTask = Task.Delay(Timeout.Infinite, cancellationToken);
            if (await Task.WhenAny(loadTask, cancelTask) == cancelTask)
            {
                Logger.LogInfo("[TIMER] Backend licence refresh skipped by user request.");
                Logger.LogInfo($"[TIMER] UserBaseManager.LoadFromRemote finish (skipped): {VideoAnalyserApplication.Timer.Elapsed.TotalMilliseconds}");
                onProceed();
                return;
            }
            (bool ok, string message) = await loadTask;
            Logger.LogInfo($"[TIMER] UserBaseManager.LoadFromRemote finish: {VideoAnalyserApplication.Timer.Elapsed.TotalMilliseconds}");
            if (ok)
            {
                // Only a successful remote refresh is written back to the payload file.
                VideoAnalyserApplication.UserBaseManager.SaveToFile();
            }
            else
            {
                // Issues connecting to server (or in other circumstances); ignore it and try to continue
                // rather than stopping the app from booting.
                if (!VideoAnalyserApplication.UserBaseManager.CheckIfPayloadFileExists())
                {
                    // When no local file and remote failed reauthentication is mandatory.
                    showTokenInputWnd = true;
                }
            }
        }

        // Calls that leave the main window unopened end the app through stop.Cancel.
        if (showTokenInputWnd)
        {
            WindowLicenceActivation wla;
            wla = new WindowLicenceActivation();
            wla.OnClose = (msg) =>
            {
                // Replaced with a no-op first, so a later OnClose call from the same window does
                // nothing.
                wla.OnClose = (m) => { };
                if (string.IsNullOrEmpty(msg))
                {
                    // Close the window.
                    wla.Close();
                }

                // Is the licence file written correctly? Close the activation window, open main window.
                if (VideoAnalyserApplication.UserBaseManager.CheckIfPayloadFileExists())
                {
                    onProceed();
                    wla.Close();
                }
                else
                {
                    // WLA was closed without success - no main window, no activation. Abort.
                    stop.Cancel();
                }
            };
            // Covers the window being closed directly instead of through OnClose; the app exits
            // only if there is no payload and no main window has been requested.
            wla.Closed += (_, _) =>
            {
                if (!VideoAnalyserApplication.UserBaseManager.CheckIfPayloadFileExists() && mainWindowStartRequested == 0)
                {
                    Logger.LogInfo("Licence activation window closed without a licence. Exiting application.");
                    stop.Cancel();
                }
            };
            // Dialogs raised during activation use the activation window; StartApplication later
            // initialises the dialog service with the main window.
            VideoAnalyserApplication.DialogService.Init(wla);
            await beforeShowLicenceActivation();
            wla.Show();
        }
        else
        {
            onProceed();
        }
    }

    /// <summary>
    /// Both the skip path and onProceed can reach this method; only the first call builds the main
    /// window.
    /// </summary>
    private static WndMain StartApplication()
    {
        // Exchange returns the old value, so only the call that changes 0 to 1 continues; later
        // calls get the existing window.
        if (Interlocked.Exchange(ref mainWindowStartRequested, 1) == 1)
        {
            Logger.LogInfo("StartApplication ignored because the main window has already been requested.");
            return mainWindowInstance ?? throw new InvalidOperationException("Main window startup is already in progress.");
        }

        WndMain wnd = new WndMain();
        mainWindowInstance = wnd;
        // DialogService was last initialised with the activation window, if it was shown; from
        // here on it is initialised with the main window.
        VideoAnalyserApplication.NavigationService.Init(wnd);
        VideoAnalyserApplication.DialogService.Init(wnd);
        if (VideoAnalyserApplication.ActionConfigRepo == null)
        {
            VideoAnalyserApplication.ActionConfigRepo = new ActionConfigurationRepository();
        }
        Labels.Init();

        if (VideoAnalyserApplication.UserBaseManager != null)
        {
            Logger.LogInfo("Loaded licence product edition code: " + VideoAnalyserApplication.UserBaseManager.LicenceProductName);
            Logger.LogInfo("Application edition features:");
            foreach(string feature in VideoAnalyserApplication.UserBaseManager.ProductFeatureList)
            {
                Logger.LogInfo(feature);
            }
            // The switch flow is offered only when the licence end time is before the current date
            // and a switch token exists.
            if (VideoAnalyserApplication.UserBaseManager.LicenceEndTime < VideoAnalyserApplication.UserBaseManager.CurrentDate &&
                !string.IsNullOrEmpty(VideoAnalyserApplication.UserBaseManager.LicenceSwitchToken))
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                {
                    Logger.LogInfo("Entering switch licence flow");
                    if (!await VideoAnalyserApplication.DialogService.ShowYesNoDialog("Your licence has expired. Search for a new one on the server?"))
                    {
                        Logger.LogInfo("It seems that the user does not want to switch licence.");
                        return;
                    }

                    // The remote load runs on the thread pool; success needs both the load and the
                    // save to disk, and the result is reported back on the UI thread.
                    await Task.Run(async () =>
                    {
                        (bool ok, string message) = await VideoAnalyserApplication.UserBaseManager.LoadFromRemote(token: VideoAnalyserApplication.UserBaseManager.LicenceSwitchToken);
                        if (ok && !VideoAnalyserApplication.UserBaseManager.SaveToFile())
                        {
                            ok = false;
                            message = "New licence loaded but could not be saved to disk.";
                        }

                        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                        {
                            if (ok)
                            {
                                await VideoAnalyserApplication.DialogService.ShowOkMessageBox("Licence switch success!", "New licence loaded (" + VideoAnalyserApplication.UserBaseManager.LicenceProductName + "). Please start the app again for change to take effect.");
                                Logger.LogInfo("Licence switch success! Closing the app.");
                                // On success the process exits, so the new licence takes effect
                                // only on the next start.
                                Environment.Exit(0);
                                return;
                            }

                            await VideoAnalyserApplication.DialogService.ShowOkMessageBox("Licence switch failed!", message);
                            Logger.LogInfo("Licence switch failed: " + message);
                        });
                    });
                });
            }
        }

        // Closing the main window cancels `stop`, which ends MainLoop. Duration example: started
        // at 10:00:00 and closed at 10:45:30 gives 2730 seconds.
        wnd.Closed += (_, _) =>
        {
            stop.Cancel();
            int sessionDuration = (int)(DateTime.Now - Once.VideoAnalyser.Infrastructure.Logging.Persistent.AppStartTime).TotalSeconds;
            Logger?.LogToRemote("WndMain.Closed", $"SessionDuration: {sessionDuration} [sec]");
            Thread.Sleep(200);
        };
        wnd.Show();
        wnd.Title = $"{VideoAnalyserApplication.UserBaseManager?.LicenceProductName} (v4.11.7)";

        Task.Run(() =>
        {
            string platform = "unk";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                platform = "mac";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                platform = "win";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                platform = "lnx";
            }
            // Every architecture other than Arm64 is tagged "x64"; a combined tag looks like
            // "mac_a64" or "win_x64".
            string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "a64" : "x64";

            Logger.LogToRemote("WndMain.Show", $"machine: {platform}_{arch} {UserBase.MachineId.Get("Once.Salt")} ({RuntimeInformation.OSDescription})");
        });

        // The local projects folder is created if needed, because the local repository is built
        // from its path.
        string projectsDir = Path.Combine(Once.VideoAnalyser.DAL.DatabaseContext.GetDefaultDatabaseDirectoryPath(), "projects");
        if (!Directory.Exists(projectsDir))
        {
            Directory.CreateDirectory(projectsDir);
        }
        // Builds "Local<::sep::>local<::sep::>" followed by the path, e.g.
        // "Local<::sep::>local<::sep::>/data/projects"; the local repository is added before any
        // stored one.
        string repoDescLocal = string.Format("Local{0}local{0}{1}", "<::sep::>", projectsDir);
        AnalysisRepository localRepo = VideoAnalyserApplication.LoadRemoteRepoFromString(repoDescLocal);
        if (localRepo != null)
        {
            VideoAnalyserApplication.AnalysisRepos.Add(localRepo);
        }
        // Reads the encrypted descriptors in slots 1 to 8; empty slots are skipped, and an
        // exception in one slot skips only that slot.
        for (int i = 1; i <= 8; i++) // Old repo descriptors 1 - 8.
        {
            try
            {
                string repoDesc = AppSettings.GetEncrypted("StorageInterface_" + i);
                if (string.IsNullOrEmpty(repoDesc))
                {
                    continue;
                }
                AnalysisRepository r = VideoAnalyserApplication.LoadRemoteRepoFromString(repoDesc);
                if (r != null)
                {
                    VideoAnalyserApplication.AnalysisRepos.Add(r);
                }
            }
            catch
            {
                continue;
            }
        }
        return wnd;
    }
}

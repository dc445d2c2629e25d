using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.Windows.Main;
using ReactiveUI.Builder;
using SkiaSharp;
using StorageInterfaces;
using Xunit;

namespace AlraLia.Tests;

// What App and Program.Main prepare before a view is shown, and what the views open.
internal static class TestSetup
{
    private static readonly Lazy<bool> Rx = new(() =>
        ((Splat.Builder.AppBuilder)RxAppBuilder.CreateReactiveUIBuilder()).WithCoreServices().BuildApp() != null);

    // The program's colours and ReactiveUI.
    public static void Start()
    {
        if (!Application.Current!.TryFindResource("OnceColor-Green", out _))
            Application.Current.Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://AlraLia"))
                { Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml") });
        Assert.True(Rx.Value);
    }

    // The dialog service shows dialogs in the window's overlay grid, found by its name as in the main window.
    public static DialogService Dialogs(Window window, Grid overlay)
    {
        NameScope.SetNameScope(window, new NameScope());
        NameScope.GetNameScope(window)!.Register(WndMain.OverlayGridName, overlay);
        VideoAnalyserApplication.DialogService.Init(window);
        return VideoAnalyserApplication.DialogService;
    }

    // A shown window that is all overlay, with a fresh dialog service showing its dialogs there.
    public static (Window Window, Grid Overlay, DialogService Dialogs) DialogWindow()
    {
        var overlay = new Grid();
        var window = new Window { Content = overlay };
        window.Show();
        VideoAnalyserApplication.DialogService = new DialogService();
        return (window, overlay, Dialogs(window, overlay));
    }

    // The only analysis store, a local folder.
    public static AnalysisRepository Projects(string dir, double saveFreqSeconds = 4)
    {
        Assert.True(Helpers.TryCreate($"Test<::sep::>local<::sep::>{dir}", out var storage, _ => { }));
        var repo = new AnalysisRepository("Test", storage!, "xml", saveFreqSeconds);
        VideoAnalyserApplication.AnalysisRepos.Clear();
        VideoAnalyserApplication.AnalysisRepos.Add(repo);
        VideoAnalyserApplication.AnalysisRepoIndex = 0;
        return repo;
    }

    // Lets the UI thread run until done holds, at most 15 s.
    public static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 600 && !done(); i++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    // A PNG picture of one colour, in a folder of its own.
    public static string Picture(int width, int height, SKColor color)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("alralia-picture").FullName, "picture.png");
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        return path;
    }

    // An ffmpeg test picture video.
    public static string Clip(string size, int rate, int seconds)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("alralia-clip").FullName, "clip.mp4");
        using var ffmpeg = Process.Start("ffmpeg", ["-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi",
            "-i", $"testsrc=size={size}:rate={rate}:duration={seconds}", "-pix_fmt", "yuv420p", path])!;
        ffmpeg.WaitForExit();
        return path;
    }
}

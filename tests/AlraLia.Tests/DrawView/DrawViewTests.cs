using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Reflection;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using Once.Drawing.Symbols.Images;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.Dialogs.EditPlaylistName;
using Once.VideoAnalyser.UI.Dialogs.NewActionPlaylist;
using Once.VideoAnalyser.UI.Dialogs.SearchAction;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Draw;
using Once.VideoAnalyser.UI.Views.LiveAnalysis.Controls;
using ReactiveUI.Builder;
using SkiaSharp;
using StorageInterfaces;
using Xunit;

namespace AlraLia.Tests.DrawView;

public class DrawViewTests
{
    // A 10 s test video, so the view opens a real source.
    private static string Clip()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("alralia-draw").FullName, "cup.mp4");
        using var ffmpeg = System.Diagnostics.Process.Start("ffmpeg", ["-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi",
            "-i", "testsrc=size=160x120:rate=25:duration=10", "-pix_fmt", "yuv420p", path])!;
        ffmpeg.WaitForExit();
        return path;
    }

    private static DBVideoAnalysis Sample()
    {
        var va = DBVideoAnalysis.CreateNew();
        va.Title = "Cup";
        va.VideoFilePath = Clip();
        va.VideoActions.Add(new DBVideoAction(DBActionTemplate.CreateNewAction(ActionType.Defending, "Tackle")) { StartTime = 8, EndTime = 9 });
        va.VideoActions.Add(new DBVideoAction(DBActionTemplate.CreateNewAction(ActionType.Attacking, "Goal")) { StartTime = 1, EndTime = 3 });
        return va;
    }

    // The view model as NavigationService.ShowView("Draw", [analysis]) hands it the analysis.
    private static DrawViewModel Opened(DBVideoAnalysis analysis)
    {
        VideoAnalyserApplication.DialogService ??= new DialogService();
        var vm = new DrawViewModel();
        vm.OnNavigatedTo(new List<object> { analysis });
        return vm;
    }

    private static readonly Lazy<bool> Rx = new(() => // as Program.Main builds them
        ((Splat.Builder.AppBuilder)RxAppBuilder.CreateReactiveUIBuilder()).WithCoreServices().BuildApp() != null);

    // The program's colours, which the view and its dialogs draw with, as App loads them.
    private static void Colours()
    {
        if (!Application.Current!.TryFindResource("OnceColor-White", out _))
            Application.Current.Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://AlraLia"))
                { Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml") });
    }

    private static void Wait(int ms)
    {
        var frame = new DispatcherFrame();
        DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(ms));
        Dispatcher.UIThread.PushFrame(frame);
    }

    [AvaloniaFact]
    public void OpeningTheViewWithAnAnalysisListsItsActions()
    {
        Colours();
        Assert.True(Rx.Value);
        VideoAnalyserApplication.DialogService ??= new DialogService();
        var view = new Once.VideoAnalyser.UI.Views.Draw.DrawView();
        var window = new Window { Content = view, Width = 1400, Height = 900 };
        window.Show();
        var vm = (DrawViewModel)view.DataContext!;
        vm.OnNavigatedTo(new List<object> { Sample() }); // as NavigationService.ShowView("Draw", [analysis]) does
        view.GetLogicalDescendants().OfType<Button>()
            .First(b => b.Content is Grid g && g.Children.OfType<TextBlock>().Any(t => t.Text?.StartsWith("DrawView_Sidebar_ActionsTab_Title") == true))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        var rows = view.GetVisualDescendants().OfType<TaggedActionMiniPanelControl>();
        Assert.Equal(["Goal", "Tackle"], rows.Select(r => ((VideoActionViewModel)r.DataContext!).ActionName));
        Assert.Equal("Goal", vm.CurrentVideoAction.ActionName);
    }

    [AvaloniaFact]
    public async Task APlaylistIsCreatedRenamedFilledReorderedDeletedAndSavedWithTheAnalysis()
    {
        Colours();
        var overlay = new Grid();
        var window = new Window { Content = overlay };
        window.Show();
        var dialogs = new DialogService();
        dialogs.SetViewHolder(window);
        dialogs.SetDialogContainer(overlay);
        VideoAnalyserApplication.DialogService = dialogs;
        var dir = Directory.CreateTempSubdirectory("alralia-draw").FullName;
        Assert.True(Helpers.TryCreate($"Test<::sep::>local<::sep::>{dir}", out var storage, _ => { }));
        var repo = new AnalysisRepository("Test", storage!, "xml");
        var analysis = Sample();
        repo.SaveFunction = () => repo.Save(analysis, new StoragePath([analysis.Id + ".xml"]));
        VideoAnalyserApplication.AnalysisRepos.Add(repo);
        VideoAnalyserApplication.AnalysisRepoIndex = VideoAnalyserApplication.AnalysisRepos.Count - 1;
        var vm = Opened(analysis);
        window.DataContext = vm; // as the main window's, inherited by dialogs without their own

        void Answer<T>(Action<T> fill)
        {
            Wait(50);
            var dialog = (T)overlay.Children.Last().DataContext!;
            fill(dialog);
            dialogs.CloseDialog(dialog);
            Wait(50);
        }

        vm.CreateNewPlaylistCommand.Execute(null);
        Answer<NewActionPlaylistDialogViewModel>(d => d.PlaylistName = "Set pieces");
        var playlist = Assert.Single(vm.ActionPlaylists);
        vm.EditPlaylistNameCommand.Execute(playlist);
        Answer<EditPlaylistNameDialogViewModel>(d => d.PlaylistName = "Corners");
        Assert.Equal("Corners", analysis.ActionPlaylists.Single().PlaylistName);

        foreach (var action in vm.Actions)
            vm.AddVideoActionToPlaylistCommand.Execute((playlist, action));
        vm.MovePlaylistItem(playlist.Actions[1], playlist.Actions[0]);
        Assert.Equal(["Tackle", "Goal"], analysis.ActionPlaylists.Single().VideoActions.Select(a => a.ActionName));
        Assert.True(await repo.SaveNow());
        Assert.Contains("Corners", File.ReadAllText(Path.Combine(dir, analysis.Id + ".xml")));

        vm.DeletePlaylistCommand.Execute(playlist);
        Wait(50);
        overlay.GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("Once-ButtonGreen"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Wait(50);
        Assert.Empty(vm.ActionPlaylists);
        Assert.Empty(analysis.ActionPlaylists);
        Assert.True(await repo.SaveNow());
        Assert.DoesNotContain("Corners", File.ReadAllText(Path.Combine(dir, analysis.Id + ".xml")));
    }

    [AvaloniaFact]
    public void SearchFindsAnActionByNameAndNothingForANameNoActionHas()
    {
        var vm = Opened(Sample());
        var search = new SearchActionDialogViewModel(vm);
        search.SearchText = "tack";
        Wait(700);
        Assert.Equal(["Tackle"], vm.FilteredActions.Select(a => a.ActionName));
        search.SearchText = "corner";
        Wait(700);
        Assert.Empty(vm.FilteredActions);
    }

    [AvaloniaFact]
    public void ImportingAnImageAddsAnImageSymbol()
    {
        var png = Path.Combine(Directory.CreateTempSubdirectory("alralia-draw").FullName, "badge.png");
        using (var bitmap = new SKBitmap(8, 8))
        {
            bitmap.Erase(SKColors.Red);
            File.WriteAllBytes(png, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        var vm = Opened(Sample());
        var canvas = new DrawingCanvasControl(vm);
        vm.DCC = canvas;

        vm.ImportImageCommand.Execute(png);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(canvas.DocumentNew().symbols, s => s is ImageSymbol image && image.ImagePath == png);
    }

    [AvaloniaFact]
    public void TheScreenshotCommandWritesAPngOfTheFrameWithTheDrawings()
    {
        var vm = Opened(Sample());
        var canvas = new DrawingCanvasControl(vm) { Width = 320, Height = 240 };
        vm.DCC = canvas;
        var window = new Window { Width = 320, Height = 240, Content = canvas };
        window.Show();
        VideoAnalyserApplication.DialogService.SetViewHolder(window);
        var png = Path.Combine(Directory.CreateTempSubdirectory("alralia-draw").FullName, "shot.png");
        Projects.ProjectsTests.Picker.Target = new Uri(png); // the save picker answers with this file
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(window, DispatchProxy.Create<IStorageProvider, Projects.ProjectsTests.Picker>());
        var frame = new SKBitmap(160, 120);
        frame.Erase(SKColors.Gray);
        canvas.UpdateVideoFrame(frame, 0, false, 25); // as the view hands over a decoded frame
        window.CaptureRenderedFrame()?.Dispose();
        var badge = Path.ChangeExtension(png, ".badge.png");
        using (var red = new SKBitmap(8, 8))
        {
            red.Erase(SKColors.Red);
            File.WriteAllBytes(badge, red.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        vm.ImportImageCommand.Execute(badge); // the drawing: an imported picture
        Dispatcher.UIThread.RunJobs();

        vm.MakeScreenshotCommand.Execute(null);
        Wait(200);
        using var shot = SKBitmap.Decode(png);
        Assert.Equal((160, 120), (shot.Width, shot.Height));
        var pixels = shot.Pixels;
        Assert.Contains(pixels, p => p == SKColors.Red); // the drawing
        Assert.Contains(pixels, p => p == SKColors.Gray); // the frame around it
    }
}

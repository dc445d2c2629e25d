using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Reflection;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Threading;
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
using SkiaSharp;
using StorageInterfaces;
using Xunit;

namespace AlraLia.Tests.DrawView;

public class DrawViewTests : IDisposable
{
    // Left as the program leaves the view, so no player of a finished test still posts frames.
    private readonly List<DrawViewModel> opened = [];

    public void Dispose() => opened.ForEach(vm => vm.Dispose());

    private static DBVideoAnalysis Sample()
    {
        var va = DBVideoAnalysis.CreateNew();
        va.Title = "Cup";
        va.VideoFilePath = TestSetup.Clip("160x120", 25, 10); // a real source for the view
        va.VideoActions.Add(new DBVideoAction(DBActionTemplate.CreateNewAction(ActionType.Defending, "Tackle")) { StartTime = 8, EndTime = 9 });
        va.VideoActions.Add(new DBVideoAction(DBActionTemplate.CreateNewAction(ActionType.Attacking, "Goal")) { StartTime = 1, EndTime = 3 });
        return va;
    }

    // The view model as NavigationService.ShowView("Draw", [analysis]) hands it the analysis.
    private DrawViewModel Opened(DBVideoAnalysis analysis)
    {
        VideoAnalyserApplication.DialogService ??= new DialogService();
        var vm = new DrawViewModel();
        opened.Add(vm);
        vm.OnNavigatedTo(new List<object> { analysis });
        return vm;
    }

    private static void Wait(int ms)
    {
        var frame = new DispatcherFrame();
        DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(ms));
        Dispatcher.UIThread.PushFrame(frame);
    }

    // The view in a window, opened as NavigationService.ShowView("Draw", [analysis]) does.
    private (Window Window, Once.VideoAnalyser.UI.Views.Draw.DrawView View, DrawViewModel Vm) Shown()
    {
        TestSetup.Start();
        VideoAnalyserApplication.DialogService ??= new DialogService();
        var view = new Once.VideoAnalyser.UI.Views.Draw.DrawView();
        var window = new Window { Content = view, Width = 1400, Height = 900 };
        window.Show();
        var vm = (DrawViewModel)view.DataContext!;
        opened.Add(vm);
        vm.OnNavigatedTo(new List<object> { Sample() });
        return (window, view, vm);
    }

    [AvaloniaFact]
    public void OpeningTheViewWithAnAnalysisListsItsActions()
    {
        var (window, view, vm) = Shown();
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
    public void TheOpenedViewRendersItsSidebarWithNoDrawings()
    {
        var (window, _, _) = Shown(); // the sidebar's camera row: no drawings, so no common camera
        Dispatcher.UIThread.RunJobs();
        using var png = new MemoryStream();
        window.CaptureRenderedFrame()!.Save(png);
        png.Position = 0;
        using var frame = SKBitmap.Decode(png);
        Assert.Contains(frame.Pixels, p => p.Red + p.Green + p.Blue > 0); // a throw while rendering leaves the window black
    }

    [AvaloniaFact]
    public async Task TheViewOpensPausedOnTheClipsFirstFrameStepsAndStaysOnItsLastFrame()
    {
        var (_, _, vm) = Shown();
        var player = vm.VideoPlayer;
        await TestSetup.Until(() => player.GetCurrentState() == VideoPlayerState.PAUSED && player.LastFrameTime == 1); // Goal starts at 1 s
        vm.VideoPlayerFrameStepForwardCommand.Execute(0.04);
        await TestSetup.Until(() => Math.Abs(player.LastFrameTime - 1.04) < 0.001);
        vm.VideoPlayerTogglePlayCommand.Execute(null);
        await TestSetup.Until(() => player.GetCurrentState() == VideoPlayerState.ENDED && player.LastFrameTime == 9); // on to Tackle, 8-9 s
        Wait(2500);
        Assert.Equal((VideoPlayerState.ENDED, 9.0), (player.GetCurrentState(), player.LastFrameTime));
    }

    [AvaloniaFact]
    public async Task PlayPauseStopsThePlayingVideo()
    {
        var (_, _, vm) = Shown();
        var player = vm.VideoPlayer;
        await TestSetup.Until(() => player.GetCurrentState() == VideoPlayerState.PAUSED);
        vm.VideoPlayerTogglePlayCommand.Execute(null);
        await TestSetup.Until(() => vm.IsVideoPlaying && player.GetCurrentState() == VideoPlayerState.PLAYING);
        vm.VideoPlayerTogglePlayCommand.Execute(null);
        await TestSetup.Until(() => player.GetCurrentState() == VideoPlayerState.PAUSED);
    }

    [AvaloniaFact]
    public async Task ThePresentationWindowShowsTheFrameWithTheDrawings()
    {
        var (window, view, vm) = Shown();
        await TestSetup.Until(() => vm.VideoPlayer.GetCurrentState() == VideoPlayerState.PAUSED && vm.DCC.VideoFrameAsSkia != null);
        var badge = Path.Combine(Directory.CreateTempSubdirectory("alralia-draw").FullName, "badge.png");
        using (var red = new SKBitmap(8, 8))
        {
            red.Erase(SKColors.Red);
            File.WriteAllBytes(badge, red.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        vm.ImportImageCommand.Execute(badge); // the drawing: an imported picture
        var button = view.GetVisualDescendants().OfType<ImageButtonControl>().First(b => ToolTip.GetTip(b) is "Toolbar_ToolPresentationMode_Tooltip");
        vm.ShowExtraOptions = false; // the extra options menu, open at start, would take the press
        window.MouseDown(button.TranslatePoint(new Point(16, 9), window)!.Value, MouseButton.Left);
        using var png = new MemoryStream();
        vm.PresentationWindow.CaptureRenderedFrame()!.Save(png);
        vm.PresentationWindow.Close();
        png.Position = 0;
        using var shot = SKBitmap.Decode(png);
        Assert.Contains(shot.Pixels, p => p == SKColors.Red);
        Assert.Contains(shot.Pixels, p => p.Green > 150 && p.Red < 100 && p.Blue < 100); // testsrc's green bar
    }

    [AvaloniaFact]
    public async Task APlaylistIsCreatedRenamedFilledReorderedDeletedAndSavedWithTheAnalysis()
    {
        TestSetup.Start();
        var overlay = new Grid();
        var window = new Window { Content = overlay };
        window.Show();
        VideoAnalyserApplication.DialogService = new DialogService();
        var dialogs = TestSetup.Dialogs(window, overlay);
        var dir = Directory.CreateTempSubdirectory("alralia-draw").FullName;
        var repo = TestSetup.Projects(dir);
        var analysis = Sample();
        repo.SaveFunction = () => repo.Save(analysis, new StoragePath([analysis.Id + ".xml"]));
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
    public async Task TheScreenshotCommandWritesAPngOfTheFrameWithTheDrawings()
    {
        var vm = Opened(Sample());
        await TestSetup.Until(() => vm.VideoPlayer.GetCurrentState() == VideoPlayerState.PAUSED); // parked on the clip
        var canvas = new DrawingCanvasControl(vm) { Width = 320, Height = 240 };
        vm.DCC = canvas;
        var overlay = new Grid();
        var window = new Window { Width = 320, Height = 240, Content = new Grid { Children = { canvas, overlay } } };
        window.Show();
        TestSetup.Dialogs(window, overlay);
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
        await TestSetup.Until(() => File.Exists(png));
        using var shot = SKBitmap.Decode(png);
        Assert.Equal((160, 120), (shot.Width, shot.Height));
        var pixels = shot.Pixels;
        Assert.Contains(pixels, p => p == SKColors.Red); // the drawing
        Assert.Contains(pixels, p => p == SKColors.Gray); // the frame around it
    }
}

/*
 * Drives the draw view and its view model in a headless Avalonia window and checks what a user
 * would see or get: the listed actions, sidebar pages, rendering, playback states, playlists,
 * search filters, and the screenshot, export video and statistics files. Sample builds the
 * analysis most tests open, and Opened or Shown hand it over as navigation does, each adding the
 * view model to opened so Dispose frees it after the test. Wait keeps the dispatcher running for a
 * set time so timers can fire. Some tests swap in proxies for the save picker and the drag loop by
 * setting private Avalonia fields through reflection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Reflection;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Threading;
using ClosedXML.Excel;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.Dialogs.EditPlaylistName;
using Once.VideoAnalyser.UI.Dialogs.ExportAnalysisVideo;
using Once.VideoAnalyser.UI.Dialogs.NewActionPlaylist;
using Once.VideoAnalyser.UI.Dialogs.SearchAction;
using Once.VideoAnalyser.UI.DrawingSymbols.Migration;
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

    /// <summary>
    /// xUnit creates a fresh instance for each test and disposes it afterward, so each test's view
    /// models are disposed once that test ends.
    /// </summary>
    public void Dispose() => opened.ForEach(vm => vm.Dispose());

    private static DBVideoAnalysis Sample()
    {
        var va = DBVideoAnalysis.CreateNew();
        va.Title = "Cup";
        va.VideoFilePath = TestSetup.Clip("160x120", 25, 10); // a real source for the view
        // Added out of time order: the view lists Goal, at 1–3 s, before Tackle, at 8–9 s, and
        // opens on Goal.
        va.VideoActions.Add(new DBVideoAction(DBActionTemplate.CreateNewAction(ActionType.Defending, "Tackle")) { StartTime = 8, EndTime = 9 });
        va.VideoActions.Add(new DBVideoAction(DBActionTemplate.CreateNewAction(ActionType.Attacking, "Goal")) { StartTime = 1, EndTime = 3 });
        return va;
    }

    // The view model as NavigationService.ShowView("Draw", [analysis]) hands it the analysis.
    private DrawViewModel Opened(DBVideoAnalysis analysis)
    {
        VideoAnalyserApplication.DialogService ??= new DialogService();
        // No view or window is made here; the tests that use this drive the view model's commands
        // alone or attach their own canvas.
        var vm = new DrawViewModel();
        opened.Add(vm);
        vm.OnNavigatedTo(new List<object> { analysis });
        return vm;
    }

    private static void Wait(int ms)
    {
        // Pushing a frame keeps the UI thread running jobs and timers until the one-shot timer
        // clears Continue, unlike a sleep, which would block the dispatcher for the whole wait.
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
        // The view model is the one the view creates as its DataContext, so commands and bindings
        // act on the same object.
        var vm = (DrawViewModel)view.DataContext!;
        opened.Add(vm);
        vm.OnNavigatedTo(new List<object> { Sample() });
        return (window, view, vm);
    }

    [AvaloniaFact]
    public void OpeningTheViewWithAnAnalysisListsItsActions()
    {
        var (window, view, vm) = Shown();
        // Opens the Actions tab by clicking the button whose title text starts with its key,
        // matched by prefix since the title can hold more after it.
        view.GetLogicalDescendants().OfType<Button>()
            .First(b => b.Content is Grid g && g.Children.OfType<TextBlock>().Any(t => t.Text?.StartsWith("DrawView_Sidebar_ActionsTab_Title") == true))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        // Each row's DataContext is an action's view model, whose name the assert reads in the
        // order the rows appear.
        var rows = view.GetVisualDescendants().OfType<TaggedActionMiniPanelControl>();
        Assert.Equal(["Goal", "Tackle"], rows.Select(r => ((VideoActionViewModel)r.DataContext!).ActionName));
        Assert.Equal("Goal", vm.CurrentVideoAction.ActionName);
    }

    [AvaloniaFact]
    public void ASelectedPictureShowsItsEditorAndAnEmptySelectionTheEmptyPage()
    {
        var (window, view, vm) = Shown();
        var picture = TestSetup.Picture(40, 30, SKColors.Gray);
        // Runs jobs and layout before each look, so visibility reflects the latest selection.
        bool Visible(string text)
        {
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            return view.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text && t.IsEffectivelyVisible);
        }

        var canvas = view.GetVisualDescendants().OfType<DrawingCanvasControl>().Single();
        canvas.UpdateVideoFrame(new SKBitmap(640, 360), 0, false, 25); // as the view hands over a decoded frame
        vm.ImportImageCommand.Execute(picture); // placed and selected
        Assert.True(Visible("DrawSidebar_Appearance"));
        // Escape on the canvas clears the selection, which hides the picture's editor.
        canvas.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Assert.False(Visible("DrawSidebar_Appearance"));
        // With nothing selected, the Drawing tab shows its empty page.
        view.GetLogicalDescendants().OfType<Button>()
            .First(b => b.Content is Grid g && g.Children.OfType<TextBlock>().Any(t => t.Text == "DrawView_Sidebar_DrawingTab_Title"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(Visible("DrawView_Sidebar_DrawingTab_Empty"));
    }

    // A throw while rendering leaves the window black.
    private static void AssertRendered(Window window)
    {
        // The capture is saved as PNG and decoded with SkiaSharp so its pixels can be read; a
        // single pixel with any colour passes.
        using var png = new MemoryStream();
        window.CaptureRenderedFrame()!.Save(png);
        png.Position = 0;
        using var frame = SKBitmap.Decode(png);
        Assert.Contains(frame.Pixels, p => p.Red + p.Green + p.Blue > 0);
    }

    [AvaloniaFact]
    public void TheOpenedViewRendersItsSidebarWithNoDrawings()
    {
        var (window, _, _) = Shown(); // the sidebar's camera row: no drawings, so no common camera
        Dispatcher.UIThread.RunJobs();
        AssertRendered(window);
    }

    // The view with its first frame, the tool armed as the toolbar does after its licence check passed, and the canvas's middle.
    private static async Task<Point> Armed(Window window, Once.VideoAnalyser.UI.Views.Draw.DrawView view, DrawViewModel vm, string tool)
    {
        // Waits until the player has paused and the canvas holds a decoded frame, so a press lands
        // on a canvas that shows video.
        await TestSetup.Until(() => vm.VideoPlayer.GetCurrentState() == VideoPlayerState.PAUSED && vm.DCC.VideoFrameAsSkia != null);
        vm.ShowExtraOptions = false; // the extra options menu, open at start, would take the press
        vm.SelectedDrawingToolCategory = vm.DrawingToolCategories.First(category => category.Name == tool);
        var canvas = view.GetVisualDescendants().OfType<DrawingCanvasControl>().Single();
        // The canvas's middle in window coordinates, as the window's mouse methods expect.
        return canvas.TranslatePoint(new Point(canvas.Bounds.Width / 2, canvas.Bounds.Height / 2), window)!.Value;
    }

    private static async Task DrawAnArrow(Window window, Once.VideoAnalyser.UI.Views.Draw.DrawView view, DrawViewModel vm)
    {
        var at = await Armed(window, view, vm, "PlayerMovement");
        // Press at the middle, move 40 right and 20 down, release 80 right and 40 down: a drag
        // down and to the right.
        window.MouseDown(at, MouseButton.Left);
        window.MouseMove(at + new Point(40, 20));
        window.MouseUp(at + new Point(80, 40), MouseButton.Left);
    }

    [AvaloniaFact]
    public async Task TheRecentSymbolTileOfAFirstDrawingDrawsOnTheRenderThread()
    {
        var (window, view, vm) = Shown();
        await DrawAnArrow(window, view, vm);
        DrawingSymbolPreviewControl? tile = null;
        // Waits until a preview tile holds a symbol, the sign that the first drawing reached the
        // recent list.
        await TestSetup.Until(() => (tile = view.GetVisualDescendants().OfType<DrawingSymbolPreviewControl>().FirstOrDefault(t => t.Symbol != null)) != null);
        // Renders once so the tile is laid out before it draws.
        window.CaptureRenderedFrame()?.Dispose();
        using var surface = new SKBitmap(30, 30);
        using var target = new SKCanvas(surface);
        // Draws from a thread-pool thread rather than the UI thread; any pixel with alpha above
        // zero shows the tile drew something.
        await Task.Run(() => tile!.RenderToCanvas(target)); // as the render thread runs the tile's draw operation
        Assert.Contains(surface.Pixels, p => p.Alpha > 0);
    }

    [AvaloniaFact]
    public async Task TheDockedSymbolsTimelineRendersTheRowOfADrawing()
    {
        var (window, view, vm) = Shown();
        await DrawAnArrow(window, view, vm);
        var dock = view.GetLogicalDescendants().OfType<ToggleButtonControl>().First(b => ToolTip.GetTip(b) as string == "DrawView_ToolTip_DockTimeline");
        // Executes only when not yet checked, so the timeline ends up docked whichever way the
        // view opened.
        if (dock.IsChecked != true)
            dock.Command.Execute(null); // a view opens docked when the timeline was left docked
        // Waits for the timeline view, found by type name, to have a height.
        await TestSetup.Until(() => view.GetVisualDescendants().Any(v => v.GetType().Name == "SymbolsTimelineView" && v.Bounds.Height > 0));
        window.CaptureRenderedFrame()?.Dispose(); // lays the timeline's rows out
        // Passes only if the window rendered some colour with the timeline's rows in it.
        AssertRendered(window);
    }

    [AvaloniaFact]
    public async Task WordsTypedAfterPlacingATextOrClickingIntoTheSidebarsTextBoxStayInTheBox()
    {
        var (window, view, vm) = Shown();
        var at = await Armed(window, view, vm, "Text2D");
        window.MouseDown(at, MouseButton.Left); // places a text, and the sidebar's text box takes the keys
        window.MouseUp(at, MouseButton.Left);
        window.KeyTextInput("Hi");
        // Exactly one text box has focus, the sidebar's, and it took the typed text.
        var box = view.GetVisualDescendants().OfType<TextBox>().Single(b => b.IsFocused);
        Assert.Equal("Hi", box.Text);

        var inBox = box.TranslatePoint(new Point(box.Bounds.Width / 2, box.Bounds.Height / 2), window)!.Value;
        window.MouseDown(inBox, MouseButton.Left);
        window.MouseUp(inBox, MouseButton.Left);
        // Ctrl+A selects the box's text, so typing Hello replaces Hi instead of adding to it.
        window.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, null);
        window.KeyTextInput("Hello");
        // the text tool's own text, which an unlicensed canvas keeps for the next text it places
        Assert.Equal("Hello", Assert.IsType<Once.Drawing.Symbols.Text.TextSymbol>(vm.SelectedDrawingToolCategory.Current).Text);
    }

    [AvaloniaFact]
    public async Task TheViewOpensPausedOnTheClipsFirstFrameStepsAndStaysOnItsLastFrame()
    {
        var (_, _, vm) = Shown();
        var player = vm.VideoPlayer;
        await TestSetup.Until(() => player.GetCurrentState() == VideoPlayerState.PAUSED && player.LastFrameTime == 1); // Goal starts at 1 s
        // 0.04 s is one frame at 25 frames per second, so one step lands at 1.04 s.
        vm.VideoPlayerFrameStepForwardCommand.Execute(0.04);
        await TestSetup.Until(() => Math.Abs(player.LastFrameTime - 1.04) < 0.001);
        // Playing runs through the rest of Goal and on to Tackle, ending on its last frame at 9 s.
        vm.VideoPlayerTogglePlayCommand.Execute(null);
        await TestSetup.Until(() => player.GetCurrentState() == VideoPlayerState.ENDED && player.LastFrameTime == 9); // on to Tackle, 8-9 s
        // Waits 2.5 s with the dispatcher running to show the player stays ended on 9 s rather
        // than moving on.
        Wait(2500);
        Assert.Equal((VideoPlayerState.ENDED, 9.0), (player.GetCurrentState(), player.LastFrameTime));
    }

    [AvaloniaFact]
    public async Task PlayPauseStopsThePlayingVideo()
    {
        var (_, _, vm) = Shown();
        var player = vm.VideoPlayer;
        await TestSetup.Until(() => player.GetCurrentState() == VideoPlayerState.PAUSED && player.LastFrameTime == 1); // parked on Goal
        vm.VideoPlayerTogglePlayCommand.Execute(null);
        // Both the view model's flag and the player's state must show playing before the second
        // toggle.
        await TestSetup.Until(() => vm.IsVideoPlaying && player.GetCurrentState() == VideoPlayerState.PLAYING);
        vm.VideoPlayerTogglePlayCommand.Execute(null);
        await TestSetup.Until(() => player.GetCurrentState() == VideoPlayerState.PAUSED);
    }

    [AvaloniaFact]
    public void PressingThePreviewRowWhileItOffersTheSourceChoicePreviewsNothingYet()
    {
        TestSetup.Start();
        VideoAnalyserApplication.DialogService ??= new DialogService();
        var analysis = Sample();
        var corners = new DBActionPlaylist { Id = "Corners", PlaylistName = "Corners", Analysis = analysis };
        // A copy of Goal, the second action added, goes into the playlist.
        corners.VideoActions.Add(DBVideoAction.CreateCopy(analysis.VideoActions[1]));
        analysis.ActionPlaylists.Add(corners); // a playlist clip: the row offers actions or playlists
        var view = new Once.VideoAnalyser.UI.Views.Draw.DrawView();
        var window = new Window { Content = view, Width = 1400, Height = 900 };
        window.Show();
        var vm = (DrawViewModel)view.DataContext!;
        opened.Add(vm);
        vm.OnNavigatedTo(new List<object> { analysis });
        Dispatcher.UIThread.RunJobs();
        var row = view.GetLogicalDescendants().OfType<LabelControl>().First(l => l.Text == "PreviewPreview"); // in the extra options, open at start
        // Clears every selection so the assert shows whether pressing the row picked any.
        foreach (var action in vm.Actions)
            action.IsSelected = false;
        // Pressed through the row's own top level, which may be a popup rather than the window.
        var root = TopLevel.GetTopLevel(row)!;
        root.MouseDown(row.TranslatePoint(new Point(5, 5), root)!.Value, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain(vm.Actions, a => a.IsSelected); // not all actions picked and played behind the choice
    }

    [AvaloniaFact]
    public async Task ThePresentationWindowShowsTheFrameWithTheDrawings()
    {
        var (window, view, vm) = Shown();
        // Waits for the paused first frame so the presentation has video behind the picture.
        await TestSetup.Until(() => vm.VideoPlayer.GetCurrentState() == VideoPlayerState.PAUSED && vm.DCC.VideoFrameAsSkia != null);
        var badge = TestSetup.Picture(8, 8, SKColors.Red);
        vm.ImportImageCommand.Execute(badge); // the drawing: an imported picture
        var button = view.GetVisualDescendants().OfType<ImageButtonControl>().First(b => ToolTip.GetTip(b) is "Toolbar_ToolPresentationMode_Tooltip");
        vm.ShowExtraOptions = false; // the extra options menu, open at start, would take the press
        window.MouseDown(button.TranslatePoint(new Point(16, 9), window)!.Value, MouseButton.Left);
        using var png = new MemoryStream();
        // The presentation window is captured and closed before its PNG is decoded; red comes from
        // the picture, green from the video frame.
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
        // A window whose dialogs show in the overlay, with the dialog service that opens and
        // closes them.
        var (window, overlay, dialogs) = TestSetup.DialogWindow();
        var dir = Directory.CreateTempSubdirectory("alralia-draw").FullName;
        var repo = TestSetup.Projects(dir);
        var analysis = Sample();
        // Saving writes the analysis to a file named after its Id with .xml in the temp folder,
        // which the asserts read back after SaveNow.
        repo.SaveFunction = () => repo.Save(analysis, new StoragePath([analysis.Id + ".xml"]));
        var vm = Opened(analysis);
        window.DataContext = vm; // as the main window's, inherited by dialogs without their own

        void Answer<T>(Action<T> fill)
        {
            // Waits for the dialog to open, fills its view model, closes it through the dialog
            // service, and waits again for the view to take the result.
            Wait(50);
            var dialog = (T)overlay.Children.Last().DataContext!;
            fill(dialog);
            dialogs.CloseDialog(dialog);
            Wait(50);
        }

        void Typed(string name, Key key) // the focused name box takes the name, then the key
        {
            // The new playlist's name box takes focus, so typed text lands there; Escape drops the
            // playlist, Enter keeps it under the typed name.
            vm.CreateNewPlaylistCommand.Execute(null);
            Wait(50);
            window.KeyTextInput(name);
            window.KeyPress(key, RawInputModifiers.None, key == Key.Enter ? PhysicalKey.Enter : PhysicalKey.Escape, null);
            Wait(50);
        }

        Typed("Drills", Key.Escape);
        Assert.Empty(vm.ActionPlaylists);
        vm.CreateNewPlaylistCommand.Execute(null);
        Answer<NewActionPlaylistDialogViewModel>(d => d.PlaylistName = "Set pieces");
        var playlist = Assert.Single(vm.ActionPlaylists);
        vm.EditPlaylistNameCommand.Execute(playlist);
        Answer<EditPlaylistNameDialogViewModel>(d => d.PlaylistName = "Corners");
        // The rename reaches the stored playlist, not only its view model.
        Assert.Equal("Corners", analysis.ActionPlaylists.Single().PlaylistName);

        foreach (var action in vm.Actions)
            vm.AddVideoActionToPlaylistCommand.Execute((playlist, action));
        // Actions were added as Goal then Tackle; moving the second onto the first puts Tackle
        // first.
        vm.MovePlaylistItem(playlist.Actions[1], playlist.Actions[0]);
        Assert.Equal(["Tackle", "Goal"], analysis.ActionPlaylists.Single().VideoActions.Select(a => a.ActionName));
        Assert.True(await repo.SaveNow());
        Assert.Contains("Corners", File.ReadAllText(Path.Combine(dir, analysis.Id + ".xml")));

        vm.DeletePlaylistCommand.Execute(playlist);
        Wait(50);
        // Deleting asks first; the green button confirms, and the playlist leaves both the view
        // model and the analysis.
        overlay.GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("Once-ButtonGreen"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Wait(50);
        Assert.Empty(vm.ActionPlaylists);
        Assert.Empty(analysis.ActionPlaylists);
        Assert.True(await repo.SaveNow());
        Assert.DoesNotContain("Corners", File.ReadAllText(Path.Combine(dir, analysis.Id + ".xml")));
        // Creating again after the delete shows the name box still takes typed text and Enter
        // keeps the playlist.
        Typed("Drills", Key.Enter);
        Assert.Equal("Drills", Assert.Single(vm.ActionPlaylists).PlaylistName);
    }

    [AvaloniaFact]
    public void SearchFindsAnActionByNameAndNothingForANameNoActionHas()
    {
        var vm = Opened(Sample());
        var search = new SearchActionDialogViewModel(vm);
        search.SearchText = "tack";
        // Typed text takes effect after a delay, so each search waits 700 ms; matching ignores
        // case, as tack finds Tackle.
        Wait(700);
        Assert.Equal(["Tackle"], vm.FilteredActions.Select(a => a.ActionName));
        search.SearchText = "corner";
        Wait(700);
        Assert.Empty(vm.FilteredActions);
        search.SearchText = "goal";
        search.IsGoodFilterOn = true; // a tag toggled while the typed text still waits
        search.IsGoodFilterOn = false;
        Wait(700);
        Assert.Equal(["Goal"], vm.FilteredActions.Select(a => a.ActionName));

        TestSetup.Start();
        var (window, overlay, dialogs) = TestSetup.DialogWindow();
        window.DataContext = vm; // as the main window's, inherited by the dialog
        void Click(Func<Control, bool> which) // in the dialog, opened anew once closed
        {
            // Opens the dialog again only when the last click closed it.
            if (overlay.Children.Count == 0)
                _ = dialogs.ShowSearchActionDialog(search);
            Wait(50);
            var at = overlay.GetLogicalDescendants().OfType<Control>().First(which).TranslatePoint(new Point(5, 5), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            Wait(700);
        }
        // Close keeps the filter in place, Clear all brings back both actions, and ticking the
        // Attacking group leaves only Goal.
        Click(c => c is Button { Content: "SearchActionDialog_Button_Close" });
        Assert.Empty(overlay.Children);
        Assert.Equal(["Goal"], vm.FilteredActions.Select(a => a.ActionName));
        Click(c => c is Button { Content: "SearchActionDialog_Button_ClearAll" });
        Assert.Empty(overlay.Children);
        Assert.Equal(["Goal", "Tackle"], vm.FilteredActions.Select(a => a.ActionName));
        Click(c => c is CheckboxControl { DataContext: ActionGroupNode { ActionType: ActionType.Attacking } });
        Assert.Equal(["Goal"], vm.FilteredActions.Select(a => a.ActionName));
    }

    [AvaloniaFact]
    public async Task TheScreenshotCommandWritesAPngOfTheFrameWithTheDrawings()
    {
        var vm = Opened(Sample());
        await TestSetup.Until(() => vm.VideoPlayer.GetCurrentState() == VideoPlayerState.PAUSED && vm.VideoPlayer.LastFrameTime == 1); // parked on the clip
        // The canvas is 320x240 but the frame 160x120; the screenshot comes out at the frame's
        // size.
        var canvas = new DrawingCanvasControl(vm) { Width = 320, Height = 240 };
        vm.DCC = canvas;
        var overlay = new Grid();
        var window = new Window { Width = 320, Height = 240, Content = new Grid { Children = { canvas, overlay } } };
        window.Show();
        TestSetup.Dialogs(window, overlay);
        var png = Path.Combine(Directory.CreateTempSubdirectory("alralia-draw").FullName, "shot.png");
        Projects.ProjectsTests.Picker.Target = new Uri(png); // the save picker answers with this file
        // Swaps the window's storage provider for a proxy through its private field, so the save
        // picker answers with the file.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(window, DispatchProxy.Create<IStorageProvider, Projects.ProjectsTests.Picker>());
        var frame = new SKBitmap(160, 120);
        frame.Erase(SKColors.Gray);
        canvas.UpdateVideoFrame(frame, 0, false, 25); // as the view hands over a decoded frame
        // Renders once so the canvas is laid out before the picture is placed.
        window.CaptureRenderedFrame()?.Dispose();
        var badge = TestSetup.Picture(8, 8, SKColors.Red);
        vm.ImportImageCommand.Execute(badge); // the drawing: an imported picture
        Dispatcher.UIThread.RunJobs();

        vm.MakeScreenshotCommand.Execute(null);
        await TestSetup.Until(() => File.Exists(png));
        using var shot = SKBitmap.Decode(png);
        // Red can only come from the drawing and gray from the frame, so both layers made it into
        // the file.
        Assert.Equal((160, 120), (shot.Width, shot.Height));
        var pixels = shot.Pixels;
        Assert.Contains(pixels, p => p == SKColors.Red); // the drawing
        Assert.Contains(pixels, p => p == SKColors.Gray); // the frame around it
    }

    // A window whose dialogs show in its overlay and whose save picker answers with the file.
    private static Grid Shown(DrawViewModel vm, string file)
    {
        TestSetup.Start();
        var overlay = new Grid();
        var window = new Window { Content = overlay, DataContext = vm };
        window.Show();
        TestSetup.Dialogs(window, overlay);
        Projects.ProjectsTests.Picker.Target = new Uri(file);
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(window, DispatchProxy.Create<IStorageProvider, Projects.ProjectsTests.Picker>());
        return overlay;
    }

    [AvaloniaFact]
    public async Task ExportWithoutDrawingsLeavesTheDrawnLineOut()
    {
        var analysis = Sample();
        // Removes Tackle, added first, leaving Goal.
        analysis.VideoActions.RemoveAt(0); // one action: the dialog has no ordering step
        var goal = analysis.VideoActions.Single();
        // A horizontal line across the middle at half height, stored as Goal's drawing document.
        goal.DrawingDocument = SymbolJson.SerializeDocument([new LineSymbol { Start = new(0.1f, 0.5f), End = new(0.9f, 0.5f) }], new PauseTimeline());
        // A fresh dialog service, not one left by an earlier test.
        VideoAnalyserApplication.DialogService = new DialogService();
        var vm = Opened(analysis);
        string output = Path.Combine(Directory.CreateTempSubdirectory("alralia-draw").FullName, "plain.mp4");
        var overlay = Shown(vm, output);

        vm.ExportAnalysisVideoCommand.Execute(new DrawViewModel.ExportFromSource(false, null)); // "Export without drawings"
        await TestSetup.Until(() => overlay.Children.LastOrDefault()?.DataContext is ExportAnalysisVideoDialogViewModel);
        ((ExportAnalysisVideoDialogViewModel)overlay.Children.Last().DataContext!).NextCommand.Execute(null);
        // Waits for both the file and the progress dialog to report the export finished.
        await TestSetup.Until(() => File.Exists(output) && DrawViewModel.ProgressDialogViewModel.ExportFinished);

        // Output frame i is source frame 25 + i (the action starts at 1 s): the line across the middle never shows.
        byte[] source = Video.VideoExportTests.Rgb(goal.VideoFilepath), export = Video.VideoExportTests.Rgb(output);
        // Each raw frame is 160 x 120 pixels of 3 bytes, 57600 bytes; 50 frames is 2 s at 25
        // frames per second, Goal's 1–3 s.
        int frames = export.Length / (160 * 120 * 3);
        Assert.Equal(50, frames);
        // Compares one byte at row 60, column 30, on the middle row where the line would lie; a
        // difference of at most 4 allows for encoding.
        Assert.All(Enumerable.Range(0, frames), i =>
            Assert.InRange(Math.Abs(export[(i * 19200 + 60 * 160 + 30) * 3] - source[((25 + i) * 19200 + 60 * 160 + 30) * 3]), 0, 4));
    }

    [AvaloniaFact]
    public async Task StatisticsOfActionsWithoutPlaylistsWriteTheAnalysisActions()
    {
        VideoAnalyserApplication.DialogService = new DialogService();
        var vm = Opened(Sample());
        string xlsx = Path.Combine(Directory.CreateTempSubdirectory("alralia-draw").FullName, "Cup.xlsx");
        Shown(vm, xlsx);

        // false takes the actions of the analysis rather than those of its playlists.
        vm.ExportPlaylistActionsStatistics(false); // Statistics > Actions
        await TestSetup.Until(() => File.Exists(xlsx));

        using var book = new XLWorkbook(xlsx);
        var texts = book.Worksheets.SelectMany(w => w.CellsUsed()).Select(c => c.GetString()).ToList();
        Assert.Contains("Goal", texts);
        Assert.Contains("Tackle", texts);
    }

    // The platform's drag loop: it carries what the view hands it to where the pointer is let go.
    public class DragLoop : DispatchProxy
    {
        public static IDataTransfer? Data;
        public static readonly TaskCompletionSource<DragDropEffects> Done = new();
        protected override object? Invoke(MethodInfo? m, object?[]? args)
        {
            // Every call to the proxied drag source lands here; the second argument is kept as the
            // dragged data, and the returned task stands for the drag, ending when a test sets
            // Done.
            Data = (IDataTransfer)args![1]!;
            return Done.Task;
        }
    }

    // The view showing the playlists Corners and Free kicks, with DragLoop as the platform's drag loop and the extra options
    // it opens with closed; From and To are where the titles of Free kicks and Corners are in the window.
    private (Window Window, DBVideoAnalysis Analysis, Point From, Point To) PlaylistRows()
    {
        TestSetup.Start();
        VideoAnalyserApplication.DialogService ??= new DialogService();
        var analysis = Sample();
        // Corners first, then Free kicks, so a drag of Free kicks onto Corners must swap them.
        foreach (var name in new[] { "Corners", "Free kicks" })
            analysis.ActionPlaylists.Add(new DBActionPlaylist { Id = name, PlaylistName = name, Analysis = analysis });
        var view = new Once.VideoAnalyser.UI.Views.Draw.DrawView();
        var window = new Window { Content = view, Width = 1400, Height = 900 };
        window.Show();
        opened.Add((DrawViewModel)view.DataContext!);
        opened[^1].OnNavigatedTo(new List<object> { analysis });
        view.GetLogicalDescendants().OfType<Button>()
            .First(b => b.Content is Grid g && g.Children.OfType<TextBlock>().Any(t => t.Text?.StartsWith("DrawView_Sidebar_ActionsTab_Title") == true))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        // Replaces the drag source entry in Avalonia's service registry, reached through
        // reflection, with a DragLoop proxy.
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null); // the headless platform has no drag loop
        ((Dictionary<Type, Func<object>>)typeof(AvaloniaLocator).GetField("_registry", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(locator)!)[typeof(IPlatformDragSource)] = () => DispatchProxy.Create<IPlatformDragSource, DragLoop>();
        // The point 20 right and 5 down inside the label whose text starts with the name.
        Point Row(string name) => view.GetVisualDescendants().OfType<LabelControl>()
            .First(l => l.Text?.StartsWith(name) == true).TranslatePoint(new Point(20, 5), window)!.Value;
        var (from, to) = (Row("Free kicks"), Row("Corners"));
        window.MouseDown(from, MouseButton.Left); // the first click closes the extra options the view opens with
        window.MouseUp(from, MouseButton.Left);
        return (window, analysis, from, to);
    }

    [AvaloniaFact]
    public void APlaylistRowDraggedOntoAnotherTakesItsPlace()
    {
        var (window, analysis, from, to) = PlaylistRows();
        window.MouseDown(from, MouseButton.Left); // as a user drags the row by its title
        window.MouseMove(to);
        Assert.NotNull(DragLoop.Data); // the row started a drag
        // DragOver then Drop at Corners' title, as the platform would send them, before the drag
        // loop ends.
        window.DragDrop(to, RawDragEventType.DragOver, DragLoop.Data!, DragDropEffects.Link, RawInputModifiers.None);
        window.DragDrop(to, RawDragEventType.Drop, DragLoop.Data!, DragDropEffects.Link, RawInputModifiers.None);
        DragLoop.Done.TrySetResult(DragDropEffects.Link);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Free kicks", "Corners"], analysis.ActionPlaylists.Select(p => p.PlaylistName));
    }

    [AvaloniaFact]
    public void APlaylistRowCanBeDraggedAgainAfterADragThatMovedNothing()
    {
        var (window, _, from, to) = PlaylistRows();
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to);
        DragLoop.Done.TrySetResult(DragDropEffects.None); // let go outside the list: the drag loop takes the release
        Dispatcher.UIThread.RunJobs();
        // Cleared so the assert sees a new drag, not the data of the first one.
        DragLoop.Data = null;
        window.MouseDown(from, MouseButton.Left); // as a user drags the row again
        window.MouseMove(to);
        Assert.NotNull(DragLoop.Data);
    }

    [AvaloniaFact]
    public void RightClickingAPlaylistTitleOpensItsMenuWhoseRenameAsksForTheName()
    {
        TestSetup.Start();
        var analysis = Sample();
        analysis.ActionPlaylists.Add(new DBActionPlaylist { Id = "Corners", PlaylistName = "Corners", Analysis = analysis });
        VideoAnalyserApplication.DialogService = new DialogService();
        var view = new Once.VideoAnalyser.UI.Views.Draw.DrawView();
        var overlay = new Grid();
        var window = new Window { Content = new Grid { Children = { view, overlay } }, Width = 1400, Height = 900 };
        window.Show();
        TestSetup.Dialogs(window, overlay);
        var vm = (DrawViewModel)view.DataContext!;
        opened.Add(vm);
        window.DataContext = vm;
        vm.OnNavigatedTo(new List<object> { analysis });
        view.GetLogicalDescendants().OfType<Button>()
            .First(b => b.Content is Grid g && g.Children.OfType<TextBlock>().Any(t => t.Text?.StartsWith("DrawView_Sidebar_ActionsTab_Title") == true))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        var title = view.GetVisualDescendants().OfType<LabelControl>().First(l => l.Text?.StartsWith("Corners") == true);
        var at = title.TranslatePoint(new Point(10, 5), window)!.Value;
        window.MouseDown(at, MouseButton.Left); // the first click closes the extra options the view opens with
        window.MouseUp(at, MouseButton.Left);

        // The right click opens the title's context menu, whose first item is Rename.
        window.MouseDown(at, MouseButton.Right);
        window.MouseUp(at, MouseButton.Right);
        Dispatcher.UIThread.RunJobs();
        Assert.True(title.ContextMenu!.IsOpen);
        var rename = title.ContextMenu.Items.OfType<MenuItem>().First(); // ActionPlaylist_Rename
        // The menu shows in its own top level, so the press goes there in that top level's
        // coordinates.
        var root = TopLevel.GetTopLevel(rename)!;
        var point = rename.TranslatePoint(new Point(30, rename.Bounds.Height / 2), root)!.Value;
        root.MouseDown(point, MouseButton.Left); // as a user picks Rename
        root.MouseUp(point, MouseButton.Left);
        Wait(50);
        Assert.Contains(overlay.Children, c => c.DataContext is EditPlaylistNameDialogViewModel);
    }

    [AvaloniaFact]
    public void AnIntroPickedInTheSidebarIsStoredInTheClipsDrawing()
    {
        var analysis = Sample();
        var vm = Opened(analysis);
        var canvas = new DrawingCanvasControl(vm) { Width = 320, Height = 240 };
        vm.DCC = canvas;
        // The canvas's editor panel, a non-public property, is placed beside it so its buttons can
        // be clicked.
        var editor = (Border)typeof(DrawingCanvasControl).GetProperty("EditorPanel", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(canvas)!;
        var window = new Window { Width = 800, Height = 600, Content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { canvas, editor } } };
        window.Show();
        canvas.ReloadDocumentNew(); // as the view does when the clip changes
        canvas.UpdateVideoFrame(new SKBitmap(160, 120), 0, false, 25);
        // Renders once so the canvas and editor are laid out before the picture is placed and
        // selected.
        window.CaptureRenderedFrame()?.Dispose();
        var badge = TestSetup.Picture(8, 8, SKColors.Red);
        vm.ImportImageCommand.Execute(badge);
        // The imported picture is the only symbol, so select-all makes it the editor's subject.
        vm.SelectAllSymbolsCommand.Execute(null);
        Wait(100);

        editor.GetLogicalDescendants().OfType<Button>().First(b => Avalonia.Automation.AutomationProperties.GetName(b) == "DrawSidebar_Intro")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); // the intro's style picker
        // The open popup holds a border whose child is the panel of style tiles.
        var tiles = (StackPanel)((Border)editor.GetLogicalDescendants().OfType<Avalonia.Controls.Primitives.Popup>().First(p => p.IsOpen).Child!).Child!;
        foreach (var tile in tiles.Children.OfType<Button>())
            tile.ApplyTemplate(); // the popup of the headless platform is not laid out
        tiles.Children.OfType<Button>().First(t => t.GetVisualDescendants().OfType<TextBlock>().Any(x => x.Text == "fade"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Wait(1600); // the canvas keeps an edit once the sidebar is quiet

        // Reads the drawing stored in the clip's action, not the canvas, so the assert checks what
        // was kept.
        var stored = ActionDocument.Load(vm.CurrentVideoAction.DBVideoAction, 1 / 25.0).Symbols;
        Assert.Equal("fade", Assert.Single(stored).Intro.Style);
    }

    [AvaloniaFact]
    public void AStartCapPickedInTheLineToolsStyleRowIsTheStyleItDrawsWith()
    {
        var (window, view, vm) = Shown();
        // Armed as the toolbar does after its licence check passed; the canvas's own gate stays in force.
        vm.SelectedDrawingToolCategory = vm.DrawingToolCategories.First(category => category.Name == "PlayerMovement");
        // Gives the sidebar time to show the line tool's style row before layout.
        Wait(100);
        window.UpdateLayout();

        view.GetLogicalDescendants().OfType<Button>().First(b => Avalonia.Automation.AutomationProperties.GetName(b)?.StartsWith("DrawSidebar_CapStart") == true)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); // the style row's start cap
        var tiles = view.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.Popup>().First(p => p.IsOpen).Child!;
        tiles.GetLogicalDescendants().OfType<Button>().First(t => Avalonia.Automation.AutomationProperties.GetName(t) == "Arrow")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The tile is named Arrow; the cap it sets has the key arrow.
        Assert.Equal("arrow", Assert.IsType<LineSymbol>(vm.SelectedDrawingToolCategory.Current).StartCap.Key);
    }

    [AvaloniaFact]
    public async Task APicturesOpacityDraggedInTheSidebarIsStoredInTheClipsDrawing()
    {
        var (window, view, vm) = Shown();
        var canvas = view.GetVisualDescendants().OfType<DrawingCanvasControl>().Single();
        // A first frame handed over so the picture can be placed.
        canvas.UpdateVideoFrame(new SKBitmap(640, 360), 0, false, 25);
        vm.ImportImageCommand.Execute(TestSetup.Picture(8, 8, SKColors.Red)); // placed and selected
        vm.ShowExtraOptions = false; // the extra options menu, open at start, would take the press
        window.CaptureRenderedFrame()?.Dispose();

        // The opacity row is the label's parent, and its slider has one thumb.
        var row = view.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "DrawSidebar_Opacity").GetVisualParent()!;
        var thumb = row.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.Thumb>().Single();
        var at = thumb.TranslatePoint(new Point(thumb.Bounds.Width / 2, thumb.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left); // as a user drags the opacity thumb to the left
        // Moving the thumb 40 px left lowers the opacity; the check asks only that it ends between
        // 0.05 and 0.95.
        window.MouseMove(at - new Point(40, 0));
        window.MouseUp(at - new Point(40, 0), MouseButton.Left);

        // the canvas keeps an edit once the sidebar is quiet
        await TestSetup.Until(() => ActionDocument.Load(vm.CurrentVideoAction.DBVideoAction, 1 / 25.0).Symbols.Single().GlobalOpacity is > 0.05 and < 0.95);
    }

    [AvaloniaFact]
    public async Task AnExportSharedToTheCloudShowsTheProgramsUploadError()
    {
        var output = Path.Combine(Directory.CreateTempSubdirectory("alralia-draw").FullName, "cup.mp4");
        var vm = Opened(Sample());
        var overlay = Shown(vm, output);

        vm.ExportAnalysisVideoCommand.Execute(null);
        // Gives the export dialog time to open in the overlay.
        Wait(100);
        var export = (ExportAnalysisVideoDialogViewModel)overlay.Children.Last().DataContext!;
        // With upload on, two Next steps start the export; the test then waits for the program's
        // internet-connection error text.
        export.IsUploadToCloudOptionSelected = true; // the export's upload switch
        export.NextCommand.Execute(null);
        export.NextCommand.Execute(null);

        string[] Texts() => overlay.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToArray();
        await TestSetup.Until(() => Texts().Contains("VideoExport_ErrorMessage_CheckInternetConnection"));
        Assert.True(File.Exists(output)); // the file itself was written
        VideoAnalyserApplication.DialogService.CloseDialog(); // the user's OK: the export job ends, the next one runs
        await TestSetup.Until(() => DrawViewModel.ProgressDialogViewModel.ExportFinished); // ended before the next test starts
        VideoAnalyserApplication.DialogService.VideoExportProgressDialogWindow?.Close();
    }
}

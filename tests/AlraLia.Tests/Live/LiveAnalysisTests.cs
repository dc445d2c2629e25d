/*
 * Drives the live analysis view headlessly against a generated clip. Open builds a fresh
 * configuration repository, project store and window, navigates to a new analysis, and waits until
 * the player is open, looping and paused. Tests then seek, press template hotkeys or call
 * view-model commands. They read results from the in-memory analysis or, through Saved, from the
 * file the repository writes. Dialogs are found by their localized button labels inside the
 * overlay panel, and each Live is disposed so the next test starts from a closed window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.Dialogs.ReplaceAnalysisConfiguration;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.LiveAnalysis;
using StorageInterfaces;
using Xunit;

namespace AlraLia.Tests.Live;

// The view opened on a 10 s test video as the navigation does it (the view makes its view model,
// which is navigated to the analysis); dialogs show in an overlay panel.
public class LiveAnalysisTests
{
    /// <summary>
    /// Holds the window, the dialog overlay, the view model, the analysis, its repository and the
    /// path its save writes to.
    /// </summary>
    private sealed record Live(Window Window, Panel Dialogs, LiveAnalysisViewModel Vm, DBVideoAnalysis Va, AnalysisRepository Repo, string File) : IDisposable
    {
        public void Dispose() // closes the video as leaving the view does
        {
            Vm.Dispose();
            Window.Close();
        }
    }

    /// <summary>
    /// The clip is created on first use and reused by every test in this class, so it is generated
    /// only once per run.
    /// </summary>
    private static readonly Lazy<string> Video = new(() => TestSetup.Clip("96x64", 10, 10));

    // A configuration of Continuous templates (name, category, hotkey).
    private static DBActionConfiguration Config(params (string Name, ActionType Type, string Key)[] templates)
    {
        // A Guid in the name keeps each test's configuration distinct from those of other tests.
        var config = DBActionConfiguration.CreateNewActionConfiguration("Test " + Guid.NewGuid());
        foreach (var t in templates)
            config.Actions.Add(new() { Name = t.Name, ActionType = t.Type, RecordingType = ActionRecordingType.Continuous, RecordingHotkey = t.Key });
        return config;
    }

    private static DBActionConfiguration Goal => Config(("Goal", ActionType.Attacking, ""));

    private static async Task<Live> Open(DBActionConfiguration config, params (string Name, double Start, double End)[] actions)
    {
        // Each test gets its own temporary root, so configurations and saved analyses from earlier
        // tests never reach it.
        string root = Directory.CreateTempSubdirectory("alralia-live").FullName;
        TestSetup.Start();
        // The navigation service is created only if none exists yet, while the dialog service and
        // configuration repository are replaced for every test.
        VideoAnalyserApplication.NavigationService ??= new NavigationService();
        VideoAnalyserApplication.DialogService = new DialogService(); // none left open by an earlier test
        VideoAnalyserApplication.ActionConfigRepo = new ActionConfigurationRepository(Path.Combine(root, "cfg"));
        VideoAnalyserApplication.ActionConfigRepo.AddOrUpdate(config);
        var repo = TestSetup.Projects(root);

        var va = DBVideoAnalysis.CreateNew();
        (va.VideoFilePath, va.ActionConfigurationId) = (Video.Value, config.Id);
        foreach (var (name, start, end) in actions)
            va.VideoActions.Add(new DBVideoAction(config.Actions[0]) { Id = Guid.NewGuid().ToString(), ActionName = name, StartTime = start, EndTime = end });
        // Saving writes <id>.xml under the project root, the same path Live.File points at for
        // reading back.
        repo.SaveFunction = () => repo.Save(va, new StoragePath([va.Id + ".xml"]));

        var view = new LiveAnalysisView();
        var vm = (LiveAnalysisViewModel)view.DataContext!;
        var dialogs = new Grid();
        var window = new Window { Width = 1280, Height = 800, DataContext = vm, Content = new Grid { Children = { view, dialogs } } };
        TestSetup.Dialogs(window, dialogs);
        window.Show();
        vm.OnNavigatedTo(va);
        // TestSetup.Until polls the condition; the player must be open and the loop active before
        // the test may pause.
        await TestSetup.Until(() => vm.VideoPlayerControl?.Player?.IsOpen == true && vm.VideoPlayer.IsLoopActive);
        vm.VideoPlayer.Pause(); // after the view's own start of playback, which would undo it
        // The pause is polled until the player reports PAUSED, so no seek starts while playback is
        // still running.
        await TestSetup.Until(() => vm.VideoPlayer.GetCurrentState() == VideoPlayerState.PAUSED);
        return new Live(window, dialogs, vm, va, repo, Path.Combine(root, va.Id + ".xml"));
    }

    private static Task Seek(Live l, double t)
    {
        l.Vm.VideoPlayer.SetCurrentTime(t);
        // A seek counts as done once the view model's time is within 10 ms of the target, which is
        // why tests round times to two decimals.
        return TestSetup.Until(() => Math.Abs(l.Vm.CurrentVideoTime - t) < 0.01);
    }

    private static async Task<DBVideoAnalysis> Saved(Live l)
    {
        // SaveNow must report success before the file is read back, so the assertions check what
        // was written rather than only the in-memory analysis.
        Assert.True(await l.Repo.SaveNow());
        return AnalysisRepository.LoadAnalysisFromLocalFile(l.File)!;
    }

    private static void Click(Panel dialogs, string label) =>
        dialogs.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, Labels.GetLabel(label))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task RecordingWithATemplateTagsTheSpanBetweenStartAndStop()
    {
        using var l = await Open(Goal);
        await Seek(l, 2);
        // Starting at 2 s and stopping at 5 s gives an action spanning 2.0 to 5.0 after rounding.
        l.Vm.StartActionRecording(l.Vm.ActionList.Single());
        await Seek(l, 5);
        l.Vm.StopActionRecording(l.Vm.NowRecordingActions.Single());

        var a = Assert.Single((await Saved(l)).VideoActions);
        Assert.Equal(("Goal", ActionType.Attacking, 2.0, 5.0), (a.ActionName, a.ActionType, Math.Round(a.StartTime, 2), Math.Round(a.EndTime, 2)));
    }

    [AvaloniaFact]
    public async Task TemplateHotkeyRecordsAndAnUnknownKeyDoesNothing()
    {
        using var l = await Open(Config(("Tackle", ActionType.Defending, "G")));
        await Seek(l, 3);
        l.Window.KeyPress(Key.G, RawInputModifiers.None, PhysicalKey.G, "g");
        await Seek(l, 6);
        l.Window.KeyPress(Key.G, RawInputModifiers.None, PhysicalKey.G, "g");
        // Q is bound to no template, so only the two G presses count: the first starts Tackle at 3
        // s and the second stops it at 6 s.
        l.Window.KeyPress(Key.Q, RawInputModifiers.None, PhysicalKey.Q, "q");

        Assert.Empty(l.Vm.NowRecordingActions);
        var a = Assert.Single(l.Va.VideoActions);
        Assert.Equal((ActionType.Defending, 3.0, 6.0), (a.ActionType, Math.Round(a.StartTime, 2), Math.Round(a.EndTime, 2)));
    }

    [AvaloniaFact]
    public async Task SeededTemplatesTagAClipOrRecordAtThePlayhead()
    {
        var config = Config(("Tackle", ActionType.Defending, "T"), ("Shot", ActionType.Attacking, "S"));
        (config.Actions[0].RecordingType, config.Actions[1].RecordingType) = (ActionRecordingType.AddPast, ActionRecordingType.StartStop); // as the seed writes them
        using var l = await Open(config);
        await Seek(l, 5);
        l.Window.KeyPress(Key.T, RawInputModifiers.None, PhysicalKey.T, "t");
        l.Window.KeyPress(Key.S, RawInputModifiers.None, PhysicalKey.S, "s");
        await Seek(l, 7);
        l.Window.KeyPress(Key.S, RawInputModifiers.None, PhysicalKey.S, "s");

        // AddPast tags a clip at once: pressing T at 5 s gives 1 to 9 around the playhead.
        // StartStop makes S start at 5 and stop at 7 on its second press.
        Assert.Equal([("Tackle", 1.0, 9.0), ("Shot", 5.0, 7.0)], l.Va.VideoActions.Select(a => (a.ActionName, Math.Round(a.StartTime, 2), Math.Round(a.EndTime, 2))));

        // Stopping all recordings while a new clip is briefly shown as recording leaves it tagged once.
        l.Window.KeyPress(Key.T, RawInputModifiers.None, PhysicalKey.T, "t");
        await TestSetup.Until(() => l.Vm.NowRecordingActions.Any());
        l.Vm.StopActionRecording(null);
        Assert.Equal(3, l.Va.VideoActions.Count);
    }

    [AvaloniaFact]
    public async Task AFromTaggingTemplateRecordsFromStartToStop()
    {
        var config = Config(("Pass", ActionType.Attacking, "P"));
        config.Actions[0].RecordingType = ActionRecordingType.FromTagging;
        using var l = await Open(config);
        await Seek(l, 2);
        l.Window.KeyPress(Key.P, RawInputModifiers.None, PhysicalKey.P, "p");
        await Seek(l, 4);
        l.Window.KeyPress(Key.P, RawInputModifiers.None, PhysicalKey.P, "p");

        var a = Assert.Single(l.Va.VideoActions);
        Assert.Equal(("Pass", 2.0, 4.0), (a.ActionName, Math.Round(a.StartTime, 2), Math.Round(a.EndTime, 2)));
    }

    [AvaloniaFact]
    public async Task EditingAnActionsNameAndTimesIsSavedWhenTheEditorCloses()
    {
        using var l = await Open(Goal, ("Goal", 1, 3));
        var action = l.Vm.TaggedVideoActions.Single();
        l.Vm.LaunchEditTaggedActionDialog(action);
        action.ActionName = "Counter";
        action.StartTime = 1.5;
        action.EndTime = 4;
        // The changes are made on the action while its editor is open; closing the editor is what
        // lets Saved find them in the written file.
        VideoAnalyserApplication.DialogService.CloseDialog();

        var a = Assert.Single((await Saved(l)).VideoActions);
        Assert.Equal(("Counter", 1.5, 4.0), (a.ActionName, a.StartTime, a.EndTime));
    }

    [AvaloniaFact]
    public async Task DeletingTheLastActionRemovesOnlyThatOne()
    {
        using var l = await Open(Goal, ("First", 1, 2), ("Last", 4, 5));
        l.Vm.DeleteLastTaggedVideoActionCommand.Execute(null);
        // The delete asks for confirmation, so the test waits until a button appears in the
        // overlay and then answers Yes.
        await TestSetup.Until(() => l.Dialogs.GetVisualDescendants().OfType<Button>().Any());
        Click(l.Dialogs, "MessageBoxDialog_ResultYes");
        await TestSetup.Until(() => l.Va.VideoActions.Count == 1);

        Assert.Equal("First", Assert.Single((await Saved(l)).VideoActions).ActionName);
    }

    [AvaloniaFact]
    public async Task ReplacingTheConfigurationKeepsTheTaggedActions()
    {
        using var l = await Open(Goal, ("Goal", 1, 2));
        var other = Config(("Shot", ActionType.Attacking, ""), ("Block", ActionType.Defending, ""));
        VideoAnalyserApplication.ActionConfigRepo.AddOrUpdate(other);
        // The dialog's view model is used without showing its view, and its command runs directly
        // with the new configuration selected.
        new ReplaceAnalysisConfigurationDialogViewModel(l.Vm) { SelectedActionConfiguration = other }.ReplaceActionConfigurationCommand.Execute(null);

        Assert.Equal(other.Id, l.Va.ActionConfigurationId);
        // The templates now come from the new configuration in its order, while the tagged action
        // keeps its old name Goal.
        Assert.Equal(["Shot", "Block"], l.Vm.ActionList.Select(t => t.Name));
        Assert.Equal("Goal", Assert.Single(l.Vm.TaggedVideoActions).ActionName);
    }

    [AvaloniaFact]
    public async Task AfterReplacingTheConfigurationOnlyTheNewTemplatesHotkeysTag()
    {
        using var l = await Open(Config(("Goal", ActionType.Attacking, "G")));
        var other = Config(("Shot", ActionType.Attacking, "S"));
        VideoAnalyserApplication.ActionConfigRepo.AddOrUpdate(other);
        new ReplaceAnalysisConfigurationDialogViewModel(l.Vm) { SelectedActionConfiguration = other }.ReplaceActionConfigurationCommand.Execute(null);
        // G belonged only to the replaced configuration, so only S starts a recording.
        l.Window.KeyPress(Key.G, RawInputModifiers.None, PhysicalKey.G, "g");
        l.Window.KeyPress(Key.S, RawInputModifiers.None, PhysicalKey.S, "s");

        Assert.Equal("Shot", Assert.Single(l.Vm.NowRecordingActions).ActionName);
    }

    [AvaloniaFact]
    public async Task ApplyingATimeOffsetShiftsEveryAction()
    {
        using var l = await Open(Goal, ("A", 1, 2), ("B", 4, 6));
        // The offset button is found by the localized title inside its StackPanel content, and its
        // command is run directly rather than clicked.
        l.Window.GetLogicalDescendants().OfType<Button>().First(b => b.Content is StackPanel p
            && p.Children.OfType<TextBlock>().Any(t => t.Text == Labels.GetLabel("ApplyTimeOffset_Title"))).Command!.Execute(null);
        await TestSetup.Until(() => l.Dialogs.GetVisualDescendants().OfType<NumericUpDown>().Any());
        l.Dialogs.GetVisualDescendants().OfType<NumericUpDown>().Single().Value = 2.5m;
        Click(l.Dialogs, "Toolbar_Label_Confirm");

        // An offset of 2.5 moves A from 1–2 to 3.5–4.5 and B from 4–6 to 6.5–8.5.
        Assert.Equal([(3.5, 4.5), (6.5, 8.5)], (await Saved(l)).VideoActions.Select(a => (a.StartTime, a.EndTime)));
    }

    [AvaloniaFact]
    public async Task TheSearchOrTagDialogFindsATemplateAndTagsItWithTheChosenPlayer()
    {
        var config = Config(("Goal", ActionType.Attacking, ""), ("Tackle", ActionType.Defending, ""));
        config.PlayersAndLabels.Add(new DBPlayerOrLabel { Id = Guid.NewGuid().ToString(), Name = "Ronaldo" });
        using var l = await Open(config);
        await Seek(l, 2);
        l.Vm.OpenTaggingPanelAsDialogCommand.Execute(null); // the toolbar's tagging button
        await TestSetup.Until(() => l.Dialogs.GetVisualDescendants().OfType<SearchActionPlayerLabelBox>().Any());
        var chip = l.Dialogs.GetVisualDescendants().OfType<Border>().First(b => b.DataContext is PlayerOrLabelViewModel { Name: "Ronaldo" });
        // TranslatePoint gives the chip's centre in window coordinates, where the headless mouse
        // events are delivered.
        var at = chip.TranslatePoint(new Point(chip.Bounds.Width / 2, chip.Bounds.Height / 2), l.Window)!.Value;
        l.Window.MouseDown(at, MouseButton.Left);
        l.Window.MouseUp(at, MouseButton.Left);
        var box = l.Dialogs.GetVisualDescendants().OfType<SearchActionPlayerLabelBox>().Single();
        at = box.SearchTextBox.TranslatePoint(new Point(10, box.SearchTextBox.Bounds.Height / 2), l.Window)!.Value;
        l.Window.MouseDown(at, MouseButton.Left); // the chip took the focus: the user clicks into the search box to type
        l.Window.MouseUp(at, MouseButton.Left);
        await TestSetup.Until(() => box.SearchTextBox.IsFocused);
        // Typing oa matches Goal but not Tackle, and Enter then starts recording that template
        // with Ronaldo chosen.
        l.Window.KeyTextInput("oa");
        l.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await TestSetup.Until(() => l.Vm.NowRecordingActions.Any());
        await Seek(l, 4);
        l.Vm.StopActionRecording(l.Vm.NowRecordingActions.Single());

        var a = Assert.Single((await Saved(l)).VideoActions);
        Assert.Equal(("Goal", "Ronaldo"), (a.ActionName, Assert.Single(a.PlayersAndLabels)));
    }
}

/*
 * Runs the new-analysis and configuration screens against a fresh temporary environment. Start
 * shows a window with a dialog overlay, exports a template named Base to the configurations
 * directory and sets up a local project store. Tests fill a NewAnalysisViewModel or drive the
 * configuration views, answer the drawing-or-analysis dialog where it appears, and read the saved
 * project back from disk with Saved. The static application services are replaced in each Start,
 * so each test begins with new services.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Once.VideoAnalyser.DAL;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.Dialogs.MessageBox;
using Once.VideoAnalyser.UI.Views.Configurations;
using Once.VideoAnalyser.UI.Views.LiveAnalysis;
using Once.VideoAnalyser.UI.Views.NewAnalysis;
using Once.VideoAnalyser.UI.Views.Settings;
using Xunit;

namespace AlraLia.Tests.NewProjects;

public class NewProjectTests
{
    /// <summary>
    /// Holds the temp root, the window content, the dialog overlay, the configurations directory,
    /// the Base template's id and the projects directory.
    /// </summary>
    private record Env(string Dir, Grid Root, Grid Overlay, string Configs, string TemplateId, string Projects);

    // As the program's start: dialog overlay, template Base (Shot S, Tackle T, Anna), local projects.
    private static Env Start()
    {
        DatabaseContext.Log = Console.WriteLine;
        TestSetup.Start();
        // The setting is reset to false so the drawing-or-analysis question appears for short
        // clips whatever an earlier test left behind.
        AppSettings.Set("DontShowSwitchToTelestratorDialog", bool.FalseString);
        string dir = Directory.CreateTempSubdirectory("alralia-new").FullName;
        var overlay = new Grid();
        var root = new Grid { Children = { overlay } };
        // The root grid holds only the overlay at first. Views are later inserted at index 0, so
        // the overlay stays above them.
        var window = new Window { Width = 1200, Height = 800, DataContext = new object(), Content = root };
        window.Show();
        VideoAnalyserApplication.DialogService = new DialogService();
        TestSetup.Dialogs(window, overlay);
        VideoAnalyserApplication.NavigationService = new NavigationService();

        string configs = Directory.CreateDirectory(Path.Combine(dir, "configurations")).FullName;
        var template = DBActionConfiguration.CreateNewActionConfiguration("Base");
        template.Actions.Add(DBActionTemplate.CreateNewAction(ActionType.Attacking, "Shot"));
        template.Actions.Add(DBActionTemplate.CreateNewAction(ActionType.Defending, "Tackle"));
        (template.Actions[0].RecordingHotkey, template.Actions[1].RecordingHotkey) = ("S", "T");
        template.PlayersAndLabels.Add(new DBPlayerOrLabel { Name = "Anna" });
        // The template file is written before the repository is created over that directory.
        Assert.True(ActionConfigurationRepository.ExportConfiguration(template, Path.Combine(configs, template.Id + ".xml")));
        VideoAnalyserApplication.ActionConfigRepo = new ActionConfigurationRepository(configs);

        string projects = Directory.CreateDirectory(Path.Combine(dir, "projects")).FullName;
        TestSetup.Projects(projects, 0.2);
        return new Env(dir, root, overlay, configs, template.Id, projects);
    }

    private static async Task<DBVideoAnalysis> Saved(Env env)
    {
        DBVideoAnalysis? va = null;
        // Polls until exactly one XML file exists and loads; with none, several or a failed load
        // it keeps polling, so it returns only for a single loadable project.
        await TestSetup.Until(() => Directory.GetFiles(env.Projects, "*.xml") is [var f] && (va = AnalysisRepository.LoadAnalysisFromLocalFile(f)) != null);
        return va!;
    }

    private static NewAnalysisViewModel Form(Env env, string name, string video)
    {
        var vm = new NewAnalysisViewModel { AnalysisName = name, VideoFilepath = video };
        // The template is picked by id from the list the form offers, so the test fails if Base is
        // not listed.
        vm.SelectedActionConfiguration = vm.ActionConfigurations.Single(c => c.Id == env.TemplateId);
        return vm;
    }

    // A clip under five minutes is first offered as a drawing-only project.
    private static async Task Answer(Env env, string label)
    {
        Button? button = null;
        // Polls the overlay's conversion dialog for a button whose content is exactly the given
        // string, then raises its Click event.
        await TestSetup.Until(() => (button = env.Overlay.Children.OfType<CovertToTelestratorDialog>().SelectMany(d => d.GetLogicalDescendants())
            .OfType<Button>().FirstOrDefault(b => b.Content as string == label)) != null);
        button!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    [AvaloniaFact]
    public async Task AClipBecomesAnAnalyserProjectWithTemplateAndDefaultPlaylists()
    {
        var env = Start();
        Form(env, "Match", TestSetup.Clip("64x48", 10, 3)).CreateAnalysisCommand.Execute(null);
        await Answer(env, "ConvertAnalysisToTelestrator_AnalyseAndTag");

        var va = await Saved(env);
        // Choosing to analyse keeps the Analyser type, links the Base template and adds the
        // default playlist names in order.
        Assert.Equal(("Match", EVideoAnalysisType.Analyser, env.TemplateId), (va.Title, va.Type, va.ActionConfigurationId));
        Assert.Equal(SettingsViewModel.DefaultPlaylists, va.ActionPlaylists.Select(p => p.PlaylistName));
    }

    [AvaloniaFact]
    public async Task ChoosingDrawingMakesADrawOnlyProjectSpanningTheClip()
    {
        var env = Start();
        Form(env, "Drill", TestSetup.Clip("64x48", 10, 3)).CreateAnalysisCommand.Execute(null);
        await Answer(env, "ConvertAnalysisToTelestrator_DrawInTelestrator");

        var va = await Saved(env);
        Assert.Equal((int)AnalysisType.Draw, va.Type);
        var action = Assert.Single(va.VideoActions);
        Assert.Equal(0, action.StartTime);
        // The draw-only project holds one action from 0 to about the 3 s clip length; the range
        // allows for the measured duration.
        Assert.InRange(action.EndTime, 2.9, 3.1);
    }

    [AvaloniaFact]
    public void AMissingNameOrVideoIsRefusedOnTheForm()
    {
        var env = Start();
        var view = new NewAnalysisView();
        env.Root.Children.Insert(0, view);
        var vm = (NewAnalysisViewModel)view.DataContext!;
        (vm.AnalysisName, vm.VideoFilepath) = ("", "/videos/match.mp4");
        vm.CreateAnalysisCommand.Execute(null);
        Assert.Equal((false, true, false), (vm.IsValidAnalysisName, vm.IsValidVideoFilepath, vm.IsLoadingAnalysis));
        // The invalid field shows through the Error class on its text box.
        Assert.Contains(view.GetLogicalDescendants().OfType<TextBox>(), t => t.Classes.Contains("Error"));

        (vm.AnalysisName, vm.VideoFilepath) = ("Match", "");
        vm.CreateAnalysisCommand.Execute(null);
        Assert.Equal((true, false, false), (vm.IsValidAnalysisName, vm.IsValidVideoFilepath, vm.IsLoadingAnalysis));
    }

    [AvaloniaFact]
    public async Task AnImportedCsvBecomesActionsAndNewLabelsJoinTheTemplate()
    {
        var env = Start();
        var vm = Form(env, "Imported", "/videos/match.mp4");
        vm.ImportAnalysisFilepath = Path.Combine(env.Dir, "tags.csv");
        // The first row has a decimal start, an m:ss end and a quoted player list with spaces and
        // a lower-case name; the second row has no player column.
        File.WriteAllText(vm.ImportAnalysisFilepath, "Goal,12.5,1:10,\" anna, Ben\"\r\nCorner,20,25\r\n");
        vm.CreateAnalysisCommand.Execute(null);

        var va = await Saved(env);
        // 1:10 is read as 70 s, and " anna, Ben" becomes Anna and Ben.
        Assert.Equal("Goal 12.5-70 [Anna,Ben]; Corner 20-25 []", string.Join("; ", va.VideoActions.Select(a =>
            FormattableString.Invariant($"{a.ActionName} {a.StartTime}-{a.EndTime} [{string.Join(",", a.PlayersAndLabels)}]"))));
        // Players found in the CSV are added to the template itself, which is read back from disk
        // in that order.
        Assert.Equal(["Anna", "Ben"], new ActionConfigurationRepository(env.Configs).GetById(env.TemplateId)!.PlayersAndLabels.Select(p => p.Name));
    }

    [AvaloniaFact]
    public void TemplatesAreCreatedRenamedDuplicatedDeletedAndExportedAndImported()
    {
        var env = Start();
        var vm = new ConfigurationsViewModel();
        // Reads a template straight from its file, so null after a delete shows the file is gone.
        DBActionConfiguration? Stored(ConfigurationViewModel c) => ActionConfigurationRepository.ImportConfiguration(Path.Combine(env.Configs, c.ConfigurationId + ".xml"));

        vm.AddActionConfigurationCommand.Execute(null);
        var created = vm.Configurations!.Last();
        vm.EnterConfigurationRenameModeCommand.Execute(created);
        vm.NewConfigurationName = "Juniors";
        // Renaming needs rename mode entered and the new name set before the command runs.
        vm.RenameConfigurationCommand.Execute(created);
        Assert.Equal("Juniors", Stored(created)!.Name);

        var original = vm.Configurations.Single(c => c.ConfigurationId == env.TemplateId);
        vm.DuplicateConfigurationCommand.Execute(original);
        var copy = vm.Configurations.Last();
        Assert.NotEqual("Base", copy.ConfigurationName);
        Assert.NotEqual(env.TemplateId, copy.ConfigurationId);

        vm.DeleteConfigurationCommand.Execute(created);
        Assert.Null(Stored(created));
        Assert.DoesNotContain(created, vm.Configurations);

        string xml = Path.Combine(env.Dir, "export.xml");
        original.ExportDBActionConfigurationToFile(xml);
        string Text(DBActionConfiguration c) => $"{c.Id} {c.Name} {string.Join(",", c.Actions.Select(a => a.Name + a.RecordingHotkey).Concat(c.PlayersAndLabels.Select(p => p.Name)))}";
        // The exported original must import back with the same id, name, actions with hotkeys and
        // players as its stored file.
        Assert.Equal(Text(Stored(original)!), Text(ActionConfigurationRepository.ImportConfiguration(xml)!));
    }

    [AvaloniaFact]
    public async Task AHotkeyAlreadyUsedInTheTemplateIsRefused()
    {
        var env = Start();
        var view = new ConfigurationsView();
        var vm = (ConfigurationsViewModel)view.DataContext!;
        vm.SelectedConfiguration = vm.Configurations!.Single(c => c.ConfigurationId == env.TemplateId);
        // The view is inserted below the overlay, so the editor panel opened from a row appears
        // above it.
        env.Root.Children.Insert(0, view);

        ActionTemplateMiniPanelControl? row = null;
        await TestSetup.Until(() => (row = view.GetVisualDescendants().OfType<ActionTemplateMiniPanelControl>()
            .FirstOrDefault(r => r.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Tackle"))) != null);
        var window = (Window)TopLevel.GetTopLevel(view)!;
        Point centre = row!.TranslatePoint(new Point(row.Bounds.Width / 2, row.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);

        TextBox? hotkey = null;
        await TestSetup.Until(() => (hotkey = env.Overlay.Children.OfType<ActionTemplateFullPanelControl>().SelectMany(p => p.GetLogicalDescendants())
            .OfType<TextBox>().FirstOrDefault(t => t.MaxLength == 1)) != null);
        hotkey!.Text = "S"; // the editor reads it when TextChanged, posted after the change, runs

        await TestSetup.Until(() => env.Overlay.Children.OfType<MessageBoxDialog>().Any());
        // S already belongs to Shot, so a message box appears and Tackle's hotkey stays empty both
        // in the view model and in the stored template.
        Assert.Equal("", vm.SelectedConfiguration.AllActions.Single(a => a.Name == "Tackle").RecordingHotkey);
        Assert.Equal("", new ActionConfigurationRepository(env.Configs).GetById(env.TemplateId)!.Actions[1].RecordingHotkey);
    }
}

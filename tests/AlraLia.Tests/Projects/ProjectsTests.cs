/*
 * Drives the projects screen headlessly against real files in temporary folders. Each UI test
 * first calls UseFolder to reset the application's shared static services and give it one local
 * repository, saves projects there, and shows a ProjectsView beside an overlay grid that dialogs
 * use. It then selects rows, runs menus and dialogs, and checks the files written back to disk.
 * Navigation is observed through the LogToRemote hook, which records view names into a list. A
 * DispatchProxy replaces the window's storage provider so file and folder pickers return a fixed
 * path.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using FileExplorer;
using Once.VideoAnalyser.DAL;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.Dialogs.NewAnalysisProject;
using Once.VideoAnalyser.UI.Dialogs.ReplaceVideoSource;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Settings;
using Once.VideoAnalyser.UI.Views.Main;
using Once.VideoAnalyser.UI.Views.Projects;
using Once.VideoAnalyser.UI.Windows.Main;
using StorageInterfaces;
using Xunit;

namespace AlraLia.Tests.Projects;

// Behind the licence: the services, stores and windows are made as App and StartApplication make them.
public class ProjectsTests
{
    /// <summary>
    /// Receives only the values logged under "NavigationService.ShowView"; xUnit makes a new class
    /// instance per test, so each test starts with an empty list.
    /// </summary>
    private readonly List<string> shown = new();

    /// <summary>
    /// Overwrites the static state on VideoAnalyserApplication so every test sees the same services
    /// and exactly one repository. Clearing AnalysisRepos before adding keeps index 0 pointing at
    /// the new folder, and the repository returned is the one that index selects.
    /// </summary>
    private AnalysisRepository UseFolder(string dir)
    {
        DatabaseContext.Log = _ => { };
        TestSetup.Start();
        // Tests wait on these names to learn which view opened, for example "Draw" after opening a
        // drawing project.
        VideoAnalyserApplication.LogToRemote = (key, value) => { if (key == "NavigationService.ShowView") shown.Add(value); };
        VideoAnalyserApplication.LoadRemoteRepoFromString = EncryptedStorageLoader.LoadFromString;
        VideoAnalyserApplication.NavigationService = new NavigationService();
        VideoAnalyserApplication.DialogService = new DialogService();
        VideoAnalyserApplication.AnalysisRepos.Clear();
        // The descriptor holds name, kind and folder joined by "<::sep::>"; the first test shows
        // such a string gives a repository named "Local" that stores plain xml.
        VideoAnalyserApplication.AnalysisRepos.Add(EncryptedStorageLoader.LoadFromString($"Local<::sep::>local<::sep::>{dir}")!);
        VideoAnalyserApplication.AnalysisRepoIndex = 0;
        return VideoAnalyserApplication.AnalysisRepo;
    }

    /// <summary>
    /// Every call creates a new unique directory, so tests never see each other's files.
    /// </summary>
    private static string Dir() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Builds a drawing-type analysis with one Attacking action per name, each running from 1 to 3;
    /// Project("Away", "Save", "Foul") has two actions, which later tests count or sort after
    /// reloading.
    /// </summary>
    private static DBVideoAnalysis Project(string title, params string[] actions)
    {
        var va = DBVideoAnalysis.CreateNew();
        va.Title = title;
        va.Type = DBVideoAnalysis.TYPE_DRAW;
        foreach (string a in actions)
            va.VideoActions.Add(new DBVideoAction(DBActionTemplate.CreateNewAction(ActionType.Attacking, a)) { StartTime = 1, EndTime = 3 });
        return va;
    }

    /// <summary>
    /// The view and overlay sit in the same grid cell, and TestSetup.Dialogs receives the window
    /// together with the overlay named "OverlayGrid", where the dialogs found by later lookups
    /// appear.
    /// </summary>
    private static (ProjectsView, Window) Show()
    {
        var view = new ProjectsView();
        var overlay = new Grid { Name = "OverlayGrid" };
        var w = new Window { Width = 1200, Height = 800, Content = new Grid { Children = { view, overlay } } };
        TestSetup.Dialogs(w, overlay);
        w.Show();
        return (view, w);
    }

    /// <summary>
    /// Polls through TestSetup.Until, forcing a layout pass each time so controls added since the
    /// last pass are in the visual tree; returns the first T that matches ok, or any T when ok is
    /// null.
    /// </summary>
    private static async Task<T> Find<T>(Window w, Func<T, bool> ok = null) where T : class
    {
        T found = null;
        await TestSetup.Until(() => { w.UpdateLayout(); return (found = w.GetVisualDescendants().OfType<T>().FirstOrDefault(ok ?? (_ => true))) != null; });
        return found!;
    }

    /// <summary>
    /// Finds a control bound to a FileEntry with the given display name and returns that entry;
    /// setting IsSelected on it is how tests choose projects.
    /// </summary>
    private static async Task<FileEntry> Row(Window w, string title) =>
        (FileEntry)(await Find<Control>(w, c => (c.DataContext as FileEntry)?.DisplayName == title)).DataContext!;

    /// <summary>
    /// Needs no UI: the kind segment decides the storage type, while an unknown kind such as "ftp"
    /// or an empty string yields null.
    /// </summary>
    [Fact]
    public void StoredDescriptorsBecomeTheirRepositories()
    {
        DatabaseContext.Log = _ => { };
        string dir = Dir();
        var local = EncryptedStorageLoader.LoadFromString($"Local<::sep::>local<::sep::>{dir}")!;
        var s3 = EncryptedStorageLoader.LoadFromString("Club<::sep::>s3<::sep::>http://127.0.0.1:9<::sep::>games<::sep::>a<::sep::>k<::sep::>s")!;
        var dav = EncryptedStorageLoader.LoadFromString("Cloud<::sep::>webdav<::sep::>http://127.0.0.1:9<::sep::>/dav<::sep::>u<::sep::>p")!;

        // Local folders keep plain XML, remote stores gzipped XML.
        Assert.Equal(("Local", "xml", $"Local / {dir}"), (local.GetName(), local.Extension, local.GetStorageInfo()));
        Assert.Equal(("Club", "xml.gz", typeof(S3Interface)), (s3.GetName(), s3.Extension, s3.GetStorageInterface().GetType()));
        Assert.Equal(("Cloud", "xml.gz", typeof(WebDAVInterface)), (dav.GetName(), dav.Extension, dav.GetStorageInterface().GetType()));
        Assert.Null(EncryptedStorageLoader.LoadFromString("Old<::sep::>ftp<::sep::>x"));
        Assert.Null(EncryptedStorageLoader.LoadFromString(""));
    }

    [AvaloniaFact]
    public async Task ProjectsViewListsASavedProjectAndOpensIt()
    {
        string dir = Dir();
        var repo = UseFolder(dir);
        Assert.True(await repo.Save(Project("Cup final", "Goal", "Corner"), new StoragePath(["final.xml"])));
        var (view, w) = Show();

        (await Row(w, "Cup final")).IsSelected = true;
        view.OpenButtonCommand();
        // Project() makes TYPE_DRAW analyses, and opening one logs "Draw".
        await TestSetup.Until(() => shown.Contains("Draw"));

        // From now on the store saves the project the view opened back to its file.
        File.Delete(Path.Combine(dir, "final.xml"));
        repo.SaveAll();
        // The file is read back only after SaveNow reports success, so a failed save fails here
        // rather than at loading.
        Assert.True(await repo.SaveNow());
        var back = AnalysisRepository.LoadAnalysisFromLocalFile(Path.Combine(dir, "final.xml"))!;
        Assert.Equal(("Cup final", 2), (back.Title, back.VideoActions.Count));
    }

    /// <summary>
    /// With two rows selected, Open shows the new-analysis dialog instead of a view; the named
    /// result must carry all 1 + 2 actions, compared in sorted order.
    /// </summary>
    [AvaloniaFact]
    public async Task CombiningTwoProjectsGivesOneWithTheActionsOfBoth()
    {
        string dir = Dir();
        var repo = UseFolder(dir);
        await repo.Save(Project("Home", "Goal"), new StoragePath(["home.xml"]));
        await repo.Save(Project("Away", "Save", "Foul"), new StoragePath(["away.xml"]));
        var (view, w) = Show();

        (await Row(w, "Home")).IsSelected = true;
        (await Row(w, "Away")).IsSelected = true;
        view.OpenButtonCommand();
        var vm = (NewAnalysisProjectDialogViewModel)(await Find<NewAnalysisProjectDialog>(w)).DataContext!;
        vm.AnalysisName = "Both";
        vm.CreateAnalysisCommand.Execute(null);
        await TestSetup.Until(() => shown.Contains("Draw"));

        Assert.True(await repo.SaveNow());
        // The test does not know the new file's name, so it loads every xml file and requires
        // exactly one titled "Both".
        var both = Directory.GetFiles(dir, "*.xml").Select(f => AnalysisRepository.LoadAnalysisFromLocalFile(f)!).Single(a => a.Title == "Both");
        Assert.Equal(DBVideoAnalysis.TYPE_COMBINED, both.Type);
        Assert.Equal(["Foul", "Goal", "Save"], both.VideoActions.Select(a => a.ActionName).Order());
    }

    [AvaloniaFact]
    public async Task SearchingAPlayerFindsTheProjectsWhoseActionsNameHim()
    {
        var repo = UseFolder(Dir());
        var derby = Project("Derby", "Goal");
        // Only Derby's action carries the label, and the search text is typed in lower case, so
        // the expected result implies a case-insensitive match.
        derby.VideoActions[0].PlayersAndLabels.Add("Rossi");
        await repo.Save(derby, new StoragePath(["derby.xml"]));
        await repo.Save(Project("Cup", "Goal"), new StoragePath(["cup.xml"]));
        var (_, w) = Show();
        // Waiting for Cup's row makes sure both projects are listed before the filter is applied.
        await Row(w, "Cup");

        (await Find<TextBox>(w, b => b.Watermark == "Search")).Text = "rossi";
        // Passes once the only project names on visible controls are "Derby"; Distinct folds
        // together several controls bound to the same entry.
        await TestSetup.Until(() => w.GetVisualDescendants().OfType<Control>().Where(c => c.IsEffectivelyVisible)
            .Select(c => (c.DataContext as FileEntry)?.DisplayName).OfType<string>().Distinct().SequenceEqual(["Derby"]));
    }

    /// <summary>
    /// Single throws when the label is missing or appears twice; headers here are the untranslated
    /// resource keys.
    /// </summary>
    private static MenuItem Item(IEnumerable<object> items, string label) => items.OfType<MenuItem>().Single(m => (string)m.Header! == label);

    [AvaloniaFact]
    public async Task ReplacingTheSourceVideoWritesTheNewLinkIntoTheProject()
    {
        string dir = Dir();
        var repo = UseFolder(dir);
        var project = Project("Derby", "Goal");
        project.VideoFilePath = "https://127.0.0.1/old.mp4";
        await repo.Save(project, new StoragePath(["derby.xml"]));
        var (_, w) = Show();
        w.DataContext = new object(); // overlay dialogs build in the main window's data context
        var row = await Row(w, "Derby");
        // Uses the first context-menu instruction whose Condition accepts this row and builds its
        // menu for that row.
        var menu = w.GetVisualDescendants().OfType<FileExplorer_>().Single().ContextMenuInstructions.First(m => m.Condition([row])).Execution([row]);
        Item(Item(menu.Items, "ProjectsView_MenuItem_SourceVideo").Items, "ReplaceVideoSource_Title").Command!.Execute(null);

        (await Find<TextBox>(w, b => b.FindAncestorOfType<ReplaceVideoSourceDialog>() != null)).Text = "https://127.0.0.1/new.mp4";
        (await Find<Button>(w, b => b.Content as string == "RenameActionDialog_Button_Ok")).Command!.Execute(null);
        // Reads the file on disk until it holds the new link, so the test passes only after the OK
        // command has saved the project.
        await TestSetup.Until(() => AnalysisRepository.LoadAnalysisFromLocalFile(Path.Combine(dir, "derby.xml"))?.VideoFilePath == "https://127.0.0.1/new.mp4");
    }

    // The test window's file and folder pickers: they pick Target.
    public class Picker : DispatchProxy
    {
        /// <summary>
        /// Static and shared by every proxy instance, so only one picker target exists at a time;
        /// UsePicker sets it.
        /// </summary>
        public static Uri Target;
        /// <summary>
        /// Every interface call lands here and is switched on member name. Picker calls return
        /// further Picker proxies, whose Path getter returns Target, and any other member returns
        /// null.
        /// </summary>
        protected override object Invoke(MethodInfo m, object[] args) => m.Name switch
        {
            "SaveFilePickerAsync" => Task.FromResult(Create<IStorageFile, Picker>()),
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Create<IStorageFolder, Picker>()]),
            "get_Path" => Target,
            _ => null,
        };
    }

    /// <summary>
    /// Writes the proxy into TopLevel's private _storageProvider field by reflection, so the
    /// window's pickers return the proxy instead of opening dialogs.
    /// </summary>
    private static void UsePicker(Window w, string path)
    {
        Picker.Target = new Uri(path);
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(w, DispatchProxy.Create<IStorageProvider, Picker>());
    }

    /// <summary>
    /// The folder holds one project and one non-project text file; only derby.xml may end up in the
    /// archive.
    /// </summary>
    [AvaloniaFact]
    public async Task ZipExportOfALocationHoldsItsProjectFiles()
    {
        string dir = Dir();
        var repo = UseFolder(dir);
        await repo.Save(Project("Derby", "Goal"), new StoragePath(["derby.xml"]));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a project");
        string zip = Path.Combine(Dir(), "derby.zip");
        var (_, w) = Show();
        UsePicker(w, zip);
        await Row(w, "Derby");
        // The storage tab's menu: "export to zip".
        var tab = w.GetVisualDescendants().OfType<Grid>().First(g => g.Tag == repo);
        tab.ContextMenu!.Items.OfType<MenuItem>().Last().Command!.Execute(null);
        // The zip is opened only after the result dialog appears, so the export has finished by
        // then.
        await TestSetup.Until(() => VideoAnalyserApplication.DialogService.IsDialogOpen); // the result message
        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal(["derby.xml"], archive.Entries.Select(e => e.Name));
    }

    [AvaloniaFact]
    public async Task AFolderAddedWithThePlusTabGetsATabAndASlotTheStartReads()
    {
        UseFolder(Dir());
        // A random six-character suffix keeps the name unique across runs, since the slot is
        // looked up by this name in the app settings.
        string name = "Club " + Guid.NewGuid().ToString("N")[..6], folder = Directory.CreateDirectory(Path.Combine(Dir(), name)).FullName;
        var (_, w) = Show();
        UsePicker(w, folder);
        var plus = await Find<Border>(w, b => ToolTip.GetTip(b) as string == "ProjectsView_AddNewStorageInterface_Tooltip");
        // The finally block resets the slot found by name even when an assertion fails, so later
        // runs start without it.
        try
        {
            // Clicks five pixels inside the plus border, translated into window coordinates.
            w.MouseDown(plus.TranslatePoint(new Point(5, 5), w)!.Value, MouseButton.Left);
            await Find<TextBlock>(w, t => t.Text == name);
            Assert.InRange(StorageInterfaceInAppSettingsViewModel.GetFirstByName(name)!.Order, 1, 8);
        }
        finally { StorageInterfaceInAppSettingsViewModel.GetFirstByName(name)?.Set(""); }
    }

    [AvaloniaFact]
    public async Task MainWindowListsTheModulesAndShowViewSwitchesViews()
    {
        UseFolder(Dir());
        var wnd = new WndMain();
        // Both services are initialised with the window before it is shown.
        VideoAnalyserApplication.NavigationService.Init(wnd);
        VideoAnalyserApplication.DialogService.Init(wnd);
        wnd.Show();

        var modules = await Find<ListBox>(wnd, l => l.Name == "lbListDetailPages");
        var list = modules.ItemsSource!.Cast<ModuleViewModel>().ToList();
        // Seven modules are listed, and three of them are available without licence features.
        Assert.Equal(7, list.Count);
        // No licence features: only the modules without a gate are available, and the trainings open first.
        Assert.Equal([ViewType.COACHBOARD_PROJECTS, ViewType.AUTOCAM, ViewType.SETTINGS], list.Where(m => m.IsAvailableInProduct).Select(m => m.Type));
        Assert.Equal(ViewType.COACHBOARD_PROJECTS, ((ModuleViewModel)modules.SelectedItem!).Type);

        VideoAnalyserApplication.NavigationService.ShowView("Projects");
        await Find<ProjectsView>(wnd);
        Assert.Equal("Projects", VideoAnalyserApplication.NavigationService.GetCurrentView());

        // Choosing Vikon without the projects feature opens Vikon and leaves the trainings selected.
        var main = (MainViewModel)modules.DataContext!;
        // Setting VIKON does not change SelectedModule, as the next assertion shows, but opens a
        // separate window, which is closed so it does not outlive the test.
        main.SelectedModule = list.Single(m => m.Type == ViewType.VIKON);
        Assert.Equal(ViewType.COACHBOARD_PROJECTS, main.SelectedModule.Type);
        Assert.IsType<Vikon.WndVikon>(VideoAnalyserApplication.NavigationService.GetCurrentWindow()).Close();
    }
}

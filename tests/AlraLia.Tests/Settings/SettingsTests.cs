/*
 * Headless Avalonia tests that drive the settings screen, its view model and the coach board
 * options dialog, then check what ends up in AppSettings, in files under the log and data folders,
 * and in the training repository. Every test first runs Prepare, either directly or through
 * NewSettings or OpenSettingsView. Prepare loads the program's resources and ReactiveUI through
 * TestSetup.Start and creates the shared action configuration repository only if it is still null.
 * Settings and files are shared program state, so most tests put back what they changed, either in
 * a finally block or at the end.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Once.CoachBoard.DAL.Repositories;
using Once.CoachBoard.Infrastructure.DatabaseModels;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.Dialogs.CoachBoardOptionsDialog;
using Once.VideoAnalyser.UI.Views.Draw;
using Avalonia.Input;
using Avalonia.Interactivity;
using Nornevia.Controls;
using Once.VideoAnalyser.Localization;
using Avalonia.Threading;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Views.Settings;
using Xunit;

namespace AlraLia.Tests.Settings;

public class SettingsTests
{
    // As App and StartApplication prepare them before any view is shown.
    private static void Prepare()
    {
        TestSetup.Start();
        // The ??= creates the repository only on the first call, so every later test reuses that
        // same instance.
        VideoAnalyserApplication.ActionConfigRepo ??= new ActionConfigurationRepository();
    }

    private static SettingsViewModel NewSettings() { Prepare(); return new SettingsViewModel(); }

    private static SettingsView OpenSettingsView()
    {
        Prepare();
        var view = new SettingsView();
        // Showing the view in a window gives it a visual tree and a layout. GetVisualDescendants,
        // TranslatePoint and the headless mouse clicks used below all rely on that.
        new Window { Content = view }.Show();
        return view;
    }

    [AvaloniaFact]
    public void SwappingThePauseAndTagPresetStoresBothKeysAndTheLiveViewReadsThem()
    {
        var vm = NewSettings();
        // Option 1 is the swapped preset. The lookups below show that it stores Space for the tag
        // popup and LeftShift for play and pause.
        vm.SelectedPauseAndRecordKey = vm.PauseAndRecordKeyOptions[1];

        // The live analysis view reads the two bindings back this way.
        var tag = KeyBindingConfiguration.CreateKeyBindingFromText("ShowTagActionPopupCommand_Tag", AppSettings.Get("ShowTagActionPopupCommand_Tag"));
        // Each stored text is parsed back into a key binding in the same way for both commands, so
        // the assertions compare gesture keys rather than raw strings.
        var play = KeyBindingConfiguration.CreateKeyBindingFromText("VideoPlayerTogglePlayCommand_Tag", AppSettings.Get("VideoPlayerTogglePlayCommand_Tag"));
        Assert.Equal(Key.Space, tag.KeyGesture.Key);
        Assert.Equal(Key.LeftShift, play.KeyGesture.Key);

        // A new settings screen finds the stored preset again.
        var reopened = NewSettings();
        // Assert.Same checks that the new view model maps the stored text to the very item in its
        // own option list, not just an equal copy.
        Assert.Same(reopened.PauseAndRecordKeyOptions[1], reopened.SelectedPauseAndRecordKey);
        // Sets option 0 again so later tests start from that preset; this is the test's only
        // cleanup.
        reopened.SelectedPauseAndRecordKey = reopened.PauseAndRecordKeyOptions[0];
    }

    [AvaloniaFact]
    public void ADefaultPlaylistAddedInSettingsIsStored()
    {
        // The six hex characters from a new Guid make the name unique, so an entry left over from
        // an earlier run cannot make the assertion pass.
        string name = "Corners " + Guid.NewGuid().ToString("N")[..6];
        // Only the collection is changed and there is no explicit save call, so the test relies on
        // the add alone writing the setting.
        SettingsViewModel.DefaultPlaylists.Add(name);
        try
        {
            // Reloading reads the setting back from storage, which proves the entry was written
            // and not only kept in memory.
            AppSettings.Load();
            // The stored value joins the playlist names with "<:::>".
            Assert.Contains(name, AppSettings.Get("DefaultPlaylists").Split("<:::>"));
        }
        finally
        {
            SettingsViewModel.DefaultPlaylists.Remove(name);
        }
        // After the removal the stored string no longer holds the name, which shows that removals
        // are written too.
        Assert.DoesNotContain(name, AppSettings.Get("DefaultPlaylists"));
    }

    [AvaloniaFact]
    public void AFieldMappingTerrainAcceptedInSettingsIsThereWhenSettingsReopen()
    {
        // Keeps the raw stored value, even if it is null, so the finally block can put it back.
        string? saved = AppSettings.Get("FieldMappingOptions");
        var view = OpenSettingsView();
        var options = view.GetVisualDescendants().OfType<FieldMappingOptions>().Single();
        // Runs queued UI-thread jobs so the options control is ready before its selector is set.
        Dispatcher.UIThread.RunJobs();
        options.TerrainTypeSelector.SelectedItem = "IceHockey_IIHF";
        // Scrolling the accept button into view and running a layout pass makes TranslatePoint
        // give its current position in the window.
        options.btnAcceptChanges.BringIntoView();
        var window = (Window)TopLevel.GetTopLevel(view)!;
        window.UpdateLayout();
        try
        {
            // Clicks at (25, 12) inside the button, converted to window coordinates, so the press
            // goes through hit testing like a real click.
            window.MouseDown(options.btnAcceptChanges.TranslatePoint(new Point(25, 12), window)!.Value, MouseButton.Left);

            // A second, new settings view has to read the terrain back from storage, because
            // nothing is shared with the first view's controls.
            var reopened = OpenSettingsView().GetVisualDescendants().OfType<FieldMappingOptions>().Single();
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("IceHockey_IIHF", reopened.TerrainTypeSelector.SelectedItem);
        }
        finally { AppSettings.Set("FieldMappingOptions", saved); }
    }

    [AvaloniaFact]
    public void TheLogSectionListsTheLogFiles()
    {
        // The file sits next to the real log so the view lists it. The time stamp
        // 2001-01-02_09-00-00 in its name should appear as "02.01.2001 09:00:00", with day, month,
        // year, then the time.
        string log = Path.Combine(Path.GetDirectoryName(ResourceManager.GetLogPath())!, "log_2001-01-02_09-00-00.txt");
        File.WriteAllText(log, "line");
        try
        {
            Assert.Contains(OpenSettingsView().GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "02.01.2001 09:00:00");
        }
        finally { File.Delete(log); }
    }

    [AvaloniaFact]
    public void TheTutorialSlidesNameNoVideoMissingHere()
    {
        var view = OpenSettingsView();
        SlidesWithVideoWindow? tutorial = null;
        // The class handler records the tutorial window when it opens. Disposing the returned
        // subscription at the end of the method removes the handler.
        using var _ = Window.WindowOpenedEvent.AddClassHandler<SlidesWithVideoWindow>((w, e) => tutorial = w);
        var help = view.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == Labels.GetLabel("SettingsView_ShowTutorial"));
        help.BringIntoView();
        var window = (Window)TopLevel.GetTopLevel(view)!;
        window.UpdateLayout();
        // Clicks the "show tutorial" text. The next line expects the tutorial window to be open as
        // soon as this call returns.
        window.MouseDown(help.TranslatePoint(new Point(5, 5), window)!.Value, MouseButton.Left);
        // The ">" button moves to the next slide. Single fails if there is no such button or more
        // than one.
        var next = tutorial!.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == ">");
        try
        {
            // The tagging and drawing slides: their video area shows no path of a file that is not here.
            for (int i = 0; i < 2; i++)
            {
                // Raising Click directly changes the slide without any layout or hit testing.
                next.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // A rooted path that does not exist on disk would show as the name of a missing
                // video.
                Assert.DoesNotContain(tutorial.GetVisualDescendants().OfType<TextBlock>(), t => Path.IsPathRooted(t.Text) && !File.Exists(t.Text));
            }
        }
        finally { tutorial.Close(); }
    }

    [AvaloniaFact]
    public async Task CloudLimitsStayUnknownWhenTheCloudCannotBeReached()
    {
        var limits = new CloudLimitsViewModel();
        await limits.Load();

        // When the cloud cannot be reached, the size text stays "-" and the byte limit stays
        // long.MaxValue, so no upload is refused for its size.
        Assert.Equal("-", limits.MaximumFileSize);
        Assert.Equal(long.MaxValue, limits.MaxFileBytes);
        // The view still builds all four of its children from the unknown limits.
        Assert.Equal(4, new CloudLimitsView(limits).Children.Count);
    }

    [AvaloniaFact]
    public void OnlyShareLinksYoungerThanTheRetentionAreListed()
    {
        string file = Path.Combine(ResourceManager.GetDataDirectory(), "cloud_share_links.txt");
        string? saved = File.Exists(file) ? File.ReadAllText(file) : null;
        // Builds one line of the links file: a URL whose last part carries the date daysAgo days
        // before today, then a tab, then the clip name.
        string Link(int daysAgo) => $"https://share.example/c_{DateTime.Today.AddDays(-daysAgo):yyyy-MM-dd}_10-00-00\tclip";
        // One link is 2 days old and one is 40 days old; only the first is younger than the 14-day
        // retention.
        File.WriteAllLines(file, new[] { Link(2), Link(40) });
        try
        {
            // The cloud cannot be reached, so the default retention of 14 days applies.
            var row = Assert.Single(OpenSettingsView().GetVisualDescendants().OfType<CloudLinkRow>());
            // The row shows the link shortened to the scheme and host followed by " ...".
            Assert.Contains(row.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "https://share.example ...");
        }
        finally
        {
            // Restores the previous contents, or deletes the file if it did not exist before the
            // test.
            if (saved == null) File.Delete(file); else File.WriteAllText(file, saved);
        }
    }

    [AvaloniaFact]
    public async Task CoachBoardOnAFrameCreatesATrainingNamedAfterTheAnalysis()
    {
        Prepare();
        // Gives the coach board flow a fresh dialog service on a shown overlay window, in case it
        // opens dialogs.
        TestSetup.DialogWindow();
        var draw = new DrawViewModel { Analysis = DBVideoAnalysis.CreateNew() };
        // The unique title lets the test find its own training among any others in the repository.
        draw.Analysis.Title = "Derby " + Guid.NewGuid().ToString("N")[..6];
        var options = new CoachBoardOptionsDialogViewModel(draw);

        options.NewCoachBoardProject();
        // Polls every 25 ms while running UI jobs, for at most 15 s, until the coach board window
        // exists.
        await TestSetup.Until(() => options.WndCoachBoard != null);

        var repository = new TrainingRepository(_ => { });
        DBTraining? training = null;
        // The training is matched by the analysis title plus " - Coach Board". If several match,
        // the last one found is kept.
        await foreach (var t in repository.GetAll())
            if (t.Title == draw.Analysis.Title + " - Coach Board") training = t;
        Assert.NotNull(training);
        options.WndCoachBoard!.Close();
        // Deleting the training and saving keeps test trainings from building up in the shared
        // store.
        repository.Delete(training!);
        await repository.Save(false);
    }
}

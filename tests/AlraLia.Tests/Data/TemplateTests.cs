/*
 * Covers the action-configuration repository. It tests seeding a template from a workbook, keeping
 * that single template on later starts, and saving and reloading an edited copy. It also tests XML
 * export and import, including older and end-tagged files, and deleting templates and adding one
 * back. Text flattens a configuration into one string, so a reload is compared with a single
 * equality. WriteSeed must run before the first repository is created in the seeding test.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using ClosedXML.Excel;
using Once.VideoAnalyser.DAL;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.Enums;
using Xunit;

namespace AlraLia.Tests.Data;

public class TemplateTests
{
    /// <summary>
    /// Joins the id, the name, the category names sorted by key, every action field the edit test
    /// changes, and the players into one pipe-separated string. Sorting the categories keeps the
    /// string independent of dictionary order.
    /// </summary>
    private static string Text(DBActionConfiguration c) =>
        $"{c.Id}|{c.Name}|{string.Join(",", c.CategoryNames.OrderBy(k => k.Key).Select(k => $"{k.Key}={k.Value}"))}|"
        + string.Join(",", c.Actions.Select(a => $"{a.Name}:{a.ActionType}:{a.RecordingType}:{a.RecordingHotkey}:{a.RecordingHotKeyModifier}:{a.Visible}:{a.DefaultStart}:{a.DefaultEnd}:{string.Join("+", a.ExtraLabelsToShow)}"))
        + "|" + string.Join(",", c.PlayersAndLabels.Select(p => p.Id + p.Name));

    // The seed workbook the repository reads for the default sport and language: sheets attack,
    // defence, other (name, recording type, hotkey under a header row) and players.
    private static void WriteSeed()
    {
        // An empty or missing language setting falls back to en-GB for the seed file name.
        string language = AppSettings.Get("CurrentLanguageCode") is { Length: > 0 } l ? l : "en-GB";
        // Writes a seed for the Other sport and one for the default sport setting. OfType drops a
        // null setting, and Distinct avoids writing the same file twice when the default is Other.
        foreach (string sport in new[] { "Other", AppSettings.Get("DefaultSportType") }.OfType<string>().Distinct())
        {
            using var book = new XLWorkbook();
            string[][] rows = [["Shot", "start/stop", "S"], ["Tackle", "", "T"], ["Timeout", "", ""], ["Anna", "", ""]];
            // Zip pairs each sheet with one row. Attack gets Shot with start/stop and hotkey S,
            // Defence gets Tackle with T, Other gets Timeout without a hotkey, and Players gets
            // Anna, each in row 2 under the Name header.
            foreach (var (sheet, row) in new[] { "Attack", "Defence", "Other", "Players" }.Zip(rows))
            {
                IXLWorksheet ws = book.AddWorksheet(sheet);
                ws.Cell(1, 1).Value = "Name";
                for (int c = 0; c < 3; c++) ws.Cell(2, c + 1).Value = row[c];
            }
            string path = Path.Combine(AppContext.BaseDirectory, "UI", "DAL", "Database", sport, $"db.{language}.xlsx");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            book.SaveAs(path);
        }
    }

    [AvaloniaFact] // settings listeners of the views touch their controls
    public void AFirstStartInAnOfferedLanguageSeedsTheShippedTemplate()
    {
        // The previous language is restored in finally, so later tests see the setting unchanged
        // even when an assertion fails.
        string? language = AppSettings.Get("CurrentLanguageCode");
        AppSettings.Set("CurrentLanguageCode", "de-DE");
        try
        {
            // This test writes no seed workbook itself, yet it expects exactly one template
            // holding one action of each category and no players.
            DBActionConfiguration seeded = Assert.Single(new ActionConfigurationRepository(Path.Combine(AnalysisFileTests.Dir(), "configurations")).GetAll());
            Assert.Equal([ActionType.Attacking, ActionType.Defending, ActionType.Other], seeded.Actions.Select(a => a.ActionType));
            Assert.Empty(seeded.PlayersAndLabels);
        }
        finally { AppSettings.Set("CurrentLanguageCode", language); }
    }

    [Fact]
    public void SeedingWritesTheDefaultsOnceAndASavedTemplateReloadsEqual()
    {
        DatabaseContext.Log = Console.WriteLine;
        WriteSeed();
        string dir = Path.Combine(AnalysisFileTests.Dir(), "configurations");

        DBActionConfiguration seeded = Assert.Single(new ActionConfigurationRepository(dir).GetAll());
        // The seed's start/stop text reads back as Continuous, and its empty recording types read
        // back as Singleclick.
        Assert.Equal("Shot:Attacking:Continuous:S,Tackle:Defending:Singleclick:T,Timeout:Other:Singleclick:",
            string.Join(",", seeded.Actions.Select(a => $"{a.Name}:{a.ActionType}:{a.RecordingType}:{a.RecordingHotkey}")));
        Assert.Equal(["Anna"], seeded.PlayersAndLabels.Select(p => p.Name));
        Assert.Equal(3, seeded.CategoryNames.Count);

        // a second start finds the seeded file and seeds nothing more
        var repo = new ActionConfigurationRepository(dir);
        Assert.Equal(seeded.Id, Assert.Single(repo.GetAll()).Id);
        // A single file in the directory shows that the second repository wrote no further seed.
        Assert.Single(Directory.GetFiles(dir));

        var edited = DBActionConfiguration.CreateCopy(seeded);
        edited.Name = "Mine";
        edited.SetCategoryName(ActionType.Defending, "Back four");
        edited.Actions[0].RecordingHotKeyModifier = KeyModifiers.Control | KeyModifiers.Shift;
        edited.Actions[1].ExtraLabelsToShow.AddRange(["Left", "Right"]);
        edited.Actions[2].Visible = false;
        edited.Actions[2].DefaultStart = 7;
        repo.AddOrUpdate(edited);
        repo.Save();

        // A fresh repository reads from disk. Equality with the edited copy therefore shows that
        // the modifier flags, extra labels, visibility, default start and renamed category all
        // persisted.
        DBActionConfiguration reloaded = new ActionConfigurationRepository(dir).GetById(edited.Id)!;
        Assert.Equal(Text(edited), Text(reloaded));

        // The export is written one directory up, so it is not counted among the stored template
        // files.
        string exported = Path.Combine(dir, "..", "export.xml");
        Assert.True(ActionConfigurationRepository.ExportConfiguration(reloaded, exported));
        Assert.Equal(Text(edited), Text(ActionConfigurationRepository.ImportConfiguration(exported)!));

        // an older file without categories gets every category name on import
        File.WriteAllText(exported, "<actionconfiguration dbVersion=\"4.0.0\" id=\"o\" name=\"Old\"><actions><action id=\"1\" name=\"Run\" type=\"Other\" ordinal=\"0\" active=\"True\" /></actions><players /></actionconfiguration>");
        DBActionConfiguration old = ActionConfigurationRepository.ImportConfiguration(exported)!;
        Assert.Equal([ActionType.Attacking, ActionType.Defending, ActionType.Other], old.CategoryNames.Keys.Order());
        Assert.Equal(ActionRecordingType.Singleclick, old.Actions.Single().RecordingType);

        // actions and players written with end tags load as the self-closed ones do
        File.WriteAllText(exported, "<actionconfiguration dbVersion=\"4.0.0\" id=\"o\" name=\"Old\"><actions><action id=\"1\" name=\"Run\" type=\"Other\" ordinal=\"0\" active=\"True\"></action></actions><players><player id=\"p\" name=\"Anna\" active=\"True\"></player></players></actionconfiguration>");
        DBActionConfiguration tagged = ActionConfigurationRepository.ImportConfiguration(exported)!;
        Assert.Equal("Run|Anna", tagged.Actions.Single().Name + "|" + tagged.PlayersAndLabels.Single().Name);

        // deleted templates stay out of the list, and one added again before Save stays on disk
        var again = new ActionConfigurationRepository(dir);
        // ToList copies the list before the loop deletes from it.
        foreach (var c in again.GetAll().ToList()) again.Delete(c);
        Assert.Empty(again.GetAll());
        again.AddOrUpdate(edited);
        again.Save();
        Assert.Equal(Text(edited), Text(new ActionConfigurationRepository(dir).GetById(edited.Id)!));
    }
}

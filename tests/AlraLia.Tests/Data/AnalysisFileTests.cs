/*
 * Checks that video analyses survive the XML repository. Sample builds an analysis with two action
 * types, actions tagged with players and labels, a drawing whose text needs XML escaping, and a
 * playlist holding a copy. Repo opens local-folder storage on a root made by Dir, and Row flattens
 * an action so that lists can be compared as strings. The tests save and reload plain and gzipped
 * files, then open an older-version file that is upgraded, written back and reloaded; ImportTests
 * reuses Dir.
 */
using System.IO.Compression;
using Once.VideoAnalyser.DAL;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.DAL.Upgrade;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using StorageInterfaces;
using Xunit;

namespace AlraLia.Tests.Data;

public class AnalysisFileTests
{
    /// <summary>
    /// Builds an action from a new template of the given type and name, with a remark made from the
    /// name (for example "Goal note") and the given players and labels appended in order.
    /// </summary>
    internal static DBVideoAction Action(ActionType type, string name, double start, double end, bool good, params string[] players)
    {
        var a = new DBVideoAction(DBActionTemplate.CreateNewAction(type, name)) { StartTime = start, EndTime = end, IsGood = good, Remark = name + " note" };
        a.PlayersAndLabels.AddRange(players);
        return a;
    }

    // Two categories, three actions (two tagged with players/labels), a playlist and a drawing.
    internal static DBVideoAnalysis Sample()
    {
        var va = DBVideoAnalysis.CreateNew();
        va.Title = "Final";
        va.Type = DBVideoAnalysis.TYPE_DRAW;
        va.CreationDate = new DateTime(2024, 5, 1, 12, 30, 15, DateTimeKind.Utc);
        va.VideoFilePath = "/videos/final.mp4";
        va.ActionConfigurationId = "cfg-1";
        va.VideoActions.Add(Action(ActionType.Attacking, "Goal", 12.5, 20, true, "Anna", "counter"));
        va.VideoActions.Add(Action(ActionType.Attacking, "Goal", 70, 75.25, false, "Ben"));
        va.VideoActions.Add(Action(ActionType.Defending, "Tackle", 100, 104, false));
        va.VideoActions[0].ExtraLabelsToShow.Add("Wing");
        // The drawing text holds <, & and escaped quotes, which the XML writer must escape and the
        // load must restore exactly.
        va.VideoActions[0].DrawingDocument = "{\"symbols\":[{\"type\":\"Text\",\"data\":{\"Text\":\"<run & \\\"go\\\">\"}}]}";
        var pl = DBActionPlaylist.CreateNew("Highlights");
        va.ActionPlaylists.Add(pl);
        // The playlist gets a copy of the second action rather than the action itself, and its Row
        // must still equal the original's after reload.
        pl.VideoActions.Add(DBVideoAction.CreateCopy(va.VideoActions[1]));
        return va;
    }

    internal static string Dir() => Directory.CreateTempSubdirectory("alralia-data").FullName;

    internal static AnalysisRepository Repo(string root)
    {
        DatabaseContext.Log = Console.WriteLine;
        // The storage string joins name, kind and root with the separator; TryCreate must succeed,
        // and its message callback discards everything.
        Assert.True(Helpers.TryCreate($"Test<::sep::>local<::sep::>{root}", out var storage, _ => { }));
        return new AnalysisRepository("Test", storage!, "xml");
    }

    /// <summary>
    /// Joins every field that the reload must keep with "|", and list fields with ",", so two
    /// actions match only when all of these match.
    /// </summary>
    private static string Row(DBVideoAction a) =>
        $"{a.ActionType}|{a.ActionName}|{a.StartTime}|{a.EndTime}|{a.IsGood}|{a.IsBad}|{a.Remark}|{a.VideoFilepath}|{string.Join(",", a.PlayersAndLabels)}|{string.Join(",", a.ExtraLabelsToShow)}|{a.DrawingDocument}";

    [Theory]
    [InlineData("final.xml")]
    [InlineData("final.xml.gz")]
    public async Task AnalysisSurvivesSaveAndLoad(string name)
    {
        string root = Dir();
        DBVideoAnalysis va = Sample();
        Assert.True(await Repo(root).Save(va, new StoragePath([name])));
        // For a .gz name the bytes on disk must decompress to an XML declaration, which shows that
        // the extension chose compression.
        if (name.EndsWith(".gz")) // really gzipped
            Assert.StartsWith("<?xml", new StreamReader(new GZipStream(File.OpenRead(Path.Combine(root, name)), CompressionMode.Decompress)).ReadToEnd());

        DBVideoAnalysis back = AnalysisRepository.LoadAnalysisFromLocalFile(Path.Combine(root, name))!;

        // The reloaded CreationDate is converted to UTC before comparing, since the source value
        // is UTC.
        Assert.Equal((va.Id, va.DbVersion, va.Title, va.Type, va.VideoFilePath, va.ActionConfigurationId, va.CreationDate),
            (back.Id, back.DbVersion, back.Title, back.Type, back.VideoFilePath, back.ActionConfigurationId, back.CreationDate.ToUniversalTime()));
        Assert.Equal(va.VideoActions.Select(Row), back.VideoActions.Select(Row));
        Assert.Equal("Highlights", Assert.Single(back.ActionPlaylists).PlaylistName);
        Assert.Equal(va.ActionPlaylists[0].VideoActions.Select(Row), back.ActionPlaylists[0].VideoActions.Select(Row));
        // The reloaded playlist must point back to the loaded analysis object.
        Assert.Same(back, back.ActionPlaylists[0].Analysis);
    }

    [Fact]
    public async Task OpeningAnOldFileUpgradesAndWritesIt()
    {
        string root = Dir();
        // a 5.2.2 file: its terrain line still has a distance effect (effect 0) with a timeline track
        string doc = "{\"symbols\":[{\"type\":\"TerrainLine\",\"data\":{\"EffectsData\":[{\"kind\":\"distance\"},{\"kind\":\"glow\"}],"
                     + "\"Timeline\":{\"tracks\":[{\"key\":\"fx:0:x\"},{\"key\":\"fx:1:width\"}]}}}]}";
        // The file is written by hand in the older layout, and SecurityElement.Escape lets the
        // JSON sit inside the drawingdocument element.
        File.WriteAllText(Path.Combine(root, "old.xml"),
            $"""
            <?xml version="1.0" encoding="utf-8"?>
            <analysis dbVersion="5.2.2" id="old-1" title="Old" type="0" creationDate="2021-03-04T05:06:07.123Z" videoFilepath="/v.mp4" actionConfigurationId="c">
              <info />
              <actions>
                <action id="a" actionName="Run" actionType="Other" isBad="False" isFavorite="False" isGood="True" remark="" videoFilepath="/v.mp4" startTime="00:00:01" endTime="00:00:03" fieldMapper="">
                  <players><player name="Anna" /></players><drawingelements />
                  <drawingdocument>{System.Security.SecurityElement.Escape(doc)}</drawingdocument>
                </action>
              </actions>
              <playlists />
            </analysis>
            """);
        var repo = Repo(root);
        DBVideoAnalysis project = AnalysisRepository.LoadAnalysisFromLocalFile(Path.Combine(root, "old.xml"))!;

        // OpenAndSave upgrades the loaded project and writes it back to the same path through the
        // repository; the last argument is an already completed task.
        var result = await ProjectUpgrade.OpenAndSave(project, new StoragePath(["old.xml"]), repo, Task.CompletedTask);

        Assert.Equal(new AnalysisUpgrader.UpgradeResult(true, "5.2.2", "5.2.3", null, false), result.Upgrade);
        Assert.False(result.Stopped);
        DBVideoAnalysis back = AnalysisRepository.LoadAnalysisFromLocalFile(Path.Combine(root, "old.xml"))!;
        Assert.Equal("5.2.3", back.DbVersion);
        // The upgrade drops the distance effect at index 0 together with its "fx:0:x" track, and
        // renumbers "fx:1:width" to "fx:0:width" to follow glow's new index.
        Assert.Equal("{\"symbols\":[{\"type\":\"TerrainLine\",\"data\":{\"EffectsData\":[{\"kind\":\"glow\"}],\"Timeline\":{\"tracks\":[{\"key\":\"fx:0:width\"}]}}}]}",
            back.VideoActions.Single().DrawingDocument);
        Assert.Equal(["Anna"], back.VideoActions.Single().PlayersAndLabels);

        // a file from a newer version is left as it is
        var newer = new DBVideoAnalysis { DbVersion = "9.1.0" };
        // An analysis from a newer version than the current one is not changed, and its DbVersion
        // stays as it was.
        Assert.False(AnalysisUpgrader.Upgrade(newer).Changed);
        Assert.Equal("9.1.0", newer.DbVersion);
    }
}

/*
 * Checks DatabaseContext.ConvertVideoAnalysis on one small file per import format. Each file
 * becomes an analysis whose actions Actions flattens to "name start-end [players]" and compares
 * with the expected text. Unrecognised or malformed files give null.
 */
using Once.VideoAnalyser.DAL;
using Once.VideoAnalyser.Database.db;
using Xunit;

namespace AlraLia.Tests.Data;

public class ImportTests
{
    /// <summary>
    /// Formats with the invariant culture, so 12.5 stays "12.5" under any locale.
    /// </summary>
    private static string Actions(DBVideoAnalysis va) =>
        string.Join("; ", va.VideoActions.Select(a => FormattableString.Invariant($"{a.ActionName} {a.StartTime}-{a.EndTime} [{string.Join(",", a.PlayersAndLabels)}]")));

    [Fact]
    public void EachImportFormatBecomesActions()
    {
        // Sends conversion log messages to the console, so that a failed import shows its reason
        // in the test output.
        DatabaseContext.Log = Console.WriteLine;
        string dir = AnalysisFileTests.Dir();
        string Write(string name, string text) { string p = Path.Combine(dir, name); File.WriteAllText(p, text); return p; }

        // The expected strings show each format's rules. 1:10 reads as 70 s and 01:00:00 as 3600
        // s, and a label text is appended as "Shot / Left foot". A grouped label becomes a player
        // "Player/<name>", and the 0-2700 "period-1" instance gives no action. Millisecond
        // position 1500 and duration 2000 give 1.5-3.5. Overlapping lines with the same event
        // merge (10-15 and 14-18 into 10-18), a line without an event is skipped, and a start of
        // -2 becomes 0.
        var files = new Dictionary<string, string>
        {
            // name, start, end, players (seconds, mm:ss, hh:mm:ss; a quoted player list)
            [Write("plain.csv", "Goal,12.5,1:10,\"Anna, Ben\"\r\nCorner,01:00:00,01:00:05\r\n")] =
                "Goal 12.5-70 [Anna,Ben]; Corner 3600-3605 []",
            [Write("wyscout.xml", "<file><ALL_INSTANCES><instance><ID>1</ID><start>5</start><end>9.5</end><code>Shot</code>"
                                  + "<label><text>Left foot</text></label></instance>"
                                  + "<instance><ID>2</ID><start>20</start><end>22</end><code>Pass</code></instance></ALL_INSTANCES></file>")] =
                "Shot / Left foot 5-9.5 []; Pass 20-22 []",
            [Write("genius.xml", "<file><ALL_INSTANCES><instance><ID>g-1</ID><start>0</start><end>2700</end><code>period-1</code></instance>"
                                 + "<instance><ID>g-2</ID><start>30</start><end>34</end><code>Rebound</code>"
                                 + "<label><group>Player</group><text>Anna</text></label><label><text>Fast</text></label></instance></ALL_INSTANCES></file>")] =
                "Rebound 30-34 [Player/Anna,Fast]",
            [Write("dartfish.csv", "Name;Position;Dauer;Abschnitt;Aktion;Resultat;ColorTag\nServe;1500;2000;1;A;Ace;red\n")] =
                "Serve / Ace 1.5-3.5 []",
            [Write("autocam.jsonl", "{\"event\":\"goal\",\"start_ts\":10,\"end_ts\":15}\n{\"event\":\"goal\",\"start_ts\":14,\"end_ts\":18}\n"
                                    + "{\"camera\":1}\n{\"event\":\"foul\",\"start_ts\":-2,\"end_ts\":1}\n")] =
                "goal 10-18 []; foul 0-1 []",
        };

        foreach (var (path, expected) in files)
            Assert.Equal(expected, Actions(DatabaseContext.ConvertVideoAnalysis(path)!));

        // A .txt file matches no import format and gives null.
        Assert.Null(DatabaseContext.ConvertVideoAnalysis(Write("notes.txt", "nothing to import")));
        // a CSV row with fewer than three fields rejects the whole file
        Assert.Null(DatabaseContext.ConvertVideoAnalysis(Write("short.csv", "Goal,1,2\nCorner,5\n")));
    }
}

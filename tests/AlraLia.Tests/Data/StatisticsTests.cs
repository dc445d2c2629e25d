/*
 * Checks both statistics exports built from the shared sample analysis. One is the Excel workbook,
 * with a totals sheet and one sheet per player or label. The other is the HTML page, whose
 * embedded JSON block lists each action with its category name. Each test reads the output back
 * with the same library or parser a consumer would use, then compares counts and cells.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Infrastructure.Statistics;
using Xunit;

namespace AlraLia.Tests.Data;

public class StatisticsTests
{
    [Fact]
    public void StatisticsWorkbookCountsPerCategoryAndPlayer()
    {
        // The workbook is saved into a memory stream and reopened from it, so the assertions read
        // what a saved file holds rather than the object that built it.
        var stream = new MemoryStream();
        new AnalysisStatistics().Create(AnalysisFileTests.Sample()).SaveAs(stream);
        using var book = new XLWorkbook(stream);

        IXLWorksheet totals = book.Worksheet(1);
        // Row returns the formatted text of cells 1 to 'to' in row r. For example, Row(4, 8)
        // covers the category, the action, the three totals and Anna's three counts in columns 6
        // to 8.
        string[] Row(int r, int to) => Enumerable.Range(1, to).Select(c => totals.Cell(r, c).GetFormattedString()).ToArray();
        // category, action, all, good, bad, then per player (Anna, counter, Ben): all, good, bad
        Assert.Equal([ActionTypeHelper.GetActionTypeLabel(ActionType.Attacking), "Goal", "2", "1", "0", "1", "1", "0", "1", "1", "0", "1", "0", "0"], Row(3, 14));
        Assert.Equal([ActionTypeHelper.GetActionTypeLabel(ActionType.Defending), "Tackle", "1", "0", "0", "0", "0", "0"], Row(4, 8));
        Assert.StartsWith("Anna ", totals.Cell(2, 6).GetString());
        Assert.StartsWith("Ben ", totals.Cell(2, 12).GetString());

        // one sheet per player or label, with the action, its count and its start times
        IXLWorksheet ben = book.Worksheet("Ben");
        Assert.Equal(("Goal", 1, "0:01:10"), (ben.Cell(4, 1).GetString(), ben.Cell(4, 2).GetValue<int>(), ben.Cell(4, 3).GetString()));
        Assert.Equal(5, book.Worksheets.Count);
    }

    [Fact]
    public void HtmlStatisticsCarryEachCategoryWithItsCount()
    {
        var config = DBActionConfiguration.CreateNewActionConfiguration("Cfg");
        config.SetCategoryName(ActionType.Attacking, "Offence");
        config.SetCategoryName(ActionType.Defending, "Defence");

        string html = AnalysisStatisticsHtml.Export(AnalysisFileTests.Sample(), config);

        const string open = "<script type=\"application/json\" id=\"statistics-data\">";
        // The JSON is cut out between the end of the opening script tag and the first closing
        // script tag after it.
        int start = html.IndexOf(open) + open.Length;
        using var data = JsonDocument.Parse(html[start..html.IndexOf("</script>", start)]);
        var counts = data.RootElement.GetProperty("actions").EnumerateArray()
            .GroupBy(a => a.GetProperty("category").GetString()).ToDictionary(g => g.Key!, g => g.Count());
        Assert.Equal(new Dictionary<string, int> { ["Offence"] = 2, ["Defence"] = 1 }, counts);
        Assert.Equal(1, data.RootElement.GetProperty("playlists")[0].GetProperty("actions").GetArrayLength());
        Assert.Contains("Offence", data.RootElement.GetProperty("configurationXml").GetString());
    }
}

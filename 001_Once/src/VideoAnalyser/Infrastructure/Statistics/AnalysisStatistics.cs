/*
 * Turns one video analysis into an Excel workbook of action counts and start times. Create groups
 * the analysis's actions twice: by type and name into _totalCells, and by tagged player into
 * _detailCells. It then fills a totals sheet, a team sheet and one sheet per player from those two
 * lists. The Fill methods read only the fields that Create sets, so Create must run first on each
 * instance, and a later call replaces the earlier results.
 */
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using ClosedXML.Excel;
using System.Collections.Generic;
using System.Linq;

namespace Once.VideoAnalyser.Infrastructure.Statistics;

/// <summary>
/// Holds its aggregates in instance fields between steps, so one instance should not build two
/// workbooks at once.
/// </summary>
public class AnalysisStatistics
{
    /// <summary>
    /// One entry per distinct action name within each action type, in the order attacking,
    /// defending, other.
    /// </summary>
    private List<TotalCell> _totalCells;
    /// <summary>
    /// One entry per distinct player, listing every action that player is tagged on.
    /// </summary>
    private List<DetailCell> _detailCells;

    /// <summary>
    /// Looked up from the analysis in Create; used only to turn category ids into names on the
    /// totals sheet.
    /// </summary>
    private DBActionConfiguration _configuration;

    /// <summary>
    /// TimeSpan custom format with escaped colons, so 3725 seconds prints as 1:02:05.
    /// </summary>
    private const string TimeFormatString = @"h\:mm\:ss";

    public XLWorkbook Create(DBVideoAnalysis analysis)
    {
        _totalCells = new List<TotalCell>();
        _configuration = ActionTypeHelper.FindConfiguration(analysis.ActionConfigurationId);

        var actionNamesInOrder = new List<string>();
        foreach (var action in analysis.VideoActions.Where(vi => vi.ActionType == ActionType.Attacking))
        {
            actionNamesInOrder.Add(action.ActionName);
        }

        // Attacks
        foreach (var grp in analysis.VideoActions.Where(vi => vi.ActionType == ActionType.Attacking).GroupBy(a => a.ActionName))
        {
            // The three loops differ only in type and category id (1, 2, 3); FillTotals passes
            // that id to GetActionCategoryName.
            var aggregatedAction = new TotalCell();
            aggregatedAction.ActionCategoryId = 1;
            aggregatedAction.ActionType = ActionType.Attacking;
            aggregatedAction.ActionName = grp.Key;
            aggregatedAction.ActionCount = grp.Count();
            aggregatedAction.GoodActionCount = grp.Count(a => a.IsGood);
            aggregatedAction.BadActionCount = grp.Count(a => a.IsBad);
            // Keeps the group itself, so FillTeamWorkSheet can list every matching action's start
            // time.
            aggregatedAction.Details = grp;

            _totalCells.Add(aggregatedAction);
        }

        // Defences
        foreach (var grp in analysis.VideoActions.Where(vi => vi.ActionType == ActionType.Defending).GroupBy(a => a.ActionName))
        {
            var aggregatedAction = new TotalCell();
            aggregatedAction.ActionCategoryId = 2;
            aggregatedAction.ActionType = ActionType.Defending;
            aggregatedAction.ActionName = grp.Key;
            aggregatedAction.ActionCount = grp.Count();
            aggregatedAction.GoodActionCount = grp.Count(a => a.IsGood);
            aggregatedAction.BadActionCount = grp.Count(a => a.IsBad);
            aggregatedAction.Details = grp;

            _totalCells.Add(aggregatedAction);
        }

        // Others
        foreach (var grp in analysis.VideoActions.Where(vi => vi.ActionType == ActionType.Other).GroupBy(a => a.ActionName))
        {
            var aggregatedAction = new TotalCell();
            aggregatedAction.ActionCategoryId = 3;
            aggregatedAction.ActionType = ActionType.Other;
            aggregatedAction.ActionName = grp.Key;
            aggregatedAction.ActionCount = grp.Count();
            aggregatedAction.GoodActionCount = grp.Count(a => a.IsGood);
            aggregatedAction.BadActionCount = grp.Count(a => a.IsBad);
            aggregatedAction.Details = grp;

            _totalCells.Add(aggregatedAction);
        }

        // All individual
        _detailCells = new List<DetailCell>();
        // An action tagged with two players lands in both players' lists, so per-player counts can
        // add up to more than the team total. Actions without players are left out here but still
        // counted in _totalCells.
        foreach (var pg in analysis.VideoActions.Where(a => a.PlayersAndLabels.Count > 0).SelectMany(a => a.PlayersAndLabels.Select(p => new { Player = p, Action = a })).GroupBy(pa => pa.Player).ToDictionary(g => g.Key, g => g.Select(pa => pa.Action).ToList()))
        {
            var detailCell = new DetailCell();
            detailCell.ActionList = pg.Value;
            detailCell.ActionCount = pg.Value.Count();
            detailCell.GoodActionCount = pg.Value.Count(a => a.IsGood);
            detailCell.BadActionCount = pg.Value.Count(a => a.IsBad);
            detailCell.Player = pg.Key;

            _detailCells.Add(detailCell);
        }

        var book = new XLWorkbook();
        var worksheet = book.AddWorksheet(Labels.GetLabel("ExportToFile_Label1"));
        var worksheets = book.AddWorksheet(Labels.GetLabel("ExportToFile_Label2"));

        // _detailCells must already be filled here, because the totals sheet needs the player list
        // for its columns.
        FillTotals(worksheet);
        FillTeamWorkSheet(worksheets);

        foreach (var playerName in _detailCells.Select(p => p.Player).Distinct().ToList())
        {
            var name = playerName;
            // The check uses the raw player name, and '_1' is appended only once, before invalid
            // characters are replaced.
            if (book.Worksheets.Contains(playerName))
            {
                name += "_1";
            }
            name = RemoveInvalidCharactersInWorksheetName(name);

            var worksheetPlayer = book.AddWorksheet(name);
            FillPlayerWorkSheet(playerName, worksheetPlayer);
            CenterDataInWorkSheet(worksheetPlayer);
        }

        return book;
    }

    private void FillTotals(IXLWorksheet worksheet)
    {
        // Row 2 holds the headers, row 1 holds only the players label above column 6, and data
        // starts at row 3.
        worksheet.Cell(2, 1).Value = Labels.GetLabel("ExportToFile_Label6");
        worksheet.Cell(2, 2).Value = Labels.GetLabel("ExportToFile_Label3");
        worksheet.Cell(2, 3).Value = Labels.GetLabel("ExportToFile_Label1");
        worksheet.Cell(2, 4).Value = Labels.GetLabel("ExportToFile_Label_TotalGood");
        worksheet.Cell(2, 5).Value = Labels.GetLabel("ExportToFile_Label_TotalBad");

        var playersLabel = AppSettings.Get("PlayersLabel");
        if (string.IsNullOrEmpty(playersLabel))
        {
            playersLabel = Labels.GetLabel("ExportToFile_Label7");
        }

        worksheet.Cell(1, 6).Value = playersLabel;

        var distinctedPlayers = _detailCells.Select(p => p.Player).Distinct().ToList();

        // Each player gets three adjacent columns (total, good, bad) starting at column 6. With
        // two players these are columns 6–8 and 9–11.
        var colIndex = 6;
        foreach (var player in distinctedPlayers)
        {
            worksheet.Cell(2, colIndex++).Value = $"{player} {Labels.GetLabel("ExportToFile_Label1")}";
            worksheet.Cell(2, colIndex++).Value = $"{player} {Labels.GetLabel("ExportToFile_Label_TotalGood")}";
            worksheet.Cell(2, colIndex++).Value = $"{player} {Labels.GetLabel("ExportToFile_Label_TotalBad")}";
        }

        var rowIndex = 3;
        // Distinct keeps the order in which ids first appear, so categories come out in the order
        // they were added in Create.
        foreach (var actionCategoryId in _totalCells.Select(p => p.ActionCategoryId).Distinct().ToList())
        {
            foreach (var action in _totalCells.Where(p => p.ActionCategoryId == actionCategoryId))
            {
                worksheet.Cell(rowIndex, 1).Value = TotalCell.GetActionCategoryName(actionCategoryId, _configuration);
                worksheet.Cell(rowIndex, 2).Value = action.ActionName;
                worksheet.Cell(rowIndex, 3).Value = action.ActionCount;
                worksheet.Cell(rowIndex, 4).Value = action.GoodActionCount;
                worksheet.Cell(rowIndex, 5).Value = action.BadActionCount;

                colIndex = 6;
                foreach (var player in distinctedPlayers)
                {
                    var playerDetails = _detailCells.Where(p => p.Player == player).FirstOrDefault();

                    if (playerDetails != null)
                    {
                        // Counts by ActionName only. A name used under two action types gives the
                        // same player figure on both rows.
                        worksheet.Cell(rowIndex, colIndex).Value = playerDetails.ActionList?.Where(a => a.ActionName == action.ActionName)?.Count();
                    }

                    // Advanced even when no player entry is found, so later players stay in their
                    // own three columns.
                    colIndex += 1;

                    if (playerDetails != null)
                    {
                        worksheet.Cell(rowIndex, colIndex).Value = playerDetails.ActionList?.Where(a => a.ActionName == action.ActionName && a.IsGood)?.Count();
                    }

                    colIndex += 1;

                    if (playerDetails != null)
                    {
                        worksheet.Cell(rowIndex, colIndex).Value = worksheet.Cell(rowIndex, colIndex).Value = playerDetails.ActionList?.Where(a => a.ActionName == action.ActionName && a.IsBad)?.Count();
                    }

                    colIndex += 1;
                }

                rowIndex += 1;
            }
        }

        CenterDataInWorkSheet(worksheet);
    }

    private void CenterDataInWorkSheet(IXLWorksheet worksheet)
    {
        // Sizing runs before alignment; the centering then applies to every column and row of the
        // sheet.
        worksheet.Columns().AdjustToContents();
        worksheet.Rows().AdjustToContents();
        worksheet.Columns().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        worksheet.Rows().Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
    }

    private void FillTeamWorkSheet(IXLWorksheet worksheet)
    {
        // Headers go on row 3 and data starts at row 4; each start time follows the count from
        // column 3 onward.
        worksheet.Cell(3, 1).Value = Labels.GetLabel("ExportToFile_Label3");
        worksheet.Cell(3, 2).Value = Labels.GetLabel("ExportToFile_Label4");
        worksheet.Cell(3, 3).Value = Labels.GetLabel("ExportToFile_Label5");

        var rowIndex = 4;
        foreach (var totalCell in _totalCells)
        {
            worksheet.Cell(rowIndex, 1).Value = totalCell.ActionName;
            worksheet.Cell(rowIndex, 2).Value = totalCell.ActionCount;

            var colIndex = 3;
            foreach (var detailCell in totalCell.Details)
            {
                // StartTime is read as seconds. The hours part drops whole days, so times of 24
                // hours or more wrap.
                var time = System.TimeSpan.FromSeconds(detailCell.StartTime);
                worksheet.Cell(rowIndex, colIndex++).Value = time.ToString(TimeFormatString);
            }

            rowIndex += 1;
        }
    }

    private void FillPlayerWorkSheet(string playerName, IXLWorksheet worksheet)
    {
        worksheet.Cell(1, 1).Value = playerName;

        worksheet.Cell(3, 1).Value = Labels.GetLabel("ExportToFile_Label3");
        worksheet.Cell(3, 2).Value = Labels.GetLabel("ExportToFile_Label4");

        // Player names are distinct in _detailCells, so this yields at most one entry.
        var detailCells = _detailCells.Where(p => p.Player == playerName);

        // Here colIndex selects the row, starting at 4, and rowIndex selects the column, starting
        // at 3. Each action name gets one row: its name, its count, then its start times.
        var colIndex = 4;
        foreach (var detailCell in detailCells)
        {
            foreach (var actionName in detailCell.ActionList.Select(a => a.ActionName).Distinct().ToList())
            {
                worksheet.Cell(colIndex, 1).Value = actionName;
                worksheet.Cell(colIndex, 2).Value = detailCell.ActionList.Where(a => a.ActionName == actionName).Count();

                var details = detailCell.ActionList.Where(a => a.ActionName == actionName);
                // Resets for every action name, so each row's times start again in column 3.
                var rowIndex = 3;
                foreach (var detail in details)
                {
                    var time = System.TimeSpan.FromSeconds(detail.StartTime);
                    worksheet.Cell(colIndex, rowIndex++).Value = time.ToString(TimeFormatString);
                }
                colIndex += 1;
            }
        }
    }

    /// <summary>
    /// Replaces the seven characters Excel rejects in sheet names with '_' and cuts the result to
    /// Excel's 31-character limit. A null or empty name is returned as given.
    /// </summary>
    private string RemoveInvalidCharactersInWorksheetName(string name)
    {
        var ret = name;
        if (!string.IsNullOrEmpty(name))
        {
            char[] invalidChars = { '\\', '/', '?', '*', '[', ']', ':' };

            foreach (var character in invalidChars)
            {
                name = name.Replace(character, '_');
            }

            // Truncation runs after replacement, so the cut never leaves a forbidden character
            // behind.
            if (name.Length > 31)
            {
                name = name.Substring(0, 31);
            }

            ret = name;
        }

        return ret;
    }
}

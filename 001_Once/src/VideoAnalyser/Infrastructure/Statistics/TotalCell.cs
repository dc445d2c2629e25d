/*
 * Plain data holder for one action category's totals and the video actions behind them, plus a
 * static lookup of a category's display label.
 */
using System.Collections.Generic;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;

namespace Once.VideoAnalyser.Infrastructure.Statistics
{
    public class TotalCell
    {
        public int ActionCategoryId;

        public ActionType ActionType;

        public string ActionName;

        public int ActionCount;

        public int GoodActionCount;

        public int BadActionCount;

        public IEnumerable<DBVideoAction> Details;

        /// <summary>
        /// Delegates entirely to ActionTypeHelper, so the label comes from there; the configuration
        /// argument may be omitted and is then passed on as null.
        /// </summary>
        public static string GetActionCategoryName(int categoryId, DBActionConfiguration configuration = null)
        {
            return ActionTypeHelper.GetActionTypeLabelForProjectStatistic(categoryId, configuration);
        }
    }
}

/*
 * Plain data holder for one action and player pair: the counts and the video actions behind them,
 * with nothing keeping them consistent.
 */
using System.Collections.Generic;
using Once.VideoAnalyser.Database.db;

namespace Once.VideoAnalyser.Infrastructure.Statistics
{
    public class DetailCell
    {
        public string Action;

        public string Player;

        public int ActionCount;

        public int GoodActionCount;

        public int BadActionCount;

        public IEnumerable<DBVideoAction> ActionList;
    }
}

/*
 * Models one video analysis: identity and version fields, a default video path, its own action
 * list and a list of playlists that hold further actions. The constructor subscribes to both
 * collections. Every action added to VideoActions gets a new Id, a back-reference, an end-time
 * fallback and the default path, and every added playlist gets a back-reference. Changing
 * VideoFilePath cascades to actions that still follow the old default. RelinkVideoFilePath also
 * redirects actions whose source fails a check the caller supplies. GetActionNumber ranks an
 * action among own-list actions of the same type and name.
 */
namespace Once.VideoAnalyser.Database.db;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;
using Once.VideoAnalyser.Infrastructure.Enums;

public class DBVideoAnalysis
{
    /// <summary>
    /// CreateNew writes this into DbVersion, so the analyses built by the importers in this folder
    /// carry this version.
    /// </summary>
    public const string NEW_ANALYSIS_DB_VERSION = "5.2.3";

    // Values of Type: an analysis (live-analysis view), a draw project and a project combined from
    // several videos (both in the draw view).
    public const int TYPE_LIVE = 0;
    public const int TYPE_DRAW = 1;
    public const int TYPE_COMBINED = 2;

    public static class VaType
    {
        // An analysis recorded from a live source; it opens in the live-analysis view.
        public const int LiveAnalysis = 3;
    }

    public string Id { get; set; }
    public string DbVersion { get; set; }
    public string Title { get; set; }
    public DateTime CreationDate { get; set; }
    public int Type { get; set; }
    public string FilePath { get; set; }
    
    /// <summary>
    /// Starts as an empty string, so the getter returns "" rather than null until a value is set.
    /// </summary>
    private string videoFilePath = string.Empty;

    // Relink the analysis's own video plus every action whose source file is empty or equals the
    // previous default path. Actions pointing at a different file are never touched.
    // New code should prefer RelinkVideoFilePath.
    public string VideoFilePath
    {
        get => videoFilePath;
        set
        {
            // Only non-empty values are trimmed, so null is stored as null, while " clip.mp4 " is
            // stored as "clip.mp4".
            if (!string.IsNullOrEmpty(value))
            {
                value = value.Trim();
            }

            // The old value must be captured before it is overwritten, because the loops below use
            // it to recognise actions that still point at the previous default.
            var previousVideoFilePath = videoFilePath;
            videoFilePath = value;

            // When the collection is null, the lifted comparison i < null is false and the loop
            // does nothing; the playlist loop below follows the same rule.
            for (var i = 0; i < VideoActions?.Count; i++)
            {
                var actionFile = VideoActions.ElementAt(i);
                if (string.IsNullOrEmpty(actionFile.VideoFilepath) ||
                    string.Equals(actionFile.VideoFilepath, previousVideoFilePath, StringComparison.Ordinal))
                {
                    // Example: the old default is "a.mp4" and the new one is "b.mp4". Actions on
                    // "a.mp4" or with no path move to "b.mp4", while an action on "c.mp4" stays.
                    // The match is ordinal, so "A.mp4" would not be moved.
                    actionFile.VideoFilepath = value;
                }
            }
            for (var i = 0; i < ActionPlaylists?.Count; i++)
            {
                // Each playlist's actions get the same test as the own actions, so playlists stay
                // in step with the default path.
                for (var j = 0; j < ActionPlaylists.ElementAt(i).VideoActions.Count(); j++)
                {
                    var actionFile = ActionPlaylists.ElementAt(i).VideoActions.ElementAt(j);

                    if (string.IsNullOrEmpty(actionFile.VideoFilepath) ||
                        string.Equals(actionFile.VideoFilepath, previousVideoFilePath, StringComparison.Ordinal))
                    {
                        actionFile.VideoFilepath = value;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Assigning through the property first runs the cascade above. The extra pass runs only when
    /// the new path is non-empty and the predicate accepts it, so an unavailable new path never
    /// overwrites other sources. In that pass, every action in the own list or any playlist is
    /// pointed at the new path if its source differs from the new path and isSourceAvailable
    /// rejects it; sources that pass the check are kept.
    /// </summary>
    public void RelinkVideoFilePath(string value, Func<string, bool> isSourceAvailable)
    {
        VideoFilePath = value;
        if (string.IsNullOrEmpty(videoFilePath) || !isSourceAvailable(videoFilePath))
        {
            return;
        }

        // Caches the predicate's answer per distinct path, so each path is checked at most once
        // however many actions share it.
        var validityCache = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var actionFile in VideoActions.Concat(ActionPlaylists.SelectMany(p => p.VideoActions)))
        {
            // A null path is read as "" so that it can serve as a dictionary key.
            var source = actionFile.VideoFilepath ?? string.Empty;
            if (string.Equals(source, videoFilePath, StringComparison.Ordinal))
            {
                continue;
            }

            if (!validityCache.TryGetValue(source, out var valid))
            {
                validityCache[source] = valid = isSourceAvailable(source);
            }

            if (!valid)
            {
                actionFile.VideoFilepath = videoFilePath;
            }
        }
    }

    /// <summary>
    /// Nothing in the class reassigns this field, so the instance the constructor subscribes to is
    /// the one callers always reach; the same holds for the playlist field below.
    /// </summary>
    private ObservableCollection<DBVideoAction> videoActions = new();
    public ObservableCollection<DBVideoAction> VideoActions
    {
        get => videoActions;
    }

    private ObservableCollection<DBActionPlaylist> actionPlaylists = new();
    public ObservableCollection<DBActionPlaylist> ActionPlaylists
    {
        get => actionPlaylists;
    }

    public string ActionConfigurationId { get; set; }

    /// <summary>The own actions, then the actions of every playlist.</summary>
    public IEnumerable<DBVideoAction> AllActions()
    {
        return VideoActions.Concat(ActionPlaylists.SelectMany(p => p.VideoActions));
    }
    
    
    /// <summary>
    /// The handlers are attached here, before any item can be added. Only Add notifications are
    /// acted on; removing an item leaves its back-reference unchanged.
    /// </summary>
    public DBVideoAnalysis()
    {
        videoActions.CollectionChanged += OnVideoActionsCollectionChanged;
        actionPlaylists.CollectionChanged += ActionPlaylists_CollectionChanged;
    }

    private void ActionPlaylists_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if(e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
        {
            foreach (var item in e.NewItems)
            {
                var actionPlaylist = item as DBActionPlaylist;
                if (actionPlaylist != null)
                {
                    // Lets a playlist reach its owning analysis.
                    actionPlaylist.Analysis = this;
                }
            }
        }
    }

    private void OnVideoActionsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
        {
            foreach (var item in e.NewItems)
            {
                // Any Id the action already carried is replaced, so adding the same action object
                // again gives it yet another Id.
                var videoAction = item as DBVideoAction;
                if (videoAction != null)
                {
                    // Assign a unique identifier
                    videoAction.Id = Guid.NewGuid().ToString();
                    videoAction.Analysis = this;
                    // fix for endTime, use startTime if endTime is not defined
                    if (videoAction.EndTime == 0)
                    {
                        videoAction.EndTime = videoAction.StartTime;
                    }
                    // use analysis filepath if action does not contain a filepath
                    if (String.IsNullOrEmpty(videoAction.VideoFilepath))
                    {
                        videoAction.VideoFilepath = VideoFilePath;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the 1-based rank of the action among own actions with the same ActionType and
    /// ActionName. They are ordered by the file's first appearance in the list, then by StartTime,
    /// then by list position. Playlist actions are not counted, and 0 is returned when the action
    /// cannot be located.
    /// </summary>
    public int GetActionNumber(DBVideoAction action)
    {
        // If the instance is not in the list, the loop finds it by equal type, name, path, start
        // and end instead; a second such match makes it ambiguous and yields 0.
        var actionIndex = videoActions.IndexOf(action);
        if (actionIndex < 0)
        {
            for (var currentActionIndex = 0; currentActionIndex < videoActions.Count; currentActionIndex++)
            {
                var currentAction = videoActions[currentActionIndex];
                if (currentAction.ActionType == action.ActionType &&
                    currentAction.ActionName == action.ActionName &&
                    currentAction.VideoFilepath == action.VideoFilepath &&
                    currentAction.StartTime == action.StartTime &&
                    currentAction.EndTime == action.EndTime)
                {
                    if (actionIndex >= 0)
                    {
                        return 0;
                    }

                    actionIndex = currentActionIndex;
                }
            }
        }

        if (actionIndex < 0)
        {
            return 0;
        }

        var actionToNumber = videoActions[actionIndex];

        // fileOrder is calculated from the list
        var fileOrder = videoActions.Select(a => a.VideoFilepath).Distinct().ToList();
        int selectedIndex = fileOrder.IndexOf(actionToNumber.VideoFilepath);
        var actionNumber = 1;
        for (var currentActionIndex = 0; currentActionIndex < videoActions.Count; currentActionIndex++)
        {
            var leftactionitem = videoActions[currentActionIndex];
            if (currentActionIndex == actionIndex || leftactionitem.ActionType != actionToNumber.ActionType || leftactionitem.ActionName != actionToNumber.ActionName)
                continue;

            var leftFileIndex = fileOrder.IndexOf(leftactionitem.VideoFilepath);
            // Example with three actions of one type and name: index 0 is on B at start 5, index 1
            // on A at start 10, index 2 on A at start 3, so fileOrder is [B, A]. For index 1,
            // index 0 counts (earlier file) and index 2 counts (same file, earlier start), giving
            // 3. Equal starts fall back to list order.
            if (leftFileIndex < selectedIndex ||
                (leftFileIndex == selectedIndex && (leftactionitem.StartTime < actionToNumber.StartTime ||
                                                    (leftactionitem.StartTime == actionToNumber.StartTime && currentActionIndex < actionIndex))))
            {
                actionNumber++;
            }
        }

        return actionNumber;
    }

    public static DBVideoAnalysis CreateNew()
    {
        // The Id uses the hyphenated "D" format, the same as CreateNewId. Other fields keep their
        // defaults, so Type is 0 (TYPE_LIVE) and the video path is empty.
        return new DBVideoAnalysis
        {
            DbVersion = NEW_ANALYSIS_DB_VERSION,
            Id = Guid.NewGuid().ToString("D")
        };
    }

    public static string CreateNewId()
    {
        return Guid.NewGuid().ToString("D");
    }
}

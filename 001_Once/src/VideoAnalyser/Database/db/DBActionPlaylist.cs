using System;
using System.Collections.Specialized;
using System.Collections.ObjectModel;


namespace Once.VideoAnalyser.Database.db
{
    /// <summary>
    /// a video playlist
    /// to view actions at once
    /// </summary>
    public class DBActionPlaylist
    {
        public string Id { get; set; }

        // Owner Video Analysis
        public DBVideoAnalysis Analysis { get; set; }

        public string PlaylistName { get; set; }

        public ObservableCollection<DBVideoAction> VideoActions { get; private set; } = new ObservableCollection<DBVideoAction>();

        /// <summary>
        /// The handler is attached once here. VideoActions has a private setter, so it stays on the
        /// same collection.
        /// </summary>
        public DBActionPlaylist()
        {
            VideoActions.CollectionChanged += OnVideoActionsCollectionChanged;
        }

        /// <summary>
        /// Only Add is handled. Remove, Replace and Reset leave the affected actions unchanged,
        /// including their Playlist reference.
        /// </summary>
        private void OnVideoActionsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Add)
                return;

            foreach (var newItem in e.NewItems)
            {
                // Adding always overwrites the action's Id and Playlist, so an action added to a
                // second playlist is reassigned to it. Example: StartTime 12.5 with EndTime 0
                // becomes the point 12.5 to 12.5.
                if (newItem is DBVideoAction action)
                {
                    // Wichtig: Die ID muss beim Hinzufügen zur Liste garantiert werden:
                    action.Id = Guid.NewGuid().ToString();
                    action.Playlist = this;

                    // Wenn kein Ende gesetzt wurde (z. B. bei "Spielstarts"), als Punkt behandeln:
                    if (action.EndTime == 0)
                        action.EndTime = action.StartTime;

                    // Wenn die Aktion noch keinen spezifischen Pfad hat, vom Eltern-Objekt erben:
                    if (string.IsNullOrEmpty(action.VideoFilepath) && this.Analysis != null)
                        action.VideoFilepath = this.Analysis.VideoFilePath;
                }
            }
        }

        /// <summary>
        /// factory method to create a new playlist
        /// </summary>
        /// <param name="title">playlist title</param>
        /// <returns>an empty playlist</returns>
        public static DBActionPlaylist CreateNew(string title)
        {
                // Analysis stays null here, so actions added before it is set never inherit the
                // analysis video path.
                return new DBActionPlaylist { Id = Guid.NewGuid().ToString("D"), 
                                              PlaylistName = title };
        }

        /// <summary>
        /// factory method to create a (deep) copy of an existing playlist
        /// </summary>
        /// <param name="original">the original playlist</param>
        /// <returns>the copy</returns>
        public static DBActionPlaylist CreateCopy(DBActionPlaylist original,
                                      bool copyDrawings = true)
        {
            // Analysis is set in the initializer before any action is added, so the handler can
            // use it for copied actions that have no VideoFilepath.
            var copy = new DBActionPlaylist {PlaylistName = original.PlaylistName,
                                             Id = Guid.NewGuid().ToString("D"), // need a new id, due tot changes of source will changed both (copy source have the ame id like source)
                                             Analysis = original.Analysis};         

            foreach (var action in original.VideoActions)
            {
                // The handler gives each copied action a new Id and points its Playlist at the
                // copy, not the original.
                var actionCopy = DBVideoAction.CreateCopy(action, copyDrawings);
                copy.VideoActions.Add(actionCopy);
            }

            return copy;
        }
    }
}

using System;
using System.Linq;

using System.Collections.Generic;

using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Common;

using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.Infrastructure;

namespace Once.VideoAnalyser.Database.db
{
    /// <summary>
    /// Represents an action of a video analysis including some categorizing 
    /// informations like whether an action was a goal or some good player action,
    /// bad action, etc.. further information like a comment can be added too.
    /// </summary>
    public class DBVideoAction
    {
        public string Id { get; set; }

        // Owner Video Analysis
        public DBVideoAnalysis Analysis { get; set; }

        public DBActionPlaylist Playlist { get; set; }

        // absolute filepath from video in video analysis (maybe cut from original video)
        public string VideoFilepath { get; set; }

        public ActionType ActionType { get; set; }

        public string ActionTypeLabel
        {
            // The configuration id comes from the action's own Analysis, else its playlist's
            // Analysis. If neither is set, it is null.
            get => ActionTypeHelper.GetActionTypeLabel(
                       ActionType,
                       (Analysis ?? Playlist?.Analysis)?.ActionConfigurationId);
        }

        public string ActionName { get; set; } // only a string, can be changed anytime

        public string Remark { get; set; }

        public bool IsBad { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsGood { get; set; }

        public double StartTime { get; set; }

        public double EndTime { get; set; }

        public string LabelsToShowAsString
        {
            get
            {
                // Entries are joined with ", ". An empty list gives an empty string.
                if (PlayersAndLabels != null && PlayersAndLabels.Count() > 0)
                {
                    return string.Join(", ", PlayersAndLabels);
                }
                else return string.Empty;
            }
        }

        public readonly List<string> ExtraLabelsToShow = new List<string>();

        private readonly List<string> players = new List<string>();
        public List<string> PlayersAndLabels => players;

        // a serialised collection of drawings
        private List<DBDrawingElement> drawingElements = new List<DBDrawingElement>();

        // a list of serialized drawings
        public string DrawingDocument { get; set; }

        public List<DBDrawingElement> DrawingElements => drawingElements;

        /// <summary>
        /// field mapper to be used on this action, if empty, use the current setting of the database
        /// </summary>
        public FieldMapper FieldMapper { get; private set; } = LoadFieldMapperFromDatabase();

        /// <summary>
        /// Loads a field mapping from the database.
        /// </summary>
        /// <returns>A FieldMapper object or null if the field mapping is invalid or not found.</returns>
        private static FieldMapper LoadFieldMapperFromDatabase()
        {
            // Runs for every new action, because it initialises FieldMapper. Without a stored
            // setting, a Football field of 105 by 68 is used. "R" formatting keeps the float
            // values exact.
            string fieldmapper = AppSettings.Get("FieldMappingOptions");
            if (fieldmapper == null)
            {
                fieldmapper = $"Football ;;fm;; {105f.ToString("R")} ;;fm;; {68f.ToString("R")}";
            }            
            // Deserialize can return null, as LoadFieldMapper checks, so FieldMapper may be null.
            return AI.FieldMapper.Deserialize(fieldmapper);
        }

        /// <summary>
        /// When def cannot be deserialised, this returns false and keeps the current mapper.
        /// </summary>
        public bool LoadFieldMapper(string def)
        {
            FieldMapper? loadedFieldMapper =  AI.FieldMapper.Deserialize(def);
            if (loadedFieldMapper is null)
            {
                return false;
            } else {
                FieldMapper = loadedFieldMapper;
                return true;
            }
        }

        // Overlay-Logik: Steuert, ob und welche Informationen in den Video-Overlay eingeblendet werden
        public bool IncludeCategoryName { get => includeCategoryName; set { includeCategoryName = value; } }
        public bool IncludeActionName { get => includeActionName; set { includeActionName = value; } }
        public bool IncludeActionNumber { get => includeActionNumber; set { includeActionNumber = value; } }
        public int ActionNumber { get; private set; } = 0;

        /// <summary>
        /// ActionNumber changes only here, so it must be refreshed after the analysis order
        /// changes. It uses the own Analysis first, then the playlist's, and falls back to 0.
        /// </summary>
        public void RefreshActionNumber()
        {
            ActionNumber = Analysis?.GetActionNumber(this) ?? Playlist?.Analysis?.GetActionNumber(this) ?? 0;
        }

        public bool IncludeNotes { get => includeNotes; set { includeNotes = value; } }

        public bool IncludeLabels { get => includeLabels; set { includeLabels = value; } }

        // helper-Property: zeigt an, ob ein Overlay aktiv ist
        public bool IncludeOverlayInExport
        {
            get
            {
                // Notes count only with a non-empty Remark. Labels count only when the joined
                // PlayersAndLabels text is non-empty. Category name, action name and number count
                // whenever their flags are set.
                return (this.IncludeActionName ||
                        this.IncludeActionNumber ||
                       (this.IncludeNotes && !string.IsNullOrEmpty(this.Remark)) ||
                        this.IncludeCategoryName ||
                       (this.IncludeLabels && this.ExtraLabelsToShow != null && !string.IsNullOrEmpty(this.LabelsToShowAsString)));
            }
        }

        private bool includeCategoryName = false;
        private bool includeActionName = false;
        private bool includeActionNumber = false;
        private bool includeNotes = false;
        private bool includeLabels = false;

        /**
         * Deaktiviert alle Overlay-Flags.
         */
        public void ResetOverlaySettings()
        {
            this.IncludeCategoryName = false;
            this.IncludeActionName = false;
            this.IncludeActionNumber = false;
            this.IncludeNotes = false;
            this.IncludeLabels = false;
        }

        /// <summary>
        /// includeActionNumber defaults to false, so callers that omit it switch numbering off.
        /// </summary>
        public void SetOverlaySettings(bool includeCategoryName, bool includeActionName, bool includeNotes, bool includeLabels, bool includeActionNumber = false)
        {
            this.IncludeCategoryName = includeCategoryName;
            this.IncludeActionName = includeActionName;
            this.IncludeActionNumber = includeActionNumber;
            this.IncludeNotes = includeNotes;
            this.IncludeLabels = includeLabels;
        }

        public DBVideoAction() { }

        /// <summary>
        /// Only the template's Name and ActionType are taken. Times, labels and Id stay unset.
        /// </summary>
        public DBVideoAction(DBActionTemplate action)
        {
            this.ActionName = action.Name;
            this.ActionType = action.ActionType;
        }

        /// <summary>
        /// factory method to create a (deep) copy of an existing action.
        /// </summary>
        /// <param name="original">the original</param>
        /// <param name="copyDrawings">true, to copy the drawings as well</param>
        /// <param name="renameAction">true, to append a copy suffix to the action name</param>
        /// <returns></returns>
        public static DBVideoAction CreateCopy(DBVideoAction original, bool copyDrawings = true, bool renameAction = false)
        {
            // Id, Analysis, Playlist, overlay flags, ExtraLabelsToShow and ActionNumber are not
            // copied. Id and Playlist are set when the copy is added to a playlist.
            var copy = new DBVideoAction();
            if (renameAction)
            {
                copy.ActionName = original.ActionName + "_copy";
            }
            else
            {
                copy.ActionName = original.ActionName;
            }
            copy.ActionType = original.ActionType;
            copy.StartTime = original.StartTime;
            copy.EndTime = original.EndTime;
            copy.IsBad = original.IsBad;
            copy.IsGood = original.IsGood;
            copy.IsFavorite = original.IsFavorite;
            copy.Remark = original.Remark;

            if (copyDrawings)
            {
                foreach (var element in original.DrawingElements)
                {
                    // Each cloned element gets a new Id but shares its property values with the
                    // original element.
                    copy.DrawingElements.Add(element.Clone() as DBDrawingElement);
                }
                // DrawingDocument travels only together with the drawings.
                copy.DrawingDocument = original.DrawingDocument;
            }
            copy.VideoFilepath = original.VideoFilepath;

            // no need to deep copy, is a list of string, strings are immutable
            foreach (var pplString in original.PlayersAndLabels)
            {
                copy.PlayersAndLabels.Add(pplString);
            }

            if (original.FieldMapper != null)
            {
                // The copy already holds a mapper from the settings. A serialise and deserialise
                // round trip replaces it with a separate instance. If that fails, the
                // settings-based mapper stays.
                copy.LoadFieldMapper(original.FieldMapper.Serialize());
            }
            return copy;
        }

        public const string OVERLAY_DBDRAWINGELEMENT_NAME = "ExportOverlay";
    }
}

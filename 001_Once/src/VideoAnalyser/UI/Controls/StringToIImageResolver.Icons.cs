/*
 * Builds the icon lookup table. Twenty shape constants hold SVG-style path data on the 24x24 grid,
 * and the static constructor binds every key to one of them, so many keys share one shape. A new
 * icon needs only a key line, or a new constant when no shape fits. In the path syntax M moves, L,
 * H and V draw lines, A draws an arc and Z closes the figure.
 */
using System.Collections.Generic;

namespace Once.VideoAnalyser.UI.Controls
{
    /// <summary>
    /// The vector icons: each key maps to path data on a 24x24 grid. Keys are used as "Key" or
    /// "Key|ColorResource".
    /// </summary>
    public static partial class StringToIImageResolver
    {
        /// <summary>
        /// A triangle pointing right, with corners (7,4) and (7,20) and its tip at (20,12).
        /// </summary>
        private const string Play = "M7,4 L20,12 L7,20 Z";
        /// <summary>
        /// Two 4-wide bars, at x 6 to 10 and x 14 to 18, both running from y 4 to 20.
        /// </summary>
        private const string Pause = "M6,4 H10 V20 H6 Z M14,4 H18 V20 H14 Z";
        /// <summary>
        /// A plus of two 4-thick arms, x 10 to 14 and y 10 to 14, each spanning 4 to 20; Minus is
        /// its horizontal arm alone.
        /// </summary>
        private const string Plus = "M10,4 H14 V10 H20 V14 H14 V20 H10 V14 H4 V10 H10 Z";
        private const string Minus = "M4,10 H20 V14 H4 Z";
        /// <summary>
        /// An X of twelve corners: two diagonal strokes crossing at (12,12), with each end cut
        /// square, e.g. the top-left end runs from (5,7) to (7,5).
        /// </summary>
        private const string Cross = "M5,7 L7,5 L12,10 L17,5 L19,7 L14,12 L19,17 L17,19 L12,14 L7,19 L5,17 L10,12 Z";
        private const string Check = "M4,12 L6,10 L10,14 L18,6 L20,8 L10,18 Z";
        /// <summary>
        /// A V with its apex at (12,15) and arms 2 units wide; ChevronRight is the same shape
        /// turned to point at (19,12).
        /// </summary>
        private const string ChevronDown = "M5,8 L7,6 L12,11 L17,6 L19,8 L12,15 Z";
        private const string ChevronRight = "M8,5 L10,3 L19,12 L10,21 L8,19 L15,12 Z";
        /// <summary>
        /// Two copies of the down chevron, the second shifted 9 units lower; the right-pointing
        /// pair below shifts its copy 7 units along x.
        /// </summary>
        private const string ChevronDoubleDown = "M5,4 L7,2 L12,7 L17,2 L19,4 L12,11 Z M5,13 L7,11 L12,16 L17,11 L19,13 L12,20 Z";
        private const string ChevronDoubleRight = "M4,5 L6,3 L13,10 L6,17 L4,15 L9,10 Z M11,5 L13,3 L20,10 L13,17 L11,15 L16,10 Z";
        private const string TriangleDown = "M6,9 H18 L12,16 Z";
        private const string TriangleRight = "M9,6 V18 L16,12 Z";
        private const string TriangleLeft = "M15,6 V18 L8,12 Z";
        /// <summary>
        /// A shaft 2 units high (y 11 to 13) with a head tipped at (20,12); ArrowLeft mirrors it
        /// about x = 12, so its tip is at (4,12).
        /// </summary>
        private const string ArrowRight = "M4,11 H16 L12,7 L13.5,5.5 L20,12 L13.5,18.5 L12,17 L16,13 H4 Z";
        private const string ArrowLeft = "M20,11 H8 L12,7 L10.5,5.5 L4,12 L10.5,18.5 L12,17 L8,13 H20 Z";
        /// <summary>
        /// A solid folder whose tab slopes from (9,5) down to (11,7) before the body runs out to x
        /// 22 and down to y 19.
        /// </summary>
        private const string Folder = "M2,5 H9 L11,7 H22 V19 H2 Z";
        private const string Bars = "M4,6 H20 V8 H4 Z M4,11 H20 V13 H4 Z M4,16 H20 V18 H4 Z";
        /// <summary>
        /// Three dots of radius 2, centred at x 6, 12 and 18 on y 12, each drawn as two half-circle
        /// arcs.
        /// </summary>
        private const string Dots = "M4,12 A2,2 0 1 1 8,12 A2,2 0 1 1 4,12 Z M10,12 A2,2 0 1 1 14,12 A2,2 0 1 1 10,12 Z M16,12 A2,2 0 1 1 20,12 A2,2 0 1 1 16,12 Z";
        /// <summary>
        /// A circle of radius 10 about (12,12), drawn as two half arcs from (2,12) to (22,12) and
        /// back, because one arc cannot end on its own start point.
        /// </summary>
        private const string Circle = "M2,12 A10,10 0 1 1 22,12 A10,10 0 1 1 2,12 Z";
        /// <summary>
        /// A square from (4,4) to (20,20), leaving a 4-unit margin on every side.
        /// </summary>
        private const string Square = "M4,4 H20 V20 H4 Z";

        /// <summary>
        /// Runs once, before the class is first used. A partial class may have only one static
        /// constructor across all its parts, so any other static set-up must go here or in field
        /// initialisers.
        /// </summary>
        static StringToIImageResolver()
        {
            // Keys are compared case-sensitively, so DisplayIcon and displayIcon are separate
            // entries. Index assignment means a repeated key silently replaces the earlier value
            // instead of throwing, so keep every key unique.
            IconDictionary = new Dictionary<string, string>
            {
                ["ActionsIcon"] = Bars,
                ["AnalyserIcon"] = Circle,
                ["AnonRecordingButtonIcon"] = Play,
                ["AutocamIcon"] = Circle,
                ["BackIcon"] = ArrowLeft,
                ["CameraIcon"] = Circle,
                ["Checkmark"] = Check,
                ["ChevronDoubleDownIcon"] = ChevronDoubleDown,
                ["ChevronDoubleRightIcon"] = ChevronDoubleRight,
                ["ChevronDownIcon"] = ChevronDown,
                ["ChevronRightIcon"] = ChevronRight,
                ["ChromakeyIcon"] = Circle,
                ["CloudStorageIcon"] = Circle,
                ["CoachBoardIcon"] = Circle,
                ["CollapsedSectionTriangle"] = TriangleRight,
                ["CollapsedSectionTriangleLeft"] = TriangleLeft,
                ["ConvertIcon"] = Circle,
                ["ConvertTabIcon"] = Circle,
                ["copyIcon"] = Circle,
                ["CopyLinkIcon"] = Circle,
                ["DeleteAnalysisIcon"] = Cross,
                ["DeleteDrawingIcon"] = Cross,
                ["DeleteIcon"] = Cross,
                ["DisplayIcon"] = Circle,
                ["displayIcon"] = Circle,
                ["DragHandle"] = Bars,
                ["DrawingTimelineIcon"] = Circle,
                ["DropDownIcon"] = ChevronDown,
                ["EmailIcon"] = Circle,
                ["ExpandedSectionTriangle"] = TriangleDown,
                ["ExportAnalysisIcon"] = Circle,
                ["ExportNoDrawingsIcon"] = Circle,
                ["ExportStatisticsIcon"] = Circle,
                ["ExportWithDrawingsIcon"] = Circle,
                ["EyeIconNotVisible"] = Circle,
                ["FavoritesFillIcon"] = Circle,
                ["FavoritesOutlineIcon"] = Circle,
                ["FieldAreaDrawingTool"] = Square,
                ["FieldmappingIcon"] = Circle,
                ["FiledFolderIcon"] = Folder,
                ["FolderIcon"] = Folder,
                ["Football"] = Square,
                ["FormationAreaIcon"] = Circle,
                ["FormationIcon"] = Circle,
                ["FreehandIcon"] = Circle,
                ["GhostIcon"] = Circle,
                ["HighlightPlayerIcon"] = Circle,
                ["ImportFileIcon"] = Circle,
                ["InfoIcon"] = Circle,
                ["KeyframeIcon"] = Circle,
                ["KeyIcon"] = Circle,
                ["LinkIcon"] = Circle,
                ["LocalStorageIcon"] = Folder,
                ["MagnetIcon"] = Circle,
                ["MagnifierToolIcon"] = Circle,
                ["MicrophoneIcon"] = Circle,
                ["MoreOptionsIcon"] = Dots,
                ["moveIcon"] = Circle,
                ["MovePlayerIcon"] = Circle,
                ["Name"] = Square,
                ["NewAnalysisIcon"] = Plus,
                ["NewProjectIcon"] = Plus,
                ["NoteIcon"] = Bars,
                ["NullOrEmptyIcon"] = Circle,
                ["OnceLogo"] = Square,
                ["OnceLogoWordmark"] = Square,
                ["OpenFolderIcon"] = Folder,
                ["OpenInNewIcon"] = ArrowRight,
                ["OverlayIcon"] = Circle,
                ["PauseIcon"] = Pause,
                ["PinIcon"] = Circle,
                ["PlayerIcon"] = Circle,
                ["PlayerMovementDrawingTool"] = ArrowRight,
                ["PlayerTabIcon"] = Circle,
                ["PlayIcon"] = Play,
                ["PlaylistIcon"] = Bars,
                ["PlaySelectedActionsIcon"] = Play,
                ["PlusIcon"] = Plus,
                ["PopupIcon"] = Circle,
                ["ProjectsFolderClosedIcon"] = Folder,
                ["ProjectsFolderOpenIcon"] = Folder,
                ["ProjectsIcon"] = Folder,
                ["ProjectsTabIcon"] = Folder,
                ["QuestionmarkIcon"] = Circle,
                ["RealTimeIcon"] = Circle,
                ["RedoIcon"] = ArrowRight,
                ["replaceIcon"] = Circle,
                ["ResetFilterIcon"] = Cross,
                ["RightArrowIcon"] = ArrowRight,
                ["ScissorsLeftIcon"] = Circle,
                ["ScissorsRightIcon"] = Circle,
                ["SettingsIcon"] = Circle,
                ["SettingsTabIcon"] = Circle,
                ["SkipBackIcon"] = ArrowLeft,
                ["SkipForwardIcon"] = ArrowRight,
                ["sourceIcon"] = Circle,
                ["SpeedIcon"] = Circle,
                ["SpotlightIcon"] = Circle,
                ["TelestratorIcon"] = Circle,
                ["TerrainLineDrawingTool"] = Minus,
                ["TextIcon"] = Bars,
                ["TextToolIcon"] = Circle,
                ["ThumbsDownFillIcon"] = Circle,
                ["ThumbsDownOutlineIcon"] = Circle,
                ["ThumbsUpFillIcon"] = Circle,
                ["ThumbsUpOutlineIcon"] = Circle,
                ["TimelineFitIcon"] = Circle,
                ["TimerToolIcon"] = Circle,
                ["TrackingIcon"] = Circle,
                ["UndoIcon"] = ArrowLeft,
                ["UnpinIcon"] = Circle,
                ["VideoQualityIcon"] = Circle,
                ["VisionIcon"] = Circle,
                ["WhatsAppIcon"] = Circle,
                ["WindowPopup"] = Square,
                ["WingmanIcon"] = Circle,
                ["ZoomInIcon"] = Plus,
                ["ZoomOutIcon"] = Minus,
            };
        }
    }
}

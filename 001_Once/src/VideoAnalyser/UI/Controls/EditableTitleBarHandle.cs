using System;

namespace Once.VideoAnalyser.UI.Controls
{
    /// <summary>
    /// Handle to the editable title bar's edit actions; the title bar fills it in.
    /// </summary>
    public sealed class EditableTitleBarHandle
    {
        /// <summary>
        /// Switches the title bar into edit mode.
        /// </summary>
        public Action EnterEditMode { get; internal set; }

        /// <summary>
        /// Commits an edited but not yet committed title.
        /// </summary>
        public Action CommitPendingEdit { get; internal set; }
    }
}

using System;
using System.Collections.Generic;
using Avalonia.Input;
using Once.VideoAnalyser.Infrastructure.Enums;

namespace Once.VideoAnalyser.Database.db
{
    /// <summary>
    /// A reusable definition from which recorded video actions take their name and type.
    /// </summary>
    public class DBActionTemplate : ICloneable
    {
        public string Id { get; set; }

        // the type/style how to record an action
        public ActionRecordingType RecordingType { get; set; }

        // shortcut key to record an action
        public string RecordingHotkey { get; set; }// Enum as string e.g. Ctrl, Space
        public KeyModifiers RecordingHotKeyModifier { get; set; }

        public string Name { get; set; }
        public bool Active { get; set; }
        public bool Visible { get; set; }

        public int DefaultStart { get; set; }
        public int DefaultEnd { get; set; }
        public int Ordinal { get; set; }

        public ActionType ActionType { get; set; }

        public readonly List<string> ExtraLabelsToShow = new List<string>();
   
        /// <summary>
        /// Each new template has a fresh Id and is active and visible. It starts with default start
        /// and end values of 4, single-click recording and no hotkey.
        /// </summary>
        public DBActionTemplate() {
            Id = Guid.NewGuid().ToString();
            Active = true;
            Visible = true;
            DefaultStart = 4;
            DefaultEnd = 4;
            RecordingType = Infrastructure.Enums.ActionRecordingType.Singleclick;
            RecordingHotkey = string.Empty;
            RecordingHotKeyModifier = KeyModifiers.None;
        }

        /// <summary>
        /// Factory method to create a new action.
        /// </summary>
        /// <param name="actionType">player or label</param>
        /// <param name="name">action title</param>
        /// <returns>a new DBActionTemplate instance</returns>
        public static DBActionTemplate CreateNewAction(ActionType actionType,string name)
        {
            return new DBActionTemplate
            {
                ActionType = actionType,
                Name = name
            };
        }

        public static DBActionTemplate CreateNew()
        {
            return new DBActionTemplate();
        }

        /// <summary>
        /// MemberwiseClone keeps the same Id and shares the same ExtraLabelsToShow list, so list
        /// changes show in both objects.
        /// </summary>
        public object Clone()
        {
          return this.MemberwiseClone();
        }

    }
}

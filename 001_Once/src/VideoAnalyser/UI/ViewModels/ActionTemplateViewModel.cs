/*
 * Wraps one database action template for UI binding. Most properties read and write straight
 * through to the wrapped record, and each setter also raises change notifications for the display
 * properties derived from it: short name, name with hotkey, hotkey text, colour and the continuous
 * flags. Selection, check, good/bad, favourite, remark and edit-mode state live only in this view
 * model's fields. Extra labels are mirrored lazily into an observable collection, and every change
 * to it rewrites the record's list. The add, remove and move helpers go through that collection
 * and also refresh the comma-joined string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.ViewModels
{
    public class ActionTemplateViewModel : ViewModelBase
    {
        /// <summary>
        /// Record behind every pass-through property; set once in the constructor with no null
        /// check, so a null record makes those properties throw.
        /// </summary>
        private readonly DBActionTemplate action;
        private bool isRecording;
        private bool isSelected;
        private bool isChecked;
        private bool isGood;
        private bool isBad;
        private bool isFavorite;
        private string remark;
        private bool isInEditMode;
        private ObservableCollection<string> _extraLabelsToShow;

        public DBActionTemplate Action => action;

        public string Name
        {
            get
            {
                return Action.Name;
            }
            set
            {
                Action.Name = value;

                // ShortName and NameDisplay are computed from Name, so bindings to them would go
                // stale without these notifications.
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(ShortName));
                OnPropertyChanged(nameof(NameDisplay));
            }
        }

        public string ShortName
        {
            get
            {
                // Names up to 18 characters are returned whole; longer ones keep 15 characters
                // plus "...", so a 20-character name becomes 15 + 3 = 18 characters.
                int maxLength = 18;
                if(Name.Length <= maxLength)
                {
                    return Name;
                }

                return Name.Substring(0, maxLength - 3) + "...";
            }
        }

        public string NameDisplay
        {
            get
            {
                // The hotkey is appended in parentheses only when one is set, e.g. a name "Shot"
                // with Ctrl and S gives "Shot (Ctrl+S)".
                if (string.IsNullOrEmpty(this.RecordingHotkey))
                {
                    return this.Name;
                }

                return $"{this.Name} ({RecordingHotkeyDisplay})";
            }
        }

        public ActionType Type
        {
            get
            {
                return Action.ActionType;
            }
            set
            {
                Action.ActionType = value;
                OnPropertyChanged(nameof(Type));
                // Color is derived from Type, so it is notified here as well.
                OnPropertyChanged(nameof(Color));
            }
        }

        public bool IsActive => Action.Active;

        public int DefaultStart
        {
            get
            {
                return Action.DefaultStart;
            }
            set
            {
                Action.DefaultStart = value;
                OnPropertyChanged(nameof(DefaultStart));
            }
        }
        public int DefaultEnd
        {
            get
            {
                return Action.DefaultEnd;
            }
            set
            {
                Action.DefaultEnd = value;
                OnPropertyChanged(nameof(DefaultEnd));
            }
        }

        public string RecordingHotkey
        {
            get
            {
                return Action.RecordingHotkey;
            }
            set
            {
                // Null is stored as an empty string, and clearing the hotkey also resets the
                // modifier so no modifier prefix is left without a key; that modifier setter
                // raises its own notifications.
                if (value == null)
                {
                    value = string.Empty;
                }

                Action.RecordingHotkey = value;

                if (string.IsNullOrEmpty(value))
                {
                    RecordingHotKeyModifier = KeyModifiers.None;
                }

                OnPropertyChanged(nameof(RecordingHotkey));
                OnPropertyChanged(nameof(RecordingHotkeyDisplay));
                OnPropertyChanged(nameof(NameDisplay));
            }
        }

        public string RecordingHotkeyDisplay
        {
            get
            {
                var s = this.RecordingHotkey ?? string.Empty;
                // The modifier name and "+" are prefixed only when a modifier is set; otherwise
                // the bare hotkey or an empty string is returned.
                if (this.RecordingHotKeyModifier != KeyModifiers.None)
                {
                    s = $"{GetModifierDisplayName(this.RecordingHotKeyModifier)}+{this.RecordingHotkey}";
                }

                return s;
            }
        }

        /// <summary>
        /// Control shows as "Ctrl" on every platform, while Meta and Alt use macOS names only on
        /// macOS. Everything else, including combined flags such as Control with Shift, falls back
        /// to the enum's ToString text.
        /// </summary>
        public static string GetModifierDisplayName(KeyModifiers modifier)
        {
            switch (modifier)
            {
                case KeyModifiers.Control:
                    return "Ctrl";
                case KeyModifiers.Meta:
                    return OperatingSystem.IsMacOS() ? "CMD" : modifier.ToString();
                case KeyModifiers.Alt:
                    return OperatingSystem.IsMacOS() ? "Option" : nameof(KeyModifiers.Alt);
                default:
                    return modifier.ToString();
            }
        }

        public KeyModifiers RecordingHotKeyModifier
        {
            get
            {
                return Action.RecordingHotKeyModifier;
            }
            set
            {
                Action.RecordingHotKeyModifier = value;

                this.OnPropertyChanged(nameof(RecordingHotKeyModifier));
                OnPropertyChanged(nameof(RecordingHotkeyDisplay));
                OnPropertyChanged(nameof(NameDisplay));
            }
        }

        public ActionRecordingType RecordingType
        {
            get
            {
                return Action.RecordingType;
            }
            set
            {
                Action.RecordingType = value;
                OnPropertyChanged(nameof(RecordingType));
                // Both boolean views are computed from RecordingType, so they are notified
                // whenever it changes.
                OnPropertyChanged(nameof(RecordingTypeIsContinuous));
                OnPropertyChanged(nameof(RecordingTypeIsNotContinuous));
            }
        }

        public bool IsRecording
        {
            get
            {
                return this.isRecording;
            }
            set
            {
                this.isRecording = value;
                base.OnPropertyChanged(nameof(IsRecording));
            }
        }

        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }
            set
            {
                // Only this flag skips the notification when the value is unchanged; the other
                // local flags notify on every assignment.
                if (this.isSelected == value)
                {
                    return;
                }

                this.isSelected = value;
                base.OnPropertyChanged(nameof(IsSelected));
            }
        }

        public bool IsChecked
        {
            get
            {
                return this.isChecked;
            }
            set
            {
                this.isChecked = value;
                base.OnPropertyChanged(nameof(IsChecked));
            }
        }

        public bool IsGood
        {
            get
            {
                return this.isGood;
            }
            set
            {
                this.isGood = value;
                base.OnPropertyChanged(nameof(IsGood));
                // Good and bad are mutually exclusive. Setting one true clears the other through
                // its setter, which notifies; the chain stops there because assigning false does
                // not touch the first flag again.
                if(value)
                {
                    this.IsBad = false;
                }
            }
        }        
        public bool IsBad
        {
            get
            {
                return this.isBad;
            }
            set
            {
                this.isBad = value;
                base.OnPropertyChanged(nameof(IsBad));
                if (value)
                {
                    this.IsGood = false;
                }
            }
        }
        public bool IsFavorite
        {
            get
            {
                return isFavorite;
            }
            set
            {
                isFavorite = value;
                OnPropertyChanged(nameof(IsFavorite));
            }
        }

        /// <summary>
        /// Recomputed on each read; the Remark setter raises its notification.
        /// </summary>
        public bool HasRemark => !string.IsNullOrEmpty(this.Remark);

        public string Remark
        {
            get
            {
                return this.remark;
            }
            set
            {
                this.remark = value;
                OnPropertyChanged(nameof(this.Remark));
                OnPropertyChanged(nameof(this.HasRemark));
            }
        }


        public bool RecordingTypeIsContinuous
        {
            get
            {
                return this.RecordingType == ActionRecordingType.Continuous;
            }
            // Setting false always selects ClickTwice, so any other recording type is replaced by
            // ClickTwice, not kept.
            set
            {
                this.RecordingType = value ? ActionRecordingType.Continuous : ActionRecordingType.ClickTwice;
            }
        }
        public bool RecordingTypeIsNotContinuous => !RecordingTypeIsContinuous;



        public string Color
        {
            get
            {
                // Each known action type maps to a fixed hex colour; any other type yields an
                // empty string.
                string color = string.Empty;
                switch (Type)
                {
                    case ActionType.Attacking:
                        color = "#049c4a";
                        break;
                    case ActionType.Defending:
                        color = "#ff8904";
                        break;
                    case ActionType.Other:
                        color = "#fbf200";
                        break;
                }
                return color;
            }
        }

        public bool IsVisible
        {
            get
            {
                return Action.Visible;
            }
            set
            {
                Action.Visible = value;

                OnPropertyChanged(nameof(IsVisible));
            }
        }

        public bool IsInEditMode
        {
            get
            {
                return isInEditMode;
            }
            set
            {
                isInEditMode = value;

                OnPropertyChanged(nameof(IsInEditMode));
            }
        }

        public int Ordinal
        {
            get
            {
                return Action.Ordinal;
            }
            set
            {
                Action.Ordinal = value;

                OnPropertyChanged(nameof(Ordinal));
            }
        }

        public ObservableCollection<string> ExtraLabelsToShow
        {
            get
            {
                // Built on first access as a copy of the record's list. Each later collection
                // change clears the record's list and refills it in the collection's order. Edits
                // made directly to the record's list after this point are not seen here.
                if (_extraLabelsToShow == null)
                {
                    _extraLabelsToShow = new ObservableCollection<string>(Action.ExtraLabelsToShow);
                    _extraLabelsToShow.CollectionChanged += (s, e) =>
                    {
                        Action.ExtraLabelsToShow.Clear();
                        Action.ExtraLabelsToShow.AddRange(_extraLabelsToShow);

                        OnPropertyChanged(nameof(ExtraLabelsToShow));
                    };
                }

                return _extraLabelsToShow;
            }
        }

        public LabelAddResult AddExtraLabelToShow(string label)
        {
            // Labels are normalised before checking. An empty result is rejected as Empty, and a
            // normalised label already present, compared by exact string equality, is rejected as
            // Duplicate.
            string normalized = DBPlayerOrLabel.NormalizeName(label);
            if (string.IsNullOrEmpty(normalized))
            {
                return LabelAddResult.Empty;
            }
            if (ExtraLabelsToShow.Contains(normalized))
            {
                return LabelAddResult.Duplicate;
            }
            ExtraLabelsToShow.Add(normalized);
            OnPropertyChanged(nameof(ExtraLabelsToShowAsString));
            return LabelAddResult.Added;
        }

        public void RemoveExtraLabelToShow(string label)
        {
            // The label is matched as given, without normalisation; an absent label changes
            // nothing and raises no notification.
            if (ExtraLabelsToShow.Contains(label))
            {
                ExtraLabelsToShow.Remove(label);
                OnPropertyChanged(nameof(ExtraLabelsToShowAsString));
            }
        }

        // Move an entry from oldIndex to a chip boundary: insertion point `boundary` is in pre-move
        // coordinates (a chip midpoint crossing, range 0..Count). The item is inserted so it lands
        // immediately after the chip at `boundary - 1` (or first, when boundary == 0).
        public void MoveExtraLabelToShow(int oldIndex, int boundary)
        {
            if (oldIndex < 0 || oldIndex >= ExtraLabelsToShow.Count)
                return;
            if (boundary < 0 || boundary > ExtraLabelsToShow.Count)
                return;

            // Moving forward, removing the item shifts later positions down by one. With four
            // labels, oldIndex 0 and boundary 3 give newIndex 2. With oldIndex 3 and boundary 1,
            // newIndex is 1. A boundary of oldIndex or oldIndex + 1 leaves the order unchanged, so
            // the method returns early.
            int newIndex = boundary - (oldIndex < boundary ? 1 : 0);
            if (newIndex == oldIndex)
                return;

            ExtraLabelsToShow.Move(oldIndex, newIndex);
            OnPropertyChanged(nameof(ExtraLabelsToShowAsString));
        }

        /// <summary>
        /// The collection's own change handler notifies only ExtraLabelsToShow, so this string is
        /// refreshed only by the add, remove and move helpers.
        /// </summary>
        public string ExtraLabelsToShowAsString
        {
            get
            {
                if (ExtraLabelsToShow.Count == 0)
                    return "";

                return string.Join(", ", ExtraLabelsToShow);
            }
        }

        /// <summary>
        /// The record is kept by reference, so edits through this view model change the caller's
        /// object.
        /// </summary>
        public ActionTemplateViewModel(DBActionTemplate action)
        {
            this.action = action;
        }

    }
}

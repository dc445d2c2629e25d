/*
 * Binds either a database player-or-label record or a bare name. Name reads and writes the record
 * when one exists and a local field otherwise. The action count and checked state are local and
 * notify only when their values actually change.
 */
using System.Data.Common;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.ViewModels
{
    public class PlayerOrLabelViewModel : ViewModelBase
    {
        private string name;
        private int numberOfActions;
        private bool isChecked;

        public DBPlayerOrLabel DBPlayerOrLabel { get; }

        public string Name 
        {
            get
            {
                if (DBPlayerOrLabel == null)
                {
                    return name;
                }

                return DBPlayerOrLabel.Name;
            }
            set
            {
                // Writes go to the record when one exists. The notification is raised even when
                // the value did not change.
                if (DBPlayerOrLabel != null)
                {
                    DBPlayerOrLabel.Name = value;
                }
                else if (name != value)
                {
                    name = value;
                }

                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Formats as the name followed by the count in parentheses, e.g. "Striker (3)"; it is not
        /// notified when Name or NumberOfActions changes.
        /// </summary>
        public string NameWithCount => $"{Name} ({NumberOfActions.ToString()})";

        public int NumberOfActions
        {
            get
            {
                return numberOfActions;
            }
            set
            {
                if (numberOfActions != value)
                {
                    numberOfActions = value;
                    OnPropertyChanged(nameof(NumberOfActions));
                }
            }
        }

        public bool IsChecked
        {
            get
            {
                return isChecked;
            }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }

        public PlayerOrLabelViewModel(DBPlayerOrLabel player)
        {
            DBPlayerOrLabel = player;
        }

        public PlayerOrLabelViewModel(string name)
        {
            // Without a record the setter stores the name in the local field.
            this.Name = name;
        }

    }
}

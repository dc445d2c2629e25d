/*
 * Wraps one DBVideoAction record as a bindable view model. Most properties read and write straight
 * through to that record, and each setter raises change notifications for the formatted strings
 * and tooltip derived from it, so bound text stays in step. Selection, playback, context-menu and
 * Temp* values live only in this object and are never written to the record. SelectedPlayers is a
 * separate, lazily created list whose changes refresh DisplayPlayers2. Clone builds a second view
 * model over the same record.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using DynamicData;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace Once.VideoAnalyser.UI.ViewModels
{
    public class VideoActionViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing field for Action; it has no link to DBVideoAction beyond the label copy made
        /// when it is set.
        /// </summary>
        DBActionTemplate action = null;
        bool isSelected = false;
        bool useInFilter = false;
        bool isPlaying = false;
        bool contextMenuOpened = false;
        ObservableCollection<string> selectedPlayers = null;
        /// <summary>
        /// Temp* fields hold pending edits kept apart from the stored Remark, IsGood, IsBad and
        /// IsFavorite; Clone copies them.
        /// </summary>
        string tempRemark = null;
        bool tempIsGood = false;
        bool tempIsBad = false;
        bool tempIsFavorite = false;

        /// <summary>
        /// Set once in the constructor; GetHashCode hashes it, so view models over the same record
        /// get the same hash code.
        /// </summary>
        public DBVideoAction DBVideoAction { get; }

        /// <summary>
        /// Each rectangle starts at zero size and origin; this class only stores them and never
        /// reads or updates them.
        /// </summary>
        public (float X, float Y, float Width, float Height) SettingsRect = (0, 0, 0, 0);
        public (float X, float Y, float Width, float Height) GoodRect = (0, 0, 0, 0);
        public (float X, float Y, float Width, float Height) BadRect = (0, 0, 0, 0);
        public (float X, float Y, float Width, float Height) FavoriteRect = (0, 0, 0, 0);
        public (float X, float Y, float Width, float Height) AcceptRect = (0, 0, 0, 0);
        public (float X, float Y, float Width, float Height) CheckmarkRect = (0, 0, 0, 0);
        public (float X, float Y, float Width, float Height) DeleteRect = (0, 0, 0, 0);

        public DBActionTemplate Action
        {
            get
            {
                return action;
            }
            set
            {
                // Assigning a template replaces the record's extra labels with a copy of the
                // template's list; assigning null stores null but leaves the current labels in
                // place. No change notification is raised here.
                action = value;
                if (action != null)
                {
                    DBVideoAction.ExtraLabelsToShow.Clear();
                    DBVideoAction.ExtraLabelsToShow.AddRange(action.ExtraLabelsToShow);
                }
            }
        }

        public IEnumerable<string> ExtraLabelsToShow => DBVideoAction.ExtraLabelsToShow;
        public string ExtraLabelsToShowAsString => DBVideoAction.LabelsToShowAsString;

        public string ActionName
        {
            get => DBVideoAction.ActionName;
            set
            {
                DBVideoAction.ActionName = value;
                // ActionName feeds the tooltip and ActionNameShort, so both are re-announced along
                // with it.
                OnPropertyChanged(nameof(ActionName));
                OnPropertyChanged(nameof(VideoActionToolTipInfo));
                OnPropertyChanged(nameof(ActionNameShort));
            }
        }
        /// <summary>
        /// An empty or null name falls back to the localized unnamed label. A longer name is cut to
        /// maxChars - 3 characters plus "...", giving exactly maxChars: with maxChars 20, a
        /// 25-character name keeps 17 characters plus "...". Truncation needs maxChars to be at
        /// least 3.
        /// </summary>
        public string GetActionShortName(int maxChars)
        {
            var displayName = ActionName;
            if (string.IsNullOrEmpty(displayName))
                displayName = Labels.GetLabel("AnalyseWindow_Unnamed");
            if (displayName.Length > maxChars)
            {
                displayName = displayName.Substring(0, maxChars - 3) + "...";
            }
            return displayName;
        }
        public string ActionNameShort => GetActionShortName(20);

        public ActionType ActionType
        {
            get => DBVideoAction.ActionType;
            set
            {
                DBVideoAction.ActionType = value;
                OnPropertyChanged(nameof(ActionType));
                OnPropertyChanged(nameof(VideoActionToolTipInfo));
                OnPropertyChanged(nameof(ActionTypeLabel));
            }
        }

        public string ActionTypeLabel => DBVideoAction.ActionTypeLabel;

        public double StartTime
        {
            get => DBVideoAction.StartTime;
            // Besides the time strings, StartTimeFormatted is re-announced here; EndTime's setter
            // skips it because that string reads only StartTime.
            set
            {
                DBVideoAction.StartTime = value;
                OnPropertyChanged(nameof(StartTime));
                OnPropertyChanged(nameof(VideoActionToolTipInfo));
                OnPropertyChanged(nameof(FormatedInfo));
                OnPropertyChanged(nameof(FormatedTimeInfo));
                OnPropertyChanged(nameof(StartTimeFormatted));
            }
        }

        public string StartTimeFormatted
        {
            get
            {
                // Minutes are total minutes and do not wrap at an hour, and the seconds are
                // floored: 3725.8 s gives TotalMinutes 62.09…, floored to 62, and floor(3725.8 -
                // 3720) = 5, so the result is "62:05".
                var timeSpan = TimeSpan.FromSeconds(StartTime);
                var mins = Math.Floor(timeSpan.TotalMinutes);
                var secs = Math.Floor(timeSpan.TotalSeconds - (mins * 60));
                return mins + ":" + (secs.ToString("00"));
            }
        }
        public double EndTime
        {
            get => DBVideoAction.EndTime;
            set
            {
                DBVideoAction.EndTime = value;
                OnPropertyChanged(nameof(EndTime));
                OnPropertyChanged(nameof(VideoActionToolTipInfo));
                OnPropertyChanged(nameof(FormatedInfo));
                OnPropertyChanged(nameof(FormatedTimeInfo));
            }
        }
        /// <summary>
        /// Comes out negative when StartTime is later than EndTime.
        /// </summary>
        public double Duration => EndTime - StartTime;

        public string VideoFilepath
        {
            get => DBVideoAction.VideoFilepath;
            set
            {
                DBVideoAction.VideoFilepath = value;
                OnPropertyChanged(nameof(VideoFilepath));
            }
        }

        public string FormatedInfo
        {
            get
            {
                // Produces "mm:ss - mm:ss players", with minutes counted in total, so 3725 s shows
                // as 62:05. Several players are joined with ", ". With no players the string still
                // ends in a trailing space.
                return string.Format("{0:00}:{1:00} - {2:00}:{3:00} {4}",
                                    Math.Truncate(TimeSpan.FromSeconds(StartTime).TotalMinutes), TimeSpan.FromSeconds(StartTime).Seconds,
                                    Math.Truncate(TimeSpan.FromSeconds(EndTime).TotalMinutes), TimeSpan.FromSeconds(EndTime).Seconds,
                                    Players.Count > 0 ? (Players.Count == 1 ? Players[0] : string.Join(", ", Players)) : "");
            }
        }

        public string FormatedTimeInfo
        {
            get
            {
                // When the start is later than the end, only the start is shown, as hh:mm:ss; 3725
                // s becomes "01:02:05".
                if (StartTime > EndTime)
                    return ($"{TimeSpan.FromSeconds(StartTime):hh\\:mm\\:ss}");
                return string.Format("{0:00}:{1:00} - {2:00}:{3:00}",
                                    Math.Truncate(TimeSpan.FromSeconds(StartTime).TotalMinutes), TimeSpan.FromSeconds(StartTime).Seconds,
                                    Math.Truncate(TimeSpan.FromSeconds(EndTime).TotalMinutes), TimeSpan.FromSeconds(EndTime).Seconds);
            }
        }

        //VideoActionItem ToolTip 
        public string VideoActionToolTipInfo
        {
            get
            {
                return GetVideoActionInfo();
            }
        }

        public string DisplayPlayers2
        {
            // Reads SelectedPlayers, not Players, so it changes only through that collection or
            // SetPlayer.
            get { return String.Join(", ", SelectedPlayers.ToList()); }
        }

        //Properties for binding
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected == value)
                    return;
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
        public AI.FieldMapper FieldMapper => DBVideoAction.FieldMapper;
        /// <summary>
        /// The setter raises no change notification, so it acts the same as
        /// SetUseInFilterNoNotification.
        /// </summary>
        public bool UseInFilter
        {
            get => useInFilter;
            set
            {
                if (useInFilter != value)
                {
                    useInFilter = value;
                }
            }
        }

        public void SetUseInFilterNoNotification(bool value)
        {
            if (useInFilter != value)
            {
                useInFilter = value;
            }
        }
        /// <summary>
        /// Changes the selection without telling bindings, unlike the IsSelected setter.
        /// </summary>
        public void SetIsSelectedNoNotification(bool value)
        {
            if (isSelected != value)
            {
                isSelected = value;
            }
        }

        public bool IsPlaying
        {
            get => isPlaying;
            set
            {
                isPlaying = value;
                OnPropertyChanged(nameof(IsPlaying));
            }
        }

        public bool ContextMenuOpened
        {
            get => contextMenuOpened;
            set
            {
                contextMenuOpened = value;
                OnPropertyChanged(nameof(ContextMenuOpened));
            }
        }

        public bool HasRemark => !string.IsNullOrEmpty(DBVideoAction.Remark);

        public bool IsOverlayEnabled => DBVideoAction.IncludeOverlayInExport;

        /// <summary>
        /// These five flags pass straight to the record without notifications. IsOverlayEnabled
        /// reads IncludeOverlayInExport, which none of them set.
        /// </summary>
        public bool IncludeCategoryName { get => DBVideoAction.IncludeCategoryName; set => DBVideoAction.IncludeCategoryName = value; }
        public bool IncludeActionName { get => DBVideoAction.IncludeActionName; set => DBVideoAction.IncludeActionName = value; }
        public bool IncludeActionNumber { get => DBVideoAction.IncludeActionNumber; set => DBVideoAction.IncludeActionNumber = value; }
        public bool IncludeNote { get => DBVideoAction.IncludeNotes; set => DBVideoAction.IncludeNotes = value; }
        public bool IncludeLabels { get => DBVideoAction.IncludeLabels; set => DBVideoAction.IncludeLabels = value; }

        /// <summary>
        /// Turns all five overlay flags on or off together.
        /// </summary>
        public void SetOverlayStatus(bool isEnabled)
        {
            IncludeCategoryName = isEnabled;
            IncludeActionName = isEnabled;
            IncludeActionNumber = isEnabled;
            IncludeNote = isEnabled;
            IncludeLabels = isEnabled;
        }

        public string Remark
        {
            get => DBVideoAction.Remark;
            set
            {
                DBVideoAction.Remark = value;
                OnPropertyChanged(nameof(Remark));
                OnPropertyChanged(nameof(HasRemark));
                OnPropertyChanged(nameof(VideoActionToolTipInfo));
            }
        }
        public bool IsGood
        {
            get => DBVideoAction.IsGood;
            set
            {
                DBVideoAction.IsGood = value;
                OnPropertyChanged(nameof(IsGood));
                // Good and bad are kept mutually exclusive: setting IsGood true sets IsBad false
                // through its setter, which notifies bindings. Setting either to false never
                // touches the other, so the two setters cannot call each other in a loop.
                if (value)
                    IsBad = false;
            }
        }
        public bool IsBad
        {
            get => DBVideoAction.IsBad;
            set
            {
                DBVideoAction.IsBad = value;
                OnPropertyChanged(nameof(IsBad));
                if (value)
                    IsGood = false;
            }
        }
        public bool IsFavorite
        {
            get => DBVideoAction.IsFavorite;
            set
            {
                // Notifies only on a real change; SetIsFavoriteNoNotification makes the same
                // change without notifying.
                if (DBVideoAction.IsFavorite != value)
                {
                    DBVideoAction.IsFavorite = value;
                    OnPropertyChanged(nameof(IsFavorite));
                }
            }
        }

        public void SetIsFavoriteNoNotification(bool value)
        {
            if (DBVideoAction.IsFavorite != value)
            {
                DBVideoAction.IsFavorite = value;
            }
        }

        /// <summary>
        /// Checks Players for null, whereas DisplayPlayers, FormatedInfo and the tooltip use
        /// Players directly.
        /// </summary>
        public bool HasPlayers => Players != null && Players.Any();

        public List<string> Players => DBVideoAction.PlayersAndLabels;

        public string DisplayPlayers => string.Join(", ", Players.ToList());

        public string DisplayPlayersShort
        {
            get
            {
                // More than two names shows the first two plus "...": ["A", "B", "C"] becomes "A,
                // B..."; two or fewer are joined in full.
                var players = this.Players;
                if (players.Count > 2)
                {
                    return string.Join(", ", players.Take(2)) + "...";
                }
                return string.Join(", ", players);
            }
        }




        public ObservableCollection<string> SelectedPlayers
        {
            get
            {
                // Created on first read. The handler is removed before it is added, so the
                // collection only ever has one subscription.
                if (selectedPlayers == null)
                {
                    selectedPlayers = new ObservableCollection<string>();
                    selectedPlayers.CollectionChanged -= SelectedPlayers_CollectionChanged;
                    selectedPlayers.CollectionChanged += SelectedPlayers_CollectionChanged;
                }
                return selectedPlayers;
            }
        }

        private void SelectedPlayers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(DisplayPlayers2));
        }

        /// <summary>
        /// Builds the tooltip text: the name and FormatedTimeInfo on one line, then the players on
        /// a new line if there are any, then the remark on a new line. The remark check compares
        /// against string.Empty, so a null remark passes it and adds a newline with nothing after
        /// it.
        /// </summary>
        private string GetVideoActionInfo()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(ActionName);
            sb.Append(' ');
            sb.Append(FormatedTimeInfo);
            if (Players.Count > 0)
            {
                sb.Append('\n');
                if (Players.Count == 1)
                {
                    sb.Append(Players[0]);
                }
                else
                {
                    var players = string.Join(", ", Players);
                    sb.Append(players);
                }
            }
            if (Remark != string.Empty)
            {
                sb.Append('\n');
                sb.Append(Remark);
            }

            return sb.ToString();
        }

        public void SetPlayer(string playerName, int index = 0)
        {
            // Clearing first leaves Count at 0, so for any index of zero or more the branch always
            // adds, and the list ends up holding only playerName.
            SelectedPlayers.Clear();
            if (index < SelectedPlayers.Count - 1)
            {
                SelectedPlayers[index] = playerName;
            }
            else
            {
                SelectedPlayers.Add(playerName);
            }
            OnPropertyChanged(nameof(SelectedPlayers));
            OnPropertyChanged(nameof(FormatedInfo));
            OnPropertyChanged(nameof(FormatedTimeInfo));
            OnPropertyChanged(nameof(VideoActionToolTipInfo));
        }

        public void SetPlayersAndLabels(IEnumerable<string> playersAndLabels)
        {
            // Refills the record's existing list in place instead of replacing it, so any other
            // holder of that list sees the new names too.
            this.DBVideoAction.PlayersAndLabels.Clear();
            foreach (var playerLabel in playersAndLabels)
            {
                this.DBVideoAction.PlayersAndLabels.Add(playerLabel);
            }
            // Players feeds FormatedInfo, FormatedTimeInfo and the tooltip, so each is
            // re-announced; SelectedPlayers and DisplayPlayers2 are also announced, though this
            // method does not change them.
            OnPropertyChanged(nameof(Players));
            OnPropertyChanged(nameof(FormatedInfo));
            OnPropertyChanged(nameof(FormatedTimeInfo));
            OnPropertyChanged(nameof(VideoActionToolTipInfo));
            OnPropertyChanged(nameof(SelectedPlayers));
            OnPropertyChanged(nameof(DisplayPlayers2));
        }

        public string TempRemark
        {
            get => tempRemark;
            set
            {
                // Notifies the tooltip as well, even though GetVideoActionInfo reads Remark, not
                // TempRemark.
                tempRemark = value;
                OnPropertyChanged(nameof(TempRemark));
                OnPropertyChanged(nameof(TempHasRemark));
                OnPropertyChanged(nameof(VideoActionToolTipInfo));
            }
        }

        public bool TempHasRemark => !string.IsNullOrEmpty(TempRemark);

        public bool TempIsGood
        {
            get => tempIsGood;
            set
            {
                tempIsGood = value;
                OnPropertyChanged(nameof(TempIsGood));
            }
        }
        public bool TempIsBad
        {
            get => tempIsBad;
            set
            {
                tempIsBad = value;
                OnPropertyChanged(nameof(TempIsBad));
            }
        }
        public bool TempIsFavorite
        {
            get => tempIsFavorite;
            set
            {
                tempIsFavorite = value;
                OnPropertyChanged(nameof(TempIsFavorite));
            }
        }


        public override int GetHashCode()
        {
            // Hashes only the wrapped record, so the view-model-only state plays no part.
            return DBVideoAction.GetHashCode();
        }



        public VideoActionViewModel(DBVideoAction dbVideoAction)
        {
            DBVideoAction = dbVideoAction;
        }

        /// <summary>
        /// The clone wraps the same DBVideoAction instance and copies selection and the Temp*
        /// values. UseInFilter, IsPlaying, ContextMenuOpened, Action and SelectedPlayers start
        /// fresh. Setting them through the initializer raises notifications on the new object.
        /// </summary>
        public override object Clone() => new VideoActionViewModel(DBVideoAction)
        {
            IsSelected = IsSelected,
            TempIsBad = TempIsBad,
            TempIsFavorite = TempIsFavorite,
            TempIsGood = TempIsGood,
            TempRemark = TempRemark,
        };
    }
}

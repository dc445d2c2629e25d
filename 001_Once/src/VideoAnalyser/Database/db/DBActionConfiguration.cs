/*
 * Holds one named action configuration: a category name for each ActionType, the action templates,
 * and the player and label entries. GetCategoryName treats blank entries as absent.
 * SetCategoryName and FillMissingCategoryNames write names and set HasStoredCategoryNames.
 * CreateNewActionConfiguration fills a default name for every ActionType. CreateCopy starts from
 * such a complete configuration and then lays the original's names and collections over it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Once.VideoAnalyser.Infrastructure.Enums;

namespace Once.VideoAnalyser.Database.db
{

    [Serializable]
    public class DBActionConfiguration
    {
        public string Id { get; set; }

        // Database Version of the configuration.
        public string DbVersion { get; set; }

        public string Name { get; set; }

        public Dictionary<ActionType, string> CategoryNames { get; } = new Dictionary<ActionType, string>();
        public bool HasStoredCategoryNames { get; set; }

        public string GetCategoryName(ActionType actionType)
        {
            // A missing key and a whitespace-only value both give null, and
            // FillMissingCategoryNames uses null as its test for a gap.
            if (!CategoryNames.TryGetValue(actionType, out var name) || string.IsNullOrWhiteSpace(name))
                return null;

            return name;
        }

        public void SetCategoryName(ActionType actionType, string name)
        {
            // A blank name is ignored, so any existing entry is kept. A stored name is trimmed,
            // e.g. " Goals " becomes "Goals".
            if (string.IsNullOrWhiteSpace(name))
                return;

            CategoryNames[actionType] = name.Trim();
            HasStoredCategoryNames = true;
        }

        public void FillMissingCategoryNames(bool useGlobalNames)
        {
            foreach (ActionType actionType in Enum.GetValues(typeof(ActionType)))
            {
                if (GetCategoryName(actionType) != null)
                    continue;

                // With useGlobalNames the legacy global label is tried first. If that label is
                // blank, or useGlobalNames is false, the default label is used.
                string name = useGlobalNames
                    ? ActionTypeHelper.GetLegacyGlobalActionTypeLabel(actionType)
                    : null;

                if (string.IsNullOrWhiteSpace(name))
                    name = ActionTypeHelper.GetDefaultActionTypeLabel(actionType);

                CategoryNames[actionType] = name;
            }

            // This is set even when every entry was already present and nothing was filled.
            HasStoredCategoryNames = true;
        }

        public ObservableCollection<DBActionTemplate> Actions => _actions;

        public ObservableCollection<DBPlayerOrLabel> PlayersAndLabels => playersAndLabels;

        private readonly ObservableCollection<DBActionTemplate> _actions = new ObservableCollection<DBActionTemplate>();

        private readonly ObservableCollection<DBPlayerOrLabel> playersAndLabels = new ObservableCollection<DBPlayerOrLabel>();

        public DBActionConfiguration() { }

        public static DBActionConfiguration CreateNewActionConfiguration(string name)
        {
            var newConfig = new DBActionConfiguration { Id = Guid.NewGuid().ToString(), Name = name };
            // Passes false, so a new configuration gets the default labels, not the legacy global
            // ones.
            newConfig.FillMissingCategoryNames(false);
            return newConfig;
        }

        public static DBActionConfiguration CreateCopy(DBActionConfiguration original)
        {
            // Starts from a fresh configuration with a new Id, so the copy never shares the
            // original's Id.
            DBActionConfiguration copy = CreateNewActionConfiguration(original.Name);

            foreach (KeyValuePair<ActionType, string> kvp in original.CategoryNames)
            {
                // Overrides the defaults. SetCategoryName skips blank original names, so the
                // default label stays for those types.
                copy.SetCategoryName(kvp.Key, kvp.Value);
            }

            foreach (DBActionTemplate ac in original.Actions)
            {
                // CreateNew gives each copied template its own new Id; the fields listed below are
                // copied across.
                DBActionTemplate newAction = DBActionTemplate.CreateNew();
                newAction.Name = ac.Name;
                newAction.Ordinal = ac.Ordinal;
                newAction.Visible = ac.Visible;
                newAction.ActionType = ac.ActionType;
                newAction.DefaultStart = ac.DefaultStart;
                newAction.DefaultEnd = ac.DefaultEnd;
                newAction.RecordingType = ac.RecordingType;
                newAction.RecordingHotkey = ac.RecordingHotkey;
                newAction.RecordingHotKeyModifier = ac.RecordingHotKeyModifier;
                newAction.Active = ac.Active;
                newAction.ExtraLabelsToShow.AddRange(ac.ExtraLabelsToShow);

                copy.Actions.Add(newAction);
            }

            // no need to deep copy, because store them only as string temporary for persisting them
            foreach (DBPlayerOrLabel ppl in original.PlayersAndLabels)
            {
                // Only Name is copied. The new entry gets a fresh Id, and its constructor sets
                // Active to true whatever the original's Active was.
                DBPlayerOrLabel newPpl = new DBPlayerOrLabel();
                newPpl.Name = ppl.Name;
                copy.PlayersAndLabels.Add(newPpl);
            }

            return copy;
        }
    }
}

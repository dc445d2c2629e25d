/*
 * Keeps one export configuration for the session. The first GetCurrentConfiguration call reads the
 * JSON stored under the settings key, or makes a default configuration, and caches it. Callers
 * change that object in place and then call Save to write it back as JSON.
 */
using System.Text.Json;
using Once.VideoAnalyser.Infrastructure;

namespace Once.VideoAnalyser.UI.Dialogs.ExportOptions;

/// <summary>
/// The export choices last confirmed in the export options dialog, kept in the settings so the
/// next export starts from them.
/// </summary>
public static class AnalysisService
{
    private const string SettingsKey = "ExportOptions.Current";
    private static ExportConfiguration current;

    public sealed class ExportConfiguration
    {
        public bool IncludeActionNumber { get; set; }
        public bool IncludeActionName { get; set; }
        public bool IncludeCategoryName { get; set; }
        public bool IncludeActionVideoActionNumber { get; set; }
        public bool IncludeActionVideoActionName { get; set; }
        public bool IncludeActionVideoCategoryName { get; set; }
        public bool IncludeNotes { get; set; }
        public bool IncludeActionVideoNote { get; set; }
        public bool IncludeLabels { get; set; }
        public string Codec { get; set; }
        public bool DrawnElementsVideoExported { get; set; }
        public bool VideoExported { get; set; }
        public bool IsActionVideoRemarkEnabled { get; set; }
    }

    /// <summary>The state of the last export in this session.</summary>
    public sealed class ExportState
    {
        public bool LastVideoExportSuccessfull { get; set; }
        public bool IsAlreadyOpened { get; set; }
    }

    /// <summary>
    /// One shared instance that is never written to the settings, so it starts fresh on each run.
    /// </summary>
    public static ExportState KeyViewModel { get; } = new();

    public static ExportConfiguration GetCurrentConfiguration()
    {
        if (current == null)
        {
            string stored = AppSettings.Get(SettingsKey);
            // A missing or empty stored value gives every option false and Codec null.
            current = string.IsNullOrEmpty(stored) ? new ExportConfiguration() : JsonSerializer.Deserialize<ExportConfiguration>(stored);
        }
        return current;
    }

    /// <summary>
    /// Save goes through GetCurrentConfiguration, so calling it before any load writes the stored
    /// or default values rather than null.
    /// </summary>
    public static void Save() => AppSettings.Set(SettingsKey, JsonSerializer.Serialize(GetCurrentConfiguration()));
}

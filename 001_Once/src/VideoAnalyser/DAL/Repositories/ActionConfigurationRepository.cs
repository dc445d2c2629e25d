/*
 * Keeps action configurations as one XML file per configuration id in a directory. Files are
 * loaded lazily into an in-memory list, and edits are tracked until Save writes them back. GetAll
 * reads the directory once and migrates older files as it goes; GetById, AddOrUpdate and the
 * default lookups force that load first. AddOrUpdate and Delete only mark ids, so disk changes
 * wait for Save. When the directory is missing or empty, the constructor seeds one configuration
 * from a spreadsheet chosen by the default sport and current language.
 */
using System.IO;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;

namespace Once.VideoAnalyser.DAL.Repositories;

/// <summary>
/// All state lives in three collections: list holds the loaded configurations, and the two
/// dictionaries use only their keys, as sets of ids awaiting a write or a file deletion.
/// </summary>
public class ActionConfigurationRepository
{
    ///  C <- (configuration.Id: configuration)
    private readonly List<DBActionConfiguration> list;

    ///  E <- (configuration.Id: 1)
    private readonly Dictionary<string, int> cacheUnsaved; // unsaved entities

    ///  K <- (configuration.Id: 1)
    private readonly Dictionary<string, int> cacheDeleted; // deleted entities

    /// <summary>
    /// Set when the first enumeration of GetAll starts, so later calls skip the directory scan even
    /// if files appear on disk afterwards.
    /// </summary>
    private bool loaded; // files read into the list

    // -----------------------------------------------------------------------------------------------------------------------

    private readonly string? ActionConfigDirPath;

    public ActionConfigurationRepository(string? actionConfigDirPath = null)
    {
        ActionConfigDirPath = actionConfigDirPath;
        // A null or empty argument falls back to a "configurations" folder under the default
        // database directory.
        if (string.IsNullOrEmpty(ActionConfigDirPath))
            ActionConfigDirPath = Path.Combine(DatabaseContext.GetDefaultDatabaseDirectoryPath(), "configurations");

        list = [];
        cacheUnsaved = [];
        cacheDeleted = [];

        // Both checks can seed: a new directory is seeded at once, and if that seed wrote no file,
        // the empty-directory check below seeds again with the same language, which falls back to
        // en-GB when the setting is empty.
        if (!Directory.Exists(GetConfigurationsDirectoryPath()))
        {
            Directory.CreateDirectory(GetConfigurationsDirectoryPath());

            if (string.IsNullOrEmpty(AppSettings.Get("CurrentLanguageCode")))
                Seed("en-GB");
            else
                Seed(AppSettings.Get("CurrentLanguageCode"));
        }

        if (!Directory.EnumerateFiles(GetConfigurationsDirectoryPath()).Any())
        {
            if (string.IsNullOrEmpty(AppSettings.Get("CurrentLanguageCode")))
                Seed("en-GB");
            else
                Seed(AppSettings.Get("CurrentLanguageCode"));
        }
    }

    /// Configuraiton file root directory
    public string GetConfigurationsDirectoryPath() => ActionConfigDirPath!;

    // -----------------------------------------------------------------------------------------------------------------------

    public static DBActionConfiguration? ImportConfiguration(string filepath)
    {
        // Unlike files read by GetAll, an imported configuration is not added to the repository,
        // and missing category names are filled only in memory, leaving the source file unchanged.
        DBActionConfiguration? configuration = Configuration.LoadFromFile(filepath);
        if (configuration is not null && !configuration.HasStoredCategoryNames)
            // older files don't have these yet, fill them in memory
            configuration.FillMissingCategoryNames(useGlobalNames: true);
        return configuration;
    }

    public static bool ExportConfiguration(DBActionConfiguration configuration, string filepath)
    {
        return Configuration.SaveToFile(filepath, configuration);
    }

    public IEnumerable<DBActionConfiguration> GetAll()
    {
        // Files are loaded only once; after that the in-memory list, including
        // unsaved changes, is the source.
        if (!loaded)
        {
            loaded = true;
            // Because this is an iterator, the scan runs on the first MoveNext, not at the call;
            // files that load as null are skipped.
            var files = Directory.EnumerateFiles(GetConfigurationsDirectoryPath());
            foreach (var file in files)
            {
                var configuration = Configuration.LoadFromFile(file);
                if (configuration is not null)
                {
                    // Migration runs before the configuration joins the list, so older files are
                    // rewritten on disk during the first load.
                    MigrateCategoryNames(configuration, file);
                    list.Add(configuration);
                }
            }
        }

        foreach (var configuration in list)
            yield return configuration;
    }

    private static void MigrateCategoryNames(DBActionConfiguration ac, string filePath)
    {
        if (ac.HasStoredCategoryNames)
            return;

        // older configurations: fill in the names and re-save the file
        ac.FillMissingCategoryNames(useGlobalNames: true);
        DatabaseContext.Log?.Invoke($"Migrating category names into configuration {ac.Id}");
        Configuration.SaveToFile(filePath, ac);
    }

    public DBActionConfiguration? GetById(string? id)
    {
        if (string.IsNullOrEmpty(id))
            return null;

        // Drains GetAll to force the one-time directory load, since GetAll does nothing until
        // enumerated; the lookup is then a linear scan by exact id.
        foreach (var _ in GetAll()) ; // enumerate all

        foreach (var configuration in list)
            if (configuration.Id == id)
                return configuration;

        return null;
    }

    public DBActionConfiguration? GetDefault()
    {
        var id = AppSettings.Get("DefaultActionConfigurationId");
        return GetById(id);
    }

    public DBActionConfiguration? GetByDefaultSportType()
    {
        DBActionConfiguration? configuration = null;
        var defaultSport = AppSettings.Get("DefaultSportType");
        var configurations = GetAll().ToList();
        // If the default sport setting is empty or no configuration carries its localised name,
        // the one named after football is used, and the result is null when that is missing too.
        // Example: "Rugby" with no configuration named by label SportRugby returns the football
        // one.
        if (string.IsNullOrEmpty(defaultSport) || !configurations.Exists(x => x.Name == Labels.GetLabel($"Sport{defaultSport}")))
            configuration = configurations.Find(x => x.Name == Labels.GetLabel("SportFootball"));
        else
            configuration = configurations.Find(x => x.Name == Labels.GetLabel($"Sport{defaultSport}"));

        return configuration;
    }

    public void AddOrUpdate(DBActionConfiguration configuration)
    {
        foreach (var _ in GetAll()) ; // enumerate all
        // An id already in the list leaves the list unchanged, so the stored instance stays the
        // one from the first load or add.
        if (list.FindIndex(a => a.Id == configuration.Id) == -1)
            list.Add(configuration);
        if (!cacheUnsaved.ContainsKey(configuration.Id))
            cacheUnsaved[configuration.Id] = 1;
        // Removing the id from the deleted set lets a re-added configuration survive the next Save
        // instead of losing its file.
        cacheDeleted.Remove(configuration.Id);
    }

    public void Delete(DBActionConfiguration configuration)
    {
        list.Remove(configuration);
        cacheDeleted.Add(configuration.Id, 1);
    }

    ///  C -> List<configuration.Id>
    ///  E <- empty
    ///  K -> List<configuration.Id>
    public void Save()
    {
        ///  for each configuration.Id E
        foreach (var kv in cacheUnsaved)
        {
            string analysisId = kv.Key;
            // An id whose configuration has since been deleted is no longer in the list and is
            // skipped.
            DBActionConfiguration configuration = list.FirstOrDefault(a => a.Id == analysisId)!;
            if (configuration is not null)
            {
                string dir = GetConfigurationsDirectoryPath();
                Configuration.SaveToFile($"{dir}/{configuration.Id}.xml", configuration);
            }
        }

        cacheUnsaved.Clear();

        // Deletions run after writes and only remove files; the file stays on disk until this
        // point.
        foreach (var kv in cacheDeleted)
        {
            string id = kv.Key;

            string dir = GetConfigurationsDirectoryPath();
            string path = $"{dir}/{id}.xml";
            if (File.Exists(path))
                File.Delete(path);
        }

        cacheDeleted.Clear();
    }

    /// <summary>
    /// Builds a configuration for the default sport from a localised spreadsheet and writes it
    /// straight to disk, bypassing the unsaved cache and the in-memory list.
    /// </summary>
    public void Seed(string languageCode)
    {
        Action<string>? logger = DatabaseContext.Log;
        logger?.Invoke("Seed");
        logger?.Invoke("-languageCode: " + languageCode);

        var defaultSport = AppSettings.Get("DefaultSportType");
        Sports sport = Sports.Other;
        if (defaultSport is not null)
        {
            bool found = false;
            // The setting must match an enum name exactly, including case. Example: "Futsal"
            // selects Futsal, while "futsal" logs not found and keeps Other.
            foreach (Sports s in Enum.GetValues(typeof(Sports)))
            {
                if (defaultSport == s.ToString())
                {
                    sport = s;
                    found = true;
                    logger?.Invoke("-sportType: (found) " + s.ToString());
                    break;
                }
            }
            if (!found)
                logger?.Invoke("-sportType: (not found) " + sport.ToString());
        }
        else
        {
            logger?.Invoke("-sportType: (empty) " + sport.ToString());
        }

        var configuration = DBActionConfiguration.CreateNewActionConfiguration(sport.ToString());
        string basePath = AppContext.BaseDirectory;
        // Example: sport Handball with language en-GB reads UI/DAL/Database/Handball/db.en-GB.xlsx
        // under the application base directory.
        string seedFilePath = Path.Combine(basePath, "UI", "DAL", "Database", sport.ToString(), "db." + languageCode + ".xlsx");
        try
        {
            var workbook = new XLWorkbook(seedFilePath);
            if (workbook is not null)
            {
                // sheet 0 attack, 1 defense, 2 other 
                for (int worksheetNr = 0; worksheetNr < 3; worksheetNr++)
                {
                    var sheet = workbook.Worksheets.ElementAt(worksheetNr);
                    var range = sheet.Column(1); // A = 1, B = 2, C = 3  etc
                    // Skip(1) drops the first used cell of column A, the header. Each row gives
                    // name, recording type and hotkey from columns A to C, and non-text cells are
                    // read as empty.
                    foreach (var cell in range.Cells(usedCellsOnly: true).Skip(1))
                    {
                        if (!cell.Value.TryGetText(out string name))
                            name = string.Empty;
                        if (!cell.CellRight().Value.TryGetText(out string type))
                            type = string.Empty;
                        if (!cell.CellRight().CellRight().Value.TryGetText(out string hotkey))
                            hotkey = string.Empty;

                        var template = DBActionTemplate.CreateNew();
                        switch (worksheetNr)
                        {
                            case 0: template.ActionType = ActionType.Attacking; break;
                            case 1: template.ActionType = ActionType.Defending; break;
                            case 2: template.ActionType = ActionType.Other; break;
                        }
                        template.Name = name;
                        // Only the exact text "start/stop" selects start/stop recording; any other
                        // value, including empty, gives AddPast.
                        template.RecordingType = type == "start/stop" ? ActionRecordingType.StartStop : ActionRecordingType.AddPast;
                        template.RecordingHotkey = hotkey;
                        configuration.Actions.Add(template);
                    }
                }

                // sheet 3 players and labels
                foreach (var cell in workbook.Worksheets.ElementAt(3).Column(1).Cells(usedCellsOnly: true).Skip(1))
                {
                    DBPlayerOrLabel playerOrLabel = new();
                    // GetText throws on a non-text cell, which ends the whole seed through the
                    // catch below before the file is saved.
                    playerOrLabel.Name = cell.Value.GetText();
                    configuration.PlayersAndLabels.Add(playerOrLabel);
                }

                // the configuration is named after the localised sport
                configuration.Name = Labels.GetLabel("Sport" + sport.ToString());

                Configuration.SaveToFile(Path.Combine(GetConfigurationsDirectoryPath(), configuration.Id + ".xml"), configuration);
            }
        }
        catch (Exception e)
        {
            // Any failure, such as a missing spreadsheet or fewer than four worksheets, is only
            // reported and not rethrown.
            Console.WriteLine(e.Message);
            logger?.Invoke(e.Message);
        }
    }

    // must match the sport folders of the seed spreadsheets
    private enum Sports : int
    {
        Handball, Football, Futsal, Basketball, AmericanFootball, IceHockey, Other,
        Rugby, FlagFootball, Badminton
    }

}

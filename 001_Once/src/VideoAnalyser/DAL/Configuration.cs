/*
 * Reads and writes an action configuration as XML whose actionconfiguration root holds optional
 * categories, actions and players sections. LoadFromFile checks the root, copies its id, dbVersion
 * and name attributes, and then passes each section's subtree to the matching Load* reader.
 * SaveToXmlWriter and its three private Save* helpers write the same shape back. SaveToFile holds
 * DatabaseContext.Lock for the whole write. String lists are joined and split with
 * DatabaseContext's separator in both directions.
 */
namespace Once.VideoAnalyser.DAL;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using DynamicData;
using VideoAnalyser.Database.db;

public static class Configuration
{
    /// <summary>
    /// Returns null, after logging through DatabaseContext.Log, when the file can't be opened, when
    /// the first content node isn't an actionconfiguration element, or when any reader throws. With
    /// loadAllData false, only the three root attributes are filled. Parse errors from the lazy
    /// readers surface in this catch, so a single action missing its active, ordinal or type
    /// attribute fails the whole file rather than yielding a partial configuration.
    /// </summary>
    public static DBActionConfiguration? LoadFromFile(string filepath, bool loadAllData = true)
    {
        try
        {
            using (var xmlReader = XmlReader.Create(filepath))
            {
                // MoveToContent skips the XML declaration, comments and whitespace, so the name
                // test applies to the root element.
                if (xmlReader.MoveToContent() == XmlNodeType.Element
                    && xmlReader.Name == "actionconfiguration"
                    && xmlReader.NodeType == XmlNodeType.Element)
                {
                    var newConfiguration = new DBActionConfiguration();
                    newConfiguration.Id = xmlReader.GetAttribute("id");
                    newConfiguration.DbVersion = xmlReader.GetAttribute("dbVersion");
                    newConfiguration.Name = xmlReader.GetAttribute("name");

                    if (!loadAllData)
                    {
                        return newConfiguration;
                    }
                    
                    // Unknown elements are not skipped as a whole. Their children are visited in
                    // turn, so a section element nested inside one is still found.
                    while (xmlReader.Read())
                    {
                        if (xmlReader.NodeType == XmlNodeType.Element)
                        {
                            switch (xmlReader.Name)
                            {
                                case "categories":
                                    // The flag is set whenever the element is present, even if no
                                    // category inside it parses.
                                    LoadCategoriesFromXmlReader(xmlReader.ReadSubtree(), newConfiguration);
                                    newConfiguration.HasStoredCategoryNames = true;
                                    break;
                                case "actions":
                                    newConfiguration.Actions.AddRange(LoadFromXmlReader(xmlReader.ReadSubtree()));
                                    break;
                                case "players":
                                    newConfiguration.PlayersAndLabels.AddRange(LoadPlayersFromXmlReader(xmlReader.ReadSubtree()));
                                    break;
                            }
                        }
                    }

                    return newConfiguration;
                }
            }
        }
        catch (Exception exc)
        {
            DatabaseContext.Log?.Invoke("LoadActionConfiguration exception: " + exc);
        }

        return null;
    }

    /// <summary>
    /// Returns true once the file is written and false after logging any exception. The document is
    /// serialized into memory and copied out only afterwards. The target file is therefore created
    /// or truncated only after serialization has finished, and a failure while building the XML
    /// leaves an existing file as it was.
    /// </summary>
    public static bool SaveToFile(string filePath, DBActionConfiguration configuration)
    {
        DatabaseContext.Log?.Invoke("ExportActionConfiguration");
        DatabaseContext.Log?.Invoke("-filepath: " + filePath);

        // The wait comes before the try, so the finally releases only a lock this call actually
        // holds.
        DatabaseContext.Lock.Wait();
        try
        {
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", NewLineOnAttributes = true };
            var stream = new MemoryStream();
            var xmlWriter = XmlWriter.Create(stream, settings);
            xmlWriter.WriteStartDocument();
            SaveToXmlWriter(xmlWriter, configuration);
            xmlWriter.WriteEndDocument();

            // Closing flushes the writer into the memory stream. CloseOutput defaults to false, so
            // the stream stays open to be rewound and copied.
            xmlWriter.Close();
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                stream.Position = 0;
                stream.CopyTo(fileStream);
            }
            stream.Dispose();
        }
        catch (Exception exc)
        {
            DatabaseContext.Log?.Invoke("ExportActionConfiguration Failed: " + exc.ToString());
            return false;
        }
        finally
        {
            DatabaseContext.Lock.Release();
        }

        return true;
    }

    /// <summary>
    /// Fills CategoryNames from the category elements in the given subtree. Entries whose type
    /// isn't an ActionType name, or whose name is blank, are skipped without error. A later entry
    /// for the same type overwrites an earlier one. For example, type="Other" name="Misc" sets
    /// CategoryNames[Other] to Misc.
    /// </summary>
    public static void LoadCategoriesFromXmlReader(XmlReader reader, DBActionConfiguration configuration)
    {
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "category")
            {
                string? type = reader.GetAttribute("type");
                string? name = reader.GetAttribute("name");
                if (Enum.TryParse(type, out Once.VideoAnalyser.Infrastructure.Enums.ActionType actionType)
                    && !string.IsNullOrWhiteSpace(name))
                {
                    configuration.CategoryNames[actionType] = name;
                }
            }
        }
    }

    /// <summary>
    /// Lazily yields one template per action element, and nothing is read until the result is
    /// enumerated. The active, ordinal and type attributes are required: bool.Parse, int.Parse and
    /// Enum.Parse throw on a missing or malformed value. The remaining attributes are optional and
    /// get the defaults below. This matches SaveActionsToXmlWriter, which omits
    /// recordingHotkeyModifier when it is None and extraLabelsToShow when it is empty.
    /// </summary>
    public static IEnumerable<DBActionTemplate> LoadFromXmlReader(XmlReader reader)
    {
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "action")
            {
                var action = new DBActionTemplate
                {
                    Id = reader.GetAttribute("id"),
                    Name = reader.GetAttribute("name"),
                    Active = bool.Parse(reader.GetAttribute("active")),
                    Ordinal = int.Parse(reader.GetAttribute("ordinal")),
                    ActionType = (Once.VideoAnalyser.Infrastructure.Enums.ActionType)Enum.Parse(typeof(Once.VideoAnalyser.Infrastructure.Enums.ActionType), reader.GetAttribute("type"))
                };

                // Splitting an empty string would give one empty label, hence the check. For
                // example, "A__::__B" becomes A and B.
                string extraLabelsToShow = reader.GetAttribute("extraLabelsToShow") ?? "";
                if (!string.IsNullOrEmpty(extraLabelsToShow))
                {
                    action.ExtraLabelsToShow.AddRange(DatabaseContext.StringToStringList(extraLabelsToShow));
                }
                
                if (reader.GetAttribute("recordingType") != null)
                {
                    action.RecordingType = (Once.VideoAnalyser.Infrastructure.Enums.ActionRecordingType) Enum.Parse(typeof(Once.VideoAnalyser.Infrastructure.Enums.ActionRecordingType), reader.GetAttribute("recordingType"));
                }
                else
                {
                    action.RecordingType = Once.VideoAnalyser.Infrastructure.Enums.ActionRecordingType.Singleclick;
                }
                
                if (reader.GetAttribute("recordingHotkey") != null)
                {
                    action.RecordingHotkey = reader.GetAttribute("recordingHotkey");
                }

                if (reader.GetAttribute("recordingHotkeyModifier") != null)
                {
                    var modifier = reader.GetAttribute("recordingHotkeyModifier");
                    // An empty or unrecognised modifier is ignored, and the template keeps
                    // whatever value it already had.
                    if (!string.IsNullOrEmpty(modifier) && Enum.TryParse(modifier, out Avalonia.Input.KeyModifiers rhm))
                    {
                        action.RecordingHotKeyModifier = rhm;
                    }
                }
                
                if (reader.GetAttribute("visible") != null)
                {
                    action.Visible = bool.Parse(reader.GetAttribute("visible"));
                }
                else
                {
                    action.Visible = true;
                }

                // The offsets are read as a pair. When startOffset is present, endOffset must be
                // too, or int.Parse throws and the whole file fails to load.
                if (reader.GetAttribute("startOffset") != null)
                {
                    action.DefaultStart = int.Parse(reader.GetAttribute("startOffset"));
                    action.DefaultEnd = int.Parse(reader.GetAttribute("endOffset"));
                }

                yield return action;
            }
        }
    }

    /// <summary>
    /// Lazily yields one entry per player element. The id and name may be null, but a missing or
    /// malformed active attribute throws.
    /// </summary>
    public static IEnumerable<DBPlayerOrLabel> LoadPlayersFromXmlReader(XmlReader reader)
    {
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "player")
            {
                var player = new DBPlayerOrLabel
                {
                    Id = reader.GetAttribute("id"),
                    Name = reader.GetAttribute("name"),
                    Active = bool.Parse(reader.GetAttribute("active"))
                };
                
                yield return player;
            }
        }
    }

    /// <summary>
    /// Writes the fixed dbVersion literal rather than configuration.DbVersion. ToList snapshots
    /// each collection before it is written.
    /// </summary>
    public static void SaveToXmlWriter(XmlWriter xmlWriter, DBActionConfiguration configuration)
    {
        xmlWriter.WriteStartElement("actionconfiguration");
        xmlWriter.WriteAttributeString("dbVersion", "5.0.0");
        xmlWriter.WriteAttributeString("id", configuration.Id);
        xmlWriter.WriteAttributeString("name", configuration.Name);

        SaveCategoriesToXmlWriter(xmlWriter, configuration);
        SaveActionsToXmlWriter(xmlWriter, configuration.Actions.ToList());
        SavePlayersToXmlWriter(xmlWriter, configuration.PlayersAndLabels.ToList());

        xmlWriter.WriteEndElement();
    }

    /// <summary>
    /// Writes nothing when CategoryNames is empty, so a reload then leaves HasStoredCategoryNames
    /// unset. Otherwise it walks every ActionType in declaration order and writes one category
    /// element for each type whose GetCategoryName result is not null.
    /// </summary>
    private static void SaveCategoriesToXmlWriter(XmlWriter xmlWriter, DBActionConfiguration configuration)
    {
        if (configuration.CategoryNames.Count == 0)
        {
            return;
        }

        xmlWriter.WriteStartElement("categories");
        foreach (Once.VideoAnalyser.Infrastructure.Enums.ActionType actionType in Enum.GetValues(typeof(Once.VideoAnalyser.Infrastructure.Enums.ActionType)))
        {
            string? categoryName = configuration.GetCategoryName(actionType);
            if (categoryName is null)
            {
                continue;
            }

            xmlWriter.WriteStartElement("category");
            xmlWriter.WriteAttributeString("type", actionType.ToString());
            xmlWriter.WriteAttributeString("name", categoryName);
            xmlWriter.WriteEndElement();
        }
        xmlWriter.WriteEndElement();
    }

    /// <summary>
    /// The startOffset and endOffset attributes are always written together, which satisfies the
    /// loader's pairing rule. Booleans and enums go out through ToString, for example True and
    /// Singleclick, and bool.Parse and Enum.Parse read those back.
    /// </summary>
    private static void SaveActionsToXmlWriter(XmlWriter xmlWriter, List<DBActionTemplate> actionList)
    {
        xmlWriter.WriteStartElement("actions");

        for (int index = 0; index < actionList.Count; index++)
        {
            var action = actionList.ElementAt(index);
            xmlWriter.WriteStartElement("action");
            xmlWriter.WriteAttributeString("id", action.Id.ToString());
            xmlWriter.WriteAttributeString("name", action.Name);
            xmlWriter.WriteAttributeString("type", action.ActionType.ToString());
            xmlWriter.WriteAttributeString("ordinal", action.Ordinal.ToString());
            xmlWriter.WriteAttributeString("active", action.Active.ToString());
            xmlWriter.WriteAttributeString("startOffset", action.DefaultStart.ToString());
            xmlWriter.WriteAttributeString("endOffset", action.DefaultEnd.ToString());
            xmlWriter.WriteAttributeString("recordingType", action.RecordingType.ToString());
            xmlWriter.WriteAttributeString("recordingHotkey", action.RecordingHotkey.ToString());
            if (action.RecordingHotKeyModifier != Avalonia.Input.KeyModifiers.None)
            {
                xmlWriter.WriteAttributeString("recordingHotkeyModifier", action.RecordingHotKeyModifier.ToString());
            }
            xmlWriter.WriteAttributeString("visible", action.Visible.ToString());

            // Written only for a non-empty list, matching the loader's empty check. A label
            // containing the separator would come back as several labels.
            if (action.ExtraLabelsToShow.Count > 0)
            {
                xmlWriter.WriteAttributeString("extraLabelsToShow", DatabaseContext.StringListToString(action.ExtraLabelsToShow));
            }

            xmlWriter.WriteEndElement();
        }

        xmlWriter.WriteEndElement();
    }

    /// <summary>
    /// Only active entries are written, so inactive players and labels are dropped by a save and
    /// reload. Every active attribute written is True.
    /// </summary>
    private static void SavePlayersToXmlWriter(XmlWriter xmlWriter, List<DBPlayerOrLabel> playerList)
    {
        xmlWriter.WriteStartElement("players");

        for (int index = 0; index < playerList.Count; index++)
        {
            var player = playerList.ElementAt(index);
            if (!player.Active)
            {
                continue;
            }

            xmlWriter.WriteStartElement("player");
            xmlWriter.WriteAttributeString("id", player.Id.ToString());
            xmlWriter.WriteAttributeString("name", player.Name);
            xmlWriter.WriteAttributeString("active", player.Active.ToString());
            xmlWriter.WriteEndElement();
        }

        xmlWriter.WriteEndElement();
    }
}

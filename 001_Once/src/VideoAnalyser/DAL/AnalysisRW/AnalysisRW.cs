/*
 * Reads and writes a video analysis as an XML document: an analysis root with header attributes,
 * an empty info element, the analysis' own actions, and playlists that each carry full copies of
 * their actions. Load walks the document with one forward-only XmlReader and passes nested parts
 * to lazy iterators and sub-readers, so each part has to be read to its end before the caller
 * moves on. Save builds the whole document in memory before copying it out. Drawing elements keep
 * most settings in a string-keyed Properties map: the writer turns scalar entries into attributes
 * and list entries into child elements, and the reader rebuilds the known keys for each element
 * type, fills in defaults and renames a few legacy types.
 */
using NLog;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Infrastructure.Tracking;
using Once.VideoAnalyser.UI.DrawingSymbols.Migration;
using SkiaSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Once.VideoAnalyser.DAL.AnalysisRW
{
    /// <summary>
    /// The class holds no state. Every method works only on the reader, writer or objects passed to
    /// it. The element and attribute names on the write side have to match the ones the read side
    /// looks for, because nothing else links the two halves.
    /// </summary>
    public static class AnalysisRW
    {
        /// <summary>
        /// Parses a number that may use a comma or a dot as its decimal separator, so "1,5" and
        /// "1.5" both give 1.5. The comma is first replaced with a dot, then the text is parsed
        /// with a format whose decimal separator is a dot and whose group separator is empty. When
        /// the text does not parse, TryParse leaves the result at 0, so 0 is returned and no
        /// exception is thrown. A null argument throws at the Replace call.
        /// </summary>
        public static double ConvertStringToDouble(string value)
        {
            value = value.Replace(",", ".");
            // A CultureInfo created from a name is writable, so the separators below can be
            // changed on this instance without touching any shared culture data.
            NumberFormatInfo nfi = new CultureInfo("en-US").NumberFormat;
            nfi.NumberGroupSeparator = "";
            nfi.NumberDecimalSeparator = ".";
            double.TryParse(value, System.Globalization.NumberStyles.Any, nfi, out double result);
            return result;
        }


        /// <summary>
        /// Reads an analysis from the stream. With loadAllData false, only the root's attributes
        /// are read. With true, the actions and playlists are read as well. Returns null when the
        /// document does not start with an element or when the root has no dbVersion attribute.
        /// Other missing or malformed values make the parse calls throw instead of returning null.
        /// </summary>
        public static DBVideoAnalysis Load(Stream stream, bool loadAllData = false)
        {
            XmlReader xmlReader = XmlReader.Create(stream);
            // MoveToContent skips the XML declaration, comments and whitespace and stops on the
            // first content node. Any node other than an element there means the stream holds no
            // usable document.
            if (xmlReader.MoveToContent() != XmlNodeType.Element)
            {
                return null;
            }
            if (xmlReader.Name != "analysis" && xmlReader.NodeType != XmlNodeType.Element)
            {
                return null;
            }

            // dbVersion is the only attribute whose absence gives a null result. The other header
            // attributes are read as they are, and int.Parse and DateTime.ParseExact below throw
            // when type or creationDate is missing or malformed.
            if (xmlReader.GetAttribute("dbVersion") == null)
            {
                return null;
            }
            // The creation date has to match the pattern SaveToXmlWriter writes: a literal T and
            // Z, and a fraction of up to three digits that may be left out entirely. The two
            // DateTimeStyles flags treat the text as UTC and return a value of UTC kind. Changing
            // the pattern on only one side stops saved files from loading. FilePath records the
            // file name when the stream is a FileStream and a fixed placeholder otherwise.
            DBVideoAnalysis result = new DBVideoAnalysis
            {
                Id = xmlReader.GetAttribute("id"),
                DbVersion = xmlReader.GetAttribute("dbVersion"),
                Title = xmlReader.GetAttribute("title"),
                Type = int.Parse(xmlReader.GetAttribute("type")),
                CreationDate = DateTime.ParseExact(xmlReader.GetAttribute("creationDate"), "yyyy-MM-ddTHH:mm:ss.FFFZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                FilePath = stream is FileStream ? (stream as FileStream).Name : "<stream>",
                VideoFilePath = xmlReader.GetAttribute("videoFilepath"),
                ActionConfigurationId = xmlReader.GetAttribute("actionConfigurationId"),
            };
            // A header-only load stops here, so the actions and playlists collections stay exactly
            // as DBVideoAnalysis created them.
            if (!loadAllData)
            {
                return result;
            }

            // The first Read moves from the root element to its first child. Inside the loop,
            // start elements are handled and then skipped whole with ReadOuterXml. Any other node
            // is stepped over with Read. The loop ends when Read reports the end of the document.
            bool flag = xmlReader.Read();
            while (flag)
            {
                // IsStartElement first moves over whitespace and comments to the next content
                // node, then tests whether that node is a start tag.
                if (xmlReader.IsStartElement())
                {
                    if (xmlReader.Name == "actions")
                    {
                        // LoadVideoActions is a lazy iterator over a sub-reader limited to this
                        // actions element. This foreach drives it to the end. That has to happen
                        // before the outer reader is used again, because the sub-reader moves the
                        // same underlying reader.
                        foreach (DBVideoAction item in LoadVideoActions(xmlReader.ReadSubtree()))
                        {
                            result.VideoActions.Add(item);
                        }
                    }
                    if (xmlReader.Name == "playlists")
                    {
                        // Playlists are read the same way. Actions nested inside a playlist are
                        // consumed through this sub-reader, so the outer loop never meets them as
                        // a top-level actions element.
                        foreach (DBActionPlaylist item2 in LoadActionPlaylists(xmlReader.ReadSubtree()))
                        {
                            result.ActionPlaylists.Add(item2);
                        }
                    }
                    // Moves the reader past the current element. For elements that are neither
                    // actions nor playlists, such as the empty info element, this skips the
                    // element together with all its children.
                    xmlReader.ReadOuterXml();
                }
                else
                {
                    // Nodes that are not start tags, such as whitespace and the end tags left
                    // behind by the subtree reads, are stepped over one node at a time.
                    flag = xmlReader.Read();
                }
            }
            xmlReader.Dispose();
            return result;
        }

        /// <summary>
        /// Writes the analysis as XML indented with tabs, with each attribute on its own line. The
        /// document is built completely in a MemoryStream and only then copied to the target, so an
        /// exception during serialization leaves the target stream unwritten. The target is written
        /// from its current position and is neither flushed nor closed here.
        /// </summary>
        public static void Save(Stream stream, DBVideoAnalysis videoAnalysis)
        {
            MemoryStream memoryStream = new MemoryStream();
            XmlWriter xmlWriter = XmlWriter.Create(memoryStream, new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "\t",
                NewLineOnAttributes = true
            });
            // WriteStartDocument emits the XML declaration. WriteEndDocument closes any element
            // that is still open before the writer is closed.
            xmlWriter.WriteStartDocument();
            SaveToXmlWriter(xmlWriter, videoAnalysis);
            xmlWriter.WriteEndDocument();
            // Closing the writer flushes its buffered output into the memory stream. The stream
            // then has to be rewound, because writing leaves its position at the end and CopyTo
            // would otherwise copy nothing.
            xmlWriter.Close();
            memoryStream.Position = 0L;
            memoryStream.CopyTo(stream);
        }

        /// <summary>
        /// Writes one action element per entry, in list order, inside whatever element the caller
        /// has open. A null or empty list writes nothing and leaves the caller's actions element
        /// empty. Each action stores its scalar fields as attributes and always gets a players
        /// child and a drawingelements child. It gets a drawingdocument child only when a document
        /// is set. The same method serves the top-level actions and the actions of every playlist.
        /// </summary>
        private static void SaveVideoActionsToXmlWriter(ref XmlWriter xmlWriter, List<DBVideoAction> actions)
        {
            if (actions == null || actions.Count == 0)
            {
                return;
            }

            // ElementAt on a List indexes it directly. Actions are written in list order, which is
            // the order LoadVideoActions adds them back.
            for (int i = 0; i < actions.Count; i++)
            {
                DBVideoAction action = actions.ElementAt(i);
                xmlWriter.WriteStartElement("action");
                xmlWriter.WriteAttributeString("id", action.Id.ToString());
                xmlWriter.WriteAttributeString("actionName", action.ActionName);
                xmlWriter.WriteAttributeString("actionType", action.ActionType.ToString());
                // bool.ToString gives "True" or "False", and bool.Parse on the reading side
                // accepts both.
                xmlWriter.WriteAttributeString("isBad", action.IsBad.ToString());
                xmlWriter.WriteAttributeString("isFavorite", action.IsFavorite.ToString());
                xmlWriter.WriteAttributeString("isGood", action.IsGood.ToString());
                xmlWriter.WriteAttributeString("remark", action.Remark);
                xmlWriter.WriteAttributeString("videoFilepath", action.VideoFilepath);
                // Times are kept as seconds in the model and written as TimeSpan text in its
                // default constant format, which LoadVideoActions reads back with TimeSpan.Parse.
                // For example, 65.5 seconds is written as 00:01:05.5000000 and read back as 65.5.
                xmlWriter.WriteAttributeString("startTime", TimeSpan.FromSeconds(action.StartTime).ToString());
                xmlWriter.WriteAttributeString("endTime", TimeSpan.FromSeconds(action.EndTime).ToString());
                // The attribute is left out when there are no extra labels. The loader treats a
                // missing attribute and an empty one the same way and adds nothing.
                if (action.ExtraLabelsToShow.Count > 0)
                {
                    xmlWriter.WriteAttributeString("extraLabelsToShow", DatabaseContext.StringListToString(action.ExtraLabelsToShow));
                }
                // Save FieldMapper
                string fieldMapperXml = action.FieldMapper.Serialize();
                // The serialized field mapper is stored as an attribute value, so the writer
                // escapes any markup characters in it. On load the unescaped text goes to
                // LoadFieldMapper. When the attribute is missing or empty, the temporal point
                // mapper is cleared instead.
                xmlWriter.WriteAttributeString("fieldMapper", fieldMapperXml);
                xmlWriter.WriteStartElement("players");
                // Each entry becomes an empty player element whose name attribute holds the
                // entry's ToString text. The players element itself is written even when there are
                // no entries.
                if (action.PlayersAndLabels.Count > 0)
                {
                    for (int j = 0; j < action.PlayersAndLabels.Count; j++)
                    {
                        xmlWriter.WriteStartElement("player");
                        xmlWriter.WriteAttributeString("name", action.PlayersAndLabels[j].ToString());
                        xmlWriter.WriteEndElement();
                    }
                }
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("drawingelements");
                // Each drawing element is written through SaveDBDrawingElementToXmlWriter, which
                // opens and closes its own drawingelement child inside this container.
                for (int j = 0; j < action.DrawingElements.Count; j++)
                {
                    SaveDBDrawingElementToXmlWriter(action.DrawingElements.ElementAt(j), xmlWriter);
                }
                xmlWriter.WriteEndElement();
                // The drawing document is written as element text, escaped by the writer. On load,
                // ReadElementContentAsString returns it with the escaping undone.
                if (action.DrawingDocument != null)
                {
                    xmlWriter.WriteStartElement("drawingdocument");
                    xmlWriter.WriteString(action.DrawingDocument);
                    xmlWriter.WriteEndElement();
                }
                // Closes the action element opened at the top of the loop. The players,
                // drawingelements and optional drawingdocument children have to be closed before
                // this point.
                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes one drawingelement: fixed attributes first, then the Properties map in two
        /// passes, and finally a camera child. The first pass writes entries whose value is not a
        /// List&lt;T&gt; as attributes named after their keys. The second pass writes List&lt;T&gt;
        /// entries as child elements. XmlWriter only accepts attributes while a start tag is still
        /// open, which is why the scalar pass has to run before any child is written. Every
        /// property value must be non-null, because both filters call GetType on it.
        /// </summary>
        private static void SaveDBDrawingElementToXmlWriter(DBDrawingElement drawingElement, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("drawingelement");
            xmlWriter.WriteAttributeString("id", drawingElement.Id.ToString());
            xmlWriter.WriteAttributeString("type", drawingElement.Type.ToString());
            // Each time is written twice: as TimeSpan text, and as seconds in round-trip "R"
            // format with the invariant culture. LoadDBDrawingElement prefers the _seconds
            // attribute and falls back to the TimeSpan text only when _seconds is absent, so both
            // forms should be kept in step.
            xmlWriter.WriteAttributeString("drawingTimeStart", TimeSpan.FromSeconds(drawingElement.DrawingTimeStart).ToString());
            xmlWriter.WriteAttributeString("drawingTimeStart_seconds", drawingElement.DrawingTimeStart.ToString("R", CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("drawingTimeEnd", TimeSpan.FromSeconds(drawingElement.DrawingTimeEnd).ToString());
            xmlWriter.WriteAttributeString("drawingTimeEnd_seconds", drawingElement.DrawingTimeEnd.ToString("R", CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("isChromaKeyOn", drawingElement.IsChromaKeyOn.ToString());

            // The filter keeps values that are not generic, or that are generic with a definition
            // other than List<>. For a List<double[]>, GetGenericTypeDefinition returns List<>
            // itself, so such lists go to the second pass. Other generic types, such as a
            // dictionary, pass this filter but match none of the type checks below and are not
            // written.
            foreach (KeyValuePair<string, object> item2 in drawingElement.Properties.Where((a) => !a.Value.GetType().IsGenericType || !a.Value.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(List<>))))
            {
                // The type checks are not an else-if chain. The double and string branches do not
                // continue, but none of the later checks can match the same value, so each entry
                // is written at most once. Values of types not tested here, such as int or float,
                // are skipped without notice.
                if (item2.Value is double)
                {
                    xmlWriter.WriteAttributeString(item2.Key, DatabaseContext.ConvertToString(item2.Value as double?));
                }
                if (item2.Value is string)
                {
                    xmlWriter.WriteAttributeString(item2.Key, item2.Value.ToString());
                }
                // Byte arrays, which hold colors, are written as their decimal values joined by
                // spaces, so {255, 0, 0, 128} becomes "255 0 0 128". The loader splits on spaces
                // and parses four bytes back. Any exception while writing this one attribute is
                // caught and ignored, and the loop moves on to the next entry.
                if (item2.Value is byte[])
                {
                    string text = string.Join(" ", item2.Value as byte[]);
                    try
                    {
                        xmlWriter.WriteAttributeString(item2.Key, text);
                    }
                    catch
                    {
                    }
                    continue;
                }
                if (item2.Value is double[])
                {
                    // double[] entries, such as Position and Size, become a single attribute
                    // string. The loader splits that string on spaces and reads back as many
                    // numbers as the element type expects.
                    xmlWriter.WriteAttributeString(item2.Key, DatabaseContext.ConvertToString(item2.Value as double[]));
                    continue;
                }
                // SKPoint values are written as a two-number array of X and Y, the same shape as
                // double[] entries. This lets the loader read TrackingBoundingBoxSize and
                // TrackingBoundingBoxPosition back into points from two numbers.
                if (item2.Value is SKPoint)
                {
                    xmlWriter.WriteAttributeString(item2.Key, DatabaseContext.ConvertToString([((SKPoint)item2.Value).X, ((SKPoint)item2.Value).Y]));
                    continue;
                }
                if (item2.Value is bool)
                {
                    xmlWriter.WriteAttributeString(item2.Key, item2.Value.ToString());
                    continue;
                }
            }
            // The second pass handles List<T> values, and only three shapes are written.
            // TrackingInfo becomes a trackinginfo element, KeyFrames becomes an animations
            // element, and any List<double[]> becomes an element named after its key. Other list
            // types are skipped. Because the key becomes an element name, a List<double[]> key has
            // to be a valid XML name.
            foreach (KeyValuePair<string, object> item3 in drawingElement.Properties.Where((a) => a.Value.GetType().IsGenericType && a.Value.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(List<>))))
            {
                if (item3.Key == "TrackingInfo")
                {
                    List<TrackingInfo> list = item3.Value as List<TrackingInfo>;
                    // Each tracking box becomes a bbox child. The count attribute here, like the
                    // other count attributes in this method, is written but not read back by
                    // LoadDBDrawingElement.
                    xmlWriter.WriteStartElement("trackinginfo");
                    xmlWriter.WriteAttributeString("count", list.Count.ToString());
                    foreach (TrackingInfo item4 in list)
                    {
                        xmlWriter.WriteStartElement("bbox");
                        // Offset is written as X then Y, and size as Width then Height, which is
                        // the order the loader uses to build the SKPoint and the SKSize.
                        xmlWriter.WriteAttributeString("offset", DatabaseContext.ConvertToString([item4.BoundingBoxOffset.X, item4.BoundingBoxOffset.Y]));
                        xmlWriter.WriteAttributeString("size", DatabaseContext.ConvertToString([item4.BoundingBoxSize.Width, item4.BoundingBoxSize.Height]));
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }
                if (item3.Key == "KeyFrames")
                {
                    List<List<LegacyKeyFrame>> list2 = item3.Value as List<List<LegacyKeyFrame>>;

                    // Animations are nested three levels deep: the animations element, one
                    // animation per inner list, and inside each a keyframes element with one
                    // keyframe per entry. The loader starts a new inner list at every animation
                    // element and appends each keyframe to the latest one, so this order has to be
                    // kept. IsTrackingStatic is also written on the animations element, where the
                    // loader reads it back.
                    xmlWriter.WriteStartElement("animations");
                    xmlWriter.WriteAttributeString("count", list2.Count.ToString());
                    xmlWriter.WriteAttributeString("isTrackingStatic", drawingElement.GetValueOrDefault<bool>("IsTrackingStatic").ToString());
                    foreach (List<LegacyKeyFrame> item5 in list2)
                    {
                        xmlWriter.WriteStartElement("animation");
                        xmlWriter.WriteStartElement("keyframes");
                        xmlWriter.WriteAttributeString("count", item5.Count.ToString());
                        foreach (LegacyKeyFrame item6 in item5)
                        {
                            xmlWriter.WriteStartElement("keyframe");
                            // Keyframe times use round-trip "R" formatting with the invariant
                            // culture, so the exact double comes back on load. Positions are
                            // written as X and Y.
                            xmlWriter.WriteAttributeString("time", item6.Time.ToString("R", CultureInfo.InvariantCulture));
                            xmlWriter.WriteAttributeString("position", DatabaseContext.ConvertToString(new List<double> { item6.Position.X, item6.Position.Y }.ToArray()));
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }
                // Any List<double[]> other than CenterSizes becomes a series of center children,
                // each holding one array as text. The loader reads these back only under the names
                // Centers, Points, PointVectors and AreaCenters, and keeps only arrays of two or
                // four numbers.
                if ((item3.Value is List<double[]>) && item3.Key != "CenterSizes")
                {
                    xmlWriter.WriteStartElement(item3.Key);
                    xmlWriter.WriteAttributeString("count", (item3.Value as List<double[]>).Count.ToString());
                    List<double[]> list3 = item3.Value as List<double[]>;
                    for (int i = 0; i < list3.Count; i++)
                    {
                        double[] value = list3.ElementAt(i);
                        xmlWriter.WriteStartElement("center");
                        xmlWriter.WriteString(DatabaseContext.ConvertToString(value));
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }
                else if ((item3.Value is List<double[]>) && item3.Key == "CenterSizes")
                {
                    xmlWriter.WriteStartElement(item3.Key);
                    xmlWriter.WriteAttributeString("count", (item3.Value as List<double[]>).Count.ToString());
                    List<double[]> list3 = item3.Value as List<double[]>;
                    for (int i = 0; i < list3.Count; i++)
                    {
                        double[] value = list3.ElementAt(i);
                        xmlWriter.WriteStartElement("centersize");
                        xmlWriter.WriteString(DatabaseContext.ConvertToString(value));
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }
            }

            // A camera child is written for every drawing element, so CameraInfo has to be set.
            // The loader rebuilds CameraInfo from the distance, height, fov and tiltAngle
            // attributes.
            xmlWriter.WriteStartElement("camera");
            xmlWriter.WriteAttributeString("distance", DatabaseContext.ConvertToString(drawingElement.CameraInfo.Distance));
            xmlWriter.WriteAttributeString("fov", DatabaseContext.ConvertToString(drawingElement.CameraInfo.FieldOfView));
            xmlWriter.WriteAttributeString("height", DatabaseContext.ConvertToString(drawingElement.CameraInfo.Height));
            xmlWriter.WriteAttributeString("tiltAngle", DatabaseContext.ConvertToString(drawingElement.CameraInfo.TiltAngle));
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes the root element and everything below it. Header attributes come first, then an
        /// empty info element, the analysis' own actions, and a playlists element. Each playlist in
        /// it carries full copies of its actions rather than references, so an action that belongs
        /// to both the analysis and a playlist is written in both places.
        /// </summary>
        private static void SaveToXmlWriter(XmlWriter xmlWriter, DBVideoAnalysis videoAnalysis)
        {
            xmlWriter.WriteStartElement("analysis");
            xmlWriter.WriteAttributeString("dbVersion", videoAnalysis.DbVersion);
            xmlWriter.WriteAttributeString("id", videoAnalysis.Id.ToString());
            xmlWriter.WriteAttributeString("title", videoAnalysis.Title);
            xmlWriter.WriteAttributeString("type", videoAnalysis.Type.ToString());
            // ToUniversalTime treats a value of unspecified kind as local time. The result is
            // written with a literal Z and no offset, in the same pattern Load parses.
            xmlWriter.WriteAttributeString("creationDate", videoAnalysis.CreationDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.FFFZ", CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("videoFilepath", videoAnalysis.VideoFilePath);
            xmlWriter.WriteAttributeString("actionConfigurationId", videoAnalysis.ActionConfigurationId);
            // The info element is always written empty, and Load skips it whole.
            xmlWriter.WriteStartElement("info");
            xmlWriter.WriteEndElement();
            xmlWriter.WriteStartElement("actions");
            // Collections are copied to lists before writing so they can be indexed. The same
            // local variable is reused below for each playlist's actions.
            List<DBVideoAction> actions = videoAnalysis.VideoActions.ToList();
            SaveVideoActionsToXmlWriter(ref xmlWriter, actions);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteStartElement("playlists");
            List<DBActionPlaylist> actionPlaylists = videoAnalysis.ActionPlaylists.ToList();
            // Each playlist is written with its id, its name and an actions child.
            // LoadActionPlaylists needs that child to find the playlist's actions.
            for (int i = 0; i < actionPlaylists.Count(); i++)
            {
                DBActionPlaylist actionPlaylist = actionPlaylists.ElementAt(i);
                xmlWriter.WriteStartElement("playlist");
                xmlWriter.WriteAttributeString("id", actionPlaylist.Id.ToString());
                xmlWriter.WriteAttributeString("playlistName", actionPlaylist.PlaylistName);
                xmlWriter.WriteStartElement("actions");
                // Loading creates separate action objects for these nested copies. After a round
                // trip, the only link between a playlist action and its top-level counterpart is
                // the shared id.
                actions = actionPlaylist.VideoActions.ToList();
                SaveVideoActionsToXmlWriter(ref xmlWriter, actions);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Lazily yields one playlist per playlist element as the caller enumerates. For each
        /// playlist it jumps to the next actions element and reads that element's actions through a
        /// sub-reader. This relies on every playlist having an actions child, which SaveToXmlWriter
        /// always writes. Without one, ReadToFollowing would move on to the actions of a later
        /// playlist.
        /// </summary>
        private static IEnumerable<DBActionPlaylist> LoadActionPlaylists(XmlReader xmlReader)
        {
            while (xmlReader.Read())
            {
                // Only playlist start tags begin a new playlist. All other nodes, including end
                // tags, are passed over.
                if (xmlReader.Name == "playlist" && xmlReader.NodeType == XmlNodeType.Element)
                {
                    DBActionPlaylist actionConfigurationPlaylist = new DBActionPlaylist
                    {
                        Id = xmlReader.GetAttribute("id"),
                        PlaylistName = xmlReader.GetAttribute("playlistName")
                    };
                    xmlReader.ReadToFollowing("actions");
                    // The foreach drives the nested iterator to the end before the playlist is
                    // yielded. That puts the reader past this playlist's actions before the next
                    // playlist is searched for.
                    foreach (DBVideoAction item in LoadVideoActions(xmlReader.ReadSubtree()))
                    {
                        actionConfigurationPlaylist.VideoActions.Add(item);
                    }
                    yield return actionConfigurationPlaylist;
                }
            }
        }

        /// <summary>
        /// Lazily yields one action per action start tag and passes over every other node.
        /// isFavorite, isGood, isBad, startTime, endTime and actionType are required: if any is
        /// missing, its parse call throws, which ends the enumeration and the whole Load. id,
        /// remark, actionName and videoFilepath stay null when absent.
        /// </summary>
        private static IEnumerable<DBVideoAction> LoadVideoActions(XmlReader xmlReader)
        {
            while (xmlReader.Read())
            {
                // Only start tags named action produce an action. End tags and all other nodes are
                // skipped.
                if (!(xmlReader.Name == "action") || xmlReader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                DBVideoAction action = new DBVideoAction();
                action.Id = xmlReader.GetAttribute("id");
                action.IsFavorite = bool.Parse(xmlReader.GetAttribute("isFavorite"));
                action.IsGood = bool.Parse(xmlReader.GetAttribute("isGood"));
                action.IsBad = bool.Parse(xmlReader.GetAttribute("isBad"));
                action.StartTime = TimeSpan.Parse(xmlReader.GetAttribute("startTime")).TotalSeconds;
                action.EndTime = TimeSpan.Parse(xmlReader.GetAttribute("endTime")).TotalSeconds;
                action.Remark = xmlReader.GetAttribute("remark");
                // actionType holds the enum member name written by ToString. Enum.Parse also
                // accepts a numeric string, but an unknown name makes it throw.
                action.ActionType = (ActionType)Enum.Parse(typeof(ActionType), xmlReader.GetAttribute("actionType"));
                action.ActionName = xmlReader.GetAttribute("actionName");
                action.VideoFilepath = xmlReader.GetAttribute("videoFilepath");

                // A missing attribute becomes an empty string, so a missing attribute and an empty
                // one both skip the label parsing below.
                string text = xmlReader.GetAttribute("extraLabelsToShow") ?? "";
                if (!string.IsNullOrEmpty(text))
                {
                    action.ExtraLabelsToShow.AddRange(DatabaseContext.StringToStringList(text));
                }

                // Load FieldMapper if present
                string fieldMapperXml = xmlReader.GetAttribute("fieldMapper") ?? "";
                // When no mapper is stored, the action's temporal point mapper is emptied, so the
                // action starts with no mapped points.
                if (string.IsNullOrEmpty(fieldMapperXml))
                {
                    action.FieldMapper.TemporalPointMapper.RemoveAll();
                }
                else
                {
                    action.LoadFieldMapper(fieldMapperXml);
                }

                // The using block reads only the current action's children. The first Read puts
                // the sub-reader on the action element itself, so the loop starts at its first
                // child. Disposing the sub-reader leaves the parent reader on the action's end tag
                // before the action is yielded.
                using (XmlReader xmlReader2 = xmlReader.ReadSubtree())
                {
                    xmlReader2.Read();
                    while (xmlReader2.Read())
                    {
                        if (xmlReader2.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        string name = xmlReader2.Name;
                        // The branching works as follows: a players element falls through to the
                        // code after the if block, drawingelements and drawingdocument are handled
                        // inside it, and every other element just continues with the next node.
                        if (!(name == "players"))
                        {
                            if (name == "drawingelements")
                            {
                                using XmlReader xmlReader5 = xmlReader2.ReadSubtree();
                                // Each drawing sub-reader is disposed at the end of its using
                                // scope. That moves xmlReader2 to the end tag of drawingelements,
                                // so the loop does not visit the drawings again. Null entries come
                                // from elements LoadDBDrawingElement rejects; they are filtered
                                // here as well as in LoadDrawings.
                                foreach (DBDrawingElement item in LoadDrawings(xmlReader5))
                                {
                                    if (item != null)
                                    {
                                        action.DrawingElements.Add(item);
                                    }
                                }
    }
    else
    {
        if (name == "drawingdocument")
        {
            using XmlReader xmlReader4 = xmlReader2.ReadSubtree();
            // The first Read places the sub-reader on the drawingdocument element, which
            // ReadElementContentAsString needs. It returns the element's text with the escaping
            // undone.
            xmlReader4.Read();
            action.DrawingDocument = xmlReader4.ReadElementContentAsString();
        }
        continue;
    }
                            continue;
                        }
                        using XmlReader xmlReader3 = xmlReader2.ReadSubtree();
                        // Every player name in the players element is appended, so several players
                        // elements in one action add up. A player without a name attribute is
                        // added as null.
                        action.PlayersAndLabels.AddRange(LoadVideoActionPlayersAndLabels(xmlReader3));
                    }
                }
                yield return action;
            }
        }

        /// <summary>
        /// Yields the name attribute of each player element in document order, or null for a player
        /// without one. All other nodes are passed over.
        /// </summary>
        private static IEnumerable<string> LoadVideoActionPlayersAndLabels(XmlReader xmlReader)
        {
            while (xmlReader.Read())
            {
                if(xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "player")
                {
                    string player = xmlReader.GetAttribute("name");
                    yield return player;
                }
            }

        }

        /// <summary>
        /// Yields, in document order, each drawing element that LoadDBDrawingElement accepts.
        /// LoadDBDrawingElement reads the element's children through its own sub-reader, so when it
        /// returns, the reader sits on that element's end tag and this loop continues with the next
        /// node.
        /// </summary>
        private static IEnumerable<DBDrawingElement> LoadDrawings(XmlReader xmlReader)
        {
            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "drawingelement")
                {
                    DBDrawingElement drawingElement = LoadDBDrawingElement(xmlReader);
                    if (drawingElement != null)
                    {
                        yield return drawingElement;
                    }
                }

            }
        }

        /// <summary>
        /// Builds a DBDrawingElement from a drawingelement start tag and returns null for any other
        /// node. The common attributes are read first. Then one block per group of type names adds
        /// the attributes that group uses, fills defaults for missing ones and renames some legacy
        /// types. After that the child elements are read: tracking boxes, point lists, animations
        /// and the camera. An attribute that a block splits or parses without a null check throws
        /// when missing, and the exception leaves this method unless that block catches it.
        /// </summary>
        private static DBDrawingElement LoadDBDrawingElement(XmlReader xmlReader)
        {
            if (xmlReader.NodeType != XmlNodeType.Element || xmlReader.Name != "drawingelement")
            {
                return null;
            }
            DBDrawingElement result = new DBDrawingElement
            {
                Id = xmlReader.GetAttribute("id"),
                Type = xmlReader.GetAttribute("type")
            };
            // The _seconds form holds the exact double written with "R" and is read with the
            // invariant culture. The TimeSpan form is the fallback, and TimeSpan.Parse throws when
            // neither attribute is present.
            if (xmlReader.GetAttribute("drawingTimeStart_seconds") != null)
            {
                result.DrawingTimeStart = double.Parse(xmlReader.GetAttribute("drawingTimeStart_seconds"), CultureInfo.InvariantCulture);
            } else
            {
                result.DrawingTimeStart = TimeSpan.Parse(xmlReader.GetAttribute("drawingTimeStart")).TotalSeconds;
            }
            if(xmlReader.GetAttribute("drawingTimeEnd_seconds") != null)
            {
                result.DrawingTimeEnd = double.Parse(xmlReader.GetAttribute("drawingTimeEnd_seconds"), CultureInfo.InvariantCulture);
            }
            else
            {
                result.DrawingTimeEnd = TimeSpan.Parse(xmlReader.GetAttribute("drawingTimeEnd")).TotalSeconds;
            }
            // isChromaKeyOn is required for every type; bool.Parse throws when it is missing.
            result.IsChromaKeyOn = bool.Parse(xmlReader.GetAttribute("isChromaKeyOn"));
            // The trail color block runs for every type. HasTrailColor is stored only when its
            // attribute exists, and it is forced to false when no TrailColor is given. So a stored
            // true always comes with a four-byte TrailColor.
            if (xmlReader.GetAttribute("HasTrailColor") != null)
            {
                bool flag = bool.Parse(xmlReader.GetAttribute("HasTrailColor"));

                if (xmlReader.GetAttribute("TrailColor") != null)
                {
                    // Colors are four space-separated byte values. Fewer than four tokens throws
                    // an IndexOutOfRangeException, and a value outside 0 to 255 makes byte.Parse
                    // throw an OverflowException.
                    string[] array24 = xmlReader.GetAttribute("TrailColor").Split(' ');
                    result.Properties.Add("TrailColor", new byte[4]
                    {
                            byte.Parse(array24[0]),
                            byte.Parse(array24[1]),
                            byte.Parse(array24[2]),
                            byte.Parse(array24[3])
                    });
                }
                else
                {
                    flag = false;
                }

                result.Properties.Add("HasTrailColor", flag);
            }
            // TerrainLine requires Position and reads it as two numbers through
            // ConvertStringToDouble, so "0,5 0,25" and "0.5 0.25" give the same point. Color is
            // optional, while ShadowColor defaults to a zero-filled four-byte array.
            if (result.Type == "TerrainLine")
            {
                string[] array = xmlReader.GetAttribute("Position").Split(' ');

                result.Properties.Add("Position", new double[2]
                {
                    ConvertStringToDouble(array[0]),
                    ConvertStringToDouble(array[1])
                });

                if (xmlReader.GetAttribute("Color") != null)
                {
                    string[] array2 = xmlReader.GetAttribute("Color").Split(' ');
                    result.Properties.Add("Color", new byte[4]
                    {
                        byte.Parse(array2[0]),
                        byte.Parse(array2[1]),
                        byte.Parse(array2[2]),
                        byte.Parse(array2[3])
                    });
                }
                if (xmlReader.GetAttribute("ShadowColor") != null)
                {
                    string[] array3 = xmlReader.GetAttribute("ShadowColor").Split(' ');
                    result.Properties.Add("ShadowColor", new byte[4]
                    {
                        byte.Parse(array3[0]),
                        byte.Parse(array3[1]),
                        byte.Parse(array3[2]),
                        byte.Parse(array3[3])
                    });
                }
                else
                {
                    result.Properties.Add("ShadowColor", new byte[4]);
                }
            }
            // The three plain text types share this block. Position is required. Most other
            // settings get defaults when missing: FontSize 14, LineSpacing 1, alignment Left, font
            // Arial, not bold, not italic, and Opacity 75. An empty FontFamilyName counts as
            // missing.
            if (result.Type == "SimpleText2D" || result.Type ==  "SimpleText2DWithTriangle" || result.Type == "SimpleText2DStaticTracking")
            {
                string[] array4 = xmlReader.GetAttribute("Position").Split(' ');

                result.Properties.Add("Position", new double[2]
                {
                    ConvertStringToDouble(array4[0]),
                    ConvertStringToDouble(array4[1])
                });
                if (xmlReader.GetAttribute("Size") != null)
                {
                    string[] array5 = xmlReader.GetAttribute("Size").Split(' ');
                    result.Properties.Add("Size", new double[2]
                    {
                        ConvertStringToDouble(array5[0]),
                        ConvertStringToDouble(array5[1])
                    });
                }
                if (xmlReader.GetAttribute("Text") != null)
                {
                    result.Properties.Add("Text", xmlReader.GetAttribute("Text"));
                }
                // FontSize, LineSpacing and Opacity go through ConvertStringToDouble, so a
                // malformed value becomes 0 instead of raising an error.
                if (xmlReader.GetAttribute("FontSize") != null)
                {
                    result.Properties.Add("FontSize", ConvertStringToDouble(xmlReader.GetAttribute("FontSize")));
                }
                else
                {
                    result.Properties.Add("FontSize", 14.0);
                }

                if (xmlReader.GetAttribute("LineSpacing") != null)
                {
                    result.Properties.Add("LineSpacing", ConvertStringToDouble(xmlReader.GetAttribute("LineSpacing")));
                }
                else
                {
                    result.Properties.Add("LineSpacing", 1.0);
                }

                if (xmlReader.GetAttribute("TextAlignment") != null)
                {
                    result.Properties.Add("TextAlignment", xmlReader.GetAttribute("TextAlignment"));
                } 
                else
                {
                    result.Properties.Add("TextAlignment", "Left");
                }

                if (!string.IsNullOrEmpty(xmlReader.GetAttribute("FontFamilyName")))
                {
                    result.Properties.Add("FontFamilyName", xmlReader.GetAttribute("FontFamilyName"));
                } else
                {
                    result.Properties.Add("FontFamilyName", "Arial");
                }
                if (xmlReader.GetAttribute("IsBold") != null)
                {
                    result.Properties.Add("IsBold", bool.Parse(xmlReader.GetAttribute("IsBold")));
                }
                else
                {
                    result.Properties.Add("IsBold", false);
                }
                if (xmlReader.GetAttribute("IsItalic") != null)
                {
                    result.Properties.Add("IsItalic", bool.Parse(xmlReader.GetAttribute("IsItalic")));
                }
                else
                {
                    result.Properties.Add("IsItalic", false);
                }
                if (xmlReader.GetAttribute("Color") != null)
                {
                    string[] array2 = xmlReader.GetAttribute("Color").Split(' ');
                    result.Properties.Add("Color", new byte[4]
                    {
                        byte.Parse(array2[0]),
                        byte.Parse(array2[1]),
                        byte.Parse(array2[2]),
                        byte.Parse(array2[3])
                    });
                }
                if (xmlReader.GetAttribute("FillColor") != null)
                {
                    string[] array3 = xmlReader.GetAttribute("FillColor").Split(' ');
                    result.Properties.Add("FillColor", new byte[4]
                    {
                        byte.Parse(array3[0]),
                        byte.Parse(array3[1]),
                        byte.Parse(array3[2]),
                        byte.Parse(array3[3])
                    });
                }
                if (xmlReader.GetAttribute("ShineColor") != null)
                {
                    string[] array6 = xmlReader.GetAttribute("ShineColor").Split(' ');
                    result.Properties.Add("ShineColor", new byte[4]
                    {
                        byte.Parse(array6[0]),
                        byte.Parse(array6[1]),
                        byte.Parse(array6[2]),
                        byte.Parse(array6[3])
                    });
                }
                // Only SimpleText2D reads the 3D flags and the timer here.
                // SimpleText2DStaticTracking gets its IsTimer in a separate block further down, so
                // the key is never added twice.
                if(result.Type == "SimpleText2D")
                {
                    if (xmlReader.GetAttribute("Transform3DText") != null)
                    {
                        result.Properties.Add("Transform3DText", bool.Parse(xmlReader.GetAttribute("Transform3DText")));
                    }
                    else
                    {
                        result.Properties.Add("Transform3DText", false);
                    }

                    if (xmlReader.GetAttribute("Draw3DText") != null)
                    {
                        result.Properties.Add("Draw3DText", bool.Parse(xmlReader.GetAttribute("Draw3DText")));
                    }
                    else
                    {
                        result.Properties.Add("Draw3DText", false);
                    }

                    if (xmlReader.GetAttribute("IsTimer") != null)
                    {
                        bool isTimer = bool.Parse(xmlReader.GetAttribute("IsTimer"));
                        result.Properties.Add("IsTimer", isTimer);
                        // LineDecorationColor is read only for timers. When IsTimer is false, the
                        // attribute is ignored even if present.
                        if (isTimer && xmlReader.GetAttribute("LineDecorationColor") != null)
                        {
                            string[] array6 = xmlReader.GetAttribute("LineDecorationColor").Split(' ');
                            result.Properties.Add("LineDecorationColor", new byte[4]
                            {
                                byte.Parse(array6[0]),
                                byte.Parse(array6[1]),
                                byte.Parse(array6[2]),
                                byte.Parse(array6[3])
                            });
                        }
                    }
                    else
                    {
                        result.Properties.Add("IsTimer", false);
                    }
                }
                if(result.Type == "SimpleText2DWithTriangle")
                {
                    if (xmlReader.GetAttribute("DecorationColor") != null)
                    {
                        string[] array6 = xmlReader.GetAttribute("DecorationColor").Split(' ');
                        result.Properties.Add("DecorationColor", new byte[4]
                        {
                            byte.Parse(array6[0]),
                            byte.Parse(array6[1]),
                            byte.Parse(array6[2]),
                            byte.Parse(array6[3])
                        });
                    }
                }
                if (xmlReader.GetAttribute("Opacity") != null)
                {
                    result.Properties.Add("Opacity", ConvertStringToDouble(xmlReader.GetAttribute("Opacity")));
                }
                else
                {
                    result.Properties.Add("Opacity", 75.0);
                }

            }
            // SimpleText2DWithNumber reads its main text and its number text separately, each with
            // its own color and background. Its defaults match the plain text block except
            // alignment, which falls back to Center.
            if (result.Type == "SimpleText2DWithNumber")
            {
                string[] array4 = xmlReader.GetAttribute("Position").Split(' ');

                result.Properties.Add("Position", new double[2]
                {
                    ConvertStringToDouble(array4[0]),
                    ConvertStringToDouble(array4[1])
                });
                if (xmlReader.GetAttribute("Size") != null)
                {
                    string[] array5 = xmlReader.GetAttribute("Size").Split(' ');
                    result.Properties.Add("Size", new double[2]
                    {
                        ConvertStringToDouble(array5[0]),
                        ConvertStringToDouble(array5[1])
                    });
                }
                if (xmlReader.GetAttribute("MainText") != null)
                {
                    result.Properties.Add("MainText", xmlReader.GetAttribute("MainText"));
                }
                if (xmlReader.GetAttribute("NumberAsText") != null)
                {
                    result.Properties.Add("NumberAsText", xmlReader.GetAttribute("NumberAsText"));
                }
                if (xmlReader.GetAttribute("FontSize") != null)
                {
                    result.Properties.Add("FontSize", ConvertStringToDouble(xmlReader.GetAttribute("FontSize")));
                }
                else
                {
                    result.Properties.Add("FontSize", 14.0);
                }

                if (xmlReader.GetAttribute("LineSpacing") != null)
                {
                    result.Properties.Add("LineSpacing", ConvertStringToDouble(xmlReader.GetAttribute("LineSpacing")));
                }
                else
                {
                    result.Properties.Add("LineSpacing", 1.0);
                }

                if (xmlReader.GetAttribute("TextAlignment") != null)
                {
                    result.Properties.Add("TextAlignment", xmlReader.GetAttribute("TextAlignment"));
                }
                else
                {
                    result.Properties.Add("TextAlignment", "Center");
                }

                if (!string.IsNullOrEmpty(xmlReader.GetAttribute("FontFamilyName")))
                {
                    result.Properties.Add("FontFamilyName", xmlReader.GetAttribute("FontFamilyName"));
                }
                else
                {
                    result.Properties.Add("FontFamilyName", "Arial");
                }
                if (xmlReader.GetAttribute("IsBold") != null)
                {
                    result.Properties.Add("IsBold", bool.Parse(xmlReader.GetAttribute("IsBold")));
                }
                else
                {
                    result.Properties.Add("IsBold", false);
                }
                if (xmlReader.GetAttribute("IsItalic") != null)
                {
                    result.Properties.Add("IsItalic", bool.Parse(xmlReader.GetAttribute("IsItalic")));
                }
                else
                {
                    result.Properties.Add("IsItalic", false);
                }
                if (xmlReader.GetAttribute("TextColor") != null)
                {
                    string[] array2 = xmlReader.GetAttribute("TextColor").Split(' ');
                    result.Properties.Add("TextColor", new byte[4]
                    {
                        byte.Parse(array2[0]),
                        byte.Parse(array2[1]),
                        byte.Parse(array2[2]),
                        byte.Parse(array2[3])
                    });
                }
                if (xmlReader.GetAttribute("NumberColor") != null)
                {
                    string[] array3 = xmlReader.GetAttribute("NumberColor").Split(' ');
                    result.Properties.Add("NumberColor", new byte[4]
                    {
                        byte.Parse(array3[0]),
                        byte.Parse(array3[1]),
                        byte.Parse(array3[2]),
                        byte.Parse(array3[3])
                    });
                }
                if (xmlReader.GetAttribute("TextBackground") != null)
                {
                    string[] array3 = xmlReader.GetAttribute("TextBackground").Split(' ');
                    result.Properties.Add("TextBackground", new byte[4]
                    {
                        byte.Parse(array3[0]),
                        byte.Parse(array3[1]),
                        byte.Parse(array3[2]),
                        byte.Parse(array3[3])
                    });
                }
                if (xmlReader.GetAttribute("NumberBackground") != null)
                {
                    string[] array3 = xmlReader.GetAttribute("NumberBackground").Split(' ');
                    result.Properties.Add("NumberBackground", new byte[4]
                    {
                        byte.Parse(array3[0]),
                        byte.Parse(array3[1]),
                        byte.Parse(array3[2]),
                        byte.Parse(array3[3])
                    });
                }
                if (xmlReader.GetAttribute("ShineColor") != null)
                {
                    string[] array3 = xmlReader.GetAttribute("ShineColor").Split(' ');
                    result.Properties.Add("ShineColor", new byte[4]
                    {
                        byte.Parse(array3[0]),
                        byte.Parse(array3[1]),
                        byte.Parse(array3[2]),
                        byte.Parse(array3[3])
                    });
                }
                if (xmlReader.GetAttribute("Opacity") != null)
                {
                    result.Properties.Add("Opacity", ConvertStringToDouble(xmlReader.GetAttribute("Opacity")));
                }
                else
                {
                    result.Properties.Add("Opacity", 75.0);
                }
            }

            // SimpleText2DAndNumber is read with the same attributes and defaults as
            // SimpleText2DWithNumber.
            if(result.Type == "SimpleText2DAndNumber")
            {
                string[] array4 = xmlReader.GetAttribute("Position").Split(' ');

                result.Properties.Add("Position", new double[2]
                {
                    ConvertStringToDouble(array4[0]),
                    ConvertStringToDouble(array4[1])
                });
                if (xmlReader.GetAttribute("Size") != null)
                {
                    string[] array5 = xmlReader.GetAttribute("Size").Split(' ');
                    result.Properties.Add("Size", new double[2]
                    {
                        ConvertStringToDouble(array5[0]),
                        ConvertStringToDouble(array5[1])
                    });
                }
                if (xmlReader.GetAttribute("MainText") != null)
                {
                    result.Properties.Add("MainText", xmlReader.GetAttribute("MainText"));
                }
                if (xmlReader.GetAttribute("NumberAsText") != null)
                {
                    result.Properties.Add("NumberAsText", xmlReader.GetAttribute("NumberAsText"));
                }
                if (xmlReader.GetAttribute("FontSize") != null)
                {
                    result.Properties.Add("FontSize", ConvertStringToDouble(xmlReader.GetAttribute("FontSize")));
                }
                else
                {
                    result.Properties.Add("FontSize", 14.0);
                }

                if (xmlReader.GetAttribute("LineSpacing") != null)
                {
                    result.Properties.Add("LineSpacing", ConvertStringToDouble(xmlReader.GetAttribute("LineSpacing")));
                }
                else
                {
                    result.Properties.Add("LineSpacing", 1.0);
                }

                if (xmlReader.GetAttribute("TextAlignment") != null)
                {
                    result.Properties.Add("TextAlignment", xmlReader.GetAttribute("TextAlignment"));
                }
                else
                {
                    result.Properties.Add("TextAlignment", "Center");
                }

                if (!string.IsNullOrEmpty(xmlReader.GetAttribute("FontFamilyName")))
                {
                    result.Properties.Add("FontFamilyName", xmlReader.GetAttribute("FontFamilyName"));
                }
                else
                {
                    result.Properties.Add("FontFamilyName", "Arial");
                }
                if (xmlReader.GetAttribute("IsBold") != null)
                {
                    result.Properties.Add("IsBold", bool.Parse(xmlReader.GetAttribute("IsBold")));
                }
                else
                {
                    result.Properties.Add("IsBold", false);
                }
                if (xmlReader.GetAttribute("IsItalic") != null)
                {
                    result.Properties.Add("IsItalic", bool.Parse(xmlReader.GetAttribute("IsItalic")));
                }
                else
                {
                    result.Properties.Add("IsItalic", false);
                }
                if (xmlReader.GetAttribute("TextColor") != null)
                {
                    string[] array2 = xmlReader.GetAttribute("TextColor").Split(' ');
                    result.Properties.Add("TextColor", new byte[4]
                    {
                        byte.Parse(array2[0]),
                        byte.Parse(array2[1]),
                        byte.Parse(array2[2]),
                        byte.Parse(array2[3])
                    });
                }
                if (xmlReader.GetAttribute("NumberColor") != null)
                {
                    string[] array3 = xmlReader.GetAttribute("NumberColor").Split(' ');
                    result.Properties.Add("NumberColor", new byte[4]
                    {
                        byte.Parse(array3[0]),
                        byte.Parse(array3[1]),
                        byte.Parse(array3[2]),
                        byte.Parse(array3[3])
                    });
                }
                if (xmlReader.GetAttribute("TextBackground") != null)
                {
                    string[] array3 = xmlReader.GetAttribute("TextBackground").Split(' ');
                    result.Properties.Add("TextBackground", new byte[4]
                    {
                        byte.Parse(array3[0]),
                        byte.Parse(array3[1]),
                        byte.Parse(array3[2]),
                        byte.Parse(array3[3])
                    });
                }
                if (xmlReader.GetAttribute("NumberBackground") != null)
                {
                    string[] array3 = xmlReader.GetAttribute("NumberBackground").Split(' ');
                    result.Properties.Add("NumberBackground", new byte[4]
                    {
                        byte.Parse(array3[0]),
                        byte.Parse(array3[1]),
                        byte.Parse(array3[2]),
                        byte.Parse(array3[3])
                    });
                }
                if (xmlReader.GetAttribute("ShineColor") != null)
                {
                    string[] array3 = xmlReader.GetAttribute("ShineColor").Split(' ');
                    result.Properties.Add("ShineColor", new byte[4]
                    {
                        byte.Parse(array3[0]),
                        byte.Parse(array3[1]),
                        byte.Parse(array3[2]),
                        byte.Parse(array3[3])
                    });
                }
                if (xmlReader.GetAttribute("Opacity") != null)
                {
                    result.Properties.Add("Opacity", ConvertStringToDouble(xmlReader.GetAttribute("Opacity")));
                }
                else
                {
                    result.Properties.Add("Opacity", 75.0);
                }
            }
            // Every image attribute is optional. Only AspectRatioLocked gets a default, which is
            // false.
            if (result.Type == "Image")
            {
                if (xmlReader.GetAttribute("Position") != null)
                {
                    string[] array4 = xmlReader.GetAttribute("Position").Split(' ');

                    result.Properties.Add("Position", new double[2]
                    {
                        ConvertStringToDouble(array4[0]),
                        ConvertStringToDouble(array4[1])
                    });
                }
                if (xmlReader.GetAttribute("Size") != null)
                {
                    string[] array5 = xmlReader.GetAttribute("Size").Split(' ');
                    result.Properties.Add("Size", new double[2]
                    {
                        ConvertStringToDouble(array5[0]),
                        ConvertStringToDouble(array5[1])
                    });
                }
                if (xmlReader.GetAttribute("ImageFilepath") != null)
                {
                    result.Properties.Add("ImageFilepath", xmlReader.GetAttribute("ImageFilepath"));
                }
				if (xmlReader.GetAttribute("AspectRatioLocked") != null)
				{
					result.Properties.Add("AspectRatioLocked", bool.Parse(xmlReader.GetAttribute("AspectRatioLocked")));
				}
				else 
				{
					result.Properties.Add("AspectRatioLocked", false);
				}
			}
            // Magnifier and Spotlight both require Position. The color, which defaults to the
            // tokens 255 255 255 0, is stored here only for Magnifier, together with ZoomSize
            // (default 2) and IsRectangleShape (default false). Spotlight is also listed in the
            // area block further down and picks up its Color there.
            if (result.Type == "Magnifier" || result.Type == "Spotlight")
            {
                string[] array17 = xmlReader.GetAttribute("Position").Split(' ');
                string[] array18 = new string[4] { "255", "255", "255", "0" };
                if (xmlReader.GetAttribute("Color") != null)
                {
                    // Tokens from the file replace the default color only when the attribute is
                    // present.
                    array18 = xmlReader.GetAttribute("Color").Split(' ');
                }

                result.Properties.Add("Position", new double[2]
                {
                    ConvertStringToDouble(array17[0]),
                    ConvertStringToDouble(array17[1])
                });
                if (xmlReader.GetAttribute("Size") != null)
                {
                    string[] array19 = xmlReader.GetAttribute("Size").Split(' ');
                    result.Properties.Add("Size", new double[2]
                    {
                        ConvertStringToDouble(array19[0]),
                        ConvertStringToDouble(array19[1])
                    });
                }
                if (result.Type == "Magnifier")
                {
                    result.Properties.Add("Color", new byte[4]
                    {
                        byte.Parse(array18[0]),
                        byte.Parse(array18[1]),
                        byte.Parse(array18[2]),
                        byte.Parse(array18[3])
                    });
                    if(xmlReader.GetAttribute("ZoomSize") != null)
                    {
                        result.Properties.Add("ZoomSize", ConvertStringToDouble(xmlReader.GetAttribute("ZoomSize")));
                    } else
                    {
                        result.Properties.Add("ZoomSize", 2.0);
                    }
                    if(xmlReader.GetAttribute("IsRectangleShape") != null)
                    {
                        result.Properties.Add("IsRectangleShape", bool.Parse(xmlReader.GetAttribute("IsRectangleShape")));
                    } else
                    {
                        result.Properties.Add("IsRectangleShape", false);
                    }
                }
            }
            // Straight-line and pick-and-roll types. All points and colors are optional.
            // Membership is tested with IndexOf on the list, so a type name has to match exactly,
            // including case.
            if (new List<string>
            {
                "PlayerArrow",
                "PlayerDashedArrow",
                "FieldLine",
                "FieldDashedLine",
                "FieldCurvedLine",
                "PickAndRoll",
                "CurvedLineArrow",
                "DashedPickAndRoll",
                "DistanceArrow"
            }.IndexOf(result.Type) > -1)
            {
                if (xmlReader.GetAttribute("StartPoint") != null)
                {
                    string[] array20 = xmlReader.GetAttribute("StartPoint").Split(' ');

                    // Points are stored as two-element double arrays, which is the form the
                    // writer's double[] branch writes back out.
                    result.Properties.Add("StartPoint", new double[2]
                    {
                        ConvertStringToDouble(array20[0]),
                        ConvertStringToDouble(array20[1])
                    });
                }
                if (xmlReader.GetAttribute("EndPoint") != null)
                {
                    string[] array21 = xmlReader.GetAttribute("EndPoint").Split(' ');
                    result.Properties.Add("EndPoint", new double[2]
                    {
                        ConvertStringToDouble(array21[0]),
                        ConvertStringToDouble(array21[1])
                    });
                }
                if (xmlReader.GetAttribute("LeftPoint") != null)
                {
                    string[] array22 = xmlReader.GetAttribute("LeftPoint").Split(' ');
                    result.Properties.Add("LeftPoint", new double[2]
                    {
                        ConvertStringToDouble(array22[0]),
                        ConvertStringToDouble(array22[1])
                    });
                }
                if (xmlReader.GetAttribute("RightPoint") != null)
                {
                    string[] array23 = xmlReader.GetAttribute("RightPoint").Split(' ');
                    result.Properties.Add("RightPoint", new double[2]
                    {
                        ConvertStringToDouble(array23[0]),
                        ConvertStringToDouble(array23[1])
                    });
                }
                if (xmlReader.GetAttribute("Color") != null)
                {
                    string[] array24 = xmlReader.GetAttribute("Color").Split(' ');
                    result.Properties.Add("Color", new byte[4]
                    {
                        byte.Parse(array24[0]),
                        byte.Parse(array24[1]),
                        byte.Parse(array24[2]),
                        byte.Parse(array24[3])
                    });
                }
                if (xmlReader.GetAttribute("ShineColor") != null)
                {
                    string[] array24 = xmlReader.GetAttribute("ShineColor").Split(' ');
                    result.Properties.Add("ShineColor", new byte[4]
                    {
                        byte.Parse(array24[0]),
                        byte.Parse(array24[1]),
                        byte.Parse(array24[2]),
                        byte.Parse(array24[3])
                    });
                }
                // PlayerDashedArrow is stored as a PlayerArrow with IsDashed set to true. This
                // runs before the IsDashed attribute is read, and that read skips keys already
                // set, so an explicit IsDashed="False" on a legacy dashed arrow has no effect.
                if (result.Type == "PlayerDashedArrow")
                {
                    result.Type = "PlayerArrow";
                    if (!result.Properties.ContainsKey("IsDashed"))
                    {
                        result.Properties.Add("IsDashed", true);
                    }
                }
                string attribute = xmlReader.GetAttribute("IsDashed");
                if (attribute != null && !result.Properties.ContainsKey("IsDashed"))
                {
                    result.Properties.Add("IsDashed", bool.Parse(attribute));
                }
                // UseForDistanceMeasure is added only when no earlier step set it. The text colors
                // that follow are optional, four-byte colors.
                string attribute2 = xmlReader.GetAttribute("UseForDistanceMeasure");
                if (attribute2 != null && !result.Properties.ContainsKey("UseForDistanceMeasure"))
                {
                    result.Properties.Add("UseForDistanceMeasure", bool.Parse(attribute2));
                }
                string attribute3 = xmlReader.GetAttribute("TextColor");
                if (attribute3 != null)
                {
                    string[] array24 = attribute3.Split(' ');
                    result.Properties.Add("TextColor", new byte[4]
                    {
                        byte.Parse(array24[0]),
                        byte.Parse(array24[1]),
                        byte.Parse(array24[2]),
                        byte.Parse(array24[3])
                    });
                }
                string attribute4 = xmlReader.GetAttribute("TextFillColor");
                if (attribute4 != null)
                {
                    string[] array25 = attribute4.Split(' ');
                    result.Properties.Add("TextFillColor", new byte[4]
                    {
                        byte.Parse(array25[0]),
                        byte.Parse(array25[1]),
                        byte.Parse(array25[2]),
                        byte.Parse(array25[3])
                    });
                }
                // When a PickAndRoll has neither side point, both are derived from the line's
                // direction. Each point lies 0.025 from the end point, at an angle of 1.57075
                // radians on either side of the direction. For example, with start (0,0) and end
                // (1,0) the direction is 0, which gives about (1.000001, -0.025) and (1.000001,
                // 0.025).
                if(result.Type == "PickAndRoll" && !result.Properties.ContainsKey("LeftPoint") && !result.Properties.ContainsKey("RightPoint"))
                {
                    // Compute the PickAndRoll TriangleEndPoint positions
                    SKPoint start = result.GetPointOrDefault("StartPoint");
                    SKPoint end = result.GetPointOrDefault("EndPoint");
                    double angle1 = Math.Atan2(end.Y - start.Y, end.X - start.X) - 1.57075;
                    double angle2 = Math.Atan2(end.Y - start.Y, end.X - start.X) + 1.57075;
                    float r = 0.025f;
                    var p1 = new SKPoint((float)(end.X + (Math.Cos(angle1) * r)), (float)(end.Y + (Math.Sin(angle1) * r)));
                    var p2 = new SKPoint((float)(end.X + (Math.Cos(angle2) * r)), (float)(end.Y + (Math.Sin(angle2) * r)));
                    result.SetPoint("LeftPoint", p1);
                    result.SetPoint("RightPoint", p2);
                }

            }
            // Parabolic arrow types. They read the same points as straight lines plus CenterPoint.
            // The legacy names ParabolicArrow and ParabolicDashedArrow are turned into
            // ParabolicArrow2 further down.
            if (new List<string>
            {
                "ParabolicArrow",
                "ParabolicArrow2",
                "ParabolicDashedArrow",
                "ParabolicPickAndRoll"
            }.IndexOf(result.Type) > -1)
            {
                if (xmlReader.GetAttribute("StartPoint") != null)
                {
                    string[] array26 = xmlReader.GetAttribute("StartPoint").Split(' ');

                    result.Properties.Add("StartPoint", new double[2]
                    {
                        ConvertStringToDouble(array26[0]),
                        ConvertStringToDouble(array26[1])
                    });
                }
                if (xmlReader.GetAttribute("EndPoint") != null)
                {
                    string[] array27 = xmlReader.GetAttribute("EndPoint").Split(' ');
                    result.Properties.Add("EndPoint", new double[2]
                    {
                        ConvertStringToDouble(array27[0]),
                        ConvertStringToDouble(array27[1])
                    });
                }
                if (xmlReader.GetAttribute("CenterPoint") != null)
                {
                    string[] array28 = xmlReader.GetAttribute("CenterPoint").Split(' ');

                    result.Properties.Add("CenterPoint", new double[2]
                    {
                        ConvertStringToDouble(array28[0]),
                        ConvertStringToDouble(array28[1])
                    });
                }
                if (xmlReader.GetAttribute("LeftPoint") != null)
                {
                    string[] array29 = xmlReader.GetAttribute("LeftPoint").Split(' ');
                    result.Properties.Add("LeftPoint", new double[2]
                    {
                        ConvertStringToDouble(array29[0]),
                        ConvertStringToDouble(array29[1])
                    });
                }
                if (xmlReader.GetAttribute("RightPoint") != null)
                {
                    string[] array30 = xmlReader.GetAttribute("RightPoint").Split(' ');
                    result.Properties.Add("RightPoint", new double[2]
                    {
                        ConvertStringToDouble(array30[0]),
                        ConvertStringToDouble(array30[1])
                    });
                }
                if (xmlReader.GetAttribute("Color") != null)
                {
                    string[] array31 = xmlReader.GetAttribute("Color").Split(' ');
                    result.Properties.Add("Color", new byte[4]
                    {
                        byte.Parse(array31[0]),
                        byte.Parse(array31[1]),
                        byte.Parse(array31[2]),
                        byte.Parse(array31[3])
                    });
                }
                // IsDashed is added here without a guard, because nothing earlier in this block
                // sets it. The ParabolicDashedArrow default below checks for it first.
                string attribute5 = xmlReader.GetAttribute("IsDashed");
                if (attribute5 != null)
                {
                    result.Properties.Add("IsDashed", bool.Parse(attribute5));
                }
                string attribute7 = xmlReader.GetAttribute("HasShadow");
                if (attribute7 != null && !result.Properties.ContainsKey("HasShadow"))
                {
                    result.Properties.Add("HasShadow", bool.Parse(attribute7));
                }
                // The renames have to run before the default at the end. A renamed arrow gets
                // HasShadow false unless the attribute set it, and ParabolicDashedArrow also gets
                // IsDashed true unless the attribute set it. Only an element that was already
                // ParabolicArrow2 in the file, with no HasShadow attribute, reaches the later
                // default of true. So a ParabolicArrow without HasShadow ends up as
                // ParabolicArrow2 without a shadow, while a ParabolicArrow2 without the attribute
                // gets one.
                if (result.Type == "ParabolicArrow")
                {
                    result.Type = "ParabolicArrow2";
                    if (!result.Properties.ContainsKey("HasShadow"))
                    {
                        result.Properties.Add("HasShadow", false);
                    }
                }
                if (result.Type == "ParabolicDashedArrow")
                {
                    result.Type = "ParabolicArrow2";
                    if (!result.Properties.ContainsKey("HasShadow"))
                    {
                        result.Properties.Add("HasShadow", false);
                    }
                    if (!result.Properties.ContainsKey("IsDashed"))
                    {
                        result.Properties.Add("IsDashed", true);
                    }
                }
                if (result.Type == "ParabolicArrow2" && !result.Properties.ContainsKey("HasShadow"))
                {
                    result.Properties.Add("HasShadow", true);
                }
                // Side points are derived the same way as for PickAndRoll, from the arrow's start
                // and end points.
                if (result.Type == "ParabolicPickAndRoll" && !result.Properties.ContainsKey("LeftPoint") && !result.Properties.ContainsKey("RightPoint"))
                {
                    // Compute the ParabolicPickAndRoll TriangleEndPoint positions
                    SKPoint start = result.GetPointOrDefault("StartPoint");
                    SKPoint end = result.GetPointOrDefault("EndPoint");
                    double angle1 = Math.Atan2(end.Y - start.Y, end.X - start.X) - 1.57075;
                    double angle2 = Math.Atan2(end.Y - start.Y, end.X - start.X) + 1.57075;
                    float r = 0.025f;
                    var p1 = new SKPoint((float)(end.X + (Math.Cos(angle1) * r)), (float)(end.Y + (Math.Sin(angle1) * r)));
                    var p2 = new SKPoint((float)(end.X + (Math.Cos(angle2) * r)), (float)(end.Y + (Math.Sin(angle2) * r)));
                    result.SetPoint("LeftPoint", p1);
                    result.SetPoint("RightPoint", p2);
                }
                string attribute8 = xmlReader.GetAttribute("UseForDistanceMeasure");
                if (attribute8 != null && !result.Properties.ContainsKey("UseForDistanceMeasure"))
                {
                    result.Properties.Add("UseForDistanceMeasure", bool.Parse(attribute8));
                }
                string attribute9 = xmlReader.GetAttribute("TextColor");
                if (attribute9 != null)
                {
                    string[] array32 = attribute9.Split(' ');
                    result.Properties.Add("TextColor", new byte[4]
                    {
                        byte.Parse(array32[0]),
                        byte.Parse(array32[1]),
                        byte.Parse(array32[2]),
                        byte.Parse(array32[3])
                    });
                }
                string attribute10 = xmlReader.GetAttribute("TextFillColor");
                if (attribute10 != null)
                {
                    string[] array33 = attribute10.Split(' ');
                    result.Properties.Add("TextFillColor", new byte[4]
                    {
                        byte.Parse(array33[0]),
                        byte.Parse(array33[1]),
                        byte.Parse(array33[2]),
                        byte.Parse(array33[3])
                    });
                }
            }
            // Circle, cross, radar, 3D spotlight and target types. Every color, the radius, the
            // size and the position are optional and are stored only when present.
            if (new List<string>
            {
                "PlayerCircle",
                "PlayerCircle2",
                "PlayerCross",
                "RadarAndDashedCircle",
                "CircleWithRadar",
                "DashedCircleAndRadar", 
                "Spotlight3D",
                "TargetObject"
            }.IndexOf(result.Type) > -1)
            {
                if (xmlReader.GetAttribute("Color") != null)
                {
                    string[] array34 = xmlReader.GetAttribute("Color").Split(' ');

                    result.Properties.Add("Color", new byte[4]
                    {
                        byte.Parse(array34[0]),
                        byte.Parse(array34[1]),
                        byte.Parse(array34[2]),
                        byte.Parse(array34[3])
                    });
                }
                if (xmlReader.GetAttribute("RimColor") != null)
                {
                    string[] array35 = xmlReader.GetAttribute("RimColor").Split(' ');
                    result.Properties.Add("RimColor", new byte[4]
                    {
                        byte.Parse(array35[0]),
                        byte.Parse(array35[1]),
                        byte.Parse(array35[2]),
                        byte.Parse(array35[3])
                    });
                }
                if (xmlReader.GetAttribute("FillColor") != null)
                {
                    string[] array36 = xmlReader.GetAttribute("FillColor").Split(' ');
                    result.Properties.Add("FillColor", new byte[4]
                    {
                        byte.Parse(array36[0]),
                        byte.Parse(array36[1]),
                        byte.Parse(array36[2]),
                        byte.Parse(array36[3])
                    });
                }
                if (xmlReader.GetAttribute("RaysColor") != null)
                {
                    string[] array36 = xmlReader.GetAttribute("RaysColor").Split(' ');
                    result.Properties.Add("RaysColor", new byte[4]
                    {
                        byte.Parse(array36[0]),
                        byte.Parse(array36[1]),
                        byte.Parse(array36[2]),
                        byte.Parse(array36[3])
                    });
                }
                if (xmlReader.GetAttribute("RadarColor") != null)
                {
                    string[] array37 = xmlReader.GetAttribute("RadarColor").Split(' ');
                    result.Properties.Add("RadarColor", new byte[4]
                    {
                        byte.Parse(array37[0]),
                        byte.Parse(array37[1]),
                        byte.Parse(array37[2]),
                        byte.Parse(array37[3])
                    });
                }
                if (xmlReader.GetAttribute("InnerColor") != null)
                {
                    string[] array38 = xmlReader.GetAttribute("InnerColor").Split(' ');
                    result.Properties.Add("InnerColor", new byte[4]
                    {
                        byte.Parse(array38[0]),
                        byte.Parse(array38[1]),
                        byte.Parse(array38[2]),
                        byte.Parse(array38[3])
                    });
                }
                if (xmlReader.GetAttribute("OuterColor") != null)
                {
                    string[] array39 = xmlReader.GetAttribute("OuterColor").Split(' ');
                    result.Properties.Add("OuterColor", new byte[4]
                    {
                        byte.Parse(array39[0]),
                        byte.Parse(array39[1]),
                        byte.Parse(array39[2]),
                        byte.Parse(array39[3])
                    });
                }
                if (xmlReader.GetAttribute("DotColor") != null)
                {
                    string[] array40 = xmlReader.GetAttribute("DotColor").Split(' ');
                    result.Properties.Add("DotColor", new byte[4]
                    {
                        byte.Parse(array40[0]),
                        byte.Parse(array40[1]),
                        byte.Parse(array40[2]),
                        byte.Parse(array40[3])
                    });
                }
                if (xmlReader.GetAttribute("Radius") != null)
                {
                    // Radius is a single number read with ConvertStringToDouble, so a malformed
                    // value becomes 0.
                    string s = xmlReader.GetAttribute("Radius");
                    result.Properties.Add("Radius", ConvertStringToDouble(s));
                }
                if (xmlReader.GetAttribute("Size") != null)
                {
                    string[] array46 = xmlReader.GetAttribute("Size").Split(' ');
                    result.Properties.Add("Size", new double[2]
                    {
                        ConvertStringToDouble(array46[0]),
                        ConvertStringToDouble(array46[1])
                    });
                }
                if (xmlReader.GetAttribute("Position") != null)
                {
                    string[] array47 = xmlReader.GetAttribute("Position").Split(' ');
                   

                    result.Properties.Add("Position", new double[2]
                    {
                        ConvertStringToDouble(array47[0]),
                        ConvertStringToDouble(array47[1])
                    });
                }

                // For Spotlight3D, an IsFullHeight attribute also supplies RaysColor {255, 255, 0,
                // 0} when the file has none. Without IsFullHeight, no default rays color is added.
                // IsNewSpotlight defaults to false.
                if (result.Type == "Spotlight3D")
                {
                    string attribute13 = xmlReader.GetAttribute("IsFullHeight");
                    if (attribute13 != null)
                    {
                        if (!result.Properties.ContainsKey("IsFullHeight"))
                        {
                            result.Properties.Add("IsFullHeight", bool.Parse(attribute13));
                        }
                        
                        if (!result.Properties.ContainsKey("RaysColor"))
                        {
                            result.Properties.Add("RaysColor", new byte[] { 255, 255, 0, 0 });
                        }
                    }
                    if (xmlReader.GetAttribute("IsNewSpotlight") != null)
                    {
                        result.Properties.Add("IsNewSpotlight", bool.Parse(xmlReader.GetAttribute("IsNewSpotlight")));
                    }
                    else
                    {
                        result.Properties.Add("IsNewSpotlight", false);
                    }
                }
            }
            // SimpleText2DStaticTracking was handled by the text block above. Its timer settings
            // are read here with the same rule as SimpleText2D: LineDecorationColor is read only
            // when IsTimer is true.
            if (result.Type == "SimpleText2DStaticTracking")
            {
                if (xmlReader.GetAttribute("IsTimer") != null)
                {
                    bool isTimer = bool.Parse(xmlReader.GetAttribute("IsTimer"));
                    result.Properties.Add("IsTimer", isTimer);
                    if(isTimer && xmlReader.GetAttribute("LineDecorationColor") != null)
                    {
                        string[] array6 = xmlReader.GetAttribute("LineDecorationColor").Split(' ');
                        result.Properties.Add("LineDecorationColor", new byte[4]
                        {
                                byte.Parse(array6[0]),
                                byte.Parse(array6[1]),
                                byte.Parse(array6[2]),
                                byte.Parse(array6[3])
                        });
                    }

                }
                else
                {
                    result.Properties.Add("IsTimer", false);
                }
            }
            // Types in this list may carry a tracking bounding box. The box is stored only when
            // both attributes are present and non-empty. Each is read as two numbers into an
            // SKPoint, which the writer's SKPoint branch writes back in the same shape.
            if (result.Type == "Spotlight3D" || result.Type == "TargetObject" || result.Type == "Magnifier" || result.Type == "SimpleText2DWithNumber" || result.Type == "SimpleText2DStaticTracking" ||
                result.Type == "Image" || result.Type == "PlayerCircle2" || result.Type == "SimpleText2D" || result.Type == "SimpleText2DWithTriangle" ||
                result.Type == "PlayerCircle" || result.Type == "RadarAndDashedCircle" || result.Type == "PlayerCross")
            {
                try
                {
                    string attribute26 = xmlReader.GetAttribute("TrackingBoundingBoxSize");
                    string attribute27 = xmlReader.GetAttribute("TrackingBoundingBoxPosition");
                    if (!string.IsNullOrEmpty(attribute26) && !string.IsNullOrEmpty(attribute27))
                    {
                        string[] array = attribute26.Split(' ');
                        string[] array2 = attribute27.Split(' ');
                        result.Properties.Add("TrackingBoundingBoxSize", new SKPoint((float)ConvertStringToDouble(array[0]), (float)ConvertStringToDouble(array[1])));
                        result.Properties.Add("TrackingBoundingBoxPosition", new SKPoint((float)ConvertStringToDouble(array2[0]), (float)ConvertStringToDouble(array2[1])));
                    }
                }
                catch (Exception obj10)
                {
                    // A failure while reading the box drops the whole drawing element: the error
                    // is written to the console and null is returned, and the callers skip null
                    // elements.
                    Console.WriteLine("de.Type == \"Spotlight3D\" or de.Type == \"TargetObject\" or de.Type == \"Spotlight\" or de.Type == \"PlayerCircle2\" read error: " + obj10.ToString());
                    return null;
                }
            }
            // All PlayerGhost settings are optional. An exception in this block is swallowed, so
            // properties added before the failing attribute are kept and the later ones are
            // missing.
            if (result.Type == "PlayerGhost")
            {
                try
                {
                    if (xmlReader.GetAttribute("Size") != null)
                    {
                        string[] array35 = xmlReader.GetAttribute("Size").Split(' ');
                        result.Properties.Add("Size", new double[2]
                        {
                            ConvertStringToDouble(array35[0]),
                            ConvertStringToDouble(array35[1])
                        });
                    }
                    if (xmlReader.GetAttribute("EndPoint") != null)
                    {
                        string[] array36 = xmlReader.GetAttribute("EndPoint").Split(' ');
                        result.Properties.Add("EndPoint", new double[2]
                        {
                            ConvertStringToDouble(array36[0]),
                            ConvertStringToDouble(array36[1])
                        });
                    }
                    if (xmlReader.GetAttribute("Origin") != null)
                    {
                        string[] array37 = xmlReader.GetAttribute("Origin").Split(' ');
                        result.Properties.Add("Origin", new double[2]
                        {
                            ConvertStringToDouble(array37[0]),
                            ConvertStringToDouble(array37[1])
                        });
                    }
                    if (xmlReader.GetAttribute("GhostPlayerSize") != null)
                    {
                        string[] array38 = xmlReader.GetAttribute("GhostPlayerSize").Split(' ');
                        result.Properties.Add("GhostPlayerSize", new double[2]
                        {
                            ConvertStringToDouble(array38[0]),
                            ConvertStringToDouble(array38[1])
                        });
                    }
                    if (xmlReader.GetAttribute("ShineColor") != null)
                    {
                        string[] array40 = xmlReader.GetAttribute("ShineColor").Split(' ');
                        result.Properties.Add("ShineColor", new byte[4]
                        {
                            byte.Parse(array40[0]),
                            byte.Parse(array40[1]),
                            byte.Parse(array40[2]),
                            byte.Parse(array40[3])
                        });
                    }
                    if (xmlReader.GetAttribute("LineColor") != null)
                    {
                        string[] array42 = xmlReader.GetAttribute("LineColor").Split(' ');
                        result.Properties.Add("LineColor", new byte[4]
                        {
                            byte.Parse(array42[0]),
                            byte.Parse(array42[1]),
                            byte.Parse(array42[2]),
                            byte.Parse(array42[3])
                        });
                    }
                }
                catch
                {
                }
            }
            // Trajectory, formation, area, freehand, vision and spotlight types share this block.
            // PlayerVision and Freehand2D first read a few settings of their own. The remaining
            // reads apply to every type in the list and store only the colors and flags present in
            // the file.
            if (new List<string>
            {
                "PlayerFormation",
                "PlayerTrajectory",
                "PlayerDashedTrajectory",
                "PlayerArea",
                "FieldArea",
                "Freehand2D",
                "PlayerVision",
                "Spotlight",
                "AreaWithTexture",
                "PlayerAreaWithTexture",
                "PlayerFormationWithDashedCircleAndRadar",
                "PlayerFormationWithFilledCircleAndRadar",
                "PlayerFormationWithRadarAndDashedCircle",
                "PlayerAreaWithTextureRadarAndDashedCircle",
                "PlayerAreaWithTextureDashedCircleAndRadar",
                "PlayerAreaWithTextureFilledCircleAndRadar",
                "PlayerAreaWithRadarAndDashedCircle",
                "PlayerAreaWithFilledCircleAndRadar",
                "PlayerAreaWithDashedCircleAndRadar",
                "PlayerFormationWithPlayerCircle2",
                "PlayerAreaWithTextureAndPlayerCircle2",
                "AreaWithTextureAndDynamicLines",
                "PlayerFormationWithSpotlight",
                "PlayerAreaWithTextureAndSpotlight", 
                "FieldAreaWithDynamicLines"
            }.IndexOf(result.Type) > -1)
            {
                if (result.Type == "PlayerVision")
                {
                    string attribute28 = xmlReader.GetAttribute("VisionColor");
                    if (attribute28 != null)
                    {
                        string[] array43 = attribute28.Split(' ');
                        result.Properties.Add("VisionColor", new byte[4]
                        {
                            byte.Parse(array43[0]),
                            byte.Parse(array43[1]),
                            byte.Parse(array43[2]),
                            byte.Parse(array43[3])
                        });
                    }
                    string attribute29 = xmlReader.GetAttribute("WaveColor");
                    if (attribute29 != null)
                    {
                        string[] array44 = attribute29.Split(' ');
                        result.Properties.Add("WaveColor", new byte[4]
                        {
                            byte.Parse(array44[0]),
                            byte.Parse(array44[1]),
                            byte.Parse(array44[2]),
                            byte.Parse(array44[3])
                        });
                    }
                }
                // A Freehand2D without Position throws inside the try. The exception is ignored,
                // so the element is kept without Position or Size.
                if (result.Type == "Freehand2D")
                {
                    try
                    {
                        string[] array45 = xmlReader.GetAttribute("Position").Split(' ');

                        result.Properties.Add("Position", new double[2]
                        {
                            ConvertStringToDouble(array45[0]),
                            ConvertStringToDouble(array45[1])
                        });
                        if (xmlReader.GetAttribute("Size") != null)
                        {
                            string[] array46 = xmlReader.GetAttribute("Size").Split(' ');
                            result.Properties.Add("Size", new double[2]
                            {
                                ConvertStringToDouble(array46[0]),
                                ConvertStringToDouble(array46[1])
                            });
                        }
                    }
                    catch
                    {
                    }
                }
                if (xmlReader.GetAttribute("Color") != null)
                {
                    string[] array47 = xmlReader.GetAttribute("Color").Split(' ');
                    result.Properties.Add("Color", new byte[4]
                    {
                        byte.Parse(array47[0]),
                        byte.Parse(array47[1]),
                        byte.Parse(array47[2]),
                        byte.Parse(array47[3])
                    });
                }
                if (xmlReader.GetAttribute("CircleColor") != null)
                {
                    string[] array48 = xmlReader.GetAttribute("CircleColor").Split(' ');
                    result.Properties.Add("CircleColor", new byte[4]
                    {
                        byte.Parse(array48[0]),
                        byte.Parse(array48[1]),
                        byte.Parse(array48[2]),
                        byte.Parse(array48[3])
                    });
                }
                if (xmlReader.GetAttribute("RadarColor") != null)
                {
                    string[] array49 = xmlReader.GetAttribute("RadarColor").Split(' ');
                    result.Properties.Add("RadarColor", new byte[4]
                    {
                        byte.Parse(array49[0]),
                        byte.Parse(array49[1]),
                        byte.Parse(array49[2]),
                        byte.Parse(array49[3])
                    });
                }
                if (xmlReader.GetAttribute("RimColor") != null)
                {
                    string[] array50 = xmlReader.GetAttribute("RimColor").Split(' ');
                    result.Properties.Add("RimColor", new byte[4]
                    {
                        byte.Parse(array50[0]),
                        byte.Parse(array50[1]),
                        byte.Parse(array50[2]),
                        byte.Parse(array50[3])
                    });
                }
                if (xmlReader.GetAttribute("FillColor") != null)
                {
                    string[] array51 = xmlReader.GetAttribute("FillColor").Split(' ');
                    result.Properties.Add("FillColor", new byte[4]
                    {
                        byte.Parse(array51[0]),
                        byte.Parse(array51[1]),
                        byte.Parse(array51[2]),
                        byte.Parse(array51[3])
                    });
                }
                if (xmlReader.GetAttribute("FillColor1") != null)
                {
                    string[] array52 = xmlReader.GetAttribute("FillColor1").Split(' ');
                    result.Properties.Add("FillColor1", new byte[4]
                    {
                        byte.Parse(array52[0]),
                        byte.Parse(array52[1]),
                        byte.Parse(array52[2]),
                        byte.Parse(array52[3])
                    });
                }
                if (xmlReader.GetAttribute("FillColor2") != null)
                {
                    string[] array53 = xmlReader.GetAttribute("FillColor2").Split(' ');
                    result.Properties.Add("FillColor2", new byte[4]
                    {
                        byte.Parse(array53[0]),
                        byte.Parse(array53[1]),
                        byte.Parse(array53[2]),
                        byte.Parse(array53[3])
                    });
                }
                if (xmlReader.GetAttribute("LineColor") != null)
                {
                    string[] array54 = xmlReader.GetAttribute("LineColor").Split(' ');
                    result.Properties.Add("LineColor", new byte[4]
                    {
                        byte.Parse(array54[0]),
                        byte.Parse(array54[1]),
                        byte.Parse(array54[2]),
                        byte.Parse(array54[3])
                    });
                }
                if (xmlReader.GetAttribute("InnerColor") != null)
                {
                    string[] array55 = xmlReader.GetAttribute("InnerColor").Split(' ');
                    result.Properties.Add("InnerColor", new byte[4]
                    {
                        byte.Parse(array55[0]),
                        byte.Parse(array55[1]),
                        byte.Parse(array55[2]),
                        byte.Parse(array55[3])
                    });
                }
                if (xmlReader.GetAttribute("OuterColor") != null)
                {
                    string[] array56 = xmlReader.GetAttribute("OuterColor").Split(' ');
                    result.Properties.Add("OuterColor", new byte[4]
                    {
                        byte.Parse(array56[0]),
                        byte.Parse(array56[1]),
                        byte.Parse(array56[2]),
                        byte.Parse(array56[3])
                    });
                }
                if (xmlReader.GetAttribute("DotColor") != null)
                {
                    string[] array57 = xmlReader.GetAttribute("DotColor").Split(' ');
                    result.Properties.Add("DotColor", new byte[4]
                    {
                        byte.Parse(array57[0]),
                        byte.Parse(array57[1]),
                        byte.Parse(array57[2]),
                        byte.Parse(array57[3])
                    });
                }
                if (xmlReader.GetAttribute("ShineColor") != null)
                {
                    string[] array58 = xmlReader.GetAttribute("ShineColor").Split(' ');
                    result.Properties.Add("ShineColor", new byte[4]
                    {
                        byte.Parse(array58[0]),
                        byte.Parse(array58[1]),
                        byte.Parse(array58[2]),
                        byte.Parse(array58[3])
                    });
                }
                if (xmlReader.GetAttribute("RaysColor") != null)
                {
                    string[] array59 = xmlReader.GetAttribute("RaysColor").Split(' ');
                    result.Properties.Add("RaysColor", new byte[4]
                    {
                        byte.Parse(array59[0]),
                        byte.Parse(array59[1]),
                        byte.Parse(array59[2]),
                        byte.Parse(array59[3])
                    });
                }
                // UseForDistanceMeasure is added only when no earlier step set it, the same guard
                // the line and parabolic blocks use.
                string attribute30 = xmlReader.GetAttribute("UseForDistanceMeasure");
                if (attribute30 != null && !result.Properties.ContainsKey("UseForDistanceMeasure"))
                {
                    result.Properties.Add("UseForDistanceMeasure", bool.Parse(attribute30));
                }
                string attribute31 = xmlReader.GetAttribute("TextColor");
                if (attribute31 != null)
                {
                    string[] array60 = attribute31.Split(' ');
                    result.Properties.Add("TextColor", new byte[4]
                    {
                        byte.Parse(array60[0]),
                        byte.Parse(array60[1]),
                        byte.Parse(array60[2]),
                        byte.Parse(array60[3])
                    });
                }
                string attribute32 = xmlReader.GetAttribute("TextFillColor");
                if (attribute32 != null)
                {
                    string[] array61 = attribute32.Split(' ');
                    result.Properties.Add("TextFillColor", new byte[4]
                    {
                        byte.Parse(array61[0]),
                        byte.Parse(array61[1]),
                        byte.Parse(array61[2]),
                        byte.Parse(array61[3])
                    });
                }
            }
            // Child elements are read through a sub-reader limited to this drawing element, so all
            // of its children are consumed here and the caller's reader ends on the element's end
            // tag. Each child is matched by name; unknown children are passed over node by node.
            XmlReader xmlReader3 = xmlReader.ReadSubtree();
            while (xmlReader3.Read())
            {
                if (xmlReader3.NodeType == XmlNodeType.Element && xmlReader3.Name == "trackinginfo")
                {
                    // Tracking boxes are read through a further sub-reader limited to
                    // trackinginfo, so only bbox elements inside it are taken.
                    XmlReader xmlReader2 = xmlReader3.ReadSubtree();
                    while (xmlReader2.Read())
                    {
                        if (xmlReader2.NodeType == XmlNodeType.Element && xmlReader2.Name == "bbox")
                        {
                            // Attributes here, and in the keyframe and camera branches, are read
                            // through xmlReader, the reader the sub-readers were created from. The
                            // sub-readers move that same underlying reader, so it sits on the
                            // element being examined.
                            string[] array2 = xmlReader.GetAttribute("offset").Split(' ');
                            SKPoint boundingBoxOffset = new SKPoint((float)ConvertStringToDouble(array2[0]), (float)ConvertStringToDouble(array2[1]));
                            string[] array3 = xmlReader.GetAttribute("size").Split(' ');
                            SKSize boundingBoxSize = new SKSize((float)ConvertStringToDouble(array3[0]), (float)ConvertStringToDouble(array3[1]));


                            TrackingInfo trackingInfo = new TrackingInfo
                            {
                                BoundingBoxSize = boundingBoxSize,
                                BoundingBoxOffset = boundingBoxOffset
                            };
                            // Boxes collect in one list in document order. The first bbox creates
                            // the list and stores it, and later ones add to the same stored list
                            // object.
                            List<TrackingInfo> list = result.GetValueOrDefault<List<TrackingInfo>>("TrackingInfo");
                            if (list == null)
                            {
                                list = new List<TrackingInfo>();
                            }
                            result.SetValue<List<TrackingInfo>>("TrackingInfo", list);
                            list.Add(trackingInfo);
                        }
                    }
                }

                if (xmlReader3.NodeType == XmlNodeType.Element)
                {
                    // Centers, Points, PointVectors and AreaCenters hold lists of number arrays in
                    // center children. AreaCenters is stored under the key Centers.
                    if (xmlReader3.Name == "Centers" || xmlReader3.Name == "Points" || xmlReader3.Name == "PointVectors" || xmlReader3.Name == "AreaCenters")
                    {
                        string name = xmlReader3.Name;
                        if (name == "AreaCenters")
                        {
                            name = "Centers";
                        }
                        List<double[]> list2 = new List<double[]>();
                        XmlReader xmlReader4 = xmlReader3.ReadSubtree();
                        while (xmlReader4.Read())
                        {
                            if (xmlReader4.NodeType == XmlNodeType.Element && xmlReader4.Name == "center")
                            {
                                string[] array4 = xmlReader4.ReadInnerXml().Split(' ');
                                // Only entries of two or four numbers are kept. "0.5 0.25" becomes
                                // {0.5, 0.25}, while a three-number entry is dropped without an
                                // error. Because the split is on single spaces, doubled spaces
                                // produce empty tokens and change the count.
                                if (array4.Count() == 2)
                                {
                                    double item = ConvertStringToDouble(array4[0]);
                                    double item2 = ConvertStringToDouble(array4[1]);
                                    list2.Add(new double[2]
                                    {
                                        item,
                                        item2
                                    });
                                }
                                if (array4.Count() == 4)
                                {
                                    double item3 = ConvertStringToDouble(array4[0]);
                                    double item4 = ConvertStringToDouble(array4[1]);
                                    double item5 = ConvertStringToDouble(array4[2]);
                                    double item6 = ConvertStringToDouble(array4[3]);
                                    list2.Add(new double[4] { item3, item4, item5, item6 });
                                }
                            }
                        }
                        result.Properties.Add(name, list2);
                    }
                }
                // CenterSizes keeps only entries of two numbers; entries of any other length are
                // dropped.
                if (xmlReader3.NodeType == XmlNodeType.Element && xmlReader3.Name == "CenterSizes")
                {
                    string name = xmlReader3.Name;
                    List<double[]> list3 = new List<double[]>();
                    XmlReader xmlReader4 = xmlReader3.ReadSubtree();
                    while (xmlReader4.Read())
                    {
                        if (xmlReader4.NodeType == XmlNodeType.Element && xmlReader4.Name == "centersize")
                        {
                            string[] array = xmlReader4.ReadInnerXml().Split(' ');
                            if (array.Count() == 2)
                            {
                                double item = ConvertStringToDouble(array[0]);
                                double item2 = ConvertStringToDouble(array[1]);
                                list3.Add(new double[2]
                                {
                                    item,
                                    item2
                                });
                            }
                        }
                    }
                    result.Properties.Add(name, list3);
                }
                if (xmlReader3.NodeType == XmlNodeType.Element && xmlReader3.Name == "animations")
                {
                    // isTrackingStatic goes through TryParse, so unreadable text stores false
                    // instead of throwing.
                    if (xmlReader3.GetAttribute("isTrackingStatic") != null)
                    {
                        bool.TryParse(xmlReader3.GetAttribute("isTrackingStatic"), out bool flag2);
                        result.SetValue("IsTrackingStatic", flag2);
                    }
                    // The keyframe list is fetched, or created and then read back, once per
                    // animations element. If a drawing has several animations elements, all their
                    // animations are appended to the same outer list.
                    List<List<LegacyKeyFrame>> list4 = result.GetValueOrDefault<List<List<LegacyKeyFrame>>>("KeyFrames");

                    if (list4 == null)
                    {
                        result.SetValue("KeyFrames", new List<List<LegacyKeyFrame>>());
                        list4 = result.GetValueOrDefault<List<List<LegacyKeyFrame>>>("KeyFrames");
                    }
                    XmlReader xmlReader5 = xmlReader3.ReadSubtree();
                    while (xmlReader5.Read())
                    {
                        if (xmlReader5.NodeType == XmlNodeType.Element && xmlReader5.Name == "animation")
                        {
                            // Each animation element starts a new inner list, and each keyframe is
                            // added to the last one. So a keyframe has to come after at least one
                            // animation element, because Last on an empty outer list throws
                            // InvalidOperationException.
                            list4.Add(new List<LegacyKeyFrame>());
                        }

                        if (xmlReader5.NodeType == XmlNodeType.Element && xmlReader5.Name == "keyframe")
                        {
                            // time is parsed with ConvertStringToDouble, which accepts the "R"
                            // output and returns 0 for unreadable text.
                            double time = ConvertStringToDouble(xmlReader.GetAttribute("time"));
                            string[] array5 = xmlReader.GetAttribute("position").Split(' ');
                            SKPoint position = new SKPoint((float)ConvertStringToDouble(array5[0]), (float)ConvertStringToDouble(array5[1]));

                            LegacyKeyFrame keyFrame = new LegacyKeyFrame
                            {
                                Time = time,
                                Position = position
                            };

                            result.GetValueOrDefault<List<List<LegacyKeyFrame>>>("KeyFrames").Last().Add(keyFrame);
                        }
                    }
                }
                // The camera child replaces CameraInfo with the values of its four attributes. A
                // missing attribute throws inside ConvertStringToDouble.
                if (xmlReader3.NodeType == XmlNodeType.Element && xmlReader3.Name == "camera")
                {
                    double distance = ConvertStringToDouble(xmlReader.GetAttribute("distance"));
                    double height = ConvertStringToDouble(xmlReader.GetAttribute("height"));
                    double fov = ConvertStringToDouble(xmlReader.GetAttribute("fov"));
                    double tilt = ConvertStringToDouble(xmlReader.GetAttribute("tiltAngle"));

                    result.CameraInfo = new DBCameraInfo(0, distance, height, fov, tilt);
                }

            }
            // ExportOverlay elements are fully parsed and then discarded by returning null, so
            // they never reach the loaded action.
            if (result.Type == "ExportOverlay")
            {
                return null;
            }
            return result;
        }
    }
}

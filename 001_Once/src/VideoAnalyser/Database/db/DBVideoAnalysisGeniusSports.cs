/*
 * Reads an XML export whose root file element holds an ALL_INSTANCES list and turns it into an
 * analysis. LoadGeniusSportsAnalysis deserializes the file with a UTF-8 reader and then a UTF-16
 * reader, logging each failure through the optional callback. It returns the first result that has
 * at least one instance. ConvertGeniusSportsToDBVideoAnalysis skips instances whose code starts
 * with "period-" and makes an Other action for each remaining one, with start and end copied
 * unchanged and each non-empty label stored as a PlayersAndLabels entry. TryConvert chains the two
 * and returns null when loading fails.
 */
using Once.VideoAnalyser.Infrastructure.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Once.VideoAnalyser.Database.db;





[XmlRoot(ElementName = "file")]
public class DBVideoAnalysisGeniusSports
{

    [XmlElement(ElementName = "ALL_INSTANCES")]
    public GeniusALLINSTANCES ALLINSTANCES { get; set; }

    public static DBVideoAnalysis TryConvert(string filePath, Action<string> log = null)
    {
        DBVideoAnalysisGeniusSports geniusAnalysis = LoadGeniusSportsAnalysis(filePath, log);
        if (geniusAnalysis == null)
            return null;

        return ConvertGeniusSportsToDBVideoAnalysis(geniusAnalysis);
    }

    public static DBVideoAnalysisGeniusSports LoadGeniusSportsAnalysis(string filePath, Action<string> log = null)
    {
        // With byte-order-mark detection on, a mark overrides the given encoding, so the second
        // attempt mainly matters for files without one. Encoding.Unicode is little-endian UTF-16.
        var encodingsToTry = new[] { Encoding.UTF8, Encoding.Unicode };

        foreach (var encoding in encodingsToTry)
        {
            try
            {
                using (StreamReader reader = new StreamReader(filePath, encoding, detectEncodingFromByteOrderMarks: true))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(DBVideoAnalysisGeniusSports));
                    DBVideoAnalysisGeniusSports returnValue = (DBVideoAnalysisGeniusSports)serializer.Deserialize(reader);

                    if (returnValue == null)
                    {
                        if (log != null)
                            log($"Error: Deserialization returned null");
                        continue;
                    }

                    // A file that parses but has no instances is not returned. The loop tries the
                    // next encoding and then ends in null, so an empty export makes TryConvert
                    // return null.
                    if (returnValue.ALLINSTANCES != null && returnValue.ALLINSTANCES.Instance != null && returnValue.ALLINSTANCES.Instance.Count > 0)
                    {
                        return returnValue;
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                if (log != null)
                    log($"File {filePath} not found: {ex.ToString()}");
                // A missing file stops the method at once, because trying another encoding cannot
                // help.
                return null;
            }
            catch (InvalidOperationException ex)
            {
                // XmlSerializer reports malformed XML as an InvalidOperationException with the
                // XmlException as its inner exception. Both are logged and the loop goes on to the
                // next encoding.
                if (log != null)
                    log($"XML Deserialization Error ({encoding.EncodingName}): {ex.ToString()}");
                if (ex.InnerException != null && log != null)
                    log($"Inner Exception: {ex.InnerException.ToString()}");
            }
            catch (System.Xml.XmlException ex)
            {
                if (log != null)
                    log($"XmlException Error ({encoding.EncodingName}): {ex.ToString()}");
            }
            catch (Exception ex)
            {
                // Generic catch-all for any other exceptions
                if (log != null)
                    log($"Unexpected exception ({encoding.EncodingName}): {ex.ToString()}");
                // Any other exception aborts without trying the remaining encoding.
                return null;
            }
        }

        return null;
    }

    public static DBVideoAnalysis ConvertGeniusSportsToDBVideoAnalysis(DBVideoAnalysisGeniusSports geniusSports)
    {
        // An analysis is created even for null input, so this method returns an empty analysis
        // rather than null.
        var analysis = DBVideoAnalysis.CreateNew();

        if (geniusSports != null &&
            geniusSports.ALLINSTANCES != null &&
            geniusSports.ALLINSTANCES.Instance != null)
        {
            foreach (var geniusInstance in geniusSports.ALLINSTANCES.Instance)
            {


                // filter out period actions
                if (geniusInstance.Code != null && geniusInstance.Code.StartsWith("period-"))
                    continue;

                // A missing code becomes the name "Unknown". Start and end are copied unchanged,
                // so their unit is whatever the file uses.
                DBVideoAction action = new DBVideoAction(DBActionTemplate.CreateNewAction(ActionType.Other, geniusInstance.Code ?? "Unknown"))
                {
                    StartTime = geniusInstance.Start,
                    EndTime = geniusInstance.End,
                };

                if(geniusInstance.Label != null && geniusInstance.Label.Count > 0)
                {
                    foreach (var label in geniusInstance.Label)
                    {
                        if (!string.IsNullOrEmpty(label.Text))
                        {
                            // A label with group "Team" and text "Home" is stored as "Team/Home",
                            // one with no group keeps just "Home", and labels with empty text are
                            // dropped.
                            if (!string.IsNullOrEmpty(label.Group))
                            {
                                action.PlayersAndLabels.Add($"{label.Group}/{label.Text}");
                            }
                            else
                            {
                                action.PlayersAndLabels.Add(label.Text);
                            }
                        }
                    }
                }

                analysis.VideoActions.Add(action);
            }
        }

        return analysis;
    }
}

/// <summary>
/// XmlRoot applies only when this type is the document root; when it is used as a nested element,
/// the name comes from the XmlElement attribute on the referring property.
/// </summary>
[XmlRoot(ElementName = "instance")]
public class GeniusInstance
{
    [XmlElement(ElementName = "ID")]
    public string ID { get; set; }
    /// <summary>
    /// Start and End are parsed as doubles, so non-numeric text fails the whole deserialization,
    /// which the loader logs before trying the next encoding.
    /// </summary>
    [XmlElement(ElementName = "start")]
    public double Start { get; set; }
    [XmlElement(ElementName = "end")]
    public double End { get; set; }
    [XmlElement(ElementName = "code")]
    public string Code { get; set; }
    /// <summary>
    /// With XmlElement on a list, repeated label elements sit directly inside instance with no
    /// wrapper element; the instance list below works the same way.
    /// </summary>
    [XmlElement(ElementName = "label")]
    public List<GeniusLabel> Label { get; set; }

}

[XmlRoot(ElementName = "label")]
public class GeniusLabel
{
    [XmlElement(ElementName = "group")]
    public string Group { get; set; }
    [XmlElement(ElementName = "text")]
    public string Text { get; set; }
}

[XmlRoot(ElementName = "ALL_INSTANCES")]
public class GeniusALLINSTANCES
{
    [XmlElement(ElementName = "instance")]
    public List<GeniusInstance> Instance { get; set; }
}

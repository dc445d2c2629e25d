/*
 * Reads another XML export with the same root name, holding session information, sort information,
 * an instance list and colour rows, and turns its instances into an analysis. LoadWyscoutAnalysis
 * tries a UTF-8 reader and then a UTF-16 reader, logging through the optional callback, and
 * returns the first result whose ALL_INSTANCES element exists. ConvertWyscoutToDBVideoAnalysis
 * builds one Other action per instance and names it from the code and the text of every label.
 * Session, sort and row data are loaded but not copied into the analysis.
 */
using Once.VideoAnalyser.Infrastructure.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Once.VideoAnalyser.Database.db;

[XmlRoot(ElementName = "file")]
public class DBVideoAnalysisWyscout
{
    [XmlElement(ElementName = "SESSION_INFO")]
    public SESSIONINFO SESSIONINFO { get; set; }

    [XmlElement(ElementName = "SORT_INFO")]
    public SORTINFO SORTINFO { get; set; }

    [XmlElement(ElementName = "ALL_INSTANCES")]
    public ALLINSTANCES ALLINSTANCES { get; set; }

    [XmlElement(ElementName = "ROWS")]
    public ROWS ROWS { get; set; }

    public static DBVideoAnalysis TryConvert(string filePath, Action<string> log = null)
    {
        DBVideoAnalysisWyscout wyscoutAnalysis = LoadWyscoutAnalysis(filePath, log);
        if (wyscoutAnalysis == null)
            return null;

        return ConvertWyscoutToDBVideoAnalysis(wyscoutAnalysis);
    }

    public static DBVideoAnalysisWyscout LoadWyscoutAnalysis(string filePath, Action<string> log = null)
    {
        var candidateEncodings = new[] { Encoding.UTF8, Encoding.Unicode };

        foreach (var encoding in candidateEncodings)
        {
            try
            {
                using (var reader = new StreamReader(filePath, encoding, detectEncodingFromByteOrderMarks: true))
                {
                    var serializer = new XmlSerializer(typeof(DBVideoAnalysisWyscout));
                    var loaded = (DBVideoAnalysisWyscout)serializer.Deserialize(reader);

                    if (loaded == null)
                    {
                        log?.Invoke("Error: Deserialization returned null");
                        continue;
                    }

                    // Success needs only the ALL_INSTANCES element, not any instances inside it,
                    // so a file whose list is empty returns here.
                    if (loaded.ALLINSTANCES != null)
                    {
                        return loaded;
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                log?.Invoke($"File {filePath} not found: {ex}");
                // A missing file stops the method at once, and the second encoding is not tried.
                return null;
            }
            catch (InvalidOperationException ex)
            {
                // Malformed XML arrives as an InvalidOperationException wrapping an XmlException.
                // It is logged and the next encoding is tried, and once both encodings fail the
                // method returns null.
                log?.Invoke($"XML Deserialization Error ({encoding.EncodingName}): {ex}");
                if (ex.InnerException != null)
                    log?.Invoke($"Inner Exception: {ex.InnerException}");
            }
            catch (System.Xml.XmlException ex)
            {
                log?.Invoke($"XmlException Error ({encoding.EncodingName}): {ex}");
            }
            catch (Exception ex)
            {
                log?.Invoke($"Unexpected exception ({encoding.EncodingName}): {ex}");
                // Any other exception aborts without trying the second encoding.
                return null;
            }
        }

        return null;
    }

    public static DBVideoAnalysis ConvertWyscoutToDBVideoAnalysis(DBVideoAnalysisWyscout wyscout)
    {
        var analysis = DBVideoAnalysis.CreateNew();

        if (wyscout != null && wyscout.ALLINSTANCES != null && wyscout.ALLINSTANCES.Instance.Count > 0)
        {
            foreach (var instance in wyscout.ALLINSTANCES.Instance)
            {
                var actionNameBuilder = new StringBuilder();
                // Formatting a null code with "{0}" yields an empty string rather than throwing.
                actionNameBuilder.AppendFormat("{0}", instance.Code);

                if (instance.Label.Count > 0)
                {
                    foreach (var label in instance.Label)
                    {
                        // Each label adds " / " and its text, even when the text is empty. Code
                        // "Pass" with labels "Left" and "Won" gives "Pass / Left / Won", and a
                        // single label with no text gives "Pass / ".
                        actionNameBuilder.AppendFormat(" / {0}", label.Text);
                    }

                    analysis.VideoActions.Add(new DBVideoAction(DBActionTemplate.CreateNewAction(ActionType.Other, actionNameBuilder.ToString()))
                    {
                        StartTime = instance.Start,
                        EndTime = instance.End,
                    });
                }
                else if (instance.Code != null)
                {
                    // Without labels, the code alone becomes the name; an instance with neither
                    // labels nor a code produces no action.
                    analysis.VideoActions.Add(new DBVideoAction(DBActionTemplate.CreateNewAction(ActionType.Other, instance.Code))
                    {
                        StartTime = instance.Start,
                        EndTime = instance.End,
                    });
                }
            }
        }

        return analysis;
    }
}

[XmlRoot(ElementName = "SESSION_INFO")]
public class SESSIONINFO
{
    /// <summary>
    /// The same pattern parses and writes the raw value, so a round trip keeps whole seconds and
    /// drops any fraction.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

    [XmlIgnore]
    public DateTime? StartTime { get; set; }

    /// <summary>
    /// XmlSerializer maps the start_time element to this string property and ignores StartTime. The
    /// setter accepts only text in exactly DateFormat, read with the invariant culture.
    /// </summary>
    [XmlElement(ElementName = "start_time")]
    public string StartTimeRaw
    {
        // A null StartTime yields null, and XmlSerializer writes no element for a null string.
        get => StartTime?.ToString(DateFormat);
        // Text in any other shape, such as with a "T" separator or fractional seconds, leaves
        // StartTime null instead of failing the load.
        set => StartTime = DateTime.TryParseExact(value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
    }
}

[XmlRoot(ElementName = "SORT_INFO")]
public class SORTINFO
{
    [XmlElement(ElementName = "sort_type")]
    public string SortType { get; set; }
}

[XmlRoot(ElementName = "label")]
public class Label
{
    [XmlElement(ElementName = "text")]
    public string Text { get; set; }
    [XmlElement(ElementName = "group")]
    public string Group { get; set; }
}

[XmlRoot(ElementName = "instance")]
public class Instance
{
    /// <summary>
    /// ID is an int here, so ID text that is not an integer fails the whole deserialization.
    /// </summary>
    [XmlElement(ElementName = "ID")]
    public int ID { get; set; }
    [XmlElement(ElementName = "start")]
    public double Start { get; set; }
    [XmlElement(ElementName = "end")]
    public double End { get; set; }
    [XmlElement(ElementName = "code")]
    public string Code { get; set; }
    [XmlElement(ElementName = "label")]
    public List<Label> Label { get; set; }
}

[XmlRoot(ElementName = "ALL_INSTANCES")]
public class ALLINSTANCES
{
    [XmlElement(ElementName = "instance")]
    public List<Instance> Instance { get; set; }
}

[XmlRoot(ElementName = "row")]
public class Row
{
    [XmlElement(ElementName = "code")]
    public string Code { get; set; }
    /// <summary>
    /// Each row pairs a code with three colour components read as integers.
    /// </summary>
    [XmlElement(ElementName = "R")]
    public int R { get; set; }
    [XmlElement(ElementName = "G")]
    public int G { get; set; }
    [XmlElement(ElementName = "B")]
    public int B { get; set; }
}

[XmlRoot(ElementName = "ROWS")]
public class ROWS
{
    /// <summary>
    /// Repeated row elements sit directly under ROWS with no further wrapper.
    /// </summary>
    [XmlElement(ElementName = "row")]
    public List<Row> Row { get; set; }
}

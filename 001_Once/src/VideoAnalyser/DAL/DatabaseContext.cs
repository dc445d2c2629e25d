/*
 * Holds shared data-layer helpers: a logging hook, a single-holder semaphore, number formatting
 * with a dot decimal separator, and joining and splitting of string lists with a fixed separator.
 * ConvertVideoAnalysis builds a new DBVideoAnalysis from an external file by trying importers in a
 * fixed order until one returns a result. The order is LoadCsv for .csv paths, then the Wyscout,
 * Genius Sports and Dartfish converters, then LoadAutocamJsonl. LoadCsv picks comma or semicolon
 * columns from the first line through CountSeparatorsInFirstLine and then parses quoted records
 * itself. LoadAutocamJsonl merges overlapping intervals per event before creating actions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.XPath;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Infrastructure.Resources;

namespace Once.VideoAnalyser.DAL
{
    public static class DatabaseContext
    {
        /// <summary>
        /// Receives log text. ConvertVideoAnalysis and LoadCsv invoke it without a null check, so
        /// it must be assigned before they run.
        /// </summary>
        public static Action<string>? Log;
        /// <summary>
        /// No list element may contain this separator, or it comes back as several elements.
        /// </summary>
        public const string DB_STRING_LIST_SEPARATOR = "__::__";
        /// <summary>
        /// A writable en-US format used by every ConvertToString overload, so output uses a dot
        /// decimal separator whatever the current culture is.
        /// </summary>
        private static readonly System.Globalization.NumberFormatInfo ni = new CultureInfo("en-US").NumberFormat;
        
        /// <summary>
        /// With an initial and maximum count of one, only one caller holds it at a time.
        /// Configuration.SaveToFile holds it for its whole write.
        /// </summary>
        public static readonly SemaphoreSlim Lock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Changes the shared ni instance in place, so the change affects every later
        /// ConvertToString call.
        /// </summary>
        public static void GlobalInit()
        {
            ni.NumberGroupSeparator = "";
            ni.NumberDecimalSeparator = ".";
        }

        public static string GetDefaultDatabaseDirectoryPath()
        {
            string databaseDirectory = Path.Combine(ResourceManager.GetDataDirectory(), "Database");
            if (!Directory.Exists(databaseDirectory))
            {
                Directory.CreateDirectory(databaseDirectory);
            }

            return databaseDirectory;
        }

        /// <summary>
        /// Each importer is tried in turn. A null result, or an exception that is logged and
        /// swallowed, moves on to the next importer, and the first non-null analysis is returned. A
        /// .csv file that LoadCsv can't read is still offered to the other importers.
        /// LoadAutocamJsonl itself returns null for paths not ending in .jsonl. Returns null after
        /// logging when every importer fails.
        /// </summary>
        public static DBVideoAnalysis? ConvertVideoAnalysis(string filepath)
        {
            DBVideoAnalysis? res = null;
            if (filepath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                Log("try LoadCsv '" + filepath + "'");
                try
                {
                    res = LoadCsv(filepath);
                    if (res != null)
                    {
                        return res;
                    }
                }
                catch (Exception exc)
                {
                    Log("[LoadCsv] " + exc.ToString());
                }
            }

            Log("try TryConvertWyscoutToDBVideoAnalysis '" + filepath + "'");
            try
            {
                res = DBVideoAnalysisWyscout.TryConvert(filepath, Log);
                if (res != null)
                {
                    return res;
                }
            }
            catch (Exception exc)
            {
                Log("[TryConvertWyscoutToDBVideoAnalysis] " + exc.ToString());
            }

            Log("try TryConvertGeniusSports '" + filepath + "'");
            try
            {
                res = DBVideoAnalysisGeniusSports.TryConvert(filepath, Log);
                if (res != null)
                {
                    return res;
                }
            }
            catch (Exception exc)
            {
                Log("[TryConvertGeniusSports] " + exc.ToString());
            }

            Log("try TryConvertDartfishToDBVideoAnalysis '" + filepath + "'");
            try
            {
                res = DBVideoAnalysisDartfish.TryConvert(filepath);
                if (res != null)
                {
                    return res;
                }
            }
            catch (Exception exc)
            {
                Log("[TryConvertDartfishToDBVideoAnalysis] " + exc.ToString());
            }

            Log("try LoadAutocamJsonl '" + filepath + "'");
            try
            {
                res = LoadAutocamJsonl(filepath);
                if (res != null)
                {
                    return res;
                }
            }
            catch (Exception exc)
            {
                Log("[LoadAutocamJsonl] " + exc.ToString());
            }

            Log("ConvertVideoAnalysis failed '" + filepath + "'");
            return null;
        }

        /// <summary>
        /// Reads rows of name, start time and end time, with an optional fourth column of players
        /// or labels, and creates one Other-type action per row. A row with fewer than three
        /// fields, or a time that doesn't parse, throws rather than being skipped. A header row
        /// such as name,start,end therefore fails the whole file. Rows with an empty value among
        /// the first three fields are logged and skipped.
        /// </summary>
        public static DBVideoAnalysis? LoadCsv(string filepath)
        {
            // Only the plain form may be fractional or negative, and it is parsed invariantly. The
            // mm:ss form needs whole numbers with seconds below 60 but allows any minute count, so
            // 90:05 gives 5405. The hh:mm:ss form goes through TimeSpan.TryParse with the current
            // culture.
            double parse_time(string input)
            {
                /*
                Accept the time in any below format.
                131.45 -> 131.45
                1:10 -> 70
                01:10:10 -> 4210
                */
                var colonCount = input.Count(c => c == ':');

                if (colonCount == 0)
                {
                    // Input: "131.45" or int
                    if (double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                    {
                        return seconds;
                    }
                    else
                    {
                        throw new FormatException($"Invalid seconds time format: {input}");
                    }
                }
                else if (colonCount == 1)
                {
                    // Input "mm:ss" -> seconds.
                    var parts = input.Split(':');
                    if (parts.Length == 2 &&
                        int.TryParse(parts[0], out var minutes) &&
                        int.TryParse(parts[1], out var secs) &&
                        minutes >= 0 && secs >= 0 && secs < 60)
                    {
                        return (minutes * 60) + secs;
                    }
                    else
                    {
                        throw new FormatException($"Invalid mm:ss time format: {input}");
                    }
                }
                else if (colonCount == 2)
                {
                    // Input "hh:mm:ss" -> seconds.
                    if (TimeSpan.TryParse(input, out var timeSpan))
                    {
                        return timeSpan.TotalSeconds;
                    }
                    else
                    {
                        throw new FormatException($"Invalid hh:mm:ss time format: {input}");
                    }
                }
                else
                {
                    throw new FormatException($"Invalid format: {input}");
                }
            }
            

            // Read all records of the text into arrays of field strings.
            List<string[]> read_records(string text, char sep)
            {
                var records = new List<string[]>();

                var fields = new List<string>();
                var sb = new StringBuilder();
                var inQuotes = false;
                var fieldStart = true;
                var line = 1;
                var startLine = 0;

                for (var idx = 0; idx < text.Length; idx++)
                {
                    var c = text[idx];
                    var isCrLf = c == '\r' && idx + 1 < text.Length && text[idx + 1] == '\n';

                    if (inQuotes)
                    {
                        if (c == '\"' && idx + 1 < text.Length && text[idx + 1] == '\"')
                        {
                            sb.Append('\"');
                            idx++; // skip second double quote
                            continue;
                        }

                        // Characters after the closing quote and before the next separator join
                        // the same field, so "ab"c reads as abc.
                        if (c == '\"')
                        {
                            inQuotes = false;
                            continue;
                        }

                        // This line counter feeds only the unterminated-quote error message.
                        if ((c == '\r' && !isCrLf) || c == '\n')
                        {
                            line++;
                        }

                        sb.Append(c);
                        continue;
                    }

                    if (c == '\"' && fieldStart)
                    {
                        inQuotes = true;
                        fieldStart = false;
                        startLine = line;
                        continue;
                    }

                    if (c == sep)
                    {
                        fields.Add(sb.ToString());
                        sb.Clear();
                        fieldStart = true;
                        continue;
                    }

                    if (c == '\r' || c == '\n')
                    {
                        if (isCrLf)
                        {
                            idx++; // skip LF
                        }

                        fields.Add(sb.ToString());
                        sb.Clear();
                        records.Add(fields.ToArray());
                        fields.Clear();
                        fieldStart = true;
                        line++;
                        continue;
                    }

                    sb.Append(c);
                    fieldStart = false;
                }

                if (inQuotes)
                {
                    throw new FormatException($"Unterminated quoted field starting in row {startLine}");
                }

                if (fields.Count > 0 || !fieldStart) // last line wasn't \r or \n terminated
                {
                    fields.Add(sb.ToString());
                    records.Add(fields.ToArray());
                }
                
                return records;
            }

            var newDB = DBVideoAnalysis.CreateNew();

            var text = File.ReadAllText(filepath);

            var sepComma = ',';
            // Counted once per candidate separator, because which quotes open a field depends on
            // the separator. The first tuple counts commas, semicolons and stray quotes when
            // splitting on commas, and the second counts them when splitting on semicolons.
            var (cc, sc, cq, cSeen) = CountSeparatorsInFirstLine(text, ',');
            var (ccSemi, scSemi, sq, _) = CountSeparatorsInFirstLine(text, ';');

            // Text without any non-whitespace content skips detection and keeps the comma.
            // read_records then yields only blank rows, and those are skipped.
            if (cSeen) // CRLF included break
            {
                // Comma fits when there are at least two commas and no more semicolons than
                // commas. Semicolon fits when there are at least two semicolons and either fewer
                // than two commas or fewer commas than semicolons. When both fit, the split with
                // fewer stray quotes wins, and a tie goes to comma. For example, name;start;end
                // has no commas, so only looksSemi holds and ';' is used.
                var looksCsv = cc >= 2 && (cc >= sc);
                var looksSemi = scSemi >= 2 && (ccSemi < 2 || ccSemi < scSemi);

                if (looksCsv && looksSemi)
                {
                    sepComma = sq < cq ? ';' : ',';
                }
                else if (looksCsv)
                {
                    sepComma = ',';
                }
                else if (looksSemi)
                {
                    sepComma = ';';
                }
                else
                {
                    throw new Exception("Unable to detect column separator. Each row must be of form: name<sep>start_time<sep>end_time with at least 3 columns separated by commas or semicolons.");
                }
            }

            var lines = read_records(text, sepComma);
            foreach (var data in lines)
            {
                if (data.Length == 1 && string.IsNullOrWhiteSpace(data[0]))
                    continue;
                if (data.Length < 3)
                    throw new Exception("Each row has to be of form: name, start_time, end_time");

                if (data.Take(3).Any(v => string.IsNullOrEmpty(v)))
                {
                    Log("[LoadCsv] some values are null or empty string");
                    continue;
                }

                var label = data[0];
                // Negative start times are clamped to zero, while the end time is kept as parsed.
                var start = Math.Max(0,parse_time(data[1]));
                var end = parse_time(data[2]);

                var action = new DBVideoAction(DBActionTemplate.CreateNewAction(ActionType.Other, label))
                {
                    StartTime = start,
                    EndTime = end,
                };

                if (data.Length >= 4)
                {
                    // Players are split on both commas and semicolons, so with comma columns the
                    // list must be quoted. Names are trimmed, and duplicates are dropped
                    // case-insensitively: "Ann; Bob, ann" gives Ann and Bob.
                    foreach (var players in data[3].Split(new char[] { ',', ';' }))
                    {
                        string trimmed = players.Trim();
                        if (!string.IsNullOrEmpty(trimmed) && !action.PlayersAndLabels.Any(l => string.Equals(l, trimmed, StringComparison.CurrentCultureIgnoreCase)))
                            action.PlayersAndLabels.Add(trimmed);
                    }
                }

                newDB.VideoActions.Add(action);


            }
            return newDB;
        }

        /// <summary>
        /// Returns null for paths not ending in .jsonl. Each line containing an "event": key is
        /// parsed as one JSON object with start_ts, end_ts and event fields. A line that isn't
        /// valid JSON throws out of the method. A line with missing or mistyped properties, or a
        /// null event name, is skipped by the catch. Intervals are grouped by event name and
        /// merged, and each merged interval becomes one Other-type action named after its event.
        /// </summary>
        public static DBVideoAnalysis? LoadAutocamJsonl(string filepath)
        {
            if (!filepath.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var newDB = new System.Collections.Generic.Dictionary<string, List<(double, double)>>();
            foreach (var line in File.ReadLines(filepath))
            {
                if (string.IsNullOrEmpty(line) || !line.Contains("\"event\":"))
                {
                    continue;
                }
                
                using var jsonDocument = System.Text.Json.JsonDocument.Parse(line);
                var root = jsonDocument.RootElement;
                try
                {
                    var startTs = root.GetProperty("start_ts").GetDouble();
                    var endTs = root.GetProperty("end_ts").GetDouble();
                    var eventName = root.GetProperty("event").GetString();
                    if (!newDB.ContainsKey(eventName))
                    {
                        newDB[eventName] = new List<(double, double)>();
                    }
                    newDB[eventName].Add((Math.Max(0, startTs), endTs));
                }
                catch { }
            }

            foreach (var (k,vs) in newDB)
            {
                newDB[k] = MergeIntervals(vs);
            }

            var newDB2 = DBVideoAnalysis.CreateNew();
            foreach (var (k,vs) in newDB)
            {
                foreach (var v in vs)
                {
                    var action = new DBVideoAction(DBActionTemplate.CreateNewAction(ActionType.Other, k))
                    {
                        StartTime = v.Item1,
                        EndTime = v.Item2,
                    };
                    newDB2.VideoActions.Add(action);
                }
            }
            return newDB2;
        }

        /// <summary>
        /// Sorts by start and folds left: an interval starting at or before the end of the last
        /// merged one extends that one, otherwise it starts a new one. Touching intervals merge.
        /// For example, (0,5), (3,8), (8,10) and (12,15) give (0,10) and (12,15). An empty list
        /// gives an empty list.
        /// </summary>
        private static List<(double, double)> MergeIntervals(List<(double, double)> intervals)
        {
            return intervals
                .OrderBy(i => i.Item1)
                .Aggregate(new List<(double, double)>(), (merged, current) =>
                {
                    if (merged.Count != 0 && current.Item1 <= merged.Last().Item2)
                        merged[merged.Count - 1] = (merged.Last().Item1, Math.Max(merged.Last().Item2, current.Item2));
                    else
                        merged.Add(current);
                    return merged;
                });
        }

        /// <summary>
        /// Returns false for a missing file. Otherwise it tries to open the file for reading and
        /// writing while letting others read and write. An IOException, such as a sharing
        /// violation, counts as locked. Other exceptions, such as UnauthorizedAccessException, are
        /// not caught and reach the caller.
        /// </summary>
        public static bool IsFileLocked(FileInfo file)  
        {
            if (File.Exists(file.FullName) == false)  
            {  
                return false;  
            }  
      
            try 
            {  
                using var stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);  
                stream.Close();  
            }  
            catch (IOException)  
            {  
              
                return true;  
            }
      
            //file is not locked  
            return false;  
        }
      
        /// Convert list of values to string with invariant culture format
        /// and delimiter in between. Delimiter is space by default for legacy and xml reasons. 
        public static string ConvertToString(double[] value, string delimiter = " ")
        {
            // For example, { 1.5, 2 } gives "1.5 2".
            return string.Join(delimiter, value.Select(a => a.ToString(ni)));
        }

        /// Convert single value to string with invariant culture format and with given delimiter (space by default).
        public static string ConvertToString(double value, string delimiter = " ")
        {
            return string.Join(delimiter, value.ToString(ni));
        }

        /// Convert nullable value to string with invariant culture format
        /// Return null if given value is null.
        public static string? ConvertToString(double? value)
        {
            return value?.ToString(ni);
        }

        /// Convert string list to single string. 
        public static string StringListToString(IEnumerable<string> list)
        {
            // An empty list gives an empty string. StringToStringList turns that back into one
            // empty element rather than an empty list, which is why Configuration skips empty
            // lists.
            return string.Join(DB_STRING_LIST_SEPARATOR, list);
        }

        /// Convert string to string list.
        public static IEnumerable<string> StringToStringList(string str)
        {
            return str.Split(DB_STRING_LIST_SEPARATOR);
        }

        /// Scan the first non-empty line and count commas, semicolons and quotes
        /// that do not open a quoted field. The last value tells whether any content was seen.
        internal static (int, int, int, bool) CountSeparatorsInFirstLine(string text, char sep)
        {
            var commaCount = 0;
            var semicolonCount = 0;
            var strayQuoteCount = 0;
            var seenContent = false;
            var inQuotes = false;
            var fieldStart = true;

            for (var idx = 0; idx < text.Length; idx++)
            {
                var c = text[idx];

                if (inQuotes)
                {
                    if (c == '\"' && idx + 1 < text.Length && text[idx + 1] == '\"')
                    {
                        idx++; // skip second double quote
                    }
                    else if (c == '\"')
                    {
                        inQuotes = false;
                    }
                    continue;
                }

                if (c == '\r' || c == '\n')
                {
                    fieldStart = true;
                    if (!seenContent)
                    {
                        continue;
                    }
                    break;
                }

                if (c == '\"' && fieldStart)
                {
                    inQuotes = true;
                }
                else if (c == '\"')
                {
                    strayQuoteCount++;
                }
                else if (c == ',')
                {
                    commaCount++;
                }
                else if (c == ';')
                {
                    semicolonCount++;
                }

                // Any character after the separator, even a space, ends the field start, so a
                // quote after it counts as stray.
                fieldStart = c == sep;
                if (!char.IsWhiteSpace(c))
                {
                    seenContent = true;
                }
            }

            return (commaCount, semicolonCount, strayQuoteCount, seenContent);
        }
    }
}

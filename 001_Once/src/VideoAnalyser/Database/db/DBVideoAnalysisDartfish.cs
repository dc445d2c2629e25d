/*
 * Imports a semicolon-separated text export into an analysis. LoadDartfishAnalysis accepts the
 * file only if its first line exactly matches one of two headers. It then maps every following
 * line to a record of raw string columns, and any failure yields null instead of a partial list.
 * ConvertDartfishToDBVideoAnalysis turns each record into an Other action whose times come from
 * millisecond values, and TryConvert chains the two.
 */
namespace Once.VideoAnalyser.Database.db
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Once.VideoAnalyser.Infrastructure.Enums;

    public class DBVideoAnalysisDartfishRecord
    {
        public string Name { get; set; }
        public string Position { get; set; }
        public string Dauer { get; set; }
        public string Abschnitt { get; set; }
        public string Aktion { get; set; }
        public string Resultat { get; set; }
        public string ColorTag { get; set; }
    }

    public class DBVideoAnalysisDartfish
    {
        /// <summary>
        /// Compared with == against the whole first line, so case, column order and trailing spaces
        /// must match exactly.
        /// </summary>
        private static readonly string ExpectedHeader = "Name;Position;Dauer;Abschnitt;Aktion;Resultat;ColorTag";
        private static readonly string ExpectedHeaderV2 = "Name;Position;Dauer;Abschnitt;Aktion;Resultat;Spieler;Mannschaft Spieler;ColorTag";
        public static List<DBVideoAnalysisDartfishRecord> LoadDartfishAnalysis(string filePath)
        {
            var records = new List<DBVideoAnalysisDartfishRecord>();

            try
            {
                using (var reader = new StreamReader(filePath))
                {
                    string line;
                    // Check for the expected header
                    if ((line = reader.ReadLine()) == ExpectedHeader || (line == ExpectedHeaderV2))
                    {
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Fields are split on every semicolon with no quoting, and only
                            // indexes 0 to 6 are read. A line with fewer than seven fields throws,
                            // and the catch below turns that into null for the whole file.
                            var values = line.Split(';');

                            // Map the CSV values to the record model
                            var record = new DBVideoAnalysisDartfishRecord
                            {
                                Name = values[0],
                                Position = values[1],
                                Dauer = values[2],
                                Abschnitt = values[3],
                                Aktion = values[4],
                                Resultat = values[5],
                                ColorTag = values[6]
                            };
                            records.Add(record);
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch
            {
                // Missing files, read errors and short lines all end here, so callers get the same
                // null for each.
                return null;
            }

            return records;
        }
        
        public static DBVideoAnalysis TryConvert(string filePath)
        {
            List<DBVideoAnalysisDartfishRecord> dartfishAnalysis = LoadDartfishAnalysis(filePath);
            if (dartfishAnalysis == null)
                return null;  // Stop processing if the file could not be read

            return ConvertDartfishToDBVideoAnalysis(dartfishAnalysis);
        }

        public static DBVideoAnalysis ConvertDartfishToDBVideoAnalysis(List<DBVideoAnalysisDartfishRecord> dartfish)
        {
            var analysis = DBVideoAnalysis.CreateNew();

            foreach (var item in dartfish)
            {
                StringBuilder actionNameBuilder = new StringBuilder();
                // Name "A" with Resultat "B" gives the action name "A / B".
                actionNameBuilder.AppendFormat("{0} / {1}", item.Name, item.Resultat);
                DBActionTemplate actionToAdd = DBActionTemplate.CreateNewAction(ActionType.Other, actionNameBuilder.ToString());
                // Position and Dauer are read as milliseconds in the current culture's number
                // format: "1500" and "2500" give StartTime 1.5 and EndTime 4 seconds. A value that
                // fails to parse throws out of this method and out of TryConvert, since neither
                // catches it.
                TimeSpan positionTimeSpan = TimeSpan.FromMilliseconds(double.Parse(item.Position));
                TimeSpan dauerTimeSpan = TimeSpan.FromMilliseconds(double.Parse(item.Dauer));
                var videoAction = new DBVideoAction(actionToAdd)
                {
                    StartTime = positionTimeSpan.TotalSeconds,
                    EndTime = (positionTimeSpan + dauerTimeSpan).TotalSeconds,
                };
                // Adding runs the analysis's collection handler, which assigns the Id, the
                // back-reference and the analysis's video path, which is still empty here.
                analysis.VideoActions.Add(videoAction);
            }

            return analysis;
        }
    }
}

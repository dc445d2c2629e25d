/*
 * Represents a player or label entry with an Id, a name and an active flag, and cuts label names
 * down to at most 30 characters.
 */
using System;

namespace Once.VideoAnalyser.Database.db
{
    [Serializable]
    public class DBPlayerOrLabel : ICloneable
    {
        public const int MaxLabelNameLength = 30;

        public string Id { get; set; }

        public string Name { get; set; }

        public bool Active { get; set; }

        public DBPlayerOrLabel()
        {
            Id = Guid.NewGuid().ToString();
            Active = true;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public static string NormalizeName(string label)
        {
            if (label == null)
                return string.Empty;

            // Trims both ends, cuts to MaxLabelNameLength, then trims again in case the cut ends
            // on a space. A null label gives an empty string.
            string normalized = label.Trim();
            if (normalized.Length > MaxLabelNameLength)
                normalized = normalized.Substring(0, MaxLabelNameLength);

            return normalized.TrimEnd();
        }
    }
}

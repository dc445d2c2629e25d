/*
 * Maps terrain type names to factories for the field drawing classes, and creates a fresh drawing
 * object on each lookup.
 */
using System;
using System.Collections.Generic;

namespace Once.VideoAnalyser.UI.Controls
{
    public static class FieldMappingTerrainRegistry
    {
        /// <summary>
        /// Keys are the strings stored as FieldMapper.Type, and the default string comparer makes
        /// lookup case-sensitive. The dictionary is public and mutable, so entries added at run
        /// time are also found by GetTerrainImplementation.
        /// </summary>
        public static readonly Dictionary<string, Func<FieldMappingTerrainImplementation>> AvailableTerrainImplementation = new()
        {
            { "Football", () => new Football_FieldMappingTerrainImplementation() },
            { "FIBA_Basketball", () => new FIBA_Basketball_FieldMappingTerrainImplementation() },
            { "NBA_Basketball", () => new NBA_Basketball_FieldMappingTerrainImplementation() },
            { "NCAA_Basketball", () => new NCAA_Basketball_FieldMappingTerrainImplementation() },
            { "NFHS_Basketball", () => new NFHS_Basketball_FieldMappingTerrainImplementation() },
            { "Futsal", () => new Futsal_FieldMappingTerrainImplementation() },
            { "Handball", () => new Handball_FieldMappingTerrainImplementation() },
            { "IceHockey_IIHF", () => new IceHockey_IIHF_FieldMappingTerrainImplementation() },
            { "IceHockey_NHL", () => new IceHockey_NHL_FieldMappingTerrainImplementation() },
            { "NFL_American_Football", () => new NFL_AmericanFootballFieldMappingTerrainImplementation() },
            { "NCAA_American_Football", () => new NCAA_AmericanFootballFieldMappingTerrainImplementation() },
            { "highSchool_American_Football", () => new HS_AmericanFootballFieldMappingTerrainImplementation() },
            { "FlagFootball_IFAF_5v5Standard", () => new FlagFootball_IFAF5v5Standard_FieldMappingTerrainImplementation() },
            { "FlagFootball_USalternativni_5v5_A", () => new FlagFootball_USalternativni5v5A_FieldMappingTerrainImplementation() },
            { "FlagFootball_USalternativni_5v5_B", () => new FlagFootball_USalternativni5v5B_FieldMappingTerrainImplementation() },
        };

        public static FieldMappingTerrainImplementation GetTerrainImplementation(string key)
        {
            // Unknown keys throw NotImplementedException, and a null key makes ContainsKey throw
            // ArgumentNullException.
            if (!AvailableTerrainImplementation.ContainsKey(key))
                throw new NotImplementedException();
            // The factory runs on every call, so two lookups of the same key return separate
            // objects, each with its own SnapPoints array and paint.
            return AvailableTerrainImplementation[key]();
        }
    }
}

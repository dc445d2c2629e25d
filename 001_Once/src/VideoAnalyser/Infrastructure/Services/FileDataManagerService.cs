using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Once.VideoAnalyser.DAL;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.Infrastructure.Services;

/// <summary>
/// Keeps the field-mapping setting ("terrain ;;fm;; width ;;fm;; height", as FieldMappingOptions
/// saves it) in fieldmapping.txt beside the database, and checks the written mapping.
/// </summary>
public static class FileDataManagerService
{
    public readonly record struct FieldMappingValidationResult(bool validationSuccessful, bool matchingValuesAssignedProperly, bool allOk, bool optionalsNotAssigned);

    private static string FilePath => Path.Combine(DatabaseContext.GetDefaultDatabaseDirectoryPath(), "fieldmapping.txt");

    /// <summary>Writes the current setting; with <paramref name="quiet" /> nothing is logged.</summary>
    public static async Task WriteFieldMapping(bool quiet = false)
    {
        string value = AppSettings.Get("FieldMappingOptions") ?? string.Empty;
        await File.WriteAllTextAsync(FilePath, value);
        if (!quiet) DatabaseContext.Log?.Invoke("WriteFieldMapping: " + value);
    }

    /// <summary>
    /// Unreadable file: not successful. Unknown terrain: values not matching. Sizes inside the
    /// terrain's bounds: all OK; sizes left at the terrain defaults count as optionals not assigned.
    /// </summary>
    public static FieldMappingValidationResult ValidateFieldMapping()
    {
        try
        {
            string[] parts = File.ReadAllText(FilePath).Split(" ;;fm;; ");
            if (parts.Length < 3
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.CurrentCulture, out double width)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.CurrentCulture, out double height))
                return new FieldMappingValidationResult(false, false, false, false);

            if (!FieldMappingTerrainPreviewControl.AvailableTerrainImplementation.ContainsKey(parts[0]))
                return new FieldMappingValidationResult(true, false, false, false);

            FieldMappingTerrainImplementation terrain = FieldMappingTerrainPreviewControl.GetTerrainImplementation(parts[0]);
            bool inBounds = width >= terrain.FieldMinWidth && width <= terrain.FieldMaxWidth
                            && height >= terrain.FieldMinHeight && height <= terrain.FieldMaxHeight;
            bool defaults = Math.Abs(width - terrain.FieldDefaultWidth) < 1e-3 && Math.Abs(height - terrain.FieldDefaultHeight) < 1e-3;
            return new FieldMappingValidationResult(true, true, inBounds, defaults);
        }
        catch (IOException)
        {
            return new FieldMappingValidationResult(false, false, false, false);
        }
    }
}

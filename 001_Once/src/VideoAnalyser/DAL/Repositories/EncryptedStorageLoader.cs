/*
 * Turns a storage definition string into an AnalysisRepository, logging and returning null when
 * the string is empty, cannot be parsed by Helpers.TryCreate, or yields no storage.
 */
using Once.VideoAnalyser.Database.db;
using StorageInterfaces;

namespace Once.VideoAnalyser.DAL.Repositories;

public static class EncryptedStorageLoader
{
    public static AnalysisRepository? LoadFromString(string? storageDef)
    {
        if (string.IsNullOrEmpty(storageDef))
        {
            DatabaseContext.Log.Invoke($"{nameof(EncryptedStorageLoader)}.{nameof(LoadFromString)}: null/empty {nameof(storageDef)}");
            return null;
        }

        if (!Helpers.TryCreate(storageDef, out var storage, m => DatabaseContext.Log.Invoke($"{nameof(EncryptedStorageLoader)}.{nameof(LoadFromString)}: " + nameof(Helpers) + "." + nameof(Helpers.TryCreate) + ": " + m)))
        {
            DatabaseContext.Log.Invoke($"{nameof(EncryptedStorageLoader)}.{nameof(LoadFromString)}: invalid {nameof(storageDef)}");
            return null;
        }

        if (storage is null)
        {
            DatabaseContext.Log.Invoke($"{nameof(EncryptedStorageLoader)}.{nameof(LoadFromString)}: " + nameof(Helpers) + "." + nameof(Helpers.TryCreate) + " succeeded without a storage interface");
            return null;
        }

        // Storage whose display info starts with "Local /" saves plain .xml files; any other
        // storage saves gzip-compressed .xml.gz, both with a four-second save interval.
        return storage.GetDisplayInfo().StartsWith("Local /")
            ? new(storage.GetName(), storage, extension: "xml")
            : new(storage.GetName(), storage, extension: "xml.gz", saveFreqSeconds: 4);
    }
}

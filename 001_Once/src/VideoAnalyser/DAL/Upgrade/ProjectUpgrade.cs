using System.Threading.Tasks;
using NLog;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.DAL.Repositories;
using StorageInterfaces;

namespace Once.VideoAnalyser.DAL.Upgrade
{
    /// <summary>
    /// Brings an opened project to the current file version and, when something was changed, writes
    /// the file, with a backup of the old one when a step asks for it.
    /// </summary>
    public static class ProjectUpgrade
    {
        private static readonly Logger NewLog = LogManager.GetLogger("NewDrawing");

        /// <summary>What came of an opened project; <paramref name="Stopped" /> is true when the backup copy failed and nothing was written.</summary>
        public readonly record struct Result(AnalysisUpgrader.UpgradeResult Upgrade, bool Stopped);

        /// <summary>
        /// Upgrades, backs up (when a step asks for it - the copy waits for the caller's task) and
        /// writes the project.
        /// </summary>
        public static async Task<Result> OpenAndSave(DBVideoAnalysis project, StoragePath path, AnalysisRepository repository, Task backup)
        {
            // Upgrade runs off the calling thread; the project object is changed in place.
            AnalysisUpgrader.UpgradeResult result = await Task.Run(() => AnalysisUpgrader.Upgrade(project));
            // Nothing is written when nothing changed, including newer or unversioned files.
            if (!result.Changed) return new Result(result, Stopped: false);

            if (result.Backup)
            {
                try
                {
                    // The caller's backup task is awaited only to let it finish first; its fault
                    // does not stop the copy below.
                    await backup;
                }
                catch (System.Exception ex)
                {
                    NewLog.Warn("TRAIN backup task faulted: " + ex.Message + " - writing anyway");
                }

                // When this copy fails, the upgraded project is not written, so the file on disk
                // stays as it was, and the caller is told to stop.
                StoragePath? copy = await repository.CopyToBackup(path);
                if (copy == null)
                {
                    // no backup, nothing written
                    NewLog.Error($"TRAIN backup copy of '{path}' FAILED - not written, not opened");
                    return new Result(result, Stopped: true);
                }

                NewLog.Info($"TRAIN backup copy '{copy}' written");
            }
            else
            {
                NewLog.Info($"TRAIN {result.From} -> {result.To}: no backup needed");
            }

            // A failed write does not stop: the upgraded project stays in memory and the file
            // keeps its old version, so the upgrade runs again on the next open.
            if (await repository.Save(project, path))
                NewLog.Info($"TRAIN {result.From} -> {result.To} written to '{path}'");
            else
                NewLog.Error($"TRAIN {result.From} -> {result.To} write to '{path}' FAILED - continuing from memory");

            return new Result(result, Stopped: false);
        }
    }
}

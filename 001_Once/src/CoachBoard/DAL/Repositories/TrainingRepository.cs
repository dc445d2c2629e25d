using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Once.CoachBoard.Infrastructure.DatabaseModels;
using Once.VideoAnalyser.DAL;

namespace Once.CoachBoard.DAL.Repositories;

/// <summary>
/// The trainings, one XML file each (named by the training id) in the "trainings" folder of the
/// database directory, beside the analysis projects. Changes stay in memory until Save.
/// </summary>
public class TrainingRepository
{
    private readonly Action<string> log;
    private readonly string folder;
    /// <summary>
    /// Ids the next Save writes. An id is never in both this set and deleted, because AddOrUpdate
    /// and Delete each remove it from the other.
    /// </summary>
    private readonly HashSet<string> changed = new();
    private readonly HashSet<string> deleted = new();

    public List<DBTraining> Trainings { get; } = new();

    public TrainingRepository(Action<string> log, string? folder = null)
    {
        this.log = log;
        this.folder = folder ?? Path.Combine(DatabaseContext.GetDefaultDatabaseDirectoryPath(), "trainings");
    }

    /// <summary>Reads every training file; a file that cannot be read is logged and skipped.</summary>
    public async IAsyncEnumerable<DBTraining> GetAll([EnumeratorCancellation] CancellationToken ct = default)
    {
        // The list is refilled on each enumeration, so it holds only the trainings read so far if
        // the caller stops early or the token is cancelled.
        Trainings.Clear();
        if (!Directory.Exists(folder))
            yield break;
        foreach (var file in Directory.GetFiles(folder, "*.xml"))
        {
            if (ct.IsCancellationRequested)
                yield break;
            var training = await Task.Run(() => Read(file), ct);
            // A file that is unreadable or is not a training yields nothing and stays out of the
            // list.
            if (training == null)
                continue;
            Trainings.Add(training);
            yield return training;
        }
    }

    /// <summary>
    /// This reads the file on disk, so pending unsaved changes are not seen and Trainings is left
    /// untouched.
    /// </summary>
    public Task<DBTraining?> GetById(string id) =>
        Task.Run(() => Read(Path.Combine(folder, id + ".xml")));

    public Task AddOrUpdate(DBTraining training)
    {
        // Stamped on every call, even when nothing in the training changed.
        training.ModifiedDate = DateTime.Now;
        int index = Trainings.FindIndex(t => t.Id == training.Id);
        if (index >= 0)
            Trainings[index] = training;
        else
            Trainings.Add(training);
        // Re-adding a deleted id cancels its pending delete, so Save writes the file instead of
        // removing it.
        deleted.Remove(training.Id);
        changed.Add(training.Id);
        return Task.CompletedTask;
    }

    public void Delete(DBTraining training)
    {
        Trainings.RemoveAll(t => t.Id == training.Id);
        // The pending write is dropped so Save does not recreate the file it deletes.
        changed.Remove(training.Id);
        deleted.Add(training.Id);
    }

    /// <summary>
    /// Writes the changed trainings and removes the deleted ones. Without
    /// <paramref name="saveAllAnimatedFrames"/> only the first board (frame) of a training is written.
    /// </summary>
    public Task Save(bool saveAllAnimatedFrames)
    {
        // The pending sets are copied and cleared before the background work starts, so changes
        // made while it writes are picked up by the next Save.
        var toWrite = Trainings.Where(t => changed.Contains(t.Id)).ToList();
        var toDelete = deleted.ToList();
        changed.Clear();
        deleted.Clear();
        return PendingBoardSaves.Track(Task.Run(() =>
        {
            Directory.CreateDirectory(folder);
            // Deletes run before writes.
            foreach (var id in toDelete)
                File.Delete(Path.Combine(folder, id + ".xml"));
            foreach (var training in toWrite)
            {
                // FilePath follows the id, which is the name Read and GetById look for.
                training.FilePath = Path.Combine(folder, training.Id + ".xml");
                Write(training, training.FilePath, saveAllAnimatedFrames);
            }
        }));
    }

    public Task<bool> ExportTraining(DBTraining training, string path, bool saveAllAnimatedFrames) => Task.Run(() =>
    {
        try
        {
            Write(training, path, saveAllAnimatedFrames);
            return true;
        }
        catch (Exception ex)
        {
            log($"ExportTraining '{path}': {ex.Message}");
            return false;
        }
    });

    /// <summary>Reads a training file written by Save or ExportTraining; null if it is not one.</summary>
    public DBTraining? ImportTraining(string path) => Read(path);

    private DBTraining? Read(string path)
    {
        try
        {
            var root = XDocument.Load(path).Root;
            // Any other root element, like a parse or I/O failure, gives null instead of an
            // exception.
            if (root?.Name != "training")
                return null;
            var training = ReadAttributes(root, new DBTraining());
            training.FilePath = path;
            foreach (var b in root.Elements("board"))
            {
                var board = ReadAttributes(b, new DBCoachBoard());
                board.Training = training;
                // Each group is a space-separated list, e.g. "a b" → {"a", "b"}, so a member must
                // contain no space to read back as written.
                board.Groups = b.Elements("group").Select(g => g.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet()).ToList();
                foreach (var e in b.Elements("element"))
                {
                    var element = DBDrawingElement.CreateNew();
                    element.Id = (string)e.Attribute("id");
                    element.Type = (string)e.Attribute("type");
                    foreach (var p in e.Elements("p"))
                        element.Properties[(string)p.Attribute("k")] = ReadValue((string)p.Attribute("t"), p.Value);
                    board.DrawingElements.Add(element);
                }
                training.TacticalBoards.Add(board);
            }
            return training;
        }
        catch (Exception ex)
        {
            log($"Reading training '{path}' failed: {ex.Message}");
            return null;
        }
    }

    private static void Write(DBTraining training, string path, bool allBoards)
    {
        var root = WriteAttributes(new XElement("training"), training);
        // Boards are written in Order. Without allBoards only the lowest-ordered board is kept:
        // with orders 2, 0 and 1, only the board at 0 is written.
        foreach (var board in training.TacticalBoards.OrderBy(b => b.Order).Take(allBoards ? int.MaxValue : 1))
        {
            var b = WriteAttributes(new XElement("board"), board);
            foreach (var group in board.Groups)
                b.Add(new XElement("group", string.Join(' ', group)));
            foreach (var element in board.DrawingElements)
            {
                var e = new XElement("element", new XAttribute("id", element.Id), new XAttribute("type", element.Type ?? ""));
                foreach (var (key, value) in element.Properties)
                {
                    var (type, text) = WriteValue(value);
                    // Values of a type WriteValue does not handle are left out of the file, so
                    // they are gone after a reload.
                    if (type != null)
                        e.Add(new XElement("p", new XAttribute("k", key), new XAttribute("t", type), text));
                }
                b.Add(e);
            }
            root.Add(b);
        }
        new XDocument(root).Save(path);
    }

    // The plain properties (text, numbers, flags, dates) are the attributes of a training or board.
    private static XElement WriteAttributes(XElement x, object model)
    {
        // DateTime uses the round-trip "O" format so ReadAttributes can restore its Kind; numbers
        // use the invariant culture so they read back under any locale. A null value gets no
        // attribute, and on read a missing attribute leaves the model's default.
        foreach (var p in model.GetType().GetProperties().Where(IsPlain))
            x.SetAttributeValue(p.Name, p.GetValue(model) is IFormattable f
                ? f.ToString(p.PropertyType == typeof(DateTime) ? "O" : null, CultureInfo.InvariantCulture)
                : p.GetValue(model));
        return x;
    }

    private static T ReadAttributes<T>(XElement x, T model)
    {
        foreach (var p in typeof(T).GetProperties().Where(IsPlain))
            if (x.Attribute(p.Name) is { } a)
                p.SetValue(model, p.PropertyType == typeof(DateTime)
                    ? DateTime.Parse(a.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : Convert.ChangeType(a.Value, p.PropertyType, CultureInfo.InvariantCulture));
        return model;
    }

    /// <summary>
    /// FilePath is skipped because it comes from where a file is read or written, not from its
    /// content. Collections are written as child elements instead.
    /// </summary>
    private static bool IsPlain(System.Reflection.PropertyInfo p) => p.CanWrite && p.Name != nameof(DBTraining.FilePath) &&
        (p.PropertyType == typeof(string) || p.PropertyType == typeof(bool) || p.PropertyType == typeof(int) ||
         p.PropertyType == typeof(double) || p.PropertyType == typeof(DateTime));

    private static string Join(IEnumerable<double> values) => string.Join(' ', values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

    private static double[] Doubles(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();

    private static (string? Type, string Text) WriteValue(object value) => value switch
    {
        string s => ("s", s),
        bool b => ("b", b.ToString()),
        int i => ("i", i.ToString(CultureInfo.InvariantCulture)),
        float f => ("d", ((double)f).ToString("R", CultureInfo.InvariantCulture)),
        double d => ("d", d.ToString("R", CultureInfo.InvariantCulture)),
        byte[] bytes => ("bytes", string.Join(' ', bytes)),
        double[] ds => ("d[]", Join(ds)),
        List<double[]> list => ("pts", string.Join(';', list.Select(Join))),
        _ => (null, "")
    };

    private static object ReadValue(string type, string text) => type switch
    {
        "b" => bool.Parse(text),
        "i" => int.Parse(text, CultureInfo.InvariantCulture),
        "d" => double.Parse(text, CultureInfo.InvariantCulture),
        "bytes" => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(byte.Parse).ToArray(),
        "d[]" => Doubles(text),
        "pts" => text.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(Doubles).ToList(),
        _ => text
    };
}

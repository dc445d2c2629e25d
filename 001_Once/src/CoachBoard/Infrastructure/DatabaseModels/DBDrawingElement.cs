using System.Collections.Generic;
using System.Linq;

namespace Once.CoachBoard.Infrastructure.DatabaseModels;

/// <summary>
/// A drawing element of a tactical board. It keeps its values in the same storable forms as the
/// video analyser's elements (points as double[], colours as byte[] A R G B), so it shares their
/// accessors; board elements carry no camera.
/// </summary>
public class DBDrawingElement : Once.VideoAnalyser.Database.db.DBDrawingElement
{
    public static new DBDrawingElement CreateNew() => new DBDrawingElement();

    /// <summary>
    /// Array and list values are copied, so the copy can be edited without changing the original.
    /// The copy gets a new Id unless copyId is set.
    /// </summary>
    public static DBDrawingElement CreateDeepCopy(DBDrawingElement original, bool copyId = false)
    {
        var copy = (DBDrawingElement)original.Clone();
        if (copyId)
            copy.Id = original.Id;
        foreach (var (key, value) in original.Properties)
        {
            copy.Properties[key] = value switch
            {
                double[] d => d.ToArray(),
                byte[] b => b.ToArray(),
                List<double[]> l => l.Select(x => x.ToArray()).ToList(),
                _ => value
            };
        }
        return copy;
    }
}

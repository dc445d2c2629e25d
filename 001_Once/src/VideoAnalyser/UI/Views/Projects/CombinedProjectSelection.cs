using System.Linq;
using Once.VideoAnalyser.Database.db;

#nullable enable

namespace Once.VideoAnalyser.UI.Views.Projects;

/// <summary>
/// Order here sets the order of sections in MessageLines.
/// </summary>
public enum CombinedProjectSkipReason
{
    NoActions,
    NotLoaded,
}

/// Splits a user's open-project selection into projects that can be combined and ones that are skipped.
public sealed class CombinedProjectSelection
{
    /// Minimum number of projects needed for combined telestration to be offered.
    public const int MinimumCount = 2;

    /// Max project names listed per skip reason.
    public const int MaxListed = 10;

    /// Projects that can be combined (loaded, with at least one action).
    public System.Collections.Generic.List<DBVideoAnalysis> Usable { get; } = new();

    /// Selected projects that can't receive combined actions, with why.
    public System.Collections.Generic.List<(string Name, CombinedProjectSkipReason Reason)> Skipped { get; } = new();

    /// Whether combined telestration is available at all (>= MinimumCount usable projects).
    public bool CanOpen => Usable.Count >= MinimumCount;

    /// Per-reason lines for the info dialog — skipped projects are sorted into the section matching
    /// their reason, each group capped (to <see cref="MaxListed"/>, or 5 when both reasons occur) and
    /// followed by a "+n" overflow line, with the "needs at least two" hint last.
    public System.Collections.Generic.List<string> MessageLines(string noActions, string notLoaded, string needsTwo)
    {
        // One group per reason, in enum order, keeping only reasons that actually occur, with
        // names in selection order.
        var groups = new[] { (CombinedProjectSkipReason.NoActions, noActions), (CombinedProjectSkipReason.NotLoaded, notLoaded) }
            .Select(g => (Header: g.Item2, Names: Skipped.Where(s => s.Reason == g.Item1).Select(s => s.Name).ToList()))
            .Where(g => g.Names.Count > 0)
            .ToList();
        // With both reasons present each list is cut to five, so the dialog keeps about the same
        // length as with one list of ten.
        int max = groups.Count > 1 ? 5 : MaxListed;
        var lines = new System.Collections.Generic.List<string>();
        foreach (var group in groups)
        {
            // A blank line separates sections, but none appears before the first.
            if (lines.Count > 0) lines.Add(string.Empty);
            lines.Add(group.Header);
            lines.AddRange(group.Names.Take(max));
            // Twelve names in a single group show ten and then "… +2".
            if (group.Names.Count > max) lines.Add($"… +{group.Names.Count - max}");
        }

        // The hint is added only when fewer than two projects are usable, even if nothing was
        // skipped.
        if (!CanOpen)
        {
            lines.Add(string.Empty);
            lines.Add(needsTwo);
        }

        return lines;
    }

    /// Splits selected (name, db) pairs into usable projects and skipped ones with a reason.
    public static CombinedProjectSelection Choose(System.Collections.Generic.IEnumerable<(string Name, DBVideoAnalysis? Db)> selected)
    {
        var choice = new CombinedProjectSelection();
        foreach ((string name, var db) in selected)
        {
            switch (true)
            {
                // Null is tested first so the next case can dereference db; a missing project
                // always counts as NotLoaded, whatever else applies.
                case true when db == null:
                    choice.Skipped.Add((name, CombinedProjectSkipReason.NotLoaded));
                    break;
                // A null action list is treated the same as an empty one.
                case true when db.VideoActions == null || db.VideoActions.Count == 0:
                    choice.Skipped.Add((name, CombinedProjectSkipReason.NoActions));
                    break;
                default:
                    choice.Usable.Add(db);
                    break;
            }
        }

        return choice;
    }
}

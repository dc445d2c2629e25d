using System;
using System.Collections.Generic;

namespace Once.Drawing.Timeline;

public static class DocumentMoments
{
    public readonly record struct Window(double Start, double End);
    public readonly record struct Start(double Video, int Statics, int Dynamics);

    // Declared window of a symbol; null when it has none or its start is
    // pinned. A pinned end persists forever.
    public static Window? WindowOf(DrawingSymbol symbol, PauseTimeline pauses)
    {
        // Symbols with a pinned start have no video moment to step to, so they are left out of
        // every list below.
        if (symbol.ResolvedWindow(pauses.FrameSeconds) is not { IsFromPinned: false } w)
            return null;
        return new Window(w.From.Video, w.IsToPinned ? double.PositiveInfinity : w.To.Video);
    }

    // Moments that BEGIN a drawing (one per distinct declared start, sorted).
    // Symbols hosted by a pause count as statics, the others as dynamics.
    public static List<Start> Starts(IEnumerable<DrawingSymbol> symbols, PauseTimeline pauses)
    {
        var byVideo = new SortedDictionary<double, (int Statics, int Dynamics)>();
        foreach (var symbol in symbols)
        {
            if (WindowOf(symbol, pauses) is { } w)
            {
                byVideo.TryGetValue(w.Start, out var c);
                // HostOf returning null means the symbol is not held by a pause, so it counts as
                // dynamic. Symbols sharing a start merge into one entry, e.g. two hosted and one
                // free at 4.0 give (4.0, 2, 1).
                byVideo[w.Start] = pauses.HostOf(symbol) is null ? (c.Statics, c.Dynamics + 1) : (c.Statics + 1, c.Dynamics);
            }
        }
        var result = new List<Start>(byVideo.Count);
        foreach (var (video, c) in byVideo)
            result.Add(new Start(video, c.Statics, c.Dynamics));
        return result;
    }

    // Pauses awaiting content: no symbol is hosted by them.
    public static List<double> EmptyPauses(IEnumerable<DrawingSymbol> symbols, PauseTimeline pauses)
    {
        var authored = new HashSet<System.Guid>();
        foreach (var symbol in symbols)
        {
            if (pauses.HostOf(symbol) is { } host)
                authored.Add(host.Id);
        }
        var result = new SortedSet<double>();
        foreach (var pause in pauses.Pauses)
        {
            if (!authored.Contains(pause.Id))
                result.Add(pause.Video);
        }
        // SortedSet merges pauses that sit at the same video instant.
        return new List<double>(result);
    }

    // Stepping destinations = DOCUMENT structure: birth moments and finite
    // declared ends.
    public static List<double> KeyMoments(IEnumerable<DrawingSymbol> symbols, PauseTimeline pauses)
    {
        var result = new SortedSet<double>();
        foreach (var symbol in symbols)
        {
            if (WindowOf(symbol, pauses) is { } w)
            {
                result.Add(w.Start);
                // A pinned end is infinite and is not a destination.
                if (!double.IsInfinity(w.End))
                    result.Add(w.End);
            }
        }
        return new List<double>(result);
    }

    /// <summary>
    /// Moments must be sorted ascending; the loop stops at the first moment not below now -
    /// tolerance. E.g. moments 1, 2, 3 with now 2.05 and tolerance 0.1 give 1.
    /// </summary>
    public static double? Previous(IReadOnlyList<double> moments, double now, double tolerance)
    {
        double? found = null;
        foreach (var moment in moments)
        {
            // Written as a negation so that NaN also stops the scan.
            if (!(moment < now - tolerance))
                break;
            found = moment;
        }
        return found;
    }

    /// <summary>
    /// Moments must be sorted ascending; returns the first moment beyond now + tolerance, or null
    /// when none.
    /// </summary>
    public static double? Next(IReadOnlyList<double> moments, double now, double tolerance)
    {
        foreach (var moment in moments)
        {
            if (moment > now + tolerance)
                return moment;
        }
        return null;
    }
}

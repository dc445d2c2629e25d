using System;
using System.Collections.Generic;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Timeline;

namespace Once.VideoAnalyser.UI.Controls;

/// The bundle's ONE presentation-domain convention, shared by everything that
/// plots, quantizes or compares moments.
///
/// Domain semantics: a span Action SPANS any pause it covers at its end, so its
/// presentation domain is [start, end + the behind pause's length].
internal static class TimelineDomain {
    /// <summary>
    /// A span's end is widened by the length of any pause sitting at its end video time, so a
    /// drawing placed in that pause still counts as inside. Example: action 2..5 with a 3 s pause
    /// at 5 maps to [pres(2), pres(5)+3].
    /// </summary>
    public static (double From, double To) Of(PauseTimeline pauses, (double From, double To) action) =>
        (pauses.ToPresentation(new TimelineTime(action.From, 0)),
         pauses.ToPresentation(new TimelineTime(action.To, 0)) + (pauses.At(action.To)?.Duration ?? 0));

    /// Whether `symbol` shows inside an Action's presentation domain.
    public static bool Contains(DrawingSymbol symbol, PauseTimeline pauses, (double From, double To) action)
        => ContainsIn(symbol, pauses, Of(pauses, action));

    /// Containment against an already-computed domain — the form the drawings
    /// loops use, so a domain is computed once per Action rather than per symbol.
    public static bool ContainsIn(DrawingSymbol symbol, PauseTimeline pauses, (double From, double To) presentationDomain)
    {
        // A symbol with no resolved presentation span never counts as contained.
        if (symbol.ResolvedPres(pauses, pauses.FrameSeconds) is not (double begin, double end)) return false;
        // Closed-interval overlap: touching at either end counts as inside.
        return end >= presentationDomain.From && begin <= presentationDomain.To;
    }

    /// The symbol found at `viewIndex` of `listed` once `moved` is skipped;
    /// null past the end. With `newestFirst` the index is shifted down by one
    /// and index 0 yields null.
    public static DrawingSymbol? SymbolBeforeAt(IReadOnlyList<DrawingSymbol> listed, DrawingSymbol moved,
        int viewIndex, bool newestFirst = false)
    {
        // Newest-first views list one extra slot ahead of the symbols, so view index 0 maps to no
        // symbol and the rest shift down by one.
        if (newestFirst)
        {
            if (viewIndex <= 0) return null;
            viewIndex--;
        }
        int index = 0;
        foreach (DrawingSymbol symbol in listed)
        {
            // The moved symbol is skipped so indices match the list as it will look once the
            // symbol is taken out.
            if (ReferenceEquals(symbol, moved)) continue;
            // Negative view indices clamp to the first remaining symbol.
            if (index == Math.Max(0, viewIndex)) return symbol;
            index++;
        }
        return null;
    }

    /// The document index (with `moved` skipped) at which `before` sits; the
    /// end of the document when `before` is null or absent.
    public static int DocumentIndexBefore(IReadOnlyList<DrawingSymbol> document, DrawingSymbol moved,
        DrawingSymbol? before)
    {
        int index = 0;
        foreach (DrawingSymbol symbol in document)
        {
            if (ReferenceEquals(symbol, moved)) continue;
            // Matching is by reference, so an equal but distinct symbol does not count.
            if (before != null && ReferenceEquals(symbol, before)) return index;
            index++;
        }
        // With no match the count of non-moved symbols is returned, which is the append position.
        return index;
    }
}

/*
 * Groups the timeline's visual state, given as pixel positions and display strings for rows,
 * bands, playhead, ticks, hover and speed overlays, into nested records held as one snapshot
 * value.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;

namespace Once.VideoAnalyser.UI.Controls;

sealed partial class SymbolsTimelineView : UserControl
{
    /// <summary>
    /// Each speed entry links a band to its horizontal segments, given as start and end X values,
    /// plus an optional label placed at Y.
    /// </summary>
    internal sealed record SpeedSnap(BandSnap Band, List<(double X0, double X1)> Lines, (string Text, double Y, double X1)? Label);

    /// <summary>
    /// The last three positional parameters have defaults, so a caller can leave them out.
    /// </summary>
    sealed record Snapshot(
        List<RowSnap> Rows,
        List<BandSnap> Bands,
        double PlayheadX,
        double? SnapX,
        (double X0, double Y0, double X1, double Y1)? Rubber,
        double Width,
        double Height,
        double ScrollY,
        double RowHeight,
        double ActionX0,
        double ActionX1,
        List<(double X0, double X1, int Band, int Head)> EffectRanges,
        List<(double X, string T)> Ticks,
        (double X, double Y, string Text)? Hover,
        string TimingChange = "",
        string PlayheadLabel = "",
        RowsToggleState AllEffectRows = RowsToggleState.None)
    {
        /// <summary>
        /// Unlike the settable members below, RowStack can only be assigned in an object
        /// initializer.
        /// </summary>
        public RowStack RowStack { get; init; }
        public bool WholePixels { get; set; }
        public (double LeftX, double WidthPx, double Fraction)? Progress { get; set; }
        public string RulerNote { get; set; } = "";
        public Guid ProgressPauseId { get; set; }
        public (double TopH, double SubH)? HeadSpan { get; set; }
        public (Guid Id, int Head)? SpeedHover { get; set; }
        /// <summary>
        /// Speeds starts as an empty list, never null, so a caller can add to it directly.
        /// </summary>
        public List<SpeedSnap> Speeds { get; set; } = [];
        public BandSnap? Ghost { get; set; }
        public DragPillSnap? DragPill { get; set; }
    }

    sealed partial record DragPillSnap(double EdgeX, bool EndEdge, double RowTop, double RowBottom, double BarTop, double BarBottom, string Text);
}

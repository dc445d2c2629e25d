using Once.Drawing;
using Once.Drawing.Timeline;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Showing an interval of the timeline.
/// What to draw and where.
/// </summary>
internal sealed record TimelineViewOptions
{
    /// <summary>
    /// Shared by every view that takes the defaults. The record has only init accessors, so no
    /// holder can change it. A variant is made with a "with" expression, which copies the record
    /// and leaves this one as it is.
    /// </summary>
    public static readonly TimelineViewOptions Default = new();

    /// <summary>Asked on every pass: this interval, and any interval imposed instead</summary>
    public Func<PauseTimeline, (double A, double B)>? Range { get; init; }

    /// <summary>How long the eye takes to travel a changed interval; 0 means it jumps</summary>
    public int AxisEaseMs { get; init; }

    /// <summary>End bounds for the line being edited</summary>
    public Func<PauseTimeline, (double A, double B)>? EditBounds { get; init; }

    /// <summary>Whether a pause edge can be dragged</summary>
    public bool AllowPauseMove { get; init; } = true;

    /// <summary>
    /// Maps one double to another. Null leaves it unset.
    /// </summary>
    public Func<double, double>? PauseShrinkLimit { get; init; }

    /// <summary>Which rows are shown</summary>
    public Func<DrawingSymbol, bool>? RowFilter { get; init; }

    /// <summary>Shows the keyframe lines, and the rows they carry on</summary>
    public bool ShowKeyframeRows { get; init; } = true;

    /// <summary>Shows the effect lines - the effect rows (with their aspects grouped under them) and any bare effect symbol</summary>
    public bool ShowEffectRows { get; init; } = true;

    /// <summary>Whether dragging empty space selects every line the band crosses</summary>
    public bool AllowRubberBand { get; init; } = true;

    /// <summary>Whether the wheel zooms the shown interval</summary>
    public bool AllowZoom { get; init; } = true;

    /// <summary>The rate controls - playback controls, meaningless where there is no player</summary>
    public bool RatePanel { get; init; } = true;

    /// <summary>What to show on the top ruler</summary>
    public TimelineRuler Ruler { get; init; }

    /// <summary>What the left-hand rail lists and ticks off</summary>
    public TimelineRail Rail { get; init; }

    /// <summary>The proportions of what is drawn in a timeline</summary>
    public TimelineLayout Layout { get; init; } = new();

    /// <summary>Whether the zoom and the quick-add buttons appear with the view</summary>
    public bool ShowToolbar { get; init; } = true;

    /// <summary>Whether there are handles to drag the interval in with, off where the interval is fixed</summary>
    public bool ShowIntroOutro { get; init; } = true;

    /// <summary>The appended rows that cannot drag a range along with a pause</summary>
    public Func<DrawingSymbol, bool>? TrimOnly { get; init; }

    /// <summary>What a line's rows are sorted and given lanes by</summary>
    public Func<DrawingSymbol, int>? RowGroup { get; init; }

    /// <summary>
    /// Off unless set.
    /// </summary>
    public bool RowsNewestFirst { get; init; }

    /// <summary>
    /// Asked through a delegate each time it is read, so the count can change without a new options
    /// record. Null leaves it unset.
    /// </summary>
    public Func<int>? RowWindow { get; init; }

    /// <summary>Where a pause has folded away into the line either side of it</summary>
    public Func<PauseInterval, bool>? PauseCollapsed { get; init; }

    /// <summary>
    /// Off unless set.
    /// </summary>
    public bool PauseDots { get; init; }

    /// <summary>The trailing pad after the last mark - ON unless asked off</summary>
    public bool EndPad { get; init; } = true;

    /// <summary>
    /// On unless set off.
    /// </summary>
    public bool ClipNames { get; init; } = true;

    /// <summary>The pause-length label centred between the lines it connects, rather than hanging to their right</summary>
    public bool PauseLengthCentred { get; init; }

    /// <summary>The lane at the bottom of the view, or null where nothing is</summary>
    public Func<DrawingSymbol, bool>? LowRow { get; init; }

    /// <summary>The relative height of each line, or null to share the view equally between the shown lines</summary>
    public Func<DrawingSymbol, double>? RowShare { get; init; }

    /// <summary>
    /// This is a delegate rather than a plain bool, so its answer can differ from one call to the
    /// next. Null leaves it unset.
    /// </summary>
    public Func<bool>? WholePixelRows { get; init; }

    /// <summary>The markers linking the ends of a line, carried to whichever of its ends the pointer is over</summary>
    public bool HoverLink { get; init; }

    /// <summary>Each rail item's own dot lit again under the pointer</summary>
    public bool RailNameLights { get; init; } = true;

    /// <summary>The horizontal mapping</summary>
    public Func<TimelineAxisMap>? AxisMap { get; init; }

    /// <summary>
    /// There are two levels of null here: the delegate can be unset, or a set delegate can return
    /// null for a given timeline. Code reading this has to handle both.
    /// </summary>
    public Func<PauseTimeline, (double A, double B)?>? ScrubBounds { get; init; }

    /// <summary>
    /// Off unless set. ProgressPause and ProgressTextInRuler belong with this option.
    /// </summary>
    public bool PauseProgress { get; init; }

    /// <summary>The pause the progress concerns</summary>
    public Func<Guid>? ProgressPause { get; init; }

    /// <summary>A position on a line that is not a mark, or null where there is none</summary>
    public Func<double, (double A, double B)?>? AxisGoal { get; init; }

    /// <summary>Shows the pause on the ruler</summary>
    public bool PauseInRuler { get; init; }

    /// <summary>
    /// Has no initializer, so Default carries this type's default value. Ruler and Rail work the
    /// same way.
    /// </summary>
    public TimelineLook Look { get; init; }

    /// <summary>The colour rim of the pause</summary>
    public bool PauseRim { get; init; } = true;

    /// <summary>The outline on the left-hand rail's item boxes</summary>
    public bool DataBoxRim { get; init; } = true;

    /// <summary>The note at the end of the ruler</summary>
    public Func<string>? RulerEndNote { get; init; }

    /// <summary>The shade behind the selected line's bar</summary>
    public double SelectedBarShade { get; init; }

    /// <summary>The progress text shown in the ruler</summary>
    public bool ProgressTextInRuler { get; init; }

    /// <summary>A mark's clip where it is still growing, asked afresh each frame</summary>
    public Func<DrawingSymbol, (double A, double B), (double A, double B)?>? GrowingClip { get; init; }
}

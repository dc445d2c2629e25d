using System;
using System.Globalization;
using Once.Drawing.Timeline;

namespace Once.VideoAnalyser.UI.Controls;

partial class SymbolsTimelineView
{
    /// <summary>
    /// Starts a drag of a ruler band (a pause or a speed segment) by its grip or its body: the
    /// band becomes the selection, the drag is one undo step, and it arms only once the pointer moves.
    /// </summary>
    private void BeginBandDrag(DragMode kind, Guid id)
    {
        PauseTimeline pauses = _host.GetPauses();
        SelectPressedBand(id);
        _bandArmed = false;
        if (pauses.FindSegment(id) is { } segment) _bandVideoAtGrab = segment.Video;
        if (kind == DragMode.PauseResize)
        {
            _pauseDurationAtGrab = pauses.Find(id)?.Duration ?? 0.0;
            _pauseResizeStart = _host.BeginPauseResize?.Invoke(id);
        }
        TakeGestureSnapshot();
        _drag = kind;
        RequestRedraw();
    }

    /// <summary>
    /// The pill shown while a drawing hosted in a pause is dragged: at the dragged edge (the end
    /// for a right trim, else the start), it reads how far into its pause that edge stands.
    /// </summary>
    private DragPillSnap DragSnap(int row, double start, double end, PauseInterval host)
    {
        bool endEdge = _drag == DragMode.TrimRight;
        double edge = endEdge ? end : start;
        double pauseStart = _host.GetPauses().ToPresentation(new TimelineTime(host.Video, 0));
        double top = RowTop(row);
        double bottom = top + _rowStack.Height(row);
        string text = (edge - pauseStart).ToString("0.0", CultureInfo.CurrentCulture) + " s";
        return new DragPillSnap(TimeToX(edge), endEdge, top, bottom, top + 4, bottom - 4, text);
    }
}

using System;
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
}

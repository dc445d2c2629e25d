/*
 * Converts legacy database drawing elements into new drawing symbols, and returns them with a
 * pause timeline and a camera perspective. Each element goes through LegacyDrawingConverter.ToNew.
 * Instant elements with no data extent are then hosted in pauses by a PauseController whose
 * playback callbacks return fixed values. The camera is taken from the last drawing that does not
 * have OwnCamera set and carries a CameraPerspective.
 */
using System;
using System.Collections.Generic;
using Once.Drawing;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.DrawingSymbols.Migration;

public static class LegacyActionConverter
{
    private static readonly NLog.Logger NewLog = NLog.LogManager.GetLogger ("NewDrawing");

    public static (List<DrawingSymbol> Drawings, PauseTimeline Pauses, CameraPerspective Camera) Convert (IReadOnlyList<DBDrawingElement> elements, double actionStart, double actionEnd)
    {
        var drawings = new List<DrawingSymbol> ();
        var converted = new List<(DrawingSymbol Drawing, double AuthoredTime)> ();
        int convertedCount = 0;
        int skippedCount = 0;

        for (int i = 0; i < elements.Count; i++)
        {
            DBDrawingElement element = elements[i];
            if (element == null)
                continue;
            var drawing = LegacyDrawingConverter.ToNew (element, false);
            if (drawing == null)
            {
                NewLog.Info ($"CONVERT {element.Type} -> SKIPPED (unmapped type)");
                skippedCount++;
                continue;
            }
            NewLog.Info ($"CONVERT {element.Type} -> {drawing.GetType ().Name} window=[{drawing.Window.From.Video:0.##}, {(drawing.Window.IsToPinned ? "data" : drawing.Window.To.Video.ToString ("0.##"))}] anim={drawing.Animation.GetType ().Name}");
            convertedCount++;
            drawings.Add (drawing);
            // An element is instant when its end is not after its start, e.g. start 4.2 and end
            // 4.2.
            bool isInstant = element.DrawingTimeEnd <= element.DrawingTimeStart;
            // Only instant drawings with no data extent at a 1/30 step are queued, each with its
            // authored start time for pause hosting.
            if (isInstant && drawing.DataExtent (1.0 / 30.0) == null)
                converted.Add ((drawing, element.DrawingTimeStart));
        }

        // The stub callbacks report a stopped playhead at 0 and a 5-second default pause; only the
        // action times come from the arguments.
        var pauseController = new PauseController (drawings, new object ())
        {
            GetDefaultPauseSeconds = () => 5.0,
            GetVideoTime = () => 0.0,
            GetPictureTime = () => 0.0,
            IsPlayheadPlaying = () => false,
            GetPauseElapsed = () => 0.0,
            GetActionTimes = () => (actionStart, actionEnd),
            Invalidate = () => { }
        };
        // Hosting runs only after every converted drawing is in the list given to the controller.
        foreach (var (drawing, authoredTime) in converted)
        {
            PauseInterval pause = pauseController.HostAt (drawing, authoredTime, 0);
            // Being outside the action changes only the log text, not the hosting.
            bool outsideAction = authoredTime < actionStart || authoredTime > actionEnd;
            NewLog.Info ($"Converted legacy static hosted in pause @{pause.Video:F2}s ({pause.Duration:F1}s): {drawing.GetType ().Name}{(outsideAction ? " - outside the action, listed once the action reaches it" : "")}");
        }
        NewLog.Info ($"CONVERT done: {convertedCount} converted, {skippedCount} skipped, {pauseController.Timeline.Pauses.Count} pause(s)");

        var camera = CameraPerspective.Default;
        // Walking backwards makes the last matching drawing win; CameraPerspective.Default stays
        // if none matches.
        for (int i = drawings.Count - 1; i >= 0; i--)
        {
            if (drawings[i].OwnCamera)
                continue;
            if (drawings[i] is Once.Drawing.Capabilities.IPerspectiveAware aware && aware.Perspective is CameraPerspective c)
            {
                camera = c;
                break;
            }
        }

        return (drawings, pauseController.Timeline, camera);
    }
}

#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Symbols.Compounds;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;

namespace Once.VideoAnalyser.UI.Controls;

// The panel writers: actions and drags on the right panel (camera, group size), their
// keys, and their live previews. They go by document undo; a cancelled one rolls the
// document back.
public partial class DrawingCanvasControl
{
    private void EndDragKeyState()
    {
        // The symbols leave drag mode before the keys are written, so each final value is read
        // from a symbol that has settled.
        foreach (var symbol in _dragKeySymbols) symbol.EndDrag();
        _dragKeySymbols.Clear();
        // One time is shared by every key of the drag, so all of them land at the same moment.
        var now = NewNowTime();
        foreach (var (symbol, drag, start) in _dragKeyValues)
        {
            var final = drag.Read();
            // A drag that ends on its starting value writes no key and marks no edit.
            if (!final.Equals(start)) CommitKey(symbol, drag.Key, final, now, false);
        }
        _dragKeyValues.Clear();
    }

    // The one rule for writing a property from the outside: key it when auto-key is on,
    // else change it and mark the edit. When auto-key is on but the file does not allow
    // writing, the change is applied and marked instead of keyed. `settled` means the
    // gesture resolved the key itself, so the key is written even where none sits yet.
    private void CommitKey(DrawingSymbol symbol, string key, PropertyValue newValue, TimelineTime now, bool settled)
    {
        var licensed = Gate.CanKey(symbol, key);
        if (AutoKeyActive && licensed) AddKey(symbol, key, newValue, now);
        else CommitWithoutAutoKey(symbol, key, newValue, now, settled, licensed);
    }

    // The no-key tail of CommitKey. `licensed` false marks the edit as pending even on
    // a key.
    internal static void CommitWithoutAutoKey(DrawingSymbol symbol, string key, PropertyValue newValue, TimelineTime now, bool settled, bool licensed = true)
    {
        // A property without keys is left alone.
        var track = symbol.Timeline?.FindTrack(key);
        // The guard needs at least one frame. An empty track or a missing timeline counts as
        // unkeyed.
        if (track is not { Frames: { Count: > 0 } }) return;
        // Unless the gesture settled the key, an update only replaces a key that already sits at
        // the playhead. Anywhere else the edit becomes pending, so no key is added between
        // existing keys.
        if (licensed && (settled || track.FindAt(now) != null))
        {
            track.AddOrUpdate(now, newValue, KeyInterpolation.Linear, null);
            symbol.ClearPendingEdit(key);
        }
        else symbol.MarkPendingEdit(key);
    }

    // An action's keys: the affected properties that already have keys are keyed at the
    // playhead with the value the action left. When every such property was held (its
    // key before the playhead already has the value shown before the action), the new
    // key is a step, so the change cuts in at the playhead. A property with no key before
    // the playhead also gets the old value one step back (a frame of the pause while in a
    // pause, of the video otherwise; never past halfway to the origin), unless the
    // playhead sits at the origin. Properties without keys only take the change.
    private void RunActionWithStepKeys(DrawingSymbol symbol, ActionEditProperty actionProperty)
    {
        var keys = actionProperty.AffectedKeys;
        if (symbol?.Timeline == null || keys == null || keys.Count == 0)
        {
            actionProperty.Run();
            return;
        }

        var now = NewNowTime();
        var step = _pauses.Timeline.FrameSeconds;
        // Going one step back is capped at half the distance to the origin. With a frame step of
        // 0.04 at video 0.03, old is 0.015, not -0.01; at the origin both halves give zero, so no
        // old key is written.
        var old = now.Pause > 0
            ? new TimelineTime(now.Video, Math.Max(now.Pause - step, now.Pause / 2))
            : new TimelineTime(Math.Max(now.Video - step, now.Video / 2), 0);
        // A step shorter than a millisecond in both parts counts as the same moment, so a key that
        // would sit on top of the new one is skipped.
        var hasOld = old < now && (now.Video - old.Video >= 0.001 || now.Pause - old.Pause >= 0.001);
        var captured = new List<(PropertyTrack track, string key, PropertyValue old, PropertyKeyFrame? previous)>();
        // Writes made while Applying is set are taken as the canvas's own. The previous value is
        // restored in finally, so an outer gesture that set it keeps it.
        bool applying = _sidebar.Applying;
        _sidebar.Applying = true;
        try
        {
            foreach (var key in keys)
            {
                var track = symbol.Timeline.FindTrack(key);
                if (track is not { Frames: { Count: > 0 } }) continue;
                // The edited value where an edit is pending, the drawn one otherwise
                // (reading the drawn value over a pending edit would replace it with the
                // keyed one).
                var pending = symbol.HasPendingEdit(key);
                // Both values are read before the action runs, because after the action the editor
                // holds only the result.
                var shown = pending && PropertyValue.TryFromBoxed(AuthoredBoxedForKey(symbol, key), out var pend) ? pend : TimelineKeying.Drawn(symbol, key, now, Pauses, track.Resolve(now, Pauses));
                var here = track.FindAt(now);
                PropertyKeyFrame? previous = null;
                foreach (var frame in track.Frames)
                {
                    // Frames are walked in order until the playhead. A key sitting exactly at the
                    // playhead is never taken as the earlier key, because it is the one about to
                    // be overwritten.
                    if (frame.Time >= now) break;
                    if (!ReferenceEquals(frame, here)) previous = frame;
                }
                // The key list is captured in full before Run, so the values compared for "held"
                // are the ones from before the action.
                captured.Add((track, key, shown, previous));
                // An edited property is already at the shown value; the others are set
                // to it so the action starts from what is drawn.
                if (!pending)
                {
                    var written = symbol.FindEditProperty(key);
                    if (written != null && shown.ToBoxed() is { } value) written.SetBoxed(value);
                }
            }
        }
        finally { _sidebar.Applying = applying; }
        actionProperty.Run();
        // Held: every property has a key before the playhead that already holds the
        // value shown before the action.
        var held = captured.Count > 0;
        foreach (var (_, _, shownValue, previousKey) in captured)
        {
            // Values are compared boxed with object.Equals, so two values only match when they are
            // of the same boxed type and are equal.
            if (previousKey != null && object.Equals(previousKey.Value.ToBoxed(), shownValue.ToBoxed())) continue;
            held = false;
            break;
        }
        foreach (var (track, key, oldValue, previous) in captured)
        {
            // Without the right to key, the new value stays only in the editor and the property is
            // marked pending; no key is written.
            if (!Gate.CanKey(symbol, key)) symbol.MarkPendingEdit(key);
            else if (PropertyValue.TryFromBoxed(AuthoredBoxedForKey(symbol, key), out var edited))
            {
                string how;
                if (held)
                {
                    // AddOrUpdate may keep the interpolation of a key that already sits at the
                    // playhead. The next line forces Step, so a held change always cuts in, even
                    // over an existing Linear key.
                    var frame = track.AddOrUpdate(now, edited, KeyInterpolation.Step, "auto");
                    if (frame.Interpolation == KeyInterpolation.Linear) frame.Interpolation = KeyInterpolation.Step;
                    how = "step (all values held)";
                }
                else if (previous == null)
                {
                    if (hasOld) track.AddOrUpdate(old, oldValue, KeyInterpolation.Linear, "auto");
                    track.AddOrUpdate(now, edited, KeyInterpolation.Linear, "auto");
                    how = hasOld ? "edge pair (no earlier key)" : "edge key only (old skipped: now at origin)";
                }
                else
                {
                    track.AddOrUpdate(now, edited, KeyInterpolation.Linear, "auto");
                    how = "regular (values animate)";
                }
                // Once a key holds the edited value, the property is no longer pending.
                symbol.PendingEditKeys?.Remove(key);
                NewLog.Info($"ACTION keys {key}: {how}, new @ ({now.Video:0.###},{now.Pause:0.###})");
            }
        }
        if (captured.Count > 0) symbol.Invalidate();
    }

    // The value the property's editor holds, or null without one.
    private static object? AuthoredBoxedForKey(DrawingSymbol symbol, string key) => symbol.FindEditProperty(key)?.GetBoxed();

    // Whether the group camera readout is due: always while playing, once per moment
    // while paused.
    private bool CameraAllDue(TimelineTime now, bool playing)
    {
        // While paused, the readout runs once per moment. Repeated calls at the same time return
        // false until the moment changes or playback starts.
        if (!playing && _cameraAllMoment == now) return false;
        _cameraAllMoment = now;
        return true;
    }

    // The targets visible on the panel now: the selection, or else all new symbols
    // (the editable ones).
    private List<DrawingSymbol> CameraTargetsNow()
    {
        var targets = SidebarBuilder.CameraTargets(_selection.Length == 0 ? VisibleNew() : _selection, Gate.Editable);
        return targets;
    }

    // The arrow gesture: the targets' cameras as the press began, wrapped in document
    // undo.
    internal void BeginCamera(CameraPerspective pressed)
    {
        // Any earlier arrow gesture is dropped without rollback before the new one starts.
        CancelCamera();
        if (!CanEdit) return;
        _cameraBefore = _undo.Capture();
        _cameraPressed = pressed;
        // The cameras are stored once, at the press. Each CameraTo shifts from those stored
        // values, so the moves never add up over the steps of a drag.
        _cameraValues = CameraTargetsNow().Select(symbol => (symbol, SidebarBuilder.CameraOf(symbol))).ToArray();
        NewLog.Info($"CAMERA begin: {_cameraValues.Length} drawing(s)");
    }

    // Each target's camera as the press began, shifted by the move from the pressed
    // camera to `now`.
    internal void CameraTo(CameraPerspective now)
    {
        // This is a no-op unless BeginCamera has run and no cancel has happened since.
        if (_cameraBefore == null || _cameraValues == null || _cameraPressed is not { } pressed)
            return;
        bool applying = _sidebar.Applying;
        _sidebar.Applying = true;
        try
        {
            foreach (var (symbol, value) in _cameraValues)
                WriteCamera(symbol, CameraControl.Shifted(value, pressed, now));
        }
        finally { _sidebar.Applying = applying; }
        AfterPropEdit();
    }

    private static void WriteCamera(DrawingSymbol symbol, CameraPerspective camera)
    {
        // An unchanged camera is skipped, so a target that is already in place does not become a
        // document change.
        if (SidebarBuilder.CameraOf(symbol) == camera) return;
        symbol.FindEditProperty("tilt")?.SetBoxed(camera.Tilt);
        symbol.FindEditProperty("perspective")?.SetBoxed(camera.Perspective);
    }

    // The arrows release: keep what the drags wrote, one undo round.
    internal void EndCamera()
    {
        if (_cameraBefore is not { } before) return;
        // The targets are copied before CancelCamera clears _cameraValues.
        var targets = _cameraValues?.Select(value => value.Symbol).ToList() ?? [];
        CancelCamera();
        // A press with no real change pushes no undo step and leaves the action camera as it was.
        if (!_undo.Unchanged(before))
        {
            FollowActionCamera(targets);
            _undo.Push("camera", before, false);
        }
        _sidebar.Update();
        InvalidateVisual();
    }

    // The split button's presets: every target takes the picked camera, wrapped in
    // document undo. Not while the arrows run.
    internal void CameraSet(Func<DrawingSymbol, CameraPerspective?> pick)
    {
        // This does nothing while an arrow gesture holds _cameraBefore, so the presets cannot
        // interleave with an open undo capture.
        if (!CanEdit || _cameraBefore != null) return;
        var targets = CameraTargetsNow();
        if (targets.Count == 0) return;
        var before = _undo.Capture();
        bool applying = _sidebar.Applying;
        _sidebar.Applying = true;
        try
        {
            foreach (var symbol in targets)
                if (pick(symbol) is { } camera) WriteCamera(symbol, camera);
        }
        finally { _sidebar.Applying = applying; }
        if (!_undo.Unchanged(before))
        {
            FollowActionCamera(targets);
            _undo.Push("camera", before, false);
        }
        _sidebar.Update();
        InvalidateVisual();
    }

    // After a changed edit, the common camera of the edited drawings that follow the
    // group (not their own camera) becomes the action camera.
    private void FollowActionCamera(IEnumerable<DrawingSymbol> edited)
    {
        var group = edited.Where(symbol => !symbol.OwnCamera).ToList();
        if (group.Count == 0) return;
        // The action camera changes only when the group shares one camera. Differing cameras leave
        // it as it was.
        if (SidebarBuilder.CommonCamera(group) is { } camera) _actionCamera = camera;
    }

    internal void CancelCamera()
    {
        _cameraBefore = null;
        _cameraPressed = null;
        _cameraValues = null;
    }

    // After a restored document: the camera and all-sizes gestures and the panel's drags
    // drop their state; the all-sizes totals reset unless they are to be kept.
    internal void CameraAfterRestore()
    {
        CancelCamera();
        CancelAllSize();
        _sidebar.CancelCameraDrags();
        // The all-sizes drags are dropped without ending; the false flag here differs from the
        // true passed when the playhead moves.
        _sidebar.CancelSizeAllDrags(false);
        // A cancelled all-sizes drag sets _keepAllSizeTotals around this call, so the panel keeps
        // its running totals through the rollback.
        if (!_keepAllSizeTotals) _sidebar.ResetSizeAll();
    }

    // Cancels an in-flight panel drag: the all-sizes drag, or else the camera gesture
    // rolled back by document undo.
    internal void CancelPanelDrags()
    {
        // Only one gesture is cancelled per call, and the all-sizes drag takes priority.
        if (_allSizeBefore != null) { CancelAllSizeDrag(); return; }
        if (_cameraBefore is { } beforeCamera)
        {
            // There is no rollback when nothing changed, so a cancel without movement leaves the
            // document untouched.
            if (!_undo.Unchanged(beforeCamera)) _undo.Rollback(beforeCamera, CancelLogText("camera"), false);
            CameraAfterRestore();
        }
    }

    // The all-sizes drag is cancelled: an applied size is rolled back by document undo,
    // keeping the panel's totals.
    private void CancelAllSizeDrag()
    {
        // If the playhead moved, EndAllSizeOffMoment has already ended and pushed the drag, so
        // there is nothing left to roll back.
        if (EndAllSizeOffMoment() || _allSizeBefore is not { } before) return;
        _keepAllSizeTotals = true;
        try
        {
            if (_allSizeApplied != null) _undo.Rollback(before, CancelLogText("all sizes"), false);
            CameraAfterRestore();
        }
        finally { _keepAllSizeTotals = false; }
        // The rows are refreshed after the flag is cleared, so they show the restored state.
        RefreshCameraAll();
    }

    // Ends the all-sizes drag when the playhead left the moment it began at; returns
    // whether it did.
    private bool EndAllSizeOffMoment()
    {
        // All-sizes values are read at one moment. Moving the playhead commits what was applied so
        // far rather than scaling values read at another time.
        if (_allSizeBefore == null || Pauses.SameMoment(_allSizeAt, PlayheadNow)) return false;
        NewLog.Info("ALL SIZES end: the playhead moved");
        _sidebar.CancelSizeAllDrags(true);
        EndAllSize();
        return true;
    }

    // Refreshes the panel's group camera and all-sizes rows for the visible drawings,
    // unless a gesture runs.
    internal void RefreshCameraAll()
    {
        EndAllSizeOffMoment();
        if (_cameraBefore != null || _allSizeBefore != null) return;
        var targets = VisibleNew();
        if (_selection.Length == 0) _sidebar.ShowCameraAll(SidebarBuilder.CameraTargets(targets, Gate.Editable));
        var sizeTargets = AllSizeTargets(targets);
        int[] pointSignature;
        // The signature is the list of pipeline indexes of the sized drawings. A symbol outside
        // the pipeline gives -1, so a change of set or order counts as a change.
        lock (_newPipelineLock) pointSignature = sizeTargets.Select(symbol => _newPipelineSymbols.IndexOf(symbol)).ToArray();
        // A change of the sized drawings' set resets the all-sizes totals.
        var sizePointChanged = _allSizeShown == null || !_allSizeShown.SequenceEqual(pointSignature);
        _allSizeShown = pointSignature;
        // Each kind of row is shown only when it has at least one measure above zero.
        _sidebar.ShowSizeAll(CollectAllSizes(sizeTargets, true).Count > 0, CollectAllSizes(sizeTargets, false).Count > 0, sizePointChanged);
    }

    // The drawings the all-sizes gesture works on: the editable ones of those visible.
    private List<DrawingSymbol> AllSizeTargets(IEnumerable<DrawingSymbol> visible) => visible.Where(Gate.Editable).ToList();

    // The moment a symbol was last drawn at: its shown context's, or the playhead's when
    // that is the latest context or there is none.
    private TimelineTime ShownNow(DrawingSymbol symbol)
    {
        var shown = ShownContext(symbol);
        // The latest context stands for the playhead itself. Older contexts keep the time they
        // were drawn at.
        return shown == null || ReferenceEquals(shown, _lastNewCtx) ? PlayheadNow : shown.Now;
    }

    // The size pairs of a set of symbols: their size measures with a range (`thickness`
    // picks the thickness ones), and without `thickness` a circled polygon's node
    // circles.
    private List<AllSize> CollectAllSizes(IEnumerable<DrawingSymbol> targets, bool thickness)
    {
        var pairs = new List<AllSize>();
        foreach (var symbol in targets)
        {
            var now = ShownNow(symbol);
            foreach (var property in SidebarBuilder.AllSizeMeasures(symbol, thickness))
            {
                if (SidebarBuilder.AllSizeRange(symbol, property) is not { } range) continue;
                var value = SidebarBuilder.AsSize(symbol.DrawnValue(property.Key, now, Pauses, property.GetBoxed()));
                // Sizes of zero or below are left out, since a ratio cannot scale them.
                if (value > 0f) pairs.Add(new AllSize { Symbol = symbol, Property = property, From = value, Last = value, Lo = range.Lo, Hi = range.Hi, Now = now });
            }
            if (!thickness && symbol is NodedPolyBase poly && poly.Nodes.Count > 0 && SidebarBuilder.HasCircles(poly))
            {
                var reference = SidebarBuilder.NodeDesignSize(poly);
                foreach (var index in SidebarBuilder.CirclePoints(poly))
                {
                    var value = poly.NodeSize(index);
                    // Circle bounds run from a quarter to four times the node design size. The
                    // floor is raised to the circle's own minimum; a design size of 8 gives a
                    // range of 2 to 32.
                    pairs.Add(new AllSize { Symbol = symbol, Point = index, From = value, Last = value, Lo = Math.Max(reference / 4, SidebarBuilder.CircleFloor(value)), Hi = reference * 4, Now = now });
                }
            }
        }
        return pairs;
    }

    internal void BeginAllSize(bool thickness)
    {
        CancelAllSize();
        if (!CanEdit) return;
        // The undo capture and the moment are both fixed at the press. Every AllSizeTo is measured
        // from them.
        _allSizeBefore = _undo.Capture();
        _allSizeAt = PlayheadNow;
        var sizes = _allSizes = CollectAllSizes(AllSizeTargets(VisibleNew()), thickness);
        // The shared range is the ratio range that is common to all the pairs.
        _allSizeRange = SidebarBuilder.SharedRatioRange(sizes.Select(size => (size.From, size.Lo, size.Hi)));
        NewLog.Info($"ALL SIZES begin ({(thickness ? "thickness" : "size")}): {sizes.Count} size(s)");
    }

    // A live preview of the group's size at `ratio` of each pair's start, each clamped to
    // its range (never past where it began outside it). The ratio is clamped to the
    // shared range and returned.
    internal float AllSizeTo(float ratio)
    {
        // A ratio of 1 is returned when there is no live gesture, so the slider falls back to
        // neutral.
        if (_allSizeBefore == null || _allSizes is not { } sizes || EndAllSizeOffMoment()) return 1;
        ratio = Math.Clamp(ratio, _allSizeRange.Lo, _allSizeRange.Hi);
        // A ratio equal to the last applied one, or to 1 before any has been applied, writes
        // nothing.
        if (ratio == _allSizeApplied.GetValueOrDefault(1)) return ratio;
        _allSizeApplied = ratio;
        bool applying = _sidebar.Applying;
        _sidebar.Applying = true;
        try
        {
            foreach (var size in sizes)
            {
                // Widening the bounds to include From means a value that started outside its range
                // is never pulled further, or snapped, to the range. From 10 with a range of 12 to
                // 40 and a ratio of 0.5 gives 10.
                var value = Math.Clamp(size.From * ratio, Math.Min(size.Lo, size.From), Math.Max(size.Hi, size.From));
                if (value == size.Last) continue;
                if (size.Property is { } property)
                {
                    property.SetBoxed(value);
                    // The edit is recorded from the previous live value, so keying follows each
                    // step of the drag.
                    CapturePropertyEdit(size.Symbol, property, size.Last, size.Now);
                }
                else if (size.Symbol is NodedPolyBase poly && size.Point is { } index && index < poly.Nodes.Count)
                    poly.SetNodeSize(index, value, SidebarBuilder.CircleFloor(size.From));
                size.Last = value;
            }
        }
        finally { _sidebar.Applying = applying; }
        if (_selection.Length != 0) _sidebar.RefreshValues();
        AfterPropEdit();
        return ratio;
    }

    // The carry to the toolbar styles goes with the pushed step, so undo and redo take
    // it along.
    internal void EndAllSize()
    {
        if (_allSizeBefore is not { } before) return;
        // Both values are read before CancelAllSize clears them.
        var total = _allSizeApplied;
        var sizes = _allSizes ?? [];
        CancelAllSize();
        if (total is not { } applied || _undo.Unchanged(before)) { RefreshCameraAll(); InvalidateVisual(); return; }
        _undo.Push("all sizes", before, false,
            applied == 1 ? null : () => CarryRatioToStyles(sizes, applied));
        _sidebar.Update();
        InvalidateVisual();
    }

    internal void CancelAllSize() { _allSizeBefore = null; _allSizeApplied = null; _allSizes = null; }

    // A group size also scales the toolbar styles of the categories the sized drawings
    // belong to, with the same clamp; returns the undo and redo of that change, or null
    // when no style changed.
    private (Action, Action)? CarryRatioToStyles(List<AllSize> sizes, float ratio)
    {
        if (DVM is not { DrawingToolCategories: { } categories }) return null;
        // The list of measures is made distinct, so each category key is scaled once even when
        // many drawings share it.
        var measures = sizes.Where(size => size.Property != null && !StaysOnDrawing(size.Symbol, size.Property.Key)).Select(size => (Tool: SidebarBuilder.CategoryOf(size.Symbol), size.Property!.Key, size.Property.Kind)).Where(each => each.Tool != null).Distinct();
        var changes = new List<(DrawingToolCategory Category, DrawingSymbol Style, string Key, EditPropertyKind Kind, object Old, object New)>();
        foreach (var (tool, key, kind) in measures)
            foreach (var category in categories)
            {
                var style = category.Current;
                if (style == null || category.Name != tool) continue;
                if (StyleMeasure(style, key, kind) is not { } write) continue;
                if (SidebarBuilder.AllSizeRange(style, write) is not { } range) continue;
                var old = write.GetBoxed();
                var from = SidebarBuilder.AsSize(old);
                // A style size of zero or below is left unscaled.
                if (from <= 0) continue;
                // This uses the same clamp as the drawings, so a style that started outside its
                // range stays where it is.
                write.SetBoxed(Math.Clamp(from * ratio, Math.Min(range.Lo, from), Math.Max(range.Hi, from)));
                changes.Add((category, style, key, kind, old, write.GetBoxed()));
                NewLog.Info($"STYLE {category.Name} takes {key} x{ratio:0.###} from the drawings on screen");
            }
        if (changes.Count == 0) return null;
        // The undo and redo look the property up again by key and kind each time, and a style that
        // has lost it is skipped.
        return (() => { foreach (var change in changes) StyleMeasure(change.Style, change.Key, change.Kind)?.SetBoxed(change.Old); },
                () => { foreach (var change in changes) StyleMeasure(change.Style, change.Key, change.Kind)?.SetBoxed(change.New); });
    }

    private static EditProperty? StyleMeasure(DrawingSymbol style, string key, EditPropertyKind kind)
        => style.GetEditProperties().FirstOrDefault(property => property.Key == key && property.Kind == kind && IsLookProperty(property));

    // The styles' properties to carry a size on: look measures, never text, choices or
    // actions, camera, an effect's own parameters, or placement.
    internal static bool IsLookProperty(EditProperty property)
        => property.Kind is not (EditPropertyKind.Text or EditPropertyKind.Choice or EditPropertyKind.Action)
           && property.Group != EditGroup.Camera
           && !DrawingSymbol.TryParseFxKey(property.Key, out _, out _)
           && !property.Placement;
}

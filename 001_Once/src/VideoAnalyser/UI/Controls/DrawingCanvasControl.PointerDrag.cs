/*
 * Drives the canvas's pointer drag gestures. A press on an effect either grabs a part handle or
 * opens the effect's page. Each pointer move then applies the total offset since the press to
 * exactly one target: a handle, an offset, a tracked region key, a sub-part or the symbol body.
 * Followers are kept in step, with optional Shift heading constraint and snapping. Rubber-band
 * selection, cancel and capture loss share the same drag fields, and the band, hover, snap guides
 * and shift ruler are published with Volatile.Write. A release pushes the undo snapshot held in
 * _gestureUndoState as one step before the state is cleared.
 */
using Once.Drawing;
using Once.Drawing.Alignment;
using Once.Drawing.Animation;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Symbols;
using Once.Drawing.Tracking;
using Once.Drawing.Timeline;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using NLog;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Once.VideoAnalyser.UI.ViewModels;

namespace Once.VideoAnalyser.UI.Controls;

public partial class DrawingCanvasControl : UserControl
{
    private void CloseEffectPageOnBodyPress()
    {
        // The log and sidebar refresh happen only when CloseEffectPage reports that a page was
        // actually closed.
        if (!_sidebar.CloseEffectPage())
        {
            return;
        }

        NewLog.Info("EFFECT page close (body press)");
        _sidebar.Update();
    }

    /// <summary>Presses an effect drawn on <paramref name="symbol"/>: a hit on one of
    /// the effect's parts starts dragging its handle, any other hit opens the effect's
    /// page.</summary>
    private bool TryPressEffect(DrawingSymbol symbol, SKPoint rel, bool sentinelOnly, bool handlesFirst = false)
    {
        // A negative effect index means no effect was hit. The part index counts among that
        // effect's handles only.
        var (effectIndex, partIndex) = HitEffect(symbol, rel, sentinelOnly);
        if (effectIndex < 0)
        {
            return false;
        }

        var displacement = ShownDisplacement(symbol);
        EditHandle? handle = null;
        int seen = -1;
        // Handles of effect n carry ids starting with "fx:n:", and the trailing colon keeps
        // "fx:1:" from matching "fx:12:". The part is found by counting matches in HandlesOf
        // order, so partIndex 2 picks the third matching handle.
        string prefix = $"fx:{effectIndex}:";
        foreach (var candidate in HandlesOf(symbol))
        {
            // Because && short-circuits, ++seen runs only for handles with the prefix, so handles
            // of other effects don't shift the count.
            if (candidate.Id != null
                && candidate.Id.StartsWith(prefix, StringComparison.Ordinal)
                && ++seen == partIndex)
            {
                handle = candidate;
                break;
            }
        }

        // With handlesFirst set, a hit that finds no part handle is not taken, so the caller can
        // treat the press some other way.
        if (handlesFirst && handle == null)
        {
            return false;
        }

        Select(symbol);
        if (handle != null)
        {
            // Example: a press at (0.52, 0.40) with displacement (0.02, 0) on a handle at (0.48,
            // 0.40) gives grabDelta (0.02, 0). The wrapper subtracts it before calling the
            // original OnDrag, so the part doesn't jump under the pointer on the first move.
            var picked = handle;
            // The handle is grabbed where the press landed, not at its own centre.
            var grabDelta = new SKPoint(
                rel.X - displacement.X - picked.Position.X,
                rel.Y - displacement.Y - picked.Position.Y);
            handle = new EditHandle(
                picked.Kind,
                new SKPoint(rel.X - displacement.X, rel.Y - displacement.Y),
                point => picked.OnDrag(new SKPoint(point.X - grabDelta.X, point.Y - grabDelta.Y)),
                picked.Id,
                false,
                null,
                null);
            StartHandleDrag(symbol, handle, displacement, rel);
            // These fields let IsActiveOwnGizmo mark this wrapper as the active handle. The region
            // marker is cleared so that only one active gizmo is shown.
            _activeGizmoSymbol = symbol;
            _activeOwnHandle = handle.Id;
            _activeRegionHandle = null;
        }
        else
        {
            // No part handle was found, so no drag starts. The press is recorded as one that only
            // opened the effect page.
            _newDragging = false;
            _newDragHandle = null;
            _newPressOpenedEffectPage = true;
        }

        // The page opens on both paths, whether or not a drag started.
        _sidebar.OpenEffectPage(effectIndex);
        NewLog.Info($"EFFECT hit fx:{effectIndex} part={partIndex} on {symbol.GetType().Name}{(handle != null ? " -> drag " + handle.Id : " -> page")}");
        _sidebar.Update();
        InvalidateVisual();
        return true;
    }

    private void NewPointerMoved(SKPoint rel)
    {
        Interlocked.Increment(ref _perfPointerMoves);
        // The band's end follows every move. Hover hits are recomputed at most every 0.033 s, and
        // only once the band is larger than the drag threshold, so a near-click band highlights
        // nothing.
        if (_band is { } band)
        {
            band = band with { To = rel };
            Volatile.Write(ref _band, band);
            _newLastRel = rel;
            double now = _perfClock.Elapsed.TotalSeconds;
            if (now - _lastHoverCheckSec >= 0.033)
            {
                _lastHoverCheckSec = now;
                var rect = band.Rect();
                var hover = HandleHitDist(rect.Width, rect.Height) > MoveDragThresholdRel
                    ? BandHitsNow(rect).ToArray()
                    : Array.Empty<DrawingSymbol>();
                Volatile.Write(ref _bandHover, hover);
            }

            InvalidateVisual();
            return;
        }

        // Without an active drag, a move only refreshes the hover cursor and clears any shift
        // ruler left from an earlier drag.
        if (!_newDragging || _newDragSymbol is not { } symbol)
        {
            if (_shiftRuler != null)
            {
                Volatile.Write(ref _shiftRuler, null);
            }

            UpdateNewHoverCursor(rel);
            return;
        }

        OpenDragAtFirstMove();
        SKPoint? along = null;
        // delta is the total offset since the press, not since the last move. The branches below
        // that need increments subtract what they have already applied.
        var delta = new SKPoint(rel.X - _newDragStartRel.X, rel.Y - _newDragStartRel.Y);
        // Shift constrains the total delta only for non-handle drags. Handle drags constrain
        // around the drag anchor instead, and only when the handle has a shift anchor.
        if (ShiftHeld && _newDragHandle == null)
        {
            delta = Constrain(delta, out var direction);
            along = direction;
        }

        var handle = _newDragHandle;
        if (handle != null)
        {
            var target = rel;
            if (ShiftHeld && ShiftAnchorOf(handle).HasValue)
            {
                var step = Constrain(
                    new SKPoint(rel.X - _newDragAnchor.X, rel.Y - _newDragAnchor.Y),
                    out var direction);
                target = new SKPoint(_newDragAnchor.X + step.X, _newDragAnchor.Y + step.Y);
                along = direction;
            }

            var correction = SKPoint.Empty;
            // A constrained handle snaps along its heading. An unconstrained one uses resize
            // snapping against _snapPreview, which must be set whenever _snapDrag is on for a
            // handle drag.
            if (_snapDrag)
            {
                var (tolerance, margin) = SnapUnits();
                var snap = along is { } heading
                    ? SnapPoint(target, _snapTargets, tolerance, margin, heading)
                    : SnapAlignment.Resize(target, _snapPreview!, _snapTargets, SnapCanvas, tolerance, margin);
                correction = snap.Correction;
                Volatile.Write(ref _snapGuides, snap.Guides);
            }

            // _newDragDisp is removed so the handle gets a point in the symbol's undisplaced
            // coordinates, matching the positions it was built with.
            var dragTo = new SKPoint(
                target.X + correction.X - _newDragDisp.X,
                target.Y + correction.Y - _newDragDisp.Y);
            handle.OnDrag(dragTo);
            symbol.Invalidate();
            float aspect = NewCanvasAspect;
            var size = symbol.ResizedBox(handle).Size;
            var grown = new SKPoint(size.Width - _leaderBoxAtGrab.Width, size.Height - _leaderBoxAtGrab.Height);
            var moved = new SKPoint(dragTo.X - handle.Position.X, dragTo.Y - handle.Position.Y);
            // Follower.Applied holds what the follower has already received, so only the
            // difference is passed on. Example: the leader has grown 0.05 so far and Applied is
            // 0.03, so GrowBy gets 0.02 and Applied becomes 0.05.
            foreach (var follower in _followers)
            {
                if (follower.Handle is { } followerHandle)
                {
                    followerHandle.OnDrag(FollowTarget(handle, dragTo, followerHandle, aspect));
                }
                else if (follower.Grows)
                {
                    follower.Symbol.GrowBy(new SKSize(grown.X - follower.Applied.X, grown.Y - follower.Applied.Y));
                    follower.Applied = grown;
                }
                else
                {
                    follower.Symbol.MoveBy(new SKPoint(moved.X - follower.Applied.X, moved.Y - follower.Applied.Y));
                    follower.Applied = moved;
                }

                follower.Symbol.Invalidate();
            }
        }
        else if (_newOffsetDragTarget != null)
        {
            // The offset is the start offset plus the total delta. When SetOffset is null the move
            // changes nothing.
            _newOffsetDragTarget.SetOffset?.Invoke(new SKPoint(
                _newOffsetDragStartOffset.X + delta.X,
                _newOffsetDragStartOffset.Y + delta.Y));
            symbol.Invalidate();
        }
        else if (_newRegionDragTarget is { Keyed: { } keyed, SetAnimation: { } setAnimation })
        {
            // A key is written at the clock captured at press time, holding the key position at
            // the press plus the total delta. setAnimation then stores the keyed track back on the
            // target.
            keyed.SetAt(
                _newRegionDragClock,
                Pauses.AtTolerance,
                new SKPoint(_newRegionDragKey0.X + delta.X, _newRegionDragKey0.Y + delta.Y),
                TrackClearSeconds,
                TrackClearSeconds);
            setAnimation(keyed);
            symbol.Invalidate();
        }
        else if (_newPartDrag != null)
        {
            // Snapping corrects the total delta before it reaches the part. Followers' parts
            // receive the same corrected delta.
            if (_snapDrag)
            {
                var snap = SnapMoved(delta, along);
                delta = new SKPoint(delta.X + snap.Correction.X, delta.Y + snap.Correction.Y);
                Volatile.Write(ref _snapGuides, snap.Guides);
            }

            _newPartDrag.Move(delta);
            symbol.Invalidate();
            foreach (var follower in _followers)
            {
                if (follower.Part is { } part)
                {
                    part.Move(delta);
                    follower.Symbol.Invalidate();
                }
            }
        }
        else
        {
            // BodyDragStep receives the snapped total together with what was applied before.
            // _newBodyApplied then records the new snapped total for the next move, and the leader
            // and every follower move by the same step.
            var snap = _snapDrag ? SnapMoved(delta, along) : SnapResult.None;
            var step = BodyDragStep(delta, snap.Correction, _newBodyApplied);
            symbol.MoveBy(step);
            foreach (var follower in _followers)
            {
                follower.Symbol.MoveBy(step);
            }

            _newBodyApplied = new SKPoint(delta.X + snap.Correction.X, delta.Y + snap.Correction.Y);
            Volatile.Write(ref _snapGuides, snap.Guides);
        }

        // The ruler is published only while a heading constraint was applied on this move,
        // otherwise it is cleared.
        Volatile.Write(ref _shiftRuler, along is { } ruler ? new ShiftRuler(_newDragAnchor, ruler) : null);
        // Kept so RepeatLastMove can replay this move when the heading divisions change.
        _newLastRel = rel;
        InvalidateVisual();
    }

    /// <summary>The snap tolerance and guide margin, each corrected for the canvas aspect.</summary>
    private (SKPoint Tolerance, SKPoint Margin) SnapUnits()
    {
        // The horizontal unit is divided by the aspect. With a tolerance of 0.01 and aspect 16/9,
        // the x tolerance becomes 0.005625 while y stays 0.01.
        float aspect = NewCanvasAspect;
        return (
            new SKPoint(SnapToleranceRel / aspect, SnapToleranceRel),
            new SKPoint(SnapGuideMarginRel / aspect, SnapGuideMarginRel));
    }

    private SnapResult SnapMoved(SKPoint total, SKPoint? along)
    {
        // Snapping starts from the rectangles captured at the grab, offset by the total delta.
        // Because SKRect is a struct, Offset changes only the copy and _snapAtGrab keeps the grab
        // geometry.
        var moved = new SKRect[_snapAtGrab.Length];
        for (int i = 0; i < moved.Length; i++)
        {
            moved[i] = _snapAtGrab[i];
            moved[i].Offset(total);
        }

        var (tolerance, margin) = SnapUnits();
        return SnapAlignment.Move(moved, _snapTargets, SnapCanvas, tolerance, margin, along);
    }

    private SKPoint Constrain(SKPoint delta, out SKPoint direction)
        => SnapAlignment.Heading(delta, NewCanvasAspect, _headingDivisions, out direction);

    /// <summary>With Shift held over a heading ruler, the wheel changes how many
    /// headings a constrained drag may take.</summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // The wheel is taken only with Shift held while a drag ruler or a placement ruler exists.
        // Otherwise the step accumulator is reset and the base class handles the event.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            || (_shiftRuler == null && _placement?.Ruler == null))
        {
            _wheelSteps = 0;
            base.OnPointerWheelChanged(e);
            return;
        }

        e.Handled = true;
        int steps = WheelSteps(ref _wheelSteps, ref _wheelSec, _perfClock.Elapsed.TotalSeconds, e.Delta.X, e.Delta.Y);
        if (steps == 0)
        {
            return;
        }

        // ClampDivisions bounds the count. If clamping leaves it unchanged, nothing is logged or
        // replayed.
        int divisions = ClampDivisions(_headingDivisions + steps);
        if (divisions == _headingDivisions)
        {
            return;
        }

        _headingDivisions = divisions;
        NewLog.Info($"HEADING divisions={divisions}");
        // The last move is replayed so the constrained heading updates without the pointer moving.
        RepeatLastMove();
    }

    /// <summary>Accumulates wheel deltas into whole steps; a pause of more than half a
    /// second drops the fraction left over.</summary>
    internal static int WheelSteps(ref double steps, ref double lastSec, double nowSec, double deltaX, double deltaY)
    {
        // Example: 0.4 is left over, and a delta of 0.7 within half a second gives 1.1, which
        // returns 1 and keeps 0.1. A total of -1.3 returns -1 and keeps -0.3, because Truncate
        // rounds toward zero.
        if (nowSec - lastSec > 0.5)
        {
            steps = 0;
        }

        lastSec = nowSec;
        // The vertical delta is used; the horizontal one counts only when the vertical delta is
        // zero.
        steps += deltaY != 0 ? deltaY : deltaX;
        int whole = (int)Math.Truncate(steps);
        steps -= whole;
        return whole;
    }

    private void RepeatLastMove()
    {
        // During a drag the stored pointer position is replayed. Otherwise the active creation
        // mode re-runs at the last canvas pointer position, if one is known.
        if (_newDragging)
        {
            NewPointerMoved(_newLastRel);
        }
        else
        {
            if (LastPointerCanvasPosition is not { } rel)
            {
                return;
            }

            if (DragLineCreationActive)
            {
                DragLineMove(rel);
            }
            else if (PolyCreationActive)
            {
                _lastPlacementSec = 0;
                UpdatePolyHover(rel);
            }
            else if (MoveCreationActive)
            {
                MoveCreationMove(rel);
            }
        }

        InvalidateVisual();
    }

    /// <summary>Drops a gesture's drag bookkeeping without touching undo.</summary>
    private void ResetNewDrag()
    {
        // _gestureUndoState is not cleared here. That lets NewPointerReleased reset the drag first
        // and still push the snapshot taken at the press.
        _newDragging = false;
        _newDragMoved = false;
        _newDragSymbol = null;
        _newDragHandle = null;
        _newOffsetDragTarget = null;
        _newRegionDragTarget = null;
        _followers.Clear();
        _newPartDrag = null;
        _newPartGrabRel = null;
        Volatile.Write(ref _band, null);
        _bandBase = Array.Empty<DrawingSymbol>();
        Volatile.Write(ref _bandHover, Array.Empty<DrawingSymbol>());
        _newBodyApplied = default;
        _snapDrag = false;
        _snapPreview = null;
        _snapAtGrab = Array.Empty<SKRect>();
        _snapTargets = Array.Empty<SKRect>();
        Volatile.Write(ref _snapGuides, Array.Empty<Guide>());
        Volatile.Write(ref _shiftRuler, null);
        InvalidateVisual();
    }

    private void DropNewDrag()
    {
        // Unlike ResetNewDrag, this also discards the undo snapshot and the poly flag, so nothing
        // is pushed for the gesture.
        ResetNewDrag();
        DropDragKeyState();
        _polyOwnGesture = false;
        _gestureUndoState = null;
        _sidebar.FlushPending();
    }

    /// <summary>
    /// Drops in-flight drag state of the canvas and its timeline views without a
    /// pointer-up.
    /// </summary>
    private void DropDrags()
    {
        // Timeline views are restored before the canvas drag is dropped.
        foreach (var view in SymbolsTimelineViews())
        {
            view.AfterRestore();
        }

        DropNewDrag();
    }

    private static string CancelLogText(string drag)
        => "DRAG cancelled: " + drag;

    private bool CancelRollback(object before, string drag)
        => _undo.Rollback(before, CancelLogText(drag), !_playhead.Playing);

    private void CancelDrags()
    {
        CancelDragNew();
        foreach (var view in SymbolsTimelineViews())
        {
            view.CancelDrag();
        }

        CancelPanelDrags();
    }

    private void CancelDragNew()
    {
        // Only a drag that actually moved, and has a snapshot, is rolled back. An unmoved drag is
        // just dropped.
        if (!_newDragging)
        {
            return;
        }

        if (_newDragMoved)
        {
            var before = _gestureUndoState;
            if (before != null)
            {
                CancelRollback(before, "move");
            }
        }

        DropNewDrag();
        EndGesturesOffFrame();
        InvalidateVisual();
    }

    private void GestureCaptureLost()
    {
        // A drag loses its changes through rollback. A band is reset without changing the
        // selection. Line and freehand creation are cancelled in every case, and move creation
        // only in its pressed-root or drag-box phases.
        if (_newDragging)
        {
            CancelDragNew();
        }
        else if (_band != null)
        {
            ResetNewDrag();
        }

        DragLineCancel("pointer capture lost");
        FreehandCancel("pointer capture lost");

        if (_movePhase is MoveCreatePhase.PressedRoot or MoveCreatePhase.DragBox)
        {
            MoveCreationCancel("pointer capture lost");
        }
    }

    private void NewPointerReleased()
    {
        if (_band != null)
        {
            var rect = _band.Rect();
            // A click with no real drag selects nothing and keeps the selection.
            if (HandleHitDist(rect.Width, rect.Height) > MoveDragThresholdRel)
            {
                var hits = BandHitsNow(rect);
                // In toggle mode the hits are combined with _bandBase; otherwise they replace the
                // selection.
                SetSelection(_bandToggle
                    ? ToggledBy(_bandBase, hits)
                    : hits.ToArray());
                NewLog.Info($"BAND n={hits.Count}{(_bandToggle ? ", toggle" : "")}");
                _sidebar.Update();
            }

            InvalidateVisual();
        }

        if (_newDragging)
        {
            HandOverMoments(_newDragAt, false);
        }

        // The drag state is reset before the push. The undo snapshot is the one piece of state
        // that survives the reset.
        ResetNewDrag();
        EndDragKeyState();

        if (_gestureUndoState != null)
        {
            // OwnScope is set only around the push and restored in finally even if Push throws.
            // Poly node gestures are labelled "node-move" rather than "move".
            _undo.OwnScope = _polyOwnGesture;
            try
            {
                _undo.Push(_polyOwnGesture ? "node-move" : "move", _gestureUndoState, true);
            }
            finally
            {
                _undo.OwnScope = false;
            }

            _polyOwnGesture = false;
            _gestureUndoState = null;
        }

        _sidebar.FlushPending();
        // Zeroing the timestamp lets the next band move recompute hover hits at once. The cursor
        // is then refreshed for whatever is under the pointer now.
        _lastHoverCheckSec = 0;
        if (LastPointerCanvasPosition is { } lastRel)
        {
            UpdateNewHoverCursor(lastRel);
        }

        EndGesturesOffFrame();
    }

    /// <summary>
    /// Draws a dimmed ghost of each symbol that is hidden at the current frame but
    /// eligible for one.
    /// </summary>
    private void DrawGhosts(
        SKCanvas canvas,
        int frameWidth,
        int frameHeight,
        RenderContext ctx,
        List<DrawingSymbol> snapshot)
    {
        foreach (var symbol in snapshot)
        {
            // Only symbols hidden at this frame that pass GhostEligible are drawn, each at
            // GhostAlpha through its own ghost context.
            if (symbol.IsVisible(ctx) || !GhostEligible(symbol))
            {
                continue;
            }

            LayeredRenderer.DrawSymbol(
                GhostContext(canvas, ctx, symbol),
                symbol,
                GhostAlpha);
        }
    }

    /// <summary>
    /// The render context a ghost draws through: the live one retargeted at the symbol's
    /// resolved window, with the live playhead kept out. A settled ghost takes the
    /// preview's intro clock.
    /// </summary>
    internal static RenderContext GhostContext(
        SKCanvas canvas,
        RenderContext ctx,
        DrawingSymbol symbol,
        bool settled = false)
    {
        // All three times stay zero when the symbol has no resolved window or the window comes
        // from a pin.
        double sceneTime = 0;
        double videoTime = 0;
        double pauseElapsed = 0;
        if (symbol.ResolvedWindow(ctx.FrameSeconds) is { } adjacent && !adjacent.IsFromPinned)
        {
            double UntilHolding()
                => symbol.SettledPreviewClock(ctx.Pauses, ctx.FrameSeconds);

            double geometryUntilHolding = UntilHolding();

            // Example: a window starting at video 12 with pause 0.5 and a settled preview clock of
            // 0.8 gives scene time 12.8, video time 12 and pause elapsed 1.3.
            sceneTime = adjacent.From.Video + geometryUntilHolding;
            videoTime = adjacent.From.Video;
            pauseElapsed = adjacent.From.Pause + geometryUntilHolding;
        }

        // The live context's settings are copied, but PlayheadLive is forced off. The intro clock
        // override comes from the preview only for a settled ghost.
        var ghost = new RenderContext(canvas, ctx.CanvasSize)
        {
            FrameRate = ctx.FrameRate,
            BaseImage = ctx.BaseImage,
            AlphaMask = ctx.AlphaMask,
            FieldMapping = ctx.FieldMapping,
            Units = ctx.Units,
            Pauses = ctx.Pauses,
            AmbientTime = ctx.AmbientTime,
            PlayheadLive = false,
            TimelinePreviewMode = ctx.TimelinePreviewMode,
            IntroClockOverride = settled
                ? Preview.Context(canvas, ctx.CanvasSize).IntroClockOverride
                : null,
        };
        // Only the time set that matches the symbol's time reference is assigned; the other stays
        // at the context's default.
        if (symbol.Animation.TimeReference == TimeReference.SceneLocal)
        {
            ghost.SceneTime = sceneTime;
        }
        else
        {
            ghost.VideoTime = videoTime;
            ghost.PauseElapsed = pauseElapsed;
        }

        return ghost;
    }

    private static string RegionGizmoId(int targetIndex, string part)
        => $"region:{targetIndex}:{part}";

    /// <summary>
    /// The gizmo handles of a symbol's tracked targets where they are shown: a region's centre,
    /// which moves it, and its corners, which resize it; a target on the pitch without a region
    /// has its pin, which keys the pitch point under the pointer.
    /// </summary>
    private IEnumerable<EditHandle> GetRegionHandles(DrawingSymbol symbol)
    {
        // No handles are given for non-trackable symbols, for symbols without a shown context, or
        // while the playhead is live.
        if (symbol is not ITrackable trackable || ShownContext(symbol) is not { } ctx || ctx.PlayheadLive) yield break;
        var clock = symbol.MotionClockFor(ctx);
        for (var index = 0; index < trackable.TrackedTargets.Count; index++)
        {
            var target = trackable.TrackedTargets[index];
            if (!target.IsTracked || !target.IsPlaced(ctx.FieldMapping, clock)) continue;
            // A target is skipped when its position data has an extent that excludes the current
            // video time. A null extent does not skip it.
            if (target.Position.DataExtent(ctx.FrameSeconds) is { } live && !live.Contains(new TimelineTime(ctx.VideoTime, 0d))) continue;
            var origin = target.Position.GetPosition(clock, target.BasePosition);
            // With no region shown, the pin converts the dragged screen point to a pitch point and
            // keys it at the current clock. Points that don't convert are ignored.
            if (RegionShown(target, ctx, clock) is not { } shown)
            {
                if (target is { Terrain: { Projection: { } map } terrain, SetAnimation: { } setAnimation })
                    yield return new EditHandle(HandleKind.Move, origin, point =>
                    {
                        if (!map.ScreenToTerrain(point, clock, out var pitch)) return;
                        terrain.Add(new KeyFrame(clock, pitch));
                        setAnimation(terrain);
                    }, RegionGizmoId(index, PitchHandlePart));
                continue;
            }
            if (target.SetRegion is not { } setRegion) continue;
            // The region is stored relative to the tracked position.
            void Apply(SKRect box) => setRegion(new SKRect(box.Left - origin.X, box.Top - origin.Y, box.Right - origin.X, box.Bottom - origin.Y));
            // The centre handle recentres the box on the pointer and keeps the box's size.
            yield return new EditHandle(HandleKind.Move, new SKPoint(shown.MidX, shown.MidY), point =>
                Apply(new SKRect(point.X - shown.Width / 2, point.Y - shown.Height / 2, point.X + shown.Width / 2, point.Y + shown.Height / 2)),
                RegionGizmoId(index, "root"));
            // Corners stay apart by twice their reach.
            foreach (var corner in BoxHandles.For(shown, new SKSize(2 * RegionCornerHitRel, 2 * RegionCornerHitRel), false, Apply))
                yield return new EditHandle(corner.Kind, corner.Position, corner.OnDrag, RegionGizmoId(index, corner.Id!), preview: corner.Preview);
        }
    }

    /// <summary>
    /// Pitch handles are recognised only by the ":pitch" ending of their id.
    /// </summary>
    private static bool IsPitchHandle(EditHandle handle)
        => handle.Id is { } id && id.EndsWith(":pitch", StringComparison.Ordinal);

    /// <summary>
    /// Activeness is matched by object identity of the symbol plus exact handle id.
    /// </summary>
    private bool IsActiveOwnGizmo(DrawingSymbol symbol, string? id)
        => id != null && ReferenceEquals(symbol, _activeGizmoSymbol) && id == _activeOwnHandle;

    private bool IsActiveRegionGizmo(DrawingSymbol symbol, int targetIndex, string part)
        => ReferenceEquals(symbol, _activeGizmoSymbol)
            && _activeRegionHandle is { } active
            && active == RegionGizmoId(targetIndex, part);

    /// <summary>The target offset as currently drawn for its owner, or the stored
    /// offset when nothing is drawn.</summary>
    private SKPoint EffectiveTargetOffset(DrawingSymbol? owner, TrackedTarget target)
    {
        // The drawn value is used only when the owner has a shown context and yields an SKPoint;
        // any other case falls back to the stored offset.
        if (owner != null
            && ShownContext(owner) is { } ctx
            && owner.DrawnValue(target.OffsetKey, ctx.Now, ctx.Pauses, target.Offset) is SKPoint drawn)
        {
            return drawn;
        }

        return target.Offset;
    }

    private static void DrawGizmoGlow(SKCanvas canvas, SKPoint centerPx, float radiusPx, SKColor color)
    {
        // The gradient holds alpha 180 out to 35% of the glow radius and fades to 0 at its edge. A
        // white ring is then drawn on that outer edge.
        float glowRadius = radiusPx * GizmoGlowScale;
        using var shader = SKShader.CreateRadialGradient(
            centerPx,
            glowRadius,
            new[] { color.WithAlpha(180), color.WithAlpha(0) },
            new[] { 0.35f, 1f },
            SKShaderTileMode.Clamp);
        using var glow = new SKPaint
        {
            Shader = shader,
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };
        canvas.DrawCircle(centerPx, glowRadius, glow);
        using var ring = new SKPaint
        {
            Color = SKColors.White.WithAlpha(200),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.2f,
            IsAntialias = true,
        };
        canvas.DrawCircle(centerPx, glowRadius, ring);
    }
}

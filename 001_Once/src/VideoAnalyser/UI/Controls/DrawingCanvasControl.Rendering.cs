/*
 * Draws the editing overlays for the selected drawing symbols onto a Skia canvas, and routes
 * property edits, seeks and keyed drags into undo runs and keyframes. Positions arrive in
 * normalised coordinates and are multiplied by the frame width and height to get pixels.
 * DrawNewGizmos reads the selection and snap guides, then DrawGizmosOf draws each symbol's
 * tracking regions, move boxes, leader lines and handles. ApplyEdit records the before values,
 * runs the edit, copies it to the other selected symbols and hands each write to
 * CapturePropertyEdit. Edits and resyncs save `_sidebar.Applying`, set it, and restore it in
 * `finally`.
 */
using Avalonia.Controls;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using Once.Drawing;
using Once.Drawing.Alignment;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Symbols.Players;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;

namespace Once.VideoAnalyser.UI.Controls;

public partial class DrawingCanvasControl : UserControl
{
    /// <summary>
    /// For each target that is tracked, live at the video time and placed, this draws one of two
    /// things. With no region shown, it draws a dot or pin and a line to the anchor. With a region,
    /// it draws a dashed box, a line from the box centre to the anchor and, when handles are on, a
    /// centre dot and four corner dots.
    /// </summary>
    private void DrawTrackedRegions(SKCanvas canvas, int frameWidth, int frameHeight, Once.Drawing.Rendering.RenderContext ctx, Once.Drawing.DrawingSymbol selected, Once.Drawing.Tracking.ITrackable trackable, bool handles)
        {
            selected.ClockFor(ctx);
            // Motion positions are sampled at this clock, while drawn offsets below are read at
            // `ctx.Now`.
            double clock = selected.MotionClockFor(ctx);
            using var boxPaint = new SKPaint { Color = new SKColor(255, 255, 255, 153), Style = SKPaintStyle.Stroke, StrokeWidth = GizmoStickyScale, IsAntialias = true, PathEffect = GizmoDashEffect };
            using var linePaint = new SKPaint { Color = new SKColor(255, 255, 255, 102), Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
            using var dotFill = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true };
            using var rotFill = new SKPaint { Color = new SKColor(179, 140, 240), Style = SKPaintStyle.Fill, IsAntialias = true };
            using var rotOutline = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
            var rotAccent = new SKColor(179, 140, 240);
            using var pitchFill = new SKPaint { Color = SKColor.Parse("#E53935"), Style = SKPaintStyle.Fill, IsAntialias = true };
            // Stays at (0,0) unless there is exactly one target, and is only read in that case.
            var tetherCanvas = new SKPoint();
            if (trackable.TrackedTargets.Count == 1)
            {
                var tether = trackable.TetherPoint;
                var root = selected.GetRenderDisplacement(ctx);
                // Tether plus the symbol's render displacement, scaled to pixels: tether (0.1,
                // 0.2) with displacement (0.05, 0) on 1920x1080 gives (288, 216).
                tetherCanvas = new SKPoint((tether.X + root.X) * frameWidth, (tether.Y + root.Y) * frameHeight);
            }
            // Incremented before the skip checks, so the index always matches the target's
            // position in TrackedTargets, which IsActiveRegionGizmo is keyed by.
            int targetIndex = -1;
            foreach (var target in trackable.TrackedTargets)
            {
                targetIndex++;
                if (!target.IsTracked) continue;
                // A target without a data extent passes this check; one with an extent is skipped
                // when the video time, at pause offset 0, falls outside it.
                if (target.Position.DataExtent(ctx.FrameSeconds) is { } live && !live.Contains(new TimelineTime(ctx.VideoTime, 0d))) continue;
                if (!target.IsPlaced(ctx.FieldMapping, clock)) continue;
                if (RegionShown(target, ctx, clock) is not { } r)
                {
                    var pos = target.Position.GetPosition(clock, target.BasePosition);
                    // The offset drawn at `ctx.Now`, falling back to the stored Offset when the
                    // drawn value is not an SKPoint.
                    var stored = selected.DrawnValue(target.OffsetKey, ctx.Now, ctx.Pauses, target.Offset) is SKPoint sp ? sp : target.Offset;
                    var a = new SKPoint(pos.X * frameWidth, pos.Y * frameHeight);
                    // With several targets, each anchors to its own position plus offset: position
                    // (0.5, 0.5) with offset (0.1, -0.2) on 1000x800 gives (600, 240).
                    var b = trackable.TrackedTargets.Count == 1
                        ? tetherCanvas
                        : new SKPoint((pos.X + stored.X) * frameWidth, (pos.Y + stored.Y) * frameHeight);
                    canvas.DrawLine(a, b, linePaint);
                    // The radius scales with frame height, so gizmos keep their proportion at any
                    // frame size.
                    float dotRadius = GizmoDotRel * frameHeight;
                    if (target.Terrain is not null)
                    {
                        // Pitch gizmo: a red location pin, not a white dot (reads as a pin).
                        if (IsActiveRegionGizmo(selected, targetIndex, PitchHandlePart))
                            DrawGizmoGlow(canvas, a, dotRadius, pitchFill.Color);
                        // A triangle whose apex sits one radius above the point and whose base is
                        // 3.4 radii up and 2.4 radii wide. With radius 10 at (100,100), that is
                        // apex (100,90) and base (88,66)–(112,66). It is filled, outlined, then
                        // the point's circle is filled.
                        using var pin = new SKPath();
                        pin.MoveTo(a.X, a.Y - dotRadius);
                        pin.LineTo(a.X - 1.2f * dotRadius, a.Y - 3.4f * dotRadius);
                        pin.LineTo(a.X + 1.2f * dotRadius, a.Y - 3.4f * dotRadius);
                        pin.Close();
                        canvas.DrawPath(pin, pitchFill);
                        canvas.DrawPath(pin, rotOutline);
                        canvas.DrawCircle(a, dotRadius, pitchFill);
                    }
                    else
                    {
                        canvas.DrawCircle(a, dotRadius, dotFill);
                    }
                    // The black outline closes both the pin and the plain dot.
                    canvas.DrawCircle(a, dotRadius, rotOutline);
                    continue;
                }
                // The same motion position the point branch uses, here the base for a multi-target
                // anchor.
                var origin = target.Position.GetPosition(clock, target.BasePosition);
                // The shown region is normalised; the box is its pixel rectangle.
                var box = new SKRect(r.Left * frameWidth, r.Top * frameHeight,
                                     r.Right * frameWidth, r.Bottom * frameHeight);
                canvas.DrawRect(box, boxPaint);

                var center = new SKPoint((box.Left + box.Right) / 2f, (box.Top + box.Bottom) / 2f);
                var region = selected.DrawnValue(target.OffsetKey, ctx.Now, ctx.Pauses, target.Offset) is SKPoint rp ? rp : target.Offset;
                var anchor = trackable.TrackedTargets.Count == 1
                    ? tetherCanvas
                    : new SKPoint((origin.X + region.X) * frameWidth, (origin.Y + region.Y) * frameHeight);
                canvas.DrawLine(center, anchor, linePaint);
                // During playback only the box and its line are drawn.
                if (!handles) continue;
                float r0 = GizmoDotRel * frameHeight;
                if (IsActiveRegionGizmo(selected, targetIndex, "root"))
                    DrawGizmoGlow(canvas, center, r0, SKColors.White);
                canvas.DrawCircle(center, r0, dotFill);
                canvas.DrawCircle(center, r0, rotOutline);
                // Corner order top-left, top-right, bottom-right, bottom-left pairs each point
                // with RegionCornerIds 0–3, the ids the active-glow check compares against.
                var corners = new (SKPoint p, string id)[]
                {
                    (new SKPoint(box.Left, box.Top), RegionCornerIds[0]), (new SKPoint(box.Right, box.Top), RegionCornerIds[1]),
                    (new SKPoint(box.Right, box.Bottom), RegionCornerIds[2]), (new SKPoint(box.Left, box.Bottom), RegionCornerIds[3]),
                };
                float cornerRadius = GizmoDotRel * frameHeight;
                foreach (var corner in corners)
                {
                    var p = corner.p;
                    if (IsActiveRegionGizmo(selected, targetIndex, corner.id)) DrawGizmoGlow(canvas, p, cornerRadius, rotAccent);
                    canvas.DrawCircle(p, cornerRadius, rotFill);
                    canvas.DrawCircle(p, cornerRadius, rotOutline);
                }
            }
        }
        /// <summary>
        /// Each guide is a line at `guide.At` drawn in up to three segments: its own extent thin,
        /// the moving object's extent thick, and the target's extent thick unless the target is the
        /// canvas. The colour depends on orientation.
        /// </summary>
        private void DrawSnapGuides(SKCanvas canvas, int frameWidth, int frameHeight, IReadOnlyList<Guide> guides)
        {
            if (guides.Count == 0) return;
            using var lineHand = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = SnapGuideThinRel * frameHeight, IsAntialias = true };
            using var lineMoving = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = SnapGuideThickRel * frameHeight, IsAntialias = true };
            foreach (var guide in guides)
            {
                lineHand.Color = lineMoving.Color = guide.Vertical ? SnapGuideVertical : SnapGuideHorizontal;
                // A vertical guide's position is an x, so it is scaled by width; its extents run
                // along the height, and the other way round for horizontal ones.
                float at = guide.At * (guide.Vertical ? frameWidth : frameHeight);
                float along = guide.Vertical ? frameHeight : frameWidth;
                void Line(float from, float to, SKPaint paint)
                {
                    if (from == to)     // a point extent: expand it into a visible tick
                    {
                        // The tick half-length is computed in pixels and divided by the line
                        // length to convert it back to normalised units, since `from` and `to` are
                        // multiplied by `along` afterwards.
                        float grow = SnapGuideTickRel * frameHeight / along;
                        from -= grow;
                        to += grow;
                    }
                    if (guide.Vertical) canvas.DrawLine(at, from * along, at, to * along, paint);
                    else canvas.DrawLine(from * along, at, to * along, at, paint);
                }
                Line(guide.From, guide.To, lineHand);
                Line(guide.MovingFrom, guide.MovingTo, lineMoving);      // the dragged object
                if (!guide.TargetIsCanvas) Line(guide.TargetFrom, guide.TargetTo, lineMoving);
            }
        }

        /// Where a direction ruler's infinite line reaches the sides of the frame: the through-point
        /// extended far enough either way. Normalised in, pixels out.
        internal static (SKPoint From, SKPoint To) RulerSpan(SKPoint at, SKPoint direction, int width, int height)
        {
            // The direction converted to pixels, so non-square frames keep the ruler's on-screen
            // angle.
            float dx = direction.X * width, dy = direction.Y * height;
            // Dividing by the pixel length makes each half reach width plus height pixels, which
            // is longer than the frame diagonal. For direction (1,0) on 1920x1080, reach is
            // 3000/1920 = 1.5625, so the ends are at cx ± 3000.
            float reach = (width + height) / MathF.Sqrt(dx * dx + dy * dy);   // overshoots every edge
            float cx = at.X * width, cy = at.Y * height;
            return (new SKPoint(cx - dx * reach, cy - dy * reach), new SKPoint(cx + dx * reach, cy + dy * reach));
        }

        /// <summary>
        /// A null ruler draws nothing. Otherwise this draws a full-frame line through the ruler
        /// point, coloured horizontal when Y is 0, vertical when X is 0, else diagonal, and adds a
        /// dot at the through-point.
        /// </summary>
        private void DrawShiftRuler(SKCanvas canvas, int frameWidth, int frameHeight, ShiftRuler ruler)
        {
            if (ruler == null) return;
            using var paint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = SnapGuideThinRel * frameHeight, IsAntialias = true,
                Color = ruler.Direction.Y == 0 ? SnapGuideHorizontal : ruler.Direction.X == 0 ? SnapGuideVertical : SnapGuideDiagonal };
            var (from, to) = RulerSpan(ruler.At, ruler.Direction, frameWidth, frameHeight);
            canvas.DrawLine(from, to, paint);
            DrawDot(canvas, new SKPoint(ruler.At.X * frameWidth, ruler.At.Y * frameHeight), GizmoDotRel * frameHeight);
        }
        /// <summary>
        /// Draws nothing without a selection, so snap guides show only while something is selected,
        /// and they are drawn beneath the symbols' gizmos.
        /// </summary>
        private void DrawNewGizmos(SKCanvas canvas, int frameWidth, int frameHeight, RenderContext ctx, PauseInterval settled, Guid gone)
        {
            // The field is read once into a local, so the loop works on a single array even if
            // `_selection` is replaced meanwhile.
            var selection = _selection;
            if (selection.Length == 0) return;
            // Read with Volatile.Read so the most recently published guide list is used.
            DrawSnapGuides(canvas, frameWidth, frameHeight, Volatile.Read(in _snapGuides));
            foreach (var drawing in selection)
                DrawGizmosOf(canvas, frameWidth, frameHeight, ctx, drawing, settled, gone);
        }
        /// <summary>
        /// Layers are drawn in order: tracking regions, move boxes, leader lines, then handles,
        /// each later layer over the earlier ones.
        /// </summary>
        private void DrawGizmosOf(SKCanvas canvas, int frameWidth, int frameHeight, RenderContext ctx, DrawingSymbol selected, PauseInterval settled, Guid gone)
        {
            // Symbols that are not interactive show no gizmos.
            if (!SymbolInteractive(selected, settled, gone)) return;

            // Handles show only while the playhead is not running.
            bool handles = !ctx.PlayheadLive;
            // Draw at the moment the symbol is shown, where that differs from the frame's own.
            ctx = ShownContext(selected, ctx, settled) ?? ctx;

            // Tracking gizmos: region box, tether line and handles per tracked target.
            if (selected is ITrackable trackable) DrawTrackedRegions(canvas, frameWidth, frameHeight, ctx, selected, trackable, handles);

            // Move symbols: dashed outlines of the start and destination boxes.
            if (selected is PlayerMoveSymbol player)
            {
                // The symbol's render displacement shifts both the start and destination boxes, in
                // normalised units, before scaling.
                var disp = player.GetRenderDisplacement(ctx);
                using var stickyPaint = new SKPaint { Color = new SKColor(255, 255, 255, 153), Style = SKPaintStyle.Stroke, StrokeWidth = GizmoStickyScale, IsAntialias = true, PathEffect = GizmoDashEffect };
                void DrawMock(SKRect m) => canvas.DrawRect(
                    new SKRect((m.Left + disp.X) * frameWidth, (m.Top + disp.Y) * frameHeight,
                               (m.Right + disp.X) * frameWidth, (m.Bottom + disp.Y) * frameHeight), stickyPaint);
                DrawMock(player.GetBoundingBox());
                DrawMock(player.DestBox());
            }
            // Effect leader lines, then the edit handles.
            var disp2 = selected.GetRenderDisplacement(ctx);
            // A single fill paint is reused, and its colour is reset for each handle.
            using var stroke = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };  // per-handle kind colour (below)
            using var handleOutline = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
            // Leader lines, like handles, appear only while the playhead is not running.
            if (handles)
            {
                using var leaderPaint = new SKPaint { Color = new SKColor(255, 255, 255, 102), Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
                foreach (var effect in selected.Effects)
                {
                    // Effects that Gate rejects contribute no leader lines.
                    if (!Gate.CanEffect(effect)) continue;
                    foreach (var leader in effect.GetLeaderLines(selected))
                    {
                        var leaderFrom = leader.Item1;
                        var leaderTo = leader.Item2;
                        canvas.DrawLine((leaderFrom.X + disp2.X) * frameWidth, (leaderFrom.Y + disp2.Y) * frameHeight,
                                       (leaderTo.X + disp2.X) * frameWidth, (leaderTo.Y + disp2.Y) * frameHeight, leaderPaint);
                    }
                }
            }
            float hr = GizmoDotRel * frameHeight;
            // While playing, the loop runs over an empty collection, so no handles are drawn.
            foreach (var handle in handles ? HandlesOf(selected) : [])
            {
                if (handle.Hidden) continue;
                var p = new SKPoint((handle.Position.X + disp2.X) * frameWidth, (handle.Position.Y + disp2.Y) * frameHeight);
                // Effect, resize, point and rotate handles are coloured; the rest stay white.
                var fill = handle.Id is not null && handle.Id.StartsWith("fx:", StringComparison.Ordinal) ? new SKColor(139, 224, 156)
                    : handle.Kind == HandleKind.Resize ? new SKColor(255, 179, 0)
                    : handle.Kind == HandleKind.Point ? new SKColor(79, 195, 247)
                    : handle.Kind == HandleKind.Rotate ? new SKColor(179, 136, 255) : SKColors.White;
                // The `fx:` id prefix wins over the handle kind, so an effect handle is green
                // whatever its kind.
                stroke.Color = fill;
                // The glow is drawn before the dot so it sits behind the handle.
                if (IsActiveOwnGizmo(selected, handle.Id)) DrawGizmoGlow(canvas, p, hr, fill);
                canvas.DrawCircle(p, hr, stroke);
                canvas.DrawCircle(p, hr, handleOutline);
            }
        }
        /// <summary>
        /// Applies one sidebar edit to the first selected symbol and to every other selected symbol
        /// with an option of the same kind, then keys each write at one shared moment and repaints.
        /// </summary>
        private void ApplyEdit(EditProperty? property, Action apply, string? undoKey = null, bool keyable = true,
            SidebarBuilder.StylePick? pick = null)
        {
            // While the panel is being built, the edit runs with no undo run, no keying and no
            // repaint.
            if (_sidebar.Building)
            {
                // The panel is being built: apply without recording anything.
                bool wasApplying = _sidebar.Applying;
                // The previous flag is restored rather than cleared, so nested applies keep the
                // outer state.
                _sidebar.Applying = true;
                try { apply(); }
                finally { _sidebar.Applying = wasApplying; }
                return;
            }
            // One undo run per edit; timing edits and unkeyed ones join it without a keying moment.
            var now = NewNowTime();
            // The undo key is chosen in order: an explicit key, then the property key, then
            // "timing". Only a keyable property gives the run a keying moment.
            _undo.BeginRun(undoKey ?? property?.Key ?? "timing", property != null && keyable ? now : null);
            // Every symbol the edit lands on, with its drawn value before the edit: the first selected
            // symbol, then every other selected one whose matching option has the same kind.
            var writes = new List<(DrawingSymbol Symbol, EditProperty Property, object? Before)>();
            // Before values are read before `apply()` runs, so each entry holds the pre-edit drawn
            // value; with no property or no selection, nothing is recorded.
            if (property != null && FirstSelected is { } anchor)
            {
                // The drawn value at `now`, or the property's current value when nothing is drawn.
                writes.Add((anchor, property, anchor.DrawnValue(property.Key, now, Pauses, property.GetBoxed())
                    ?? property.GetBoxed()));
                foreach (var symbol in _selection)
                {
                    if (symbol == anchor) continue;
                    // A symbol joins only if it has an option under the same key and pick with the
                    // same kind, so differently typed options are left alone.
                    if (SidebarBuilder.OptionOf(symbol, property.Key, pick) is { } option &&
                        option.Kind == property.Kind)
                        writes.Add((symbol, option, symbol.DrawnValue(option.Key, now, Pauses, option.GetBoxed())
                            ?? option.GetBoxed()));
                }
            }
            // The flag stays set while the edit runs and its value is copied, and it is restored
            // even if `apply` throws.
            bool applying = _sidebar.Applying;
            _sidebar.Applying = true;
            try
            {
                apply();
                // `writes` has entries only when `property` is non-null, so the dereference here
                // and in the loop holds.
                if (writes.Count > 1) NewLog.Info($"GROUP edit {property!.Key} n={writes.Count}");
                for (var i = 0; i < writes.Count; i++)
                {
                    var (symbol, writeProperty, before) = writes[i];
                    // Other selected symbols take the value the edit gave the first one.
                    if (!ReferenceEquals(writeProperty, property))
                        writeProperty.SetBoxed(property!.GetBoxed());
                    // CapturePropertyEdit compares against the before value and keys nothing when
                    // the value did not change.
                    if (keyable) CapturePropertyEdit(symbol, writeProperty, before, now);
                }
            }
            finally
            {
                _sidebar.Applying = applying;
            }
            // Runs for every recorded edit, even when there were no writes.
            AfterPropEdit();
        }
        /// Repaints the canvas after a property edit.
        private void AfterPropEdit()
        {
            InvalidateVisual();
        }
        /// The moment an edit lands on: the selected symbol's shown moment where that context is not
        /// the last one rendered, else the playhead.
        internal TimelineTime NewNowTime()
        {
            // A shown context that is the one last rendered counts as the playhead, so the edit
            // lands at PlayheadNow.
            var t = FirstSelected is { } symbol && ShownContext(symbol) is { } live && !ReferenceEquals(live, _lastNewCtx)
                ? live.Now : PlayheadNow;
            return t;
        }
        /// Whether autokey is on (one global setting).
        private static bool AutoKeyActive => EditGestures.AutoKeyframe;
        /// <summary>
        /// Creates the timeline and track when absent, then adds or replaces the key at `now` with
        /// linear interpolation and the "auto" tag.
        /// </summary>
        private void AddKey(DrawingSymbol symbol, string key, PropertyValue newValue, TimelineTime now)
        {
            var track = symbol.GetOrCreateTimeline().GetOrCreateTrack(key, newValue.Kind);
            track.AddOrUpdate(now, newValue, KeyInterpolation.Linear, "auto");
            NewLog.Info($"Keyframe: {symbol.GetType().Name}.{key} @ {now.Video:0.##}s (+{now.Pause:0.##} paused), {track.Frames.Count} key(s)");
        }
        /// Frame-change callback: pending edits of the given symbols are dropped (as one undo step
        /// when this is the control's own step), their authored values re-synced from the tracks.
        private void OnFrameChanged(TimelineTime from, TimelineTime to, List<DrawingSymbol> pendingThen, bool ownStep = true)
        {
            // The queued flag is cleared first, so a later frame change can queue again even when
            // this call returns early.
            Volatile.Write(ref _frameChangeQueued, false);
            if (_isCleanedUp) return;
            // During a pending seek restore, nothing is dropped.
            if (_restoreSeekAt != null) return;
            EndAllSizeOffMoment();
            // An edit left pending at the seek point is discarded, not committed.
            bool discarded = false;
            // Only symbols still holding pending keys are dropped; the list may contain others.
            var dropping = pendingThen.FindAll(s => s.PendingEditKeys is { Count: > 0 });
            if (dropping.Count > 0)
            {
                // For the control's own step, state is snapshotted before clearing and pushed
                // afterwards as "discard edits", so undo can bring the pending edits back.
                object? preBoundary = ownStep ? _undo.Capture() : null;
                foreach (var symbol in dropping)
                {
                    // The keys are copied before ClearPendingEdits, so the resync still knows
                    // which keys were pending.
                    var dropped = new List<string>(symbol.PendingEditKeys!);
                    symbol.ClearPendingEdits();
                    SyncAuthoredFromTracks(symbol, dropped);
                    symbol.Invalidate();
                }
                NewLog.Info($"Pending edits dropped on seek {from.Video:F3}s+{from.Pause:F2}s -> {to.Video:F3}s+{to.Pause:F2}s: {dropping.Count} symbol(s)");
                if (preBoundary != null) _undo.Push("discard edits", preBoundary, false);
                discarded = true;
            }
            // The sidebar refresh is skipped during a drag, but the canvas still repaints.
            if (discarded && !_newDragging)
            {
                _sidebar.Update();
            }
            if (discarded) InvalidateVisual();
        }
        /// When the playhead has moved to another moment, hands the symbols with pending edits to
        /// the frame-change handling and remembers the new moment.
        private void HandOverMoments(TimelineTime from, bool ownStep = true)
        {
            var to = _playhead.At;
            // The same moment means no handover, and `_newLastMoment` is left as it was.
            if (Pauses.SameMoment(from, to)) return;
            List<DrawingSymbol> pendingThen;
            // The pipeline list is filtered under its lock; the handler gets a separate list.
            lock (_newPipelineLock) pendingThen = _newPipelineSymbols.FindAll(
                s => s.PendingEditKeys is { Count: > 0 });
            if (pendingThen.Count > 0) OnFrameChanged(from, to, pendingThen, ownStep);
            // Recorded even when no symbol was pending.
            _newLastMoment = to;
        }
        /// Re-syncs the authored values from the tracks for the keys the drag does not hold.
        private void SyncAuthoredFromTracks(DrawingSymbol symbol, List<string> keys)
        {
            // Keys the current drag holds are excluded, so a drag's live value is not overwritten
            // by the track reading.
            bool applying = _sidebar.Applying;
            _sidebar.Applying = true;
            try
            {
                TimelineKeying.SyncAuthoredFromTracks(symbol, keys.FindAll(k => !symbol.DragHolds(k)), NewNowTime(), Pauses);
            }
            finally
            {
                _sidebar.Applying = applying;
            }
            symbol.Invalidate();
        }
        /// Keys one edited property. With autokey on and a keyable property the edit becomes a
        /// keyframe; on an existing keyframe it updates that keyframe; on a keyed track elsewhere it
        /// stays a pending edit; otherwise the authored value drives it.
        private void CapturePropertyEdit(DrawingSymbol symbol, EditProperty property, object? beforeBoxed, TimelineTime now)
        {
            // Effect properties that are not keyable stay authored.
            if (DrawingSymbol.TryParseFxKey(property.Key, out var viaIndex, out _)
                && !TimelineKeying.KeyableEffectProperty(property))
            {
                // Only logged: no key, no pending mark.
                if (!Equals(property.GetBoxed(), beforeBoxed))
                    NewLog.Info($"EDIT key={property.Key} -> AUTHORED (effect)");
                return;
            }
            var value = property.GetBoxed();
            // An apply that did not move the value keys nothing.
            if (Equals(value, beforeBoxed)) return;
            // A value that cannot be converted to a PropertyValue keys nothing.
            if (!PropertyValue.TryFromBoxed(value, out var boxed)) return;
            var track = symbol.Timeline?.FindTrack(property.Key);
            // When Gate refuses keying, neither autokey nor on-key applies; a keyed track still
            // marks the edit pending.
            var mayKey = Gate.CanKey(symbol, property.Key);
            bool autoKey = AutoKeyActive && mayKey;
            // An edit at the moment of an existing keyframe updates that keyframe in place.
            bool onKey = mayKey && !AutoKeyActive && track is { Frames.Count: > 0 } && track.FindAt(now) != null;
            NewLog.Info($"EDIT key={property.Key} autoKey={AutoKeyActive}{(mayKey ? "" : " unlicensed")} " +
                $"track={track?.Frames.Count.ToString() ?? "none"} -> " +
                $"{(autoKey ? "KEY" : onKey ? "ONKEY" : track is { Frames.Count: > 0 } ? "PENDING" : "AUTHORED")}");
            // Autokey takes precedence. Without autokey and without a keyed track, nothing more
            // happens here, and the applied value stands as the authored value.
            if (autoKey)
            {
                AddKey(symbol, property.Key, boxed, now);
                symbol.ClearPendingEdit(property.Key);   // replaced by a real keyframe
            }
            else if (track is { Frames.Count: > 0 })
            {
                if (onKey)
                {
                    // The existing keyframe at `now` is overwritten with a null tag, unlike
                    // autokey's "auto".
                    track.AddOrUpdate(now, boxed, KeyInterpolation.Linear, null);
                    symbol.ClearPendingEdit(property.Key);
                    symbol.Invalidate();
                }
                else
                {
                    // The track keeps its keys, and the edit stays marked as pending until it is
                    // keyed or dropped on a seek.
                    symbol.MarkPendingEdit(property.Key);
                    symbol.Invalidate();
                }
            }
        }
        /// Starts keyed dragging of a symbol, only where autokey is on or the symbol already has
        /// keys: each keyed drag value without a pending edit first takes its drawn reading, and
        /// every value is recorded as the drag's baseline.
        internal void OpenKeyBracket(DrawingSymbol symbol)
        {
            // Copied to a list because the values are walked twice.
            var values = new List<DragValue>(symbol.DragValues());
            bool hasKeys = false;
            foreach (var v in values)
                if (symbol.Timeline?.FindTrack(v.Key)?.Frames.Count > 0) { hasKeys = true; break; }
            // With autokey off and no keyed value, the symbol gets no bracket and no BeginDrag.
            if (!AutoKeyActive && !hasKeys) return;
            var now = NewNowTime();
            foreach (var value in values)
            {
                // A value with a pending edit keeps its current value, so the edit is not replaced
                // by the track reading.
                if (!symbol.HasPendingEdit(value.Key))
                {
                    var track = symbol.Timeline?.FindTrack(value.Key);
                    if (track is { Frames.Count: > 0 })
                    {
                        var drawn = TimelineKeying.Drawn(symbol, value.Key, now, Pauses, value.Read());
                        // The drawn reading is written only when its kind matches the value's, so
                        // a mismatched track leaves the value untouched.
                        if (drawn.Kind == value.Read().Kind) value.Write(drawn);
                    }
                }
                // The baseline is read after any write above, so it is the value the drag starts
                // from.
                _dragKeyValues.Add((symbol, value, value.Read()));
            }
            _dragKeySymbols.Add(symbol);
            // Paired with EndDrag in DropDragKeyState, which ends every bracketed symbol.
            symbol.BeginDrag();
        }
        private void DropDragKeyState()
        {
            // Ends the drag on every bracketed symbol, then empties both lists so the next bracket
            // starts fresh.
            foreach (DrawingSymbol symbol in _dragKeySymbols) symbol.EndDrag();
            _dragKeySymbols.Clear();
            _dragKeyValues.Clear();
        }
}

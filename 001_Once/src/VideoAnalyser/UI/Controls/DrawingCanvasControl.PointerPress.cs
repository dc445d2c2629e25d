using Once.Drawing;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Symbols.Compounds;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Path = System.IO.Path;

namespace Once.VideoAnalyser.UI.Controls;

public partial class DrawingCanvasControl : UserControl
{
    /// The point a handle drag anchors at: the handle itself for a move or resize,
    /// the pivot for a rotation, none otherwise.
    internal static SKPoint? ShiftAnchorOf(EditHandle handle) => handle.Kind switch
    {
        HandleKind.Move or HandleKind.Resize => handle.Position,
        HandleKind.Rotate => handle.Pivot,
        _ => null,
    };

    /// Begins a snap gesture: the snap lines at grab, the drag anchor and the preview
    /// builder when the grab moves whole — a handle with a preview, a part, the body.
    private void BeginSnap(DrawingSymbol symbol)
    {
        /* Snapping stays off when it is switched off, the symbol is not shown, the grab
         * does not move it whole, or the symbol needs terrain. */
        var context = ShownContext(symbol);
        // With no shown context the displacement stays zero, so snap lines and previews are taken
        // unshifted.
        var displacement = context == null ? default : symbol.GetRenderDisplacement(context);
        // The press point is the fallback anchor; the branches below replace it when the grab has
        // a better reference point.
        _newDragAnchor = _newDragStartRel;
        IReadOnlyList<SKRect> stays = System.Array.Empty<SKRect>();
        var movesWhole = false;
        if (_newDragHandle is { } handle)
        {
            // Only a handle that offers a preview moves the symbol whole, so only such a handle
            // can snap.
            Func<SKPoint, SKRect>? preview = handle.Preview;
            movesWhole = preview != null;
            // The parts the handle leaves in place become extra snap targets, so the moved part
            // can line up with the rest of the symbol.
            if (movesWhole) stays = symbol.PartStaying(handle);
            var handleDisp = _newDragDisp;
            // The preview receives the pointer with the handle's displacement taken off, and its
            // box is then moved by the render displacement. The box is computed in symbol space
            // but compared against shown snap lines.
            _snapPreview = preview == null ? null
                : (p => { var r = preview(new SKPoint(p.X - handleDisp.X, p.Y - handleDisp.Y));
                          r.Offset(displacement); return r; });
            // A rotation anchors at its pivot rather than at the handle. Both are shifted by the
            // handle's displacement so the anchor sits where the handle is drawn.
            if (ShiftAnchorOf(handle) is { } shiftAnchor)
                _newDragAnchor = new SKPoint(shiftAnchor.X + handleDisp.X,
                                             shiftAnchor.Y + handleDisp.Y);
        }
        else if (_newPartDrag is { } part && part.Box is { } box)
        {
            // SKRect is a struct, so this shifts only the local copy and leaves the part's stored
            // box as it was.
            box.Offset(displacement);
            _snapAtGrab = new[] { box };
            stays = part.Stays;
            // A part drag snaps from the centre of its shifted box.
            _newDragAnchor = new SKPoint(box.MidX, box.MidY);
            movesWhole = true;
        }
        else if (_newPartDrag == null && _newOffsetDragTarget == null && _newRegionDragTarget == null)
        {
            // A body grab snaps with all of the symbol's own lines. The anchor is the centre of
            // their union, so a symbol with lines at x 0.2 and x 0.6 anchors at x 0.4.
            _snapAtGrab = SnapLinesOf(symbol, context);
            // With no snap lines the anchor stays at the press point.
            if (_snapAtGrab.Length is not 0)
            {
                // The union starts from the first line, not an empty rect, so it never stretches
                // out to the origin.
                var extent = _snapAtGrab[0];
                foreach (var line in _snapAtGrab) extent.Union(line);
                _newDragAnchor = new SKPoint(extent.MidX, extent.MidY);
            }
            movesWhole = true;
        }
        else if (context != null)
        {
            /* Else the grab landed on a tracked target — a region or an offset child:
             * the anchor comes from what that target shows at grab. */
            var motionClock = symbol.MotionClockFor(context);
            // A region that is not shown at this moment leaves the anchor at the press point.
            if (_newRegionDragTarget is { } regionTarget && RegionShown(regionTarget, context, motionClock) is { } regionRect)
                _newDragAnchor = new SKPoint(regionRect.MidX, regionRect.MidY);
            else if (_newOffsetDragTarget is { } offsetTarget)
            {
                // The anchor is the child's shown point at grab: its tracked position plus the
                // offset it had when pressed.
                var basePosition = offsetTarget.Position.GetPosition(motionClock, offsetTarget.BasePosition);
                _newDragAnchor = new SKPoint(basePosition.X + _newOffsetDragStartOffset.X,
                                             basePosition.Y + _newOffsetDragStartOffset.Y);
            }
        }
        // Offset and region drags never set movesWhole, so they never snap. A symbol that needs
        // terrain never snaps either.
        _snapDrag = movesWhole && _snapOn && context != null && symbol is not INeedsTerrain;
        if (!_snapDrag)
        {
            // The preview and targets are cleared so a later drag cannot reuse the values from an
            // earlier gesture.
            _snapPreview = null;
            _snapTargets = System.Array.Empty<SKRect>();
            return;
        }
        // The context is non-null here, because _snapDrag requires it.
        _snapTargets = SnapTargetsFor(symbol, context!, stays, displacement);
    }

    /// What the grab snaps to: the other symbols' snap lines, every tracked target's
    /// shown region, and the parts the dragged symbol keeps in place.
    private SKRect[] SnapTargetsFor(DrawingSymbol symbol, RenderContext ctx,
                                    IReadOnlyList<SKRect> stays, SKPoint displacement)
    {
        // The list is freshly built by SnapLinesOfOthers, so adding to it changes no shared state.
        var targets = SnapLinesOfOthers(symbol, ctx);
        if (symbol is ITrackable trackable)
        {
            // Tracked regions are read at the symbol's motion clock, which is the same clock the
            // regions are drawn with.
            var motionClock = symbol.MotionClockFor(ctx);
            foreach (var target in trackable.TrackedTargets)
                if (RegionShown(target, ctx, motionClock) is { } region) targets.Add(region);
        }
        foreach (var rect in stays)
        {
            // Each stay is a struct copy, so offsetting it leaves the caller's list unchanged.
            rect.Offset(displacement);
            targets.Add(rect);
        }
        return targets.ToArray();
    }

    /// The snap lines of every symbol shown at the playhead except the grabbed one
    /// and the followers.
    private List<SKRect> SnapLinesOfOthers(DrawingSymbol except, RenderContext ctx)
    {
        var lines = new List<SKRect>();
        // The pause and folded-away state are read once for the playhead and then shared by every
        // symbol in the loop.
        var pause = SettledPause(_playhead);
        var foldedAway = FoldedAwayPause(_playhead);
        foreach (var other in SymbolsSnapshot())
        {
            // Followers move together with the grabbed symbol, so snapping to them would chase a
            // moving target. The comparison is by reference, so equal but distinct symbols still
            // count as others.
            if (!ReferenceEquals(other, except) &&
                !_followers.Exists(follower => ReferenceEquals(follower.Symbol, other)) &&
                Shown(other, ctx, pause, foldedAway))
                lines.AddRange(SnapLinesOf(other, ShownContext(other, ctx, pause)));
        }
        return lines;
    }

    /// A tracked target's region where it shows at this moment. Null when the target
    /// is untracked, outside its data extent or not placed.
    internal static SKRect? RegionShown(TrackedTarget target, RenderContext ctx, double motionClock)
    {
        SKRect local;
        // Only a tracked target that has a region can show one.
        if (target.IsTracked && target.Region is { } region) local = region;
        else return null;
        // A target whose data does not cover the current video time shows nothing. A target with
        // no data extent passes this check.
        if (target.Position.DataExtent(ctx.FrameSeconds) is { } extent &&
            !extent.Contains(new TimelineTime(ctx.VideoTime)))
            return null;
        if (!target.IsPlaced(ctx.FieldMapping, motionClock)) return null;
        var basePosition = target.Position.GetPosition(motionClock, target.BasePosition);
        // The region is stored relative to the tracked position. For example, base (0.5, 0.5) plus
        // a local left of -0.1 gives a shown left of 0.4.
        return new SKRect(basePosition.X + local.Left, basePosition.Y + local.Top,
                          basePosition.X + local.Right, basePosition.Y + local.Bottom);
    }

    /// The symbol's snap lines, shifted by its render displacement.
    internal static SKRect[] SnapLinesOf(DrawingSymbol symbol, RenderContext? ctx)
    {
        var lines = new List<SKRect>();
        // A null context means no displacement, so the lines come back as stored.
        var displacement = ctx == null ? default : symbol.GetRenderDisplacement(ctx);
        foreach (var line in symbol.SnapLines())
        {
            // The loop variable is a struct copy, so the symbol's own lines are not moved.
            line.Offset(displacement);
            lines.Add(line);
        }
        return lines.ToArray();
    }

    /// One incremental step of a body grab: the gesture's total motion plus the snap
    /// correction, minus what earlier frames already applied.
    internal static SKPoint BodyDragStep(SKPoint total, SKPoint correction, SKPoint applied) =>
        new(total.X + correction.X - applied.X, total.Y + correction.Y - applied.Y);

    /// Canvas pointer-press from the shell, in canvas space. A toggle press flips the
    /// topmost symbol's membership instead of replacing the selection.
    private void NewPointerPressedCore(SKPoint rel)
    {
        // The hover is cleared first so that no highlight lingers over whatever the press grabs.
        SetHoverTarget(null);
        if (TimeToolArmed) SetToolbarTool("Selection");

        if (_pressToggles)
        {
            if (TopmostSymbolAt(rel) is { } toggled)
            {
                // Removing the toggled symbol leaves the array one shorter when it was selected.
                // An unchanged length means it was not selected, so it gets appended as the
                // topmost addition.
                var kept = Array.FindAll(_selection, selected => selected != toggled);
                if (kept.Length == _selection.Length)
                {
                    Array.Resize(ref kept, kept.Length + 1);
                    kept[^1] = toggled;
                }
                SetSelection(kept);
                _sidebar.Update();
                InvalidateVisual();
            }
            else StartBand(rel, toggle: true);
            return;
        }

        /* Outside edit a press only selects: the symbol beneath, or on the background
         * it clears the selection and starts a rubber band. */
        if (!CanEdit)
        {
            if (TopmostSymbolAt(rel) is { } beneath)
            {
                // Pressing a symbol that is already selected keeps a multi-selection intact.
                if (Array.IndexOf(_selection, beneath) < 0) Select(beneath);
            }
            else
            {
                Select(null);
                foreach (var view in SymbolsTimelineViews()) view.DeselectAll();
                // A pipeline tool uses a background press for itself, so no band starts.
                if (!NewPipelineToolActive) StartBand(rel, toggle: false);
            }
            _sidebar.Update();
            InvalidateVisual();
            return;
        }

        /* In edit: the active gizmo, the own handles and the selected symbols come
         * first, topmost selected first. */
        if (TryStartActiveGizmoDrag(rel)) return;
        if (TryStartOwnHandleDrag(rel)) return;
        foreach (var selected in SelectedTopFirst())
            if (TryPressSelected(selected, rel)) return;
        var order = SymbolsSnapshot();

        /* An effect sentinel, topmost symbol first. */
        for (var i = order.Count - 1; i >= 0; i--)
        {
            var symbol = order[i];
            if (Touchable(symbol) && TryPressEffect(symbol, rel, sentinelOnly: true)) return;
        }
        // Pass 0 is handles and edge or body hits, pass 1 is interior-only hits, and pass 2 is
        // effects. A symbol's interior therefore yields to any other symbol's outline, whatever
        // the z-order.
        for (var pass = 0; pass < 3; pass++)
        {
            for (var i = order.Count - 1; i >= 0; i--)
            {
                var symbol = order[i];
                if (!Touchable(symbol)) continue;
                var displacement = ShownDisplacement(symbol);
                if (pass == 2) { if (TryPressEffect(symbol, rel, sentinelOnly: false)) return; continue; }
                if (pass == 0)
                {
                    // The symbol's own handles first, then its body.
                    foreach (var handle in HandlesOf(symbol))
                    {
                        // The handle reach is about 0.0157 in canvas units, with the horizontal
                        // part scaled by the aspect ratio.
                        if (handle.Hidden || !OwnHandleHit(symbol, handle, displacement, rel, 0.015749998f)) continue;
                        Select(symbol);
                        StartHandleDrag(symbol, handle, displacement, rel);
                        // The gizmo and handle are recorded so the hover stays sticky on this
                        // handle.
                        _activeGizmoSymbol = symbol;
                        _activeOwnHandle = handle.Id;
                        _activeRegionHandle = null;
                        OpenPageForHandle(symbol, handle);
                        _sidebar.Update();
                        InvalidateVisual();
                        return;
                    }
                    // A body hit that is not interior-only grabs the symbol.
                    if (HitsShown(symbol, rel) && !InteriorOnlyHit(symbol, rel))
                    {
                        Select(symbol);
                        StartBodyDrag(symbol, rel);
                        _sidebar.Update();
                        InvalidateVisual();
                        return;
                    }
                }
                else
                {
                    if (HitsShown(symbol, rel) && InteriorOnlyHit(symbol, rel)) { Select(symbol); StartBodyDrag(symbol, rel); _sidebar.Update(); InvalidateVisual(); return; }
                }
            }
        }
        // Background: clear the selection and start a rubber band.
        Select(null);
        foreach (var view in SymbolsTimelineViews()) view.DeselectAll();
        _sidebar.Update();
        InvalidateVisual();
        if (!NewPipelineToolActive) StartBand(rel, toggle: false);
    }

    /// Tries a press on one selected symbol: its region handles, tracked children,
    /// effects, body and tracked regions. Returns whether the press was taken.
    private bool TryPressSelected(DrawingSymbol selected, SKPoint rel)
    {
        if (!SymbolInteractive(selected)) return false;
        // A tracked child under the press grabs its offset.
        if (TryStartRegionHandleDrag(selected, rel, offsetWins: true)) return true;
        if (selected is ITrackable trackableSelected)
        {
            var ctx = ShownContext(selected);
            if (ctx != null)
            {
                var motionClock = selected.MotionClockFor(ctx);
                foreach (var target in trackableSelected.TrackedTargets)
                {
                    // Only tracked targets that have both a child hit test and an offset setter
                    // can be dragged by their offset.
                    if (target.SetOffset == null || target.HitTestChild == null || !target.IsTracked) continue;
                    var basePosition = target.Position.GetPosition(motionClock, target.BasePosition);
                    // The hit test uses the effective offset so it matches where the child is
                    // drawn.
                    var effective = EffectiveTargetOffset(selected, target);
                    var shownPoint = new SKPoint(basePosition.X + effective.X,
                                                 basePosition.Y + effective.Y);
                    // The child is tested in coordinates relative to its shown point.
                    if (!target.HitTestChild(new SKPoint(rel.X - shownPoint.X, rel.Y - shownPoint.Y))) continue;
                    _newDragging = true;
                    _newDragSymbol = selected;
                    _newDragHandle = null;
                    _newOffsetDragTarget = target;
                    // The starting offset is kept so the drag can apply the pointer's total motion
                    // to it.
                    _newOffsetDragStartOffset = effective;
                    _newLastRel = rel;
                    _newDragStartRel = rel;
                    return true;
                }
            }
        }
        // When children exist, region handles are tried before the body. Otherwise they are tried
        // after it.
        var childHits = false;
        if (selected is ITrackable childCheck)
            foreach (var target in childCheck.TrackedTargets)
                if (target.HitTestChild != null) { childHits = true; break; }
        if (childHits && TryStartRegionHandleDrag(selected, rel, offsetWins: false))
            return true;
        // Effect handles are tried before sentinels on a selected symbol.
        if (TryPressEffect(selected, rel, sentinelOnly: false, handlesFirst: true)) return true;
        if (TryPressEffect(selected, rel, sentinelOnly: true)) return true;
        var hitsBody = HitsShown(selected, rel);
        var overInteriorOnly = hitsBody && InteriorOnlyHit(selected, rel);
        // The body is grabbed only when no other symbol lies on top at the point.
        if (hitsBody && !overInteriorOnly && TopmostSymbolAt(rel) == selected)
        {
            CloseEffectPageOnBodyPress();
            StartBodyDrag(selected, rel);
            return true;
        }
        if (!childHits && TryStartRegionHandleDrag(selected, rel, offsetWins: false))
            return true;
        // A press inside a shown tracked region grabs the symbol; a keyed region
        // drags its animation key.
        if (selected is ITrackable regionTrackable &&
            ShownContext(selected) is { } regionCtx)
        {
            double motionClock = selected.MotionClockFor(regionCtx);
            foreach (var target in regionTrackable.TrackedTargets)
            {
                if (RegionShown(target, regionCtx, motionClock) is not { } regionRect ||
                    !regionRect.Contains(rel)) continue;
                _newDragging = true;
                _newDragSymbol = selected;
                _newDragHandle = null;
                // Only a keyed, animatable region records the key. Any other region just grabs the
                // symbol.
                if (target.Keyed != null && target.SetAnimation != null)
                {
                    _newRegionDragTarget = target;
                    _newRegionDragKey0 = target.Position.GetPosition(motionClock, target.BasePosition);
                    _newRegionDragClock = motionClock;
                }
                _newLastRel = rel;
                _newDragStartRel = rel;
                return true;
            }
        }
        // An interior-only hit ranks below the tracked regions inside it.
        if (overInteriorOnly && TopmostSymbolAt(rel) == selected)
        {
            CloseEffectPageOnBodyPress();
            StartBodyDrag(selected, rel);
            return true;
        }
        // With no symbol at the point, the effect may still take the press.
        if (TopmostSymbolAt(rel) == null)
            return TryPressEffect(selected, rel, sentinelOnly: false);
        return false;
    }

    /// Opens a rubber band at the press point.
    private void StartBand(SKPoint rel, bool toggle)
    {
        _bandToggle = toggle;
        // A toggle band keeps the current selection as its base. A plain band starts from nothing.
        _bandBase = toggle ? _selection : Array.Empty<DrawingSymbol>();
        // The band is also read off this thread, so it is published with a volatile write.
        Volatile.Write(ref _band, new SelectionBand(rel, rel));
        InvalidateVisual();
    }

    /// The symbols a band box meets, each tested with the box moved back by the
    /// symbol's displacement.
    internal static List<DrawingSymbol> BandHits(SKRect band,
        IEnumerable<(DrawingSymbol Symbol, SKPoint Offset)> candidates)
    {
        var hits = new List<DrawingSymbol>();
        foreach (var (symbol, offset) in candidates)
        {
            var box = band;
            // Moving the band back by the symbol's displacement compares it with the symbol's
            // stored geometry, rather than moving every symbol.
            box.Offset(-offset.X, -offset.Y);
            if (symbol.MeetsBox(box)) hits.Add(symbol);
        }
        return hits;
    }
    /// Every interactive symbol with its shown displacement.
    private List<(DrawingSymbol Symbol, SKPoint Offset)> BandCandidates()
    {
        var candidates = new List<(DrawingSymbol, SKPoint)>();
        foreach (var symbol in SymbolsSnapshot())
            if (SymbolInteractive(symbol)) candidates.Add((symbol, ShownDisplacement(symbol)));
        return candidates;
    }

    private List<DrawingSymbol> BandHitsNow(SKRect rect)
    {
        var tick = _perfClock.ElapsedTicks;
        var hits = BandHits(rect, BandCandidates());
        // The elapsed time is accumulated for timing statistics. The interlocked add keeps
        // concurrent additions from being lost.
        Interlocked.Add(ref _perfBandTicks, _perfClock.ElapsedTicks - tick);

        return hits;
    }

    /// The symbols to highlight: the hover and the band hits not already selected,
    /// then the timeline's symbol. Duplicates collapse.
    internal static DrawingSymbol[] Highlighted(DrawingSymbol hover, DrawingSymbol[] band,
                                                DrawingSymbol timeline, DrawingSymbol[] selection)
    {
        var highlighted = new List<DrawingSymbol>();
        // Selected symbols are already drawn as selected, so they are not highlighted again.
        if (hover != null && Array.IndexOf(selection, hover) < 0) highlighted.Add(hover);
        foreach (var symbol in band)
            if (Array.IndexOf(selection, symbol) < 0 && !highlighted.Contains(symbol))
                highlighted.Add(symbol);
        // The timeline's symbol is highlighted even when it is selected.
        if (timeline != null && !highlighted.Contains(timeline)) highlighted.Add(timeline);
        return highlighted.ToArray();
    }

    /// The rubber-band drag's selection: the base set with the band's hits
    /// toggled.
    internal static DrawingSymbol[] ToggledBy(IReadOnlyList<DrawingSymbol> baseSelection,
                                              IReadOnlyList<DrawingSymbol> hits)
    {
        var selection = new List<DrawingSymbol>();
        // This is a symmetric difference. A symbol in both the base and the hits drops out, and a
        // symbol in only one of them is kept.
        foreach (var symbol in baseSelection)
            if (!hits.Contains(symbol)) selection.Add(symbol);
        foreach (var symbol in hits)
            if (!baseSelection.Contains(symbol)) selection.Add(symbol);
        return selection.ToArray();
    }

    /// Paints the rubber band's rectangle.
    private static void DrawSelectionBand(SKCanvas canvas, int frameWidth, int frameHeight, SelectionBand band)
    {
        if (band == null) return;
        var fraction = band.Rect();
        // The band is stored in fractions of the frame. For a 1920-pixel-wide frame, a left of
        // 0.25 maps to 480 px.
        var pixels = new SKRect(fraction.Left * frameWidth, fraction.Top * frameHeight,
                                fraction.Right * frameWidth, fraction.Bottom * frameHeight);
        using var fill = new SKPaint { Color = TimelineColors.RubberFill, Style = SKPaintStyle.Fill };
        using var stroke = new SKPaint { Color = TimelineColors.RubberStroke, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
        canvas.DrawRect(pixels, fill);
        canvas.DrawRect(pixels, stroke);
    }

    /// Whether the point only meets the symbol's interior, tested in its shown context
    /// when it has one. Symbols other than compounds are never interior-only.
    private bool InteriorOnlyHit(DrawingSymbol symbol, SKPoint rel) =>
        symbol is PolyBase poly
            ? (ShownContext((DrawingSymbol)poly) is { } context
                ? poly.HitsInteriorOnly(context, rel)
                : poly.HitsInteriorOnly(rel))
            : false;


    /// Moves the hover highlight and shows it in every symbols timeline view.
    private void SetHoverTarget(DrawingSymbol? target)
    {
        // An unchanged target skips the view updates and the redraw.
        if (ReferenceEquals(_hoverTarget, target)) return;
        _hoverTarget = target;
        foreach (var view in SymbolsTimelineViews()) view.ShowCanvasHover(target);
        InvalidateVisual();
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        ClearHover();
    }

    private void ClearHover()
    {
        _activeGizmoSymbol = null;
        _activeOwnHandle = null;
        _activeRegionHandle = null;
        SetHoverTarget(null);
        LastPointerCanvasPosition = null;
        // Leaving the canvas resets the paste streak and the placement preview.
        _pasteStreak = 0;
        ShowPlacement(null);
        Cursor = Cursor.Default;
    }

    /// Re-evaluates the hover from the last pointer position; drags, bands and
    /// creation tools clear it.
    private void RefreshHoverFromTimer()
    {
        // Hovering is suppressed while a drag or band is in progress, so no other symbol lights up
        // mid-gesture.
        if (_newDragging || _band != null)
        {
            SetHoverTarget(null);
            return;
        }
        if (!IsInEditMode || NativeCreationActive || PolyCreationActive)
        {
            if (!IsInEditMode) ShowPlacement(null);
            SetHoverTarget(null);
            // A lingering handle highlight is dropped only when one exists, which avoids a redraw
            // on every tick.
            if (_activeOwnHandle != null || _activeRegionHandle != null)
            {
                _activeGizmoSymbol = null;
                _activeOwnHandle = null;
                _activeRegionHandle = null;
                Cursor = Cursor.Default;
                InvalidateVisual();
            }
            return;
        }
        if (LastPointerCanvasPosition is not { } rel) return;
        UpdateNewHoverCursor(rel);
        // The placement preview is shown only for a pipeline tool over empty canvas with no menu
        // open.
        if (NewPipelineToolActive && _hoverTarget == null && _openSymbolMenu is null)
        {
            RefreshPlacement(rel, Array.Empty<SKRect>());
            return;
        }
        ShowPlacement(null);
    }

    /// The distance of an offset with its horizontal part scaled by the canvas aspect.
    private float HandleHitDist(float dx, float dy)
    {
        // Scaling the horizontal part makes the reach round on screen even though the canvas is
        // not square.
        dx *= NewCanvasAspect;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// Whether the press reaches one of the symbol's own handles. On a small body a
    /// resize handle only takes the press when it is nearer than the body's centre.
    private bool OwnHandleHit(DrawingSymbol symbol, EditHandle handle, SKPoint displacement, SKPoint rel, float radius)
    {
        var toHandle = HandleHitDist(handle.Position.X + displacement.X - rel.X,
                                     handle.Position.Y + displacement.Y - rel.Y);
        if (toHandle > radius) return false;
        // A move or rotate handle, or an effect handle, takes the press anywhere within reach.
        if (handle.Kind != HandleKind.Resize || DrawingSymbol.TryParseFxKey(handle.Id, out _, out _)) return true;
        var box = symbol.GetDrawnBox();
        // The body counts as small when its half-diagonal is under about 0.0315, twice the handle
        // reach.
        if (!SmallBody(HandleHitDist(box.Width / 2f, box.Height / 2f))) return true;
        if (!HitsShown(symbol, rel)) return true;
        var toCentre = HandleHitDist(box.MidX + displacement.X - rel.X, box.MidY + displacement.Y - rel.Y);
        // On a small body, the press goes to the body's centre unless the resize handle is
        // strictly nearer, so a tiny symbol stays movable.
        return ResizeHandleTakes(toHandle, radius, toCentre);
    }

    internal static bool SmallBody(float halfDiagonal) => halfDiagonal < 0.031499997f;

    internal static bool ResizeHandleTakes(float toHandle, float radius, float toCentre) =>
        toHandle <= radius && toHandle < toCentre;

    /// Updates the hover target at most every 33 ms and shows a hand over a target.
    private void UpdateNewHoverCursor(SKPoint rel)
    {
        if (_openSymbolMenu is not null) return;
        var now = _perfClock.Elapsed.TotalSeconds;
        // Hit testing is throttled to about 30 per second. The cursor is still updated on every
        // call.
        if (now - _lastHoverCheckSec >= 0.033)
        {
            _lastHoverCheckSec = now;
            SetHoverTarget(NewHoverHit(rel));
        }
        Cursor = _hoverTarget == null
            ? Cursor.Default
            : _newHandCursor ??= new Cursor(StandardCursorType.Hand);
    }

    /// The symbol the pointer hovers, in press order: the selected symbols' handles,
    /// the handle last hovered with a wider reach, effect sentinels, then handles and
    /// bodies, interior-only hits and effects.
    private DrawingSymbol? NewHoverHit(SKPoint rel)
    {
        var stickySymbol = _activeGizmoSymbol;
        var stickyOwnHandle = _activeOwnHandle;
        var stickyRegionHandle = _activeRegionHandle;
        // The active handle is cleared first and restored only if it still hits, so a stale gizmo
        // never persists.
        _activeGizmoSymbol = null;
        _activeOwnHandle = null;
        _activeRegionHandle = null;
        // Handle hover applies only in edit mode.
        var selected = CanEdit ? SelectedTopFirst() : new List<DrawingSymbol>();
        foreach (var symbol in selected)
        {
            if (!SymbolInteractive(symbol)) continue;
            var displacement = ShownDisplacement(symbol);
            if (OwnHandleAt(symbol, rel, displacement) is { } ownHandle)
            {
                _activeGizmoSymbol = symbol;
                _activeOwnHandle = ownHandle.Id;
                return symbol;
            }
            foreach (var regionHandle in GetRegionHandles(symbol))
            {
                if (HandleHitDist(regionHandle.Position.X - rel.X, regionHandle.Position.Y - rel.Y) <= 0.015749998f)
                {
                    _activeGizmoSymbol = symbol;
                    _activeRegionHandle = regionHandle.Id;
                    return symbol;
                }
            }
        }
        // The last hovered handle keeps the hover within a wider reach, 0.0236 against 0.0157, so
        // the highlight does not flicker at the edge.
        if (stickySymbol != null && selected.Contains(stickySymbol) && SymbolInteractive(stickySymbol))
        {
            var displacement = ShownDisplacement(stickySymbol);
            if (stickyOwnHandle != null)
            {
                foreach (var handle in HandlesOf(stickySymbol))
                {
                    if (handle.Id != stickyOwnHandle) continue;
                    // Ids are unique, so a miss on the matching handle ends the search.
                    if (handle.Hidden || !OwnHandleHit(stickySymbol, handle, displacement, rel, 0.023624998f)) break;
                    _activeGizmoSymbol = stickySymbol;
                    _activeOwnHandle = stickyOwnHandle;
                    return stickySymbol;
                }
            }
            else if (stickyRegionHandle != null)
            {
                foreach (var regionHandle in GetRegionHandles(stickySymbol))
                {
                    if (!string.Equals(regionHandle.Id, stickyRegionHandle, StringComparison.Ordinal)) continue;
                    if (HandleHitDist(regionHandle.Position.X - rel.X, regionHandle.Position.Y - rel.Y)
                        <= 0.015749998f * GizmoStickyScale)
                    {
                        _activeGizmoSymbol = stickySymbol;
                        _activeRegionHandle = stickyRegionHandle;
                        return stickySymbol;
                    }
                    break;
                }
            }
        }
        var order = SymbolsSnapshot();
        for (var i = order.Count - 1; i >= 0; i--)
            if (Touchable(order[i]) && HitEffect(order[i], rel, true).Item1 >= 0) return order[i];
        for (var pass = 0; pass < 3; pass++)
        {
            for (var i = order.Count - 1; i >= 0; i--)
            {
                var symbol = order[i];
                if (!Touchable(symbol)) continue;
                if (pass == 2)
                {
                    if (HitEffect(symbol, rel, false).Item1 >= 0) return symbol;
                    continue;
                }
                var hitsBody = HitsShown(symbol, rel);
                if (pass == 1)
                {
                    if (hitsBody && InteriorOnlyHit(symbol, rel)) return symbol;
                    continue;
                }
                var displacement = ShownDisplacement(symbol);
                foreach (var handle in HandlesOf(symbol))
                    if (!handle.Hidden && OwnHandleHit(symbol, handle, displacement, rel, 0.015749998f)) return symbol;
                if (hitsBody && !InteriorOnlyHit(symbol, rel)) return symbol;
            }
        }
        return null;
    }
}

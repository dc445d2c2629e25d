using System;
using System.Collections.Generic;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;
using Once.Drawing;
using Once.Drawing.Rendering;
using Once.Drawing.Symbols;
using Once.Drawing.Symbols.Compounds;
using Once.Drawing.Symbols.Freehand;
using Once.Drawing.Timeline;
using Once.Drawing.Undo;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;

namespace Once.VideoAnalyser.UI.Controls;

public partial class DrawingCanvasControl
{
    // ━━ Freehand (the one stroke family) ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
    // The DRAWN form end to end. No click-toggle, no vertex gestures,
    // no adjust arc: the stroke is what it is, simplified when it's
    // shown, as the user drew it when it's edited.

    private void FreehandRelease()
    {
        // The phase and style are read before they are reset, so the branches below act on the
        // stroke that just ended and the state is idle even if the commit throws.
        var phase = _freehandPhase;
        var style = _freehandStyle;
        _freehandPhase = FreehandPhase.Idle;
        _freehandStyle = null;
        if (phase == FreehandPhase.Drawing
            && _creationPreview is { } preview && style != null)
        {
            // Root a stroke at its centroid.
            if (preview is FreehandSymbol stroke)
                stroke.RootAtCentroid();
            CommitCreation(preview, DesignOf(style), _nativeFrameVideo);
        }
        else if (phase == FreehandPhase.Pressed)
        {
            NewLog.Info("CREATE freehand: click without a drag, nothing created");
        }
    }

    private void FreehandCancel(string reason)
    {
        // This returns early when nothing is in progress, so a cancel with no stroke never reaches
        // CancelCreation.
        if (_freehandPhase == FreehandPhase.Idle) return;
        _freehandPhase = FreehandPhase.Idle;
        _freehandStyle = null;
        CancelCreation(reason);
    }

    // ━━ Poly ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
    // An ordered chain of nodes with the toolbar's shape drawn through them.
    // The first press arms the first point, the second press creates the
    // shape with two nodes, and every later press adds one more node: on an
    // existing edge when one is under the pointer, else appended after the
    // newest node.
    //
    // Each placement is its own history entry (one step per node).

    /// <summary>
    /// The active Poly tool's name whose style a creation uses; null when
    /// the toolbar key isn't a Poly.
    /// </summary>
    private string PolyToolName =>
        Archetype == CreationArchetype.Poly && CurrentStyle() is PolyBase
            ? DVM?.SelectedDrawingToolCategory?.Name
            : null;

    private bool PolyToolActive => PolyToolName != null;

    private bool PolyCreationActive => _polyPhase != PolyPhase.Idle;

    /// <summary>The symbol the in-flight creation owns, looked up by index,
    /// type and first node in the live list (so an undo that pulled it drops
    /// the attachment automatically).</summary>
    private PolyBase PolyResolve()
    {
        // A negative index means nothing is attached yet, for example after PolyArmFirst, so the
        // list is not read.
        if (_polyIndex < 0) return null;
        lock (_newPipelineLock)
        {
            if (_polyIndex >= _newPipelineSymbols.Count) return null;
            var p = _newPipelineSymbols[_polyIndex] as PolyBase;
            // Three checks tie the cached index to the same creation: a symbol of the remembered
            // type, still with at least two nodes, whose first node lies within 0.02 of the
            // remembered one on each axis. If an undo removed the symbol and something else now
            // sits at that index, this returns null and the attachment is lost.
            if (p == null || p.GetType() != _polyType || p.Nodes.Count < 2) return null;
            var first = p.Nodes[0].Center;
            if (Math.Abs(first.X - _polyFirstNode.X) > 0.02f
                || Math.Abs(first.Y - _polyFirstNode.Y) > 0.02f) return null;
            return p;
        }
    }

    /// <summary>The shape currently being grown, or null when there isn't one
    /// (either because the creation finished, or because it was undone and
    /// the symbol went away).</summary>
    private PolyBase PolyAttached =>
        _polyPhase == PolyPhase.Attached ? PolyResolve() : null;

    /// <summary>
    /// A tracked subject under a canvas point: the root at the subject's
    /// feet and a node size from the subject's height. Both null while no
    /// detections are ready.
    /// </summary>
    private (SKPoint? root, float? subjectSize) PolySnap(SKPoint rel)
    {
        if (!DetectionsReady(out var boxes, out var w, out var h))
            return (null, null);
        var (root, tall) = PolySnapOn(boxes, rel, w, h, NewCanvasAspect);
        return (root, tall);
    }

    /// <summary>
    /// The pure core of the tracker-snapping rule, over a plain box list.
    /// Under the pointer: the root at the bottom centre of the subject's box
    /// and the size from its height. Not under it: no root, and the size
    /// from the neighbours' height.
    /// </summary>
    internal static (SKPoint? root, float tall) PolySnapOn(
        IReadOnlyList<(int L, int T, int W, int H)> boxes, SKPoint rel,
        float frameWidth, float frameHeight, float canvasAspect)
    {
        if (PlayerBoxUnder(boxes, rel, frameWidth, frameHeight) is { } box)
            return (
                new SKPoint(box.MidX, box.Bottom),
                TrackedDiscSymbol.RadiusFromSubjectHeight(box.Height, canvasAspect));
        // When no box is under the pointer, the pointer is converted to frame pixels to find
        // neighbouring boxes. Their pixel height is then turned back into a fraction of the frame.
        // For example, an 80 px height in a 1080 px frame gives about 0.074.
        var neighbours = BesideNeighbours(boxes, rel.X * frameWidth, rel.Y * frameHeight);
        return (null, TrackedDiscSymbol.RadiusFromSubjectHeight(
                    neighbours.Height / frameHeight, canvasAspect));
    }

    /// <summary>Distance between two spots in shape-local fractions.</summary>
    private float PolyIsoDistance(SKPoint a, SKPoint b) =>
        HandleHitDist(a.X - b.X, a.Y - b.Y);

    /// <summary>
    /// A new shape built from the TOOLBAR recipe, with its two first nodes
    /// and their sizes, stamped with the camera. Null when the toolbar's
    /// symbol isn't a Poly.
    /// </summary>
    private PolyBase CreatePolyFromToolbar(SKPoint first, SKPoint second,
        float? firstSize, float? secondSize)
    {
        var poly = CreateFromToolbar() as PolyBase;
        if (poly == null) return null;
        poly.SetNodes(new[]
        {
            new PolyNode { Center = first },
            new PolyNode { Center = second },
        });
        // Each node carries its own subject's size, so one Poly spanning two
        // subjects gives each its own size.
        if (poly is NodedPolyBase recipeBased)
        {
            var templateSize = recipeBased.NodeTemplate
                is TrackedDiscSymbol body ? body.Radius : 0.04f;
            recipeBased.SetBodies(new[]
            {
                new NodeBodyState
                {
                    // Sizes are floored at 0.005. A missing snap size falls back to the template
                    // disc's radius, or to 0.04 when the template is not a TrackedDiscSymbol.
                    Size = Math.Max(0.005f, firstSize ?? templateSize)
                },
                new NodeBodyState
                {
                    Size = Math.Max(0.005f, secondSize ?? templateSize)
                },
            });
        }
        StampCamera(poly);
        return poly;
    }

    /// <summary>
    /// One placement (the first point, the second point, or any later one).
    /// </summary>
    private void PolyCreationPress(SKPoint rel)
    {
        // A new placement supersedes any arc adjustment in flight.
        EndGesturesOffFrame();

        switch (_polyPhase)
        {
            case PolyPhase.Idle:
            {
                var (root, subjectSize) = PolyLanding(rel, default);
                var first = root?.Root ?? rel;
                // A pending history run is flushed first, so the "point" entry pushed below stands
                // as its own step.
                _undo.FlushPendingRun();
                // The pair is framed from this moment -- the Poly is created
                // when the second point lands -- so the sizes travel with the
                // placement rather than being looked up again afterwards.
                PolyArmFirst(first, subjectSize);
                NewLog.Info(
                    $"CREATE Poly first=({first.X:0.###},{first.Y:0.###}) "
                    + $"detected={subjectSize.HasValue} category={PolyToolName}");
                // This value is captured but nothing below uses it.
                var category = PolyToolName;
                // Redo re-arms the same first point and size, and undo ends the creation. "first
                // point undone" is the reason that keeps PolyCreationFinish from popping this
                // entry a second time.
                _undo.PushAction(new UndoableAction(() => PolyArmFirst(first, subjectSize),
                    () => PolyCreationFinish("first point undone"), "point"));
                NewLog.Info("UNDO push 'point'");
                break;
            }

            case PolyPhase.PendingFirst:
            {
                // The second point completes the pair: the Poly exists from
                // this moment (the chosen shape through two points), so it
                // is committed and the press after this one extends it.
                var (root, size) = PolyLanding(rel, default, DrawingSymbol.AsPoint(_polyFirstRel));
                var second = root?.Root ?? rel;
                // A second point closer than 0.015 to the first is refused. The phase stays
                // PendingFirst, so the next press can try again.
                if (PolyIsoDistance(second, _polyFirstRel) < 0.015f)
                {
                    NewLog.Info("CREATE Poly second point refused "
                        + "(too close to the first)");
                    break;
                }
                var poly = CreatePolyFromToolbar(_polyFirstRel, second,
                    _polyFirstSize, size);
                if (poly == null) { PolyCreationFinish("no recipe for the toolbar key"); break; }
                // OwnScope is set so the history entry that CommitCreation pushes becomes this
                // step. The finally block always clears it, even when the commit throws.
                _undo.OwnScope = true;      // the advance below lands in OUR step
                bool committed;
                // NaN is passed as the frame time here, whereas the freehand commit passes
                // _nativeFrameVideo.
                try { committed = CommitCreation(poly, DesignOf(poly), double.NaN); }
                finally { _undo.OwnScope = false; }
                if (!committed) { PolyCreationFinish("creation refused"); break; }
                // The index is read under the same lock PolyResolve uses. PolyResolve later checks
                // that this slot still holds the same poly.
                lock (_newPipelineLock)
                    _polyIndex = _newPipelineSymbols.IndexOf(poly);
                _polyType = poly.GetType();
                _polyFirstNode = poly.Nodes[0].Center;
                _polyPhase = PolyPhase.Attached;
                _barPart = (poly, 1);
                NewLog.Info($"CREATE Poly {poly.GetType().Name} created nodes=2 "
                    + $"index={_polyIndex}");
                break;
            }

            case PolyPhase.Attached:
            {
                var poly = PolyAttached;
                if (poly == null) { PolyRearmPending("attachment lost"); break; }

                // The press is in screen space and the nodes are in shape-local space. For
                // example, a press at (0.50,0.40) with a shown displacement of (0.10,0.00) tests
                // and places at (0.40,0.40).
                var delta = ShownDisplacement(poly);
                var local = new SKPoint(rel.X - delta.X, rel.Y - delta.Y);

                // The node edit and its single "node" history entry both fall inside one scope. A
                // refused placement breaks out before Push, so it leaves no step behind.
                _undo.OwnScope = true;      // the advance below lands in OUR step
                bool inserted;
                string logWhat;
                int nodeIndex;
                try
                {
                    // The state is captured before the edit so that undoing the "node" step
                    // restores the poly as it was before this node.
                    var before = _undo.Capture();
                    // The edge tolerance is 0.015749998 multiplied by the canvas aspect. The hover
                    // code and the double-click code use the same expression, so the edge shown on
                    // hover is the edge a press will hit.
                    if (poly.EdgeAt(local, 0.015749998f * NewCanvasAspect) is { } hit)
                    {
                        inserted = poly.InsertNode(hit.Item1, hit.Item3);
                        // An insert on edge i puts the new node at index i+1. That index is
                        // recorded in _barPart, so size controls act on the new node.
                        nodeIndex = hit.Item1 + 1;
                        logWhat = $"insert edge={hit.Item1} "
                                  + $"at=({hit.Item3.X:0.###},{hit.Item3.Y:0.###})";
                    }
                    else
                    {
                        // Appended on the tracked subject's feet when one is
                        // under the pointer (in shape-local space), else where
                        // the press landed; the new node takes that size.
                        var (snap, tall) = PolyLanding(rel, delta);
                        var at = snap != null
                            ? new SKPoint(snap.Root.X - delta.X, snap.Root.Y - delta.Y)
                            : local;
                        inserted = poly.AppendNode(at);
                        nodeIndex = poly.Nodes.Count - 1;
                        // The snapped size is applied only when the append succeeded, so a refused
                        // append never resizes the last node that already exists.
                        if (inserted && tall is { } appendedSize
                            && poly is NodedPolyBase noded)
                            noded.SetNodeSize(poly.Nodes.Count - 1, appendedSize);
                        logWhat = $"append at=({at.X:0.###},{at.Y:0.###})";
                    }
                    if (!inserted)
                    {
                        NewLog.Info($"NODE refused ({logWhat}: min distance {0.015f})");
                        break;
                    }
                    _undo.Push("node", before, false);
                }
                finally { _undo.OwnScope = false; }

                poly.Invalidate();
                _barPart = (poly, nodeIndex);
                NewLog.Info($"NODE {logWhat} count={poly.Nodes.Count}");
                InvalidateVisual();
                break;
            }
        }
    }

    /// <summary>
    /// Back to pending-first when the attached symbol is gone.
    /// </summary>
    private void PolyRearmPending(string reason)
    {
        _polyPhase = PolyPhase.PendingFirst;
        NewLog.Info("CREATE Poly " + reason + " -> pending first point re-armed");
        InvalidateVisual();
    }

    /// <summary>
    /// Arm the FIRST point of a Poly's life -- from the user's press or from
    /// a history redo.
    /// </summary>
    private void PolyArmFirst(SKPoint first, float? size)
    {
        _polyFirstRel = first;
        _polyFirstSize = size;
        _polyFrameVideo = PlayheadNow.Video;
        _polyIndex = -1;
        _polyPhase = PolyPhase.PendingFirst;
        InvalidateVisual();
    }

    /// <summary>
    /// Find the committed Poly whose FIRST node sits under the remembered
    /// first point. Null when none lives there.
    /// </summary>
    private PolyBase PolyFindByFirstPoint(out int index)
    {
        lock (_newPipelineLock)
            for (int i = _newPipelineSymbols.Count - 1; i >= 0; --i)
                if (_newPipelineSymbols[i] is PolyBase p && p.Nodes.Count >= 2)
                {
                    var first = p.Nodes[0].Center;
                    if (Math.Abs(first.X - _polyFirstRel.X) <= 0.02f
                        && Math.Abs(first.Y - _polyFirstRel.Y) <= 0.02f)
                    {
                        index = i;
                        return p;
                    }
                }
        index = -1;
        return null;
    }

    private void PolyCreationFinish(string reason)
    {
        if (_polyPhase == PolyPhase.Idle) return;
        NewLog.Info("CREATE Poly finished (" + reason + ")");
        // Drawn with a toolbar key: the finished symbol becomes that key's
        // style. A style change is not a gesture and takes nothing.
        if (reason != "style changed" && PolyResolve() is { } region
            && _currentCategory is { } key && key.Current is { } current
            && current.GetType() == region.GetType())
        {
            // The flag is set only around the load and the notification. The finally block clears
            // it even if either one throws.
            _compoundHandsStyle = true;
            try
            {
                key.Load(new SymbolTemplate(key.Name, region, true));
                DVM?.DrawnToolStyleTaken(key);
            }
            finally { _compoundHandsStyle = false; }
            NewLog.Info(
                $"STYLE {key.Name} takes the finished {region.GetType().Name}");
        }
        // An unfinished pending pair leaves no step.
        if (_polyPhase == PolyPhase.PendingFirst
            && reason != "first point undone"
            && _undo.TryPopLast("point"))
            NewLog.Info("UNDO drop 'point' (pending dot abandoned)");
        // Every piece of creation state is reset together, so a later press starts from Idle with
        // no stale index, hover edge or frame time.
        _polyPhase = PolyPhase.Idle;
        _polyIndex = -1;
        _polyHoverEdge = null;
        _polyPressPending = false;
        _polyFrameVideo = double.NaN;
        ShowPlacement(null);
        InvalidateVisual();
    }

    /// <summary>
    /// After a history restore, re-tether the attachment to whatever is at
    /// its remembered index now (redo writes the same instance back; an undo
    /// pulled it). A pending first point re-attaches to the Poly that starts
    /// there, or the creation finishes.
    /// </summary>
    private void PolyReattachAfterRestore()
    {
        // A redo returns the same instance to its index, so PolyResolve finds it again. The first
        // node is refreshed in case the restore moved it.
        if (_polyPhase == PolyPhase.Attached)
        {
            var attached = PolyResolve();
            if (attached != null) { _polyFirstNode = attached.Nodes[0].Center; return; }
            PolyRearmPending("creation undone");
            return;
        }
        if (_polyPhase == PolyPhase.PendingFirst)
        {
            var pending = PolyResolve();
            if (pending == null)
            {
                // After a redo of the pair step, the pending point looks for the newest committed
                // Poly that starts within 0.02 of the remembered point, and attaches to it.
                var pair = PolyFindByFirstPoint(out var i);
                if (pair != null)
                {
                    _polyIndex = i;
                    _polyType = pair.GetType();
                    _polyFirstNode = pair.Nodes[0].Center;
                    pending = pair;
                }
            }
            if (pending != null)
            {
                _polyPhase = PolyPhase.Attached;
                // The poly is selected, and the sidebar refreshed, only when it is not already
                // first, which avoids a redundant update.
                if (!ReferenceEquals(FirstSelected, pending))
                {
                    Select(pending);
                    _sidebar.Update();
                }
                NewLog.Info("CREATE Poly redo -> re-attached");
                return;
            }
            PolyCreationFinish("history moved past the pending point");
        }
    }

    private void UpdatePolyHover(SKPoint rel)
    {
        _polyHoverEdge = null;
        if (_polyPhase == PolyPhase.Idle || _lastNewCtx == null) return;
        if (_polyPhase == PolyPhase.PendingFirst)
        {
            // The placement keeps away from the remembered first point.
            if (PlacementDue())
                RefreshPlacement(rel, DrawingSymbol.AsPoint(_polyFirstRel));
            return;
        }
        var poly = PolyAttached;
        if (poly == null) return;
        var delta = ShownDisplacement(poly);
        var local = new SKPoint(rel.X - delta.X, rel.Y - delta.Y);
        if (poly.EdgeAt(local, 0.015749998f * NewCanvasAspect) is { } hit)
        {
            // An edge under the pointer is where the NEXT node would be
            // created, so the tracker's placement indicator cedes to it.
            _polyHoverEdge = (hit.Item1,
                new SKPoint(hit.Item3.X + delta.X, hit.Item3.Y + delta.Y));
            ShowPlacement(null);
        }
        else
        {
            if (!PlacementDue()) return;
            // No placement over a handle of the selected Poly itself.
            var guarded = Array.IndexOf(_selection, poly) >= 0
                          && OwnHandleAt(poly, rel, delta) != null;
            ShowPlacement(guarded ? null : PolyPlace(rel, delta));
        }
    }

    /// <summary>
    /// The guide lines from the placed points to the pointer, and a dot on
    /// the hovered edge where the next node would be inserted.
    /// </summary>
    private void DrawPolyCreationChrome(SKCanvas canvas, int width, int height,
        PlacementSnap placement)
    {
        if (_polyPhase == PolyPhase.Idle) return;
        // The guides follow the snapped placement point when there is one, and otherwise the last
        // pointer position. With neither, nothing is drawn.
        if ((placement?.At ?? LastPointerCanvasPosition) is not { } pointer) return;
        using var guide = new SKPaint
        {
            Color = new SKColor(255, 255, 255, 153), Style = SKPaintStyle.Stroke,
            StrokeWidth = GizmoStickyScale, IsAntialias = true, PathEffect = GizmoDashEffect,
        };
        using var endGuide = new SKPaint
        {
            // The second segment reads as speculative until it's committed.
            Color = new SKColor(255, 255, 255, 68), Style = SKPaintStyle.Stroke,
            StrokeWidth = 1, IsAntialias = true, PathEffect = GizmoDashEffect,
        };
        using var edgeFill = new SKPaint
        {
            Color = new SKColor(0x4F, 0xC3, 0xF7), Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };
        var dotRadius = GizmoDotRel * height;
        if (_polyPhase == PolyPhase.PendingFirst)
        {
            var first = new SKPoint(_polyFirstRel.X * width, _polyFirstRel.Y * height);
            canvas.DrawLine(first, new SKPoint(pointer.X * width, pointer.Y * height), guide);
            DrawDot(canvas, first, dotRadius);
            return;
        }
        if (PolyAttached is not { } poly) return;

        // Displacement-invariant: everything in shape-local space, pointer
        // included.
        var delta = ShownDisplacement(poly);
        var nodes = poly.GetEdgePoints();
        if (nodes.Count == 0) return;
        // Nodes are stored in shape-local space, so the shown displacement is added back before
        // scaling to pixels.
        var lastShown = new SKPoint((nodes[^1].X + delta.X) * width, (nodes[^1].Y + delta.Y) * height);
        var pointerShown = new SKPoint(pointer.X * width, pointer.Y * height);
        canvas.DrawLine(lastShown, pointerShown, guide);
        // An area is a closed region, so the ending segment runs from the
        // pointer all the way back to the FIRST node.
        if (poly is AreaSymbol)
            canvas.DrawLine(pointerShown, new SKPoint((nodes[0].X + delta.X) * width,
                (nodes[0].Y + delta.Y) * height), endGuide);
        // The hovered edge shows where the next node would be inserted.
        if (_polyHoverEdge is { } hover)
            canvas.DrawCircle(hover.Item2.X * width, hover.Item2.Y * height, dotRadius * 0.8f, edgeFill);
    }

    /// <summary>
    /// A double-press on an edge of a Poly (the one under the press, or the
    /// selected one) inserts a node there. A press on an existing node or
    /// away from every edge does nothing.
    /// </summary>
    /// <returns>True when the press was consumed.</returns>
    private bool TryInsertNodeByDoubleClick(SKPoint rel)
    {
        if (!CanEdit) return false;
        // The Poly under the press, or else the selected one.
        var poly = TopmostSymbolAt(rel, false) as PolyBase
                   ?? FirstSelected as PolyBase;
        if (poly == null || !SymbolInteractive(poly)) return false;

        var delta = ShownDisplacement(poly);
        var local = new SKPoint(rel.X - delta.X, rel.Y - delta.Y);
        // Double-clicking ON an existing node deletes nothing here.
        if (poly.NodeAt(local) != null) return false;
        if (poly.EdgeAt(local, 0.015749998f * NewCanvasAspect) is not { } hit)
            return false;

        // The state is captured before the insert, but a history entry is pushed only when
        // InsertNode accepts it. A refused insert still returns true, so the press goes no
        // further.
        var before = _undo.Capture();
        if (!poly.InsertNode(hit.Item1, hit.Item3))
        {
            NewLog.Info("INSERT node refused (min distance)");
            return true;                    // consumed anyway; no event may forward
        }
        Select(poly);
        _barPart = (poly, hit.Item1 + 1);   // the new node is what the size affects
        _undo.Push("insert node", before, false);
        NewLog.Info($"INSERT node edge={hit.Item1} at=({hit.Item3.X:0.###},{hit.Item3.Y:0.###}) "
                    + $"count={poly.Nodes.Count}");
        _sidebar.Update();
        InvalidateVisual();
        return true;
    }

    /// <summary>The selection, topmost (newest) first.</summary>
    private List<DrawingSymbol> SelectedTopFirst()
    {
        var selection = _selection;
        // Zero or one selected symbol needs no ordering. For more, the live list is walked from
        // the end, so the newest comes first, and any selected symbol that is no longer live is
        // dropped.
        if (selection.Length <= 1) return new List<DrawingSymbol>(selection);
        var live = SymbolsSnapshot();
        var ordered = new List<DrawingSymbol>(selection.Length);
        for (int i = live.Count - 1; i >= 0; --i)
            if (Array.IndexOf(selection, live[i]) >= 0) ordered.Add(live[i]);
        return ordered;
    }

    // ━━ Interaction gate ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

    /// <summary>
    /// Can the pointer engage this symbol AT THIS FRAME: editable AND
    /// rendered here (ghosting off -> only what's on screen). Cheap; the
    /// pick loops call it per candidate.
    /// </summary>
    internal bool SymbolInteractive(DrawingSymbol symbol) =>
        SymbolInteractive(symbol, SettledPause(_playhead), FoldedAwayPause(_playhead));

    /// <summary>
    /// The snapshot-accepting core: the hit loops carry their own frame's
    /// pause state. Editability always reads LIVE: it is not a visual state.
    /// </summary>
    private bool SymbolInteractive(DrawingSymbol symbol,
        PauseInterval settled, Guid gone)
    {
        // Editability is checked first and always against the live state. Only the visibility test
        // below uses the caller's pause snapshot.
        if (!Gate.Editable(symbol)) return false;          // editability, live
        // Before any frame has rendered, every editable symbol counts as interactive.
        if (_lastNewCtx == null) return true;              // no frame yet: pre-gate rule
        if (Shown(symbol, _lastNewCtx, settled, gone)) return true;    // hit what's ON SCREEN
        // The one exception to showing only on-screen: ghosts switched on,
        // and only while no pause is settled or folded away.
        return _showGhosts && settled == null && gone == Guid.Empty
               && GhostEligible(symbol);
    }

    /// <summary>
    /// The frame's verdict for a symbol given a pause's suppression state.
    /// A symbol hosted by the folded-away pause is not shown; everything
    /// else keeps its own visibility rule.
    /// </summary>
    private bool Shown(DrawingSymbol symbol, RenderContext ctx,
        PauseInterval settled, Guid gone)
    {
        // A symbol hosted by the folded-away pause is hidden before its own visibility rule is
        // consulted.
        if (gone != Guid.Empty && Pauses.HostOf(symbol) is { } host && host.Id == gone)
            return false;

        return symbol.IsVisible(ShownContext(symbol, ctx, settled));
    }

    /// <summary>
    /// The context a symbol is TESTED AND FILTERED in this frame: symbols of
    /// the settled pause get a ghost context. Everything else gets the
    /// frame's context untouched.
    /// </summary>
    private RenderContext ShownContext(DrawingSymbol symbol)
        => ShownContext(symbol, _lastNewCtx, SettledPause(_playhead));

    private RenderContext ShownContext(DrawingSymbol symbol,
        RenderContext frame, PauseInterval settled)
    {
        if (frame == null || !DrawnSettled(symbol, settled)) return frame;
        return GhostContext(frame.Canvas, frame, symbol, true);
    }

    /// <summary>Is this symbol the one the frame's pause is settled on.</summary>
    private bool DrawnSettled(DrawingSymbol symbol, PauseInterval settled) =>
        settled != null && !ReferenceEquals(symbol, _creationPreview)
        && Pauses.HostOf(symbol)?.Id == settled.Id;

    /// <summary>Hit-test against the symbol as it is shown this frame.</summary>
    private bool HitsShown(DrawingSymbol symbol, SKPoint rel)
    {
        var ctx = ShownContext(symbol);
        // With no frame context yet, the test falls back to the symbol's plain geometric hit test.
        if (ctx == null) return symbol.ContainsPoint(rel);
        return symbol.HitTest(ctx, rel);
    }

    /// <summary>The symbol's displacement as it is shown this frame.</summary>
    private SKPoint ShownDisplacement(DrawingSymbol symbol)
    {
        var ctx = ShownContext(symbol);
        if (ctx == null) return default;
        return symbol.GetRenderDisplacement(ctx);
    }

    /// <summary>Does the symbol belong to the armed tool's category (any
    /// symbol when no tool is armed).</summary>
    internal static bool UnderTool(string armedCategory, DrawingSymbol symbol) =>
        armedCategory == null || SidebarBuilder.CategoryOf(symbol) == armedCategory;

    /// <summary>Interactive, and either selected or under the armed tool.</summary>
    private bool Touchable(DrawingSymbol symbol)
    {
        if (!SymbolInteractive(symbol)) return false;
        if (Array.IndexOf(_selection, symbol) >= 0) return true;
        // A symbol outside the selection is touchable only when it is in the armed tool's
        // category. With no new-pipeline tool active, the category is null and any interactive
        // symbol is accepted.
        return UnderTool(NewPipelineToolActive ? _currentCategory?.Name : null, symbol);
    }

    /// <summary>
    /// Is the ghost exception allowed for this symbol: hosted by the pause
    /// under the playhead.
    /// </summary>
    private bool GhostEligible(DrawingSymbol symbol)
    {
        var pause = Pauses.At(_playhead.At.Video);
        return pause != null && Pauses.HostOf(symbol)?.Id == pause.Id;
    }

    /// <summary>
    /// The pause whose hosted symbols cast their last-known state on the
    /// timeline, or null: paused AND settled.
    /// </summary>
    internal PauseInterval SettledPause(Playhead playhead)
        => SettledPause(playhead, TimelineFlow,
                        System.Threading.Volatile.Read(ref _realTimePreview));

    private PauseInterval SettledPause(Playhead playhead,
        TimelineFlowState flow, bool realTime)
        => flow.HiddenStripFlow(realTime) && !playhead.Playing
           && playhead.InPauseTime(Pauses)
            ? Pauses.At(playhead.At.Video)
            : null;

    /// <summary>
    /// The id of the pause folded away right now, or Guid.Empty.
    /// </summary>
    internal Guid FoldedAwayPause(Playhead playhead)
        => FoldedAwayPause(playhead, PauseFoldNow);

    private Guid FoldedAwayPause(Playhead playhead, PauseController.PauseFold fold)
        => PauseController.FoldedAway(fold, playhead, Pauses);

    /// <summary>
    /// The timeline's draw body, with the edge preview at the context's
    /// ambient time. Returns the count of drawings recorded.
    /// </summary>
    internal int DrawDrawings(RenderContext ctx, List<DrawingSymbol> renderList,
        PauseInterval settled, Guid gone, DrawingSymbol creating)
        => DrawDrawings(ctx, renderList, settled, gone, creating,
                        EdgePreviewAt(ctx.AmbientTime));
}

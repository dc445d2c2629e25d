using Once.Drawing;
using Once.Drawing.Alignment;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Serialization;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Avalonia;
using Avalonia.Controls;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Once.VideoAnalyser.UI.Controls;

public partial class DrawingCanvasControl : UserControl
{
    // =====================================================================
    // Symbol bar
    // =====================================================================

    private StackPanel BuildSymbolBar()
    {
        // backward/forward to the endpoints, tracking/overlay on the symbol's own terms
        _barBack = new SymbolBarButtonControl("VideoPlayer_ToolTip_PreviousFrame",
            StringToIImageResolver.GetIconDrawingPath("SkipBackIcon"),
            () => StepSelection(-1)) { ZIndex = 50 };
        _barForward = new SymbolBarButtonControl("VideoPlayer_ToolTip_NextFrame",
            StringToIImageResolver.GetIconDrawingPath("SkipForwardIcon"),
            () => StepSelection(1)) { ZIndex = 50 };
        _barTrack = new SymbolBarButtonControl("SymbolTrackingEditElement_BtnTrackFromHere",
            StringToIImageResolver.GetIconDrawingPath("TrackingIcon"), () => RunBarLine("track"));
        _barOverlay = new SymbolBarButtonControl("Toolbar_ToolStaticTracking_Tooltip",
            StringToIImageResolver.GetIconDrawingPath("OverlayIcon"), () => RunBarLine("overlay"));
        _barMore = new SymbolBarButtonControl("ProjectExplorer_ColumnTitle_MoreOptionsTitle",
            SymbolBarDots, OpenSymbolBarMenu);

        var bar = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            ZIndex = 50
        };
        // check | track | overlay | delete | more
        bar.Children.Add(new SymbolBarButtonControl("ExportOptionsDialog_Button_Confirm",
            SymbolBarCheck, () => SymbolBarDone()));
        bar.Children.Add(_barTrack);
        bar.Children.Add(_barOverlay);
        bar.Children.Add(new SymbolBarButtonControl("RecentElement_Delete",
            StringToIImageResolver.GetIconDrawingPath("DeleteDrawingIcon"), () => SymbolBarDelete()));
        bar.Children.Add(_barMore);
        return bar;
    }

    private TimelineTime? StepTarget(DrawingSymbol symbol, int direction)
    {
        // Falls back to the raw window when the window can't be resolved against the frame length.
        var extent = symbol.ResolvedWindow(Pauses.FrameSeconds) ?? symbol.Window;
        return SymbolBar.StepTarget(extent, _pauses.ActionBounds(), PlayheadNow, direction, Pauses.AtTolerance);
    }

    internal bool StepSelection(int direction)
    {
        var ctx = _lastNewCtx;
        if (ctx == null || _isCleanedUp || !IsInEditMode || !CanEdit || NativeCreationActive || _trackingInProgress)
            return false;
        // stepping only counts symbols that carry data and are displayed
        var settled = SettledPause(_playhead);
        var hostPause = FoldedAwayPause(_playhead);
        bool gotOne = false;
        TimelineTime? earliest = null;
        foreach (var s in _selection)
        {
            var extent = s.DataExtent(Pauses.FrameSeconds);
            // Symbols without data, or not shown at this playhead, neither count toward the result
            // nor give a target.
            if (extent == null || !Shown(s, ctx, settled, hostPause))
                continue;
            gotOne = true;
            var t = StepTarget(s, direction);
            // Keeps the target furthest along the stepping direction: forward targets at 3.0s and
            // 5.0s leave 5.0s, and backward ones leave 3.0s. A null target never replaces one
            // already found.
            if (t is { } target && (earliest == null || direction * (target.Video - earliest.Value.Video) > 0))
                earliest = target;
        }
        if (!gotOne)
            return false;
        if (earliest is { } step)
        {
            NewLog.Info($"BAR step {(direction < 0 ? "back" : "forward")} -> {step.Video:F2}s");
            PlayheadSeek(step, false);
        }
        // Returns true once any shown symbol with data was counted, even when none of them gave a
        // target and the playhead stays put.
        return true;
    }

    /// <summary>The check: ends the selected actions at the playhead where they are on the video,
    /// goes back to the Selection tool and deselects, so the bar goes.</summary>
    private void SymbolBarDone()
    {
        var members = _selection;
        if (members.Length == 0)
            return;
        NewLog.Info($"BAR done {members[0].GetType().Name}{(members.Length > 1 ? $" x{members.Length}" : "")}");
        // Finishing the polyline comes before the undo capture, so undoing the action ends doesn't
        // also undo the finished shape.
        if (PolyCreationActive)
        {
            // check with the tool still placed -> settle the shape, same as finishing it
            PolyCreationFinish("done");
        }
        var before = _undo.Capture();
        bool moved = false;
        foreach (var s in members)
            if (SymbolBar.OfferFor(s, Pauses, false, false, false).OnVideo && _pauses.EndAt(s, PlayheadNow))
                moved = true;
        // An undo step is pushed only when at least one symbol actually changed.
        if (moved)
            _undo.Push("action end", before);
        SetToolbarTool("Selection"); // back to the Selection tool
        Select(null);
        foreach (var tray in SymbolsTimelineViews())
            tray.DeselectAll();
        ClearHover();
        _sidebar.Update();
        InvalidateVisual();
    }

    /// <summary>Runs a menu line straight from the bar button.</summary>
    private void RunBarLine(string key)
    {
        var members = _selection;
        if (members.Length == 0)
            return;
        NLog.Logger nLog = NewLog;
        nLog.Info($"BAR {key} {members[0].GetType().Name}{(members.Length > 1 ? $" x{members.Length}" : "")}");
        TrackingLine(key, members).Action.Run();
    }

    private void SymbolBarDelete()
    {
        var members = _selection;
        if (members.Length == 0)
            return;
        NewLog.Info($"BAR delete {members[0].GetType().Name}{(members.Length > 1 ? $" x{members.Length}" : "")}");
        if (PolyCreationActive)
        {
            // end the shape being placed first
            PolyCreationFinish("delete");
        }
        _openSymbolMenu?.Close(); // a stale menu would keep offering the deleted symbols
        DeleteSymbolsFromTimeline(members.ToList());
        ClearHover();
    }

    /// <summary>One line of the symbol menu; the bar buttons call the same Run closures.</summary>
    private SymbolMenuEntry TrackingLine(string key, DrawingSymbol[] members) => key switch
    {
        "track" => new SymbolMenuEntry(
            new ActionEditProperty(key, "Track",
                () => TrackSymbolsAsync(members))
            { LabelKey = "SymbolTrackingEditElement_BtnTrackFromHere" },
            "TrackingIcon", isSwitch: true, switchOn: true),

        "fieldMapping" => new SymbolMenuEntry(
            new ActionEditProperty(key, "Field mapping",
                () => { if (DVM != null) DVM.IsFieldMappingActive = true; })
            { LabelKey = "Toolbar_FieldMapping_Tooltip" },
            "FieldmappingIcon", isSwitch: true, switchOn: true),

        "terrain" => new SymbolMenuEntry(
            new ActionEditProperty(key, "Field tracking",
                () => TrackTerrainSymbolsAsync(members))
            { LabelKey = "DrawSidebar_FieldTracking" },
            "FieldmappingIcon", isSwitch: true, switchOn: true),

        "overlay" => new SymbolMenuEntry(new ActionEditProperty(key, "Overlay",
            () => PlaceSymbols(members, onVideo: true)) { LabelKey = "Toolbar_ToolStaticTracking_Tooltip" }, "OverlayIcon", isSwitch: true, switchOn: true),

        "static" => new SymbolMenuEntry(new ActionEditProperty(key, "Static",
            () => PlaceSymbols(members, onVideo: false)) { LabelKey = "DrawSidebar_Static" }, "OverlayIcon", isSwitch: true, switchOn: true),

        _ => throw new ArgumentOutOfRangeException(nameof(key), key, "not a menu key")
    };

    private void OpenSymbolBarMenu()
    {
        var members = _selection;
        if (members.Length == 0)
            return;
        var entries = new List<SymbolMenuEntry>();
        // Here the real capability gates decide which lines the menu offers, unlike the bar
        // buttons, which run their line directly.
        foreach (var key in SymbolBar.MenuKeys(SymbolBar.OfferFor(members, Pauses, Gate.CanTrack, Gate.CanTrackTerrain, Gate.CanOverlay)))
        {
            entries.Add(TrackingLine(key, members));
        }
        _openSymbolMenu?.Close();
        var menu = SymbolMenu.Build(entries, entry =>
        {
            // The menu acts only while the selection is still the same array instance it was built
            // for. Any reselection in the meantime turns its lines into no-ops instead of running
            // them on other symbols.
            if (!ReferenceEquals(_selection, members))
                return;
            NewLog.Info($"BAR menu {entry.Action.Key}");
            entry.Action.Run();
        });
        // Clears the field only if it still holds this menu, so a late Closed from an older menu
        // can't drop the reference to a newer one.
        menu.Closed += (_, _) => { if (ReferenceEquals(_openSymbolMenu, menu)) _openSymbolMenu = null; };
        _openSymbolMenu = menu;
        menu.Open(this);
    }

    /// <summary>Overlay/static line: the pause membership of the selection, undoable as one change.</summary>
    private void PlaceSymbols(DrawingSymbol[] members, bool onVideo)
    {
        // One capture before the loop makes the whole selection a single undo step.
        var before = _undo.Capture();
        foreach (var s in members)
        {
            if (onVideo)
                _pauses.PutOnVideo(s, NewNowTime());
            else
            {
                // static: hold the symbol at the current time, then fold it into its pause
                s.HoldAt(NewNowTime(), Pauses);
                _pauses.HostInPause(s, forceStatic: true);
            }
        }
        _undo.Push("behavior", before);
        _sidebar.Update();
        InvalidateVisual();
    }
    // =====================================================================
    // Creation pipeline: symbols created from the selected toolbar style
    // =====================================================================

    /// <summary>The active creation's pipeline; a polyline style always takes the poly pipeline.</summary>
    private CreationArchetype Archetype
        => CurrentStyle() is Once.Drawing.Symbols.Compounds.PolyBase
            ? CreationArchetype.Poly : _creationArchetype;
    private bool NewPipelineToolActive => Archetype != CreationArchetype.None;

    private DrawingSymbol CurrentStyle()
        => DVM?.SelectedDrawingToolCategory?.Current; // the selected category's style = the tool's style

    /// <summary>The creation the toolbar prototype yields - a clone of the style.</summary>
    private DrawingSymbol CreateFromToolbar()
    {
        var style = CurrentStyle();
        return style == null ? null : SymbolTemplate.Instantiate(style);
    }

    /// <summary>The design a symbol is of, as stored in a project: its registry key, its type
    /// name when it has none.</summary>
    private static string DesignOf(DrawingSymbol symbol)
        => symbol is null || !DrawingSymbolRegistry.Default.TryGetTypeKey(symbol.GetType(), out var key) || key is null ? symbol?.GetType().Name ?? "none" : key;

    /// <summary>
    /// The detecting tool is on only for a detecting category while in edit mode. It is refreshed
    /// right before each commit so the snap reads the current state.
    /// </summary>
    private void RefreshDetectingTool() => _detectingTool = _categoryDetects && DVM?.IsInEditMode == true;

    /// <summary>Creation-time detection snap: a symbol placed inside a detected box takes that
    /// box's size and sits at its anchor within it; outside any box it is sized by the nearby
    /// boxes. Without detections the symbol picks its own default size.</summary>
    private void ApplyDetectionSnap(DrawingSymbol symbol)
    {
        if (symbol is not ISubjectSized sized)
            return;
        if (!DetectionsReady(out var boxes, out var frameWidth, out var frameHeight))
        {
            sized.SizeToSubject(null, NewCanvasAspect); // no detections - the symbol's own default size
            return;
        }
        // Symbol positions are relative (0..1) and boxes are in frame pixels. For example, 0.5 on
        // a 1920-wide frame gives marker x 960.
        var markerX = symbol.Position.X * frameWidth;
        var markerY = symbol.Position.Y * frameHeight;
        if (DetectionBoxAt(boxes, markerX, markerY) is { } box)
        {
            var anchor = AnchorOf(symbol);
            symbol.Position = Anchored(box, anchor, frameWidth, frameHeight);
            // Box size goes back to relative units: a 96 x 216 box on a 1920 x 1080 frame gives
            // 0.05 x 0.2.
            sized.SizeToSubject(new SKSize((box.x2 - box.x1) / frameWidth, (box.y2 - box.y1) / frameHeight), NewCanvasAspect);
            NewLog.Info($"Detection snap: box=({box.x1},{box.y1},{box.x2},{box.y2}) anchor={anchor} -> {symbol.GetType().Name} pos={symbol.Position}");
        }
        else
        {
            var size = BesideNeighbours(boxes, markerX, markerY);
            sized.SizeToSubject(new SKSize(size.Width / frameWidth, size.Height / frameHeight), NewCanvasAspect);
            NewLog.Info($"Detection snap: no box under the click, sized by {boxes.Count} nearby -> {symbol.GetType().Name}");
        }
    }

    /// <summary>The detected boxes and the frame size, when the detecting tool is on and the
    /// detections belong to the current video time.</summary>
    private bool DetectionsReady(out IReadOnlyList<(int x1, int y1, int x2, int y2)> boxes, out float frameWidth, out float frameHeight)
    {
        // Boxes count only when they were detected within the timeline tolerance of the current
        // video time. Stale boxes from another frame would size the symbol to players who are no
        // longer there.
        boxes = _detectingTool && Math.Abs(CurrentVideoTime - _lastDetectVideoTime) <= Pauses.AtTolerance
            ? _detectedBoxes : Array.Empty<(int, int, int, int)>();
        var frame = VideoFrameAsSkia;
        frameWidth = frame?.Width ?? 0;
        frameHeight = frame?.Height ?? 0;
        // A missing frame gives a width and height of 0, which reports no detections. The callers
        // divide by the frame size, so this keeps them from dividing by zero.
        return boxes.Count > 0 && frameWidth > 0 && frameHeight > 0;
    }

    /// <summary>The detected box under the marker (frame pixels), if the marker is inside one.</summary>
    private static (int x1, int y1, int x2, int y2)? DetectionBoxAt(IReadOnlyList<(int x1, int y1, int x2, int y2)> boxes, float markerX, float markerY)
    {
        // With overlapping boxes, the first one in the list that contains the marker wins. The
        // edges count as inside.
        foreach (var b in boxes)
            if (markerX >= b.x1 && markerX <= b.x2 && markerY >= b.y1 && markerY <= b.y2)
                return b;
        return null;
    }

    /// <summary>Where in the box the symbol sits: the symbol's own tracking anchor, the bottom
    /// centre by default.</summary>
    private static SKPoint AnchorOf(DrawingSymbol design) => (design as ITrackable)?.TrackBoxAnchor
        ?? new SKPoint(0.5f, 1f);

    /// <summary>Relative position of an anchored point: box corner + anchor x box extent.</summary>
    private static SKPoint Anchored((int x1, int y1, int x2, int y2) box, SKPoint anchor,
        float frameWidth, float frameHeight)
        => new((box.x1 + (box.x2 - box.x1) * anchor.X) / frameWidth,
               (box.y1 + (box.y2 - box.y1) * anchor.Y) / frameHeight);

    /// <summary>The anchored point of the detected box at the marker, for subject-sized designs;
    /// null when there is no detection there.</summary>
    private SKPoint? DetectionRoot(DrawingSymbol design, SKPoint markerRel)
    {
        if (design is not ISubjectSized || !DetectionsReady(out var boxes, out var frameWidth, out var frameHeight)
            || DetectionBoxAt(boxes, markerRel.X * frameWidth, markerRel.Y * frameHeight) is not { } box)
            return null;
        return Anchored(box, AnchorOf(design), frameWidth, frameHeight);
    }

    /// <summary>Why a symbol can't be created right now: the playhead is running, or the pause
    /// at the playhead was folded away. Null when creation may go ahead.</summary>
    internal string CreationRefusal => _playhead.Playing
        ? "playhead playing"
        : FoldedAwayPause(_playhead) != Guid.Empty ? "the pause folded away" : null;

    /// <summary>Creation refusal logged with its reason. false = go ahead.</summary>
    private bool CreationRefused(string what, double startVideo = double.NaN)
    {
        // A playing or folded-away refusal takes precedence over a frame change. A NaN start skips
        // the frame check entirely.
        var reason = CreationRefusal ?? (OffStartFrame(startVideo) ? "frame changed" : null);
        if (reason is null)
            return false;
        NewLog.Info($"CREATE {what} refused: {reason}");
        return true;
    }

    /// <summary>Whether the video moved away from the start time by more than the tolerance;
    /// a NaN start never counts as moved.</summary>
    internal static bool OffStartFrame(double current, double start, double tolerance)
        => !double.IsNaN(start) && Math.Abs(current - start) > tolerance;

    private bool OffStartFrame(double start) => OffStartFrame(PlayheadNow.Video, start, _pauses.Timeline.AtTolerance);

    /// <summary>Ends interactions started on another frame: a polygon being placed is finished,
    /// a native creation is cancelled. Own seeks during a restore don't count.</summary>
    private void EndGesturesOffFrame()
    {
        // Seeks issued while a restore is running come from the canvas itself and must not end the
        // user's gesture.
        if (_restoreSeekAt != null)
            return;
        if (PolyCreationActive && OffStartFrame(_polyFrameVideo))
        {
            PolyCreationFinish("frame change");
        }
        if (NativeCreationActive && OffStartFrame(_nativeFrameVideo))
        {
            NativeCreationCancel("frame change");
        }
    }

    /// <summary>Ends a live polygon whose tool is no longer the placement tool.</summary>
    private void EndPolyWithoutTool()
    {
        if (PolyCreationActive && !PolyToolActive)
            PolyCreationFinish("style changed");
    }

    /// <summary>Shows the symbol being created as a preview pinned to the playhead.</summary>
    private void BeginCreationPreview(DrawingSymbol symbol, bool polyLike)
    {
        // static animations of created symbols read video-absolute time
        if (symbol.Animation is StaticAnimation stat)
            stat.Reference = TimeReference.VideoAbsolute;
        // Pinned to the playhead so the preview stays visible at the current time until it is
        // committed or cancelled.
        symbol.Window = Once.Drawing.Timeline.TimelineWindow.PinnedTo(_playhead.At);
        StampCamera(symbol);
        // A symbol built up under the pointer has its intro marked as played, so it shows at rest
        // instead of replaying its entrance.
        if (polyLike)
            symbol.MarkIntroPlayed(_newAmbientClock.Elapsed.TotalSeconds); // a symbol placed mid-animation shows at rest
        _creationPreview = symbol;
        InvalidateVisual();
    }

    /// <summary>Registration point for every creation pipeline: unless refused, snaps the symbol to
    /// detections, adds it and records the style it was drawn with.</summary>
    internal bool CommitCreation(DrawingSymbol symbol, string what, double startVideo = double.NaN)
    {
        if (CreationRefused(what, startVideo))
        {
            // A refused commit also drops the preview, so nothing is left pinned on the canvas.
            CancelCreation("the video moved on");
            return false;
        }
        RefreshDetectingTool();
        ApplyDetectionSnap(symbol);
        // The style is recorded only for creations from a pipeline tool. With no archetype,
        // nothing goes to the recent or drawn styles.
        var category = Archetype != CreationArchetype.None ? DVM?.SelectedDrawingToolCategory : null;
        var style = category?.Current is not null
            ? new SymbolTemplate(category.Name, category.Current.Clone(), true) : null;
        AddInteractive(symbol);
        // The symbol is now a real member, so it stops being the preview. A different preview is
        // left in place.
        if (ReferenceEquals(_creationPreview, symbol))
            _creationPreview = null;
        // The drawn-style path needs the new symbol to be the one and only selection. Any other
        // selection state just records the style as recent.
        if (style is not null && _selection.Length == 1 && ReferenceEquals(_selection[0], symbol))
            DVM?.BeginDrawnStyle(symbol, category, style); // drawn and selected
        else if (style is not null)
            DVM?.AddRecentSymbol(style); // never selected: still an applied style
        NewLog.Info($"CREATE {what} commit -> {symbol.GetType().Name}");
        return true;
    }

    /// <summary>Gives the symbol the action camera unless it has its own.</summary>
    private void StampCamera(DrawingSymbol symbol)
    {
        // A symbol that keeps its own camera is left untouched. Only perspective-aware symbols
        // take the action camera.
        if (!symbol.OwnCamera && symbol is IPerspectiveAware aware)
            aware.Perspective = _actionCamera;
    }

    private void CancelCreation(string reason)
    {
        if (_creationPreview == null)
            return;
        NewLog.Info($"CREATE {_creationPreview.GetType().Name} cancelled ({reason})");
        _creationPreview = null;
        InvalidateVisual();
    }

    // =====================================================================
    // Placement snapping: at-creation alignment against the other symbols.
    // With nothing to snap to, placement stays free.
    // =====================================================================

    /// <summary>Snap one placement point: the per-axis correction plus the guides that produced it.</summary>
    private static SnapResult SnapPoint(SKPoint at, IReadOnlyList<SKRect> targets, SKPoint tolerance, SKPoint margin, SKPoint? along = null)
        => SnapAlignment.Move(new[] { DrawingSymbol.AsPoint(at) }, targets, SnapCanvas, tolerance, margin, along);

    internal static PlacementSnap? Placement(SKPoint at, IReadOnlyList<SKRect> targets, SKPoint tolerance, SKPoint margin, SKPoint? along = null)
    {
        var result = SnapPoint(at, targets, tolerance, margin, along);
        // No guide caught means the point is returned unchanged as null, and the caller places it
        // free with no indicator.
        if (result.Guides.Count == 0)
            return null; // free placement: no indicator
        var corrected = new SKPoint(at.X + result.Correction.X, at.Y + result.Correction.Y);
        return new PlacementSnap(corrected, corrected, result.Guides); // handle == symbol when unconstrained
    }

    /// <summary>
    /// The pattern combinators bind tighter than &amp;&amp;, so the archetype test is the whole
    /// "ODP or Relative or Poly" group, and every later condition must hold as well.
    /// </summary>
    private bool PlacementApplies(DrawingSymbol style) =>
        _snapOn && Archetype is CreationArchetype.ODP or CreationArchetype.Relative
               or CreationArchetype.Poly
        && style != null && style.SnapsWhenPlaced
        && style is not INeedsTerrain // field symbols place free
        && CreationRefusal == null && _lastNewCtx != null;

    /// <summary>One placement snap, returning the handle position plus the guides that caught.</summary>
    /// <remarks>A detection at the point wins over the guides; a detection at the snapped point
    /// replaces the handle.</remarks>
    private PlacementSnap Place(SKPoint rel, IReadOnlyList<SKRect> targets)
    {
        var style = CurrentStyle();
        if (!PlacementApplies(style))
            return null;
        // A detection under the raw point beats any guide snapping, and no guides are shown.
        if (DetectionRoot(style, rel) is { } rooted)
            return new PlacementSnap(rel, rooted, Array.Empty<Guide>(), null);
        var (tolerance, margin) = SnapUnits();
        var result = Placement(rel, targets, tolerance, margin);
        // Snapping can move the point into a detection box. The box anchor then replaces the
        // handle, while the snapped point is kept as the symbol position.
        if (result is not null && DetectionRoot(style, result.At) is { } rerooted)
            return new PlacementSnap(result.At, rerooted, Array.Empty<Guide>(), null);
        return result;
    }

    /// <summary>Placement under SHIFT: the step from the previous point is constrained to a
    /// direction, snapped along that direction, and shows a ruler from the previous point.</summary>
    private PlacementSnap ConstrainedPlace(SKPoint from, SKPoint rel, IReadOnlyList<SKRect> targets)
    {
        // The constraint works on the step from the previous point, not on absolute positions. The
        // result is then added back onto the previous point.
        var probe = new SKPoint(rel.X - from.X, rel.Y - from.Y);
        var free = Constrain(probe, out var direction);
        var corrected = new SKPoint(from.X + free.X, from.Y + free.Y);
        var ruler = new ShiftRuler(from, direction);
        var (tolerance, margin) = SnapUnits();
        var snap = PlacementApplies(CurrentStyle())
            ? Placement(corrected, targets, tolerance, margin, direction) : null;
        if (snap == null)
            return new PlacementSnap(corrected, corrected, Array.Empty<Guide>(), ruler);
        // A snapped result still carries the ruler, so it stays visible while a guide has caught.
        return snap with { Ruler = ruler };
    }

    /// <summary>The polyline's previous point: the pending first point, or the attached shape's
    /// last edge point shifted by the displacement.</summary>
    private SKPoint? PolyPrevious(SKPoint displacement)
    {
        if (_polyPhase == PolyPhase.PendingFirst)
            return _polyFirstRel;
        if (_polyPhase == PolyPhase.Attached && PolyAttached is { } attached)
        {
            var points = attached.GetEdgePoints();
            if (points != null && points.Count > 0)
            {
                var last = points[points.Count - 1];
                return new SKPoint(last.X + displacement.X, last.Y + displacement.Y);
            }
        }
        return null;
    }

    /// <summary>The polyline's placement for one point: shift constrains it from the previous
    /// point; otherwise the poly snap, then the everyday placement snap.</summary>
    /// <returns>the placement and the snap margin in relative units</returns>
    private (PlacementSnap snap, float? margin) PolyLanding(SKPoint rel, SKPoint displacement, params SKRect[] stays)
    {
        if (ShiftHeld && PolyPrevious(displacement) is { } previous)
            return (ConstrainedPlace(previous, rel, PlacementTargets(stays)), null);
        // Poly snapping works in the shape's unshifted coordinates. The displacement is taken off
        // here and added back onto the caught point.
        var (sym, margin) = PolySnap(new SKPoint(rel.X - displacement.X, rel.Y - displacement.Y));
        if (sym is { } caught)
        {
            var landed = new SKPoint(caught.X + displacement.X, caught.Y + displacement.Y);
            return (new PlacementSnap(landed, landed, Array.Empty<Guide>(), null), margin);
        }
        // Only the ordinary placement snap returns no margin when it falls through to here; the
        // shift path returns none either.
        return (Place(rel, PlacementTargets(stays)), margin);
    }

    private PlacementSnap PolyPlace(SKPoint rel, SKPoint displacement, params SKRect[] stays)
    {
        // Shift with a previous point still constrains when placement snapping is off. Without
        // either, there is no placement at all.
        if (!(ShiftHeld && PolyPrevious(displacement).HasValue) && !PlacementApplies(CurrentStyle()))
            return null;
        return PolyLanding(rel, displacement, stays).snap;
    }

    /// <summary>The snap targets: the other symbols' snap lines plus the given rectangles.</summary>
    private List<SKRect> PlacementTargets(params SKRect[] stays)
    {
        // When snapping doesn't apply, the result is empty, even if rectangles to keep were passed
        // in.
        if (!PlacementApplies(CurrentStyle()) || _lastNewCtx is not { } ctx)
            return new List<SKRect>();
        var all = SnapLinesOfOthers(null, ctx); // other symbols only
        all.AddRange(stays);
        return all;
    }
}

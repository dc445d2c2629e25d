/*
 * Finds players in a paused video frame and drives the canvas's own creation gestures:
 * move-a-player, drag-line, click-place and freehand. DetectPlayers records the latest frame and
 * time as pending. DetectionTick then either reuses cached boxes or starts one background BoxesFor
 * run, which caches boxes per whole frame in a dictionary guarded by _detectLock. TryDetectedBoxAt
 * and PlayerBoxUnder let a press on a detected player size the move preview. Each gesture keeps
 * its own phase field that its press, move and release handlers advance before it ends in
 * CommitCreation or CancelCreation, while snapping results reach the renderer through
 * ShowPlacement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Capabilities;
using Once.Drawing.Symbols.Freehand;
using Once.Drawing.Symbols.Players;
using Once.Drawing.Symbols.Text;
using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

public partial class DrawingCanvasControl
{
    /// <summary>
    /// Turns a 0..1 canvas point into frame pixels and returns the first box containing it,
    /// normalised back to 0..1. For example, a 1920x1080 frame and rel (0.5, 0.25) test the pixel
    /// (960, 270).
    /// </summary>
    internal static SKRect? PlayerBoxUnder(IReadOnlyList<(int X1, int Y1, int X2, int Y2)> boxes, SKPoint rel,
        float frameWidth, float frameHeight)
    {
        // A zero or negative size would make the normalising divisions meaningless, so nothing is
        // matched.
        if (frameWidth <= 0 || frameHeight <= 0)
        {
            return null;
        }

        var x = rel.X * frameWidth;
        var y = rel.Y * frameHeight;
        // Boxes are tested in list order, so where boxes overlap the earlier one wins.
        foreach (var account in boxes)
        {
            // The bottom edge is extended by 15% of the box height. A box with Y1=100 and Y2=300
            // therefore still accepts y up to 330, just below the feet.
            if (x < account.X1 || x > account.X2 || y < account.Y1
                || y > account.Y2 + (account.Y2 - account.Y1) * 0.15f)
            {
                continue;
            }

            return new SKRect(account.X1 / frameWidth, account.Y1 / frameHeight,
                account.X2 / frameWidth, account.Y2 / frameHeight);
        }

        return null;
    }

    /// <summary>
    /// frameX and frameY are in frame pixels, the same units as the boxes. The result is the median
    /// width and median height of nearby players.
    /// </summary>
    internal static (float W, float H) NeighbourMedian(IReadOnlyList<(int X1, int Y1, int X2, int Y2)> boxes,
        float frameX, float frameY)
    {
        // The five boxes whose centres lie nearest the point are used, ranked by squared distance,
        // which orders the same as true distance. With fewer than five boxes all of them are used.
        // With no boxes both medians are 0.
        var nearest = boxes.OrderBy(b =>
        {
            var dx = (b.X1 + b.X2) / 2f - frameX;
            var dy = (b.Y1 + b.Y2) / 2f - frameY;
            return dx * dx + dy * dy;
        }).Take(5).ToList();
        // Widths and heights are taken as medians independently, so the pair need not come from
        // the same box. For example, widths 40, 60, 50 give 50.
        return (Median(nearest.Select(b => (float)(b.X2 - b.X1))), Median(nearest.Select(b => (float)(b.Y2 - b.Y1))));
    }

    /// <summary>The middle value (the mean of the two middle ones for an even count); 0 for none.</summary>
    private static float Median(IEnumerable<float> values)
    {
        var sorted = values.Order().ToArray();
        if (sorted.Length == 0)
            return 0;
        int half = sorted.Length / 2;
        // For four values 1, 2, 3, 4, half is 2, so the result is (2 + 3) / 2 = 2.5.
        return sorted.Length % 2 == 1 ? sorted[half] : (sorted[half - 1] + sorted[half]) / 2;
    }

    /// <summary>
    /// Returns a size 20% wider than the neighbours' median width, at their median height. A median
    /// of 50x120 gives 60x120, and no boxes give 0x0.
    /// </summary>
    internal static SKSize BesideNeighbours(IReadOnlyList<(int X1, int Y1, int X2, int Y2)> boxes,
        float frameX, float frameY)
    {
        var (w, h) = NeighbourMedian(boxes, frameX, frameY);
        return new SKSize(1.2f * w, h);
    }

    // whole frames: a dictionary keyed on raw seconds never hits
    private long FrameKey(double time) => (long)Math.Round(time / Pauses.FrameSeconds);

    /// <summary>
    /// Each call runs at most one of three outcomes on the pending frame: drop it, show cached
    /// boxes, or start a background detection. _detectRunning ensures only one detection is in
    /// flight at a time.
    /// </summary>
    private void DetectionTick()
    {
        // This is read outside the lock because it calls back into the UI; it only gates starting
        // new work.
        var sliderHeld = IsPlayerSliderPointerPressedRegistered?.Invoke() == true
            || SymbolsTimelineViews().Any(view => view.IsDragging);
        (SKBitmap Frame, double Time)? work = null;
        // The dictionary reference is captured once, so the worker writes into the cache it
        // started with. A later swap of _knownBoxes can then be spotted by a reference comparison.
        var known = _knownBoxes;
        lock (_detectLock)
        {
            if (!_detectRunning && _detectPending is { } pending)
            {
                // The latched boxes already belong to this instant, so nothing new is needed.
                if (Math.Abs(pending.Time - _lastDetectVideoTime) <= Pauses.AtTolerance)
                {
                    _detectPending = null; // already decoded and latched for this instant
                }
                else if (known.TryGetValue(FrameKey(pending.Time), out var boxes))
                {
                    // already detected this frame: show its boxes
                    _detectedBoxes = boxes;
                    _lastDetectVideoTime = pending.Time;
                    _detectPending = null;
                }
                else if (Stopwatch.GetElapsedTime(_pendingSince) >= DetectSettle && !sliderHeld)
                {
                    // never detect while a slider is being dragged
                    _detectRunning = true;
                    _detectPending = null;
                    // The pending slot is cleared and handed to the worker, so a later
                    // DetectPlayers call queues fresh work instead of being lost.
                    work = pending;
                }
            }
        }

        // Nothing is ready yet: still settling, a slider is held, or a detection is already
        // running.
        if (work is not { } picture)
        {
            return;
        }

        // The task is fire-and-forget. BoxesFor catches detector exceptions itself, and the
        // finally block always releases the running flag so the next tick can start again.
        _ = Task.Run(() =>
        {
            List<(int X1, int Y1, int X2, int Y2)> result;
            try
            {
                result = BoxesFor(known, picture.Frame, picture.Time);
                lock (_detectLock)
                {
                    if (ReferenceEquals(known, _knownBoxes)) // a refresh since the start discards this result
                    {
                        _detectedBoxes = result;
                        _lastDetectVideoTime = picture.Time;
                    }
                }
            }
            finally
            {
                // Without this reset, any throw would leave _detectRunning true and block every
                // later detection.
                lock (_detectLock)
                {
                    _detectRunning = false;
                }
            }
        });
    }

    // loads off the UI thread
    private static ObjectDetector LoadPlayerDetector()
    {
        var loadClock = Stopwatch.StartNew();
        try
        {
            // The label key is passed so the unavailable notice is shown at most once rather than
            // on every load.
            if (!VideoAnalyserApplication.EnsureAiAvailableOrNotifyOnce("PlayerDetectionError"))
            {
                return null;
            }

            var detector = new ObjectDetector(ResourceManager.GetPlayDetectorOnnxPath());
            if (string.IsNullOrEmpty(detector.InitError))
            {
                NewLog.Info($"Player detector loaded in {loadClock.ElapsedMilliseconds} ms");
                return detector;
            }

            VideoAnalyserApplication.Log(
                $"Failed to initialize Once.VideoAnalyser.AI.ObjectDetector:\n{detector.InitError}");
            // The dialog is posted to the UI thread because this method runs on a background
            // thread.
            Dispatcher.UIThread.Post(() => VideoAnalyserApplication.DialogService.ShowOkMessageBox(
                Labels.GetLabel("PlayerDetectionError"),
                Labels.GetLabel("FailedToInitializeOnceVideoAnalyserAIObjectDetector")));
            return null;
        }
        catch (Exception ex)
        {
            VideoAnalyserApplication.Log($"Failed to initialize Once.VideoAnalyser.AI.ObjectDetector:\n{ex}");
            return null;
        }
    }

    /// <summary>
    /// The cache is checked under the lock, but inference runs outside it. Ticks and lookups are
    /// therefore not blocked for the length of the model run. The raw pixel pointer is passed with
    /// height before width.
    /// </summary>
    private unsafe List<(int X1, int Y1, int X2, int Y2)> BoxesFor(
        Dictionary<long, List<(int, int, int, int)>> known, SKBitmap frame, double time)
    {
        var key = FrameKey(time);
        lock (_detectLock)
        {
            if (known.TryGetValue(key, out var cached))
            {
                return cached;
            }
        }

        var inferenceClock = Stopwatch.StartNew();
        var boxes = new List<(int, int, int, int)>();
        try
        {
            var detector = PlayerDetector.Value;
            if (detector != null)
            {
                // The bitmap's pixel memory is read directly. The caller must keep the frame alive
                // until Detect returns.
                boxes = detector.Detect((byte*)frame.GetPixels(), frame.Height, frame.Width, 0, false);
                NewLog.Info($"DETECT t={time:F3} boxes={boxes.Count} in {inferenceClock.ElapsedMilliseconds} ms");
            }
        }
        catch (Exception ex)
        {
            // On failure the empty list stays in boxes and is cached like a real result, so that
            // frame is not retried.
            NewLog.Warn($"DETECT t={time:F3} failed: {ex.Message}");
        }

        lock (_detectLock)
        {
            // Writes into the dictionary the caller captured, which may no longer be the current
            // _knownBoxes.
            known[key] = boxes;
        }

        return boxes;
    }

    /// <summary>
    /// Only records what to detect; DetectionTick does the work later. Nothing is queued while
    /// playing, after cleanup, or when no frame is shown.
    /// </summary>
    public void DetectPlayers(bool isPlayerPlaying)
    {
        if (isPlayerPlaying || _isCleanedUp)
        {
            return;
        }

        var frame = VideoFrameAsSkia;
        var time = CurrentVideoTime;
        if (frame == null)
        {
            return;
        }

        lock (_detectLock)
        {
            // A different frame or time replaces the pending entry and restarts the settle clock.
            // Rapid stepping therefore postpones detection until the playhead rests for
            // DetectSettle.
            if (_detectPending is { Frame: var queuedFrame, Time: var queuedTime } && ReferenceEquals(queuedFrame, frame) && queuedTime == time)
            {
                return; // the same frame again: never restart the settle timer
            }

            _detectPending = (frame, time);
            _pendingSince = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// Skips the redraw when the new snap equals the old one by point, ruler and guides. Otherwise
    /// it publishes the new value with a volatile write and invalidates.
    /// </summary>
    private void ShowPlacement(PlacementSnap next)
    {
        var previous = _placement;
        // ReferenceEquals also covers null to null, so clearing an already clear placement does
        // not redraw.
        if (ReferenceEquals(previous, next)
            || previous != null && next != null && previous.At == next.At && previous.Ruler == next.Ruler
            && previous.Guides.SequenceEqual(next.Guides))
        {
            return;
        }

        Volatile.Write(ref _placement, next);
        InvalidateVisual();
    }

    /// <summary>
    /// Poly tools use PolyPlace, and the rest use Place over the targets. In both cases, the
    /// rectangles in stays are handed to placement with the point.
    /// </summary>
    private void RefreshPlacement(SKPoint rel, params SKRect[] stays)
    {
        ShowPlacement(Archetype == CreationArchetype.Poly ? PolyPlace(rel, default, stays) : Place(rel, PlacementTargets(stays)));
    }

    // the interactive placement scan compares every symbol: hover gets it every 33 ms, not on every move event
    private bool PlacementDue()
    {
        // If the last scan ran at 1.000 s, a call at 1.020 s returns false. A call at 1.040 s
        // returns true and becomes the new reference time.
        var now = _perfClock.Elapsed.TotalSeconds;
        if (now - _lastPlacementSec < 0.033)
        {
            return false;
        }

        _lastPlacementSec = now;
        return true;
    }

    /// <summary>
    /// Ruler and guides are drawn before the dot, so the dot stays on top. Relative coordinates are
    /// scaled by the canvas size, and the dot radius scales with height.
    /// </summary>
    private void DrawPlacementSnap(SKCanvas canvas, int width, int height, PlacementSnap placement)
    {
        if (placement == null)
        {
            return;
        }

        DrawShiftRuler(canvas, width, height, placement.Ruler);
        DrawSnapGuides(canvas, width, height, placement.Guides);
        DrawDot(canvas, new SKPoint(placement.At.X * width, placement.At.Y * height), GizmoDotRel * height);
    }

    /// <summary>
    /// Fill first, then a 1-pixel black outline, so the white dot is visible on light and dark
    /// video.
    /// </summary>
    private static void DrawDot(SKCanvas canvas, SKPoint at, float radius)
    {
        using var fill = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true };
        using var outline = new SKPaint
            { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = true };
        canvas.DrawCircle(at, radius, fill);
        canvas.DrawCircle(at, radius, outline);
    }

    /// <summary>
    /// Null whenever the current preview is not a player-move symbol.
    /// </summary>
    private PlayerMoveSymbol _moveCreation => _creationPreview as PlayerMoveSymbol;

    private bool MoveToolActive => Archetype == CreationArchetype.TwoClickMove;

    /// <summary>
    /// Needs both a move preview and a non-idle phase; the phase alone is not enough.
    /// </summary>
    private bool MoveCreationActive => _moveCreation != null && _movePhase != MoveCreatePhase.Idle;

    private bool NativeCreationActive => MoveCreationActive || DragLineCreationActive || FreehandCreationActive;

    /// <summary>
    /// Calls all three cancels. MoveCreationCancel and DragLineCancel return at once when idle, so
    /// only the active gesture is torn down.
    /// </summary>
    private void NativeCreationCancel(string reason)
    {
        MoveCreationCancel(reason);
        DragLineCancel(reason);
        FreehandCancel(reason);
    }

    /// <summary>
    /// Falls back to 16:9 when no creation context has been seen yet or its height is zero. The
    /// value is handed to ToPolar with the relative offset.
    /// </summary>
    private float NewCanvasAspect => _lastNewCtx is { CanvasSize.Height: > 0 } newCtx
        ? newCtx.CanvasSize.Width / newCtx.CanvasSize.Height
        : 16f / 9f;

    // the detected box under the pointer, only when the frame shown is the instant the boxes were detected at
    private bool TryDetectedBoxAt(SKPoint rel, out SKRect boxRel)
    {
        boxRel = default;
        var frame = VideoFrameAsSkia;
        // Boxes count only when the detecting tool is on, a detection has happened (the time is
        // not NaN), and the playhead is within tolerance of the detected instant. Otherwise they
        // describe another frame.
        if (frame == null || !_detectingTool || double.IsNaN(_lastDetectVideoTime)
            || Math.Abs(CurrentVideoTime - _lastDetectVideoTime) > _pauses.Timeline.AtTolerance)
        {
            return false;
        }

        if (PlayerBoxUnder(_detectedBoxes, rel, frame.Width, frame.Height) is not { } box)
        {
            return false;
        }

        boxRel = box;
        return true;
    }

    /// <summary>
    /// A press starts a preview sized from the detected box under the pointer when there is one. In
    /// the Place phase the press commits instead.
    /// </summary>
    private void MoveCreationPress(SKPoint rel)
    {
        if (_movePhase == MoveCreatePhase.Place)
        {
            MoveCreationCommit(); // the first click of a placing-phase preview commits it, never starts a new one
            return;
        }

        // The playhead time at the press is kept and later given to CommitCreation.
        _nativeFrameVideo = PlayheadNow.Video;

        // Before any creation context exists, the control's own bounds stand in for the canvas
        // size.
        var canvasSize = _lastNewCtx?.CanvasSize ?? new SKSize((float)Bounds.Width, (float)Bounds.Height);
        var pressed = TryDetectedBoxAt(rel, out var box);
        var preview = MoveCreation.Begin(CurrentStyle(), rel, pressed ? box : null, canvasSize);
        BeginCreationPreview(preview, polyLike: true);
        _movePressRel = rel;
        _movePhase = MoveCreatePhase.PressedRoot;

        NewLog.Info(
            $"CREATE PlayerGhost press at=({rel.X:0.###},{rel.Y:0.###}) detected={pressed}"
            + $" box=({preview.Size.Width:0.###},{preview.Size.Height:0.###})");
        InvalidateVisual();
    }

    /// <summary>
    /// PressedRoot becomes DragBox once the pointer passes the threshold. DragBox sizes the source
    /// box from the press to the pointer, and Place sets the destination as a polar offset from the
    /// box.
    /// </summary>
    private void MoveCreationMove(SKPoint rel)
    {
        if (_moveCreation is not { } preview)
        {
            return;
        }

        if (_movePhase == MoveCreatePhase.PressedRoot)
        {
            // Both axes must stay under the threshold; moving past it on either one starts a box
            // drag.
            if (Math.Abs(rel.X - _movePressRel.X) < MoveDragThresholdRel
                && Math.Abs(rel.Y - _movePressRel.Y) < MoveDragThresholdRel)
            {
                return; // below the drag threshold the gesture stays a click
            }

            _movePhase = MoveCreatePhase.DragBox;
        }

        switch (_movePhase)
        {
            case MoveCreatePhase.DragBox:
                // Pressing at (0.2, 0.3) and moving to (0.1, 0.5) gives l 0.1, r 0.2, t 0.3, b
                // 0.5. That is a 0.1x0.2 box centred at (0.15, 0.4).
                var l = MathF.Min(_movePressRel.X, rel.X);
                var r = MathF.Max(_movePressRel.X, rel.X);
                var t = MathF.Min(_movePressRel.Y, rel.Y);
                var b = MathF.Max(_movePressRel.Y, rel.Y);
                preview.Size = new SKSize(r - l, b - t);
                preview.Position = new SKPoint((l + r) / 2, (t + b) / 2); // the box centre
                // The destination size follows the dragged box, so the destination ghost matches
                // the source.
                preview.DestSize = preview.Size;
                break;

            case MoveCreatePhase.Place:
                // The destination centre sits half its height above the pointer, so the pointer
                // marks the bottom middle of the destination box.
                var at = new SKPoint(rel.X, rel.Y - preview.DestSize.Height / 2);
                ShiftRuler shiftRuler = null;
                if (ShiftHeld)
                {
                    // With Shift held, the offset from the root is constrained and the ruler is
                    // anchored at the root.
                    var delta = Constrain(new SKPoint(at.X - preview.Position.X, at.Y - preview.Position.Y),
                        out var locked);
                    at = new SKPoint(preview.Position.X + delta.X, preview.Position.Y + delta.Y);
                    shiftRuler = new ShiftRuler(preview.Position, locked);
                }

                // Writes only when a ruler must be shown or an old one cleared, avoiding a write
                // on every plain move.
                if (shiftRuler != null || _shiftRuler != null)
                {
                    Volatile.Write(ref _shiftRuler, shiftRuler);
                }

                var (angle, distance) = Once.Drawing.Editing.Polar.ToPolar(
                    new SKPoint(at.X - preview.Position.X, at.Y - preview.Position.Y), NewCanvasAspect);
                preview.DAngle = angle;
                preview.DDist = distance;
                break;
        }

        InvalidateVisual();
    }

    /// <summary>
    /// A release after a click or a drag enters Place. A plain click keeps the size
    /// MoveCreation.Begin chose, and a release in Place only redraws.
    /// </summary>
    private void MoveCreationRelease()
    {
        if (_moveCreation == null)
        {
            return;
        }

        if (_movePhase is MoveCreatePhase.PressedRoot or MoveCreatePhase.DragBox)
        {
            _movePhase = MoveCreatePhase.Place;
            NewLog.Info(
                $"CREATE PlayerGhost place phase: box=({_moveCreation.Size.Width:0.###},{_moveCreation.Size.Height:0.###})");
        }

        InvalidateVisual();
    }

    // the first click of the placing phase commits the preview
    private void MoveCreationCommit()
    {
        // Phase and ruler are reset before the null check, so the tool returns to idle even
        // without a preview.
        var committed = _moveCreation;
        _movePhase = MoveCreatePhase.Idle;
        Volatile.Write(ref _shiftRuler, null);
        if (committed == null)
        {
            return;
        }

        NewLog.Info(
            $"CREATE PlayerGhost root=({committed.Position.X:0.###},{committed.Position.Y:0.###})"
            + $" dest angle={committed.DAngle:0.#} dist={committed.DDist:0.###}"
            + $" dsize=({committed.DestSize.Width:0.###},{committed.DestSize.Height:0.###})");
        CommitCreation(committed, "PlayerGhost", _nativeFrameVideo);
    }

    private void MoveCreationCancel(string reason = "move-a-player")
    {
        // Nothing is in progress, so no CancelCreation call is made.
        if (_moveCreation == null && _movePhase == MoveCreatePhase.Idle)
        {
            return;
        }

        _movePhase = MoveCreatePhase.Idle;
        Volatile.Write(ref _shiftRuler, null);
        CancelCreation(reason);
    }

    // the dashed rectangle of the box drag, shown live
    private void DrawMoveRubberBand(SKCanvas canvas, int width, int height)
    {
        // Only drawn during the box drag. The preview's relative bounding box is scaled to canvas
        // pixels.
        if (_movePhase != MoveCreatePhase.DragBox || _moveCreation is not { } preview)
        {
            return;
        }

        var box = preview.GetBoundingBox();
        using var band = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            Color = SKColors.White,
            PathEffect = MoveBandDash,
            StrokeCap = SKStrokeCap.Square
        };
        canvas.DrawRect(new SKRect { Left = box.Left * width, Top = box.Top * height, Right = box.Right * width, Bottom = box.Bottom * height }, band);
    }

    private bool DragLineToolActive => Archetype == CreationArchetype.DragLine && CurrentStyle() != null;

    private bool DragLineCreationActive => _dragLinePhase != DragLinePhase.Idle;

    // the press records which style the gesture will instantiate, then waits for the drag
    private void DragLinePress(SKPoint rel)
    {
        // A style without ILineEndpoints leaves the phase Idle, so later moves and the release do
        // nothing.
        var style = CurrentStyle();
        if (style is not ILineEndpoints)
        {
            NewLog.Info($"CREATE line: the toolbar style '{DesignOf(style)}' is not two-ended");
            return;
        }

        _dragLineStyle = style;
        _dragLinePressRel = rel;
        _dragLinePhase = DragLinePhase.Pressed;
        _nativeFrameVideo = PlayheadNow.Video;
    }

    private void DragLineMove(SKPoint rel)
    {
        switch (_dragLinePhase)
        {
            case DragLinePhase.Pressed:
                // Compares the distance from the press, as HandleHitDist measures it, with the
                // same threshold the move tool uses.
                if (HandleHitDist(rel.X - _dragLinePressRel.X, rel.Y - _dragLinePressRel.Y)
                    <= MoveDragThresholdRel)
                {
                    return; // below the threshold the gesture stays a click and creates nothing
                }

                // The targets are gathered once per drag and the snapped start is added as a
                // point. PlaceEnd reuses this list on each move, so the end can also snap back to
                // the start.
                var targets = PlacementTargets(Array.Empty<SKRect>());
                // The start snaps to a nearby target when Place finds one, otherwise it stays at
                // the raw press point.
                var anchor = Place(_dragLinePressRel, targets)?.Root ?? _dragLinePressRel;
                targets.Add(DrawingSymbol.AsPoint(anchor));
                _placeTargets = targets;
                var live = SymbolTemplate.Instantiate(_dragLineStyle);
                var endpoints = (ILineEndpoints)live;
                endpoints.Start = anchor;
                endpoints.End = PlaceEnd(rel, anchor); // the drag's first frame already shows the symbol the release creates
                BeginCreationPreview(live, polyLike: true);
                _dragLinePhase = DragLinePhase.Dragging;
                NewLog.Info(
                    $"CREATE {DesignOf(_dragLineStyle)} drag from=({anchor.X:0.###},{anchor.Y:0.###}) -> {live.GetType().Name}");
                break;

            case DragLinePhase.Dragging:
                if (_creationPreview is ILineEndpoints current)
                {
                    current.End = PlaceEnd(rel, current.Start);
                }

                InvalidateVisual();
                break;
        }
    }

    // Shift constrains the end's direction from the start; otherwise the end snaps freely
    private SKPoint PlaceEnd(SKPoint rel, SKPoint start)
    {
        var placement = ShiftHeld ? ConstrainedPlace(start, rel, _placeTargets) : Place(rel, _placeTargets);
        ShowPlacement(placement);
        // Without a snap, the end follows the raw pointer.
        return placement?.Root ?? rel;
    }

    private void DragLineRelease()
    {
        // Phase and style are read before being reset, so the gesture ends and the snap display
        // clears whatever happens next.
        var phase = _dragLinePhase;
        var style = _dragLineStyle;
        _dragLinePhase = DragLinePhase.Idle;
        _dragLineStyle = null;
        ShowPlacement(null);
        // Only a real drag commits, first telling the symbol its ends are drawn, using the press
        // time. A click without a drag creates nothing.
        if (phase == DragLinePhase.Dragging && _creationPreview is { } preview && style != null)
        {
            ((ILineEndpoints)preview).EndsDrawn();
            CommitCreation(preview, DesignOf(style), _nativeFrameVideo);
        }
        else if (phase == DragLinePhase.Pressed)
        {
            NewLog.Info("CREATE line: click without a drag, nothing created");
        }
    }

    private void DragLineCancel(string reason)
    {
        if (_dragLinePhase == DragLinePhase.Idle)
        {
            return;
        }

        _dragLinePhase = DragLinePhase.Idle;
        _dragLineStyle = null;
        ShowPlacement(null);
        CancelCreation(reason);
    }

    /// <summary>
    /// Like the other tools, this one is inactive when the toolbar has no style.
    /// </summary>
    private bool ClickPlaceToolActive => Archetype == CreationArchetype.ClickPlace && CurrentStyle() != null;

    /// <summary>
    /// Creates and commits in one step on the click, with no drag phase. It passes NaN where the
    /// other gestures pass the press time. A text symbol then gets the editor focus.
    /// </summary>
    private void ClickPlaceCreate(SKPoint rel)
    {
        var created = CreateFromToolbar();
        if (created == null) // a category with no style
        {
            NewLog.Info("CREATE click place: the toolbar category has no style");
            return;
        }

        // The click point snaps to a placement target when one is found.
        rel = Place(rel, PlacementTargets(Array.Empty<SKRect>()))?.Root ?? rel;
        created.Position = rel;
        if (created is TextBaseSymbol text)
        {
            ApplyFreshTextDefaults(text);
        }

        BeginCreationPreview(created, polyLike: false);
        var design = DesignOf(created);
        NewLog.Info($"CREATE {design} click at=({rel.X:0.###},{rel.Y:0.###}) -> {created.GetType().Name}");
        CommitCreation(created, design, double.NaN);

        if (created is TextBaseSymbol)
        {
            _sidebar.FocusTextEditor();
        }
    }

    // a fresh terrain text gets its font size
    private static void ApplyFreshTextDefaults(TextBaseSymbol text)
    {
        // Only terrain text gets a font size here: 48 for 3D text, 36 for the rest. Other text
        // keeps its template size.
        if (text is not TerrainTextSymbol)
        {
            return;
        }

        text.FontSize = text is Text3DSymbol ? 48f : 36f;
    }

    // the freehand stroke: the press latches the toolbar style, the first move past the drag threshold opens a stroke
    // holding both points, later moves add points
    private bool FreehandToolActive => Archetype == CreationArchetype.Freehand && CurrentStyle() != null;

    private bool FreehandCreationActive => _freehandPhase != FreehandPhase.Idle;

    /// <summary>
    /// A style that is not a freehand stroke leaves the phase Idle, so nothing follows from this
    /// press.
    /// </summary>
    private void FreehandPress(SKPoint rel)
    {
        var style = CurrentStyle();
        if (style is not FreehandSymbol)
        {
            NewLog.Info($"CREATE freehand: the toolbar style '{DesignOf(style)}' is not a stroke");
            return;
        }

        _freehandStyle = style;
        _freehandPressRel = rel;
        _freehandPhase = FreehandPhase.Pressed;
        _nativeFrameVideo = PlayheadNow.Video;
    }

    private void FreehandMove(SKPoint rel)
    {
        switch (_freehandPhase)
        {
            case FreehandPhase.Pressed:
                if (HandleHitDist(rel.X - _freehandPressRel.X, rel.Y - _freehandPressRel.Y)
                    <= MoveDragThresholdRel)
                {
                    return; // below the threshold the gesture stays a click and creates nothing
                }

                // The stroke opens with both the press point and the current point, so its first
                // frame already shows a segment.
                var stroke = (FreehandSymbol)SymbolTemplate.Instantiate(_freehandStyle);
                stroke.AddPoint(_freehandPressRel);
                stroke.AddPoint(rel);
                BeginCreationPreview(stroke, polyLike: true);
                _freehandPhase = FreehandPhase.Drawing;
                NewLog.Info($"CREATE {DesignOf(_freehandStyle)} stroke from=({_freehandPressRel.X:0.###},{_freehandPressRel.Y:0.###})");
                break;

            // Each later move appends the pointer as a new point, without thinning.
            case FreehandPhase.Drawing:
                if (_creationPreview is FreehandSymbol current)
                {
                    current.AddPoint(rel);
                }

                InvalidateVisual();
                break;
        }
    }
}

#pragma warning disable CA1848
#pragma warning disable CA2254
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using SkiaSharp;
using Once.Drawing.Effects;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.UI.ViewModels;
using Avalonia;
using Avalonia.Input.Raw;
using ReactiveUI;

namespace Once.VideoAnalyser.UI.Controls
{
    public partial class DrawingCanvasControl
    {
        /// <summary>
        /// The drawn pass with one symbol swapped for its stand-in.
        /// </summary>
        internal int DrawDrawings(RenderContext ctx, List<DrawingSymbol> renderList, PauseInterval settled,
            Guid gone, DrawingSymbol creating, EdgeFrame? edge)
        {
            var usual = UsualPass(renderList, gone, creating);
            if (edge is { } preview)
            {
                var standing = new Dictionary<DrawingSymbol, DrawingSymbol>(ReferenceEqualityComparer.Instance);
                var list = new List<DrawingSymbol>(usual.Count);
                foreach (var symbol in usual)
                {
                    if (!preview.StandIns.TryGetValue(symbol, out var stand))
                    {
                        list.Add(symbol);
                    }
                    else if (preview.Clock != null)
                    {
                        standing[stand] = symbol;

                        // the window is the one its runs were laid over
                        list.Add(stand);
                    }
                }
                return LayeredRenderer.Render(ctx, list, symbol =>
                    {
                        if (!standing.TryGetValue(symbol, out var source))
                        {
                            return settled is { } r ? ShownContext(symbol, ctx, r) : ctx;
                        }

                        var over = settled is { } shown ? ShownContext(source, ctx, shown) ?? ctx : ctx;
                        var standCtx = over.WithCanvas(ctx.Canvas);
                        if (preview.Intro)
                        {
                            // An entrance is driven straight by the glance's clock. An exit
                            // instead keeps the symbol's own clock and is bounded by a ceiling and
                            // a floor.
                            standCtx.IntroClockOverride = preview.Clock;
                        }
                        else
                        {
                            var now = symbol.ClockFor(standCtx);
                            var left = preview.Clock!.Value;
                            // The exit ceiling sits where the glance's remaining time runs out, so
                            // the ending finishes together with the preview rather than on the
                            // document's own timing.
                            standCtx.OutroCeiling = now + left;
                            // With no resolved presentation end, infinity is passed in, so
                            // ExitFloor returns the fallback floor.
                            standCtx.IntroFloor = ExitFloor(symbol.ResolvedPres(standCtx.Pauses, standCtx.FrameSeconds)?.Item2 ?? double.PositiveInfinity, now, left, preview.Seconds);
                        }

                        return standCtx;
                    },
                    symbol => settled is { } x && !standing.ContainsKey(symbol) && DrawnSettled(symbol, x));
            }
            return settled is not { } frame
                ? LayeredRenderer.Render(ctx, usual)
                : LayeredRenderer.Render(ctx, usual, symbol => ShownContext(symbol, ctx, frame),
                    symbol => DrawnSettled(symbol, frame));
        }

        /// <summary>
        /// Where a departing exit's window opens, given the playhead now and how many seconds
        /// are left under it.
        /// </summary>
        internal static double ExitFloor(double end, double now, double left, double seconds)
        {
            // An end at or beyond where the run finishes, an end already behind the playhead, or
            // nothing left to play all fall back to the shared floor rather than a scaled one.
            if (end >= now + left || end <= now || left <= 0)
            {
                return EdgeExitFloor;
            }

            // The floor is the point before the exit's end that scales the seconds still under the
            // playhead onto the exit's own length. For example, end 10, now 8, left 4 and seconds
            // 2 give 10 - 2 * 2 / 4 = 9. The early return keeps this division away from a zero or
            // negative left.
            return end - (end - now) * seconds / left;
        }

        /// <summary>
        /// Drops the preview if its run has all played or no longer holds.
        /// </summary>
        internal void CheckEdgePreview()
        {
            CheckEdgePreview(_newAmbientClock.Elapsed.TotalSeconds);
        }

        internal void CheckEdgePreview(double ambient)
        {
            // The run can be swapped from another thread, so it is read once and then only that
            // instance is used.
            var run = Volatile.Read(in _edgeRun);
            if (run is null)
            {
                return;
            }

            // the length the run was read from, not whatever the buttons say now
            if (ambient - run.Start >= run.Length)
            {
                LetGoEdge(run, false);
                return;
            }

            // a play, a changed selection or a hidden panel cut a glance short, since what it was for has gone
            if (!EdgeHolds(run))
            {
                LetGoEdge(run, true);
            }
        }

        private void LetGoEdge(EdgeRun run, bool cut)
        {
            if (cut)
            {
                // a cut run is not remembered as the last one
                Interlocked.CompareExchange(ref _edgeLast, null, run);
            }

            // A compare-exchange clears the run only if it is still this one, so a glance started
            // in between is not dropped.
            Interlocked.CompareExchange(ref _edgeRun, null, run);
        }

        /// <summary>
        /// Backs out of a glance that was still running, so the caller's own cut isn't read
        /// as pressing it again.
        /// </summary>
        internal void CutEdgePreview()
        {
            var run = Volatile.Read(in _edgeRun);
            if (run is not null)
            {
                LetGoEdge(run, true);
            }
        }

        /// <summary>
        /// Whether the glance may go on: the selection is the one it was started with, the panel
        /// is visible, the playhead isn't playing, and its own check still agrees.
        /// </summary>
        private bool EdgeHolds(EdgeRun run)
        {
            // A new selection array, even one with the same contents, counts as changed.
            // SetSelection only assigns a new array when the contents differ.
            if (!ReferenceEquals(Volatile.Read(in _selection), run.Selection) || !_panelVisible || Volatile.Read(in _playhead).Playing)
            {
                return false;
            }

            // the drawings it was cut with; one edited while it ran leaves with what it was meant to show
            return run.Live?.Invoke() ?? true;
        }

        /// <summary>
        /// Whether the last glance counts as playing: one still running plays while it holds,
        /// and one that has stopped or been replaced counts as played.
        /// </summary>
        internal bool EdgePlaying()
        {
            if (Volatile.Read(in _edgeLast) is { } last)
            {
                // The run counts as still running only while it is the current run and its time
                // has not run out. Otherwise the last run reports as played.
                if (ReferenceEquals(Volatile.Read(in _edgeRun), last) && _newAmbientClock.Elapsed.TotalSeconds - last.Start < last.Length)
                {
                    return EdgeHolds(last);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// What the glance shows at this moment, or nothing.
        /// </summary>
        internal EdgeFrame? EdgePreviewAt(double ambient)
        {
            var run = Volatile.Read(in _edgeRun);
            if (run is null)
            {
                return null;
            }

            var elapsed = ambient - run.Start;
            if (elapsed >= run.Length)
            {
                return null;
            }

            // These are the same conditions as EdgeHolds, minus the live check, so a frame is
            // never drawn for a glance that has already lost its reason to exist.
            if (!ReferenceEquals(Volatile.Read(in _selection), run.Selection) || !_panelVisible || Volatile.Read(in _playhead).Playing)
            {
                return null;
            }

            // A negative elapsed time is clamped to zero, so a clock read slightly before Start
            // shows the first frame.
            var left = Math.Max(0, elapsed);

            // Previewed in two halves: the entrance in, then the ending out at its own length
            if (run.Exits is { } leaving)
            {
                var (whole, clock) = IntroOutroBar.WholeClock(run.Seconds, run.ExitSeconds, left);
                return whole
                    ? new EdgeFrame(run, clock, true, run.StandIns, run.Seconds)
                    : new EdgeFrame(run, clock, false, leaving, run.ExitSeconds);
            }

            return new EdgeFrame(run, IntroOutroBar.PreviewClock(run.Intro, run.Seconds, left), run.Intro, run.StandIns, run.Seconds);
        }

        /// <summary>
        /// A glance at what an edge does, from the playhead, without pressing it: the symbol is their
        /// clone carrying the edit to its motion, so the drawing rehearses what pressing it would do.
        /// <paramref name="live"/> is consulted while the glance runs.
        /// </summary>
        internal void PreviewEdge(System.Collections.Generic.IReadOnlyList<DrawingSymbol> members, IDrawingEffect effect,
            bool intro, string style, double seconds, Func<bool>? live = null)
        {
            var standins = new Dictionary<DrawingSymbol, DrawingSymbol>(ReferenceEqualityComparer.Instance);
            lock (_newPipelineLock)
            {
                foreach (var member in members)
                {
                    if (_newPipelineSymbols.Contains(member) && !standins.ContainsKey(member))
                    {
                        standins[member] = EdgeStandIn(member, effect, intro, style, seconds);
                    }
                }
            }

            Begin(standins.Count == 0 ? null : new EdgeRun(standins, intro, seconds, _newAmbientClock.Elapsed.TotalSeconds, _selection, live));
            NewLog.Info($"PREVIEW {(intro ? "intro" : "outro")} {style} {seconds:0.0##}s on {standins.Count}");
            InvalidateVisual();
        }

        /// <summary>
        /// Put up a glance, or put down the one that is up, as a single step; the last one is set
        /// to the same run.
        /// </summary>
        private void Begin(EdgeRun? run)
        {
            // The last run is written before the current one, so a reader that sees the new run
            // also finds it as the last one.
            Volatile.Write(ref _edgeLast, run);
            Volatile.Write(ref _edgeRun, run);
        }

        /// <summary>
        /// Both ways out of a drawing in one play: the entrance playing in, then the ending playing
        /// out and stopping where it stands.
        /// </summary>
        internal void PreviewWhole(System.Collections.Generic.IReadOnlyList<DrawingSymbol> members, IDrawingEffect effect,
            string introStyle, double introSeconds, string outroStyle, double outroSeconds, Func<bool>? live = null)
        {
            var starts = new Dictionary<DrawingSymbol, DrawingSymbol>(ReferenceEqualityComparer.Instance);
            var exits = new Dictionary<DrawingSymbol, DrawingSymbol>(ReferenceEqualityComparer.Instance);
            lock (_newPipelineLock)
            {
                foreach (var member in members)
                {
                    // Checking only the starts map is enough, because starts and exits always gain
                    // the same keys together.
                    if (_newPipelineSymbols.Contains(member) && !starts.ContainsKey(member))
                    {
                        starts[member] = EdgeStandIn(member, effect, true, introStyle, introSeconds);
                        exits[member] = EdgeStandIn(member, effect, false, outroStyle, outroSeconds);
                    }
                }
            }

            // A whole preview always starts as an intro run. The exit half is driven by Exits and
            // ExitSeconds.
            Begin(starts.Count == 0 ? null : new EdgeRun(starts, true, introSeconds, _newAmbientClock.Elapsed.TotalSeconds, _selection, live) { Exits = exits, ExitSeconds = outroSeconds });
            NewLog.Info($"PREVIEW whole {introStyle} {introSeconds:0.0##}s / {outroStyle} {outroSeconds:0.0##}s on {starts.Count}");
            InvalidateVisual();
        }

        /// <summary>
        /// A glance's copy of a drawn one: every pending edit carried, with the edge being tried set to the
        /// length and style the control says, and the other entrances switched off.
        /// </summary>
        internal static DrawingSymbol EdgeStandIn(DrawingSymbol member, IDrawingEffect? effect, bool intro,
            string style, double seconds)
        {
            // no entrance for the ending, and no ending for the entrance: the glance is one of the two
            static IntroSetting NoEntrance() => new() { Style = "none" };
            static OutroSetting NoExit() => new() { Style = "none" };

            var clone = member.Clone();
            // Pending edits are marked again on the clone, so the glance draws with edits not yet
            // committed.
            if (member.PendingEditKeys is { Count: > 0 } pending)
            {
                foreach (var key in pending)
                {
                    clone.MarkPendingEdit(key);
                }
            }
            // The style "none" means an instant edge, so no length is set.
            var instant = style == "none";
            var setting = !intro ? NoEntrance() : new IntroSetting { Style = style, Seconds = instant ? null : seconds };
            var ending = intro ? NoExit() : new OutroSetting { Style = style, Seconds = instant ? null : seconds };
            // The clone's own exit is cleared first. Only the branch below may set it again.
            clone.Outro = NoExit();
            var index = effect is null ? -1 : member.EffectIndexOf(effect);
            // The index comes from the member but is checked against the clone's effects, so a
            // slot missing or of another kind falls back to the drawing-level setting.
            var inSlot = index >= 0 && index < clone.Effects.Count && clone.Effects[index] is DrawingEffectBase;
            // For an exit, or when the effect's slot is tried, every effect entrance is switched
            // off, so only the tried setting plays.
            if (!intro || inSlot)
            {
                foreach (var memberEffect in clone.Effects)
                {
                    if (memberEffect is DrawingEffectBase upgraded)
                    {
                        upgraded.Intro = NoEntrance();
                    }
                }
            }

            if (inSlot)
            {
                // the slot being tried runs the setting
                var upgraded = (DrawingEffectBase)clone.Effects[index];
                clone.Intro = NoEntrance();
                upgraded.Intro = setting;
                upgraded.Outro = ending;
            }
            else
            {
                clone.Intro = setting;
                clone.Outro = ending;
            }

            // a drawing going is given a window that ends where it stands; one already stopped keeps that
            if (!intro && clone.Window.PauseFrame is null)
            {
                clone.Window = new TimelineWindow(clone.Window.From, TimelineWindow.PinnedEnd);
            }

            return clone;
        }

        /// <summary>
        /// The pass the glance and everything else share.
        /// </summary>
        internal List<DrawingSymbol> UsualPass(List<DrawingSymbol> renderList, Guid gone, DrawingSymbol? creating)
        {
            bool Keep(DrawingSymbol symbol, DrawingSymbol? creating)
            {
                return !ReferenceEquals(symbol, creating)
                    && Pauses.HostOf(symbol)?.Id == gone;
            }

            // With no gone id, the list is returned as it is, not copied. Otherwise this drops
            // the drawings the folded-away pause hosts, other than the one being created.
            return gone == Guid.Empty ? renderList : renderList.FindAll(symbol => !Keep(symbol, creating));
        }

        private void StartHandleDrag(DrawingSymbol symbol, EditHandle handle, SKPoint displacement, SKPoint rel)
        {
            _newDragging = true;
            _newDragSymbol = symbol;
            _newDragHandle = handle;
            _newDragDisp = displacement;
            _newLastRel = rel;
            _newDragStartRel = rel;
        }

        private void StartBodyDrag(DrawingSymbol symbol, SKPoint rel)
        {
            _newDragging = true;
            _newDragSymbol = symbol;
            _newDragHandle = null;
            _newLastRel = rel;
            _newDragStartRel = rel;
            var disp = ShownDisplacement(symbol);
            // The grab point is stored relative to the shown displacement, so the part drag later
            // finds the part under the cursor and not its unshifted place.
            _newPartGrabRel = new SKPoint(rel.X - disp.X, rel.Y - disp.Y);
        }

        private bool TryStartActiveGizmoDrag(SKPoint rel)
        {
            var sym = _activeGizmoSymbol;
            if (sym == null || Array.IndexOf(_selection, sym) < 0 || !SymbolInteractive(sym))
            {
                return false;
            }

            // The active gizmo's hit radius is wider than the ordinary handle radius used in
            // OwnHandleAt and TryStartRegionHandleDrag.
            const float hitRadiusN = 0.023624998f;
            if (_activeOwnHandle != null)
            {
                var disp = ShownDisplacement(sym);
                foreach (var h in HandlesOf(sym))
                {
                    // Only the active handle is considered. If it is hidden or missed, the press
                    // does not fall through to another handle.
                    if (!IsActiveOwnGizmo(sym, h.Id))
                    {
                        continue;
                    }

                    if (h.Hidden)
                    {
                        return false;
                    }

                    if (!OwnHandleHit(sym, h, disp, rel, hitRadiusN))
                    {
                        return false;
                    }

                    StartHandleDrag(sym, h, disp, rel);
                    if (OpenPageForHandle(sym, h))
                    {
                        _sidebar.Update();
                    }

                    return true;
                }

                return false;
            }

            if (_activeRegionHandle != null)
            {
                foreach (var rh in GetRegionHandles(sym))
                {
                    if (!string.Equals(rh.Id, _activeRegionHandle, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (HandleHitDist(rel.X - rh.Position.X, rel.Y - rh.Position.Y) <= hitRadiusN)
                    {
                        StartHandleDrag(sym, rh, default, rel);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Whether this press opened the effect page of the handle's effect.
        /// </summary>
        private bool OpenPageForHandle(DrawingSymbol symbol, EditHandle handle)
        {
            if (handle.Id is not { } id || !DrawingSymbol.TryParseFxKey(id, out var idx, out _))
            {
                return false;
            }

            // Any selection other than exactly this one drawing is replaced by it before its
            // effect page opens.
            if (_selection.Length != 1 || !ReferenceEquals(symbol, FirstSelected))
            {
                Select(symbol);
            }
            // already open on the only selected drawing: nothing to open
            else if (_sidebar.IsEffectPageOpen(idx))
            {
                return false;
            }

            _sidebar.OpenEffectPage(idx);
            NewLog.Info($"EFFECT page open via gizmo {handle.Id}");
            return true;
        }

        private bool TryStartOwnHandleDrag(SKPoint rel)
        {
            foreach (var sym in SelectedTopFirst())
            {
                var disp = ShownDisplacement(sym);
                if (OwnHandleAt(sym, rel, disp) is { } h)
                {
                    StartHandleDrag(sym, h, disp, rel);
                    _activeGizmoSymbol = sym;
                    _activeOwnHandle = h.Id;
                    _activeRegionHandle = null;
                    if (OpenPageForHandle(sym, h))
                    {
                        _sidebar.Update();
                    }

                    return true;
                }
            }

            return false;
        }

        private EditHandle? OwnHandleAt(DrawingSymbol symbol, SKPoint rel, SKPoint displacement)
        {
            if (!SymbolInteractive(symbol))
            {
                return null;
            }

            foreach (var h in HandlesOf(symbol))
            {
                if (!h.Hidden && OwnHandleHit(symbol, h, displacement, rel, 0.015749998f))
                {
                    return h;
                }
            }

            return null;
        }

        /// <summary>
        /// The handles a symbol's effects show, at the user's level: an effect outside the license
        /// shows no gizmo.
        /// </summary>
        private IEnumerable<EditHandle> HandlesOf(DrawingSymbol symbol)
        {
            // Handles without an effect key always show. An effect key pointing past the effect
            // list hides the handle.
            return symbol.GetAllHandles().Where(h => h.Id is not { } id || !DrawingSymbol.TryParseFxKey(id, out var index, out _)
                                                     || index < symbol.Effects.Count && Gate.CanEffect(symbol.Effects[index]));
        }

        private (int Index, int PassIdx) HitEffect(DrawingSymbol symbol, SKPoint rel, bool postSlot)
        {
            // an effect outside the license lets through: the drawing beneath it is reachable again
            var hit = symbol.HitEffect(ShownContext(symbol), rel, postSlot);
            // This index is used against the live effect list, so the hit must come from the same
            // symbol.
            return hit.index < 0 || Gate.CanEffect(symbol.Effects[hit.index]) ? hit : (-1, -1);
        }

        private bool TryStartRegionHandleDrag(DrawingSymbol symbol, SKPoint rel, bool offsetWins = false)
        {
            static bool Eligible(EditHandle handle, bool cornersOnly) => !cornersOnly
                || handle.Kind == HandleKind.Resize || IsPitchHandle(handle);

            if (!SymbolInteractive(symbol))
            {
                return false;
            }

            foreach (var h in GetRegionHandles(symbol))
            {
                if (!Eligible(h, offsetWins))
                {
                    continue;
                }

                var hitDist = h.Kind == HandleKind.Resize ? 0.015749998f : 0.015749998f;
                if (HandleHitDist(h.Position.X - rel.X, h.Position.Y - rel.Y) <= hitDist)
                {
                    StartHandleDrag(symbol, h, default, rel);
                    _activeGizmoSymbol = symbol;
                    _activeOwnHandle = null;
                    _activeRegionHandle = h.Id;
                    return true;
                }
            }

            return false;
        }

        private void Select(DrawingSymbol? symbol)
        {
            SetSelection(symbol == null ? Array.Empty<DrawingSymbol>() : new[] { symbol });
        }

        private void SetSelection(DrawingSymbol[] symbols)
        {
            // Any selection change drops the selected band, even when the selection turns out to
            // be unchanged.
            _selectedBand = Guid.Empty;

            // A selection that kept an unlicensed drawing would tell the toolbar it could be edited.
            if (Array.Exists(symbols, symbol => !Gate.Editable(symbol)))
            {
                var kept = Array.FindAll(symbols, Gate.Editable);
                NewLog.Info($"SELECT skipped {symbols.Length - kept.Length} unlicensed");
                symbols = kept;
            }

            // An unchanged selection returns before the undo run is flushed or anyone is notified.
            if (symbols.Length == _selection.Length && symbols.SequenceEqual(_selection))
            {
                return;
            }

            // The pending undo run is closed first, so edits made under the old selection are not
            // merged with the next ones.
            _undo.FlushPendingRun();
            _selection = symbols;
            SelectionToRecents();
            InvalidateVisual();

            // The effect page is tied to a single drawing, so a group selection closes it.
            if (symbols.Length > 1)
            {
                _sidebar.CloseEffectPage();
                NewLog.Info($"SELECT group n={symbols.Length} first={symbols[0].GetType().Name}");
            }
        }

        private void SelectionToRecents()
        {
            // nothing here yet (the tests start one without a model): the recents row fills in later
            DVM?.DrawnSelectionChanged(_selection, InDocument);
        }

        /// <summary>
        /// Whether <paramref name="symbol"/> is one of the document's own, as opposed to one on the
        /// tray.
        /// </summary>
        private bool InDocument(DrawingSymbol symbol)
        {
            lock (_newPipelineLock)
            {
                return _newPipelineSymbols.Contains(symbol);
            }
        }

        internal DrawingSymbol? TopmostSymbolAt(SKPoint rel, bool anyKind = false)
        {
            var snapshot = SymbolsSnapshot();
            // Drawings are checked from the top of the list down, so the topmost hit wins. An
            // effect hit takes priority over a shape hit.
            for (var i = snapshot.Count - 1; i >= 0; i--)
            {
                var sym = snapshot[i];
                if ((anyKind ? SymbolInteractive(sym) : Touchable(sym)) && HitEffect(sym, rel, postSlot: true).Index >= 0)
                {
                    return sym;
                }
            }

            // First without interior-only hits, then with them; non-fill drawings before fills.
            const int rules = 2;
            const int fillKinds = 2;
            for (var rule = 0; rule < rules; rule++)
            {
                for (var fillIdx = 0; fillIdx < fillKinds; fillIdx++)
                {
                    var isFillSym = fillIdx == 1;
                    for (var i = snapshot.Count - 1; i >= 0; i--)
                    {
                        var sym = snapshot[i];
                        if (sym.IsChromaKeyOn != isFillSym)
                        {
                            continue;
                        }

                        if ((anyKind ? SymbolInteractive(sym) : Touchable(sym)) && HitsShown(sym, rel))
                        {
                            // The first rule skips drawings hit only in their interior, so an
                            // outline beneath a filled shape can still be picked.
                            if (rule == 0 && InteriorOnlyHit(sym, rel))
                            {
                                continue;
                            }

                            return sym;
                        }
                    }
                }
            }

            return null;
        }

        private bool NewPointerPressed(SKPoint rel)
        {
            _newPartDrag = null;
            _newPartGrabRel = null;
            _newPressOpenedEffectPage = false;
            NewPointerPressedCore(rel);
            // The gesture's undo state and playhead are captured only when a drag actually
            // started.
            if (_newDragging)
            {
                BeginCanvasDrag();
            }

            // The press is consumed by a drag, by an opened effect page, or when the press
            // toggles.
            return _newDragging || _newPressOpenedEffectPage || _pressToggles;
        }

        private void BeginCanvasDrag()
        {
            _gestureUndoState = _undo.Capture();
            _newDragAt = _playhead.At;
            ShowPlacement(null);
        }

        /// <summary>
        /// Opens the canvas drag's key bracket at the first real move, not on 'down', so a plain
        /// click leaves nothing behind.
        /// </summary>
        private void OpenDragAtFirstMove()
        {
            // This runs once per drag. Later moves return at once.
            if (_newDragMoved || _newDragSymbol is not { } drag)
            {
                return;
            }

            _newDragMoved = true;
            OpenKeyBracket(drag);

            if (_newDragHandle == null && _newPartGrabRel is { } grab)
            {
                _newPartDrag = drag.BeginPartDrag(grab);
                if (_newPartDrag != null)
                {
                    NewLog.Info($"PART drag {drag.GetType().Name} grab=({grab.X:0.###},{grab.Y:0.###})");
                }
            }

            ResolveFollowers(drag);
            BeginSnap(drag);
        }

        private void ResolveFollowers(DrawingSymbol leader)
        {
            _followers.Clear();

            // Followers are only resolved for groups, and never while an offset or region drag
            // owns the gesture.
            if (_selection.Length < 2 || _newOffsetDragTarget != null || _newRegionDragTarget != null)
            {
                return;
            }

            // Region handles, effect handles and handles the leader doesn't lead with drag it alone.
            if (_newDragHandle is { } handle)
            {
                if (handle.Id is not { } id || id.StartsWith("region:", StringComparison.Ordinal)
                    || DrawingSymbol.TryParseFxKey(id, out _, out _) || !leader.LeadsGroup(handle))
                {
                    return;
                }
            }

            // What the grabbed handle says is under the cursor, captured now because the leader's
            // pose is about to change out from under it.
            if (_newDragHandle is { } leaderHandle)
            {
                // The leader's box size is taken before it moves, because resizing followers is
                // measured against it.
                _leaderBoxAtGrab = leader.ResizedBox(leaderHandle).Size;
            }

            foreach (var member in _selection)
            {
                if (ReferenceEquals(member, leader) || !SymbolInteractive(member))
                {
                    continue;
                }
                if (_newDragHandle is { } h)
                {
                    var ownGrow = h.Kind == HandleKind.Resize && member.Grows;
                    var ownMove = h.Kind == HandleKind.Move;
                    // A follower without a matching handle still joins when a resize grows it or
                    // the handle is a move.
                    if (member.FollowingHandle(h) is null && !ownGrow && !ownMove)
                    {
                        continue;
                    }

                    OpenKeyBracket(member);
                    var own = member.FollowingHandle(h); // no handle → grows through the box
                    _followers.Add(new Follower { Symbol = member, Handle = own, Grows = own is null && ownGrow });
                }
                else if (_newPartDrag is { } part)
                {
                    // Members without a matching part are left where they are.
                    if (part.Id is null || member.BeginPartDrag(part.Id) is null)
                    {
                        continue;
                    }

                    OpenKeyBracket(member);
                    _followers.Add(new Follower { Symbol = member, Part = member.BeginPartDrag(part.Id) });
                }
                else
                {
                    OpenKeyBracket(member);
                    _followers.Add(new Follower { Symbol = member });
                }
            }

            if (_followers.Count > 0)
            {
                NewLog.Info($"GROUP drag {_newDragHandle?.Id ?? _newPartDrag?.Id ?? "body"} n={_followers.Count + 1}");
            }
        }

        /// <summary>
        /// Where a follower should go: displaced by exactly how far the leader's handle has travelled,
        /// or, for two rotate handles with pivots, turned by how far the leader has turned around its own pivot.
        /// </summary>
        internal static SKPoint FollowTarget(EditHandle leader, SKPoint leaderTarget, EditHandle follower, float aspect)
        {
            if (leader.Kind == HandleKind.Rotate && follower.Kind == HandleKind.Rotate
                && leader.Pivot is { } lp && follower.Pivot is { } fp)
            {
                // The turn is the angle the leader's handle swept around the leader's own pivot,
                // with aspect applied so the angles are measured in screen proportions.
                var turn = GizmoMath.AngleDegRel(lp, leaderTarget, aspect) - GizmoMath.AngleDegRel(lp, leader.Position, aspect);
                return GizmoMath.RotateRel(follower.Position, fp, turn, aspect);
            }

            return new SKPoint(follower.Position.X + leaderTarget.X - leader.Position.X, follower.Position.Y + leaderTarget.Y - leader.Position.Y);
        }
    }
}

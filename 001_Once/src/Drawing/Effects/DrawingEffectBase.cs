using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;
using Once.Drawing.Animation;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Effects
{
    /// <summary>
    /// Base for drawing effects. An effect is visible when playback time falls inside at least
    /// one of its visibility windows; with no windows configured it is always visible.
    /// </summary>
    public abstract class DrawingEffectBase : IDrawingEffect
    {
        /// <summary>
        /// Window lists are never mutated in place: every edit builds a new list and swaps the
        /// reference, so readers that copy the field once (IsVisibleAt, EdgeWindow, NoteVisibility)
        /// see one consistent list throughout a pass.
        /// </summary>
        private List<TimelineWindow> _windows = new List<TimelineWindow>();
        private IntroArrival _introArrival;
        private bool _wasInWindowLastPass;

        [JsonIgnore]
        public Guid Id { get; } = Guid.NewGuid();

        public abstract IDrawingEffect Clone();

        public List<TimelineWindow> VisibilityWindows
        {
            get => _windows;
            // Assigning null stores an empty list, which means always visible.
            set => _windows = value ?? new List<TimelineWindow>();
        }

        public void AddWindow(TimelineWindow window)
        {
            var updated = new List<TimelineWindow>(_windows) { window };
            // Windows are kept ordered by start, so EdgeWindow's first containing window is the
            // earliest-starting one.
            updated.Sort((left, right) => left.From.CompareTo(right.From));
            _windows = updated;
            RaiseChanged();
        }

        public void ReplaceWindow(int index, TimelineWindow window)
        {
            // Out-of-range indexes are ignored silently and raise no Changed event.
            if (index < 0 || index >= _windows.Count) return;
            // Replacement does not re-sort, so a window moved past its neighbours leaves the list
            // out of start order.
            var updated = new List<TimelineWindow>(_windows) { [index] = window };
            _windows = updated;
            RaiseChanged();
        }

        public void RemoveWindowAt(int index)
        {
            if (index < 0 || index >= _windows.Count) return;
            var updated = new List<TimelineWindow>(_windows);
            updated.RemoveAt(index);
            _windows = updated;
            RaiseChanged();
        }

        public bool IsVisibleAt(TimelineTime time)
        {
            var windows = _windows;
            // No windows means no restriction, so an empty list makes the effect visible at every
            // time.
            if (windows.Count == 0) return true;
            for (int index = 0; index < windows.Count; index++)
            {
                if (windows[index].Contains(time)) return true;
            }
            return false;
        }

        private IntroSetting _intro = new IntroSetting();
        private OutroSetting _outro = new OutroSetting();

        public IntroSetting Intro
        {
            get => _intro;
            set => _intro = value ?? new IntroSetting();
        }

        public OutroSetting Outro
        {
            get => _outro;
            set => _outro = value ?? new OutroSetting();
        }

        [JsonIgnore][System.Runtime.Serialization.IgnoreDataMember]
        public virtual double NaturalIntroSeconds => 0.0;

        [JsonIgnore][System.Runtime.Serialization.IgnoreDataMember]
        public bool HasNaturalIntro => NaturalIntroSeconds > 0.0;

        [JsonIgnore][System.Runtime.Serialization.IgnoreDataMember]
        public virtual double NaturalOutroSeconds => 0.0;

        [JsonIgnore][System.Runtime.Serialization.IgnoreDataMember]
        public double EffectiveIntroSeconds => IntroOutroStyles.EffectiveIntroSeconds(_intro, NaturalIntroSeconds);

        [JsonIgnore][System.Runtime.Serialization.IgnoreDataMember]
        public double EffectiveOutroSeconds => IntroOutroStyles.EffectiveOutroSeconds(_outro, NaturalOutroSeconds);

        /// <summary>
        /// Starts at negative infinity so the first pass inside a window always counts as a fresh
        /// arrival.
        /// </summary>
        private double _lastInWindowAmbient = double.NegativeInfinity;

        /// <summary>
        /// The presentation-time span of the window, resolved against the symbol's current
        /// timer window. Null when the symbol has no timer window or the window resolves to
        /// nothing.
        /// </summary>
        public static (double Start, double End)? ResolveWindowPres(TimelineWindow win, DrawingSymbol owner, PauseTimeline pauses, double frameSeconds)
        {
            // The window is resolved against the symbol's current timer window, so a symbol with
            // no timer at this frame yields null before the window is consulted.
            var now = owner.ResolvedWindow(frameSeconds);
            if (!now.HasValue) return null;
            var clock = win.Resolve(now);
            return clock?.Presentation(pauses);
        }

        /// <summary>
        /// A window of <paramref name="seconds"/> presentation seconds starting at
        /// <paramref name="nowPres"/>, mapped to clock time through the pauses. Null when
        /// <paramref name="nowPres"/> lies outside the owner's span or the window would reach
        /// the owner's end.
        /// </summary>
        public static TimelineWindow? DefaultWindowAt(double seconds, double nowPres, double ownerStartPres, double ownerEndPres, PauseTimeline pauses)
        {
            if (nowPres < ownerStartPres || nowPres > ownerEndPres) return null;
            // With an end of 5.0 and a 2-second window, nowPres 3.0 gives 5.0, which reaches the
            // end and returns null; an infinite end never blocks.
            if (!double.IsInfinity(ownerEndPres) && nowPres + seconds >= ownerEndPres) return null;
            bool hasPauses = pauses != null && !pauses.IsEmpty;
            // Without pauses, clock and presentation time are the same, so the presentation value
            // is used directly as clock time.
            var from = hasPauses ? pauses.FromPresentation(nowPres) : new TimelineTime(nowPres, 0.0);
            var to = hasPauses ? pauses.FromPresentation(nowPres + seconds) : new TimelineTime(nowPres + seconds, 0.0);
            return new TimelineWindow(from, to);
        }

        /// <summary>
        /// Fixed length of a newly added effect's default visibility window, or null for none.
        /// </summary>
        [JsonIgnore][System.Runtime.Serialization.IgnoreDataMember]
        public virtual double? DefaultWindowSeconds => null;

        /// <summary>
        /// The presentation span the edges resolve against: the span of the first window that
        /// contains the current time, else the symbol's whole span with its start raised to the
        /// intro floor; -infinity and +infinity where the symbol has no timer. IsInWindow tells
        /// whether a containing window was found.
        /// </summary>
        private (double Start, double End, bool IsInWindow) EdgeWindow(RenderContext ctx, DrawingSymbol owner)
        {
            var windows = _windows;
            if (windows.Count > 0)
            {
                for (int index = 0; index < windows.Count; index++)
                {
                    if (!windows[index].Contains(ctx.Now)) continue;
                    var pres = ResolveWindowPres(windows[index], owner, ctx.Pauses, ctx.FrameSeconds);
                    if (pres.HasValue) return (pres.Value.Start, pres.Value.End, true);
                }
            }
            // Infinite bounds stand for an unbounded span; OutroRemaining treats an infinite end
            // as no outro.
            double start = double.NegativeInfinity;
            double end = double.PositiveInfinity;
            var bounds = owner.ResolvedPres(ctx.Pauses, ctx.FrameSeconds);
            if (bounds.HasValue)
            {
                double symbolStart = bounds.Value.Start;
                double symbolEnd = bounds.Value.End;
                // The intro floor lifts the start, so an intro never resolves against time before
                // ctx.IntroFloor.
                start = Math.Max(symbolStart, ctx.IntroFloor);
                end = symbolEnd;
            }
            return (start, end, false);
        }

        internal void NoteVisibility(bool ownerVisible, TimelineTime now, double ambientTime)
        {
            var windows = _windows;
            // Windows only count when the owner is visible and the effect has at least one window;
            // with none configured there is no window edge to arrive at.
            bool inWindow = ownerVisible && windows.Count > 0 && IsVisibleAt(now);
            if (inWindow)
            {
                // The intro replays only when entering a window after more than 0.5 ambient
                // seconds outside one; a shorter gap, such as adjacent windows or a brief dropout,
                // keeps the running intro.
                if (!_wasInWindowLastPass && ambientTime - _lastInWindowAmbient > 0.5)
                {
                    _introArrival.Rearm();
                }
                _lastInWindowAmbient = ambientTime;
            }
            _wasInWindowLastPass = inWindow;
        }

        protected double IntroTime(RenderContext ctx, DrawingSymbol owner)
        {
            // An explicit clock override wins over both window and symbol timing.
            if (ctx.IntroClockOverride is double overrideTime) return overrideTime;
            var edge = EdgeWindow(ctx, owner);
            // Outside any window the symbol's own intro timing applies.
            if (!edge.IsInWindow) return owner.IntroTime(ctx);

            // The effect's own clock starts at 0 when its window begins.
            double raw = Math.Max(0.0, owner.ClockFor(ctx) - edge.Start);
            return _introArrival.Resolve(raw, ctx, IntroArrival.ReplayWindow(EffectiveIntroSeconds));
        }

        protected double NaturalIntroTime(RenderContext ctx, DrawingSymbol owner)
        {
            // Only meaningful for the natural intro style.
            if (IntroOutroStyles.CanonicalIntro(_intro.Style) != "natural") return 3600.0;
            double effective = EffectiveIntroSeconds;
            double natural = NaturalIntroSeconds;
            if (effective <= 0.0 || natural <= 0.0) return IntroTime(ctx, owner);
            // Rescales time so the natural animation plays across the effective length; with
            // natural 1 s and effective 2 s, 1.5 s in maps to 0.75 s.
            return IntroTime(ctx, owner) * (natural / effective);
        }

        public double RawIntroProgress(RenderContext ctx, DrawingSymbol owner)
        {
            double duration = EffectiveIntroSeconds;
            // A zero or negative length means no intro, so the effect counts as fully arrived.
            if (duration <= 0.0) return 1.0;
            return Math.Clamp(IntroTime(ctx, owner) / duration, 0.0, 1.0);
        }

        public double OutroRemaining(RenderContext ctx, DrawingSymbol owner)
        {
            double duration = EffectiveOutroSeconds;
            if (duration <= 0.0) return 1.0;
            var edge = EdgeWindow(ctx, owner);
            double start = edge.Start;
            // The outro ends at whichever comes first: the window end or the context's outro
            // ceiling.
            double end = Math.Min(edge.End, ctx.OutroCeiling);
            if (double.IsInfinity(end)) return 1.0;
            double begin = end - duration;
            if (!double.IsInfinity(start))
            {
                double endOfIntro = start + EffectiveIntroSeconds;
                // When window is shorter than intro plus outro, the outro starts where the intro
                // ends instead of overlapping it; with start 0, end 3, intro 2 and outro 2, begin
                // moves from 1 to 2.
                if (begin < endOfIntro && endOfIntro < end) begin = endOfIntro;
            }
            if (end <= begin) return 1.0;
            // Returns 1 before the outro begins and falls to 0 at the end.
            return Math.Clamp((end - owner.ClockFor(ctx)) / (end - begin), 0.0, 1.0);
        }

        public void Draw(RenderContext ctx, DrawingSymbol owner)
        {
            string intro = IntroOutroStyles.CanonicalIntro(_intro.Style);
            string outro = IntroOutroStyles.CanonicalOutro(_outro.Style);
            // Progress is computed only for styles that animate it; other styles get 1, meaning no
            // effect on alpha or scale.
            double introProgress = (intro == "fade" || intro == "expand")
                ? RawIntroProgress(ctx, owner) : 1.0;
            double outroRemaining = (outro == "fade" || outro == "shrink")
                ? OutroRemaining(ctx, owner) : 1.0;
            var edges = LayeredRenderer.EdgeFactors(_intro, introProgress, _outro, outroRemaining);
            float alpha = edges.Item1;
            float scale = edges.Item2;
            // Fully opaque at full scale draws directly, avoiding the wrapped layer.
            if (alpha >= 1f && scale >= 1f)
            {
                DrawCore(ctx, owner);
                return;
            }
            // Invisible or collapsed content is not drawn at all and is reported as skipped.
            if (alpha <= 0f || scale <= 0f)
            {
                OnDrawSkipped(ctx, owner);
                return;
            }
            DrawEdged(ctx, owner, alpha, scale);
            // Nearly transparent content is still drawn, but also reported as skipped.
            if (alpha < MinHitAlpha) OnDrawSkipped(ctx, owner);
        }

        /// <summary>
        /// Below this opacity an edge-animated effect is also reported as skipped.
        /// </summary>
        public const float MinHitAlpha = 0.05f;

        protected abstract void DrawCore(RenderContext ctx, DrawingSymbol owner);

        protected virtual void OnDrawSkipped(RenderContext ctx, DrawingSymbol owner)
        {
        }

        /// <summary>
        /// Draws the effect's content wrapped at the given alpha and scale around the owner's
        /// visual root.
        /// </summary>
        protected virtual void DrawEdged(RenderContext ctx, DrawingSymbol owner, float alpha, float scale)
        {
            // Scaling is applied around the owner's visual root using the canvas's current matrix.
            LayeredRenderer.DrawWrapped(ctx, ctx.Canvas.TotalMatrix, alpha, scale, owner.VisualRoot(ctx), nested => DrawCore(nested, owner));
        }

        /// <summary>
        /// Raised whenever an authored setting changes, so the document can be updated.
        /// </summary>
        public event EventHandler Changed;

        protected void RaiseChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        protected bool SetField<T>(ref T field, T value)
        {
            // Equal values raise no Changed event, so re-setting a field does not mark the
            // document changed.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            RaiseChanged();
            return true;
        }

        private bool _chromaKeyed = true;

        /// <summary>
        /// Whether the effect renders behind player tokens. True is the default; the sidebar
        /// exposes it as a "Behind players" toggle.
        /// </summary>
        public bool ChromaKeyed
        {
            get => _chromaKeyed;
            set => SetField(ref _chromaKeyed, value);
        }

        /// <summary>
        /// Standard appearance property exposing <see cref="ChromaKeyed"/> in the drawing
        /// sidebar.
        /// </summary>
        protected EditProperty ChromaProperty()
        {
            return new EditProperty<bool>(
                EditPropertyKind.Toggle,
                ChromaKey,
                "Behind players",
                () => ChromaKeyed,
                value => ChromaKeyed = value)
            { LabelKey = "DrawSidebar_BehindPlayers" };
        }

        private const string ChromaKey = "chroma";

        internal bool ChromaKeyedAt(RenderContext ctx, DrawingSymbol owner, int fxIndex)
        {
            // A timeline can override the flag per moment; without one only the authored value
            // applies.
            if (owner.Timeline != null) return ResolveBool(ctx, owner, fxIndex, ChromaKey, _chromaKeyed);
            return _chromaKeyed;
        }

        bool IDrawingEffect.ChromaKeyedAt(RenderContext ctx, DrawingSymbol owner, int fxIndex)
        {
            return ChromaKeyedAt(ctx, owner, fxIndex);
        }

        /// <summary>
        /// Called by the owning symbol when a node is inserted at <paramref name="index"/>.
        /// </summary>
        protected internal virtual void OwnerNodeInserted(DrawingSymbol owner, int index)
        {
        }

        /// <summary>
        /// Called by the owning symbol after the node at <paramref name="index"/> was removed.
        /// </summary>
        protected internal virtual void OwnerNodeRemoved(DrawingSymbol owner, int index)
        {
        }

        void IDrawingEffect.NoteVisibility(bool ownerVisible, TimelineTime now, double ambientTime)
        {
            NoteVisibility(ownerVisible, now, ambientTime);
        }

        void IDrawingEffect.OwnerNodeInserted(DrawingSymbol owner, int index)
        {
            OwnerNodeInserted(owner, index);
        }

        void IDrawingEffect.OwnerNodeRemoved(DrawingSymbol owner, int index)
        {
            OwnerNodeRemoved(owner, index);
        }

        // Per-effect attribute resolution: a value keyed in the symbol's timeline, else the
        // authored field. Keys are "fx:<effect index>:<attribute>".
        protected float ResolveFloat(RenderContext ctx, DrawingSymbol owner, string key, float authored)
        {
            return ResolveFloat(ctx, owner, owner.EffectIndexOf(this), key, authored);
        }

        protected SKColor ResolveColor(RenderContext ctx, DrawingSymbol owner, string key, SKColor authored)
        {
            return ResolveColor(ctx, owner, owner.EffectIndexOf(this), key, authored);
        }

        protected static float ResolveFloat(RenderContext ctx, DrawingSymbol owner, int fxIndex, string key, float authored)
        {
            // A negative index means the effect is not attached to the owner, so no timeline key
            // exists and the authored value is used.
            return fxIndex >= 0 ? owner.EffectiveFloat("fx:" + fxIndex + ":" + key, ctx, authored) : authored;
        }

        protected static SKColor ResolveColor(RenderContext ctx, DrawingSymbol owner, int fxIndex, string key, SKColor authored)
        {
            return fxIndex >= 0 ? owner.EffectiveColor("fx:" + fxIndex + ":" + key, ctx, authored) : authored;
        }

        protected static bool ResolveBool(RenderContext ctx, DrawingSymbol owner, int fxIndex, string key, bool authored)
        {
            return fxIndex >= 0 ? owner.EffectiveBool("fx:" + fxIndex + ":" + key, ctx, authored) : authored;
        }

        protected static string ResolveText(RenderContext ctx, DrawingSymbol owner, int fxIndex, string key, string authored)
        {
            return fxIndex >= 0 ? owner.EffectiveText("fx:" + fxIndex + ":" + key, ctx, authored) : authored;
        }

        protected static SKPoint ResolvePoint(RenderContext ctx, DrawingSymbol owner, int fxIndex, string key, SKPoint authored)
        {
            return fxIndex >= 0 ? owner.EffectivePoint("fx:" + fxIndex + ":" + key, ctx, authored) : authored;
        }

        /// <summary>
        /// Whether this effect has authored positional data that a reset can discard.
        /// </summary>
        public virtual bool HasPlacement => false;

        /// <summary>
        /// Discards all positional data. The base has none.
        /// </summary>
        public virtual void ClearPlacement()
        {
        }

        /// <summary>
        /// Whether this effect may be attached to the given symbol.
        /// </summary>
        public virtual bool CanAttach(DrawingSymbol owner) => true;

        /// <summary>
        /// Inspector properties of the effect. The base reports none.
        /// </summary>
        public virtual IEnumerable<EditProperty> GetEditProperties() => Array.Empty<EditProperty>();

        /// <summary>
        /// Draggable handles in the owning symbol's local coordinate space. The base reports
        /// none.
        /// </summary>
        public virtual IEnumerable<EditHandle> GetHandles(DrawingSymbol owner) => Array.Empty<EditHandle>();

        /// <summary>
        /// Drag-driven values of the effect. The base exposes none.
        /// </summary>
        public virtual IEnumerable<DragValue> DragValues() => Array.Empty<DragValue>();

        /// <summary>
        /// Connector lines in the owning symbol's local coordinate space. The base reports
        /// none.
        /// </summary>
        public virtual IEnumerable<(SKPoint From, SKPoint To)> GetLeaderLines(DrawingSymbol owner)
            => Array.Empty<(SKPoint From, SKPoint To)>();

        /// <summary>
        /// Index of the authored geometry item whose hit target contains
        /// <paramref name="relativePoint"/>, given in the owning symbol's local coordinate
        /// space, or -1 for none.
        /// </summary>
        public virtual int HitTest(DrawingSymbol owner, SKPoint relativePoint) => -1;

        protected void CopyBaseTo(DrawingEffectBase target)
        {
            // Clones receive their own window list and intro/outro settings, so edits to a clone
            // do not reach the original through these; Id is not copied and stays distinct.
            target._windows = new List<TimelineWindow>(_windows);
            target._intro = _intro.Clone();
            target._outro = _outro.Clone();
            target._chromaKeyed = _chromaKeyed;
        }

        /// <summary>
        /// Preview of the effect for the gallery, drawn into a surface of the given size. The
        /// base draws nothing.
        /// </summary>
        public virtual void DrawPreview(SKCanvas canvas, SKSize size)
        {
        }

        protected static int BeginScreenSpace(RenderContext ctx)
        {
            // Callers pass the returned save count back to the canvas's restore call to undo the
            // identity matrix.
            int save = ctx.Canvas.Save();
            ctx.Canvas.SetMatrix(SKMatrix.Identity);
            return save;
        }

        /// <summary>
        /// Ratio of canvas height to a reference height of 828; at height 1656 it is 2.
        /// </summary>
        protected static float CanvasScale(RenderContext ctx) => ctx.CanvasSize.Height / 828f;
    }
}

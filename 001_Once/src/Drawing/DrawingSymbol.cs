using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Effects;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using SkiaSharp;

namespace Once.Drawing;

public abstract class DrawingSymbol : INotifyPropertyChanged
{
    [JsonIgnore]
    [IgnoreDataMember]
    public Guid Id { get; } = Guid.NewGuid();

    // Every effect currently attached, in attachment order (index 0 = attached first). Mutations go through
    // AddEffect/InsertEffect/RemoveEffect/MoveEffect so the snapshot below always matches this list.
    private readonly List<IDrawingEffect> _effects = new();

    // Copy-on-write snapshot of _effects (PublishEffects); the mutators stay the only writers.
    private volatile IDrawingEffect[] _effectSnap = Array.Empty<IDrawingEffect>();

    // Ambient time at which the symbol was first seen visible; NaN = not yet started.
    private double _ambientBirth = double.NaN;
    private bool _wasVisibleLastPass;
    // Ambient time of the last pass the symbol was drawn in.
    private double _lastVisibleAmbient = double.NegativeInfinity;

    /// <summary>
    /// This is a struct field, so calls like Rearm change this instance's copy in place.
    /// </summary>
    private IntroArrival _introArrival;

    /// <summary>Natural intro clock reported once the intro counts as settled.</summary>
    internal const double IntroSettledSeconds = 3600d;

    /// <summary>Authored animation (default is a static animation).</summary>
    public IAnimation Animation { get => _animation; set => SetField(ref _animation, value ?? new StaticAnimation()); }
    private IAnimation _animation = new StaticAnimation();

    public abstract void DrawPreview(SKCanvas canvas, SKSize size);

    /// <summary>Bounding box in symbol-local coordinates.</summary>
    public abstract SKRect GetBoundingBox();

    public abstract DrawingSymbol Clone();

    public SKPoint Position { get; set; }

    /// <summary>
    /// Live window on the video clock. TimelineWindow.Whole = whole timeline.
    /// </summary>
    public TimelineWindow Window { get => _window; set => SetField(ref _window, value); }
    private TimelineWindow _window = TimelineWindow.Whole;

    public double GlobalOpacity { get => _globalOpacity; set => SetField(ref _globalOpacity, value); }
    private double _globalOpacity = 1.0;

    private bool _isChromaKeyOn;

    public bool IsChromaKeyOn
    {
        get => _isChromaKeyOn;
        // Kinds that don't support chroma keying never turn it on.
        set => SetField(ref _isChromaKeyOn, value && SupportsChromaKey);
    }

    /// <summary>
    /// Declares whether this kind renders the chroma-key path at all; kinds that don't override this to false.
    /// </summary>
    [JsonIgnore]
    [IgnoreDataMember]
    public virtual bool SupportsChromaKey => true;

    // Effect composition.

    [JsonIgnore]
    [IgnoreDataMember]
    public IReadOnlyList<IDrawingEffect> Effects => _effectSnap;

    /// <summary>Position of <paramref name="effect"/> in this symbol's authored order, or -1.</summary>
    public int EffectIndexOf(IDrawingEffect effect)
    {
        var snap = _effectSnap;
        for (int i = 0; i < snap.Length; i++)
        {
            if (ReferenceEquals(snap[i], effect)) return i;
        }

        return -1;
    }

    /// <summary>
    /// Parses "fx:{index}:{rest}" into its parts; false on anything else or a non-decimal / non-canonical index.
    /// </summary>
    public static bool TryParseFxKey(string key, out int index, out string rest)
    {
        index = -1;
        rest = "";
        if (key is null || !key.StartsWith("fx:", StringComparison.Ordinal)) return false;
        // The search starts after "fx:", so the first colon found ends the index; any later colons
        // stay in rest, e.g. "fx:2:pts:4" gives index 2 and rest "pts:4".
        int colon = key.IndexOf(':', 3);
        // Require both a real index (one char minimum) and a non-empty subkey.
        if (colon <= 3 || colon == key.Length - 1) return false;
        // Strict decimal: reject signs, whitespace and zero-padded spellings.
        ReadOnlySpan<char> digits = key.AsSpan(3, colon - 3);
        // The index must be plain decimal digits in canonical form: "fx:7:x" parses, while
        // "fx:+7:x", "fx: 7:x" and "fx:07:x" return false, so one effect never owns two spellings
        // of the same track.
        if (!int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out index)
            || (digits.Length > 1 && digits[0] == '0')) return false;
        rest = key[(colon + 1)..];
        return true;
    }

    /// <summary>
    /// Remaps every "fx:{index}:..." timeline track by an old→new effect-index map (null deletes the
    /// effect's tracks), so tracks stay with their effect.
    /// </summary>
    public void RemapEffectTracks(Func<int, int?> map) => RenameKeys(key =>
        TryParseFxKey(key, out int fxIndex, out string rest) ? map(fxIndex) is { } now
            ? (now == fxIndex ? null : "fx:" + now + ":" + rest)
            : "" : null);

    /// <summary>
    /// Time-shifts every own keyframe track and effect visibility window by (video, pause); components at
    /// the ±double.MaxValue sentinels stay put.
    /// </summary>
    public void ShiftKeys(double video, double pause)
    {
        TimelineTime Sh(TimelineTime time)
        {
            double v = time.Video;
            return v is double.MinValue or double.MaxValue
                ? time
                : new TimelineTime(time.Video + video, time.Pause + pause);
        }

        if (_timeline is not null)
        {
            foreach (var track in _timeline.Tracks)
            {
                foreach (var frame in track.Frames)
                {
                    frame.Time = Sh(frame.Time);
                }
            }
        }

        TimelineWindow shiftWindow(TimelineWindow window) => new(Sh(window.From), Sh(window.To));
        foreach (var effect in _effectSnap)
        {
            if (effect is DrawingEffectBase effectBase && effectBase.VisibilityWindows.Count > 0)
            {
                effectBase.VisibilityWindows = effectBase.VisibilityWindows.ConvertAll(shiftWindow);
            }
        }
    }

    /// <summary>
    /// Remaps this symbol's effect point tracks ("fx:{fxIndex}:{name}:{node}") by an old→new node map.
    /// </summary>
    internal void RemapEffectPointTracks(int fxIndex, string name, Func<int, int?> map)
    {
        if (fxIndex < 0) return;
        string prefix = "fx:" + fxIndex + ":" + name + ":";
        RenameKeys(key =>
        {
            // Only the canonical node spelling belongs to this effect's point tracks.
            if (!key.StartsWith(prefix, StringComparison.Ordinal)
                || !int.TryParse(key.AsSpan(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int node)
                || prefix + node.ToString(CultureInfo.InvariantCulture) != key) return null;
            return map(node) is { } now
                ? (now == node ? null : prefix + now.ToString(CultureInfo.InvariantCulture))
                : "";
        });
    }

    /// <summary>
    /// Remaps every indexed target-offset timeline track by an old→new tracked-target index map.
    /// </summary>
    protected void RemapTargetTracks(Func<int, int?> map) => RenameKeys(key =>
        TrackedTarget.TryParseIndexedOffsetKey(key, out int index)
            ? map(index) is { } now
                ? (now == index ? null : TrackedTarget.IndexedOffsetKey(now))
                : ""
            : null);

    /// <summary>
    /// Renames timeline tracks and pending-edit keys: null keeps a key, empty drops it, anything else renames it.
    /// </summary>
    protected void RenameKeys(Func<string, string> rename)
    {
        Timeline?.RenameTracks(rename);
        var pending = PendingEditKeys;
        bool hadPending = pending is { Count: > 0 };
        // Pending keys go through the same rename rules as timeline tracks, so an in-flight edit
        // stays on its renamed field or goes away with a deleted one.
        HashSet<string> rebuilt = hadPending
            ? new HashSet<string>(StringComparer.Ordinal) : null;
        if (hadPending)
        {
            foreach (string key in pending!)
            {
                string now = rename(key);
                if (now is null)
                {
                    rebuilt.Add(key);
                }
                else if (now.Length > 0)
                {
                    rebuilt.Add(now);                 // renamed (empty = removed: drop)
                }
            }

            PendingEditKeys = rebuilt;
        }
    }

    /// <summary>
    /// This instance's offset for a tracked target via its indexed key, or the authored offset without a timeline.
    /// </summary>
    protected SKPoint TargetOffset(int index, RenderContext ctx, SKPoint authored)
    {
        return Timeline is null
            ? authored
            : EffectivePoint(TrackedTarget.IndexedOffsetKey(index), ctx, authored);
    }
    protected SKPoint TargetOffset(int index, double clock, SKPoint authored)
    {
        return Timeline is null
            ? authored
            : EffectivePoint(TrackedTarget.IndexedOffsetKey(index), clock, authored);
    }

    /// <summary>
    /// The drawn value of a point key; falls back to the authored offset when it doesn't resolve to an SKPoint.
    /// </summary>
    protected SKPoint DrawnOffsetAt(string key, TimelineTime now, PauseTimeline pauses, SKPoint authored)
        => DrawnValue(key, now, pauses, authored) is SKPoint point ? point : authored;

    internal void NotifyEffectsNodeInserted(int index)
    {
        foreach (var effect in _effectSnap)
        {
            effect.OwnerNodeInserted(this, index);
        }
    }

    internal void NotifyEffectsNodeRemoved(int index)
    {
        foreach (var effect in _effectSnap)
        {
            effect.OwnerNodeRemoved(this, index);
        }
    }

    private void PublishEffects()
    {
        _effectSnap = _effects.ToArray();
    }

    public void AddEffect(IDrawingEffect effect)
    {
        InsertEffect(_effects.Count, effect);
    }

    public void InsertEffect(int index, IDrawingEffect effect)
    {
        if (effect is null)
        {
            throw new ArgumentNullException(nameof(effect));
        }

        if (!effect.CanAttach(this))
        {
            throw new InvalidOperationException(effect.GetType().Name + " cannot attach to " + GetType().Name + ".");
        }

        if (_effects.Contains(effect))
        {
            throw new InvalidOperationException(effect.GetType().Name + " is already attached to this " + GetType().Name + ".");
        }

        index = Math.Clamp(index, 0, _effects.Count);
        _effects.Insert(index, effect);
        Wire(effect);
        int insertedAt = index;
        // Every existing track at or past the insertion slot moves up one so tracks stay with
        // their effect, e.g. inserting at 1 turns "fx:1:..." into "fx:2:..." while "fx:0:..."
        // stays. This runs after the list insert and before the snapshot is published.
        RemapEffectTracks(i => i >= insertedAt ? i + 1 : i);
        PublishEffects();
        OnPropertyChanged(nameof(Effects));
    }

    public bool RemoveEffect(IDrawingEffect effect)
    {
        int at = _effects.IndexOf(effect);
        if (at < 0)
        {
            return false;
        }

        _effects.RemoveAt(at);
        Unwire(effect);
        // The removed effect's tracks are dropped, and later ones shift down: with `at` = 1,
        // "fx:1:..." goes, "fx:2:..." becomes "fx:1:..." and "fx:0:..." is untouched.
        RemapEffectTracks(i => i == at ? null : i > at ? i - 1 : i);
        PublishEffects();
        OnPropertyChanged(nameof(Effects));
        return true;
    }

    /// <summary>Moves the effect from one index to another, shifting the ones in between.</summary>
    public bool MoveEffect(int from, int to)
    {
        if (from < 0 || from >= _effects.Count || to < 0 || to >= _effects.Count || from == to)
        {
            return false;
        }

        var effect = _effects[from];
        _effects.RemoveAt(from);
        _effects.Insert(to, effect);   // correct for both directions: remove-then-insert rotates the span
        // This mirrors the rotation done by remove-then-insert. For from=1, to=3, index 1 becomes
        // 3 and 2,3 become 1,2. For from=3, to=1, index 3 becomes 1 and 1,2 become 2,3. Indices
        // outside the span keep their value.
        RemapEffectTracks(i => i == from ? to : from < to ? (i > from && i <= to ? i - 1 : i)
            : (i >= to && i < from ? i + 1 : i));
        PublishEffects();
        OnPropertyChanged(nameof(Effects));
        return true;
    }

    /// <summary>Clone path: attach without notifications; track remaps run after all effects are added.</summary>
    private bool TryAddEffect(IDrawingEffect effect)
    {
        if (!effect.CanAttach(this)) return false;
        _effects.Add(effect);
        Wire(effect);
        PublishEffects();
        return true;
    }

    private void Wire(IDrawingEffect effect)
    {
        effect.Changed += OnEffectChanged;
    }

    private void Unwire(IDrawingEffect effect)
    {
        effect.Changed -= OnEffectChanged;
    }

    private void OnEffectChanged(object sender, EventArgs e)
    {
        RaiseChanged();
    }

    /// <summary>
    /// Serialized effect chain (ordered; null when empty). The setter skips null, duplicate and
    /// non-attachable entries and counts them in LoadDroppedEffects.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [IgnoreDataMember]
    public List<IDrawingEffect> EffectsData
    {
        get => _effectSnap.Length == 0 ? null : new List<IDrawingEffect>(_effectSnap);
        set
        {
            // The old effects are unhooked first so that a replaced chain no longer raises Changed
            // on this symbol.
            foreach (var old in _effects)
            {
                Unwire(old);
            }

            _effects.Clear();
            // A map left over from an earlier load must not run against this new chain.
            _pendingLoadFxMap = null;
            LoadDroppedEffects = 0;
            int?[] map = null;
            bool dropped = false;
            if (value is not null)
            {
                // Saved slots → attached indices (null = dropped) so timeline tracks can be remapped
                // by position once the timeline is bound.
                map = new int?[value.Count];
                int next = 0;
                for (int i = 0; i < value.Count; i++)
                {
                    var effect = value[i];
                    if (effect is not null && effect.CanAttach(this) && !_effects.Contains(effect))
                    {
                        _effects.Add(effect);
                        Wire(effect);
                        map[i] = next++;
                    }
                    else
                    {
                        dropped = true;
                        LoadDroppedEffects++;
                    }
                }
            }

            PublishEffects();

            // The remap is only needed when something was dropped. Without drops every slot keeps
            // its index.
            if (map is not null && dropped)
            {
                if (Timeline is not null)
                {
                    // Tracks were saved against the serialized slot positions. The map sends each
                    // slot to its attached index, or to null so the track is dropped, e.g. with
                    // slots [A, bad, C] it gives 0→0, 1→null, 2→1. Indices past the map are left
                    // as they are.
                    RemapEffectTracks(i => i < map.Length ? map[i] : i);
                }
                else
                {
                    // If the timeline is not bound yet, the map is kept and the Timeline setter
                    // applies it. This makes the result the same whichever of the two properties
                    // is deserialized first.
                    _pendingLoadFxMap = map;    // applied when the timeline binds
                }
            }
        }
    }

    private int?[] _pendingLoadFxMap;

    /// <summary>Count of EffectsData entries refused on the last load/replacement.</summary>
    [JsonIgnore]
    [IgnoreDataMember]
    public int LoadDroppedEffects { get; private set; }

    private static bool EffectVisible(IDrawingEffect effect, RenderContext ctx)
    {
        return effect.IsVisibleAt(ctx.Now);
    }

    /// <summary>
    /// Selection-mode handles: the symbol's own plus every effect's, with effect handle ids prefixed
    /// by "fx:{index}:".
    /// </summary>
    public IEnumerable<EditHandle> GetAllHandles()
    {
        foreach (var handle in GetHandles())
        {
            yield return handle;
        }

        var effectSnapshot = _effectSnap;
        for (int fx = 0; fx < effectSnapshot.Length; fx++)
        {
            foreach (var handle in effectSnapshot[fx].GetHandles(this))
            {
                // The "fx:{index}:" prefix keeps effect handle ids apart from the symbol's own
                // handles and from other effects' handles.
                yield return new EditHandle(handle.Kind, handle.Position, handle.OnDrag,
                    "fx:" + fx + ":" + handle.Id, handle.Hidden);
            }
        }
    }

    /// <summary>
    /// Hit-tests the visible effects of one pass ("post": drawn above the symbol, "pre": below), topmost
    /// first. Returns (effectIndex, pointIndex) or (-1,-1).
    /// </summary>
    public (int index, int point) HitEffect(RenderContext ctx, SKPoint relativePoint, bool postSlot)
    {
        var snap = _effectSnap;
        for (int i = snap.Length - 1; i >= 0; i--)
        {
            var effect = snap[i];
            // Only effects in the requested draw pass are tested, walking from last to first so
            // the topmost drawn effect wins. A null ctx skips the timed-visibility check.
            if (postSlot ? effect is not IPostDrawEffect : effect is not IPreDrawEffect)
            {
                continue;
            }
            if (ctx is not null && !EffectVisible(effect, ctx))
            {
                continue;
            } // timed off = no handles

            int h = effect.HitTest(this, relativePoint);
            if (h >= 0)
            {
                return (i, h);
            }
        }

        return (-1, -1);
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PropertyTimeline Timeline
    {
        get => _timeline;
        set
        {
            _timeline = value;
            // Apply the effect remap captured in EffectsData's setter once a timeline is bound.
            var map = _pendingLoadFxMap;
            if (map is not null && value is not null)
            {
                _pendingLoadFxMap = null;
                RemapEffectTracks(i => i < map.Length ? map[i] : i);
            }
        }
    }
    private PropertyTimeline _timeline;

    /// <summary>Returns the symbol's own timeline, creating it on first use.</summary>
    public PropertyTimeline GetOrCreateTimeline()
    {
        return Timeline ??= new PropertyTimeline();
    }

    /// <summary>
    /// Field keys with an in-flight (unreleased) edit; these read their authored value instead of the timeline.
    /// </summary>
    [JsonIgnore]
    [IgnoreDataMember]
    public HashSet<string> PendingEditKeys { get; private set; }

    public void MarkPendingEdit(string key)
    {
        (PendingEditKeys ??= new HashSet<string>(StringComparer.Ordinal)).Add(key);
    }

    public bool HasPendingEdit(string key)
    {
        return PendingEditKeys?.Contains(key) == true;
    }

    public void ClearPendingEdits()
    {
        PendingEditKeys?.Clear();
    }

    public void ClearPendingEdit(string key)
    {
        PendingEditKeys?.Remove(key);
    }

    /// <summary>
    /// The playhead moved from one moment to another: edits left pending are dropped, and each
    /// dropped key's property takes its keyed value at the new moment again.
    /// </summary>
    public void ApplyFrameChange(TimelineTime from, TimelineTime to)
    {
        if (PendingEditKeys is not { Count: > 0 } pending) return;
        var dropped = new List<string>(pending);
        pending.Clear();
        foreach (string key in dropped)
        {
            if (Timeline?.TryResolve(key, to, out var value) == true && FindEditProperty(key) is { } property)
                property.SetBoxed(value.ToBoxed());
        }
        Invalidate();
    }

    // Fields the active drag gesture is driving right now (set by BeginDrag, cleared by EndDrag).
    private HashSet<string> _dragKeys;

    public void BeginDrag()
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var drag in DragValues())
        {
            keys.Add(drag.Key);
        }

        // The drag set is captured once at gesture start. Values that appear during the drag are
        // not held until the next BeginDrag.
        _dragKeys = keys;
    }

    public void EndDrag() => _dragKeys = null;

    public bool DragHolds(string key) => _dragKeys?.Contains(key) == true;

    /// <summary>True when the key reads from the timeline: one exists and no pending edit or drag holds the key.</summary>
    private bool TimelineLive(string key) => Timeline is not null && !HasPendingEdit(key) && !DragHolds(key);

    /// <summary>
    /// Field resolution against the symbol's timeline: the track value when one resolves and the field
    /// isn't held by an edit; otherwise the authored value.
    /// </summary>
    protected float EffectiveFloat(string key, double clock, float authored)
    {
        return TimelineLive(key)
               && Timeline.TryResolve(key, new TimelineTime(clock), out var value)
               && value.Kind == PropertyValueKind.Float
            ? value.Float
            : authored;
    }

    protected SKColor EffectiveColor(string key, double clock, SKColor authored)
    {
        return TimelineLive(key)
               && Timeline.TryResolve(key, new TimelineTime(clock), out var value) && value.Kind == PropertyValueKind.Color
            ? value.Color
            : authored;
    }

    protected SKPoint EffectivePoint(string key, double clock, SKPoint authored)
    {
        return TimelineLive(key)
               && Timeline.TryResolve(key, new TimelineTime(clock), out var value) && value.Kind == PropertyValueKind.Point
            ? value.Point
            : authored;
    }

    protected SKSize EffectiveSize(string key, double clock, SKSize authored)
    {
        return TimelineLive(key)
               && Timeline.TryResolve(key, new TimelineTime(clock), out var value) && value.Kind == PropertyValueKind.Size
            ? value.Size
            : authored;
    }

    // Render-context overloads: resolve at the context's current time and pauses.
    protected internal float EffectiveFloat(string key, RenderContext ctx, float authored)
    {
        return TimelineLive(key)
               && Timeline.TryResolve(key, ctx.Now, ctx.Pauses, out var value)
               && value.Kind == PropertyValueKind.Float
            ? value.Float
            : authored;
    }

    protected internal SKColor EffectiveColor(string key, RenderContext ctx, SKColor authored)
    {
        return TimelineLive(key)
               && Timeline.TryResolve(key, ctx.Now, ctx.Pauses, out var value) && value.Kind == PropertyValueKind.Color
            ? value.Color
            : authored;
    }

    protected internal SKPoint EffectivePoint(string key, RenderContext ctx, SKPoint authored)
    {
        return TimelineLive(key)
               && Timeline.TryResolve(key, ctx.Now, ctx.Pauses, out var value) && value.Kind == PropertyValueKind.Point
            ? value.Point
            : authored;
    }

    protected SKSize EffectiveSize(string key, RenderContext ctx, SKSize authored)
    {
        return TimelineLive(key)
               && Timeline.TryResolve(key, ctx.Now, ctx.Pauses, out var value) && value.Kind == PropertyValueKind.Size
            ? value.Size
            : authored;
    }

    protected internal string EffectiveText(string key, RenderContext ctx, string authored)
    {
        return TimelineLive(key)
               && Timeline.TryResolve(key, ctx.Now, ctx.Pauses, out var value) && value.Kind == PropertyValueKind.Text
            ? value.Text
            : authored;
    }

    protected internal bool EffectiveBool(string key, RenderContext ctx, bool authored)
    {
        return TimelineLive(key)
               && Timeline.TryResolve(key, ctx.Now, ctx.Pauses, out var value) && value.Kind == PropertyValueKind.Bool
            ? value.Bool
            : authored;
    }

    public SKPoint GetEffectivePosition(double clock) => Animation.GetPosition(clock, Position);

    /// <summary>The span the animation has data for.</summary>
    public virtual TimelineWindow? DataExtent(double frameSeconds) => Animation.DataExtent(frameSeconds);

    /// <summary>
    /// The live window on the video clock, resolved against the data extent. Null → never visible.
    /// </summary>
    public TimelineWindow? ResolvedWindow(double frameSeconds)
    {
        return Window.Resolve(DataExtent(frameSeconds));
    }

    /// <summary>
    /// The resolved window as a (start, end) presentation span under the given pauses. Null → never visible.
    /// </summary>
    public (double Start, double End)? ResolvedPres(PauseTimeline pauses, double frameSeconds)
    {
        TimelineWindow? window = ResolvedWindow(frameSeconds);
        return window.HasValue ? window.Value.Presentation(pauses) : null;
    }

    /// <summary>The resolved presentation span at the pauses' own frame length.</summary>
    public (double Start, double End)? ResolvedPres(PauseTimeline pauses) => ResolvedPres(pauses, pauses.FrameSeconds);

    public bool IsVisible(RenderContext ctx)
    {
        TimelineWindow? window = ResolvedWindow(ctx.FrameSeconds);
        return window.HasValue && window.Value.Contains(ctx.Now) && IsPlaced(ctx);
    }

    /// <summary>
    /// Whether a terrain-bound animation is placed at the current clock; other animations always are.
    /// </summary>
    public virtual bool IsPlaced(RenderContext ctx)
    {
        return Animation is not TerrainAnimation terrain || terrain.IsPlaced(ctx.FieldMapping, MotionClockFor(ctx));
    }

    /// <summary>
    /// Hands the field projection to a terrain-bound animation.
    /// </summary>
    public virtual void WireProjection(IFieldProjection map)
    {
        if (Animation is TerrainAnimation terrain)
        {
            terrain.Projection = map;
        }
    }

    /// <summary>
    /// The clock intro/outro timing runs on: presentation time, or scene time for scene-local animations.
    /// </summary>
    public double ClockFor(RenderContext ctx) =>
        Animation.TimeReference != TimeReference.SceneLocal
            ? ctx.PresentationTime
            : ctx.SceneTime;

    // The clock the animation's motion evaluates at: video time, or scene time for scene-local animations.
    public double MotionClockFor(RenderContext ctx) =>
        Animation.TimeReference == TimeReference.SceneLocal
            ? ctx.SceneTime
            : ctx.VideoTime;

    public SKPoint GetAnimationDelta(RenderContext ctx) => AnimationDeltaAt(MotionClockFor(ctx));

    public SKPoint AnimationDeltaAt(double clock)
    {
        var effective = GetEffectivePosition(clock);
        return new SKPoint(effective.X - Position.X, effective.Y - Position.Y);
    }

    /// <summary>
    /// The drawn displacement for this pass; the base is the animation delta.
    /// </summary>
    public virtual SKPoint GetRenderDisplacement(RenderContext ctx)
    {
        return GetAnimationDelta(ctx);
    }

    /// <summary>
    /// Hit-tests the pixels this frame draws: the point is shifted back by GetRenderDisplacement before
    /// testing the authored shape.
    /// </summary>
    public virtual bool HitTest(RenderContext ctx, SKPoint relativePoint)
    {
        var delta = GetRenderDisplacement(ctx);
        return ContainsPoint(new SKPoint(relativePoint.X - delta.X, relativePoint.Y - delta.Y));
    }

    // Records visibility on every drawn pass and forwards it to the effects.
    public void NoteVisibility(bool visibleNow, double ambientTime, TimelineTime now)
    {
        // A gap of more than 0.5 ambient seconds since the last drawn pass counts as a new
        // showing. Shorter flickers keep the running ambient clock and intro state.
        if (visibleNow && !_wasVisibleLastPass && ambientTime - _lastVisibleAmbient > 0.5)
        {
            // A re-show after a gap is a fresh play: restart the ambient clock and re-arm the intro.
            _ambientBirth = ambientTime;
            _introArrival.Rearm();
        }

        if (visibleNow)
        {
            _lastVisibleAmbient = ambientTime;
        }

        _wasVisibleLastPass = visibleNow;

        foreach (var effect in _effectSnap)
        {
            effect.NoteVisibility(visibleNow, now, ambientTime);
        }
    }

    public void SetAmbientBirth(double ambientTime) => _ambientBirth = ambientTime;

    // Entrance / exit animations.
    public IntroSetting Intro { get => _intro; set => _intro = value ?? new IntroSetting(); }
    private IntroSetting _intro = new();

    public OutroSetting Outro { get => _outro; set => _outro = value ?? new OutroSetting(); }
    private OutroSetting _outro = new();

    /// <summary>Kind's natural entrance duration.</summary>
    [JsonIgnore]
    [IgnoreDataMember]
    public virtual double NaturalIntroSeconds => 0.0;

    /// <summary>
    /// Whether the kind has a natural intro of its own.
    /// </summary>
    public virtual bool HasNaturalIntro => true;

    [JsonIgnore]
    [IgnoreDataMember]
    public virtual double NaturalOutroSeconds => 0.0;

    [JsonIgnore]
    [IgnoreDataMember]
    public double EffectiveIntroSeconds => IntroOutroStyles.EffectiveIntroSeconds(_intro, NaturalIntroSeconds);

    [JsonIgnore]
    [IgnoreDataMember]
    public double EffectiveOutroSeconds => IntroOutroStyles.EffectiveOutroSeconds(_outro, NaturalOutroSeconds);

    /// <summary>0 at the window start, 1 once the intro duration has elapsed.</summary>
    protected double IntroProgress(RenderContext ctx)
    {
        // Only the natural style has an arrival to wait for.
        if (IntroOutroStyles.CanonicalIntro(_intro.Style) != "natural")
        {
            return 1.0;
        }

        return RawIntroProgress(ctx);
    }

    /// <summary>
    /// The kind's natural intro clock: the chosen intro time scaled by natural / effective intro duration.
    /// Other styles report <see cref="IntroSettledSeconds"/>.
    /// </summary>
    protected internal double NaturalIntroTime(RenderContext ctx)
    {
        if (IntroOutroStyles.CanonicalIntro(_intro.Style) != "natural")
        {
            return IntroSettledSeconds;
        }

        double total = EffectiveIntroSeconds;
        double natural = NaturalIntroSeconds;
        // With a zero or negative duration the ratio is undefined, so the raw elapsed time is
        // used.
        if (total <= 0 || natural <= 0)
        {
            return IntroTime(ctx);
        }

        // The elapsed intro is scaled onto the kind's own timing. Example: natural 1 s played over
        // effective 2 s, at 1 s elapsed, reports 0.5.
        return IntroTime(ctx) * (natural / total);
    }

    // Intro progress in [0, 1] against the effective intro duration.
    internal double RawIntroProgress(RenderContext ctx)
    {
        double total = EffectiveIntroSeconds;
        return total <= 0 ? 1.0 : Math.Clamp(IntroTime(ctx) / total, 0.0, 1.0);
    }

    /// <summary>1 → 0 across the outro at the end of the resolved window; ctx.OutroCeiling bounds that end.</summary>
    public double OutroRemaining(RenderContext ctx)
    {
        double outro = EffectiveOutroSeconds;
        // With no outro, or a window that never shows, the symbol counts as fully present.
        if (outro <= 0 || ResolvedPres(ctx.Pauses, ctx.FrameSeconds) is not var (pres, resolved))
        {
            return 1.0;
        }

        resolved = Math.Min(resolved, ctx.OutroCeiling);
        // An endless window has no outro.
        if (double.IsInfinity(resolved))
        {
            return 1.0;
        }

        var outroStart = resolved - outro;
        // The outro never starts before the intro has finished.
        double introEnd = Math.Max(pres, ctx.IntroFloor) + EffectiveIntroSeconds;
        // When the outro would overlap the intro, it is pushed to the intro's end. This only
        // happens if the intro ends before the window does; otherwise the plain outro start is
        // kept. Example: pres 0, intro 2, resolved 3 and outro 2 give outroStart 2, not 1.
        if (outroStart < introEnd && introEnd < resolved)
        {
            outroStart = introEnd;
        }

        // The result runs from 1 at outroStart down to 0 at resolved. Example: resolved 10 and
        // outroStart 8 at clock 9 give 0.5.
        return resolved <= outroStart ? 1.0 : Math.Clamp((resolved - ClockFor(ctx)) / (resolved - outroStart), 0.0, 1.0);
    }

    /// <summary>Delay before the loop cycle starts (the intro duration unless the intro style is "none";
    /// see <see cref="LoopPhase"/>).</summary>
    protected double LoopDelaySeconds =>
        IntroOutroStyles.CanonicalIntro(_intro.Style) == "none" ? 0.0 : EffectiveIntroSeconds;

    /// <summary>
    /// Loop phase [0,1) = how far the ambient clock, after the loop delay, is through the current cycle.
    /// </summary>
    protected float LoopPhase(double ambientTime, double loopSeconds)
    {
        // The C# % keeps the sign of the dividend, so times before the delay are wrapped back into
        // [0, loopSeconds). Example: ambient 1, delay 3, loop 4 gives −2, then 2, so the phase is
        // 0.5. loopSeconds must be non-zero.
        double t = (ambientTime - LoopDelaySeconds) % loopSeconds;
        if (t < 0)
        {
            t += loopSeconds;
        }

        return (float)(t / loopSeconds);
    }

    /// <summary>
    /// A preview clock showing the symbol fully arrived and before its outro; 0 when never visible.
    /// </summary>
    public double SettledPreviewClock(PauseTimeline pauses, double frameSeconds)
    {
        if (ResolvedPres(pauses, frameSeconds) is not var (start, end))
        {
            return 0.0;
        }

        if (double.IsInfinity(end) || double.IsInfinity(start))
        {
            // With an open-ended window there is no span to fit into, so the clock is placed just
            // past the intro, and at least 2 seconds in.
            return Math.Max(2.0, EffectiveIntroSeconds + 0.05);
        }

        double span = end - start;
        double outro = EffectiveOutroSeconds;
        double intro = EffectiveIntroSeconds;
        // The result prefers a moment just before the outro, but is never earlier than just after
        // the intro, capped at mid-span. Example: span 10, intro 1, outro 2 gives max(7.95, 1.05)
        // = 7.95.
        return Math.Max(span - outro - 0.05, Math.Min(intro + 0.05, span * 0.5));
    }

    /// <summary>
    /// Symbol-local points offered for quick editing; none by default.
    /// </summary>
    public virtual IReadOnlyList<SKPoint> QuickEditPoints(RenderContext ctx) => Array.Empty<SKPoint>();

    /// <summary>
    /// Visual root in absolute coordinates: symbol position plus the drawn displacement.
    /// </summary>
    public virtual SKPoint VisualRoot(RenderContext ctx)
    {
        var delta = GetRenderDisplacement(ctx);
        return ctx.ToAbsolute(new SKPoint(Position.X + delta.X, Position.Y + delta.Y));
    }

    /// <summary>
    /// Seconds since the symbol started showing: the context override, the preview clock relative to the
    /// window start, or ambient time since first seen.
    /// </summary>
    protected internal double AmbientAnimationTime(RenderContext ctx)
    {
        if (ctx.AmbientClockOverride is { } overridden)
        {
            return overridden;
        }

        if (ctx.TimelinePreviewMode)
        {
            // An open window start counts as 0, so the preview clock is the raw ClockFor value.
            double start = ResolvedPres(ctx.Pauses, ctx.FrameSeconds)?.Start ?? 0.0;
            return Math.Max(0.0, ClockFor(ctx) - (double.IsInfinity(start) ? 0.0 : start));
        }

        // The birth time is latched lazily on the first read when no visible pass has set it yet.
        if (double.IsNaN(_ambientBirth))
        {
            _ambientBirth = ctx.AmbientTime;
        }

        return Math.Max(0.0, ctx.AmbientTime - _ambientBirth);
    }

    /// <summary>Seconds elapsed in the intro.</summary>
    protected internal double IntroTime(RenderContext ctx)
    {
        if (ctx.IntroClockOverride is { } overridden)
        {
            return overridden;
        }

        if (Animation.TimeReference != TimeReference.SceneLocal)
        {
            // The intro starts at the later of the window start and ctx.IntroFloor. An open start
            // (−∞) counts as 0, so elapsed time is measured from the clock origin.
            double start = Math.Max(ResolvedPres(ctx.Pauses, ctx.FrameSeconds)?.Start ?? double.NegativeInfinity, ctx.IntroFloor);
            if (double.IsInfinity(start))
            {
                start = 0.0;
            }

            double elapsed = Math.Max(0.0, ClockFor(ctx) - start);
            return _introArrival.Resolve(elapsed, ctx, IntroArrival.ReplayWindow(EffectiveIntroSeconds));
        }

        return AmbientAnimationTime(ctx);
    }

    protected void IntroNotBegun()
    {
        _introArrival.Rearm();
    }

    public void MarkIntroPlayed(double ambientTime)
    {
        _introArrival.MarkPlayed();
        // Marking the last pass visible at this time stops the next NoteVisibility from treating
        // the symbol as freshly shown and re-arming the intro.
        _wasVisibleLastPass = true;
        _lastVisibleAmbient = ambientTime;
    }

    protected SKPoint ToGroundPoint(RenderContext ctx, SKPoint relative) => ctx.ToGround(relative);

    /// <summary>Whether the symbol needs continuous repainting.</summary>
    public virtual bool RequestsRepaint(double clock)
    {
        if (Animation is not StaticAnimation)
        {
            return true;
        }

        // Non-natural intros are timed here and need frames while they run. The natural style is
        // left to the kind's own override.
        if (IntroOutroStyles.CanonicalIntro(Intro.Style) != "natural" && EffectiveIntroSeconds > 0)
        {
            return true;
        }

        return EffectiveOutroSeconds > 0;
    }

    public event EventHandler Changed;

    private void RaiseChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Invalidate() => RaiseChanged();

    public virtual void DrawShadow(RenderContext ctx)
    {
    }

    public virtual void DrawPreEffects(RenderContext ctx)
    {
        foreach (var effect in _effectSnap)
        {
            if (effect is IPreDrawEffect && EffectVisible(effect, ctx))
            {
                effect.Draw(ctx, this);
            }
        }
    }

    public void DrawPreEffects(RenderContext ctx, bool chromaKeyed)
    {
        var snap = _effectSnap;
        for (int i = 0; i < snap.Length; i++)
        {
            var effect = snap[i];
            if (effect is IPreDrawEffect && EffectChromaKeyed(effect, i, ctx) == chromaKeyed && EffectVisible(effect, ctx))
            {
                effect.Draw(ctx, this);
            }
        }
    }

    public bool HasPreEffects(bool chromaKeyed, RenderContext ctx)
    {
        var snap = _effectSnap;
        for (int i = 0; i < snap.Length; i++)
        {
            if (snap[i] is IPreDrawEffect && EffectChromaKeyed(snap[i], i, ctx) == chromaKeyed)
            {
                return true;
            }
        }

        return false;
    }

    private bool EffectChromaKeyed(IDrawingEffect effect, int index, RenderContext ctx)
    {
        return effect.ChromaKeyedAt(ctx, this, index);
    }

    [JsonIgnore]
    [IgnoreDataMember]
    public virtual bool PrefersOverlayPlacement => false;

    public virtual bool OwnCamera => false;

    /// <summary>Whether any keyed track exists under "{key}-".</summary>
    protected internal bool HasKeyedComponentProps(string key)
    {
        if (Timeline is null)
        {
            return false;
        }

        string prefix = key + "-";
        foreach (var track in Timeline.Tracks)
        {
            if (track.Frames.Count > 0 && track.Key.StartsWith(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    protected internal void OverlayComponentProps(IEnumerable<EditProperty> source, IEnumerable<EditProperty> live,
        RenderContext ctx, string kindKey, IReadOnlyCollection<string> keysAcrossKinds = null)
    {
        var byKey = new Dictionary<string, EditProperty>(StringComparer.Ordinal);
        foreach (var property in source)
        {
            byKey[property.Key] = property;
        }

        foreach (var property in live)
        {
            // The live property is written with the source's authored value when the source has
            // the same key, and with its own otherwise.
            object value = byKey.TryGetValue(property.Key, out var authored) ? authored.GetBoxed() : property.GetBoxed();
            if (value is float number)
            {
                property.SetBoxed(EffectiveComponentFloat(property.Key, kindKey, ctx, number,
                    AcrossKinds(property.Key, kindKey, keysAcrossKinds)));
            }
            else if (value is not null)
            {
                property.SetBoxed(value);
            }
        }
    }

    protected internal void OverlayKeyedProps(IEnumerable<EditProperty> source, IEnumerable<EditProperty> live,
        RenderContext ctx, string kindKey, ISet<string> skipKeys = null)
    {
        var byKey = new Dictionary<string, EditProperty>(StringComparer.Ordinal);
        foreach (var property in source)
        {
            byKey[property.Key] = property;
        }

        foreach (var property in live)
        {
            if (skipKeys is not null && skipKeys.Contains(property.Key))
            {
                continue;
            }

            object value = byKey.TryGetValue(property.Key, out var authored) ? authored.GetBoxed() : property.GetBoxed();
            // Keyed component tracks are named "{kindKey}-{property}", the prefix that
            // HasKeyedComponentProps searches for.
            string key = kindKey + "-" + property.Key;
            switch (value)
            {
                case float number:
                    property.SetBoxed(EffectiveComponentFloat(key, kindKey, ctx, number));
                    break;
                case SKColor color:
                    property.SetBoxed(EffectiveColor(key, ctx, color));
                    break;
                case bool flag:
                    property.SetBoxed(EffectiveBool(key, ctx, flag));
                    break;
                case string text:
                    property.SetBoxed(EffectiveText(key, ctx, text));
                    break;
                case SKPoint point:
                    property.SetBoxed(EffectivePoint(key, ctx, point));
                    break;
                case SKSize size:
                    property.SetBoxed(EffectiveSize(key, ctx, size));
                    break;
                case null:
                    break;
                default:
                    property.SetBoxed(value);
                    break;
            }
        }
    }

    private float EffectiveComponentFloat(string key, string kindKey, RenderContext ctx, float authored, bool acrossKinds = false)
    {
        if (!TimelineLive(key))
        {
            return authored;
        }

        var track = Timeline.FindTrack(key);
        if (track is null || track.Frames.Count == 0)
        {
            return authored;
        }

        // Across-kind components ignore the kind track. Others only interpolate between keyframes
        // that share one kind.
        var value = ResolveUnderKind(track, acrossKinds ? null : Timeline.FindTrack(kindKey), ctx.Now, ctx.Pauses);
        return value.Kind == PropertyValueKind.Float ? value.Float : authored;
    }

    private static bool AcrossKinds(string key, string kindKey, IReadOnlyCollection<string> keysAcrossKinds)
    {
        if (keysAcrossKinds is null || !key.StartsWith(kindKey + "-", StringComparison.Ordinal))
        {
            return false;
        }

        string component = key.Substring(kindKey.Length + 1);
        foreach (string across in keysAcrossKinds)
        {
            if (across == component)
            {
                return true;
            }
        }

        return false;
    }

    // Resolves a track, interpolating only between keyframes that share one kind value.
    private static PropertyValue ResolveUnderKind(PropertyTrack track, PropertyTrack kindTrack, TimelineTime now, PauseTimeline pauses)
    {
        if (kindTrack is not null && kindTrack.Frames.Count != 0)
        {
            return track.Resolve(now, pauses, (left, right) => OneKindAcross(kindTrack, left, right, pauses));
        }

        return track.Resolve(now, pauses);
    }

    private static bool OneKindAcross(PropertyTrack kindTrack, TimelineTime left, TimelineTime right, PauseTimeline pauses)
    {
        string kind = kindTrack.Resolve(left, pauses).Text;
        if (!string.Equals(kindTrack.Resolve(right, pauses).Text, kind, StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var frame in kindTrack.Frames)
        {
            // Any keyframe strictly between the two ends with a different kind splits the span. In
            // that case interpolation is refused even when both ends agree.
            if (frame.Time > left && frame.Time < right && !string.Equals(frame.Value.Text, kind, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The value a key is drawn with at the given time, or the authored value.</summary>
    public object DrawnValue(string key, TimelineTime now, PauseTimeline pauses, object authored)
    {
        if (!TimelineLive(key))
        {
            return authored;
        }

        var track = Timeline.FindTrack(key);
        if (track?.Frames is not { Count: > 0 })
        {
            return authored;
        }

        PropertyTrack kindTrack = null;
        if (authored is float)
        {
            // The longest text track whose key prefixes this one is its kind.
            foreach (var candidate in Timeline.Tracks)
            {
                // Only float values are resolved under a kind. The longest matching text-track
                // prefix wins, so "a-b" beats "a" as the kind for "a-b-c".
                if (candidate.Kind == PropertyValueKind.Text && key.StartsWith(candidate.Key + "-", StringComparison.Ordinal)
                    && (kindTrack is null || candidate.Key.Length > kindTrack.Key.Length))
                {
                    kindTrack = candidate;
                }
            }
        }

        // Components the kind's enum property lists in KeysAcrossKinds interpolate across kind
        // changes, so they are resolved without a kind track.
        if (kindTrack is not null && FindEditProperty(kindTrack.Key) is EnumEditProperty { KeysAcrossKinds: { } across }
            && AcrossKinds(key, kindTrack.Key, across))
        {
            kindTrack = null;
        }

        object drawn = ResolveUnderKind(track, kindTrack, now, pauses).ToBoxed();
        // A resolved value of a different type than the authored one, e.g. a text value on a float
        // key, falls back to the authored value.
        return drawn is not null && drawn.GetType() == authored?.GetType() ? drawn : authored;
    }

    public EditProperty FindEditProperty(string key)
    {
        if (TryParseFxKey(key, out int fxIndex, out string rest))
        {
            // An index past the current chain has no property and returns null rather than
            // throwing.
            if (fxIndex >= Effects.Count)
            {
                return null;
            }

            foreach (var property in Effects[fxIndex].GetEditProperties())
            {
                if (property.Key == rest)
                {
                    return property;
                }
            }

            return null;
        }

        foreach (var property in GetEditProperties())
        {
            if (property.Key == key)
            {
                return property;
            }
        }

        foreach (var property in GetGeometryProperties())
        {
            if (property.Key == key)
            {
                return property;
            }
        }

        return null;
    }

    // Wraps a handle so dragging it also marks the prefix's keyed tracks as pending edits.
    protected EditHandle WrapComponentHandle(EditHandle handle, string prefix)
    {
        return new EditHandle(handle.Kind, handle.Position, dragged =>
        {
            handle.OnDrag(dragged);
            if (Timeline is null)
            {
                return;
            }

            foreach (var track in Timeline.Tracks)
            {
                // Both the prefix key itself and any "{prefix}-..." track with keyframes are held.
                // This keeps the timeline from overriding the value being dragged.
                if (track.Frames.Count > 0
                    && (track.Key == prefix || track.Key.StartsWith(prefix + "-", StringComparison.Ordinal)))
                {
                    MarkPendingEdit(track.Key);
                }
            }
        }, handle.Id, false);
    }

    protected IEnumerable<EditHandle> PairDrawnComponentHandles(IReadOnlyList<EditHandle> authored,
        IReadOnlyList<EditHandle> drawn, string prefix)
    {
        for (int i = 0; i < authored.Count; i++)
        {
            // Handles sit where the drawn component is but drag the authored one. When the drawn
            // list is missing or shorter, the authored positions are used.
            SKPoint position = drawn is not null && i < drawn.Count ? drawn[i].Position : authored[i].Position;
            yield return WrapComponentHandle(new EditHandle(authored[i].Kind, position, authored[i].OnDrag,
                prefix + "-" + authored[i].Id, false), prefix);
        }
    }

    protected IEnumerable<EditHandle> DrawnCapHandles(ILineCap authored, ILineCap drawn, SKPoint position,
        SKPoint direction, float thickness, string prefix)
    {
        // A drawn cap of another kind offers no handles.
        if (drawn is not null && !ReferenceEquals(drawn, authored) && drawn.Key != authored.Key)
        {
            yield break;
        }

        var authoredHandles = new List<EditHandle>(authored.GetHandles(position, direction, thickness));
        var drawnHandles = drawn is not null && !ReferenceEquals(drawn, authored)
            ? new List<EditHandle>(drawn.GetHandles(position, direction, thickness))
            : null;
        foreach (var handle in PairDrawnComponentHandles(authoredHandles, drawnHandles, prefix))
        {
            yield return handle;
        }
    }

    public bool EffectiveChroma(RenderContext ctx) => SupportsChromaKey && EffectiveBool("chroma", ctx, IsChromaKeyOn);

    public virtual void DrawChroma(RenderContext ctx)
    {
        if (EffectiveChroma(ctx))
        {
            DrawMain(ctx);
        }
    }

    public virtual void DrawMain(RenderContext ctx)
    {
    }

    public virtual void DrawPostEffects(RenderContext ctx)
    {
        foreach (var effect in _effectSnap)
        {
            if (effect is IPostDrawEffect && EffectVisible(effect, ctx))
            {
                effect.Draw(ctx, this);
            }
        }
    }

    public virtual SKPoint PreviewAnchor => new(0.5f, 0.5f);

    public virtual SKRect GetDrawnBox() => GetBoundingBox();

    public virtual IEnumerable<SKRect> SnapLines()
    {
        yield return GetDrawnBox();
    }

    public static SKRect AsPoint(SKPoint at) => new(at.X, at.Y, at.X, at.Y);

    public virtual bool SnapsWhenPlaced => true;

    public bool ContainsPoint(SKPoint relativePoint) => MeetsBox(AsPoint(relativePoint));

    public virtual bool MeetsBox(SKRect box) => GizmoMath.RectsMeet(GetBoundingBox(), box);

    public virtual void MoveBy(SKPoint relativeDelta)
    {
        Position = new SKPoint(Position.X + relativeDelta.X, Position.Y + relativeDelta.Y);
        RaiseChanged();
    }

    /// <summary>Freezes the symbol where its animation puts it at the given time.</summary>
    public virtual void HoldAt(TimelineTime now, PauseTimeline pauses)
    {
        var delta = HeldDelta(now, pauses);
        Animation = new StaticAnimation();
        // A missing data point gives a zero delta. The animation is still replaced with a static
        // one, so the symbol freezes at its base position.
        if (delta != default)
        {
            MoveBy(delta);
        }

        Invalidate();
    }

    protected bool HasDataAt(TimelineTime now, PauseTimeline pauses)
    {
        double frameSeconds = pauses?.FrameSeconds ?? 0.0;
        var video = new TimelineTime(now.Video, 0.0);
        // The symbol's data extent is checked, or the animation's own extent when a subclass
        // narrows it. The video time is tested with the pause component set to zero.
        return DataExtent(frameSeconds)?.Contains(video) == true
               || Animation.DataExtent(frameSeconds)?.Contains(video) == true;
    }

    protected SKPoint HeldDelta(TimelineTime now, PauseTimeline pauses)
    {
        if (!HasDataAt(now, pauses) || !AnimationBase.DataPoint(Animation, now.Video, out SKPoint point))
        {
            return default;
        }

        return new SKPoint(point.X - Position.X, point.Y - Position.Y);
    }

    public virtual void MoveBySilent(SKPoint relativeDelta)
    {
        Position = new SKPoint(Position.X + relativeDelta.X, Position.Y + relativeDelta.Y);
    }

    public virtual PartDrag BeginPartDrag(SKPoint grabRel) => null;

    public virtual PartDrag BeginPartDrag(string partId) => null;

    public virtual EditHandle FollowingHandle(EditHandle leader)
    {
        foreach (var handle in GetAllHandles())
        {
            if (handle.Id is not null && handle.Id == leader.Id)
            {
                return handle;
            }
        }

        return null;
    }

    public virtual void GrowBy(SKSize delta)
    {
    }

    public virtual bool Grows => false;

    public virtual SKRect ResizedBox(EditHandle handle) => GetDrawnBox();

    public virtual bool LeadsGroup(EditHandle handle) => true;

    public virtual IReadOnlyList<SKRect> PartStaying(EditHandle handle) => Array.Empty<SKRect>();

    public virtual IEnumerable<EditHandle> GetHandles() => Array.Empty<EditHandle>();

    public virtual IEnumerable<DragValue> DragValues()
    {
        var effects = Effects;
        for (int i = 0; i < effects.Count; i++)
        {
            foreach (var drag in effects[i].DragValues())
            {
                // Effect drag keys get the same "fx:{index}:" prefix as their timeline tracks, so
                // BeginDrag holds the matching track.
                yield return drag with { Key = "fx:" + i + ":" + drag.Key };
            }
        }
    }

    public IEnumerable<EditProperty> GetEditProperties()
    {
        yield return new NumberEditProperty("opacity", "Opacity", () => (float)GlobalOpacity,
            value => GlobalOpacity = Math.Clamp(value, 0f, 1f), 0f, 1f, null)
        {
            Unit = NumberUnit.Fraction,
            LabelKey = "DrawSidebar_Opacity",
            Group = EditGroup.Opacity,
        };

        foreach (var property in OwnEditProperties())
        {
            yield return property;
        }
    }

    protected virtual IEnumerable<EditProperty> OwnEditProperties() => Array.Empty<EditProperty>();

    /// <summary>
    /// The symbol's selectable and variant choices by property key, as its edit properties hold
    /// them now, so a captured look can lend its own.
    /// </summary>
    [JsonIgnore]
    [IgnoreDataMember]
    public (Dictionary<string, object> SelectableOptions, Dictionary<string, object> VariantProperties) PropertyGlossary
    {
        get
        {
            var selectable = new Dictionary<string, object>(StringComparer.Ordinal);
            var variant = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var property in GetEditProperties())
            {
                if (property.Kind is EditPropertyKind.Selectable or EditPropertyKind.Variant && property.GetBoxed() is { } value)
                    (property.Kind == EditPropertyKind.Variant ? variant : selectable)[property.Key] = value;
            }
            return (selectable, variant);
        }
    }

    public virtual IEnumerable<EditProperty> GetGeometryProperties() => Array.Empty<EditProperty>();

    public virtual IEnumerable<ActionEditProperty> GetContextActions()
    {
        if (!HasOffset())
        {
            yield break;
        }

        var geometryKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in GetGeometryProperties())
        {
            geometryKeys.Add(property.Key);
        }

        var affected = new List<string>();
        if (this is ITrackable trackable)
        {
            foreach (var target in trackable.TrackedTargets)
            {
                if (geometryKeys.Contains(target.OffsetKey))
                {
                    affected.Add(target.OffsetKey);
                }
            }
        }

        yield return new ActionEditProperty("resetOffset", "Reset offset", ResetOffset)
        {
            AffectedKeys = affected,
            LabelKey = "DrawCanvas_ContextMenu_ResetOffset",
        };
    }

    protected virtual bool HasOffset()
    {
        if (this is ITrackable trackable)
        {
            HashSet<string> geometryKeys = null;
            foreach (var target in trackable.TrackedTargets)
            {
                // A non-zero static offset, or any keyframe with a non-zero point on a
                // geometry-exposed offset track, counts as an offset. Effects with a placement
                // also count.
                if (target.Offset != default)
                {
                    return true;
                }

                var track = Timeline?.FindTrack(target.OffsetKey);
                if (track is null)
                {
                    continue;
                }

                if (geometryKeys is null)
                {
                    geometryKeys = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var property in GetGeometryProperties())
                    {
                        geometryKeys.Add(property.Key);
                    }
                }

                if (geometryKeys.Contains(target.OffsetKey))
                {
                    foreach (var frame in track.Frames)
                    {
                        if (frame.Value.Point != default)
                        {
                            return true;
                        }
                    }
                }
            }
        }

        foreach (var effect in Effects)
        {
            if (effect.HasPlacement)
            {
                return true;
            }
        }

        return false;
    }

    protected virtual void ResetOffset()
    {
        if (this is ITrackable trackable)
        {
            foreach (var target in trackable.TrackedTargets)
            {
                target.SetOffset?.Invoke(default);
            }
        }

        var effects = Effects;
        for (int fx = 0; fx < effects.Count; fx++)
        {
            // Drop the tracks of drag values that clearing the placement removed.
            var placed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var drag in effects[fx].DragValues())
            {
                placed.Add("fx:" + fx + ":" + drag.Key);
            }

            effects[fx].ClearPlacement();
            foreach (var drag in effects[fx].DragValues())
            {
                placed.Remove("fx:" + fx + ":" + drag.Key);
            }

            if (placed.Count > 0)
            {
                RenameKeys(key => placed.Contains(key) ? "" : null);
            }
        }

        Invalidate();
    }

    public IEnumerable<ActionEditProperty> GetAllContextActions(IDocumentActions document)
    {
        foreach (var action in GetContextActions())
        {
            yield return action;
        }

        foreach (var action in document.ActionsFor(this))
        {
            yield return action;
        }
    }

    /// <summary>A clone with first keyframes applied, no timeline, the whole window and a fresh placement.</summary>
    public DrawingSymbol AsTemplate()
    {
        // The order matters: first keys are applied while the timeline still exists, and only then
        // is the timeline removed.
        var template = Clone();
        template.ApplyFirstKeys();
        template.Timeline = null;
        template.Window = TimelineWindow.Whole;
        template.ClearPendingEdits();
        template.ResetPlacement(DrawingSymbolRegistry.Default.Create(DrawingSymbolRegistry.Default.GetTypeKey(this)));
        return template;
    }

    protected virtual void ResetPlacement(DrawingSymbol blank)
    {
        Position = blank.Position;
        if (this is IPerspectiveAware aware && blank is IPerspectiveAware blankAware)
        {
            aware.Perspective = blankAware.Perspective;
        }

        foreach (var effect in Effects)
        {
            effect.ClearPlacement();
        }
    }

    // Writes each track's first keyframe into its property, text tracks first.
    private void ApplyFirstKeys()
    {
        var timeline = Timeline;
        if (timeline is null)
        {
            return;
        }

        var tracks = new List<PropertyTrack>(timeline.Tracks);
        // Text tracks sort first, so kind-selecting values are applied before the component
        // properties that depend on them.
        tracks.Sort((a, b) => (b.Kind == PropertyValueKind.Text).CompareTo(a.Kind == PropertyValueKind.Text));
        foreach (var track in tracks)
        {
            if (track.Frames.Count == 0)
            {
                continue;
            }

            var first = track.Frames[0].Value;
            // "chroma" has no edit property, so it is written straight through IsChromaKeyOn. That
            // setter still refuses it on kinds without chroma support.
            if (track.Key == "chroma")
            {
                if (first.Kind == PropertyValueKind.Bool)
                {
                    IsChromaKeyOn = first.Bool;
                }

                continue;
            }

            EditProperty target = null;
            if (TryParseFxKey(track.Key, out int fxIndex, out string rest))
            {
                if (fxIndex < Effects.Count)
                {
                    foreach (var property in Effects[fxIndex].GetEditProperties())
                    {
                        if (property.Key == rest)
                        {
                            target = property;
                            break;
                        }
                    }
                }
            }
            else
            {
                foreach (var property in GetEditProperties())
                {
                    if (property.Key == track.Key)
                    {
                        target = property;
                        break;
                    }
                }
            }

            if (target is not null && first.ToBoxed() is { } boxed)
            {
                target.SetBoxed(boxed);
            }
        }
    }

    protected void CopyBaseTo(DrawingSymbol target)
    {
        target.Position = Position;
        target.Animation = Animation.Clone();
        target.Window = Window;
        target.GlobalOpacity = GlobalOpacity;
        target.IsChromaKeyOn = IsChromaKeyOn;
        // The timeline is copied before the effects are attached, so the single RemapEffectTracks
        // call below sees every track.
        target.Timeline = Timeline?.DeepClone();
        target.Intro = Intro.Clone();
        target.Outro = Outro.Clone();
        var effects = _effectSnap;
        var effectIndexMap = new int?[effects.Length];
        int next = 0;
        for (int fx = 0; fx < effects.Length; fx++)
        {
            // Effects the target refuses get a null slot. This drops their tracks in the
            // deep-cloned timeline, and later effects move down, e.g. with refused slot 1, slot 2
            // maps to 1.
            effectIndexMap[fx] = target.TryAddEffect(effects[fx].Clone()) ? next++ : null;
        }

        // This runs once after all effects are attached, because TryAddEffect does not remap.
        // Remapping per effect would shift the same tracks several times.
        target.RemapEffectTracks(i => i < effectIndexMap.Length ? effectIndexMap[i] : i);
    }

    public virtual bool IsEqual(DrawingSymbol other) =>
        other is not null && GetType() == other.GetType() && Position == other.Position && IsChromaKeyOn == other.IsChromaKeyOn;

    public event PropertyChangedEventHandler PropertyChanged;

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // Every property notification also raises Changed, so effect list edits and field sets
        // both trigger a repaint signal.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

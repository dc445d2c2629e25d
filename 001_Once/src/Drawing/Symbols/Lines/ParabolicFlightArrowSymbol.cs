/*
 * Draws a flight arrow whose shaft and head follow a quadratic curve between two endpoints. Each
 * endpoint is held by an EndpointTrack that resolves its tracked or animated position, and
 * HeightRatio sets how far the curve bows above the chord. DrawMain picks a flat outline
 * (DrawFlat) or a stamped 3D look, and records the motion clock, the drawn moment, the drawn
 * height and a DrawnHead snapshot. MeetsBox, GetDrawnBox, GetHandles and the head-resize handle
 * read those recorded values, so they reflect the most recent DrawMain. Before the first render
 * they fall back to stored offsets and the authored height, and show no head handle.
 */
using System;
using System.Collections.Generic;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using SkiaSharp;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Once.Drawing.Symbols.Lines
{
    /// <summary>
    /// A flight curve drawn as an arrow, so the arrow itself follows the trajectory rather than sitting
    /// over a straight segment. A quadratic curve bows the path between
    /// <see cref="ParabolicBaseSymbol.Start"/> and <see cref="ParabolicBaseSymbol.End"/>, and the stroke,
    /// its 3D walls and the moving highlight all follow that curve.
    /// </summary>
    [DrawingSymbolType("ParabolicFlightArrow")]
    public sealed class ParabolicFlightArrowSymbol : ParabolicBaseSymbol, ITrackable, IMotionSubjects
    {
        /// <summary>
        /// The stroke thickness a new flight arrow starts with. Stored arrows keep their own thickness.
        /// </summary>
        public const float NewFlightThickness = 0.008226829f;

        /// <summary>
        /// The head-size range a user can set, in the factors <see cref="EndCap"/> holds: width runs
        /// 0.25 to 4, length runs 0.5 to 8.
        /// </summary>
        public const float MinHeadScale = 0.25f;
        public const float MaxHeadScale = 4f;
        public const float MinHeadLength = 0.5f;
        public const float MaxHeadLength = 8f;

        /// <summary>
        /// Motion clock of the most recent DrawMain. Hit testing, handles and the authored-position
        /// helpers evaluate the tracks at this clock, so they stay 0 until the first render.
        /// </summary>
        private double _lastRenderClock;
        /// <summary>
        /// Stays null until the first DrawMain. While it is null, DrawnEndOffset returns each
        /// track's stored offset instead of the offset resolved at the rendered time and pauses.
        /// </summary>
        private DrawnMoment _lastRenderMoment;
        /// <summary>
        /// Snapshot of the head as last drawn. DrawMain clears it before drawing and RecordHead
        /// sets it. While it is null, ResizedHeadOutline and HeadHandle both return null.
        /// </summary>
        private DrawnHead _drawnHead;
        /// <summary>
        /// Bow height as a fraction of the start-to-end distance. The setter keeps it at 0.2 or
        /// more, with no upper limit.
        /// </summary>
        private float _heightRatio = 0.36f;
        private ArrowCap _endCap = new ArrowCap(2f, 1f);
        /// <summary>
        /// NaN until DrawMain stores the effective height, which may be animated. DrawnHeight then
        /// prefers this over _heightRatio.
        /// </summary>
        private float _drawnHeight = float.NaN;

        /// <summary>
        /// Per-endpoint tracking state. Index 0 is the start and index 1 is the end in every keyed
        /// offset and subject lookup below.
        /// </summary>
        public EndpointTrack StartTrack { get; set; } = new EndpointTrack();
        public EndpointTrack EndTrack { get; set; } = new EndpointTrack();

        /// <summary>
        /// Values below 0.2 are raised to 0.2, so 0.1 is stored as 0.2. This matches the
        /// 0.2-to-infinity range of the sidebar "height" property.
        /// </summary>
        public float HeightRatio
        {
            get => _heightRatio;
            set => SetField(ref _heightRatio, Math.Max(0.2f, value));
        }

        /// <summary>
        /// The arrowhead a new flight arrow starts with.
        /// </summary>
        public static ArrowCap NewFlightHead() => new ArrowCap(3.16715f, 1.6151605f);

        /// <summary>
        /// Assigning null stores a fresh ArrowCap(2, 1), so EndCap is never null for SizeHead or
        /// DrawMain.
        /// </summary>
        public ArrowCap EndCap
        {
            get => _endCap;
            set => SetField(ref _endCap, value ?? new ArrowCap(2f, 1f));
        }

        /// <summary>
        /// NaN becomes the default length factor 2. Other values are clamped to 0.5–8, so 10
        /// becomes 8 and 0.1 becomes 0.5.
        /// </summary>
        private static float HeadLength(float length)
        {
            if (float.IsNaN(length))
                return 2f;
            return Math.Clamp(length, MinHeadLength, MaxHeadLength);
        }

        /// <summary>
        /// NaN becomes the default width factor 1. Other values are clamped to 0.25–4.
        /// </summary>
        private static float HeadWidth(float width)
        {
            if (float.IsNaN(width))
                return 1f;
            return Math.Clamp(width, MinHeadScale, MaxHeadScale);
        }

        /// <summary>
        /// Resizes the head, clamped to the documented range.
        /// </summary>
        private void SizeHead(float length, float width)
        {
            // Mutates the existing cap instead of assigning EndCap, so the setter's SetField never
            // runs. The explicit OnPropertyChanged below is what announces the change.
            EndCap.LengthFactor = HeadLength(length);
            EndCap.WidthFactor = HeadWidth(width);
            OnPropertyChanged(nameof(EndCap));
        }

        /// <summary>
        /// The base wiring runs first, then both endpoint tracks get the same projection so they
        /// can resolve field positions.
        /// </summary>
        public override void WireProjection(IFieldProjection map)
        {
            base.WireProjection(map);
            StartTrack.WireProjection(map);
            EndTrack.WireProjection(map);
        }

        /// <summary>
        /// Counts as placed only when the base symbol and both endpoint tracks are placed at the
        /// motion clock of this context.
        /// </summary>
        public override bool IsPlaced(RenderContext ctx)
        {
            double clock = MotionClockFor(ctx);
            return base.IsPlaced(ctx)
                && StartTrack.IsPlaced(ctx.FieldMapping, clock)
                && EndTrack.IsPlaced(ctx.FieldMapping, clock);
        }

        public SKPoint TrackBoxAnchor => new SKPoint(0.5f, 1f);

        /// <summary>
        /// Centre of GetBoundingBox, recomputed on every read.
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public SKPoint TetherPoint
        {
            get
            {
                SKRect box = GetBoundingBox();
                return new SKPoint(box.MidX, box.MidY);
            }
        }

        /// <summary>
        /// No fixed track region size at any canvas aspect.
        /// </summary>
        public SKSize? TrackRegionSize(float canvasAspect) => null;

        /// <summary>
        /// The probe anchor is the symbol's Position, whatever the region height.
        /// </summary>
        public SKPoint TrackProbeAnchor(float regionHeight) => Position;

        /// <summary>
        /// The measured offset is taken as is; the stored rectangle is not used.
        /// </summary>
        public SKPoint OffsetAfterFirstTrack(SKRect stored, SKPoint measured) => measured;

        /// <summary>
        /// A new two-element array is built on each read. Indices 0 and 1 match the keys
        /// TrackedTarget.IndexedOffsetKey produces elsewhere, and both targets share the EndGrab
        /// radius and call Invalidate.
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public IReadOnlyList<TrackedTarget> TrackedTargets => new TrackedTarget[]
        {
            StartTrack.Target(Start, 0, EndGrab, Invalidate),
            EndTrack.Target(End, 1, EndGrab, Invalidate),
        };

        /// <summary>
        /// Grab radius of 1.5 × Thickness, never below 0.012. The new-arrow thickness 0.008226829
        /// gives about 0.01234, while a thickness of 0.004 gives 0.006, which is raised to 0.012.
        /// </summary>
        private float EndGrab => Math.Max(Thickness * 1.5f, 0.012f);

        /// <summary>
        /// Gives the endpoint offset as it was on the last frame. Before any render it returns the
        /// stored track offset; after a render it asks DrawnOffsetAt with the recorded time and
        /// pauses, so an animated offset matches what is on screen.
        /// </summary>
        private SKPoint DrawnEndOffset(int index, EndpointTrack track, DrawnMoment moment)
        {
            if (moment is null)
                return track.Offset;
            return DrawnOffsetAt(TrackedTarget.IndexedOffsetKey(index), moment.Now, moment.Pauses, track.Offset);
        }

        /// <summary>
        /// The height actually used last frame, or the authored ratio before any render.
        /// </summary>
        private float DrawnHeight => float.IsNaN(_drawnHeight) ? _heightRatio : _drawnHeight;

        /// <summary>
        /// Resolves both endpoints for a context: the symbol's animation delta plus each track's
        /// effective position at the motion clock, with that endpoint's target offset.
        /// </summary>
        private (SKPoint Start, SKPoint End) DrawnEnds(RenderContext ctx)
        {
            double clock = MotionClockFor(ctx);
            SKPoint delta = GetAnimationDelta(ctx);
            return (StartTrack.Effective(Start, delta, clock, TargetOffset(0, ctx, StartTrack.Offset)),
                    EndTrack.Effective(End, delta, clock, TargetOffset(1, ctx, EndTrack.Offset)));
        }

        public override TimelineWindow? DataExtent(double frameSeconds) =>
            EndpointTrack.TrackedExtent(StartTrack, EndTrack, frameSeconds);

        /// <summary>
        /// Midpoint of the two drawn ends, converted with ctx.ToAbsolute.
        /// </summary>
        public override SKPoint VisualRoot(RenderContext ctx)
        {
            var (start, end) = DrawnEnds(ctx);
            return ctx.ToAbsolute(new SKPoint((start.X + end.X) / 2f, (start.Y + end.Y) / 2f));
        }

        /// <summary>
        /// Hit-tests against the last rendered state (clock, moment and DrawnHeight) rather than a
        /// fresh context, so a selection box matches what the user sees.
        /// </summary>
        public override bool MeetsBox(SKRect box)
        {
            double clock = _lastRenderClock;
            DrawnMoment moment = _lastRenderMoment;
            SKPoint delta = AnimationDeltaAt(clock);
            SKPoint start = StartTrack.Authored(Start, clock, DrawnEndOffset(0, StartTrack, moment), delta);
            SKPoint end = EndTrack.Authored(End, clock, DrawnEndOffset(1, EndTrack, moment), delta);
            // Tests the same quadratic DrawMain builds, with its control point from ControlFor.
            if (CurveMeets(start, ControlFor(start, end, DrawnHeight), end, box))
                return true;
            // The head outline only adds hit area when the head was drawn at a non-default size.
            // Otherwise only the curve is tested.
            SKPoint[] head = ResizedHeadOutline();
            return head != null && HeadMeets(head, box);
        }

        /// <summary>
        /// Keeps the canvas matrix, canvas size and animation delta with the head geometry. This
        /// lets HeadToAuthored and HeadHandle convert between ground pixels and authored
        /// coordinates later, without a RenderContext.
        /// </summary>
        private void RecordHead(RenderContext ctx, SKPoint tip, SKPoint direction, float length, float halfWidth, float rise, float unitLength, float unitHalfWidth, float lengthScale, float widthScale, float maxLengthScale, Func<float, HeadPose> poseFor)
        {
            _drawnHead = new DrawnHead(ctx.Canvas.TotalMatrix, ctx.CanvasSize, GetAnimationDelta(ctx), tip, direction, length, halfWidth, rise, unitLength, unitHalfWidth, lengthScale, widthScale, maxLengthScale, poseFor);
        }

        /// <summary>
        /// Builds a throwaway quadratic path and measures it. `at` is a distance along the curve,
        /// and `back` is the look-back distance DirectionAt uses to find the heading.
        /// </summary>
        private static (SKPoint Position, SKPoint Direction) CurvePose(SKPoint start, SKPoint control, SKPoint end, float at, float back)
        {
            using var path = new SKPath();
            path.MoveTo(start);
            path.QuadTo(control, end);
            using var measure = new SKPathMeasure(path, false, 1f);
            return (measure.GetPosition(at), DirectionAt(measure, at, back));
        }

        /// <summary>
        /// Ground point to device pixels through the recorded matrix, then divided by the canvas
        /// size and with the animation delta removed. For example, mapped (400, 300) on an 800×600
        /// canvas with delta (0.1, 0) gives (0.4, 0.5).
        /// </summary>
        private static SKPoint HeadToAuthored(DrawnHead head, SKPoint ground)
        {
            SKPoint mapped = head.Matrix.MapPoint(ground);
            return new SKPoint(mapped.X / head.Canvas.Width - head.Delta.X, mapped.Y / head.Canvas.Height - head.Delta.Y);
        }

        /// <summary>
        /// Guards the divisions by canvas size and by the unit sizes in HeadToAuthored and the head
        /// fit.
        /// </summary>
        private static bool HeadUsable(DrawnHead head) =>
            head.Canvas.Width > 0f && head.Canvas.Height > 0f && head.UnitLength > 0f && head.UnitHalfWidth > 0f;

        /// <summary>
        /// Returns six authored points. The first three are the ground triangle (tip, then the two
        /// base corners); the last three are the same corners lifted by Rise, i.e. the head's top
        /// face. It returns null when there is no usable head or both scales are exactly 1.
        /// </summary>
        private SKPoint[] ResizedHeadOutline()
        {
            DrawnHead head = _drawnHead;
            if (head is null || !HeadUsable(head) || head.LengthScale == 1f && head.WidthScale == 1f)
                return null;
            // The direction rotated a quarter turn, giving the unit sideways axis for the base
            // corners.
            var side = new SKPoint(-head.Direction.Y, head.Direction.X);
            var baseCenter = new SKPoint(head.Tip.X - head.Direction.X * head.Length, head.Tip.Y - head.Direction.Y * head.Length);
            SKPoint[] ground =
            {
                head.Tip,
                new SKPoint(baseCenter.X + side.X * head.HalfWidth, baseCenter.Y + side.Y * head.HalfWidth),
                new SKPoint(baseCenter.X - side.X * head.HalfWidth, baseCenter.Y - side.Y * head.HalfWidth),
            };
            var outline = new SKPoint[6];
            for (int i = 0; i < 3; i++)
            {
                outline[i] = HeadToAuthored(head, ground[i]);
                outline[i + 3] = HeadToAuthored(head, new SKPoint(ground[i].X, ground[i].Y - head.Rise));
            }
            return outline;
        }

        /// <summary>
        /// The head counts as a prism. The box meets it if it touches the bottom triangle, the top
        /// triangle, or one of the three side quads.
        /// </summary>
        private static bool HeadMeets(SKPoint[] head, SKRect box)
        {
            if (GizmoMath.PolygonMeetsRect(head.AsSpan(0, 3), box) || GizmoMath.PolygonMeetsRect(head.AsSpan(3, 3), box))
                return true;
            Span<SKPoint> wall = stackalloc SKPoint[4];
            for (int i = 0; i < 3; i++)
            {
                // Wraps so the last side joins corner 2 back to corner 0. Each quad pairs a bottom
                // edge with its lifted copy at index + 3.
                int next = (i + 1) % 3;
                wall[0] = head[i];
                wall[1] = head[next];
                wall[2] = head[next + 3];
                wall[3] = head[i + 3];
                if (GizmoMath.PolygonMeetsRect(wall, box))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Places a resize handle on one base corner of the head's top face. It needs an invertible
        /// recorded matrix so the drag can be turned back into ground pixels.
        /// </summary>
        private EditHandle HeadHandle()
        {
            DrawnHead head = _drawnHead;
            if (head is null || !HeadUsable(head) || !head.Matrix.TryInvert(out SKMatrix toGround))
                return null;
            var side = new SKPoint(-head.Direction.Y, head.Direction.X);
            var corner = new SKPoint(
                head.Tip.X - head.Direction.X * head.Length + side.X * head.HalfWidth,
                head.Tip.Y - head.Direction.Y * head.Length + side.Y * head.HalfWidth - head.Rise);
            return new EditHandle(HandleKind.Resize, HeadToAuthored(head, corner), dragged =>
            {
                // Inverse of HeadToAuthored: the delta is added back, the point is scaled to
                // pixels, and it is mapped through the inverted matrix.
                SKPoint ground = toGround.MapPoint(new SKPoint(
                    (dragged.X + head.Delta.X) * head.Canvas.Width,
                    (dragged.Y + head.Delta.Y) * head.Canvas.Height));

                (float Score, float Miss, float Width) Fit(float lengthScale)
                {
                    // For a candidate length scale, PoseFor gives the head's tip, heading and rise
                    // at that size. The drag point is expressed as a distance back from the tip
                    // (along) and sideways (across). The width follows from across, and the score
                    // is how far the point lies from the corner that this length and width would
                    // produce.
                    HeadPose pose = head.PoseFor(lengthScale);
                    SKPoint dir = pose.Direction;
                    float dx = ground.X - pose.Tip.X;
                    // Adding Rise undoes the lift, because the handle sits on the top face, which
                    // is drawn Rise pixels higher.
                    float dy = ground.Y + pose.Rise - pose.Tip.Y;
                    float along = -(dx * dir.X + dy * dir.Y);
                    float across = Math.Abs(dx * dir.Y - dy * dir.X);
                    float width = HeadWidth(across / head.UnitHalfWidth);
                    // Beyond MaxLengthScale the head would exceed the curve length, so its reach
                    // stops growing there.
                    float reach = Math.Min(lengthScale, head.MaxLengthScale) * head.UnitLength;
                    float missAlong = along - reach;
                    float missAcross = across - width * head.UnitHalfWidth;
                    float miss = MathF.Sqrt(missAlong * missAlong + missAcross * missAcross);
                    // A tiny penalty for moving away from the current length scale. It breaks ties
                    // between equally good fits in favour of the present size.
                    float bias = 0.001f * head.UnitLength * Math.Abs(lengthScale - head.LengthScale);
                    return (miss + bias, miss, width);
                }

                // Coarse scan of 76 candidates from 0.25 to 4.0 in steps of 0.05. This scale is
                // half of LengthFactor, so it covers lengths 0.5 to 8.
                float step = 0.05f;
                float best = MinHeadScale;
                float bestScore = float.MaxValue;
                for (int i = 0; i <= 75; i++)
                {
                    float candidate = MinHeadScale + step * i;
                    float score = Fit(candidate).Score;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = candidate;
                    }
                }
                // Narrows to one step either side of the coarse best, within 0.25–4, and runs a
                // ternary search. Twenty passes shrink a 0.1 interval by (2/3)^20, to roughly
                // 3e-5.
                float lo = Math.Max(MinHeadScale, best - step);
                float hi = Math.Min(MaxHeadScale, best + step);
                for (int i = 0; i < 20; i++)
                {
                    float third = (hi - lo) / 3f;
                    if (Fit(lo + third).Score <= Fit(hi - third).Score)
                        hi -= third;
                    else
                        lo += third;
                }
                float scale = (lo + hi) / 2f;
                // The ternary search assumes one minimum inside the interval. If its midpoint
                // scores worse than the grid winner, the grid winner is kept.
                if (Fit(best).Score < Fit(scale).Score)
                    scale = best;
                float tolerance = 0.0001f * head.UnitLength;
                // If the current length fits almost as well, within a ten-thousandth of the unit
                // length, it is kept. A drag that only changes width then leaves the length
                // untouched.
                if (Fit(head.LengthScale).Miss <= Fit(scale).Miss + tolerance)
                    scale = head.LengthScale;
                float headWidth = Fit(scale).Width;
                // Likewise, a width change smaller than the tolerance keeps the current width
                // factor.
                if (Math.Abs(headWidth - head.WidthScale) * head.UnitHalfWidth <= tolerance)
                    headWidth = head.WidthScale;
                // Doubles back to a LengthFactor, since DrawMain halves LengthFactor into the
                // length scale. SizeHead clamps and announces the change.
                SizeHead(2f * scale, headWidth);
            }, "head-size", false, null, null);
        }

        /// <summary>
        /// The two drawn endpoints.
        /// </summary>
        public override IReadOnlyList<SKPoint> GetEdgePoints(RenderContext ctx)
        {
            var (start, end) = DrawnEnds(ctx);
            return new[] { start, end };
        }

        /// <summary>
        /// Subject 0 is the start. The lookups below treat every other index as the end.
        /// </summary>
        public int SubjectCount => 2;

        public SKPoint SubjectPosition(int index, RenderContext ctx)
        {
            var (start, end) = DrawnEnds(ctx);
            return index != 0 ? end : start;
        }

        /// <summary>
        /// Derives the symbol's motion delta from the effective position at videoTime minus the
        /// authored Position, then resolves the chosen endpoint at that time.
        /// </summary>
        public SKPoint SubjectPosition(int index, double videoTime)
        {
            SKPoint effective = GetEffectivePosition(videoTime);
            var delta = new SKPoint(effective.X - Position.X, effective.Y - Position.Y);
            if (index != 0)
                return EndTrack.Effective(End, delta, videoTime, TargetOffset(1, videoTime, EndTrack.Offset));
            return StartTrack.Effective(Start, delta, videoTime, TargetOffset(0, videoTime, StartTrack.Offset));
        }

        /// <summary>
        /// Wraps the plain video time into a TimelineTime with a zero second component.
        /// </summary>
        public bool SubjectActive(int index, double videoTime, double frameSeconds) =>
            SubjectActive(index, new TimelineTime(videoTime, 0d), frameSeconds);

        /// <summary>
        /// Active only when a resolved window exists, contains the time, and the chosen track is
        /// keyed at that video time.
        /// </summary>
        public bool SubjectActive(int index, TimelineTime at, double frameSeconds)
        {
            EndpointTrack track = index == 0 ? StartTrack : EndTrack;
            return ResolvedWindow(frameSeconds) is TimelineWindow window
                && window.Contains(at)
                && track.KeyedAt(at.Video);
        }

        /// <summary>
        /// Moves if either the endpoint's own track animation or the whole symbol's animation
        /// moves.
        /// </summary>
        public bool SubjectHasMotion(int index) =>
            AnimationBase.Moves((index == 0 ? StartTrack : EndTrack).Animation) || AnimationBase.Moves(Animation);

        /// <summary>
        /// A terrain point from the endpoint's track animation wins. Otherwise the screen position
        /// computed at `clock` is projected to terrain at videoTime.
        /// </summary>
        public bool SubjectTerrainPosition(int index, double clock, double videoTime, IFieldProjection map, out SKPoint terrain) =>
            AnimationBase.TerrainPoint((index == 0 ? StartTrack : EndTrack).Animation, videoTime, out terrain)
            || map.ScreenToTerrain(SubjectPosition(index, clock), videoTime, out terrain);

        public bool SubjectTerrainPosition(int index, RenderContext ctx, IFieldProjection map, out SKPoint terrain) =>
            AnimationBase.TerrainPoint((index == 0 ? StartTrack : EndTrack).Animation, ctx.VideoTime, out terrain)
            || map.ScreenToTerrain(SubjectPosition(index, ctx), ctx.VideoTime, out terrain);

        /// <summary>
        /// Like SubjectTerrainPosition, except the fallback uses a zero target offset, so only the
        /// endpoint's motion without the keyed offset is projected.
        /// </summary>
        public bool SubjectMotionPoint(int index, double clock, double videoTime, IFieldProjection map, out SKPoint terrain)
        {
            if (AnimationBase.TerrainPoint((index == 0 ? StartTrack : EndTrack).Animation, videoTime, out terrain))
                return true;
            SKPoint effective = GetEffectivePosition(clock);
            var delta = new SKPoint(effective.X - Position.X, effective.Y - Position.Y);
            SKPoint point = index != 0
                ? EndTrack.Effective(End, delta, clock, default)
                : StartTrack.Effective(Start, delta, clock, default);
            return map.ScreenToTerrain(point, videoTime, out terrain);
        }

        /// <summary>
        /// Fixed radius for both subjects.
        /// </summary>
        public float SubjectRadius(int index) => 0.02f;

        /// <summary>
        /// Beyond the base reset, the height and clones of both tracks are taken only from a blank
        /// of this same type. The end cap is left as it is.
        /// </summary>
        protected override void ResetPlacement(DrawingSymbol blank)
        {
            base.ResetPlacement(blank);
            if (blank is not ParabolicFlightArrowSymbol other)
                return;
            _heightRatio = other._heightRatio;
            StartTrack = other.StartTrack.Clone();
            EndTrack = other.EndTrack.Clone();
        }

        /// <summary>
        /// Midpoint of the chord raised by height × chord length (screen Y grows downward). Start
        /// (0, 0.5), end (0.4, 0.8) and height 0.36 give mid (0.2, 0.65), length 0.5 and apex (0.2,
        /// 0.47).
        /// </summary>
        private static SKPoint ApexFor(SKPoint start, SKPoint end, float height)
        {
            var mid = new SKPoint((start.X + end.X) / 2f, (start.Y + end.Y) / 2f);
            return new SKPoint(mid.X, mid.Y - (end - start).Length * height);
        }

        /// <summary>
        /// Offset is twice the apex offset because a quadratic's t = 0.5 point is 0.25·start +
        /// 0.5·control + 0.25·end. That places the curve's middle exactly on ApexFor.
        /// </summary>
        private static SKPoint ControlFor(SKPoint start, SKPoint end, float height)
        {
            var mid = new SKPoint((start.X + end.X) / 2f, (start.Y + end.Y) / 2f);
            return new SKPoint(mid.X, mid.Y - 2f * (end - start).Length * height);
        }

        protected override SKPoint ApexPoint => ApexFor(Start, End, _heightRatio);

        /// <summary>
        /// Bakes the current pose into static geometry. The delta and data flag are computed before
        /// Animation is replaced, then each endpoint is held with its drawn offset and the target
        /// tracks are cleared.
        /// </summary>
        public override void HoldAt(TimelineTime now, PauseTimeline pauses)
        {
            SKPoint delta = HeldDelta(now, pauses);
            bool hasData = HasDataAt(now, pauses);
            Animation = new StaticAnimation();
            Start = StartTrack.Hold(Start, delta, now.Video, hasData, DrawnOffsetAt(TrackedTarget.IndexedOffsetKey(0), now, pauses, StartTrack.Offset));
            End = EndTrack.Hold(End, delta, now.Video, hasData, DrawnOffsetAt(TrackedTarget.IndexedOffsetKey(1), now, pauses, EndTrack.Offset));
            RemapTargetTracks(_ => null);
            Invalidate();
        }

        /// <summary>
        /// Each endpoint moves through its track.
        /// </summary>
        public override void MoveBy(SKPoint delta)
        {
            Start = StartTrack.MoveBy(Start, delta);
            End = EndTrack.MoveBy(End, delta);
            Invalidate();
        }

        /// <summary>
        /// Endpoint handles use the last render clock and moment. The apex handle captures the
        /// authored ends when the enumeration reaches it.
        /// </summary>
        public override IEnumerable<EditHandle> GetHandles()
        {
            SKPoint delta = AnimationDeltaAt(_lastRenderClock);
            yield return StartTrack.Handle(Start, dragged => Start = dragged, "start", _lastRenderClock, DrawnEndOffset(0, StartTrack, _lastRenderMoment), delta, Invalidate);
            yield return EndTrack.Handle(End, dragged => End = dragged, "end", _lastRenderClock, DrawnEndOffset(1, EndTrack, _lastRenderMoment), delta, Invalidate);
            SKPoint start = AuthoredStart();
            SKPoint end = AuthoredEnd();
            yield return new EditHandle(HandleKind.Resize, ApexFor(start, end, DrawnHeight), dragged =>
            {
                var mid = new SKPoint((start.X + end.X) / 2f, (start.Y + end.Y) / 2f);
                float span = (end - start).Length;
                // Skips near-zero chords to avoid dividing by them. Otherwise the height is the
                // drag's rise above the midpoint over the span: mid Y 0.65, drag Y 0.5 and span
                // 0.5 give 0.3.
                if (span > 0.0001f)
                    HeightRatio = (mid.Y - dragged.Y) / span;
            }, "apex", false, null, null);
            // Present only after a render that recorded a usable head.
            EditHandle headHandle = HeadHandle();
            if (headHandle != null)
                yield return headHandle;
        }

        /// <summary>
        /// Start position in authored coordinates, evaluated at the last render's clock and drawn
        /// offset.
        /// </summary>
        private SKPoint AuthoredStart() =>
            StartTrack.Authored(Start, _lastRenderClock, DrawnEndOffset(0, StartTrack, _lastRenderMoment), AnimationDeltaAt(_lastRenderClock));

        private SKPoint AuthoredEnd() =>
            EndTrack.Authored(End, _lastRenderClock, DrawnEndOffset(1, EndTrack, _lastRenderMoment), AnimationDeltaAt(_lastRenderClock));

        /// <summary>
        /// Bounds start, end and the curve's midpoint (ApexFor at DrawnHeight), padded by Thickness
        /// on every side, then widened to include a resized head's prism.
        /// </summary>
        public override SKRect GetDrawnBox()
        {
            SKPoint start = AuthoredStart();
            SKPoint end = AuthoredEnd();
            SKPoint apex = ApexFor(start, end, DrawnHeight);
            var box = new SKRect(
                Math.Min(start.X, Math.Min(end.X, apex.X)) - Thickness,
                Math.Min(start.Y, Math.Min(end.Y, apex.Y)) - Thickness,
                Math.Max(start.X, Math.Max(end.X, apex.X)) + Thickness,
                Math.Max(start.Y, Math.Max(end.Y, apex.Y)) + Thickness);
            SKPoint[] head = ResizedHeadOutline();
            if (head != null)
            {
                foreach (SKPoint point in head)
                    box = new SKRect(Math.Min(box.Left, point.X), Math.Min(box.Top, point.Y), Math.Max(box.Right, point.X), Math.Max(box.Bottom, point.Y));
            }
            return box;
        }

        /// <summary>
        /// Snap targets at both ends and at the chord midpoint.
        /// </summary>
        public override IEnumerable<SKRect> SnapLines()
        {
            SKPoint start = AuthoredStart();
            SKPoint end = AuthoredEnd();
            yield return AsPoint(start);
            yield return AsPoint(end);
            yield return AsPoint(new SKPoint((start.X + end.X) / 2f, (start.Y + end.Y) / 2f));
        }

        /// <summary>
        /// Dragging one endpoint reports the other as staying put. Other handles report nothing.
        /// </summary>
        public override IReadOnlyList<SKRect> PartStaying(EditHandle handle) => handle.Id switch
        {
            "start" => new[] { AsPoint(AuthoredEnd()) },
            "end" => new[] { AsPoint(AuthoredStart()) },
            _ => Array.Empty<SKRect>(),
        };

        /// <summary>
        /// The height is always draggable. Each endpoint offset appears only while that endpoint is
        /// tracked.
        /// </summary>
        public override IEnumerable<DragValue> DragValues()
        {
            foreach (DragValue inherited in base.DragValues())
                yield return inherited;
            yield return new DragValue("height", () => PropertyValue.Of(HeightRatio), value => HeightRatio = value.Float);
            if (StartTrack.IsTracked)
            {
                yield return new DragValue(TrackedTarget.IndexedOffsetKey(0), () => PropertyValue.Of(StartTrack.Offset), value =>
                {
                    StartTrack.Offset = value.Point;
                    Invalidate();
                });
            }
            if (EndTrack.IsTracked)
            {
                yield return new DragValue(TrackedTarget.IndexedOffsetKey(1), () => PropertyValue.Of(EndTrack.Offset), value =>
                {
                    EndTrack.Offset = value.Point;
                    Invalidate();
                });
            }
        }

        /// <summary>
        /// Offset properties appear only for tracked endpoints, and each write invalidates the
        /// drawing.
        /// </summary>
        public override IEnumerable<EditProperty> GetGeometryProperties()
        {
            foreach (EditProperty inherited in base.GetGeometryProperties())
                yield return inherited;
            if (StartTrack.IsTracked)
            {
                yield return new EditProperty<SKPoint>(EditPropertyKind.Geometry, TrackedTarget.IndexedOffsetKey(0), "Offset #0", () => StartTrack.Offset, value =>
                {
                    StartTrack.Offset = value;
                    Invalidate();
                });
            }
            if (EndTrack.IsTracked)
            {
                yield return new EditProperty<SKPoint>(EditPropertyKind.Geometry, TrackedTarget.IndexedOffsetKey(1), "Offset #1", () => EndTrack.Offset, value =>
                {
                    EndTrack.Offset = value;
                    Invalidate();
                });
            }
        }

        /// <summary>
        /// The length and width setters both go through SizeHead, so sidebar values are clamped to
        /// 0.5–8 and 0.25–4 and the change is announced.
        /// </summary>
        protected override IEnumerable<EditProperty> OwnEditProperties()
        {
            foreach (EditProperty inherited in base.OwnEditProperties())
                yield return inherited;
            yield return new NumberEditProperty("height", "Height", () => HeightRatio, value => HeightRatio = value, 0.2f, float.PositiveInfinity, null)
            {
                LabelKey = "DrawSidebar_Height",
                Group = EditGroup.Line,
                Placement = true,
            };
            yield return new NumberEditProperty("endcap-len", "End cap length", () => EndCap.LengthFactor, value => SizeHead(value, EndCap.WidthFactor), MinHeadLength, MaxHeadLength, null)
            {
                LabelKey = "DrawSidebar_Length",
                Group = EditGroup.Line,
            };
            yield return new NumberEditProperty("endcap-wid", "End cap width", () => EndCap.WidthFactor, value => SizeHead(EndCap.LengthFactor, value), MinHeadScale, MaxHeadScale, null)
            {
                LabelKey = "DrawSidebar_Width",
                Group = EditGroup.Line,
            };
        }

        public override void DrawMain(RenderContext ctx)
        {
            // The render clock, moment and drawn height are recorded first, so hit tests and
            // handles read this frame's state even if drawing stops early.
            ClockFor(ctx);
            _lastRenderClock = MotionClockFor(ctx);
            _lastRenderMoment = new DrawnMoment(ctx.Now, ctx.Pauses);
            // The effective (possibly animated) height is stored for DrawnHeight and used for this
            // frame's control point.
            float height = _drawnHeight = EffectiveFloat("height", ctx, HeightRatio);
            double ambient = AmbientAnimationTime(ctx);
            double introK = IntroProgress(ctx);
            SKColor baseColor = EffectiveColor("color", ctx, Color);
            SKColor shineColor = EffectiveColor("shine", ctx, ShineColor);
            var (drawnStart, drawnEnd) = DrawnEnds(ctx);
            SKPoint start = ToGroundPoint(ctx, drawnStart);
            SKPoint end = ToGroundPoint(ctx, drawnEnd);
            // The control point is computed from the authored ends and then converted, like the
            // ends, so all three share one ground space.
            SKPoint control = ToGroundPoint(ctx, ControlFor(drawnStart, drawnEnd, height));
            // Thickness is a fraction of canvas width. For example, 0.01 on an 800-pixel canvas is
            // 8 pixels.
            float thicknessPx = EffectiveFloat("thickness", ctx, Thickness) * ctx.CanvasSize.Width;
            // Halves the length factor into a scale where 1 means a head twice the thickness long.
            // The default 2 gives 1.
            float headLengthScale = HeadLength(EffectiveFloat("endcap-len", ctx, EndCap.LengthFactor)) / 2f;
            float headWidthScale = HeadWidth(EffectiveFloat("endcap-wid", ctx, EndCap.WidthFactor));
            // Cleared so an early return leaves no stale head for the handles or the hit test.
            _drawnHead = null;
            bool dashed = EffectiveBool("dashed", ctx, IsDashed);
            float progress = Easing.InOutCubic((float)introK);
            bool visible = baseColor.Alpha > 1;
            SKColor topColor = baseColor;

            using var curve = new SKPath();
            curve.MoveTo(start);
            curve.QuadTo(control, end);
            using var measure = new SKPathMeasure(curve, false, 1f);
            float length = measure.Length;
            // A degenerate curve draws nothing, and _drawnHead stays null.
            if (length < 0.001f)
                return;
            // A shadow is drawn only when the bow height exceeds 1.3 thicknesses. A 200-pixel
            // chord at height 0.36 rises 72 pixels, well above 13 for a 10-pixel line.
            bool airborne = (end - start).Length * height > thicknessPx * 1.3f;
            if (!EffectiveBool("line3d", ctx, Line3D))
            {
                DrawFlat(ctx, measure, start, control, end, progress, thicknessPx, dashed, airborne, baseColor, shineColor, introK, ambient, headLengthScale, headWidthScale);
                return;
            }

            // Head length is 2 × thickness × scale, and its reach is 10% longer. The tip grows
            // along the curve with intro progress.
            float headLength = thicknessPx * 2f * headLengthScale;
            float headReach = headLength * 1.1f;
            float tip = LineMath.GrownLength(length, progress, headReach);
            float shaftEnd = Math.Max(0f, tip - headLength);
            float tipAt = tip / length;
            float horizontalWidth = thicknessPx * 1.3f;
            float halfThickness = thicknessPx / 2f;
            // Folds the chord angle into 0 to π/2 from horizontal, for the stamp width.
            double angle = Math.Abs(Math.Atan2(end.Y - start.Y, end.X - start.X));
            if (angle > Math.PI / 2)
                angle = Math.PI - angle;
            float cosPart = (float)(halfThickness * Math.Cos(angle));
            // Blends the widths. Thickness 10 gives 13 horizontally, so angle 0 yields (0 + 5) /
            // 1.2 ≈ 4.17 and a vertical chord yields 13 / 1.2 ≈ 10.83.
            float stampWidth = ((float)(horizontalWidth * Math.Sin(angle)) + cosPart) / 1.2f;
            float stampHeight = thicknessPx * 1.3f;
            // Two successive WallShade steps, used for the walls and for surfaces facing away.
            SKColor sideColor = ThreeD.WallShade(topColor);
            SKColor shadeColor = ThreeD.WallShade(sideColor);
            float dashLen = 30f;
            float halfStamp = stampWidth / 2f;
            float vHalf = stampHeight / 2f;

            // A rectangle stamped every 3 pixels along the path to form the solid wall.
            using var stamp = new SKPath();
            stamp.AddRect(new SKRect(-halfStamp, -vHalf, halfStamp, vHalf), SKPathDirection.Clockwise);
            using SKPathEffect wallEffect = SKPathEffect.Create1DPath(stamp, 3f, 0f, SKPath1DPathEffectStyle.Translate);
            using var paintFill = new SKPaint
            {
                IsAntialias = true,
                Color = sideColor,
                StrokeCap = SKStrokeCap.Butt,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 0f,
                PathEffect = wallEffect,
            };

            // Splits the shaft at the highest point. When the start is higher, the part from the
            // start to the apex faces away and is drawn first.
            float highest = FindHighestPoint(measure);
            float apexAt = length * highest;
            using SKPath beforeApex = measure.GetSegment(0f, Math.Min(shaftEnd, apexAt), true) ?? new SKPath();
            using SKPath afterApex = measure.GetSegment(apexAt, Math.Max(apexAt, shaftEnd), true) ?? new SKPath();

            // The shadow goes down first, so the arrow covers it.
            if (visible && ShadowColor.Alpha > 1 && airborne)
                DrawGroundShadow(ctx.Canvas, start, end, progress, thicknessPx, dashed, headLengthScale, headWidthScale);

            // The full shaft wall is laid down once before the edge and top strips.
            using (SKPath shaft = measure.GetSegment(0f, shaftEnd, true))
            {
                if (shaft != null)
                    StrokeSegment(shaft, 0f);
            }

            // When the curve is shorter than the head's reach, the span is capped at the curve
            // length and the rise scales down. A reach of 22 on an 11-pixel curve gives half of
            // vHalf.
            float headSpan = Math.Min(headReach, length);
            float headRise = vHalf * headSpan / headReach;
            SKPoint headTip = measure.GetPosition(tip);
            SKPoint direction = DirectionAt(measure, tip, headLength);
            float headHalfWidth = stampWidth * headWidthScale;
            using SKPath arrowHead = ArrowCap.Geometry(headTip, direction, headSpan, headHalfWidth);
            // The unit length is the reach at scale 1 and the unit half width is the stamp width.
            // The max scale is the scale at which the reach equals the curve length.
            RecordHead(ctx, headTip, direction, headSpan, headHalfWidth, headRise, thicknessPx * 2f * 1.1f, stampWidth, headLengthScale, headWidthScale, length / (thicknessPx * 2f * 1.1f), PoseAt);
            using var headFill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = sideColor };
            // Drawn before the segments so a head that is behind gets covered. It is drawn again
            // further on when the head is in front.
            DrawHeadWall();

            // Smaller screen Y means higher, so this picks which half of the shaft is behind.
            bool startHigher = start.Y < end.Y;
            SKPath backSegment = startHigher ? beforeApex : afterApex;
            SKPath frontSegment = startHigher ? afterApex : beforeApex;
            bool headInFront = startHigher ? tipAt >= highest : tipAt < highest;

            using var lowerStamp = new SKPath();
            // A thin strip one-eighth of vHalf tall at the lower edge, stamped every pixel, for
            // the back segment's outline.
            lowerStamp.AddRect(new SKRect(-halfStamp, vHalf, halfStamp, vHalf - vHalf / 8f), SKPathDirection.Clockwise);
            // A head behind the apex is shaded and drawn before the segments, so they paint over
            // it.
            if (!headInFront)
            {
                headFill.Color = shadeColor;
                ctx.Canvas.DrawPath(arrowHead, headFill);
            }
            paintFill.Color = shadeColor;
            using SKPathEffect edgeEffect = SKPathEffect.Create1DPath(lowerStamp, 1f, 0f, SKPath1DPathEffectStyle.Translate);
            paintFill.PathEffect = edgeEffect;
            // The dash phase of a segment that starts at the apex is its distance along the curve,
            // so dashes run on across the split.
            StrokeSegment(backSegment, startHigher ? 0f : length * highest);
            paintFill.Color = sideColor;
            paintFill.PathEffect = dashed ? (startHigher ? edgeEffect : wallEffect) : edgeEffect;
            StrokeSegment(frontSegment, startHigher ? length * highest : 0f);
            if (headInFront)
            {
                DrawHeadWall();
                DrawHeadTop(topColor);
            }

            using var upperStamp = new SKPath();
            upperStamp.AddRect(new SKRect(-halfStamp, -(vHalf - vHalf / 8f), halfStamp, -vHalf), SKPathDirection.Clockwise);
            paintFill.Color = topColor;
            using SKPathEffect topEffect = SKPathEffect.Create1DPath(upperStamp, 1f, 0f, SKPath1DPathEffectStyle.Translate);
            paintFill.PathEffect = topEffect;
            // A top strip in the base color over the front segment only.
            StrokeSegment(frontSegment, !startHigher ? 0f : length * highest);

            var (shineAt, shineStrength) = ShinePhase(introK, ambient);
            if (shineColor.Alpha > 1 && shineStrength > 0f && visible)
            {
                // The shine shows only while it lies on the front side of the apex, with small
                // margins of 0.02 and 0.03.
                if (startHigher && shineAt > Math.Max(highest - 0.02f, 0f) || !startHigher && shineAt < highest + 0.03f)
                {
                    // The position stays at least 0.75 thickness from the start and is scaled over
                    // the length minus two thicknesses.
                    float along = Math.Max(0.75f * thicknessPx, (length - thicknessPx * 2f) * shineAt);
                    SKPoint center = measure.GetPosition(along);
                    byte alpha = (byte)(shineColor.Alpha * shineStrength);
                    using SKPath topFill = paintFill.GetFillPath(frontSegment) ?? new SKPath();
                    using SKShader shader = SKShader.CreateRadialGradient(
                        center,
                        20f,
                        new[] { shineColor.WithAlpha(alpha), shineColor.WithAlpha(0) },
                        new[] { 0.2f, 1f },
                        SKShaderTileMode.Decal);
                    using var shinePaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Shader = shader };
                    ctx.Canvas.Save();
                    // Clipped to the filled top strip so the radial glow stays on the front face.
                    ctx.Canvas.ClipPath(topFill, SKClipOperation.Intersect, false);
                    ctx.Canvas.DrawPath(topFill, shinePaint);
                    ctx.Canvas.Restore();
                }
            }

            // Solid segments are stamped directly. Dashed ones are cut into 30-pixel dashes and
            // gaps from the given phase first.
            void StrokeSegment(SKPath segment, float phase)
            {
                if (!dashed)
                {
                    ThreeD.DrawStamped(ctx.Canvas, segment, paintFill);
                    return;
                }
                using SKPath dashes = LineMath.DashPath(segment, dashLen, dashLen, phase);
                ThreeD.DrawStamped(ctx.Canvas, dashes, paintFill);
            }

            // Predicts where the head would sit at another length scale. At full progress the tip
            // is fixed, while during the intro it depends on the scaled reach.
            HeadPose PoseAt(float scale)
            {
                float scaledLength = thicknessPx * 2f * scale;
                float scaledReach = scaledLength * 1.1f;
                float at = progress >= 1f ? tip : LineMath.GrownLength(length, progress, scaledReach);
                // The rise recorded this frame is reused when both heads fit the curve. Otherwise
                // it is scaled the same way headRise was.
                float rise = scaledReach <= length && headReach <= length
                    ? headRise
                    : vHalf * Math.Min(scaledReach, length) / scaledReach;
                var (position, dir) = CurvePose(start, control, end, at, scaledLength);
                // Reuses the exact drawn tip when the position is unchanged, avoiding a second
                // measurement.
                return new HeadPose(at == tip ? headTip : position, dir, rise);
            }

            void DrawHeadWall()
            {
                // Walls from the ground head up to the top face, headRise pixels higher.
                ThreeD.DrawStampedWall(ctx.Canvas, arrowHead, sideColor, new SKPoint(0f, 0f), new SKPoint(0f, -headRise), 1f);
                DrawHeadTop(sideColor);
            }

            void DrawHeadTop(SKColor tone)
            {
                headFill.Color = tone;
                // The top face is the same head path shifted up by headRise. The canvas state is
                // restored afterwards.
                int saved = ctx.Canvas.Save();
                ctx.Canvas.Translate(0f, -headRise);
                ctx.Canvas.DrawPath(arrowHead, headFill);
                ctx.Canvas.RestoreToCount(saved);
            }
        }

        /// <summary>
        /// The shadow follows the straight chord at 1.3 × thickness and is drawn before the line.
        /// Only the main outline records the head for editing.
        /// </summary>
        private void DrawFlat(RenderContext ctx, SKPathMeasure measure, SKPoint start, SKPoint control, SKPoint end, float progress, float thicknessPx, bool dashed, bool airborne, SKColor baseColor, SKColor shineColor, double introK, double ambient, float headLengthScale, float headWidthScale)
        {
            ILineFill fill = dashed ? new DashedFill() : new SolidFill();
            float length = measure.Length;
            using SKPath outline = Outline(measure, thicknessPx, null, true);
            if (baseColor.Alpha > 1 && ShadowColor.Alpha > 1 && airborne)
            {
                using var groundLine = new SKPath();
                groundLine.MoveTo(start);
                groundLine.LineTo(end);
                using var groundMeasure = new SKPathMeasure(groundLine, false, 1f);
                using SKPath shadow = Outline(groundMeasure, thicknessPx * 1.3f, LineMath.UnitDirection(start, end), false);
                LineRenderer.DrawFlat(ctx.Canvas, shadow, ShadowColor);
            }
            LineRenderer.DrawFlat(ctx.Canvas, outline, baseColor, SKColors.Transparent, thicknessPx / 4f);
            var (shineAt, shineStrength) = ShinePhase(introK, ambient);
            if (shineColor.Alpha > 1 && shineStrength > 0f && baseColor.Alpha > 1)
            {
                SKPoint center = measure.GetPosition(Math.Max(0.75f * thicknessPx, (length - thicknessPx * 2f) * shineAt));
                LineRenderer.DrawShine(ctx.Canvas, outline, center, thicknessPx, shineColor, shineStrength);
            }

            SKPath Outline(SKPathMeasure along, float width, SKPoint? straight, bool record)
            {
                float span = along.Length;
                var cap = new ArrowCap
                {
                    LengthFactor = Math.Min(2f * headLengthScale, span / width),
                    WidthFactor = headWidthScale,
                };
                float inset = cap.Inset(width);
                float tip = LineMath.GrownLength(span, progress, inset);
                using SKPath shaft = along.GetSegment(0f, tip - inset, true) ?? new SKPath();
                SKPath built = LineRenderer.BuildOutline(shaft, width, fill, new NoCap(), new NoCap(), SKStrokeJoin.Miter, false, 1f);
                SKPoint headTip = along.GetPosition(tip);
                SKPoint direction = straight ?? DirectionAt(along, tip, inset);
                CapGeometry.Append(built, cap, headTip, direction, width);
                if (record)
                {
                    // Flat heads record a zero rise, a unit length of two widths and a unit half
                    // width of one width, so their handle uses the same fit as the 3D head.
                    RecordHead(ctx, headTip, direction, inset, cap.WidthFactor * width, 0f, 2f * width, width, headLengthScale, headWidthScale, span / (2f * width), scale =>
                    {
                        float scaledLength = Math.Min(2f * scale, span / width) * width;
                        float at = progress >= 1f ? tip : LineMath.GrownLength(span, progress, scaledLength);
                        var (position, dir) = CurvePose(start, control, end, at, scaledLength);
                        return new HeadPose(at == tip ? headTip : position, dir, 0f);
                    });
                }
                return built;
            }
        }

        /// <summary>
        /// Samples 200 steps and walks forward while Y keeps decreasing. A quadratic's Y has at
        /// most one turning point, so the first stop is the top. The result is 0 when the start is
        /// highest and 1 when the end is.
        /// </summary>
        private static float FindHighestPoint(SKPathMeasure measure)
        {
            float best = 0f;
            float bestY = measure.GetPosition(0f).Y;
            for (int i = 1; i <= 200; i++)
            {
                float at = i / 200f;
                float y = measure.GetPosition(at * measure.Length).Y;
                if (!(y < bestY))
                    break;
                best = at;
                bestY = y;
            }
            return best;
        }

        /// <summary>
        /// Projects the arrow onto the straight chord at 1.3 × thickness.
        /// </summary>
        private void DrawGroundShadow(SKCanvas canvas, SKPoint start, SKPoint end, float progress, float thicknessPx, bool dashed, float headLengthScale, float headWidthScale)
        {
            using var line = new SKPath();
            line.MoveTo(start);
            line.LineTo(end);
            using var measure = new SKPathMeasure(line, false, 1f);
            float length = measure.Length;
            if (length < 0.001f)
                return;
            float width = thicknessPx * 1.3f;
            float headReach = width * 1.1f * headLengthScale;
            float tip = LineMath.GrownLength(length, progress, headReach);
            // The shaft stops thickness × scale before the tip, so it reaches under the head.
            float shaftEnd = Math.Max(0f, tip - thicknessPx * headLengthScale);
            SKColor color = ShadowColor;
            using SKImageFilter blur = SKImageFilter.CreateDropShadow(0f, 0f, 1f, 1f, color);
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Color = color,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = width,
                ImageFilter = blur,
            };
            using SKPath shape = ArrowCap.Geometry(measure.GetPosition(tip), LineMath.UnitDirection(start, end), Math.Min(headReach, length), width * headWidthScale);
            // The shaft is turned into a filled outline and appended to the head shape, so one
            // fill draws the whole shadow.
            using (SKPath shaft = shaftEnd > 0f ? measure.GetSegment(0f, shaftEnd, true) : null)
            {
                if (shaft != null)
                {
                    SKPath stroked = shaft;
                    SKPath dashes = null;
                    if (dashed)
                    {
                        dashes = LineMath.DashPath(shaft, 30f, 30f, 0f);
                        stroked = dashes;
                    }
                    using (SKPath filled = paint.GetFillPath(stroked))
                    {
                        if (filled != null)
                            shape.AddPath(filled, SKPathAddMode.Append);
                    }
                    dashes?.Dispose();
                }
            }
            // The stroke style served only GetFillPath above. The combined shape is filled once,
            // softened by the zero-offset drop-shadow filter.
            paint.Style = SKPaintStyle.Fill;
            canvas.DrawPath(shape, paint);
        }

        protected override bool PreviewGroundShadow => true;

        /// <summary>
        /// The height goes through the clamping setter, and the cap and both tracks are taken from
        /// their own Clone methods. CopyParabolicStateTo then copies the shared parabolic state.
        /// </summary>
        public override DrawingSymbol Clone()
        {
            var copy = new ParabolicFlightArrowSymbol
            {
                HeightRatio = HeightRatio,
                EndCap = (ArrowCap)EndCap.Clone(),
                StartTrack = StartTrack.Clone(),
                EndTrack = EndTrack.Clone(),
            };
            CopyParabolicStateTo(copy);
            return copy;
        }

        /// <summary>
        /// Time and pauses of the last render, for resolving drawn offsets later.
        /// </summary>
        private sealed record DrawnMoment(TimelineTime Now, PauseTimeline Pauses);

        /// <summary>
        /// Head geometry in ground pixels, plus the matrix, canvas size and delta needed to map it
        /// back. The unit sizes and the scales feed the resize fit, and PoseFor re-poses the head
        /// at any length scale.
        /// </summary>
        private sealed record DrawnHead(
            SKMatrix Matrix,
            SKSize Canvas,
            SKPoint Delta,
            SKPoint Tip,
            SKPoint Direction,
            float Length,
            float HalfWidth,
            float Rise,
            float UnitLength,
            float UnitHalfWidth,
            float LengthScale,
            float WidthScale,
            float MaxLengthScale,
            Func<float, HeadPose> PoseFor);

        /// <summary>
        /// Tip, heading and top-face lift of the head at one length scale.
        /// </summary>
        private readonly record struct HeadPose(SKPoint Tip, SKPoint Direction, float Rise);
    }
}

using System;
using System.Collections.Generic;
using SkiaSharp;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;

namespace Once.Drawing.Animation
{
    /// <summary>
    /// An animation whose key frames are positions on the terrain, taken at
    /// absolute video times. <see cref="Projection"/> maps them to the screen;
    /// between key frames the terrain position is interpolated linearly.
    /// </summary>
    public sealed class TerrainAnimation : AnimationBase
    {
        /// <summary>
        /// Replaced wholesale, never mutated in place: Set and Add build a new list and swap it in,
        /// so a reader that copied the reference keeps a consistent, sorted list.
        /// </summary>
        private List<KeyFrame> _frames = new List<KeyFrame>();

        public override TimeReference TimeReference => TimeReference.VideoAbsolute;

        public override IReadOnlyList<KeyFrame> Frames => _frames;

        /// <summary>
        /// The field projection that maps terrain positions to the screen.
        /// </summary>
        public IFieldProjection? Projection { get; set; }

        /// <summary>True when any frame's position differs from the first one.</summary>
        public bool Slides
        {
            get
            {
                var fs = _frames;
                // Starts at 1 and compares against frame 0, so an empty or single-frame list never
                // slides.
                for (int i = 1; i < fs.Count; i++)
                    if (fs[i].Position != fs[0].Position) return true;
                return false;
            }
        }

        public void Set(IEnumerable<KeyFrame> frames)
        {
            var copy = new List<KeyFrame>(frames);
            // Frames must stay in ascending time order; TerrainPointAt and DataExtent both depend
            // on it. Duplicate times are kept as given here, unlike Add.
            copy.Sort((a, b) => a.Time.CompareTo(b.Time));
            _frames = copy;
        }

        public void Add(KeyFrame frame)
        {
            var fs = new List<KeyFrame>(_frames.Count + 1);
            foreach (var f in _frames)
                if (f.Time != frame.Time) fs.Add(f);
            fs.Add(frame);
            fs.Sort((a, b) => a.Time.CompareTo(b.Time));
            _frames = fs;
        }

        /// <summary>
        /// Where on the terrain the record is at time <paramref name="clock"/>:
        /// interpolated linearly between key frames and held at either end, or
        /// <c>null</c> when there are no frames.
        /// </summary>
        public SKPoint? TerrainPointAt(double clock)
        {
            var fs = _frames;
            if (fs.Count == 0) return null;
            // Before the first frame the position is held, and a single frame holds for all time.
            if (fs.Count == 1 || clock <= fs[0].Time) return fs[0].Position;
            if (clock >= fs[fs.Count - 1].Time) return fs[fs.Count - 1].Position;
            for (int i = 0; i < fs.Count - 1; i++)
            {
                var k1 = fs[i];
                var k2 = fs[i + 1];
                // Times equal to a frame's match the first segment that contains them, so a clock
                // exactly on a key frame returns that frame's position.
                if (clock < k1.Time || clock > k2.Time) continue;
                double d = k2.Time - k1.Time;
                // Two frames at the same time give d = 0; t is pinned to 0 to avoid dividing by
                // zero, so the earlier frame's position wins.
                float t = d <= 0 ? 0f : (float)((clock - k1.Time) / d);
                return new SKPoint(
                    k1.Position.X + (k2.Position.X - k1.Position.X) * t,
                    k1.Position.Y + (k2.Position.Y - k1.Position.Y) * t);
            }
            // Only reached if no segment matched, such as with a NaN clock, since the end cases
            // were handled above.
            return fs[fs.Count - 1].Position;
        }

        /// <summary>True when there is no terrain position to place, or when
        /// <paramref name="map"/> places it on the screen.</summary>
        public bool IsPlaced(IFieldProjection? map, double clock)
            => TerrainPointAt(clock) is not SKPoint terrain || (map != null && map.TerrainToScreen(terrain, clock, out _));

        /// <summary>The frames' time span, widened by half a frame at each end.</summary>
        public override TimelineWindow? DataExtent(double frameSeconds)
        {
            var fs = _frames;
            if (fs.Count == 0) return null;
            // When the projection maps the first frame, the span is the mapped span
            // around it, widened to the first frame and to the last frame that still
            // falls in that same mapped span.
            (double first, double last) span;
            if (Projection is IFieldProjection map && map.MappedSpan(fs[0].Time, out double lo, out double hi))
            {
                // The first frame's mapped span is kept unchanged to test later frames against,
                // while lo and hi are widened.
                double loAge = lo, hiAge = hi;
                if (fs[0].Time < lo) lo = fs[0].Time;
                if (fs[0].Time > hi) hi = fs[0].Time;
                // Searches from the last frame backwards and stops at the first frame whose mapped
                // span equals the first frame's, so hi becomes the latest frame still inside that
                // span. Frames at or before hiAge stop the loop.
                for (int i = fs.Count - 1; i > 0 && fs[i].Time > hiAge; i--)
                    if (map.MappedSpan(fs[i].Time, out double alsoLo, out double alsoHi)
                        && alsoLo == loAge && alsoHi == hiAge)
                    {
                        hi = fs[i].Time;
                        break;
                    }
                span = (lo, hi);
            }
            else
                span = (fs[0].Time, fs[fs.Count - 1].Time);
            // With 25 fps frames of 0.04 s, a span of 2.0 to 5.0 becomes 1.98 to 5.02.
            double half = frameSeconds / 2.0;
            return new TimelineWindow(
                new TimelineTime(span.first - half),
                new TimelineTime(span.last + half));
        }

        public override SKPoint GetPosition(double clock, SKPoint basePosition)
        {
            if (Projection is IFieldProjection map
                && TerrainPointAt(clock) is SKPoint terrain
                && map.TerrainToScreen(terrain, clock, out var placed))
                return placed;
            // Without a projection, frames, or a successful mapping the caller's base position is
            // used unchanged.
            return basePosition;
        }

        public override IAnimation Clone()
        {
            // The projection reference is shared, not copied; the frame list is copied through
            // Set.
            var copy = new TerrainAnimation { Projection = Projection };
            copy.Set(_frames);
            return copy;
        }
    }
}

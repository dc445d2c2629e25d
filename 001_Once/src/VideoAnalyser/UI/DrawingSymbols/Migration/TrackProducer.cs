using System;
using System.Collections.Generic;
using Nornevia;
using Once.VideoAnalyser.AI;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.DrawingSymbols.Migration
{
    /// <summary>
    /// The tracking member of a media set: it takes the frames of the set's producer, starts its
    /// tracker on the region given by Reset at the first frame after the seek, and follows the region
    /// until the tracker loses it, the bound time is passed or the set stops. Every tracked frame
    /// raises Track; the whole track (frame time and the box's left, top, width and height, all in
    /// [0;1] of the frame) comes with TrackBatchDone when the run ends.
    /// </summary>
    public sealed class TrackProducer<T> : MediaSetInterface where T : ITracker, new()
    {
        private readonly object _lock = new();
        private readonly List<(double, double, double, double, double)> _track = new();
        private NorneviaFrameProducer? _producer;
        private double _until = double.PositiveInfinity;
        private T? _tracker;
        private SKRect? _region;
        private bool _running, _finished;

        /// <param name="videoPath">the video of the set; its frames come from the producer joined with Bind</param>
        public TrackProducer(string videoPath)
        {
        }

        public event Action<TrackProducer<T>, double>? Track;
        public event Action<TrackProducer<T>, List<(double, double, double, double, double)>>? TrackBatchDone;

        /// <summary>Seconds a seek of the set may take; null waits as long as it takes. The set's
        /// producer seeks at once, so no seek waits.</summary>
        public double? SeekTimeout { get; set; }

        /// <summary>True while a seek is being passed to the set's producer; it seeks at once, so never.</summary>
        public bool IsBindingSeekInProgress => false;

        /// <summary>Joins the producer whose frames this member tracks, up to <paramref name="until"/> seconds.</summary>
        public void Bind(NorneviaFrameProducer producer, double until)
        {
            _producer = producer;
            _until = until;
            producer.FrameRead += OnFrame;
        }

        /// <summary>Seeks the set; tracking starts at the first frame read after it.</summary>
        public void SeekTo(TimeSpan time) => _producer?.SeekTo(time);

        /// <summary>The region (in [0;1] of the frame) the tracker starts on at the next frame.</summary>
        public void Reset(SKRect region)
        {
            lock (_lock)
            {
                _region = region;
                _tracker = default;
                _track.Clear();
            }
        }

        void MediaSetInterface.Start()
        {
            lock (_lock)
            {
                _running = true;
                _finished = false;
            }
        }

        void MediaSetInterface.Stop() => Stop();

        /// <summary>Ends the run: the track so far is handed out once, and the producer is left.</summary>
        public void Stop()
        {
            List<(double, double, double, double, double)> track;
            lock (_lock)
            {
                if (_finished) return;
                _finished = true;
                _running = false;
                track = new List<(double, double, double, double, double)>(_track);
            }
            if (_producer is { } producer)
                producer.FrameRead -= OnFrame;
            TrackBatchDone?.Invoke(this, track);
        }

        private void OnFrame((IntPtr pixels, int height, int width, int depth, double time) frame)
        {
            bool end = false;
            lock (_lock)
            {
                if (!_running || _region is not { } region) return;
                var gray = GrayFrame.FromBgr(frame.pixels, frame.height, frame.width, frame.depth);
                if (_tracker is null)
                {
                    _tracker = new T();
                    _tracker.Init(gray, new SKRect(region.Left * frame.width, region.Top * frame.height,
                        region.Right * frame.width, region.Bottom * frame.height));
                }
                else if (frame.time > _until || !_tracker.Update(gray, out var box))
                    end = true;
                else
                    _track.Add((frame.time, box.Left / frame.width, box.Top / frame.height,
                        box.Width / frame.width, box.Height / frame.height));
            }

            if (end)
            {
                // The producer stops reading, which ends the set's read loop.
                _producer?.Stop(null);
                return;
            }
            Track?.Invoke(this, frame.time);
        }
    }
}

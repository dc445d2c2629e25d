using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Once.Drawing.Animation;
using Nornevia;
using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.Infrastructure;
using NLog;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.DrawingSymbols.Migration
{
    /// <remarks>
    /// Tracks a region of the video over an interval: the tracker is reset with the region at the
    /// interval start, frames are pulled while the model runs, and every tracked box becomes a key
    /// at its decoded frame time. The first pulled frame's time is the interval start key.
    /// </remarks>
    public sealed class LiveTrackSource
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger("NewDrawing");

        private readonly string _videoPath;
        private readonly SKPoint _videoSize;

        public LiveTrackSource(string videoPath, SKPoint videoSize)
        {
            _videoPath = videoPath;
            _videoSize = videoSize;
        }

        /// <param name="regionRelative">the unit-square region to track</param>
        /// <returns>key positions, one per model step; null when nothing was tracked, cancelled included</returns>
        public Task<IReadOnlyList<KeyFrame>?> Track(SKRect regionRelative, double fromTime, double toTime, CancellationToken cancellationToken)
            => Track(regionRelative, fromTime, toTime, cancellationToken, new SKPoint(0.5f, 0.5f), null);

        /// <summary>
        /// Tracks for the interval: the first key is the point of the region that
        /// <paramref name="boxAnchor"/> selects, the following keys are the same point of each
        /// tracked box.
        /// </summary>
        public Task<IReadOnlyList<KeyFrame>?> Track(SKRect regionRelative, double fromTime, double toTime, CancellationToken cancellationToken,
            SKPoint boxAnchor, IProgress<double>? progress = null)
        {
            // Tracking and decoding block, so all of it runs off the caller's thread; the token
            // only prevents a start that has not yet begun.
            return Task.Run<IReadOnlyList<KeyFrame>?>(() =>
            {
                TrackProducer<TrackerCSRT> trackProducer = new TrackProducer<TrackerCSRT>(_videoPath);
                NorneviaFrameProducer frameProducer = new NorneviaFrameProducer(_videoPath, _videoSize.X, _videoSize.Y)
                {
                    StatusMessageLogging = m => Log.Info(m)
                };
                trackProducer.Bind(frameProducer, toTime);

                // A zero-length interval makes this zero, so the progress ratio becomes infinite
                // or NaN, and Math.Clamp keeps a finite value in range.
                double span = toTime - fromTime;
                double? startFrameTime = null;

                List<KeyFrame> result = new List<KeyFrame>();

                trackProducer.Track += (a, time) =>
                {
                    progress?.Report(Math.Clamp((time - fromTime) / span, 0.0, 1.0));
                };

                trackProducer.TrackBatchDone += (a, track) =>
                {
                    // The region-derived start key is added only when a batch holds at least two
                    // boxes and a frame was actually decoded. Example: region (0.2,0.3) size
                    // 0.1×0.2 with anchor (0.5,0.5) gives (0.25,0.4).
                    if (track.Count >= 2 && startFrameTime.HasValue)
                    {
                        result.Add(new KeyFrame(startFrameTime.Value, new SKPoint(
                            regionRelative.Left + regionRelative.Width * boxAnchor.X,
                            regionRelative.Top + regionRelative.Height * boxAnchor.Y)));
                    }

                    // Box coordinates are taken to be in the same unit space as the region, so
                    // keys mix freely with the start key.
                    foreach ((double frameTime, double x, double y, double w, double h) in track)
                    {
                        // the tracker box's corner shifts to the drawing anchor
                        result.Add(new KeyFrame(frameTime, new SKPoint(
                            (float)(x + w * boxAnchor.X),
                            (float)(y + h * boxAnchor.Y))));
                    }
                };

                try
                {
                    ((MediaSetInterface)trackProducer).Start();

                    // The seconds are converted to ticks; the fractional tick is truncated.
                    trackProducer.SeekTo(new TimeSpan((long)(fromTime * TimeSpan.TicksPerSecond)));

                    // The seek timeout is lifted while the tracker binds to the seek, then
                    // restored in the finally even if Reset throws.
                    double? responseTimeout = trackProducer.SeekTimeout;
                    trackProducer.SeekTimeout = null;

                    try
                    {
                        trackProducer.Reset(regionRelative);

                        // The reset is repeated until the binding seek has finished, so the
                        // tracker starts from the region at the seeked frame and not a stale one.
                        while (trackProducer.IsBindingSeekInProgress)
                        {
                            trackProducer.Reset(regionRelative);
                        }

                        frameProducer.ReadPixelsToBufferAvailable += buffer =>
                        {
                            // Returning false stops frame delivery, and stopping both producers
                            // ends the read loop below.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                trackProducer.Stop();
                                frameProducer.Stop(null);

                                return (false, 0d);
                            }

                            (bool hasReadFrame, double decodedFrameTime) = frameProducer.ReadPixelsToBuffer(buffer);

                            // Only the first decoded frame sets the start time; later frames never
                            // move it.
                            if (hasReadFrame && !startFrameTime.HasValue)
                            {
                                startFrameTime = decodedFrameTime;
                            }

                            return (hasReadFrame, decodedFrameTime);
                        };

                        frameProducer.FramesTimingProcessing = false;

                        // Each call waits up to 6 s for frames; the loop ends when no more become
                        // available.
                        while (frameProducer.ReadPixelsAvailable(progress: null, TimeSpan.FromSeconds(6)))
                        {
                        }
                    }
                    finally
                    {
                        trackProducer.SeekTimeout = responseTimeout;
                    }
                }
                finally
                {
                    ((MediaSetInterface)trackProducer).Stop();
                    frameProducer.Stop(null);
                }

                // A cancelled run returns null even if some keys were collected, so partial tracks
                // are never used.
                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                Log.Info($"LiveTrackSource: {result.Count} keys tracked [{fromTime:0.0}-{toTime:0.0}] base poll {startFrameTime:0.00}");

                return result.Count == 0 ? null : result;
            }, cancellationToken);
        }
    }
}

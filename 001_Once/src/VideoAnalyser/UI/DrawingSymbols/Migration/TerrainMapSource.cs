/*
 * Maps field geometry for key times spaced StepSeconds apart across [fromTime, toTime) on a
 * background task. The frame producer feeds decoded frames to the caller's FieldMapper, which
 * copies the newest one into a shared unmanaged buffer; each key then runs the automatic field
 * mapping on that buffer. Successful times are appended to both the result and the caller's
 * keyTimes, and failed times open gaps. Gap tracking is shared between the local close and
 * mapKeyNow functions through gapOpen and lastValid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Nornevia;
using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.UI.Controls;
using NLog;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.DrawingSymbols.Migration
{
    /// <remarks>
    /// Runs the automatic field mapping over a span of the video: each key time gets a decoded
    /// frame and one model run; successful key times are added to the caller's key list, failed
    /// ones open a gap that the next successful key (or the span end) closes.
    /// </remarks>
    public sealed class TerrainMapSource
    {
        /// <summary>The step between mapped key times, in seconds</summary>
        public const double StepSeconds = 0.5;
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger("NewDrawing");
        private readonly string _videoPath;
        private readonly SKPoint _videoSize;
        public TerrainMapSource(string videoPath, SKPoint videoSize)
        {
            _videoPath = videoPath;
            _videoSize = videoSize;
        }

        /// <returns>Mapped/Failed times, the first failure reason, the model milliseconds and the
        /// gaps between valid keys.</returns>
        public Task<Result> Map(List<double> keyTimes, FieldMapper scratch, double fromTime, double toTime, CancellationToken cancellationToken, IProgress<double>? progress = null)
        {
            return Task.Run(() =>
            {
                NorneviaFrameProducer frameProducer = new NorneviaFrameProducer(_videoPath, _videoSize.X, _videoSize.Y)
                {
                    StatusMessageLogging = m => Log.Info(m)
                };
                // The mapper receives every frame the producer reads, and SetBufferEndAnytime
                // below copies the newest of them into the buffer.
                frameProducer.FrameRead += scratch.TakeFrame;

                // A zero span runs no keys and reports no progress.
                double span = toTime - fromTime;
                List<double> mapped = new List<double>();
                List<double> failed = new List<double>();
                string? reason = null;
                Stopwatch modelClock = new Stopwatch();

                // Gaps: intervals between the last valid key and the next valid key (or the span
                // end), opened by a failed key
                List<(double Start, double End)> gaps = new List<(double Start, double End)>();
                bool gapOpen = false;
                // Starting at fromTime means that a failure at the very first key opens a gap that
                // begins at the span start.
                double lastValid = fromTime;

                int frameHeight = 0;
                int frameWidth = 0;
                int frameDepth = 0;

                // One unmanaged buffer sized for a 1920x1080 frame at three bytes per pixel is
                // reused for every key and freed in the finally block.
                nint buffer = 1920 * 1080 * 3 is var size ? System.Runtime.InteropServices.Marshal.AllocHGlobal(size) : nint.Zero;

                // Closing records the pending gap, if any, and makes the given time the new last
                // valid point. For example, with 10 ok, 10.5 failed, 11 failed and 11.5 ok, the
                // recorded gap is (10, 11.5).
                void close(double at)
                {
                    if (gapOpen) gaps.Add((lastValid, at));

                    gapOpen = false;
                    lastValid = at;
                }

                // The row stride passed to the model is width times depth of the last decoded
                // frame, and modelClock accumulates only model time across keys.
                unsafe void mapKeyNow(double time)
                {
                    modelClock.Start();

                    string openglReason = FieldMappingToTerrainControl.RunAutomaticFieldMapping(
                        scratch, (byte*)buffer.ToPointer(),
                        frameHeight, frameWidth, frameWidth * frameDepth, time);

                    modelClock.Stop();

                    if (string.IsNullOrEmpty(openglReason))
                    {
                        mapped.Add(time);
                        keyTimes.Add(time);
                        close(time);
                    }
                    else
                    {
                        failed.Add(time);
                        // Only the first failure's reason is kept; later failures just extend the
                        // open gap.
                        reason ??= openglReason;
                        gapOpen = true;
                    }
                }

                try
                {
                    ((MediaSetInterface)frameProducer).Start();

                    frameProducer.SeekTo(new TimeSpan((long)(fromTime * TimeSpan.TicksPerSecond)));

                    // From 10 to 11.2 the keys are 10, 10.5 and 11, since toTime itself is
                    // excluded.
                    for (double time = fromTime; time < toTime && !cancellationToken.IsCancellationRequested; time += StepSeconds)
                    {
                        scratch.NewestDemandedTime = time;

                        // bounded wait for a decoded frame of this key
                        Task waitDemand = Task.Delay(2000, cancellationToken);

                        // The loop always runs until the two-second delay completes, or until
                        // cancellation, polling every 2 ms and keeping the latest decoded frame
                        // and its dimensions.
                        while (!cancellationToken.IsCancellationRequested)
                        {
                            bool decoded = scratch.SetBufferEndAnytime((IntPtr)buffer, out _, out int height, out int width, out int depth, out _);

                            if (decoded) scratch.SpecifyProjectionBounds();

                            if (decoded)
                            {
                                frameHeight = height;
                                frameWidth = width;
                                frameDepth = depth;
                            }

                            if (waitDemand.IsCompleted) break;

                            Thread.Sleep(2);
                        }

                        // frameHeight stays zero until the first frame decodes, so keys before
                        // then are neither mapped nor failed.
                        if (frameHeight > 0 && !cancellationToken.IsCancellationRequested)
                        {
                            mapKeyNow(time);
                        }

                        // Progress is reported after each key and stays below 1. For example, for
                        // 10 to 12 the last report is 0.75.
                        progress?.Report((time - fromTime) / span);
                    }
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                    ((MediaSetInterface)frameProducer).Stop();
                }

                bool cancelled = cancellationToken.IsCancellationRequested;

                // Under cancellation an open gap is not closed, so it is left out of the result.
                if (!cancelled)
                {
                    // a gap still open at span end runs to the span end
                    close(toTime);
                }

                Log.Info($"TerrainMapSource.Map span [{fromTime:0.0}-{toTime:0.0}] done mapped {mapped.Count} failed {failed.Count} model {modelClock.ElapsedMilliseconds} ms");

                return new Result(cancelled ? Outcome.Cancelled : Outcome.Mapped, mapped, failed, reason,
                    0, modelClock.ElapsedMilliseconds, gaps);
            }, cancellationToken);
        }

        public sealed record Result(Outcome Outcome, IReadOnlyList<double> MappedTimes,
            IReadOnlyList<double> FailedTimes, string? Reason, int Frames, long ModelMilliseconds,
            IReadOnlyList<(double Start, double End)> Gaps)
        {
            public static Result Nothing { get; } = new Result(Outcome.Mapped, Array.Empty<double>(),
                Array.Empty<double>(), null, 0, 0, Array.Empty<(double Start, double End)>());
        }

        public enum Outcome
        {
            Mapped,
            Cancelled
        }

        /// <summary>
        /// A time counts as near when some key lies within 0.25 s, which is half of StepSeconds.
        /// For example, with the key 10.5, the time 10.3 is near, but 10.8 is not.
        /// </summary>
        public static bool KeyNear(List<double> keyTimes, double time)
        {
            return keyTimes.Exists(key => Math.Abs(key - time) <= 0.25);
        }
    }
}

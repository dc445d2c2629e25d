/*
 * Wraps the LMVP player so UI code can open, play, pause, seek and close a video and receive
 * decoded frames as SkiaSharp bitmaps. OpenVideo closes any running file, opens the new one, then
 * installs frame and loop-state callbacks. These callbacks copy pixels into a ring of bitmaps
 * under Lock and raise OnPixelsRefreshed after releasing it. Playback commands become message
 * batches that are queued to a running loop, or that start a loop on a pool task through
 * StartLoop. A session counter shared by OpenVideo, CloseVideo and the callbacks lets work that
 * belongs to a superseded file be dropped. When a passthrough player is set, most queries forward
 * to it and several commands throw.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Nornevia;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Infrastructure.Logging;
using Once.VideoAnalyser.Infrastructure.Resources;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.VideoPlayer
{
    public class VideoPlayer : VideoPlayerBase
    {
        private readonly DefaultLogger<VideoPlayer> Logger = new();
        private readonly System.Threading.Lock Lock = new();
        /// <summary>
        /// Timestamp of the newest copied frame, or -1 until a frame arrives; it is compared
        /// exactly with _endFrame and with a pause target, so it must hold the time the frame
        /// reported.
        /// </summary>
        public double LastFrameTime { get; private set; } = -1;
        /// <summary>
        /// Seek target that Play uses when it gets no start and no loop is running; it is set
        /// through SetVideoPlayerStartTime.
        /// </summary>
        private double StartTime = 0;
        /// <summary>
        /// End time sent with every Play; it persists, so a value set by Play(end:) or
        /// SetVideoPlayerEndTime stays in force for later plays that pass no end.
        /// </summary>
        private double EndTime = 1000000000;
        /// <summary>
        /// OpenVideo sets this to the square-root scale that brings the source under
        /// maxFramePixels; it is left unchanged when the source already fits.
        /// </summary>
        public double ResizeFactor = 1;

        // Ring buffer of CPU bitmaps. We rotate through N buffers
        // so a queued image is not overwritten before it is composited.
        private readonly SKBitmap[] _ringBuf = new SKBitmap[8];
        /// <summary>
        /// Slot the next frame is copied into; it is advanced modulo the ring length under Lock and
        /// reset to 0 on close.
        /// </summary>
        private int _writeIdx;
        // Monotonic generation, bumped on open/close. OnNewFrame callbacks captured before
        // a reopen are silently dropped so the render path never sees the new file's frames.
        private int _openSession;

        // Count of OpenVideo calls that have been issued but not yet finished.
        private int _opensInFlight;
        /// <summary>
        /// True while any OpenVideo call is between its increment and its finally, including the
        /// time spent awaiting image conversion, loop exit or the open itself.
        /// </summary>
        public bool IsOpening => System.Threading.Volatile.Read(ref _opensInFlight) > 0;

        /// <summary>
        /// The lock covers OpenVideo_nolock only until its first await that does not complete at
        /// once; the rest of the open runs after the lock is released.
        /// </summary>
        public Task OpenVideo(string source, Dictionary<string, string> options = null, string format = null, int maxFramePixels = 828 * 1472)
        {
            using (Lock.EnterScope())
            {
                return OpenVideo_nolock(source, options, format, maxFramePixels);
            }
        }

        private async Task OpenVideo_nolock(string source, Dictionary<string, string> options = null, string format = null /* av_find_input_format(format) */, int maxFramePixels = 828 * 1472)
        {
            System.Threading.Interlocked.Increment(ref _opensInFlight);
            try
            {
                // Generation snapshot taken before image conversion; if it changes during the
                // await, a close or a later open has happened, and a conversion failure is then
                // only logged.
                int entrySession = System.Threading.Volatile.Read(ref _openSession);

                if (Once.VideoAnalyser.VideoManager.VideoExportManager.IsImageExtension(source))
                {
                    // Image sources are first turned into a video file, and the rest of the method
                    // opens that file instead; a null or empty result ends the open.
                    string newSource = await Once.VideoAnalyser.VideoManager.VideoExportManager.CreateVideoFromImage(source, Logger.LogInfo);

                    if (string.IsNullOrEmpty(newSource))
                    {
                        if (System.Threading.Volatile.Read(ref _openSession) == entrySession)
                        {
                            OnOpenVideoError?.Invoke($"Failed to create a video from image: '{Infrastructure.PixellotShare.RedactLink(source)}'");
                        }
                        else
                        {
                            Logger.LogInfo($"* OpenVideo: suppressed stale image-conversion error for superseded open of '{Infrastructure.PixellotShare.RedactLink(source)}'");
                        }
                        return;
                    }

                    source = newSource;
                }

                if (LMVP.IsOpen)
                {
                    // Reopening the source that is already open returns at once, replacing no
                    // callbacks and raising no OnDurationChanged.
                    if (string.Equals(source, LMVP.OpenSource))
                    {
                        return;
                    }

                    if (LMVP.LoopActive)
                    {
                        // The running loop must stop before Close. OnLoopExit completes this task
                        // once the StartLoop worker sees the loop return, and the method waits on
                        // it after queuing ExitLoop.
                        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

                        OnLoopExit = () =>
                        {
                            try
                            {
                                // SetResult throws if the task has already completed, so a
                                // repeated invocation is caught and logged instead of escaping
                                // into the loop worker.
                                tcs.SetResult(true);
                            }
                            catch (Exception e)
                            {
                                Logger.LogInfo("Exception in VideoPlayer.OpenVideo.OnLoopExit: " + e.ToString());
                            }
                        };

                        LMVP.QueueMessages(new[] { new VideoPlayerMessage_ExitLoop() });
                        await tcs.Task;
                    }

                    LMVP.Close();
                }

                // When the open fails, OnOpenVideoError fires only for the latest generation;
                // failures of a superseded open are logged at info level instead.
                int session = System.Threading.Interlocked.Increment(ref _openSession);

                // The new generation was taken before this await, so a close or newer open during
                // it makes this attempt's callbacks and errors stale. resizeResolution is always
                // (828, 1472) here, whatever maxFramePixels is.
                var success = await LMVP.Open(source: source,
                    options: options,
                    format: format,
                    resizeResolution: (828, 1472),
                    logAction: Logger.LogInfo,
                    fileNameProcessing: ResourceManager.ResolvePathIfLink);

                if (!success)
                {
                    if (System.Threading.Volatile.Read(ref _openSession) == session)
                    {
                        OnOpenVideoError?.Invoke("LMVP.Open returned false");
                    }
                    else
                    {
                        Logger.LogInfo($"* OpenVideo: suppressed stale open error for superseded open of '{Infrastructure.PixellotShare.RedactLink(source)}'");
                    }
                    return;
                }

                (int w, int h) = LMVP.SourceResolution;

                // Compute a downscale factor when the source exceeds maxFramePixels
                if (h * w > maxFramePixels)
                {
                    // Scaling both sides by the square root scales the area by the ratio. For
                    // example, a 1920x1080 source has 2,073,600 pixels against the default
                    // 1,218,816, which gives sqrt(0.5878) ≈ 0.767, or about 1472x828.
                    double resize = double.Sqrt(maxFramePixels / (double)(h * w));

                    ResizeFactor = resize;
                }

                // Raised once right after a successful open; the refresher below raises it again
                // each time the file grows.
                OnDurationChanged?.Invoke(this, GetVideoDuration());

                // Runs for each frame LMVP delivers. Frames are dropped for a stale session or
                // while a passthrough player supplies frames, so the ring never mixes files or
                // sources.
                LMVP.OnNewFrame = bt =>
                {
                    // Drop frames from a player that has been closed/reopened underneath us.
                    if (System.Threading.Volatile.Read(ref _openSession) != session)
                    {
                        return;
                    }
                    if (PassthroughPlayer != null)
                    {
                        return;
                    }

                    (int h, int w) = LMVP.OutputResolution;

                    SKBitmap snapBmp = null;
                    double snapTime = 0;

                    using (Lock.EnterScope())
                    {
                        // A slot is reused only when its size matches the current output
                        // resolution; otherwise a new premultiplied BGRA bitmap replaces it, so
                        // the copy below always fits.
                        SKBitmap b = _ringBuf[_writeIdx];
                        if (b is null || b.Width != w || b.Height != h)
                        {
                            // Allocate a buffer matching the active output resolution.
                            _ringBuf[_writeIdx] = b = new SKBitmap(w, h, colorType: SKColorType.Bgra8888, alphaType: SKAlphaType.Premul);
                        }

                        // Four bytes per BGRA pixel, copied as one contiguous block: 828x1472
                        // gives 4,875,264 bytes.
                        int size = h * w * 4;
                        unsafe
                        {
                            Buffer.MemoryCopy(bt.pixels.ToPointer(), b.GetPixels().ToPointer(), size, size);
                        }

                        LastBitmap = b;
                        LastFrameTime = bt.time;
                        // With eight slots, a bitmap handed to OnPixelsRefreshed is rewritten only
                        // after seven more frames have arrived.
                        _writeIdx = (_writeIdx + 1) % _ringBuf.Length;

                        // The bitmap and time are captured under Lock and the event is raised
                        // after release, so handlers never run while holding Lock.
                        snapBmp = LastBitmap;
                        snapTime = LastFrameTime;
                    }

                    if (snapBmp is not null)
                    {
                        // Lets CurrentPlaybackProducedFrame readers know that the current Play or
                        // HoldLastFrame has yielded at least one frame.
                        _currentPlaybackProducedFrame = true;
                        OnPixelsRefreshed?.Invoke(this, (snapBmp, snapTime));
                    }
                };

				// Reports loop state changes and, when the player is now paused, sends the last
				// frame again so listeners redraw the still image.
				LMVP.OnLoopStateChanged = () =>
				{
					// Same session guard as OnNewFrame — a loop-state callback captured
					// before a reopen must not fire against the new file.
					if (System.Threading.Volatile.Read(ref _openSession) != session)
					{
						return;
					}

					OnStateChanged?.Invoke(this, GetCurrentState());

					SKBitmap snapBmp = null;
					double snapTime = 0;

					using (Lock.EnterScope())
					{
						if (GetCurrentState() == VideoPlayerState.PAUSED && LastBitmap is not null)
						{
							snapBmp = LastBitmap;
							snapTime = LastFrameTime;
						}
					}

					if (snapBmp is not null)
					{
						OnPixelsRefreshed?.Invoke(this, (snapBmp, snapTime));
					}
				};

                // Video duration refresher - track growing file sizes and update duration while open.
                // Only attached for sources that exist on disk.
                if (System.IO.File.Exists(source))
                {
                    // Polls every 4 s while LMVP stays open; whenever the file has grown, the
                    // duration is read again and raised if it is positive. The task is not
                    // awaited, so OpenVideo completes without it.
                    Task.Run(async () =>
                    {
                        long lastFileLength = -1;
                        while (LMVP.IsOpen)
                        {
                            await Task.Delay(4000);
                            var currentFileLength = new System.IO.FileInfo(source).Length;
                            if (currentFileLength > lastFileLength)
                            {
                                lastFileLength = currentFileLength;
                                var d = GetVideoDuration();
                                if (d > 0)
                                {
                                    OnDurationChanged?.Invoke(this, d);
                                }
                            }
                        }

                        Logger.LogInfo("* duration refresher exited");
                    });
                }
            }
            finally
            {
                // Runs on every exit path, including early returns and exceptions, so IsOpening
                // cannot stay true.
                System.Threading.Interlocked.Decrement(ref _opensInFlight);
            }
        }

        public bool IsLoopActive => LMVP.LoopActive;

        /// <summary>
        /// A single LMVP instance lives as long as this wrapper and serves every file; OpenVideo
        /// and CloseVideo close it between files.
        /// </summary>
        readonly Nornevia.VideoPlayer LMVP = new();

        public bool IsOpen()
        {
            if (LMVP is null || !LMVP.IsOpen)
            {
                return false;
            }

            return true;
        }

        public double GetVideoDuration()
        {
            return PassthroughPlayer is not null ? PassthroughPlayer.GetVideoDuration() : LMVP.Live ? 0 : LMVP.SourceDuration;
        }

        public bool IsLive()
        {
            return PassthroughPlayer is not null ? PassthroughPlayer.IsLive() : LMVP.Live;
        }

        /// <summary>
        /// Cleared by Play and HoldLastFrame and set by the frame callback; volatile so that a
        /// reader on another thread sees the latest write.
        /// </summary>
        volatile bool _currentPlaybackProducedFrame = false;
        public bool CurrentPlaybackProducedFrame => _currentPlaybackProducedFrame;

        public double GetFramerate()
        {
            return PassthroughPlayer is not null ? PassthroughPlayer.GetFramerate() : LMVP.SourceFps;
        }

        public (int, int) GetWidthHeight()
        {
            if (PassthroughPlayer is not null)
            {
                return PassthroughPlayer.GetWidthHeight();
            }

            (int h, int w) = LMVP.OutputResolution;
            // OutputResolution is deconstructed as (h, w) and returned swapped, so callers receive
            // (width, height).
            return (w, h);
        }

        public (int, int) GetOriginalWidthHeight()
        {
            return PassthroughPlayer is not null ? PassthroughPlayer.GetOriginalWidthHeight() : (LMVP.SourceResolution.Item2, LMVP.SourceResolution.Item1);
        }

        public void SetCurrentTime(double sec, Action onProcessed = null, Action<string> onRejected = null)
        {
            // A seek past the end is pulled back five frames before the end: a duration of 60 s at
            // 25 fps gives 60 - 5/25 = 59.8 s. The tiny addend keeps the division finite when the
            // frame rate is 0.
            if (sec > GetVideoDuration())
            {
                sec = GetVideoDuration() - (5 / (0.000001 + GetFramerate()));
            }

            // Continue follows the seek in the same batch; the callbacks are attached to the seek
            // message only.
            LMVP.QueueMessages([new VideoPlayerMessage_Seek() { Time = sec, OnProcessed=onProcessed, OnRejected=onRejected },
                new VideoPlayerMessage_Continue()] );
        }

        /// <summary>
        /// A paused loop counts as ENDED only when the shown frame is the one HoldLastFrame froze;
        /// otherwise _endFrame is NaN, which equals nothing, so an ordinary pause reads as PAUSED.
        /// With no loop, ExitSignal separates a stop from playback that ran out.
        /// </summary>
        public VideoPlayerState GetCurrentState()
        {
            if (PassthroughPlayer is not null) return PassthroughPlayer.GetCurrentState();

            if (!LMVP.IsOpen)
            {
                return VideoPlayerState.STOPPED;
            }

            if (LMVP.LoopActive)
            {
                if (LMVP.LoopPause)
                {
                    if (LastFrameTime != _endFrame)
                    {
                        return VideoPlayerState.PAUSED;
                    }
                    else
                    {
                        return VideoPlayerState.ENDED;
                    }
                }

                return VideoPlayerState.PLAYING;
            }
            
            if (LMVP.ExitSignal)
            {
                return VideoPlayerState.STOPPED;
            }
                
            return VideoPlayerState.ENDED;
        }

        private VideoPlayerState previousState;
        public VideoPlayerState PreviousState
        {
            get { return previousState; }
            set { previousState = value; }
        }

        /// <summary>
        /// With a target time, a player already paused on exactly that frame time completes at once
        /// without queuing anything. Otherwise Pause and then Seek are queued, so the loop pauses
        /// and lands on the target; callbacks ride on the pause message.
        /// </summary>
        public void Pause(double? _ifLoopPauseAt = null, Action onProcessed = null, Action<string> onRejected = null)
        {
            if (_ifLoopPauseAt != null)
            {
                if (GetCurrentState() == VideoPlayerState.PAUSED && LastFrameTime == _ifLoopPauseAt)
                {
                    onProcessed?.Invoke();
                    return;
                }

                LMVP.QueueMessages([new VideoPlayerMessage_Pause() { OnProcessed=onProcessed, OnRejected=onRejected },
                    new VideoPlayerMessage_Seek() { Time = _ifLoopPauseAt.Value }]);
                return;
            }

            LMVP.QueueMessages([new VideoPlayerMessage_Pause() { OnProcessed=onProcessed, OnRejected=onRejected }]);
        }

        double _endFrame = double.NaN;
        public void Play(double? start = null, double? end = null, double? vol = null, double? speed = null, Action onProcessed = null, Action onVideoPlayerEnded = null)
        {
            // Runs once when this playback reaches its end (not when it is stopped).
            OnVideoPlayerEnded = onVideoPlayerEnded;

            if (PassthroughPlayer is not null)
            {
                throw new NotImplementedException();
            }

            // Both flags are reset per playback, so a frame held by an earlier HoldLastFrame is no
            // longer reported as ENDED.
            _currentPlaybackProducedFrame = false;
            _endFrame = double.NaN;

            if (end != null)
            {
                EndTime = end.Value;
            }

            if (vol != null)
            {
                // Volume is scaled by 100 and truncated, so 0.5 becomes 50 and 0.555 becomes 55.
                LMVP.AudioVolume = (int)(100 * vol);
            }

            if (speed != null)
            {
                LMVP.VideoSpeed = speed.Value;
            }

            List<VideoPlayerMessage> messages = [];

            // An explicit start wins; without one, a player with no loop restarts from StartTime,
            // while a running loop continues from its current position.
            if (start != null)
            {
                messages.Add(new VideoPlayerMessage_Seek() { Time = start.Value });
            }
            else if (!LMVP.LoopActive)
            {
                messages.Add(new VideoPlayerMessage_Seek() { Time = StartTime });
            }

            // SetEndTime is sent on every Play, so an end set by an earlier call is applied to
            // this playback as well.
            messages.Add(new VideoPlayerMessage_SetEndTime() { Time = EndTime });

            messages.Add(new VideoPlayerMessage_Play() { OnProcessed=onProcessed } );

            // A running loop takes the batch through its queue; otherwise StartLoop begins a loop
            // with it and falls back to queuing if starting fails.
            if (LMVP.LoopActive)
            {
                LMVP.QueueMessages(messages);
                return;
            }

            StartLoop(messages, true);
        }



        private Action OnVideoPlayerEnded;

        /// <summary>Plays from <paramref name="start"/> to <paramref name="end"/>.</summary>
        public void PlaySegment(double start, double end) => Play(start, end);

        /// <summary>
        /// Freezes on the current frame by seeking back to LastFrameTime with no end time and
        /// marking it as _endFrame, which GetCurrentState then reports as ENDED while the loop is
        /// paused there. Returns false when that frame is already held.
        /// </summary>
        public bool HoldLastFrame()
        {
            if (LastFrameTime == _endFrame) // Already holding this frame
                return false;

            _endFrame = LastFrameTime;
            _currentPlaybackProducedFrame = false;

            List<VideoPlayerMessage> messages =
                [
                    new VideoPlayerMessage_Seek() { Time = LastFrameTime },
                    new VideoPlayerMessage_SetEndTime() { Time = double.MaxValue },
                    new VideoPlayerMessage_Continue()
                ];

            // elseQueue is false, so if the loop cannot be started these messages are discarded
            // rather than queued.
            StartLoop(messages, false);

            return true;
        }

        private void StartLoop(List<VideoPlayerMessage> messages, bool elseQueue)
        {
            // The loop is started on a pool task, so callers of Play and HoldLastFrame return
            // immediately.
            Task.Run(() =>
            {
                if (!LMVP.StartLoop(messages).Item1)
                {
                    if (elseQueue)
                    {
                        LMVP.QueueMessages(messages);
                    }
                    return;
                }

                // Exchange reads and clears each handler in one step, so a pending OnLoopExit runs
                // once even if another thread replaces it. OnVideoPlayerEnded runs only when
                // ExitSignal is clear and is cleared the same way.
                var todo = System.Threading.Interlocked.Exchange(ref OnLoopExit, null);
                todo?.Invoke();
                if (!LMVP.ExitSignal)
                    System.Threading.Interlocked.Exchange(ref OnVideoPlayerEnded, null)?.Invoke();
            });
        }

        public const int DefaultVideoBitrate = 3000000;

        public bool AttachMediaEncoder(string dst, string venc, string vbitrate, bool encodeAudioIfPresent = true, Dictionary<string, string> options = null)
        {
            // An invalid bitrate string does not fail the attach; it is logged and
            // DefaultVideoBitrate is used instead.
            if (!TryParseBitrate(vbitrate, out int vbitrateInt))
            {
                Logger.LogInfo($"AttachMediaEncoder: invalid bitrate '{vbitrate}', falling back to {DefaultVideoBitrate}");
                vbitrateInt = DefaultVideoBitrate;
            }

            return LMVP.AttachMediaEncoder(dst, venc, vbitrateInt, encodeAudioIfPresent, options);
        }

        /// <summary>
        /// Parses a bitrate string with an optional decimal multiplier suffix.
        /// “k” suffix is interpreted as 1000, “m” as 1000 * 1000.
        /// Plain integers (“3000000”) are still accepted verbatim.
        /// </summary>
        public static bool TryParseBitrate(string vbitrate, out int result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(vbitrate)) return false;

            // Case is folded so that 'K' and 'M' are accepted; for example, ' 3M ' becomes '3m',
            // which leaves 3 with a multiplier of 1,000,000.
            string s = vbitrate.Trim().ToLowerInvariant();
            long multiplier = 1;
            if (s.EndsWith('m')) { multiplier = 1000L * 1000L; s = s[..^1]; }
            else if (s.EndsWith('k')) { multiplier = 1000L; s = s[..^1]; }

            // NumberStyles.None rejects signs, inner spaces, group separators and decimal points,
            // so '2.5m' and '-1' both fail.
            if (!long.TryParse(s, System.Globalization.NumberStyles.None,
                               System.Globalization.CultureInfo.InvariantCulture, out var n)) return false;
            // Zero, and any count whose product would exceed int.MaxValue, is refused: with 'm',
            // 2147 is the largest accepted count, because int.MaxValue / 1,000,000 is 2147 in
            // integer division.
            if (n < 1 || n > int.MaxValue / multiplier) return false;

            result = (int)(n * multiplier);
            return true;
        }

        public void SetVolume(double volume)
        {
            if (LMVP is null)
            {
                return;
            }
            if (PassthroughPlayer is not null)
            {
                throw new NotImplementedException();
            }

            LMVP.AudioVolume = (int)(100.0 * volume);
        }

        public double GetVolume()
        {
            return PassthroughPlayer is not null ? PassthroughPlayer.GetVolume() : LMVP.AudioVolume / 100.0;
        }

        public void SetSpeed(double speed)
        {
            if (PassthroughPlayer is not null)
            {
                throw new NotImplementedException();
            }

            // When the loop is active the speed-update message travels through the loop.
            if (LMVP.LoopActive)
            {
                LMVP.QueueMessages([new VideoPlayerMessage_SetSpeed() { Speed = speed }]);
                return;
            }
            LMVP.VideoSpeed = speed;
        }

        public void SetVideoPlayerEndTime(double endTime)
        {
            if (PassthroughPlayer is not null)
            {
                throw new NotImplementedException();
            }

            // EndTime is stored as well as queued, so the next Play sends the same end time.
            EndTime = endTime;
            LMVP.QueueMessages([new VideoPlayerMessage_SetEndTime() { Time = endTime }]);
        }

        public bool IsPassthroughPlayer { get => PassthroughPlayer is not null; }

        public void SetVideoPlayerStartTime(double startTime)
        {
            if (PassthroughPlayer is not null)
            {
                throw new NotImplementedException();
            }

            // Only stored; it takes effect on the next Play that has no start while no loop is
            // running.
            StartTime = startTime;
        }

        public double GetSpeed()
        {   if (PassthroughPlayer is not null)
            {
                return PassthroughPlayer.GetSpeed();
            }

            return LMVP.VideoSpeed;
        }

        /// <summary>
        /// Bitmap of the most recent frame, always one of the ring slots; the state callback reads
        /// it under Lock, and close clears it.
        /// </summary>
        private SKBitmap LastBitmap = null;

        public void CloseVideo()
        {
            using (Lock.EnterScope())
            {
                CloseVideo_nolock();
            }
        }

        private void CloseVideo_nolock()
        {
            if (PassthroughPlayer is not null)
            {
                throw new NotImplementedException();
            }

            // Bumping the generation first makes every frame, loop-state and open-error callback
            // of the current file stale.
            System.Threading.Interlocked.Increment(ref _openSession);

            if (LMVP.LoopActive)
            {
                // Close is put ahead of any OnLoopExit already waiting, such as a pending open, so
                // it runs on the loop worker after the loop exits, and that earlier handler runs
                // after it.
                var previousExit = OnLoopExit;
                OnLoopExit = () => { LMVP.Close(); previousExit?.Invoke(); };
                LMVP.QueueMessages([new VideoPlayerMessage_ExitLoop()]);
            }
            else
            {
                // If loop isn't active, calling LMVP.Close() is still not safe:
                // The player can still be looping in StartLoop.
                // But, correctly waiting for Close() execution would block the Avalonia window's closing event and ultimately freeze it.

                LMVP.Close();
            }

            // Release buffer references so the next file open starts with empty buffers.
            for (int i = 0; i < _ringBuf.Length; i++)
            {
                _ringBuf[i] = null;
            }
            LastBitmap = null;
            _endFrame = double.NaN;
            _writeIdx = 0;
        }

        /// <summary>
        /// Pauses this player's own loop, then relays the other player's frames through this
        /// player's OnPixelsRefreshed with this player as the sender, and reports the other
        /// player's state.
        /// </summary>
        public void SetPassthroughPlayer(VideoPlayer player)
        {
            Pause();
            PassthroughPlayer = player;
            PassthroughPlayer.OnPixelsRefreshed += OnPassthroughPixelsRefreshed;
            OnStateChanged?.Invoke(this, PassthroughPlayer.GetCurrentState());
        }

        public bool UsingPassthrough() { return PassthroughPlayer is not null; }

        /// <summary>
        /// With play true, the default, Play() without arguments resumes local playback, starting
        /// at StartTime when no loop is running.
        /// </summary>
        public void RemovePassthroughPlayer(bool play = true)
        {
            // Unsubscribe before releasing the reference.
            var pp = PassthroughPlayer;
            if (pp is not null)
            {
                pp.OnPixelsRefreshed -= OnPassthroughPixelsRefreshed;
            }
            PassthroughPlayer = null;
            if (play)
            {
                Play();
            }
        }

        private void OnPassthroughPixelsRefreshed(object sender, (SKBitmap, double) v)
        {
            OnPixelsRefreshed?.Invoke(this, v);
        }

        public Nornevia.VideoPlayer GetNorneviaVideoPlayer()
        {
            return PassthroughPlayer is not null ? PassthroughPlayer.GetNorneviaVideoPlayer() : LMVP;
        }

        VideoPlayer PassthroughPlayer = null;
    }
}

// Stand-in for the player of the maker's native media engine (Nornevia.VideoPlayer). Decodes with
// ffmpeg (FrameDecoder: raw BGRA frames over a pipe), hands each frame to OnNewFrame, and runs the
// message loop the callers drive: seek (a new ffmpeg from that frame), play/pause, speed, end time,
// exit. Live sources (devices, stream URLs, sources without a duration) are read as they come and
// can be recorded with a second ffmpeg fed the decoded frames. There is no sound output.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Nornevia;

public class VideoPlayer
{
    /// <summary>yt-dlp program used to resolve page links; null means "yt-dlp" on PATH.</summary>
    public static string? YtdlpOverridePath;

    public Action<(IntPtr pixels, double time)>? OnNewFrame;
    public Action? OnLoopStateChanged;

    public string? OpenSource { get; private set; }
    public bool IsOpen { get; private set; }
    public bool Live { get; private set; }
    public double SourceDuration { get; private set; }
    public double SourceFps { get; private set; }
    public double SourceStartTime { get; private set; }
    /// <summary>(height, width) of the source.</summary>
    public (int, int) SourceResolution { get; private set; }
    /// <summary>(height, width) of the frames handed to OnNewFrame.</summary>
    public (int, int) OutputResolution { get; private set; }
    /// <summary>Time of the last frame handed out, in seconds.</summary>
    public double Time { get; private set; }
    public double VideoSpeed { get; set; } = 1;
    public int AudioVolume { get; set; } = 100;
    public bool LoopActive { get; private set; }
    public bool LoopPause { get; private set; } = true;
    /// <summary>The last loop ended because of an exit message (not the end of the video).</summary>
    public bool ExitSignal { get; private set; }

    private string Path = "";
    private Dictionary<string, string>? Options;
    private string? Format;
    private (int, int)? Box;
    private FrameDecoder? Decoder;
    private Process? Recorder;
    private byte[] Frame = [];
    private IntPtr FramePtr;
    private long SeekIndex;
    private double EndTime = double.MaxValue;
    private bool Pending, NeedFrame, Rebase = true;
    private double PendingTime, ClockBase;
    private readonly Stopwatch Clock = new();
    private readonly ConcurrentQueue<VideoPlayerMessage> Queue = new();
    private readonly AutoResetEvent Wake = new(false);
    private readonly object StepLock = new(), StateLock = new();
    private Action<string> Log = _ => { };

    public async Task<bool> Open<T>(string source, Dictionary<string, string>? options = null, string? format = null,
        (int, int)? resizeResolution = null, Action<string>? logAction = null, Func<string, Task<T>>? fileNameProcessing = null)
    {
        if (IsOpen)
            Close();
        Log = logAction ?? (_ => { });
        string path = source;
        if (fileNameProcessing is not null)
        {
            try
            {
                var resolved = await fileNameProcessing(source);
                if ((resolved as string ?? (resolved as ITuple)?[0] as string) is { Length: > 0 } p)
                    path = p;
            }
            catch (Exception e) { Log("link resolving failed: " + e.Message); }
        }
        (Path, Options, Format, Box) = (path, options, format, resizeResolution);

        var d = await Task.Run(() => FrameDecoder.Open(path, options, format, resizeResolution, 0, 0, Log));
        if (d is null)
            return false;
        Live = d.Duration <= 0 || FFmpegUtils.IsLive(path, format);
        SourceDuration = d.Duration;
        SourceFps = d.Fps;
        SourceStartTime = Live ? 0 : d.Start;
        SourceResolution = (d.SourceHeight, d.SourceWidth);
        OutputResolution = (d.Height, d.Width);
        Frame = GC.AllocateUninitializedArray<byte>(d.Width * d.Height * 4, pinned: true);
        FramePtr = Marshal.UnsafeAddrOfPinnedArrayElement(Frame, 0);
        Decoder = d;
        SeekIndex = 0;
        Time = SourceStartTime;
        EndTime = double.MaxValue;
        (Pending, NeedFrame, Rebase, LoopPause, ExitSignal) = (false, false, true, true, false);
        OpenSource = source;
        IsOpen = true;
        return true;
    }

    public void Close()
    {
        IsOpen = false;
        Wake.Set();
        Interlocked.Exchange(ref Decoder, null)?.Dispose();
        if (Interlocked.Exchange(ref Recorder, null) is { } rec)
        {
            try { rec.StandardInput.Close(); rec.WaitForExit(10000); } catch { }
            rec.Dispose();
        }
        while (Queue.TryDequeue(out var m))
            m.OnRejected?.Invoke("Player is closed");
    }

    public bool QueueMessages(params IEnumerable<VideoPlayerMessage> messages)
    {
        if (!IsOpen)
        {
            foreach (var m in messages)
                m.OnRejected?.Invoke("Player is not open");
            return false;
        }
        foreach (var m in messages)
            Queue.Enqueue(m);
        Wake.Set();
        return true;
    }

    /// <summary>
    /// Runs the playback loop on the calling thread until an exit message, the end time, the end
    /// of the video or Close. Each loop starts paused; the given messages are queued first.
    /// </summary>
    /// <returns>false when the player is closed or a loop already runs; the reason the loop ended</returns>
    public (bool, string) StartLoop(params IEnumerable<VideoPlayerMessage> messages)
    {
        lock (StateLock)
        {
            if (!IsOpen) return (false, "Player is not open");
            if (LoopActive) return (false, "Loop already active");
            LoopActive = true;
        }
        string? reason = null;
        lock (StepLock)
        {
            try
            {
                (ExitSignal, LoopPause, Rebase) = (false, true, true);
                foreach (var m in messages)
                    Queue.Enqueue(m);
                OnLoopStateChanged?.Invoke();
                while ((reason = Step(true)) is null) { }
            }
            finally
            {
                LoopActive = false;
            }
        }
        OnLoopStateChanged?.Invoke();
        return (true, reason);
    }

    /// <summary>Outside a loop: applies the queued messages and hands out the frame they ask for.</summary>
    public Task<bool> ReadFrameAsync() => Task.Run(() =>
    {
        if (LoopActive || !Monitor.TryEnter(StepLock))
            return false;
        try { return Step(false) is null; }
        finally { Monitor.Exit(StepLock); }
    });

    public bool AttachMediaEncoder(string dst, string venc, int vbitrate, bool encodeAudioIfPresent = true, Dictionary<string, string>? options = null)
    {
        if (!IsOpen)
            return false;
        var (h, w) = OutputResolution;
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-y", "-f", "rawvideo", "-pix_fmt", "bgra",
            "-s", $"{w}x{h}", "-r", SourceFps.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", "pipe:0",
            "-c:v", venc, "-b:v", vbitrate.ToString() };
        foreach (var kv in options ?? [])
            args.AddRange(["-" + kv.Key, kv.Value]);
        args.Add(dst);
        try
        {
            var rec = FFmpegUtils.Start(FFmpegUtils.FFmpegPath, args, stdin: true, stdout: false, stderr: false);
            Interlocked.Exchange(ref Recorder, rec)?.Kill();
            return true;
        }
        catch (Exception e)
        {
            Log("AttachMediaEncoder: " + e.Message);
            return false;
        }
    }

    private void SetPause(bool pause)
    {
        if (LoopPause == pause) return;
        LoopPause = pause;
        Rebase = true;
        OnLoopStateChanged?.Invoke();
    }

    /// <returns>false on an exit message</returns>
    private bool ProcessMessages()
    {
        while (Queue.TryDequeue(out var m))
        {
            switch (m)
            {
                case VideoPlayerMessage_ExitLoop:
                    ExitSignal = true;
                    m.OnProcessed?.Invoke();
                    return false;
                case VideoPlayerMessage_Pause: SetPause(true); break;
                case VideoPlayerMessage_Play: SetPause(false); break;
                case VideoPlayerMessage_TogglePlayPause: SetPause(!LoopPause); break;
                case VideoPlayerMessage_Continue: NeedFrame = true; break;
                case VideoPlayerMessage_SetEndTime e: EndTime = e.Time; break;
                case VideoPlayerMessage_SetSpeed s: VideoSpeed = s.Speed; Rebase = true; break;
                case VideoPlayerMessage_Seek s:
                    if (Live)
                    {
                        m.OnRejected?.Invoke("Live source");
                        continue;
                    }
                    Seek(s.Time);
                    break;
            }
            m.OnProcessed?.Invoke();
        }
        return true;
    }

    private void Seek(double time)
    {
        double fps = SourceFps;
        long last = Math.Max(0, (long)Math.Ceiling(SourceDuration * fps - 1e-6) - 1);
        long index = Math.Clamp((long)Math.Ceiling((time - SourceStartTime) * fps - 1e-3), 0, last);
        // The running decoder is kept when its next frame is the one asked for.
        if (Pending || Decoder is null || Decoder.NextIndex != index)
        {
            Interlocked.Exchange(ref Decoder, null)?.Dispose();
            SeekIndex = index;
        }
        Pending = false;
        NeedFrame = true;
        Rebase = true;
    }

    /// <returns>null to go on, else why the loop ends</returns>
    private string? Step(bool loop)
    {
        if (!ProcessMessages()) return "exit";
        if (!IsOpen) return "closed";
        bool deliver = NeedFrame || !LoopPause;
        if (!deliver && !(loop && Live))
        {
            if (loop) Wake.WaitOne(50);
            return null;
        }
        if (!Pending)
        {
            var d = Decoder;
            if (d is null)
            {
                d = FrameDecoder.Open(Path, Options, Format, Box, SeekIndex, SourceFps, Log);
                if (d is null)
                {
                    // The source can no longer be read: the player closes, so no loop restarts on it.
                    Close();
                    return "error";
                }
                Decoder = d;
                if (!IsOpen) { d.Dispose(); return "closed"; }
            }
            long index = d.NextIndex;
            if (!d.Read(Frame)) return IsOpen ? "eof" : "closed";
            PendingTime = Live ? index / SourceFps : SourceStartTime + index / SourceFps;
            Pending = true;
            if (Recorder is { } rec)
            {
                try { rec.StandardInput.BaseStream.Write(Frame); }
                catch (Exception e) { Log("recording stopped: " + e.Message); Recorder = null; }
            }
        }
        if (!deliver)
        {
            Pending = false;
            return null;
        }
        if (loop && !LoopPause && !Live)
        {
            if (PendingTime > EndTime) return "end";
            if (Rebase)
            {
                (ClockBase, Rebase) = (PendingTime, false);
                Clock.Restart();
            }
            double wait = (PendingTime - ClockBase) / Math.Max(VideoSpeed, 0.01) - Clock.Elapsed.TotalSeconds;
            // A message arriving during the wait is applied before this frame is handed out.
            if (wait > 0 && Wake.WaitOne(TimeSpan.FromSeconds(Math.Min(wait, 10))))
                return null;
        }
        Pending = NeedFrame = false;
        Time = PendingTime;
        OnNewFrame?.Invoke((FramePtr, Time));
        return null;
    }

    /// <summary>The download address of a Nextcloud public share link; null for any other link.</summary>
    public static string? ResolveNextcloudShare(string source)
    {
        var m = Regex.Match(source ?? "", @"^(https?://[^?#\s]+?/(?:index\.php/)?s/[A-Za-z0-9]{6,})(?:/download)?/?$");
        return m.Success ? m.Groups[1].Value + "/download" : null;
    }

    /// <summary>
    /// Turns a share link or a video page link into an address ffmpeg can read: Nextcloud shares
    /// directly, other web pages through yt-dlp. Files and media addresses come back unchanged.
    /// </summary>
    public static async Task<(string, Dictionary<string, string>?)> ResolvePathIfLink(string path)
    {
        if (ResolveNextcloudShare(path) is { } share)
            return (share, null);
        if (!Uri.TryCreate(path, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https")
            || System.IO.Path.GetExtension(uri.AbsolutePath) is { Length: > 0 })
            return (path, null);
        try
        {
            var (code, output) = await Task.Run(() => FFmpegUtils.Run(YtdlpOverridePath ?? "yt-dlp", ["-f", "b", "-g", "--no-playlist", path]));
            if (code == 0 && output.Split('\n', StringSplitOptions.RemoveEmptyEntries) is [var url, ..])
                return (url.Trim(), null);
        }
        catch (Exception) { }
        return (path, null);
    }
}

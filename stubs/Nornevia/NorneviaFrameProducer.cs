// Stand-in for the frame producer of the maker's native media engine (Nornevia), the member of a
// media set (Once.VideoAnalyser.AI.MediaSetInterface) that decodes a video for the trackers and
// the field mapper. Decodes with ffmpeg (FrameDecoder) to BGR frames of the given size (h*w*3
// bytes). Every frame read is announced through FrameRead, where the set's consumers take it.
using Once.VideoAnalyser.AI;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Nornevia;

public sealed class NorneviaFrameProducer : MediaSetInterface
{
    public Action<string>? StatusMessageLogging;
    /// <summary>When true, frames are handed out at the pace of their times.</summary>
    public bool FramesTimingProcessing = true;
    /// <summary>Raised by ReadPixelsAvailable with the producer's frame buffer, to be filled by ReadPixelsToBuffer.</summary>
    public event Func<IntPtr, (bool, double)>? ReadPixelsToBufferAvailable;
    /// <summary>Every frame read: pixels (BGR), height, width, bytes per pixel, time in seconds.</summary>
    public event Action<(IntPtr pixels, int height, int width, int depth, double time)>? FrameRead;

    private readonly string Path;
    private readonly int Width, Height;
    private readonly byte[] Buffer;
    private readonly object Lock = new();
    private FrameDecoder? Decoder;
    private double Fps, SeekSeconds, ClockBase = double.NaN;
    private readonly Stopwatch Clock = new();
    private volatile bool Stopped;
    private Thread? Pusher;

    public NorneviaFrameProducer(string path, float width, float height)
    {
        Path = path;
        Width = Math.Max(2, (int)width & ~1);
        Height = Math.Max(2, (int)height & ~1);
        Buffer = GC.AllocateUninitializedArray<byte>(Width * Height * 3, pinned: true);
    }

    public void SeekTo(TimeSpan time)
    {
        lock (Lock)
        {
            SeekSeconds = Math.Max(0, time.TotalSeconds);
            Decoder?.Dispose();
            Decoder = null;
            ClockBase = double.NaN;
        }
    }

    /// <summary>Reads the next frame into <paramref name="buffer"/> (at least h*w*3 bytes).</summary>
    /// <returns>whether a frame was read, and its time</returns>
    public unsafe (bool, double) ReadPixelsToBuffer(IntPtr buffer)
    {
        double time;
        lock (Lock)
        {
            if (Stopped)
                return (false, 0);
            if (Decoder is null)
            {
                // The frame rate is learnt from a first start at the beginning.
                if (Fps <= 0 && FrameDecoder.Open(Path, null, null, null, 0, 0, StatusMessageLogging, size: (Height, Width), pixelFormat: "bgr24") is { } probe)
                    (Fps, Decoder) = (probe.Fps, probe);
                long index = Fps > 0 ? (long)Math.Ceiling(SeekSeconds * Fps - 1e-3) : 0;
                if (Decoder is null || index > 0)
                {
                    Decoder?.Dispose();
                    Decoder = FrameDecoder.Open(Path, null, null, null, index, Fps, StatusMessageLogging, size: (Height, Width), pixelFormat: "bgr24");
                }
                if (Decoder is null)
                    return (false, 0);
            }
            time = Decoder.NextIndex / Decoder.Fps;
            if (!Decoder.Read(new Span<byte>((void*)buffer, Buffer.Length)))
                return (false, 0);
        }
        if (FramesTimingProcessing)
        {
            if (double.IsNaN(ClockBase))
            {
                ClockBase = time;
                Clock.Restart();
            }
            double wait = time - ClockBase - Clock.Elapsed.TotalSeconds;
            if (wait > 0)
                Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        FrameRead?.Invoke((buffer, Height, Width, 3, time));
        return (true, time);
    }

    /// <summary>Offers the next frame to the ReadPixelsToBufferAvailable handler.</summary>
    /// <returns>false when nothing was read: stopped, no handler, end of the video or nothing within the timeout</returns>
    public bool ReadPixelsAvailable(IProgress<double>? progress, TimeSpan timeout)
    {
        if (Stopped || ReadPixelsToBufferAvailable is not { } handler)
            return false;
        var read = Task.Run(() => handler(Marshal.UnsafeAddrOfPinnedArrayElement(Buffer, 0)));
        if (!read.Wait(timeout))
            return false;
        progress?.Report(read.Result.Item2);
        return read.Result.Item1;
    }

    /// <summary>Stops reading; <paramref name="reason"/> is logged when given.</summary>
    public void Stop(string? reason)
    {
        if (reason is not null)
            StatusMessageLogging?.Invoke("NorneviaFrameProducer stopped: " + reason);
        Stopped = true;
        if (Pusher is { } t && t != Thread.CurrentThread)
            t.Join();
        lock (Lock)
        {
            Decoder?.Dispose();
            Decoder = null;
        }
    }

    /// <summary>Reads frames on a thread of its own until the end or Stop.</summary>
    void MediaSetInterface.Start()
    {
        Stopped = false;
        Pusher = new Thread(() =>
        {
            while (!Stopped && ReadPixelsToBuffer(Marshal.UnsafeAddrOfPinnedArrayElement(Buffer, 0)).Item1) { }
        }) { IsBackground = true, Name = "NorneviaFrameProducer" };
        Pusher.Start();
    }

    void MediaSetInterface.Stop() => Stop(null);
}

using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Once.VideoAnalyser.AI;

/// <summary>
/// The field mapper as a consumer of a media set's frames (a frame producer's FrameRead): it keeps
/// the frame nearest the time it is asked for (within DemandSlack), and holds the producer back (up
/// to two seconds a frame) while the producer runs ahead of that time.
/// </summary>
public partial class FieldMapper
{
    /// <summary>Frames up to this far from the demanded time still belong to it.</summary>
    private const double DemandSlack = 0.25;

    private readonly object _frameLock = new();
    private byte[]? _frame;
    private int _frameHeight, _frameWidth, _frameDepth;
    private double _frameTime, _newestDemandedTime;
    private bool _frameFresh;

    /// <summary>The video time, in seconds, the next frame is wanted for.</summary>
    public double NewestDemandedTime
    {
        get { lock (_frameLock) return _newestDemandedTime; }
        set
        {
            lock (_frameLock)
            {
                _newestDemandedTime = value;
                Monitor.PulseAll(_frameLock);
            }
        }
    }

    /// <summary>Takes a frame of the set (pixels of depth bytes each, row by row).</summary>
    public void TakeFrame((IntPtr pixels, int height, int width, int depth, double time) frame)
    {
        lock (_frameLock)
        {
            if (frame.time > _newestDemandedTime + DemandSlack)
                Monitor.Wait(_frameLock, TimeSpan.FromSeconds(2));
            // Only a frame nearer the demanded time than the one kept replaces it.
            double off = Math.Abs(frame.time - _newestDemandedTime);
            if (off > DemandSlack || _frame is not null && off > Math.Abs(_frameTime - _newestDemandedTime))
                return;
            int length = frame.height * frame.width * frame.depth;
            if (_frame?.Length != length) _frame = new byte[length];
            Marshal.Copy(frame.pixels, _frame, 0, length);
            (_frameHeight, _frameWidth, _frameDepth, _frameTime, _frameFresh) = (frame.height, frame.width, frame.depth, frame.time, true);
        }
    }

    /// <summary>Copies the newest frame taken, at any time, into buffer (which must hold it); false
    /// when no frame came since the last SpecifyProjectionBounds.</summary>
    public bool SetBufferEndAnytime(IntPtr buffer, out double time, out int height, out int width, out int depth, out int rowBytes)
    {
        lock (_frameLock)
        {
            (time, height, width, depth, rowBytes) = (_frameTime, _frameHeight, _frameWidth, _frameDepth, _frameWidth * _frameDepth);
            if (!_frameFresh || _frame is null) return false;
            Marshal.Copy(_frame, 0, buffer, _frame.Length);
            return true;
        }
    }

    /// <summary>The frame copied last is the one the next mapping is made on; later copies wait for a newer frame.</summary>
    public void SpecifyProjectionBounds()
    {
        lock (_frameLock) _frameFresh = false;
    }
}

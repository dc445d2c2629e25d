/*
 * Holds properties of a video and its streams as plain settable values, with no logic of its own.
 */
using System;

namespace Once.VideoAnalyser.VideoManager;

public class VideoInfo
{
    public VideoInfo()
    {
    }

    /// <summary>
    /// Only the size, frame-rate text, bit rate, stream count, codec and pixel format come from the
    /// arguments. The numeric frame rate and both durations start at zero, the aspect ratio and
    /// audio layout start as empty strings, and HasAudioStream starts as false.
    /// </summary>
    public VideoInfo(int width, int height, string frameRate, int bitRate, int streamCount, string codecType = "", string pixelFormat = "yuv420p")
    {
        this.VideoWidth = width;
        this.VideoHeight = height;
        this.FrameRateFormat = frameRate;
        this.FrameRate = 0;
        this.BitRate = bitRate;
        this.PixelFormat = pixelFormat;
        this.StreamCount = streamCount;
        this.VideoCodecType = codecType;
        this.DurationInFrames = 0;
        this.DurationInSeconds = 0.0;
        this.DisplayAspectRatio = String.Empty;
        this.AudioChannelLayout = String.Empty;
        this.HasAudioStream = false;
    }

    public int StreamCount { get; set; }

    public string VideoCodecType { get; set; }

    public int VideoWidth { get; set; }

    public int VideoHeight { get; set; }

    public string? DisplayAspectRatio { get; set; }

    public string? FrameRateFormat { get; set; }

    public double FrameRate { get; set; }

    public int BitRate { get; set; }

    public string? PixelFormat { get; set; }

    public int DurationInFrames { get; set; }
        
    public double DurationInSeconds { get; set; }

    public string? AudioChannelLayout { get; set; }

    public bool HasAudioStream { get; set; }
}

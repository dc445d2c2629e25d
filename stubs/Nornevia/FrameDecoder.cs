// Part of the stand-in for the maker's native media engine (Nornevia): one ffmpeg process that
// decodes a source from a given frame on and writes raw frames (BGRA: h*w*4 bytes each) to a pipe.
// The stream facts are read from ffmpeg's own report of its input and output on stderr.
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Nornevia;

internal sealed partial class FrameDecoder : IDisposable
{
    public int Width, Height, SourceWidth, SourceHeight;
    public double Fps, Start, Duration;
    public long NextIndex;

    private readonly Process Process;
    private readonly Stream Output;
    private readonly TaskCompletionSource<bool> Ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly List<string> Report = [];

    [GeneratedRegex(@"Duration: (\d+):(\d+):([\d.]+)")] private static partial Regex DurationRx();
    [GeneratedRegex(@"start: (-?[\d.]+)")] private static partial Regex StartRx();
    [GeneratedRegex(@"[ ,](\d{1,5})x(\d{1,5})[ ,\[]")] private static partial Regex SizeRx();
    [GeneratedRegex(@"([\d.]+)k? (fps|tbr)")] private static partial Regex FpsRx();

    private FrameDecoder(List<string> args, long firstIndex)
    {
        NextIndex = firstIndex;
        Process = FFmpegUtils.Start(FFmpegUtils.FFmpegPath, args);
        Output = Process.StandardOutput.BaseStream;
        new Thread(ReadReport) { IsBackground = true, Name = "ffmpeg report" }.Start();
    }

    /// <param name="box">the largest output (height, width); the picture keeps its aspect and is never enlarged</param>
    /// <param name="firstIndex">index of the first frame to decode, counted from the source start at <paramref name="fps"/></param>
    public static FrameDecoder? Open(string path, Dictionary<string, string>? options, string? format, (int h, int w)? box,
        long firstIndex, double fps, Action<string>? log, string pixelFormat = "bgra", (int h, int w)? size = null)
    {
        var args = new List<string> { "-nostdin", "-hide_banner", "-nostats", "-loglevel", "info" };
        args.AddRange(FFmpegUtils.InputArgs(options, format));
        // An SDP file names the RTP/UDP streams to read, and a live source is read at its own pace,
        // however fast its sender pushes it.
        if (path.EndsWith(".sdp", StringComparison.OrdinalIgnoreCase))
            args.AddRange(["-protocol_whitelist", "file,udp,rtp"]);
        if (FFmpegUtils.IsLive(path, format))
            args.Add("-re");
        // Input seeking drops the frames before -ss; half a frame early keeps the wanted frame.
        if (firstIndex > 0)
            args.AddRange(["-ss", ((firstIndex - 0.5) / fps).ToString("0.######", CultureInfo.InvariantCulture)]);
        args.AddRange(["-i", path, "-map", "0:v:0", "-an", "-sn", "-dn"]);
        if (size is var (sh, sw))
            args.AddRange(["-vf", $"scale={sw}:{sh}"]);
        else if (box is var (h, w))
        {
            string s = $"min(1,min({w}/iw,{h}/ih))";
            args.AddRange(["-vf", $"scale=w='trunc(iw*{s}/2)*2':h='trunc(ih*{s}/2)*2'"]);
        }
        args.AddRange(["-pix_fmt", pixelFormat, "-fps_mode", "passthrough", "-f", "rawvideo", "pipe:1"]);

        FrameDecoder d;
        try { d = new FrameDecoder(args, firstIndex); }
        catch (Exception e) { log?.Invoke("ffmpeg could not start: " + e.Message); return null; }
        if (d.Ready.Task.Wait(20000) && d.Ready.Task.Result && d.Width > 0 && d.Height > 0)
        {
            if (d.Fps <= 0) d.Fps = fps > 0 ? fps : 25;
            return d;
        }
        lock (d.Report)
            log?.Invoke("ffmpeg could not open '" + path + "': " + string.Join(" | ", d.Report.TakeLast(3)));
        d.Dispose();
        return null;
    }

    private void ReadReport()
    {
        bool output = false, inputVideo = false;
        try
        {
            string? line;
            while ((line = Process.StandardError.ReadLine()) != null)
            {
                lock (Report)
                {
                    Report.Add(line);
                    if (Report.Count > 50) Report.RemoveAt(0);
                }
                if (line.StartsWith("Output #0"))
                    output = true;
                else if (DurationRx().Match(line) is { Success: true } dm)
                {
                    Duration = int.Parse(dm.Groups[1].Value) * 3600 + int.Parse(dm.Groups[2].Value) * 60 + Num(dm.Groups[3].Value);
                    if (StartRx().Match(line) is { Success: true } sm)
                        Start = Num(sm.Groups[1].Value);
                }
                else if (line.Contains(" Video: ") && SizeRx().Match(line) is { Success: true } size)
                {
                    int w = int.Parse(size.Groups[1].Value), h = int.Parse(size.Groups[2].Value);
                    if (output)
                    {
                        (Width, Height) = (w, h);
                        Ready.TrySetResult(true);
                    }
                    else if (!inputVideo)
                    {
                        inputVideo = true;
                        (SourceWidth, SourceHeight) = (w, h);
                        if (FpsRx().Match(line) is { Success: true } fm)
                            Fps = Num(fm.Groups[1].Value);
                    }
                }
            }
        }
        catch { }
        Ready.TrySetResult(false);
    }

    private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Reads the next frame into <paramref name="frame"/>; false at the end of the stream.</summary>
    public bool Read(Span<byte> frame)
    {
        try
        {
            if (Output.ReadAtLeast(frame, frame.Length, throwOnEndOfStream: false) < frame.Length)
                return false;
        }
        catch (Exception) { return false; }
        NextIndex++;
        return true;
    }

    public void Dispose()
    {
        try { if (!Process.HasExited) Process.Kill(); } catch { }
        Process.Dispose();
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Once.CoachBoard.Cloud;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Communication.Mobile.Uploaders;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Logging;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.UI.DrawingSymbols.Migration;
using Once.VideoAnalyser.UI.Hud;
using Once.VideoAnalyser.UI.Views.NewLiveAnalysis;
using Once.VideoAnalyser.VideoManager.ExportAPI;
using SkiaSharp;

namespace Once.VideoAnalyser.VideoManager;

/// <summary>
/// Exports the actions of an analysis as video with ffmpeg: each action's span of its source video
/// is cut, fitted to one picture size, frame rate and bitrate, given its overlay text, and the
/// pieces are joined into one file or written one per action. Also lists capture devices and
/// reads video durations.
/// </summary>
public class VideoExportManager : IDisposable
{
    /// <summary>Where ffmpeg is; ffprobe is looked for beside it.</summary>
    public static Func<string>? FFmpegPathProvider;

    public readonly DefaultLogger<VideoExportManager> Logger = new();

    public event EventHandler<double>? ProgressChanged;
    public event EventHandler<string>? NumberOfVideosChanged;
    public event EventHandler<int>? ExportTypeChanged;

    public string ErrorMessage { get; private set; } = string.Empty;
    /// <summary>Set when drawings that need the AI chroma key were exported without it.</summary>
    public bool ChromaKeyingSkipped { get; private set; }

    // The speed badge drawn over slow and fast segments of an exported drawing: shown, with its rate, in its colour.
    public bool ShowSpeed { get; set; }
    public bool ShowSpeedValue { get; set; }
    public bool ShowSpeedColor { get; set; }

    // Filled by a cloud upload: the token, the address and the short link of the uploaded video.
    public string generatedToken = string.Empty;
    public string generatedURL = string.Empty;
    public string shortLink = string.Empty;

    public VideoExportManager() { }

    /// <summary>No cloud export service can be reached from here, so neither client is kept.</summary>
    public VideoExportManager(IExportAPI exportApi, CloudNotesUploader notesUploader) { }

    private static string FFmpeg => FFmpegPathProvider?.Invoke() is { Length: > 0 } p ? p : "ffmpeg";

    private static string FFprobe
    {
        get
        {
            var probe = Path.Combine(Path.GetDirectoryName(FFmpeg) ?? "", OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe");
            return File.Exists(probe) ? probe : "ffprobe";
        }
    }

    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff"];

    public static bool IsImageExtension(string path) =>
        !string.IsNullOrEmpty(path) && ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>The length an action takes in the exported video, in seconds.</summary>
    public static double ExportSeconds(DBVideoAction action) => Math.Max(0, action.EndTime - action.StartTime);

    /// <summary>
    /// Turns a still image into a 4 s video beside the other temporary files, so the players can
    /// open it. The video is made once per image file and reused.
    /// </summary>
    /// <returns>the video's path, or null when it could not be made</returns>
    public static async Task<string?> CreateVideoFromImage(string imagePath, Action<string> log)
    {
        var info = new FileInfo(imagePath);
        if (!info.Exists)
        {
            log?.Invoke($"CreateVideoFromImage: '{imagePath}' does not exist");
            return null;
        }
        string key = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(info.FullName + info.LastWriteTimeUtc.Ticks)));
        string dir = Path.Combine(Path.GetTempPath(), "AlraLia", "images");
        Directory.CreateDirectory(dir);
        string output = Path.Combine(dir, key + ".mp4");
        // The player and the range slider ask for the same image at once: one makes the video, the others wait for it.
        await ImageVideoLock.WaitAsync();
        try
        {
            if (File.Exists(output))
                return output;
            string partial = output + ".part.mp4";
            var (ok, err) = await ManagedProcess.RunAsync(FFmpeg, ["-hide_banner", "-loglevel", "error", "-y", "-nostdin", "-loop", "1", "-framerate", "25", "-t", "4",
                "-i", imagePath, "-vf", "scale=trunc(iw/2)*2:trunc(ih/2)*2,format=yuv420p", "-c:v", "libx264", "-preset", "veryfast", partial], Timeout.InfiniteTimeSpan);
            if (!ok)
            {
                log?.Invoke("CreateVideoFromImage: " + err);
                File.Delete(partial);
                return null;
            }
            File.Move(partial, output, true);
            return output;
        }
        finally
        {
            ImageVideoLock.Release();
        }
    }

    private static readonly SemaphoreSlim ImageVideoLock = new(1, 1);

    /// <returns>whether the duration could be read, and the duration in seconds</returns>
    public async Task<(bool, double)> GetVideoDuration(string path)
    {
        var info = await ProbeAsync(path);
        return info is { DurationInSeconds: > 0 } ? (true, info.DurationInSeconds) : (false, 0);
    }

    /// <summary>Reads the first video stream's size, frame rate, duration and whether there is sound.</summary>
    private async Task<VideoInfo?> ProbeAsync(string path)
    {
        var output = new StringBuilder();
        var (ok, err) = await ManagedProcess.RunAsync(FFprobe, ["-v", "error", "-show_entries",
            "stream=codec_type,codec_name,width,height,avg_frame_rate,bit_rate,pix_fmt,channel_layout:format=duration", "-of", "json", path],
            Timeout.InfiniteTimeSpan, onStdoutLine: line => output.AppendLine(line));
        if (!ok)
        {
            Logger.LogInfo($"ffprobe '{path}': {err}");
            return null;
        }
        using var json = JsonDocument.Parse(output.ToString());
        var streams = json.RootElement.GetProperty("streams").EnumerateArray().ToList();
        var video = streams.FirstOrDefault(s => s.GetProperty("codec_type").GetString() == "video");
        if (video.ValueKind != JsonValueKind.Object)
            return null;
        string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.ToString() : "";
        int.TryParse(Str(video, "bit_rate"), out int bitRate);
        var info = new VideoInfo(video.GetProperty("width").GetInt32(), video.GetProperty("height").GetInt32(), Str(video, "avg_frame_rate"),
            bitRate, streams.Count, Str(video, "codec_name"), Str(video, "pix_fmt"));
        if (Str(video, "avg_frame_rate").Split('/') is [var n, var d] && double.TryParse(d, CultureInfo.InvariantCulture, out var dd) && dd > 0)
            info.FrameRate = double.Parse(n, CultureInfo.InvariantCulture) / dd;
        if (json.RootElement.TryGetProperty("format", out var format))
            info.DurationInSeconds = double.TryParse(Str(format, "duration"), CultureInfo.InvariantCulture, out var s) ? s : 0;
        var audio = streams.FirstOrDefault(s => s.GetProperty("codec_type").GetString() == "audio");
        info.HasAudioStream = audio.ValueKind == JsonValueKind.Object;
        info.AudioChannelLayout = info.HasAudioStream ? Str(audio, "channel_layout") : string.Empty;
        return info;
    }

    public Task<bool> ExportToSingleFile(List<DBVideoAction> videos, double framerate, string bitrate, bool isUploadToCloudOptionSelected,
        string outputPath, bool includeDrawings, bool copyAudioIfAvailable, CancellationToken cancellationToken = default)
        => Export(videos, framerate, bitrate, includeDrawings, copyAudioIfAvailable, cancellationToken, async pieces =>
        {
            if (!await Join(pieces, outputPath, cancellationToken))
                return false;
            if (!isUploadToCloudOptionSelected)
                return true;
            // The file is shared as a cloud link; the link is kept as soon as the cloud has made it.
            var share = new ClipShare(VideoAnalyserApplication.UserBaseManager.CreateCloudClient());
            return await share.Share(outputPath, () => generatedURL = share.Url, cancellationToken);
        });

    /// <summary>Writes one file per action into <paramref name="outputPath"/>.</summary>
    public Task<bool> ExportToSingleFolder(List<DBVideoAction> videos, double framerate, string bitrate, string outputPath,
        bool includeDrawings, bool copyAudioIfAvailable, CancellationToken cancellationToken = default)
        => Export(videos, framerate, bitrate, includeDrawings, copyAudioIfAvailable, cancellationToken,
            pieces => Task.FromResult(Place(pieces, _ => outputPath)));

    /// <summary>Writes one file per action into a folder per category under <paramref name="outputPath"/>.</summary>
    public Task<bool> ExportToMultipleFolders(List<DBVideoAction> videos, double framerate, string bitrate, string outputPath,
        bool includeDrawings, bool copyAudioIfAvailable, CancellationToken cancellationToken = default)
        => Export(videos, framerate, bitrate, includeDrawings, copyAudioIfAvailable, cancellationToken,
            pieces => Task.FromResult(Place(pieces, v => Path.Combine(outputPath, SafeName(v.ActionTypeLabel ?? v.ActionType.ToString())))));

    /// <summary>
    /// Encodes every action to a piece in a temporary folder, then hands the pieces to
    /// <paramref name="finish"/>; the temporary folder is removed afterwards.
    /// </summary>
    private async Task<bool> Export(List<DBVideoAction> videos, double framerate, string bitrate, bool includeDrawings, bool copyAudioIfAvailable,
        CancellationToken ct, Func<List<(DBVideoAction action, string file)>, Task<bool>> finish)
    {
        ErrorMessage = string.Empty;
        if (videos.Count == 0)
        {
            ErrorMessage = "No actions to export.";
            return false;
        }
        if (framerate <= 0)
            framerate = 25;
        string temp = Path.Combine(Path.GetTempPath(), "AlraLia", "export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var sources = new List<(string path, VideoInfo? info)>();
            foreach (var v in videos)
            {
                string path = v.VideoFilepath;
                try
                {
                    if ((await ResourceManager.ResolvePathIfLink(path)).Item1 is { Length: > 0 } resolved)
                        path = resolved;
                }
                catch (Exception e) { Logger.LogInfo("VideoExport: link not resolved: " + e.Message); }
                sources.Add((path, IsImageExtension(path) ? null : await ProbeAsync(path)));
                if (!IsImageExtension(path) && sources[^1].info is null)
                {
                    ErrorMessage = $"The video '{v.VideoFilepath}' cannot be read.";
                    return false;
                }
            }
            // The first video that has a picture size gives the size of the whole export.
            var first = sources.FirstOrDefault(s => s.info is not null).info;
            int width = (first?.VideoWidth ?? 1920) & ~1, height = (first?.VideoHeight ?? 1080) & ~1;
            bool audio = copyAudioIfAvailable && sources.Any(s => s.info?.HasAudioStream == true);
            double total = videos.Sum(ExportSeconds), done = 0;

            var pieces = new List<(DBVideoAction, string)>();
            for (int i = 0; i < videos.Count; i++)
            {
                NumberOfVideosChanged?.Invoke(this, $"{i + 1}/{videos.Count}");
                var v = videos[i];
                string piece = Path.Combine(temp, $"{i:D4}.mp4");
                double seconds = ExportSeconds(v);
                double before = done;
                void Report(double secondsDone)
                {
                    if (total > 0)
                        ProgressChanged?.Invoke(this, Math.Min(100, 100 * (before + Math.Min(secondsDone, seconds)) / total));
                }
                bool drawn = includeDrawings && sources[i].info is not null && !ActionDocument.IsEmpty(v);
                var args = PieceArguments(v, sources[i].path, sources[i].info, seconds, width, height, framerate, bitrate, audio, temp, i, drawn);
                args.Add(piece);
                var (ok, err) = drawn
                    ? await ExportDrawn(v, sources[i].path, args, width, height, framerate, Report, ct)
                    : await ManagedProcess.RunAsync(FFmpeg, args, Timeout.InfiniteTimeSpan, ct: ct, onStdoutLine: line =>
                    {
                        if (line.StartsWith("out_time_us=") && long.TryParse(line[12..], out var us))
                            Report(us / 1e6);
                    });
                if (ct.IsCancellationRequested)
                    return false;
                if (!ok)
                {
                    ErrorMessage = err.Trim();
                    Logger.LogInfo($"VideoExport: action {i + 1} failed: {ErrorMessage}");
                    return false;
                }
                done += seconds;
                pieces.Add((v, piece));
            }
            bool result = await finish(pieces);
            if (result)
            {
                ProgressChanged?.Invoke(this, 100);
                ExportTypeChanged?.Invoke(this, 1);
            }
            return result;
        }
        finally
        {
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    private static List<string> PieceArguments(DBVideoAction v, string source, VideoInfo? info, double seconds, int width, int height,
        double framerate, string bitrate, bool audio, string temp, int index, bool piped)
    {
        string Num(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-y", "-nostats", "-progress", "pipe:1" };
        if (piped)
        {
            // The frames with their drawings come through standard input; the sound is taken from
            // the source only when the drawings hold no pauses or speed changes.
            args.AddRange(["-f", "rawvideo", "-pix_fmt", "bgra", "-s", $"{width}x{height}", "-r", Num(framerate), "-i", "pipe:0"]);
            if (audio)
                args.AddRange(info?.HasAudioStream == true && ActionDocument.Load(v, 1 / framerate).Pauses.IsEmpty
                    ? ["-ss", Num(v.StartTime), "-t", Num(seconds), "-i", source]
                    : ["-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo"]);
        }
        else if (info is null)
            args.AddRange(["-nostdin", "-loop", "1", "-framerate", Num(framerate), "-t", Num(seconds), "-i", source]);
        else
            args.AddRange(["-nostdin", "-ss", Num(v.StartTime), "-t", Num(seconds), "-i", source]);
        bool silent = audio && info?.HasAudioStream != true;
        if (silent && !piped)
            args.AddRange(["-f", "lavfi", "-t", Num(seconds), "-i", "anullsrc=r=48000:cl=stereo"]);

        string filter = $"scale={width}:{height}:force_original_aspect_ratio=decrease,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2,setsar=1,fps={Num(framerate)}";
        if (v.IncludeOverlayInExport && OverlayText(v) is { Length: > 0 } text)
        {
            // The text goes through a file, so none of it needs escaping for the filter.
            string textFile = Path.Combine(temp, $"{index:D4}.txt");
            File.WriteAllText(textFile, text);
            filter += $",drawtext=textfile='{textFile.Replace("\\", "/").Replace(":", "\\:")}':expansion=none:fontcolor=white:fontsize=h/24:box=1:boxcolor=black@0.5:boxborderw=8:x=w/40:y=h-th-h/20";
        }
        args.AddRange(["-vf", filter, "-map", "0:v:0"]);
        if (audio)
            args.AddRange(["-map", silent || piped ? "1:a:0" : "0:a:0", "-c:a", "aac", "-ar", "48000", "-ac", "2"]);
        else
            args.Add("-an");
        args.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-b:v", bitrate, "-pix_fmt", "yuv420p", "-shortest"]);
        return args;
    }

    /// <summary>
    /// Encodes an action with its drawings: the action's time runs through the pauses and speed
    /// changes of its drawing document, each output frame is the video frame of that moment with
    /// the symbols drawn over it, and the frames go to ffmpeg through standard input.
    /// </summary>
    private async Task<(bool, string)> ExportDrawn(DBVideoAction v, string source, List<string> args, int width, int height, double framerate,
        Action<double> report, CancellationToken ct)
    {
        var document = ActionDocument.Load(v, 1 / framerate);
        if (document.Error is not null)
            Logger.LogInfo($"VideoExport: the drawings of '{v.ActionName}' cannot be read: {document.Error}");
        var pauses = document.Pauses;
        double first = pauses.ToPresentation(new TimelineTime(v.StartTime, 0));
        int frames = (int)Math.Round((pauses.ToPresentation(new TimelineTime(v.EndTime, 0)) - first) * framerate);

        var player = new Nornevia.VideoPlayer();
        if (!await player.Open(source, null, null, (height, width), Logger.LogInfo, path => Task.FromResult(path)))
            return (false, $"The video '{v.VideoFilepath}' cannot be read.");
        var (fh, fw) = player.OutputResolution;
        using var frame = new SKBitmap(fw, fh, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var composed = new SKBitmap(fw, fh, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var output = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var composedCanvas = new SKCanvas(composed);
        using var outputCanvas = new SKCanvas(output);
        double frameTime = double.NegativeInfinity;
        player.OnNewFrame = f =>
        {
            unsafe { Buffer.MemoryCopy(f.pixels.ToPointer(), frame.GetPixels().ToPointer(), fw * fh * 4, fw * fh * 4); }
            frameTime = f.time;
        };
        float scale = Math.Min((float)width / fw, (float)height / fh);
        var fit = SKRect.Create((width - fw * scale) / 2, (height - fh * scale) / 2, fw * scale, fh * scale);

        var psi = new ProcessStartInfo(FFmpeg) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        using var encoder = Process.Start(psi)!;
        var errors = encoder.StandardError.ReadToEndAsync(CancellationToken.None);
        _ = encoder.StandardOutput.ReadToEndAsync(CancellationToken.None);
        try
        {
            player.QueueMessages(new Nornevia.VideoPlayerMessage_Seek { Time = v.StartTime });
            bool more = await player.ReadFrameAsync();
            var stdin = encoder.StandardInput.BaseStream;
            for (int k = 0; k < frames && !ct.IsCancellationRequested; k++)
            {
                var at = pauses.FromPresentation(first + k / framerate);
                // The video moves on to the last frame at or before the moment; in a pause it holds.
                while (more && frameTime + 0.5 / framerate < at.Video)
                {
                    double last = frameTime;
                    player.QueueMessages(new Nornevia.VideoPlayerMessage_Continue());
                    more = await player.ReadFrameAsync() && frameTime != last;
                }
                composedCanvas.DrawBitmap(frame, 0, 0);
                var context = new RenderContext(composedCanvas, new SKSize(fw, fh))
                {
                    VideoTime = at.Video,
                    PauseElapsed = at.Pause,
                    AmbientTime = k / framerate,
                    FrameRate = framerate,
                    Pauses = pauses.IsEmpty ? null : pauses,
                    PlayheadLive = true,
                };
                // No model ships for the players mask, so symbols that need it are drawn without it.
                if (k == 0 && document.Symbols.Exists(s => LayeredRenderer.NeedsPlayersMask(s, context)))
                    ChromaKeyingSkipped = true;
                LayeredRenderer.Render(context, document.Symbols);
                if (ShowSpeed && !pauses.IsEmpty && SpeedBadge.SegmentShown(pauses, at.Video) is { } segment)
                    SpeedBadge.Draw(composedCanvas, new SKSize(fw, fh), segment, ShowSpeedValue, ShowSpeedColor);
                outputCanvas.Clear(SKColors.Black);
                using (var image = SKImage.FromBitmap(composed))
                    outputCanvas.DrawImage(image, fit, new SKSamplingOptions(SKFilterMode.Linear));
                stdin.Write(output.GetPixelSpan());
                report((double)k / framerate);
            }
            stdin.Close();
        }
        catch (IOException) { }
        finally
        {
            player.Close();
            if (ct.IsCancellationRequested)
                try { encoder.Kill(true); } catch { }
        }
        await encoder.WaitForExitAsync(CancellationToken.None);
        if (ct.IsCancellationRequested)
            return (false, "cancelled");
        return encoder.ExitCode == 0 ? (true, "") : (false, (await errors).Trim());
    }

    /// <summary>The lines of an action's overlay: category, number and name, labels, notes.</summary>
    private static string OverlayText(DBVideoAction v)
    {
        var lines = new List<string>();
        if (v.IncludeCategoryName && !string.IsNullOrEmpty(v.ActionTypeLabel))
            lines.Add(v.ActionTypeLabel);
        string title = string.Join(" ", new[] { v.IncludeActionNumber ? "#" + v.ActionNumber : null, v.IncludeActionName ? v.ActionName : null }
            .Where(s => !string.IsNullOrEmpty(s)));
        if (title.Length > 0)
            lines.Add(title);
        if (v.IncludeLabels && !string.IsNullOrEmpty(v.LabelsToShowAsString))
            lines.Add(v.LabelsToShowAsString);
        if (v.IncludeNotes && !string.IsNullOrEmpty(v.Remark))
            lines.Add(v.Remark);
        return string.Join("\n", lines);
    }

    /// <summary>Joins the pieces, which share size, rate and codecs, into one file without re-encoding.</summary>
    private async Task<bool> Join(List<(DBVideoAction action, string file)> pieces, string outputPath, CancellationToken ct)
    {
        string list = Path.Combine(Path.GetDirectoryName(pieces[0].file)!, "list.txt");
        File.WriteAllLines(list, pieces.Select(p => $"file '{p.file.Replace("'", "'\\''")}'"));
        string? dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (dir is not null)
            Directory.CreateDirectory(dir);
        var (ok, err) = await ManagedProcess.RunAsync(FFmpeg, ["-hide_banner", "-loglevel", "error", "-y", "-nostdin", "-f", "concat", "-safe", "0", "-i", list,
            "-c", "copy", "-movflags", "+faststart", outputPath], Timeout.InfiniteTimeSpan, ct: ct);
        if (!ok && !ct.IsCancellationRequested)
            ErrorMessage = err.Trim();
        return ok && !ct.IsCancellationRequested;
    }

    /// <summary>Moves each piece to its folder, named by its place in the export and its action name.</summary>
    private bool Place(List<(DBVideoAction action, string file)> pieces, Func<DBVideoAction, string> folderOf)
    {
        try
        {
            for (int i = 0; i < pieces.Count; i++)
            {
                var (action, file) = pieces[i];
                string folder = folderOf(action);
                Directory.CreateDirectory(folder);
                string name = string.IsNullOrWhiteSpace(action.ActionName) ? "Action" : action.ActionName;
                File.Move(file, Path.Combine(folder, $"{i + 1:D3}_{SafeName(name)}.mp4"), true);
            }
            return true;
        }
        catch (Exception e)
        {
            ErrorMessage = e.Message;
            return false;
        }
    }

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat([':', '*', '?', '"', '<', '>', '|', '/', '\\']).ToHashSet();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return safe.Length == 0 ? "_" : safe;
    }

    public async Task<List<string>> GetVideoCaptureDevices() => (await ListDevices()).Where(d => !d.audio).Select(d => d.name).ToList();

    public async Task<List<string>> GetAudioCaptureDevices() => (await ListDevices()).Where(d => d.audio).Select(d => d.name).ToList();

    /// <summary>
    /// The capture devices ffmpeg finds: DirectShow on Windows, AVFoundation on macOS, and the
    /// video4linux2 devices on Linux (there the sound of a live capture is not taken from a device).
    /// </summary>
    private static async Task<List<(string name, bool audio)>> ListDevices()
    {
        var devices = new List<(string, bool)>();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            var (_, text) = await ManagedProcess.RunAsync(FFmpeg, ["-hide_banner", "-sources", "v4l2"], Timeout.InfiniteTimeSpan);
            foreach (Match m in Regex.Matches(text, @"^\s*\*?\s*(/dev/\S+)", RegexOptions.Multiline))
                devices.Add((m.Groups[1].Value, false));
            return devices;
        }
        bool mac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        var (_, report) = await ManagedProcess.RunAsync(FFmpeg, mac
            ? ["-hide_banner", "-f", "avfoundation", "-list_devices", "true", "-i", ""]
            : ["-hide_banner", "-list_devices", "true", "-f", "dshow", "-i", "dummy"], Timeout.InfiniteTimeSpan);
        bool audio = false;
        foreach (var line in report.Split('\n'))
        {
            if (line.Contains("audio devices", StringComparison.OrdinalIgnoreCase)) audio = true;
            else if (line.Contains("video devices", StringComparison.OrdinalIgnoreCase)) audio = false;
            if (mac && Regex.Match(line, @"\] \[(\d+)\] (.+)$") is { Success: true } mm)
                devices.Add((mm.Groups[2].Value.Trim(), audio));
            else if (!mac && Regex.Match(line, "\"([^\"]+)\" \\((video|audio)\\)") is { Success: true } dm)
                devices.Add((dm.Groups[1].Value, dm.Groups[2].Value == "audio"));
        }
        return devices;
    }

    /// <summary>The picture sizes and frame rates a capture device offers.</summary>
    public async Task<List<CaptureMode>> GetVideoCaptureDeviceInfo(string deviceName)
    {
        var modes = new List<CaptureMode>();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // video4linux2 lists the sizes of each pixel format; the rate is the one the device
            // reports when it is opened.
            var (_, formats) = await ManagedProcess.RunAsync(FFmpeg, ["-hide_banner", "-f", "v4l2", "-list_formats", "all", "-i", deviceName], Timeout.InfiniteTimeSpan);
            // Without an output ffmpeg only reports the opened input (and ends with an error).
            var (_, opened) = await ManagedProcess.RunAsync(FFmpeg, ["-hide_banner", "-f", "v4l2", "-i", deviceName], Timeout.InfiniteTimeSpan);
            double fps = Regex.Match(opened, @"([\d.]+) fps") is { Success: true } f ? double.Parse(f.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            foreach (Match m in Regex.Matches(formats, @"\b(\d{2,5})x(\d{2,5})\b"))
                modes.Add(new CaptureMode(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), fps));
        }
        else
        {
            bool mac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            var (_, text) = await ManagedProcess.RunAsync(FFmpeg, mac
                ? ["-hide_banner", "-f", "avfoundation", "-video_size", "1x1", "-i", ResolveMacDeviceId(deviceName, false)]
                : ["-hide_banner", "-f", "dshow", "-list_options", "true", "-i", "video=" + deviceName], Timeout.InfiniteTimeSpan);
            foreach (Match m in Regex.Matches(text, @"(\d{2,5})x(\d{2,5})\D+?([\d.]+)(?:\]| *fps)"))
                modes.Add(new CaptureMode(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)));
        }
        return CaptureMode.Normalize(modes);
    }

    /// <summary>The AVFoundation index of a device name (as a string); the name itself when it is not listed.</summary>
    public static string ResolveMacDeviceId(string deviceName, bool audio)
    {
        var devices = ListDevices().GetAwaiter().GetResult().Where(d => d.audio == audio).Select(d => d.name).ToList();
        int index = devices.IndexOf(deviceName);
        return index >= 0 ? index.ToString(CultureInfo.InvariantCulture) : deviceName;
    }

    public void Dispose()
    {
    }
}

/*
 * Tests VideoExportManager on a clip made by VideoPlayerTests.MakeClip, using ffprobe to count
 * frames and ffmpeg to decode raw pixels. Action spans are joined into one file or written one
 * file per action. An unreadable source fails with its path in ErrorMessage and leaves no output.
 * A drawing document is burned only into its own action's frames. Concurrent requests to turn one
 * image into a video share a single result.
 */
using System.Diagnostics;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.VideoManager;
using SkiaSharp;
using Xunit;

namespace AlraLia.Tests.Video;

public class VideoExportTests
{
    private static DBVideoAction Action(string clip, double start, double end, string name) =>
        new() { VideoFilepath = clip, StartTime = start, EndTime = end, ActionName = name };

    /// <summary>
    /// -count_frames decodes the whole stream, so nb_read_frames is the true frame count and not a
    /// header value.
    /// </summary>
    private static int Frames(string file)
    {
        using var p = Process.Start(new ProcessStartInfo("ffprobe", ["-v", "error", "-count_frames", "-select_streams", "v:0",
            "-show_entries", "stream=nb_read_frames", "-of", "csv=p=0", file]) { RedirectStandardOutput = true })!;
        return int.Parse(p.StandardOutput.ReadToEnd().Trim());
    }

    [Fact]
    public async Task Export_to_single_file_joins_the_action_spans()
    {
        string clip = VideoPlayerTests.MakeClip();
        string output = Path.Combine(Path.GetTempPath(), $"alralia-export-{Guid.NewGuid():N}.mp4");
        var progress = new List<double>();
        using var vem = new VideoExportManager();
        vem.ProgressChanged += (_, p) => progress.Add(p);

        // At 25 frames per second, spans of 0.4 s and 0.8 s give 1.2 s, that is 30 frames.
        Assert.True(await vem.ExportToSingleFile([Action(clip, 0.2, 0.6, "a"), Action(clip, 1.0, 1.8, "b")], 25, "2M", false, output, false, true));

        Assert.Equal(30, Frames(output));
        // Deconstructs the (ok, duration) pair and rounds the duration to one decimal, so encoder
        // padding does not break the comparison.
        Assert.Equal((true, 1.2), (await vem.GetVideoDuration(output)) is var (ok, d) ? (ok, Math.Round(d, 1)) : default);
        Assert.Equal(100, progress[^1]);
        File.Delete(output);
        File.Delete(clip);
    }

    [Fact]
    public async Task Export_to_single_folder_writes_a_file_per_action()
    {
        string clip = VideoPlayerTests.MakeClip();
        string folder = Path.Combine(Path.GetTempPath(), $"alralia-export-{Guid.NewGuid():N}");
        using var vem = new VideoExportManager();

        // The first span, 0–0.4 s at 25 frames per second, is 10 frames. The file names expect a
        // three-digit index, the colon turned into "_", and "Action" for the empty name.
        Assert.True(await vem.ExportToSingleFolder([Action(clip, 0, 0.4, "Goal: left"), Action(clip, 1, 1.2, "")], 25, "2M", folder, false, false));

        Assert.Equal(["001_Goal_ left.mp4", "002_Action.mp4"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.Equal(10, Frames(Path.Combine(folder, "001_Goal_ left.mp4")));
        Directory.Delete(folder, true);
        File.Delete(clip);
    }

    [Fact]
    public async Task Export_of_an_unreadable_video_fails_with_a_message()
    {
        string output = Path.Combine(Path.GetTempPath(), $"alralia-export-{Guid.NewGuid():N}.mp4");
        using var vem = new VideoExportManager();

        Assert.False(await vem.ExportToSingleFile([Action("/nonexistent/clip.mp4", 0, 1, "a")], 25, "2M", false, output, false, true));

        // The failure message must name the unreadable source path.
        Assert.Contains("/nonexistent/clip.mp4", vem.ErrorMessage);
        Assert.False(File.Exists(output));
    }

    // Every frame of a file as 160x120 rgb24.
    internal static byte[] Rgb(string file)
    {
        // Every frame is decoded to rgb24 and written to stdout, and all of it is read back into
        // one array.
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", ["-v", "error", "-i", file, "-f", "rawvideo", "-pix_fmt", "rgb24", "-"])
            { RedirectStandardOutput = true })!;
        using var m = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(m);
        return m.ToArray();
    }

    [Fact]
    public async Task Export_with_drawings_draws_the_action_document_over_its_frames_only()
    {
        string clip = VideoPlayerTests.MakeClip();
        string output = Path.Combine(Path.GetTempPath(), $"alralia-export-{Guid.NewGuid():N}.mp4");
        var drawn = Action(clip, 1.0, 1.8, "b");
        // A horizontal line across the picture at half its height, from 0.1 to 0.9 of its width.
        drawn.DrawingDocument = SymbolJson.SerializeDocument([new LineSymbol { Start = new(0.1f, 0.5f), End = new(0.9f, 0.5f) }], new PauseTimeline());
        using var vem = new VideoExportManager();

        // Same arguments as the plain join except the one after the output path, which turns
        // drawings on. ErrorMessage becomes the assertion message if the export fails.
        Assert.True(await vem.ExportToSingleFile([Action(clip, 0.2, 0.6, "a"), drawn], 25, "2M", false, output, true, true), vem.ErrorMessage);

        Assert.Equal(1.2, (await vem.GetVideoDuration(output)).Item2, 2);
        byte[] source = Rgb(clip), export = Rgb(output);
        // Reads the red byte of pixel (x, y) in a given frame. The index is (frame × 19200 + y ×
        // 160 + x) × 3, because each 160×120 frame has 19200 pixels of 3 bytes.
        int Grey(byte[] rgb, int frame, int x, int y) => rgb[(frame * 120 * 160 + y * 160 + x) * 3];
        int Diff(int x, int y) => Math.Abs(Grey(export, 29, x, y) - Grey(source, 44, x, y));
        // Output frame 29 is source frame 44 (1.0 s + 19 frames): the line across the middle changes it, the top
        // stays within the encoder's noise, under the 4 grey levels between neighbouring frames; action a is undrawn.
        Assert.InRange(Diff(30, 60), 30, 255);
        Assert.InRange(Diff(80, 10), 0, 2);
        // Output frame 5 lies in action a, which starts at 0.2 s: 0.2 × 25 = 5, plus 5 frames, so
        // it is source frame 10.
        Assert.InRange(Math.Abs(Grey(export, 5, 30, 60) - Grey(source, 10, 30, 60)), 0, 2);
        File.Delete(output);
        File.Delete(clip);
    }

    [Fact]
    public async Task Callers_of_one_image_at_once_get_one_video()
    {
        string png = TestSetup.Picture(64, 48, SKColors.Green);

        // Both calls run concurrently on the same image, so the test covers two callers asking at
        // once.
        var videos = await Task.WhenAll(VideoExportManager.CreateVideoFromImage(png, null!), VideoExportManager.CreateVideoFromImage(png, null!));

        Assert.Equal(videos[0], videos[1]);
        // The single shared video has 100 frames.
        Assert.Equal(100, Frames(videos[0]!));
    }
}

using System.Diagnostics;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.VideoManager;
using Xunit;

namespace AlraLia.Tests.Video;

public class VideoExportTests
{
    private static DBVideoAction Action(string clip, double start, double end, string name) =>
        new() { VideoFilepath = clip, StartTime = start, EndTime = end, ActionName = name };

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

        Assert.True(await vem.ExportToSingleFile([Action(clip, 0.2, 0.6, "a"), Action(clip, 1.0, 1.8, "b")], 25, "2M", false, output, false, true));

        Assert.Equal(30, Frames(output));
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

        Assert.Contains("/nonexistent/clip.mp4", vem.ErrorMessage);
        Assert.False(File.Exists(output));
    }
}

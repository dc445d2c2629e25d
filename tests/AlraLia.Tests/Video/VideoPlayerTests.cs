/*
 * Exercises two video players against short clips that ffmpeg generates. MakeClip builds a clip
 * whose grey level encodes its frame number, so each test can check which frame a player delivered
 * from a single pixel. One test seeks, pauses and then plays at double speed on a pool thread
 * while the test thread collects bitmaps. Other tests cover a source that fails to open, playback
 * of a span that then holds its last frame, and recording a live RTMP source served by a second
 * ffmpeg process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Nornevia;
using Nornevia.Controls;
using Once.VideoAnalyser.Infrastructure.Enums;
using Xunit;

namespace AlraLia.Tests.Video;

public class VideoPlayerTests
{
    /// <summary>A 2 s, 25 fps, 160x120 clip whose grey level is 4 * frame number.</summary>
    internal static string MakeClip()
    {
        // A fresh GUID in each name keeps clips from concurrent tests apart.
        string path = Path.Combine(Path.GetTempPath(), $"alralia-clip-{Guid.NewGuid():N}.mp4");
        // The geq filter sets every plane of frame N to 4*N, so 1.0 s, which is frame 25, reads as
        // grey 100. With qp 0 the only drift left is colour conversion, which the ±3 ranges
        // absorb.
        using var p = Process.Start("ffmpeg", ["-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi", "-i",
            "testsrc=size=160x120:rate=25:duration=2,geq=r=4*N:g=4*N:b=4*N", "-c:v", "libx264", "-qp", "0", "-pix_fmt", "yuv420p", path])!;
        p.WaitForExit();
        // A nonzero exit fails the test before any player touches an incomplete file.
        Assert.Equal(0, p.ExitCode);
        return path;
    }

    [Fact]
    public async Task Player_control_shows_the_seeked_frame_then_plays_at_double_speed_to_the_end_time()
    {
        string clip = MakeClip();
        var player = new VideoPlayer();
        Assert.True(await player.Open(clip, null, null, (60, 100), null, VideoPlayer.ResolvePathIfLink));
        Assert.Equal(2.0, player.SourceDuration, 2);
        Assert.Equal(25, player.SourceFps);
        Assert.Equal((120, 160), player.SourceResolution);
        // Sizes are compared as (height, width). The output is half the source on each side, and
        // the bitmaps below measure 80 wide by 60 high.
        Assert.Equal((60, 80), player.OutputResolution);

        var control = new VideoPlayerControl();
        control.Attach(player);
        var frames = new BlockingCollection<(int grey, double time, int w, int h)>();
        // Pixel (40, 30) is the centre of the 80x60 bitmap. The BlockingCollection lets this
        // thread wait for frames raised on the loop's thread.
        control.OnBitmapReady = (bmp, t) => frames.Add((bmp.GetPixel(40, 30).Red, t, bmp.Width, bmp.Height));

        var loop = Task.Run(() => player.StartLoop(new VideoPlayerMessage_Seek { Time = 1.0 }));
        // Waits up to 10 s for the seeked frame. The loop then stays paused until the messages
        // below arrive.
        Assert.True(frames.TryTake(out var first, 10000));
        Assert.Equal((80, 60), (first.w, first.h));
        Assert.Equal(1.0, first.time, 3);
        Assert.Equal(1.0, control.Time, 3);
        Assert.InRange(first.grey, 97, 103);
        Assert.True(player.LoopPause);

        var clock = Stopwatch.StartNew();
        // All three messages are queued in one call.
        player.QueueMessages(new VideoPlayerMessage_SetEndTime { Time = 1.8 }, new VideoPlayerMessage_SetSpeed { Speed = 2 }, new VideoPlayerMessage_Play());
        var (started, reason) = await loop;
        clock.Stop();

        Assert.True(started);
        Assert.Equal("end", reason);
        Assert.False(player.ExitSignal);
        var played = frames.ToArray();
        // The seeked frame was already taken, so the remaining frames run from 1.04 s to 1.80 s in
        // 0.04 s steps, which gives 20 frames.
        Assert.Equal(20, played.Length);
        foreach (var (grey, time, _, _) in played)
            Assert.InRange(grey, 4 * time * 25 - 3, 4 * time * 25 + 3);
        // 20 frames of 0.04 s at double speed: about 0.4 s.
        Assert.InRange(clock.Elapsed.TotalSeconds, 0.3, 1.5);
        player.Close();
        File.Delete(clip);
    }

    [Fact]
    public async Task Player_with_slider_reports_a_source_that_does_not_open()
    {
        var log = new List<string>();
        // The path does not exist, so both results must be null and the log must hold the failure
        // text.
        var (control, player) = await VideoPlayerControl.ConstructVideoPlayerControlWithSlider(
            Path.Combine(Path.GetTempPath(), "alralia-no-such-clip.mp4"), log.Add, () => { });
        Assert.Null(control);
        Assert.Null(player);
        Assert.Contains("Failed to open video", log);
    }

    [Fact]
    public async Task Analysis_player_plays_a_clip_span_then_holds_its_last_frame()
    {
        string clip = MakeClip();
        var player = new Once.VideoAnalyser.UI.VideoPlayer.VideoPlayer();
        var times = new ConcurrentQueue<double>();
        player.OnPixelsRefreshed += (_, frame) => times.Enqueue(frame.Item2);
        await player.OpenVideo(clip);
        Assert.Equal(2.0, player.GetVideoDuration(), 2);
        Assert.Equal((160, 120), player.GetOriginalWidthHeight());

        var ended = new TaskCompletionSource();
        player.Play(0.4, 0.8, onVideoPlayerEnded: () => ended.TrySetResult());
        // WaitAsync throws if the end callback has not fired within 10 s.
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(VideoPlayerState.ENDED, player.GetCurrentState());
        // Frames 10 to 20 are 0.40 s to 0.80 s inclusive. Rounding to three places removes
        // floating-point noise from the times.
        Assert.Equal(Enumerable.Range(10, 11).Select(n => n / 25.0), times.Select(t => Math.Round(t, 3)));
        Assert.True(player.HoldLastFrame());
        // Polls for up to 2 s, 100 steps of 20 ms, until the loop is active again in the ENDED
        // state.
        for (int i = 0; i < 100 && (player.GetCurrentState() != VideoPlayerState.ENDED || !player.IsLoopActive); i++)
            await Task.Delay(20);
        Assert.True(player.IsLoopActive);
        Assert.Equal(0.8, player.LastFrameTime, 3);
        player.CloseVideo();
        File.Delete(clip);
    }

    [Fact]
    public async Task Live_source_is_recorded_while_it_plays()
    {
        // Port 0 lets the OS choose a free port. The listener is then stopped so that ffmpeg can
        // bind to that port.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        string url = $"rtmp://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/live/test";
        probe.Stop();
        // -listen 1 makes ffmpeg serve RTMP itself, and -re paces the test pattern at real time.
        using var source = Process.Start("ffmpeg", ["-hide_banner", "-loglevel", "error", "-re", "-f", "lavfi", "-i", "testsrc=size=256x144:rate=30",
            "-c:v", "flv", "-f", "flv", "-listen", "1", url])!;
        await Task.Delay(1000);
        string recording = Path.Combine(Path.GetTempPath(), $"alralia-live-{Guid.NewGuid():N}.mkv");
        var player = new Once.VideoAnalyser.UI.VideoPlayer.VideoPlayer();

        await player.OpenVideo(url);
        Assert.True(player.IsLive());
        Assert.True(player.AttachMediaEncoder(recording, "flv", "3000k"));
        player.Play(null, null, 0, null, null);
        await Task.Delay(2000);
        player.CloseVideo();

        double seconds = 0;
        // Each iteration waits 200 ms after reading, allowing up to 10 s for the recording to
        // reach 1 s.
        for (int i = 0; i < 50 && seconds < 1; i++, await Task.Delay(200))
            seconds = FrameReader.GetDuration(recording);
        // Killed before the assertion so that a failure does not leave ffmpeg running.
        source.Kill();
        Assert.InRange(seconds, 1, 10);
        File.Delete(recording);
    }
}

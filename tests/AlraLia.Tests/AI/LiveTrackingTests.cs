using System.Diagnostics;
using Once.VideoAnalyser.UI.DrawingSymbols.Migration;
using SkiaSharp;
using Xunit;

namespace AlraLia.Tests.AI;

public class LiveTrackingTests
{
    [Fact]
    public async Task TrackingASquareKeysItsPathOverTheInterval()
    {
        // A 24 px white square crossing a noisy 320x240 picture at 30 px/s right and 10 px/s down.
        var video = Path.Combine(Path.GetTempPath(), $"track-{Guid.NewGuid():N}.mp4");
        using (var ffmpeg = Process.Start("ffmpeg", ["-loglevel", "error", "-y",
                   "-f", "lavfi", "-i", "color=c=0x303030:s=320x240:d=5:r=25",
                   "-f", "lavfi", "-i", "color=c=white:s=24x24:d=5:r=25",
                   "-filter_complex", "[0][1]overlay=x='40+t*30':y='60+t*10',noise=alls=10:allf=t,format=yuv420p", video]))
            await ffmpeg.WaitForExitAsync(TestContext.Current.CancellationToken);
        try
        {
            var region = SKRect.Create(66 / 320f, 66 / 240f, 32 / 320f, 32 / 240f); // the square at 1 s, 4 px around
            var keys = await new LiveTrackSource(video, new SKPoint(320, 240)).Track(region, 1, 3, CancellationToken.None);

            Assert.NotNull(keys);
            Assert.Equal(1, keys[0].Time, 2);
            Assert.Equal(3, keys[^1].Time, 2);
            // the middle of the box follows the square's centre (52 + 30 t, 72 + 10 t)
            Assert.Equal((52 + 90) / 320f, keys[^1].Position.X, 0.01f);
            Assert.Equal((72 + 30) / 240f, keys[^1].Position.Y, 0.01f);
        }
        finally
        {
            File.Delete(video);
        }
    }
}

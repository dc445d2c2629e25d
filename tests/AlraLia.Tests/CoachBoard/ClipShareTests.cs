/*
 * Checks that sharing a clip through a client aimed at a port with no server returns false, sets
 * Error to "unavailable", leaves Url empty and never calls the link callback.
 */
using Nornevia.CloudStorage;
using Once.CoachBoard.Cloud;
using Xunit;

namespace AlraLia.Tests.CoachBoard;

public class ClipShareTests
{
    [Fact]
    public async Task Share_WithoutServer_FailsWithReasonAndNoLink()
    {
        var share = new ClipShare(new CloudStorageClient("https://127.0.0.1:9", "", () => "", () => Task.FromResult(false)));
        bool linkReady = false;
        Assert.False(await share.Share("/tmp/clip.mp4", () => linkReady = true, CancellationToken.None));
        Assert.Equal(("unavailable", "", false), (share.Error, share.Url, linkReady));
    }
}

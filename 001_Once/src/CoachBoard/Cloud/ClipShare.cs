using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nornevia.CloudStorage;
using Once.VideoAnalyser.Infrastructure.Logging;

namespace Once.CoachBoard.Cloud;

// share a local video file as a cloud link.
public class ClipShare(CloudStorageClient cloud)
{
    private CloudStorageClient client = cloud;
    public Action<double>? OnProgress;

    // last result, exposed for the caller.
    public string Url { get; private set; } = "";
    public string Error { get; private set; } = "";
    public string Message { get; private set; } = "";

    public Task<bool> Connect(CancellationToken ct) => Try(() => client.Connect(ct), "ClipShare.ConnectError");

    // create the asset, raise the link as soon as it's ready so the user can
    // send while the upload is still going, then finish the upload.
    public async Task<bool> Share(string path, Action onLinkReady, CancellationToken ct)
    {
        // outside the lambda so cleanup can tell whether Create returned an asset.
        CloudAsset asset = null;
        bool ok = await Try(async () =>
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // at most the first 200 characters: a 250-character name is cut to 200.
            asset = await client.Create("clip", name[..Math.Min(name.Length, 200)], path, true, ct);
            Url = asset.ShareUrl;
            onLinkReady();
            await client.Upload(asset, path, OnProgress, ct);
        }, "ClipShare.ShareError");
        // CancellationToken.None lets a cancelled share still remove the partial asset; delete
        // errors are swallowed so false still returns.
        if (!ok && asset is not null) try { await client.Delete(asset.Id, CancellationToken.None); } catch { }
        return ok;
    }

    private async Task<bool> Try(Func<Task> action, string logEvent)
    {
        try { await action(); return true; }
        catch (Exception ex)
        {
            var c = ex as CloudException;
            Message = c?.Message ?? "";
            // 413 becomes "too_large", else a non-empty reason, else the exception message.
            Error = c?.Status == 413 ? "too_large" : c?.Reason is { Length: > 0 } reason ? reason : ex.Message;
            logger.LogException(ex, ex.Message);
            // silent reports carry no usable text; the event and status do.
            logger.LogToRemote(logEvent, $"{c?.Status} {Error}");
            return false;
        }
    }

    private readonly ILogger<ClipShare> logger = new DefaultLogger<ClipShare>();
}

// Stand-in for Nornevia.CloudStorage, the client of the maker's clip-sharing cloud. That server
// cannot be had, so every request fails with a CloudException and callers take their error path.
namespace Nornevia.CloudStorage;

public class CloudException(string message, int status, string reason) : Exception(message)
{
    public int Status { get; } = status;
    public string Reason { get; } = reason;
}

public class CloudAsset
{
    public string Id { get; init; } = "";
    public string ShareUrl { get; init; } = "";
}

public class CloudLimits
{
    public long MaxFileBytes { get; init; }
    public long UsedBytes { get; init; }
    public long MonthlyUploadBytes { get; init; }
    public int AssetsToday { get; init; }
    public int AssetsPerDay { get; init; }
    public int RetentionDays { get; init; }
}

public class CloudStorageClient(string remoteAddress, string apiKey, Func<string> licenceProvider, Func<Task<bool>> loadLicence)
{
    public int Attempts { get; set; } = 1;

    private Task<T> Unavailable<T>() =>
        Task.FromException<T>(new CloudException($"The cloud storage at {remoteAddress} is not available.", 503, "unavailable"));

    public Task Connect(CancellationToken ct) => Unavailable<bool>();
    public Task<CloudAsset> Create(string kind, string name, string path, bool share, CancellationToken ct) => Unavailable<CloudAsset>();
    public Task Upload(CloudAsset asset, string path, Action<double>? progress, CancellationToken ct) => Unavailable<bool>();
    public Task Delete(string id, CancellationToken ct) => Unavailable<bool>();
    public Task<CloudLimits> Limits(string kind) => Unavailable<CloudLimits>();
}

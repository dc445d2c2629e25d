// Stand-in for the clip-sharing client of the maker's cloud server (Nornevia.CloudStorage).
// That server cannot be reached from here, so every call fails with a CloudException and the
// callers take their own error path.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Nornevia.CloudStorage;

public class CloudStorageClient(string remoteAddress, string apiKey, Func<string> licenceProvider, Func<Task<bool>> loadLicence)
{
    /// <summary>How often a request is tried.</summary>
    public int Attempts { get; set; } = 1;

    private Task<T> Unavailable<T>() =>
        Task.FromException<T>(new CloudException(503, "unavailable", $"The cloud server {remoteAddress} cannot be reached."));

    public Task Connect(CancellationToken ct) => Unavailable<bool>();

    public Task<CloudLimits> Limits(string kind) => Unavailable<CloudLimits>();

    public Task<CloudAsset> Create(string kind, string name, string path, bool share, CancellationToken ct) => Unavailable<CloudAsset>();

    public Task Upload(CloudAsset asset, string path, Action<double>? onProgress, CancellationToken ct) => Unavailable<bool>();

    public Task Delete(string id, CancellationToken ct) => Unavailable<bool>();
}

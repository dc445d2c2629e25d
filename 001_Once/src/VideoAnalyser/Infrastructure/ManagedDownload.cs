using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.Infrastructure;

/// <summary>Downloads of the managed yt-dlp stack (manifests and bundles).</summary>
public static class ManagedDownload
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <returns>the body, or null when it cannot be fetched</returns>
    public static async Task<string?> GetStringAsync(string url)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            return await Http.GetStringAsync(url, cts.Token);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Downloads to <paramref name="path"/>, reporting (bytes read, total bytes when known).</summary>
    public static async Task DownloadFileAsync(string url, string path, Action<long, long?>? progress = null, CancellationToken ct = default)
    {
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;
            progress?.Invoke(read, total);
        }
    }

    /// <returns>the lower-case hex SHA-256 of the file, or null when it cannot be read</returns>
    public static async Task<string?> ComputeSha256Async(string path)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
        }
        catch (IOException)
        {
            return null;
        }
    }
}

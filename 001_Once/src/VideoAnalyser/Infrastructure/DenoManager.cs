using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Once.VideoAnalyser.Infrastructure.Resources;

namespace Once.VideoAnalyser.Infrastructure;

/// <summary>
/// The Deno runtime of the managed yt-dlp stack (yt-dlp runs its JavaScript challenge solver on it),
/// installed from Deno's release downloads into the data folder.
/// </summary>
public static class DenoManager
{
    /// <summary>
    /// Deno is installed under the data folder, so removing RootDir removes the whole install.
    /// </summary>
    public static string RootDir => Path.Combine(ResourceManager.GetDataDirectory(), "deno");
    public static string BinDir => Path.Combine(RootDir, "bin");
    public static string ExePath => Path.Combine(BinDir, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "deno.exe" : "deno");
    /// <summary>
    /// Only checks that the file exists. Use GetVersionAsync to confirm it actually runs.
    /// </summary>
    public static bool IsInstalledFast => File.Exists(ExePath);

    private static readonly TimeSpan VersionTimeout = TimeSpan.FromSeconds(30);

    /// <returns>the version line of the installed Deno, or null</returns>
    public static async Task<string?> GetVersionAsync() =>
        IsInstalledFast ? await ManagedProcess.ReadFirstLineAsync(ExePath, ["--version"], VersionTimeout) : null;

    private static string? ReleaseAsset()
    {
        // Every architecture other than Arm64 gets the x86_64 build.
        string arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64" : "x86_64";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return $"deno-{arch}-pc-windows-msvc.zip";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return $"deno-{arch}-apple-darwin.zip";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return $"deno-{arch}-unknown-linux-gnu.zip";
        // Other platforms have no asset. EnsureInstalledAsync reports this and returns false.
        return null;
    }

    /// <returns>true when Deno is installed and runs</returns>
    public static async Task<bool> EnsureInstalledAsync(Action<string>? onOutput = null, CancellationToken ct = default)
    {
        // A binary that exists but fails "--version" is downloaded and extracted over again.
        if (IsInstalledFast && await GetVersionAsync() is not null)
            return true;
        if (ReleaseAsset() is not { } asset)
        {
            onOutput?.Invoke("Deno: no release for this platform");
            return false;
        }
        // The zip goes to the temp folder under its asset name. The finally block deletes it on
        // success, failure or cancel.
        string zip = Path.Combine(Path.GetTempPath(), asset);
        try
        {
            onOutput?.Invoke("Downloading " + asset);
            // Progress uses whole MiB by integer division, so 5,500,000 bytes shows as 5. "?" is
            // shown when the total size is unknown.
            await ManagedDownload.DownloadFileAsync("https://github.com/denoland/deno/releases/latest/download/" + asset, zip,
                (read, total) => onOutput?.Invoke($"Deno download: {read / 1024 / 1024} / {(total.HasValue ? (total.Value / 1024 / 1024).ToString() : "?")} MB"), ct);
            Directory.CreateDirectory(BinDir);
            // Overwrite is on so files from an earlier broken install are replaced.
            ZipFile.ExtractToDirectory(zip, BinDir, true);
            // Sets the execute bits for user, group and other, whatever the archive recorded, so
            // the version check below can launch it.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(ExePath, File.GetUnixFileMode(ExePath) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            var version = await GetVersionAsync();
            onOutput?.Invoke(version is null ? "Deno does not run" : "Installed " + version);
            return version is not null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            onOutput?.Invoke("Deno install failed: " + e.Message);
            return false;
        }
        finally
        {
            // A failed delete is ignored so it cannot replace the install result or exception.
            try { File.Delete(zip); } catch { }
        }
    }

    /// <summary>
    /// Runs synchronously. Errors go to onOutput and are never thrown.
    /// </summary>
    public static Task RemoveInstalledAsync(Action<string>? onOutput = null)
    {
        try
        {
            if (Directory.Exists(RootDir))
            {
                Directory.Delete(RootDir, true);
                onOutput?.Invoke("Removed " + RootDir);
            }
        }
        catch (Exception e)
        {
            onOutput?.Invoke("Deno could not be removed: " + e.Message);
        }
        return Task.CompletedTask;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Once.VideoAnalyser.Infrastructure.Resources;

namespace Once.VideoAnalyser.Infrastructure;

/// <summary>
/// Locates, downloads and installs the OncePy interpreter bundle, and runs
/// processes on its venv.
///
/// OncePy is a pre-built standalone CPython shipped per platform on a CDN,
/// where a small manifest names the current build. The manager resolves that
/// manifest, downloads the bundle, verifies it against the manifest's sha256
/// when one is given, extracts it into a staging folder and verifies the
/// interpreter before swapping it in.
/// </summary>
public static class OncePyManager
{
    /// <summary>
    /// The Python release the published bundles are built from. The build
    /// normally takes the real version from the CDN's <c>latest.json</c>;
    /// this is what it assumes when that file can't be read.
    /// </summary>
    public const string FallbackVersion = "3.14.7";

    private const string CdnBase = "https://cdn.pybundles.example/oncepy";

    public static bool IsPlatformSupported =>
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ||
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    private static string OsSegment =>
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "mac"
        : RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win"
        : "linux";

    /// <summary>The manifest the build resolves the current version from.</summary>
    public static string ManifestUrl => $"{CdnBase}/{OsSegment}/latest.json";

    /// <summary>
    /// Fallback bundle URL: the bundle for the build's own Python version, for
    /// when the manifest can't be read.
    /// </summary>
    public static string? BundleUrl =>
        IsPlatformSupported ? $"{CdnBase}/{OsSegment}/{FallbackVersion}/bundle.zip" : null;

    /// <summary>The oncepy bundle root inside the data directory.</summary>
    public static string RootDir => Path.Combine(ResourceManager.GetDataDirectory(), "oncepy");

    public static string PythonExePath => InterpreterPathIn(RootDir);

    private static string BinDirName =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "" : "bin";

    public static string VenvDir => Path.Combine(RootDir, "venv");

    public static string VenvBinDir => Path.Combine(VenvDir, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Scripts" : "bin");

    public static string VenvPythonPath => Path.Combine(VenvBinDir, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "python.exe" : "python");

    public static string YtDlpScriptPath => Path.Combine(VenvBinDir, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "yt-dlp.exe" : "yt-dlp");

    public static bool IsPythonInstalledFast => File.Exists(PythonExePath);

    public static bool IsVenvInstalledFast => File.Exists(VenvPythonPath);
    private static readonly TimeSpan VersionTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan VenvTimeout = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan PipTimeout = TimeSpan.FromMinutes(10);

    // The tree-mutating paths (install/verify, venv, pip and uninstall)
    // serialize against each other.
    private static readonly SemaphoreSlim TreeGate = new(1, 1);

    public static async Task<string?> GetVersionAsync()
    {
        if (!IsPythonInstalledFast) return null;

        var line = await ManagedProcess.ReadFirstLineAsync(PythonExePath, ["--version"], VersionTimeout);
        if (line is null) return null;

        const string PythonPrefix = "Python ";
        return line.StartsWith(PythonPrefix, StringComparison.OrdinalIgnoreCase)
            ? line[PythonPrefix.Length..].Trim()
            : line.Trim();
    }

    /// <summary>
    /// Resolve what to install. Asks the CDN's <c>latest.json</c>;
    /// one that can't be read degrades to <see cref="FallbackVersion"/>.
    /// </summary>
    private static async Task<OncePyTarget> ResolveTargetAsync(Action<string>? onOutput)
    {
        var json = await ManagedDownload.GetStringAsync(ManifestUrl);
        if (json is not null)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A missing or non-string-convertible version yields "", which fails
                // Version.TryParse and takes the fallback path. A "version" property that isn't a
                // string makes GetString throw InvalidOperationException, which the JsonException
                // handler doesn't catch.
                var version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
                if (Version.TryParse(version, out _))
                {
                    string? sha = root.TryGetProperty("sha256", out var s) ? s.GetString() : null;
                    string? url = root.TryGetProperty("url", out var u) ? u.GetString() : null;
                    // A manifest without a url gets the conventional per-version path on the same
                    // CDN.
                    url = string.IsNullOrWhiteSpace(url) ? $"{CdnBase}/{OsSegment}/{version}/bundle.zip" : url;
                    return new OncePyTarget(version, url, string.IsNullOrWhiteSpace(sha) ? null : sha);
                }

                onOutput?.Invoke($"OncePy manifest has an invalid version '{version}' - using fallback {FallbackVersion}");
            }
            catch (JsonException ex)
            {
                onOutput?.Invoke($"OncePy manifest unreadable ({ex.Message}) - using fallback {FallbackVersion}");
            }
        }
        else
        {
            onOutput?.Invoke($"OncePy manifest unavailable ({ManifestUrl}) - using fallback {FallbackVersion}");
        }

        // Fallback installs carry no sha256, so the integrity check is skipped for them.
        return new OncePyTarget(FallbackVersion, BundleUrl
            ?? throw new PlatformNotSupportedException("no OncePy bundle for this platform"), null);
    }

    /// <summary>
    /// Make sure the OncePy python exists at the version the installed build
    /// wants, downloading + extracting the bundle when it doesn't. A present
    /// bundle the marker records at that version is a no-op; an older build
    /// self-heals to the new version.
    /// </summary>
    public static async Task EnsurePythonInstalledAsync(Action<string>? onOutput = null, CancellationToken ct = default)
    {
        if (!IsPlatformSupported)
            throw new PlatformNotSupportedException("OncePy is not available on this platform yet");

        await TreeGate.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();

            var target = await ResolveTargetAsync(onOutput);

            // Warm path: nothing is written.
            if (IsPythonInstalledFast && ReadInstalledMarker() == target.Version)
            {
                onOutput?.Invoke("OncePy " + target.Version + " already installed");
                return;
            }
            if (IsPythonInstalledFast)
            {
                var current = await GetVersionAsync();
                // A probe result equal to the target only counts when the bundle is already
                // present, so no download is needed.
                if (current == target.Version)
                {
                    // An older build left this bundle behind without a marker;
                    // record the proof so later runs are warm again.
                    WriteInstalledMarker(current!);
                    onOutput?.Invoke("OncePy " + current + " already installed");
                    return;
                }

                // current == null means the probe FAILED - the bundle exists
                // but won't execute (AV quarantine, wiped exec bit). Reinstalling
                // fixes quarantine-by-download but not the exec bit, so say what
                // to do instead of looping.
                if (current is null)
                    throw new InvalidOperationException(
                        $"OncePy is installed at {RootDir} but could not be executed (version probe failed). " +
                        "Check antivirus exclusions, then use Settings -> yt-dlp: Remove, followed by Install.");
                onOutput?.Invoke($"OncePy version mismatch (found '{current}', want {target.Version}) - reinstalling");
            }

            var dataDir = ResourceManager.GetDataDirectory();
            var zipPath = Path.Combine(dataDir, "oncepy-bundle.zip");
            var stageDir = Path.Combine(dataDir, "oncepy-stage");

            try
            {
                onOutput?.Invoke($"Downloading OncePy {target.Version} ({target.Url})");
                await ManagedDownload.DownloadFileAsync(target.Url, zipPath, (read, total) =>
                {
                    // Integer division reports whole megabytes, e.g. 15,728,640 bytes shows as 15.
                    string total_mb = total.HasValue ? (total.Value / 1024 / 1024).ToString() : "?";
                    onOutput?.Invoke($"OncePy download: {read / 1024 / 1024} / {total_mb} MB");
                }, ct);
                onOutput?.Invoke("OncePy download complete");
                ct.ThrowIfCancellationRequested();

                // Verify BEFORE extract, so a bad download never reaches the tree
                if (target.Sha256 is not null)
                {
                    var actual = await ManagedDownload.ComputeSha256Async(zipPath);
                    // Comparison is case-sensitive ordinal string equality, so the manifest's hash
                    // must use the same hex casing that ComputeSha256Async returns.
                    if (actual != target.Sha256)
                        throw new InvalidDataException(
                            $"OncePy bundle failed integrity check (sha256 mismatch; expected {target.Sha256}, got {actual ?? "unreadable file"})");
                    onOutput?.Invoke("OncePy bundle integrity verified (sha256)");
                }

                await Task.Run(() =>
                {
                    // A stage folder left by an interrupted run is cleared so extraction starts
                    // from an empty folder. A delete failure is ignored here; CreateDirectory and
                    // the extraction overwrite still proceed.
                    try { if (Directory.Exists(stageDir)) Directory.Delete(stageDir, true); } catch { /* */ }
                    Directory.CreateDirectory(stageDir);
                }, CancellationToken.None);
                ct.ThrowIfCancellationRequested();

                onOutput?.Invoke("Extracting OncePy");
                // CancellationToken.None lets extraction run to completion once started.
                // Cancellation is honoured only between steps, so the stage folder is never
                // abandoned mid-write without the finally block cleaning it.
                await Task.Run(() => ExtractBundleZip(zipPath, stageDir), CancellationToken.None);
                ct.ThrowIfCancellationRequested();

                var stagedRoot = Path.Combine(stageDir, "oncepy");
                if (!Directory.Exists(stagedRoot))
                    throw new InvalidDataException("OncePy bundle has an unexpected layout (no oncepy/ root)");

                var stagedPython = InterpreterPathIn(stagedRoot);
                var versionLine = await ManagedProcess.ReadFirstLineAsync(stagedPython, ["--version"], TimeSpan.FromSeconds(30));
                // Parsed the same way as GetVersionAsync, but against the staged interpreter, so a
                // tree that doesn't run or reports another version is rejected before it replaces
                // the working one.
                var staged = versionLine is null ? null : versionLine.StartsWith("Python ", StringComparison.OrdinalIgnoreCase)
                    ? versionLine["Python ".Length..].Trim()
                    : versionLine.Trim();
                // The comparison is exact string equality with the manifest version, so a manifest
                // "3.14" against an interpreter reporting "3.14.0" fails verification.
                if (staged != target.Version)
                    throw new InvalidDataException($"staged OncePy failed verification (got '{staged ?? "no version"}', expected {target.Version})");
                ct.ThrowIfCancellationRequested();

                await Task.Run(() => SwapIn(stagedRoot), CancellationToken.None);
                ct.ThrowIfCancellationRequested();

                // The marker is written only after the swap of a verified tree, so its presence
                // means a complete install of that version.
                WriteInstalledMarker(target.Version);
                onOutput?.Invoke("OncePy " + target.Version + " installed at " + RootDir);
            }
            finally
            {
                // Staging and zip are always removed, on success, failure or cancellation; on
                // success the staged root has already been moved out.
                await Task.Run(() =>
                {
                    try { if (Directory.Exists(stageDir)) Directory.Delete(stageDir, true); } catch { /* */ }
                    try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { /* */ }
                }, CancellationToken.None);
            }
        }
        finally
        {
            TreeGate.Release();
        }
    }

    /// <summary>
    /// Swap the staged tree over <see cref="RootDir"/>. Both live beside each
    /// other (oncepy/ and dataDir/oncepy-stage), so the two renames stay on one
    /// filesystem. The current tree is parked as .old until the new one is in
    /// place and rolled back if the second rename fails; .old is deleted
    /// after the swap.
    /// </summary>
    private static void SwapIn(string stagedRoot)
    {
        // The parking dir is a sibling of RootDir, so the rename stays on one filesystem. Any
        // stale .old from an earlier failed cleanup is cleared first; if that delete fails, the
        // Move below throws and the current tree stays in place.
        var previous = RootDir + ".old";
        try { if (Directory.Exists(previous)) Directory.Delete(previous, true); } catch { /* */ }

        var hadRoot = Directory.Exists(RootDir);
        if (hadRoot)
            Directory.Move(RootDir, previous);
        try
        {
            Directory.Move(stagedRoot, RootDir);
        }
        catch
        {
            // Rollback runs only when the first move happened and nothing has taken RootDir's
            // place, so a partially moved new tree is never overwritten.
            if (hadRoot && !Directory.Exists(RootDir))
                Directory.Move(previous, RootDir);
            throw;
        }

        // Delete failures are swallowed because the new tree is already live. The leftover .old is
        // cleared by the next swap or by RemoveInstalledAsync.
        try { if (hadRoot) Directory.Delete(previous, true); } catch { /* leave the .old behind */ }
    }

    /// <summary>
    /// Create the OncePy venv if it doesn't already exist. Safe to call
    /// repeatedly; a no-op once the venv python is in place.
    /// </summary>
    public static async Task<bool> EnsureVenvAsync(Action<string>? onOutput = null, CancellationToken ct = default)
    {
        // This first check runs outside the gate as a fast path. The check is repeated under the
        // gate because another caller may have created the venv in between.
        if (IsVenvInstalledFast) return true;
        if (!IsPythonInstalledFast)
        {
            onOutput?.Invoke("cannot create venv: OncePy python is not installed");
            return false;
        }

        await TreeGate.WaitAsync(ct);
        try
        {
            if (IsVenvInstalledFast) return true; // a concurrent caller built it

            onOutput?.Invoke("Creating virtual environment at " + VenvDir);
            var (ok, output) = await ManagedProcess.RunAsync(
                PythonExePath, ["-m", "venv", VenvDir], VenvTimeout, onOutput, ct: ct);
            // Both the exit status and the interpreter file are required, since venv can exit
            // successfully without a usable python on some failures.
            if (!ok || !IsVenvInstalledFast)
            {
                onOutput?.Invoke("venv creation failed: " + output);
                return false;
            }

            return true;
        }
        finally
        {
            TreeGate.Release();
        }
    }

    /// <summary>
    /// Remove the whole OncePy footprint: the oncepy/ tree (python + venv), the
    /// .old parking dir, and any leftover staging/bundle from interrupted
    /// installs.
    /// </summary>
    public static async Task RemoveInstalledAsync(Action<string>? onOutput = null)
    {
        var dataDir = ResourceManager.GetDataDirectory();

        // No cancellation token is taken: removal waits for any running install, venv or pip to
        // finish before deleting.
        await TreeGate.WaitAsync();
        try
        {
            // Each path is attempted independently, so one locked path doesn't stop the others
            // from being removed.
            foreach (var path in new[] { RootDir, RootDir + ".old", Path.Combine(dataDir, "oncepy-stage"), Path.Combine(dataDir, "oncepy-bundle.zip") })
            {
                try
                {
                    if (Directory.Exists(path)) { Directory.Delete(path, true); onOutput?.Invoke("removed " + path); }
                    else if (File.Exists(path)) { File.Delete(path); onOutput?.Invoke("removed " + path); }
                }
                catch (Exception ex) { onOutput?.Invoke("could not remove " + path + ": " + ex.Message); }
            }
        }
        finally
        {
            TreeGate.Release();
        }
    }

    /// <summary>Run pip inside the venv, e.g. PipAsync(["install", "--upgrade", "yt-dlp"]).</summary>
    public static async Task<(bool ok, string output)> PipAsync(IReadOnlyList<string> args, TimeSpan? timeout = null, Action<string>? onOutput = null, IReadOnlyDictionary<string, string>? environment = null, CancellationToken ct = default)
    {
        // Pip holds the gate for its full run, up to PipTimeout by default, so installs and
        // removals queue behind it.
        await TreeGate.WaitAsync(ct);
        try
        {
            return await ManagedProcess.RunAsync(
                VenvPythonPath, [ "-m", "pip", .. args ], timeout ?? PipTimeout, onOutput, environment, ct: ct);
        }
        finally
        {
            TreeGate.Release();
        }
    }

    // Presence-of-oncepy/ is the "installed" signal; this marker additionally
    // proves a VERIFIED install, so a download or extract that aborted can't
    // masquerade as one.
    private static string MarkerPath => Path.Combine(RootDir, ".oncepy-version");

    private sealed record OncePyTarget(string Version, string Url, string? Sha256);

    private static string? ReadInstalledMarker()
    {
        try { return File.Exists(MarkerPath) ? File.ReadAllText(MarkerPath).Trim() : null; }
        catch { return null; }
    }

    private static void WriteInstalledMarker(string version)
    {
        try { File.WriteAllText(MarkerPath, version); } catch { /* best effort - a missing marker only costs a version probe / re-attempt */ }
    }

    /// <summary>
    /// Path of the python interpreter inside a bundle root. A specific
    /// minor's python3.NN when one is there (the highest one found),
    /// otherwise the generic python3, otherwise the fallback minor's name
    /// (may not exist, which the existence checks report correctly).
    /// </summary>
    private static string InterpreterPathIn(string rootDir)
    {
        // Windows bundles place python.exe at the root, so the bin search is skipped. BinDirName
        // is empty there, so it only matters off Windows.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Path.Combine(rootDir, "python.exe");

        var binDir = Path.Combine(rootDir, BinDirName);
        if (Directory.Exists(binDir))
        {
            // Enumerate, never construct: the tree may ship a different minor
            // than the fallback, and building the name would point at a
            // nonexistent interpreter.
            string? best = null;
            Version? bestVersion = null;
            foreach (var file in Directory.EnumerateFiles(binDir, "python3.*"))
            {
                // "python3.14" gives "14" after trimming the dot. Version.TryParse rejects a bare
                // single component and names like "python3.14-config", so those never win;
                // "python3.14.2" style names parse and are compared numerically, so 3.14 ranks
                // above 3.9.
                if (Version.TryParse(Path.GetFileName(file)["python3".Length..].TrimStart('.'), out var v)
                    && (bestVersion is null || v > bestVersion))
                {
                    bestVersion = v;
                    best = file;
                }
            }

            if (best is not null) return best;
            foreach (var generic in new[] { "python3", "python" })
            {
                var path = Path.Combine(binDir, generic);
                if (File.Exists(path)) return path;
            }
        }

        // This branch only runs when nothing matched. With FallbackVersion "3.14.7" this yields
        // bin/python3.14.
        return Path.Combine(binDir, "python3." + FallbackVersion.Split('.')[1]);
    }

    // ---- bundle extraction (zip) --------------------------------------------

    /// <summary>
    /// Extract the zip to <paramref name="destDir"/>, preserving the unix exec
    /// bits framework binaries need (ZipFile.ExtractToDirectory does NOT restore
    /// permissions) and re-creating symlinks as real symlinks.
    /// </summary>
    private static void ExtractBundleZip(string zipPath, string destDir)
    {
        bool setModes = OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();
        using var archive = ZipFile.OpenRead(zipPath);
        var destFull = Path.GetFullPath(destDir);
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName;
            // Finder-generated resource-fork entries are skipped; they are metadata, not part of
            // the runtime.
            if (name.Contains("__MACOSX/", StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(name).StartsWith("._", StringComparison.Ordinal))
                continue;

            if (name.EndsWith("/", StringComparison.Ordinal))
            {
                // Directory entries are created without the zip-slip check that regular entries
                // get below.
                Directory.CreateDirectory(Path.Combine(destDir, name));
                continue;
            }

            // Guard against zip-slip (entries escaping the destination)
            var target = Path.GetFullPath(Path.Combine(destDir, name));
            // Prefix check uses the full destination plus a separator, so an entry resolving to a
            // sibling such as "stage2/..." or to the destination itself is rejected. Ordinal
            // comparison keeps case-different paths from passing on case-sensitive filesystems.
            if (!target.StartsWith(destFull + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidDataException("bundle entry escapes destination: " + name);

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            if (setModes)
            {
                // The high 16 bits of ExternalAttributes hold the unix st_mode when the archive
                // was written on a unix host; for entries from other hosts they are usually zero,
                // so neither the symlink branch nor the chmod below fires.
                int unixMode = (entry.ExternalAttributes >>> 16) & 0xFFFF;

                // Symlinks INSIDE the bundle (Python.framework's Versions/Current -> 3.x
                // and friends) must be real symlinks: copying them as regular files
                // breaks the framework layout and the library dlopen fails with bad
                // mach-o binary format.
                if ((unixMode & 0xF000) == 0xA000)
                {
                    string linkTarget;
                    using (var reader = new StreamReader(entry.Open()))
                        linkTarget = reader.ReadToEnd().TrimEnd('\n', '\r');

                    // Constrain like regular entries: a symlink entry could
                    // otherwise point (or have a later regular entry written
                    // through it) outside the destination.
                    if (linkTarget.Length == 0 || Path.IsPathRooted(linkTarget))
                        throw new InvalidDataException($"symlink entry '{name}' has an invalid target '{linkTarget}'");
                    // The target is resolved relative to the link's own directory, as the OS will
                    // resolve it, so "../x" from oncepy/bin lands in oncepy/x and passes, while
                    // enough ".." to leave destDir fails.
                    var resolvedLink = Path.GetFullPath(Path.Combine(Path.GetFullPath(Path.GetDirectoryName(target)!), linkTarget));
                    if (!resolvedLink.StartsWith(destFull + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        throw new InvalidDataException($"symlink entry '{name}' escapes the bundle (-> '{linkTarget}')");

                    // A directory or file already at this path, from an earlier entry of the same
                    // name, is removed because CreateSymbolicLink does not overwrite.
                    if (Directory.Exists(target)) Directory.Delete(target, true);
                    else if (File.Exists(target)) File.Delete(target);
                    File.CreateSymbolicLink(target, linkTarget);
                    continue;
                }

                entry.ExtractToFile(target, overwrite: true);

                // Only the low nine permission bits are applied; setuid, setgid and sticky bits in
                // the entry are dropped. A mode of zero means the archive recorded none, so the
                // default mode from extraction is kept.
                int perms = unixMode & 0x1FF; // rwxrwxrwx
                if (perms != 0)
                {
                    File.SetUnixFileMode(target, (UnixFileMode)perms);
                }
            }
            else
            {
                entry.ExtractToFile(target, overwrite: true);
            }
        }
    }
}

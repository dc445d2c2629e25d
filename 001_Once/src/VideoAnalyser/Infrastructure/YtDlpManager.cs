using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Nornevia;

namespace Once.VideoAnalyser.Infrastructure;

/// <summary>
/// Resolves vendor-protected video links (e.g. Vimeo, YouTube) to direct media URLs via yt-dlp, using the configured
/// resolver (the app-managed yt-dlp from OncePyManager, or a user-supplied executable). If a link cannot be resolved
/// it reports an error accordingly.
/// 
/// The app-managed yt-dlp can be updated on request; updates are throttled to one attempt per <see cref="MinInterval"/>.
/// </summary>
public static class YtDlpManager
{
    /// <summary>
    /// The resolver/update process deadline used unless a caller passes its own.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(120);

    private static readonly TimeSpan ResolveTimeout     = TimeSpan.FromSeconds(60); // short deadline for single path resolution
    private static readonly Dictionary<string, (string Url, DateTime Expiry)> resolveCache = [];

    private static readonly object                  resolveCacheLock = new();
    private static readonly TimeSpan                VimeoCacheLifetime    = TimeSpan.FromMinutes(30); // resolved Vimeo manifest URLs are signed and expire
    private static int                              resolveCacheEpoch;

    private const string YtDlpPipSpec = "yt-dlp[default]"; // [default] also pulls the yt-dlp-ejs challenge solver scripts

    private static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(10);
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static DateTime lastAttemptUtc = DateTime.MinValue;
    private static bool lastAttemptOk = true;

    public const string MinimumExpectedYtDlpVersion = "2026.08.19";

    private static readonly Regex VimeoPagePath = new(
        @"^/(?:channels/[^/]+/|groups/[^/]+/videos/|showcase/\d+/video/|album/\d+/video/|manage/videos/)?(\d+)(?:/([0-9a-f]+))?/?$",
        RegexOptions.CultureInvariant);

    private static readonly Regex VimeoPlayerPath = new(
        @"^/video/(\d+)/?$",
        RegexOptions.CultureInvariant);

    private static readonly Regex VimeoHash = new(
        @"^[0-9a-f]+$",
        RegexOptions.CultureInvariant);

    private const string VimeoFormat = "bv*[height<=1080]/bv*/b";

    /// <summary>Path to the user-supplied yt-dlp executable for <see cref="YtDlpResolverMode.Custom"/> (empty if unset).</summary>
    public static string CustomYtDlpPath => AppSettings.GetCustomYtDlpPath();

    /// <summary>
    /// The configured resolver backend. Forced to <see cref="YtDlpResolverMode.Custom"/> on platforms with no OncePy
    /// build: there, only a user-supplied executable can resolve vendor links. The stored preference is untouched.
    /// </summary>
    public static YtDlpResolverMode Mode
    {
        get
        {
            // Only the reported mode is forced to Custom here. The stored preference is not
            // rewritten.
            if (!OncePyManager.IsPlatformSupported)
                return YtDlpResolverMode.Custom;
            return AppSettings.GetYtDlpResolverMode();
        }
    }

    /// <summary>True when the user chose to supply their own yt-dlp executable.</summary>
    public static bool IsCustomFlowSelected => Mode == YtDlpResolverMode.Custom;
    /// <summary>True when the custom mode is selected and the executable file exists.</summary>
    public static bool IsCustomYtDlpActive => IsCustomFlowSelected && File.Exists(CustomYtDlpPath);
    /// <summary>
    /// Records the resolver choice and re-points the environment at it. Clears the resolve cache so links resolved
    /// through the old backend are not handed out after the switch.
    /// </summary>
    public static void SetResolverMode(YtDlpResolverMode mode)
    {
        // On unsupported platforms every request is stored as Custom, matching what Mode reports.
        if (!OncePyManager.IsPlatformSupported)
            mode = YtDlpResolverMode.Custom; // no second backend to fall back to on this platform
        // An unchanged mode returns before saving, so the environment and cache are left as they
        // are.
        if (Mode == mode)
            return;
        AppSettings.SetYtDlpResolverMode(mode);
        ConfigureEnvironment();
        ClearResolveCache();
    }

    /// <summary>
    /// True when a yt-dlp version is older than the release tested with these resolvers (a plain dotted release date).
    /// The app-managed resolver lags when the user has not updated in a while (the in-app update is throttled, see
    /// <see cref="UpdateAsync"/>), and the custom mode only checks whatever executable the user points the path at.
    /// </summary>
    public static bool IsYtDlpVersionOutdated(string version) =>
        !string.IsNullOrEmpty(version) && string.CompareOrdinal(version, MinimumExpectedYtDlpVersion) < 0;

    /// <summary>
    /// Resolves what the user typed for the Custom backend into a full path, or null if nothing usable is there.
    /// Accepts a quoted executable with spaces, a path with separators, or a bare command name that `PATH` can find.
    /// </summary>
    public static string? ResolveExecutablePath(string input)
    {
        string s = (input ?? string.Empty).Trim();
        if (s.Length == 0)
            return null;
        // One pair of matching quotes is stripped, so "\"C:\\Program Files\\yt-dlp.exe\"" becomes
        // a plain path. A lone quote is kept.
        if (s.Length >= 2 && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\'')))
            s = s[1..^1].Trim();
        if (s.Length == 0)
            return null;
        // Anything with a separator or a root is treated as a path and is never searched on PATH.
        if (s.Contains('/') || s.Contains('\\') || Path.IsPathRooted(s))
            return File.Exists(s) ? Path.GetFullPath(s) : null;

        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // On Windows a bare name is also tried with ".exe", so "yt-dlp" finds "yt-dlp.exe". The
        // first PATH directory that contains a match wins.
        string[] candidates = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? [s, s + ".exe"]
            : [s];
        foreach (string dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (string name in candidates)
            {
                string full = Path.Combine(dir, name);
                if (File.Exists(full))
                    return Path.GetFullPath(full);
            }
        }
        return null;
    }

    /// <summary>Reads the version line of a candidate yt-dlp executable without modifying the environment.</summary>
    public static Task<string?> ProbeCustomYtDlpVersionAsync(string path) =>
        ManagedProcess.ReadFirstLineAsync(path, ["--version"], DefaultTimeout);

    /// <summary>True when the resolver files for the current mode are already installed (fast, no I/O beyond existence checks).</summary>
    public static bool IsResolverInstalledFast =>
        IsCustomFlowSelected
            ? File.Exists(CustomYtDlpPath)
            : OncePyManager.IsPlatformSupported
                && OncePyManager.IsPythonInstalledFast && OncePyManager.IsVenvInstalledFast
                && File.Exists(OncePyManager.YtDlpScriptPath) && DenoManager.IsInstalledFast;

    /// <summary>
    /// The localization key for the "no resolver" failure message the current platform should show.
    /// </summary>
    public static string MissingResolverMessageKey =>
        OncePyManager.IsPlatformSupported
            ? "LinkRecovery_FailedNoResolver"
            : "LinkRecovery_FailedNoResolverCustomExecutable";

    /// <summary>
    /// True when a recovered link equals the vendor link unchanged because no resolver is installed. Playlists and
    /// session descriptions are passed through unchanged on purpose and do not count.
    /// </summary>
    public static bool WasBlockedByMissingResolver(string source, string resolved)
    {
        // This mirrors the pass-through rules at the top of TryResolve. An unchanged source counts
        // as blocked only when it is not a playlist or SDP link and no resolver is installed.
        if (IsResolverInstalledFast || string.IsNullOrEmpty(source) || !string.Equals(source, resolved, StringComparison.Ordinal))
            return false;
        return !(source.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)
            || source.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase)
            || (Uri.TryCreate(source, UriKind.Absolute, out Uri? absolute) && absolute.AbsolutePath.EndsWith(".sdp", StringComparison.OrdinalIgnoreCase)));
    }

    private static string? GetResolverBinary()
    {
        if (IsCustomFlowSelected)
            return IsCustomYtDlpActive ? CustomYtDlpPath : null;
        if (!OncePyManager.IsPlatformSupported)
            return null; // unreachable via Mode (forced to Custom), kept explicit: builtin stack has no build on these platforms
        return File.Exists(OncePyManager.YtDlpScriptPath) ? OncePyManager.YtDlpScriptPath : null;
    }

    /// <summary>
    /// Installs (or reinstalls) the yt-dlp package into OncePy's venv. Returns false on failure;
    /// <paramref name="onOutput"/> receives the outcome.
    /// </summary>
    public static async Task<bool> InstallYtDlpPackageAsync(Action<string>? onOutput = null, CancellationToken ct = default)
    {
        if (!OncePyManager.IsVenvInstalledFast)
        {
            onOutput?.Invoke("cannot install yt-dlp: OncePy venv is missing");
            return false;
        }

        var (installed, output) = await OncePyManager.PipAsync(
            ["install", "--no-cache-dir", "--upgrade", YtDlpPipSpec],
            OncePyManager.PipTimeout, onOutput, ChildEnvironment(), ct);
        if (!installed)
        {
            onOutput?.Invoke("yt-dlp pip install failed: " + output);
            return false;
        }
        // Cancellation after a successful pip run is still honored before the version probe
        // starts.
        ct.ThrowIfCancellationRequested();
     
        // The version is probed only when someone is listening for output, which saves a process
        // launch otherwise.
        if (onOutput is Action<string> outputHandler)
        {
            string? version = await GetYtDlpVersionAsync();
            outputHandler("yt-dlp version: " + (version ?? "unknown"));
        }

        return true;
    }

    public static async Task<string?> GetYtDlpVersionAsync()
    {
        if (IsCustomFlowSelected)
            return IsCustomYtDlpActive
                ? await ManagedProcess.ReadFirstLineAsync(CustomYtDlpPath, ["--version"], DefaultTimeout)
                : null;
        if (!OncePyManager.IsPlatformSupported)
            return null; // unreachable via Mode (forced to Custom), mirrors GetResolverBinary's own OncePy gate

        return OncePyManager.IsVenvInstalledFast && File.Exists(OncePyManager.YtDlpScriptPath)
            ? await ManagedProcess.ReadFirstLineAsync(
                OncePyManager.VenvPythonPath, ["-m", "yt_dlp", "--version"],
                DefaultTimeout, ChildEnvironment())
            : null;
    }

    private static async Task<(bool Acted, bool Success, string Output)> TryUpdateCoreAsync(Action<string>? onOutput = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var deadline = timeout ?? DefaultTimeout;

        if (IsCustomFlowSelected)
        {
            if (!IsCustomYtDlpActive)
            {
                onOutput?.Invoke("yt-dlp update failed: custom executable not set or not found");
                return (true, false, "custom yt-dlp not found");
            }
            // The attempt time is stamped before running so the throttle counts it. Success is
            // preset to false so a throw or cancel leaves a failed outcome recorded.
            lastAttemptUtc = DateTime.UtcNow;
            lastAttemptOk = false;
            var (ok, updateOutput) = await ManagedProcess.RunAsync(CustomYtDlpPath, ["-U"], deadline, onOutput, ct: ct);
            lastAttemptOk = ok;
            return (true, ok, updateOutput);
        }

        if (!OncePyManager.IsPlatformSupported)
        {
            // unreachable via Mode (forced to Custom), kept as a defensive fallthrough message rather than a crash
            onOutput?.Invoke("yt-dlp update failed: automatic installation is not supported on this platform - provide a custom executable in Settings, section Online video links setup");
            return (true, false, "update not supported on this platform");
        }

        if (!OncePyManager.IsPythonInstalledFast)
        {
            onOutput?.Invoke("yt-dlp update failed: OncePy python not installed - use the in-app installer");
            return (true, false, "oncepy not installed");
        }
        // The throttle is stamped only after the Python check. A missing install returns early
        // without starting the ten-minute wait.
        lastAttemptUtc = DateTime.UtcNow;
        lastAttemptOk = false;

        if (!OncePyManager.IsVenvInstalledFast)
        {
            onOutput?.Invoke("OncePy venv missing - recreating");
            // A missing venv is rebuilt and yt-dlp is installed into it, then the pip upgrade
            // below runs again on the fresh venv.
            if (!await OncePyManager.EnsureVenvAsync(onOutput, ct)
                || !await InstallYtDlpPackageAsync(onOutput, ct))
                return (true, false, "venv/yt-dlp setup failed");
        }

        var (installed, output) = await OncePyManager.PipAsync(
            ["install", "--no-cache-dir", "--upgrade", YtDlpPipSpec],
            OncePyManager.PipTimeout, onOutput, ChildEnvironment(), ct);
        // On the managed path the outcome is the pip result alone. A failure in the Deno step
        // after it does not change Success.
        lastAttemptOk = installed;

        // Keep Deno installed alongside a successful yt-dlp update.
        if (installed)
            await DenoManager.EnsureInstalledAsync(onOutput, ct);

        return (true, installed, output);
    } // end of TryUpdateCoreAsync

    /// <summary>
    /// Checks for updates once per <see cref="MinInterval"/> and performs the update if needed.
    /// </summary>
    /// <param name="onOutput">Where to send the progress and outcome messages.</param>
    /// <param name="ignoreThrottle">If true, the update will be performed regardless of last check time.</param>
    /// <param name="timeout">If not null, the deadline for the custom executable's self-update.</param>
    /// <param name="ct">The cancellation token that can be used to cancel the operation.</param>
    /// <returns>
    /// if the tuple item1 if true, the update was attempted. item2 is true if the update succeeded.
    /// </returns>
    public static async Task<(bool Acted, bool Success, string Output)>
        UpdateAsync(Action<string>? onOutput = null, bool ignoreThrottle = false, TimeSpan? timeout = null,
            CancellationToken ct = default)
    {
        // The gate makes update attempts run one at a time, so the throttle fields are never read
        // and written by two updates at once.
        await Gate.WaitAsync(ct);
        try
        {
            // With the defaults, a second call within 10 minutes of the last stamped attempt
            // returns Acted false and repeats the previous success flag.
            if (!ignoreThrottle && DateTime.UtcNow - lastAttemptUtc < MinInterval)
            {
                onOutput?.Invoke($"yt-dlp update skipped: last attempt was less than {MinInterval.TotalMinutes} minutes ago");
                return (false, lastAttemptOk, "throttled");
            }
            try
            {
                return await TryUpdateCoreAsync(onOutput, timeout, ct);
            }
            finally  // clear the cache after every attempt
            {
                // The cache is cleared even when the update failed or was cancelled, because the
                // executable may have changed partway through.
                ClearResolveCache();
            }
        } // end of gate wait

        finally
        {
            Gate.Release();
        }
    } // end of UpdateAsync

    /// <summary>
    /// Environment for the yt-dlp child: managed dirs first on PATH (so subprocesses find our Deno/python),
    /// everything else preserved. Returns null when nothing is installed.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? ChildEnvironment()
    {
        // The managed directories go first, and their duplicates are removed from the inherited
        // PATH. For example, PATH "a:venv/bin:b" becomes "venv/bin:a:b". Null means the child
        // inherits the process environment.
        var dirs = new List<string>();
        if (Directory.Exists(OncePyManager.VenvBinDir)) dirs.Add(OncePyManager.VenvBinDir);
        if (Directory.Exists(DenoManager.BinDir)) dirs.Add(DenoManager.BinDir);
        if (dirs.Count == 0) return null;

        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        var merged = new List<string>(dirs);
        merged.AddRange(path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Where(p => !dirs.Contains(p)));
        return new Dictionary<string, string> { ["PATH"] = string.Join(Path.PathSeparator, merged) };
    }

    public static void ConfigureEnvironment()
    {
        if (IsCustomFlowSelected)
        {
            // In Custom mode the override always follows the custom file, and it is null when that
            // file is missing. The managed directories are removed from PATH so they cannot shadow
            // the user's tools.
            VideoPlayer.YtdlpOverridePath = IsCustomYtDlpActive ? CustomYtDlpPath : null;
            ScrubManagedDirsFromPath();
            return;
        }

        // Unlike ChildEnvironment, this rewrites the whole process PATH, so every later child
        // process and lookup sees the managed directories first.
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        var managed = new List<string>();
        if (Directory.Exists(OncePyManager.VenvBinDir)) managed.Add(OncePyManager.VenvBinDir);
        if (Directory.Exists(DenoManager.BinDir)) managed.Add(DenoManager.BinDir);
        var paths = new List<string>(managed);
        paths.AddRange(path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Where(p => !managed.Contains(p)));
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // On macOS, common Homebrew and Deno locations are appended last. They are found only
            // if nothing earlier on PATH provides the same tool.
            foreach (var extra in new[] { "/opt/homebrew/bin", "/usr/local/bin", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".deno", "bin") })
                if (Directory.Exists(extra) && !paths.Contains(extra))
                    paths.Add(extra);
        }
        Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator, paths));

        // The override is set only when the script exists. If it does not, any earlier override
        // value stays in place.
        if (File.Exists(OncePyManager.YtDlpScriptPath))
            VideoPlayer.YtdlpOverridePath = OncePyManager.YtDlpScriptPath;
    } // end of ConfigureEnvironment

    public static async Task RemoveManagedStackAsync(Action<string>? onOutput = null)
    {
        try
        {
            // The player override is cleared before the files are deleted, so the player never
            // keeps pointing into a removed directory.
            var ov = VideoPlayer.YtdlpOverridePath;
            if (!string.IsNullOrEmpty(ov))
            {
                var managedRoot = Path.TrimEndingDirectorySeparator(OncePyManager.RootDir);
                // The separator is appended to the root before the prefix test, so a sibling such
                // as "<root>2" is not treated as inside the managed root.
                if (ov == managedRoot || ov.StartsWith(managedRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    VideoPlayer.YtdlpOverridePath = null;
            }
        }
        catch { /* player not present */ }
        await OncePyManager.RemoveInstalledAsync(onOutput);
        await DenoManager.RemoveInstalledAsync(onOutput);
        ScrubManagedDirsFromPath();
        ClearResolveCache();
    }

    private static void ScrubManagedDirsFromPath()
    {
        try
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            string[] managed = [OncePyManager.VenvBinDir, DenoManager.BinDir];
            // Only exact matches are removed. Other entries keep their order.
            var kept = path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Where(p => !managed.Contains(p))
                .ToList();
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator, kept));
        }
        catch { /* process environment unavailable */ }
    }

    /// <summary>
    /// Drops every cached resolved link and bumps the epoch so an in-flight lookup that started before a resolver
    /// change cannot re-enter the cache with an old-backend result.
    /// </summary>
    public static void ClearResolveCache()
    {
        // The epoch is bumped before the dictionary is cleared, so a lookup that finishes between
        // the two steps still fails its epoch check.
        Interlocked.Increment(ref resolveCacheEpoch);
        lock (resolveCacheLock)
            resolveCache.Clear();
    }

    /// <summary>
    /// Resolves the best available rendition URL for an online video. Runs the resolver against the vendor link (the
    /// app-managed stack additionally passes `--js-runtimes deno` for the yt-dlp-ejs challenge solver). When the host is
    /// unreachable or the resolver fails, returns <see cref="string.Empty"/> instead of the raw vendor URL, so the
    /// caller can report the failure. Without any resolver the source is returned unchanged.
    /// </summary>
    /// <param name="source">The video url to try to resolve.</param>
    /// <returns>
    /// The resolved url and the message describing the result:
    /// Item1: The resolved video url, the unchanged source or <see cref="string.Empty"/>.
    /// Item2: The message describing the result.
    /// </returns>
    public static async Task<(string Url, string Message)> TryResolve(string source)
    {
        // We won't try to resolve if the link is obviously a file, but we still allow stream playlists and session descriptions
        if (!source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return (source, "path not suitable for resolving (must be HTTP or HTTPS)");
        if (source.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)
          || source.EndsWith(".m3u",  StringComparison.OrdinalIgnoreCase))
            return (source, "HLS playlist passed as is");
        if (Uri.TryCreate(source, UriKind.Absolute, out var sourceUri) && sourceUri.AbsolutePath.EndsWith(".sdp", StringComparison.OrdinalIgnoreCase))
            return (source, "SDP stream description passed as is");

        // Vimeo links are checked and resolved in their normalized player form.
        string? vimeo = VimeoPlayerUrl(source);
        // Vimeo is probed and resolved in its normalized player form. Any HTTP response counts as
        // reachable, because IsReachableAsync never looks at the status code.
        if (!await IsReachableAsync(vimeo ?? source))
            return (string.Empty, "cannot resolve path: connection to the host failed");

        string? resolver = GetResolverBinary();
        // With no resolver, the vendor link is returned unchanged. WasBlockedByMissingResolver
        // relies on this to detect the case.
        if (resolver == null)
            return (source, "cannot resolve path: yt-dlp not available - try raw link instead.");

        string format = SelectFormat(source);
        // The key holds the resolver path and format as well as the source, so switching
        // executable or format never returns a link made by a different combination. Newline
        // separates the fields because it cannot appear in a URL.
        string cacheKey = resolver + "\n" + format + "\n" + source;
        string? cached  = null;
        lock (resolveCacheLock)
            if (resolveCache.TryGetValue(cacheKey, out var hit) && hit.Expiry > DateTime.UtcNow)
                cached = hit.Url;
        if (!string.IsNullOrEmpty(cached))
            return (cached, $"resolved path loaded from cache: {source} -> {cached}");

        // The epoch is read before the resolver runs. If ClearResolveCache bumps it while the
        // process is still running, the check before the cache write sees a different value and
        // the result is not cached.
        int epoch = Volatile.Read(ref resolveCacheEpoch);
        string resolverInput = vimeo ?? source;
        // The managed stack points yt-dlp at its own Deno executable for the ejs challenge solver.
        string[] arguments = IsCustomFlowSelected
            // No --js-runtimes for a custom yt-dlp: it relies on its own deno discovery (PATH / ~/.deno).
            ? ["--format", format, "--get-url", resolverInput]
            : ["--js-runtimes", "deno:" + DenoManager.ExePath, "--format", format, "--get-url", resolverInput];
        var stdout = new StringBuilder();
        var (ok, stderr) = await ManagedProcess.RunAsync(
            resolver, arguments, ResolveTimeout, ct: default,
            environment: IsCustomFlowSelected ? null : ChildEnvironment(),
            onStdoutLine: line => { lock (stdout) stdout.AppendLine(line); });

        // On failure the result is empty rather than the vendor link, so callers cannot mistake
        // the result for playable media.
        if (!ok)
            return (string.Empty, "cannot resolve path: " + stderr.Trim()); // never claim a vendor link is playable when resolving failed
        string out_;
        lock (stdout) out_ = stdout.ToString();
        // yt-dlp prints one URL per selected stream. One line means a single muxed or video-only
        // stream. Two lines mean separate picture and sound URLs, which are combined below.
        var lines = out_.Trim().Split(["\n", "\r"], StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 1)
        {
            // YouTube's CDN may answer 403 for a while after resolving: wait until the URL is playable.
            bool armed = true; // only a playable link goes into the shared cache
            string waited = string.Empty;
            // Only YouTube results are probed. Every other single URL is cached right away.
            if (IsYouTube(source))
            {
                var (wasArmed, wasWaited) = await WaitUntilPlayableAsync(lines[0]);
                armed = wasArmed;
                waited = " (" + wasWaited + ")";
            }
            // The result is cached only when it is playable (or needs no check) and no clear
            // happened during resolution. Otherwise a link from the old backend could outlive a
            // resolver switch or update.
            if (armed && Volatile.Read(ref resolveCacheEpoch) == epoch)
                lock (resolveCacheLock)
                    resolveCache[cacheKey] = (lines[0], vimeo != null ? DateTime.UtcNow + VimeoCacheLifetime : DateTime.MaxValue);
            return (lines[0], $"path resolved{waited}: {source} -> {lines[0]}");
        }
        else if (lines.Length == 2)
        {
            string videoUrl = lines[0];
            string audioUrl = lines[1];
            // A static MPEG-DASH manifest with one video and one audio representation lets the
            // player fetch both URLs and mux them. CDATA keeps '&' in signed query strings from
            // breaking the XML.
            string playlistXml =
        $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <MPD xmlns="urn:mpeg:dash:schema:mpd:2011"
             profiles="urn:mpeg:dash:profile:isoff-main:2011"
             type="static"
             minBufferTime="PT1.5S">

          <Period>

            <!-- VIDEO -->
            <AdaptationSet mimeType="video/mp4" contentType="video">
              <Representation id="v1">
                <BaseURL><![CDATA[{videoUrl}]]></BaseURL>
                <SegmentBase />
              </Representation>
            </AdaptationSet>

            <!-- AUDIO -->
            <AdaptationSet mimeType="audio/mp4" contentType="audio">
              <Representation id="a1">
                <BaseURL><![CDATA[{audioUrl}]]></BaseURL>
                <SegmentBase />
              </Representation>
            </AdaptationSet>

          </Period>

        </MPD>
        """;
            // Each two-stream resolve writes a new temp file, and this file's path is returned in
            // place of a URL. It is not cached, so repeated resolves create new files.
            var tmp = Path.GetTempFileName();
            File.WriteAllText(tmp, playlistXml);
            return (tmp, "video and audio data will be merged by the mpeg-dash muxer, temporary playlist path: " + tmp);
        }
        else
            return (string.Empty, "error number of lines");
    } // end of TryResolve

    internal static string SelectFormat(string source)
    {
        // Veo is checked first, so its format takes precedence over the later host rules.
        string[] parts = source.Split("://", 2);
        // Veo links: request the platform's own 1080p rendition
        if (parts.Length == 2 && parts[1].StartsWith("app.veo.co", StringComparison.OrdinalIgnoreCase))
            return "standard-1080p";

        // Vimeo serves only non-muxed DASH files: "b" picks the first muxed file (360p),
        // so resolve to the video rendition, 1080p max
        if (VimeoPlayerUrl(source) != null)
            return VimeoFormat;

        // YouTube: prefer HTTPS renditions up to 1080p, then any rendition up to 1080p, then the best available
        if (IsYouTube(source))
            return string.Join("/", ["bestvideo[height<=1080][protocol^=https]", "best[height<=1080][protocol^=https]", "bestvideo[height<=1080]", "best[height<=1080]", "best"]);

        // "b" selects the best single file that already holds both picture and sound.
        return "b";
    }

    /// <summary>
    /// Normalizes Vimeo page and player links into the player URL, keeping the private `h=` hash from the path or the
    /// query. Null for anything else.
    /// </summary>
    internal static string? VimeoPlayerUrl(string source)
    {
        // Only absolute http or https URLs are considered. Host matching is exact, so subdomains
        // other than www and player return null.
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;

        Match match;
        switch (uri.Host)
        {
            case "vimeo.com":
            case "www.vimeo.com":
                match = VimeoPagePath.Match(uri.AbsolutePath);
                break;
            case "player.vimeo.com":
                match = VimeoPlayerPath.Match(uri.AbsolutePath);
                break;
            default:
                return null;
        }
        if (!match.Success)
            return null;

        // Group 2 is the hex hash in the path of a page link, for example "/123/abcdef" gives
        // "abcdef". Player links have no such group.
        string? private_ = match.Groups.Count > 2 && match.Groups[2].Success
            ? match.Groups[2].Value
            : null;
        if (private_ == null)
        {
            // Without a hash in the path, a hex "h=" query value is used. If several appear, the
            // last one wins, and non-hex values are ignored.
            foreach (var pair in uri.Query.TrimStart('?').Split('&'))
                if (pair.StartsWith("h=", StringComparison.Ordinal) && VimeoHash.IsMatch(pair[2..]))
                    private_ = pair[2..];
        }

        string normalized = "https://player.vimeo.com/video/" + match.Groups[1].Value;
        return private_ != null
            ? normalized + "?h=" + private_
            : normalized;
    }

    private static bool IsYouTube(string source) =>
        source.Contains("youtube.com", StringComparison.OrdinalIgnoreCase) ||
        source.Contains("youtu.be", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Polls the resolved URL with a real ranged GET until the CDN stops answering 403, so the URL is playable before
    /// it is handed to the player. Gives up on any other status, on a probe failure or after <see cref="PlayableWaitCap"/>.
    /// </summary>
    private static async Task<(bool Armed, string Message)> WaitUntilPlayableAsync(string url)
    {
        var clock = Stopwatch.StartNew();
        int probes = 0;
        while (true)
        {
            ++probes;
            HttpStatusCode status;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Range 0-0 asks for a single byte, so each probe downloads almost nothing. Only
                // response headers are awaited.
                request.Headers.Range = new RangeHeaderValue(0, 0);
                // Each probe gets its own 5 s limit, because the shared client has no timeout of
                // its own.
                using var timeout = new CancellationTokenSource(PlayableProbeTimeout);
                using var response = await playableProbeClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                status = response.StatusCode;
            }
            catch (Exception e)
            {
                return (false, $"playable probe failed after {clock.ElapsedMilliseconds} ms ({probes} probes): {e.GetType().Name}");
            }
            if ((int)status is >= 200 and < 300)
                return (true, $"playable after {clock.ElapsedMilliseconds} ms ({probes} probes)");
            if (status != HttpStatusCode.Forbidden)
                return (false, $"playable probe got {(int)status} after {clock.ElapsedMilliseconds} ms ({probes} probes)");
            // The cap is checked only after a 403, so the total wait can exceed 15 s by one probe
            // plus one delay.
            if (clock.Elapsed > PlayableWaitCap)
                return (false, $"still 403 after {clock.ElapsedMilliseconds} ms ({probes} probes)");
            // Waits are 250 ms after the first probe and 500 ms after each later one. A 15 s cap
            // therefore allows roughly 20 to 30 probes, depending on how long each probe takes.
            await Task.Delay(probes == 1 ? 250 : 500); // fast first, then back off
        }
    }

    private static readonly TimeSpan PlayableProbeTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PlayableWaitCap = TimeSpan.FromSeconds(15);

    /// <summary>
    /// One client is shared across probes, so sockets are reused between polls.
    /// </summary>
    private static readonly HttpClient playableProbeClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    private static async Task<bool> IsReachableAsync(string link)
    {
        try
        {
            // A new client is created per call, with a 5 s overall timeout. A timeout or DNS
            // failure returns false.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var response = await client.GetAsync(link, HttpCompletionOption.ResponseHeadersRead);
            return true;
        }
        catch // any network failure means the host is unreachable
        {
            return false;
        }
    }
} // end of YtDlpManager

/*
 * Fetches a per-platform signal text file and reads a version line and a download link from it.
 * After the user confirms through IUpdaterUI, it streams the download into the user's Downloads
 * folder with progress shown. The file is then handed off: run directly on Windows, mounted and
 * opened as a disk image on macOS, or unzipped one level above the working directory on Linux.
 * DownloadAutocamAsync drives the sequence, DownloadWithProgressAsync streams the file and reports
 * progress, and GetUpdateSignalUrl picks the signal address. A static token source, linked with
 * the caller's token, covers the download in flight and is cleared when it ends.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Views.Autocam;

public static class Downloader {
    /// <summary>
    /// Static, so it holds only the latest run's source; it is set just before the download and
    /// disposed and reset to null once the download ends.
    /// </summary>
    private static CancellationTokenSource _downloadCancellationTokenSource;
    private const string WIN_X86_64_SIGNAL = "https://cdn.videoanalyser-updates.example/autocam/win/x86_64.update_signal.txt";
    private const string MAC_ARM64_SIGNAL = "https://cdn.videoanalyser-updates.example/autocam/osx/arm64.update_signal.txt";
    private const string MAC_X86_64_SIGNAL = "https://cdn.videoanalyser-updates.example/autocam/osx/x86_64.update_signal.txt";
    private const string LNX_X86_64_SIGNAL = "https://cdn.videoanalyser-updates.example/autocam/lnx/x86_64.update_signal.txt";

    public static async Task DownloadAutocamAsync(IUpdaterUI ui, Action<string> log, CancellationToken ct = default) {
        var updSignal = GetUpdateSignalUrl();

        if (updSignal is null)
            return;

        string[] updContent;

        try {
            // The 5-second timeout bounds only this small signal fetch. Any failure here,
            // including timeout or cancellation through ct, is logged and ends the method quietly.
            using var http = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) };
            // Empty entries are dropped, so trailing blank lines don't count. For example,
            // "<version>\r\n<link>\r\n" splits into two entries, each still ending in '\r'.
            updContent = (await http.GetStringAsync(updSignal, ct)).Trim().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        } catch (Exception exs) {
            log("* exception in GET(upd_link): " + exs.Message);
            return;
        }

        // Without at least a version line and a link line there is nothing to download, so it
        // returns without asking or logging.
        if (updContent.Length < 2)
            return;

        // Trimmed again per line to strip the '\r' that CRLF line endings leave after the split on
        // '\n'.
        var updVersion = updContent[0].Trim();
        var dwnLink = updContent[1].Trim();

        // A decline stops the run before anything is written to disk.
        if (!await ui.ConfirmAsync("Do you want to download and install Autocam?", "Information..."))
            return;

        var downloadsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads"
        );

        // The same name is used on every platform; the macOS and Linux branches move the file to
        // temp under a .dmg or .zip name afterwards.
        var payloadName = "Autocam.exe";
        var payload = Path.Combine(downloadsFolder, payloadName);

        _downloadCancellationTokenSource = new CancellationTokenSource();

        // Cancelling either the caller's token or this linked source stops the download. The
        // linked source is the one handed to the progress dialog's Cancel button.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _downloadCancellationTokenSource.Token);

        // On cancellation or any error, the partly written file is deleted and the method returns,
        // so no install step runs.
        try {
            await DownloadWithProgressAsync(dwnLink, payload, ui, cts, log);
        }
        catch (OperationCanceledException oce) {
            log("* download cancelled: " + oce.Message);
            File.Delete(payload);
            return;
        }
        catch (Exception ex) {
            log("Error while downloading: " + ex.Message);
            File.Delete(payload);
            return;
        }
        finally {
            // Runs on success too, so the static source is always cleared before the install step.
            _downloadCancellationTokenSource?.Dispose();
            _downloadCancellationTokenSource = null;
        }

        if (OperatingSystem.IsWindows()) {
            Process.Start(new ProcessStartInfo {
                FileName = payload,
                UseShellExecute = true,
            });
        }

        else if (OperatingSystem.IsMacOS()) {
            var tempDmgPath = Path.Combine(
                Path.GetTempPath(),
                "Autocam.dmg"
            );

            // Overwrites any image left in temp by an earlier run.
            File.Move(payload, tempDmgPath, overwrite: true);

            // The "N" format gives 32 hex digits without hyphens, so each run gets a fresh mount
            // point under /Volumes.
            var mountName = $"Autocam_{Guid.NewGuid():N}";
            var mountPath = $"/Volumes/{mountName}";

            // Paths arrive as $1 and $2 rather than being spliced into the script text. The &&
            // chain opens the volume only if the attach succeeded and removes the image only after
            // open succeeded.
            var script =
                "hdiutil attach \"$1\" -mountpoint \"$2\" -nobrowse -quiet && open \"$2\" && rm \"$1\"";

            var psi = new ProcessStartInfo {
                FileName = "/bin/bash",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("-lc");
            psi.ArgumentList.Add(script);
            // This argument fills $0 for the script, so the next two become $1 and $2.
            psi.ArgumentList.Add("bash");
            psi.ArgumentList.Add(tempDmgPath);
            psi.ArgumentList.Add(mountPath);

            // Not awaited; the method returns while the script is still running.
            Process.Start(psi);
        }

        else if (OperatingSystem.IsLinux()) {
            var tempZipPath = Path.Combine(
                Path.GetTempPath(),
                "Autocam.zip"
            );

            File.Move(payload, tempZipPath, overwrite: true);

            // The parent of the current working directory; unzip -o overwrites files already
            // there.
            var extractTarget = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, ".."));

            // Waits one second before extracting, then deletes the zip only if unzip succeeded.
            var script =
                "sleep 1 && unzip -o \"$1\" -d \"$2\" && rm \"$1\"";

            var psi = new ProcessStartInfo {
                FileName = "/bin/bash",
                RedirectStandardOutput = false,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("-lc");
            psi.ArgumentList.Add(script);
            psi.ArgumentList.Add("bash");
            psi.ArgumentList.Add(tempZipPath);
            psi.ArgumentList.Add(extractTarget);

            Process.Start(psi);
        }


    }

    private static async Task DownloadWithProgressAsync(
        string url,
        string destPath,
        IUpdaterUI ui,
        CancellationTokenSource cts,
        Action<string> log
    ) {
        try {
            using var http = new HttpClient() { Timeout = Timeout.InfiniteTimeSpan };

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed instead
            // of buffered. With the infinite timeout above, only cancellation stops a slow
            // transfer.
            using var resp = await http.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cts.Token
            );

            resp.EnsureSuccessStatusCode();

            // Without a Content-Length, total is -1 and no percentages are reported; the bar stays
            // at 0 until ProgressDone closes it.
            var total = resp.Content.Headers.ContentLength ?? -1;
            var canReport = total > 0;

            await using var src = await resp.Content.ReadAsStreamAsync(cts.Token);
            // FileMode.Create truncates any existing file of the same name.
            await using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);

            var buffer = new byte[1024 * 1024];
            long read = 0;
            int lastPct = 0;

            // The dialog receives the linked source, so its Cancel button interrupts the reads and
            // writes below with OperationCanceledException.
            ui.ProgressStart("Download in progress", "Please wait for the download to finish. The app will close and the installation will start.", cts);

            while (true) {
                var n = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), cts.Token);

                // A zero-byte read marks the end of the stream.
                if (n <= 0)
                    break;

                await dst.WriteAsync(buffer.AsMemory(0, n), cts.Token);
                read += n;

                if (canReport && total > 0) {
                    // Computed in long before the cast. For example, 3,145,728 bytes read of
                    // 10,485,760 gives 30. A report goes out only when the whole percentage
                    // changes.
                    int pct = (int)(100 * read / total);
                    if (pct != lastPct) {
                        ui.ProgressUpdate(pct);
                        lastPct = pct;
                    }
                }
            }

            // Closes the progress window once the whole body is written.
            ui.ProgressDone();
        }
        catch (Exception ex) {
            log("Error while downloading: " + ex.Message);
            // Rethrown so the caller deletes the partial file and handles the cancellation or
            // error.
            throw;
        }
    }

    /// <summary>
    /// Windows and Linux always get the x86_64 address whatever the process architecture; only
    /// macOS checks for Arm64. Any other OS gets an empty string.
    /// </summary>
    private static string GetUpdateSignalUrl() {
        if (OperatingSystem.IsWindows()) {
            return WIN_X86_64_SIGNAL;
        }

        if (OperatingSystem.IsLinux()) {
            return LNX_X86_64_SIGNAL;
        }

        if (OperatingSystem.IsMacOS()) {
            var arch = RuntimeInformation.ProcessArchitecture;

            if (arch == Architecture.Arm64) {
                return MAC_ARM64_SIGNAL;
            }

            return MAC_X86_64_SIGNAL;
        }

        return "";
    }
}

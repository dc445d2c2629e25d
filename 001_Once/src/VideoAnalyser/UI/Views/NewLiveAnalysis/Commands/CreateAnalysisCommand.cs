/*
 * Starts a new live analysis. After a licence check and form validation, Execute turns the chosen
 * capture device or network URL into an input format, a source string and an option set for the
 * current operating system, then replaces any live session held in the static CurrentSession.
 * OpenSourceWithRetry runs on a worker task: it opens the source, attaches an encoder that writes
 * to the chosen file, and starts playback. Meanwhile the UI path creates and saves the analysis
 * record. Only when SaveAnalysisToRepo succeeds is the session carried to the LiveAnalysis view;
 * otherwise the session is cancelled and an error box is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.VideoManager;
using UICommon = Once.VideoAnalyser.UI.Common;
using UIViews = Once.VideoAnalyser.UI.Views;
using UIVideoPlayer = Once.VideoAnalyser.UI.VideoPlayer;

namespace Once.VideoAnalyser.UI.Views.NewLiveAnalysis.Commands
{
    public class CreateAnalysisCommand : UICommon.Command
    {
        NewLiveAnalysisViewModel viewModel;
        /// <summary>
        /// The live session most recently started by any instance. A new Execute cancels the
        /// previous one through its Cts before replacing it.
        /// </summary>
        public static UIViews.LiveAnalysis.LiveSourceSession? CurrentSession;
        /// <summary>
        /// Set once the form passes validation. From then on CanExecute returns false, so repeated
        /// clicks do not start a second session.
        /// </summary>
        private bool lockCommand = false;

        /// <summary>
        /// Retry budget for network sources: retries continue while less than 12 s have passed
        /// since the first open began.
        /// </summary>
        private const int SOURCE_OPEN_BUDGET_MS = 12000;
        /// <summary>
        /// Capture devices are limited to two opens in total instead.
        /// </summary>
        private const int CAPTURE_OPEN_ATTEMPTS = 2;
        /// <summary>
        /// Pause between failed opens; cancelling the session cuts it short.
        /// </summary>
        private const int OPEN_RETRY_DELAY_MS = 500;

        public CreateAnalysisCommand(NewLiveAnalysisViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public override bool CanExecute(object? parameter)
        {
            if (lockCommand)
            {
                return false;
            }
            return true;
        }

        public override async void Execute(object? parameter)
        {
            string source;
            string format;

            // Without the live-analysis licence feature, the command only logs and returns.
            if (!Once.VideoAnalyser.UI.DrawingSymbols.FeatureGate.Licensed("new_liveanalysis"))
            {
                viewModel.Logger.LogInfo("* LiveSourceSession: refused, the licence has no live analysis");
                return;
            }

            // The fake input choice swaps in a local RTMP address that a test-pattern process,
            // started below, listens on. It also defaults the output to fake_live.mkv in the temp
            // folder when no path was chosen.
            var isFstcMp4 = viewModel.Input != null && viewModel.Input.Equals("Fake (no video input)");
            if (isFstcMp4)
            {
                viewModel.SimpleSetInput("rtmp://127.0.0.1:1935/stream");
                if (string.IsNullOrEmpty(viewModel.VideoFilepath))
                {
                    viewModel.VideoFilepath = Path.Combine(Path.GetTempPath(), "fake_live.mkv");
                }
            }

            // Validation is switched on before the form is checked. A failed check returns before
            // lockCommand is set, so the user can correct the form and try again.
            viewModel.ShouldValidate = true;
            if (!IsFormValid())
            {
                return;
            }
            lockCommand = true;

            // A file left at the output path is deleted before recording to it.
            if (File.Exists(viewModel.VideoFilepath) == true)
            {
                File.Delete(viewModel.VideoFilepath);
            }

            Dictionary<string, string>? options = null;
            // Capture devices are opened through the platform's FFmpeg input format. Frame rates
            // are written with the invariant culture so 29.97 never becomes 29,97, and the size is
            // written in the form "1280x720".
            if (viewModel.IsValidVideoCaptureDevice)
            {
                var (selectedCaptureDeviceResolutionWidth, selectedCaptureDeviceResolutionHeight, selectedCaptureDeviceResolutionFps) = viewModel.SelectedInputVideoCaptureDeviceCapability;
                int widthToSet = selectedCaptureDeviceResolutionWidth;
                int heightToSet = selectedCaptureDeviceResolutionHeight;
                double captureFrameRate = selectedCaptureDeviceResolutionFps;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // -f dshow -framerate 35 -video_size 1280x720 -i video="Debug virtual camera":audio="Debug virtual microphone"
                    if (string.Equals(viewModel.SelectedAudioCaptureDevice, "Audio: None"))
                    {
                        // DirectShow takes "video=<name>" alone, or "video=<name>:audio=<name>"
                        // when an audio device is chosen.
                        source = "video=" + viewModel.SelectedVideoCaptureDevice;
                    }
                    else
                    {
                        source = "video=" + $"{viewModel.SelectedVideoCaptureDevice}:audio={viewModel.SelectedAudioCaptureDevice}";
                    }
                    format = "dshow";
                    options = new Dictionary<string, string>()
                    {
                        { "rtbufsize", "256M" },
                        { "framerate", captureFrameRate.ToString(CultureInfo.InvariantCulture) },
                        { "video_size", $"{widthToSet}x{heightToSet}"}
                    };
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // Video4Linux takes the device name as the source and has no audio part.
                    source = viewModel.SelectedVideoCaptureDevice;
                    format = "v4l2";
                    options = new Dictionary<string, string>()
                    {
                        { "rtbufsize", "256M" },
                        { "framerate", captureFrameRate.ToString(CultureInfo.InvariantCulture) },
                        { "video_size", $"{widthToSet}x{heightToSet}"}
                    };
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // AVFoundation selects video and audio by id: "video_idx:audio_idx".
                    // The selected device names are resolved to their ids first.
                    var videoDeviceId = VideoExportManager.ResolveMacDeviceId(viewModel.SelectedVideoCaptureDevice, false);
                    if (string.Equals(viewModel.SelectedAudioCaptureDevice, "Audio: None"))
                    {
                        source = videoDeviceId;
                    }
                    else
                    {
                        source = videoDeviceId + ":"
                            + VideoExportManager.ResolveMacDeviceId(viewModel.SelectedAudioCaptureDevice, true);
                    }
                    format = "avfoundation";
                    options = new Dictionary<string, string>();
                    // A zero frame rate or size is left out rather than passed as 0.
                    if (captureFrameRate > 0)
                    {
                        options["framerate"] = captureFrameRate.ToString(CultureInfo.InvariantCulture);
                    }
                    if (widthToSet > 0 && heightToSet > 0)
                    {
                        options["video_size"] = $"{widthToSet}x{heightToSet}";
                    }
                }
                else
                {
                    // Other platforms have no capture-device format and throw.
                    throw new PlatformNotSupportedException();
                }
            }
            else
            {
                // For network sources, an empty format makes the source act as a URL. The URL is
                // trimmed and gets scheme-specific timeouts from GetUrlFailFastOptions.
                source = viewModel.Input!;
                format = string.Empty; //act as a URL
                source = source?.Trim();
                options = GetUrlFailFastOptions(source);
            }
            // The default bitrate is "3000k"; a selected bitrate contributes only the text before
            // its first space.
            var bitrate = $"{3000}k";
            if (viewModel.SelectedOutputVideoBitrate != null)
            {
                bitrate = viewModel.SelectedOutputVideoBitrate.Split(" ")[0];
            }

            // A previous session that is still alive is cancelled, so its background open gives up
            // before this session replaces it.
            var existingSession = CurrentSession;
            if (existingSession != null && !existingSession.Disposed)
            {
                existingSession.Cts.Cancel();
            }

            var session = new UIViews.LiveAnalysis.LiveSourceSession
            {
                SourcePlayer = new UIVideoPlayer.VideoPlayer()
            };
            CurrentSession = session;
            // The session holds a keep-awake lease named after the analysis, which honours the
            // keep-display-awake setting.
            session.AwakeLease = KeepAwake.Acquire(
                "Live analysis: " + viewModel.AnalysisName,
                AppSettings.GetKeepDisplayAwakeDuringLive(),
                null);

            // The scripted test source is a listener the test process connects to
            if (isFstcMp4)
            {
                // The test process generates a small test pattern with silent stereo audio at a
                // tiny bitrate. Because of -listen 1, it waits on the input address for the player
                // to connect.
                session.FakeListenerProcess = UIViews.LiveAnalysis.LiveAnalysisViewModel.LaunchFfmpegProcess(
                    $"-hide_banner -f lavfi -i testsrc=size=256x144:rate=30 -f lavfi -i anullsrc=r=48000:cl=stereo -vcodec flv -b:v 1k -acodec aac -b:a 1k -f flv -listen 1 {viewModel.Input}",
                    msg => { }, flag => { });
            }

            // Snapshot everything the background open needs: the VM state may move on once we navigate away
            string videoFilepath = viewModel.VideoFilepath!;
            // OpenSourceWithRetry runs on the thread pool and its LiveStartStatus is kept on
            // session.StartTask. The analysis is created and saved here in parallel.
            session.StartTask = Task.Run(() => OpenSourceWithRetry(session, source, options, format, videoFilepath, bitrate));

            var analysis = DBVideoAnalysis.CreateNew();
            analysis.Type = DBVideoAnalysis.VaType.LiveAnalysis;
            analysis.Title = viewModel.AnalysisName;
            analysis.VideoFilePath = "Live -> " + viewModel.VideoFilepath;
            analysis.CreationDate = DateTime.Now;
            // With no action configuration selected, the id is stored as "?".
            analysis.ActionConfigurationId = viewModel.SelectedActionConfiguration != null
                ? viewModel.SelectedActionConfiguration.Id
                : "?";
            Settings.SettingsViewModel.AddDefaultPlaylistToNewAnalysis(analysis);
            var repo = viewModel.SelectedCloudAnalysisRepository;

            session.Analysis = analysis;
            // Streaming out is dropped when the product lacks it. A value shaped as five
            // hyphen-separated groups of four letters or digits, such as
            // "ab12-cd34-ef56-gh78-ij90", is treated as a YouTube stream key and prefixed with
            // YouTube's RTMP ingest address. Anything else is used as typed.
            if (!viewModel.IsStreamAvailableInProduct)
            {
                session.StreamToLink = null;
            }
            else if (!string.IsNullOrEmpty(viewModel.StreamToLink) && Regex.IsMatch(viewModel.StreamToLink, "^[A-Za-z0-9]{4}-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}$"))
            {
                session.StreamToLink = "rtmp://a.rtmp.youtube.com/live2/" + viewModel.StreamToLink;
            }
            else
            {
                session.StreamToLink = viewModel.StreamToLink;
            }

            // Saving happens while the source may still be opening in the background.
            var saveOk = await SaveAnalysisToRepo(repo, analysis);
            if (saveOk == true)
            {
                viewModel.NavigationService.ShowView("LiveAnalysis", session);
            }
            else
            {
                // The analysis could not be saved: abandon the background open.
                session.CancelAndCleanup();
                // CurrentSession is cleared only if no newer session has replaced this one in the
                // meantime.
                if (ReferenceEquals(CurrentSession, session))
                {
                    CurrentSession = null;
                }
                // The error box is posted to the UI thread.
                Dispatcher.UIThread.Post(async () =>
                {
                    await viewModel.DialogService.ShowOkMessageBox("An error occured!", "An error occured during creating new analysis");
                });
            }
        }

        /// <summary>
        /// Picks the output encoder name. On Windows, DirectShow capture uses flv and URLs use
        /// h264_mf. macOS uses h264_videotoolbox and every other platform uses flv, whatever the
        /// format.
        /// </summary>
        private static string GetVideoEncoder(string format)
        {
            string resultEnc;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (format.ToLower().Equals("dshow"))
                {
                    //capture devise
                    resultEnc = "flv";
                }
                else
                {
                    resultEnc = "h264_mf";
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                resultEnc = "h264_videotoolbox";
            }
            else
            {
                resultEnc = "flv";
            }
            return resultEnc;
        }

        /// <summary>
        /// Open the source, attach the encoder and start the player on a worker thread, retrying a failed
        /// open within the attempt or time budget.
        /// </summary>
        private async Task<UIViews.LiveAnalysis.LiveStartStatus> OpenSourceWithRetry(
            UIViews.LiveAnalysis.LiveSourceSession session, string source, Dictionary<string, string>? options,
            string format, string videoFilepath, string bitrate)
        {
            try
            {
                var player = session.SourcePlayer;
                // A non-empty format marks a capture device, and that decides which retry rule
                // applies.
                var isCaptureDevice = !string.IsNullOrEmpty(format);
                var watch = Stopwatch.StartNew();
                var attempt = 0;
                while (true)
                {
                    attempt++;
                    // Checked before each attempt, so a session cancelled while the previous try
                    // was running stops opening.
                    if (session.Cts.IsCancellationRequested == true)
                    {
                        return UIViews.LiveAnalysis.LiveStartStatus.Cancelled;
                    }

                    // A null source or null options are replaced with empty values.
                    await player.OpenVideo(source ?? string.Empty, options ?? new Dictionary<string, string>(), format, 1218816);
                    if (player.IsOpen() == true)
                    {
                        break;
                    }

                    // Capture devices retry while fewer than CAPTURE_OPEN_ATTEMPTS tries have been
                    // made: the first failure retries and the second ends with OpenFailed. URLs
                    // retry while under the 12 s budget. For example, if each failed open takes
                    // about 5 s, the tries ending near 5 s and 10.5 s are retried, and the third,
                    // ending past 12 s, is the last.
                    bool retry = isCaptureDevice
                        ? attempt < CAPTURE_OPEN_ATTEMPTS
                        : watch.ElapsedMilliseconds < SOURCE_OPEN_BUDGET_MS;
                    if (session.Cts.IsCancellationRequested || !retry)
                    {
                        viewModel.Logger.LogInfo($"* LiveSourceSession: open failed after {attempt} attempt(s) ({source})");
                        return session.Cts.IsCancellationRequested ? UIViews.LiveAnalysis.LiveStartStatus.Cancelled : UIViews.LiveAnalysis.LiveStartStatus.OpenFailed;
                    }

                    viewModel.Logger.LogInfo($"* LiveSourceSession: open attempt {attempt} failed, retrying ({source})");
                    try
                    {
                        // Cancellation during the pause ends the wait at once with Cancelled.
                        await Task.Delay(OPEN_RETRY_DELAY_MS, session.Cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        return UIViews.LiveAnalysis.LiveStartStatus.Cancelled;
                    }
                }

                // Cancellation is rechecked after opening and again after attaching the encoder.
                // Each time, the opened player is closed, so a replaced session does not go on to
                // record or play.
                if (session.Cts.IsCancellationRequested == true)
                {
                    player.CloseVideo();
                    return UIViews.LiveAnalysis.LiveStartStatus.Cancelled;
                }

                // The encoder writes to the snapshotted output path, using the bitrate string and
                // the encoder chosen for this format. A failure closes the player and reports
                // AttachFailed.
                if (player.AttachMediaEncoder(videoFilepath, GetVideoEncoder(format), bitrate, true, null) == false)
                {
                    viewModel.Logger.LogInfo("* LiveSourceSession: AttachMediaEncoder failed (" + videoFilepath + ")");
                    player.CloseVideo();
                    return UIViews.LiveAnalysis.LiveStartStatus.AttachFailed;
                }

                if (session.Cts.IsCancellationRequested == true)
                {
                    player.CloseVideo();
                    return UIViews.LiveAnalysis.LiveStartStatus.Cancelled;
                }

                // Playback starts only after open and attach have both succeeded.
                player.Play(null, null, 0, null, null);
                return UIViews.LiveAnalysis.LiveStartStatus.Opened;
            }
            catch (Exception e)
            {
                // Any exception becomes OpenFailed, after a best-effort close whose own errors are
                // ignored.
                viewModel.Logger.LogInfo("* LiveSourceSession: open threw: " + e.Message);
                try
                {
                    if (session.SourcePlayer.IsOpen() == true)
                    {
                        session.SourcePlayer.CloseVideo();
                    }
                }
                catch
                {
                }
                return UIViews.LiveAnalysis.LiveStartStatus.OpenFailed;
            }
        }

        /// <summary>
        /// Network inputs block forever in av_read_frame when the peer never answers - socket timeouts are
        /// stated explicitly so a dead RTSP/HTTP source fails well under the start budget
        /// </summary>
        private static Dictionary<string, string>? GetUrlFailFastOptions(string? source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return null;
            }

            var lower = source.ToLowerInvariant();
            if (lower.StartsWith("rtsp://") || lower.StartsWith("rtsps://"))
            {
                // RTSP gets both TCP transport and a 5 s timeout.
                return new Dictionary<string, string>
                {
                    { "rtsp_flags", "prefer_tcp" },//cameras usually answer over RTSP interleaved tcp only
                    { "timeout", "5000000" }//microseconds: no connection and no stream for 5s fails
                };
            }
            if (lower.StartsWith("http://") || lower.StartsWith("https://"))
            {
                return new Dictionary<string, string>
                {
                    { "rw_timeout", "5000000" }//microseconds
                };
            }
            if (lower.StartsWith("tcp://"))
            {
                return new Dictionary<string, string>
                {
                    { "timeout", "5000000" }//microseconds
                };
            }
            // SRT states the connect timeout in milliseconds and the read timeout in microseconds;
            // both come to 5 s.
            if (lower.StartsWith("srt://"))
            {
                return new Dictionary<string, string>
                {
                    { "connect_timeout", "5000" },//milliseconds
                    { "timeout", "5000000" }//microseconds
                };
            }
            if (lower.StartsWith("udp://"))
            {
                return new Dictionary<string, string>
                {
                    { "timeout", "5000000" }//microseconds
                };
            }
            return null;
        }

        /// <summary>
        /// Runs every check without returning early, so all invalid fields are found, then calls
        /// Validate. The result is false if any check failed.
        /// </summary>
        private bool IsFormValid()
        {
            bool isValid = true;

            ///Analysis Name Filed validate
            string dateNTimeString = "Live @ " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString();
            // A missing name becomes "Live @ " followed by the long date and time. An empty name
            // is kept and judged by IsValidAnalysisName.
            viewModel.AnalysisName = viewModel.AnalysisName ?? dateNTimeString;
            if (!viewModel.IsValidAnalysisName)
            {
                isValid = false;
            }

            if (!viewModel.IsValidVideoFilepath)
            {
                isValid = false;
            }

            if (!viewModel.IsInputValid)
            {
                isValid = false;
            }

            bool isLegalUri = viewModel.IsValidVideoCaptureDevice;
            // URL inputs must parse as an absolute Uri; a null or malformed input throws inside
            // the try and marks the form invalid. The check is skipped for capture devices and
            // when the stream description file input is shown.
            if (!isLegalUri && viewModel.IsStreamDescriptionFileInputVisible == false)
            {
                try
                {
                    new Uri(viewModel.Input!);
                }
                catch
                {
                    isValid = false;
                }
            }

            ///If video source is capture device - validate selected capture device and capture device frame format.
            if (isLegalUri)
            {
                // Capture devices also need a chosen capability and a valid audio choice.
                if (!viewModel.IsSelectedInputVideoCaptureDeviceCapability)
                {
                    isValid = false;
                }

                if (!viewModel.IsValidAudioCaptureDevice)
                {
                    isValid = false;
                }
            }

            if (!viewModel.IsValidOutputVideoBitrate)
            {
                isValid = false;
            }

            viewModel.Validate();
            return isValid;
        }

        /// <summary>
        /// Returns true only when Connect finishes with a null or empty message; any other message,
        /// or an exception, gives false.
        /// </summary>
        private static async Task<bool> ConnectToRepo(AnalysisRepository repo)
        {
            var result = false;
            try
            {
                string connectionResult = await repo.Connect(CancellationToken.None);
                if (string.IsNullOrEmpty(connectionResult))
                {
                    result = true;
                }
            }
            catch
            {
            }
            return result;
        }

        public static async Task<bool> SaveAnalysisToRepo(AnalysisRepository? repo, DBVideoAnalysis va)
        {
            AnalysisRepository? analysisRepository;
            var saveResult = false;

            // A null repository falls back to the application's current one.
            if (repo == null)
            {
                // Fall back to the application's current repository
                repo = VideoAnalyserApplication.AnalysisRepo;
            }

            if (repo != null && va != null)
            {
                try
                {
                    bool isValid = true;
                    // Only a repository whose name differs from the current one is connected
                    // first. A failed connection leaves the result false.
                    if (repo != null && repo.GetName() != VideoAnalyserApplication.AnalysisRepo.GetName())
                    {
                        isValid = await ConnectToRepo(repo);
                    }
                    if (isValid == true)
                    {
                        // The chosen repository becomes the application's current one by its index
                        // in AnalysisRepos. The save is then registered as its SaveFunction, which
                        // writes the analysis to "<id>.<extension>" when invoked, and SaveAll runs
                        // after that.
                        VideoAnalyserApplication.AnalysisRepoIndex = VideoAnalyserApplication.AnalysisRepos.IndexOf(repo);
                        analysisRepository = VideoAnalyserApplication.AnalysisRepo;
                        analysisRepository.SaveFunction = async () => await analysisRepository.Save(va, new StorageInterfaces.StoragePath(new[] { va.Id.ToString() + "." + analysisRepository.Extension }), new CancellationToken());
                        repo.SaveAll();
                        saveResult = true;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Exceptions, a null repository and a null analysis all return false.
            return saveResult;
        }
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs.CustomUserControl;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.VideoPlayer
{
    // Recovery state for a resolver-served link video that failed to open (e.g. a yt-dlp regression). Install or update the resolver, retry once,
    // and report the resulting failure only when recovery could not act or its retry also failed.
    public sealed class LinkOpenRecovery
    {
        // Single packed word, low 2 bits = phase, bits above = generation (monotonic, wraps): success advances the generation and clears the phase in
        // one CAS, so a straggling recovery from before a later open can never observe the new open's (Idle) phase and report over it.
        public enum Phase
        {
            Idle = 0,
            Recovering = 1,
            RetriedOnce = 2,
            Reported = 3,
        }

        const int PhaseBits = 2;
        /// <summary>
        /// With 2 phase bits the mask is 3, so generations step by 4: packed state 9 is generation
        /// 8 in phase Recovering.
        /// </summary>
        const int PhaseMask = (1 << PhaseBits) - 1;

        static Phase PhaseOf(int s) => (Phase)(s & PhaseMask);
        static int Pack(int gen, Phase p) => gen | (int)p;
        static int GenOf(int s) => s & ~PhaseMask;
        /// <summary>
        /// Adding 4 and masking both moves to the next generation and resets the phase to Idle,
        /// e.g. 11 becomes 12. On overflow it wraps to negative values, which still compare
        /// correctly for equality.
        /// </summary>
        static int NextGen(int s) => (s + (1 << PhaseBits)) & ~PhaseMask;

        int state = 0;

        public Phase State => PhaseOf(Volatile.Read(ref state));

        // True while no open has superseded the given recovery ticket (its generation is still current).
        public bool IsCurrent(int ticket) => GenOf(Volatile.Read(ref state)) == ticket;

        // True for a player link the yt-dlp resolver path serves: an http(s) URL that is neither an HLS .m3u8 nor a Nextcloud share
        // nor a PixelLot share link.
        public static bool IsRecoverableLink(string source)
            => !string.IsNullOrEmpty(source) &&
               (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) &&
               !source.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) &&
               Nornevia.VideoPlayer.ResolveNextcloudShare(source) == null && !PixellotShare.IsShareLink(source);

        // Starts one recovery attempt in the background; true while recovery is in flight (started here or already running),
        // false once it has already retried or reported.
        public bool TryBegin(Func<Func<bool>, Task> reopen, Action<string> reportStatus, Action<string> log)
        {
            var cur = Volatile.Read(ref state);
            var phase = PhaseOf(cur);
            // A second failure while a recovery is running joins that attempt instead of starting
            // another.
            if (phase == Phase.Recovering) return true; // coalesce into the in-flight attempt
            if (phase == Phase.RetriedOnce || phase == Phase.Reported) return false;
            var ticket = GenOf(cur);
            // A lost CAS means another caller changed the state first; true is returned as if that
            // attempt were running, even if it was a reset.
            if (Interlocked.CompareExchange(ref state, Pack(ticket, Phase.Recovering), cur) != cur) return true;
            _ = Task.Run(async () =>
            {
                try
                {
                    // Open the in-app installer when the resolver is missing on a supported platform, otherwise run a normal update.
                    var openInstaller = OncePyManager.IsPlatformSupported && !YtDlpManager.IsCustomFlowSelected && !YtDlpManager.IsResolverInstalledFast;
                    var resolverReady = true;
                    if (openInstaller)
                    {
                        log("* LinkOpenRecovery: resolver not installed - opening the in-app installer");
                        reportStatus?.Invoke(Labels.GetLabel("LinkRecovery_ResolverMissing"));
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            var ui = new YTdlpInstaller();
                            ui.Styles.Add(new Avalonia.Styling.Style(s => s.OfType<TextBlock>())
                            {
                                Setters = { new Avalonia.Styling.Setter(TextBlock.ForegroundProperty, Application.Current?.FindResource("OnceColor-White")) },
                            });
                            ui.InstallButtonText = Labels.GetLabel("YTDLP_AutomaticInstalation_InstallButtonText");
                            ui.UpdateButtonText = Labels.GetLabel("YTDLP_AutomaticInstalation_UpdateButtonText");
                            ui.CloseRequested += () => VideoAnalyserApplication.DialogService.CloseDialog();
                            var dlg = new CustomUserControlDialog(ui, Labels.GetLabel("YTDLP_AutomaticInstalationWindowTitleLabel"), () => VideoAnalyserApplication.DialogService.CloseDialog());
                            await VideoAnalyserApplication.DialogService.ShowDialogTask(dlg, false);
                        });
                        // Readiness is checked again after the dialog closes, since the user may
                        // have closed it without installing.
                        resolverReady = YtDlpManager.IsResolverInstalledFast; // dialog closed: does the resolver exist now?
                    }
                    else
                    {
                        log("* LinkOpenRecovery: link video failed, updating yt-dlp and retrying once");
                        reportStatus?.Invoke(Labels.GetLabel("LinkRecovery_UpdatingResolver"));
                        var (ran, ok, _) = await YtDlpManager.UpdateAsync(log); // quiet=false: we are already off the main thread
                        log($"* LinkOpenRecovery: yt-dlp update ran={ran} ok={ok}");
                        resolverReady = ok;
                    }

                    // Cleared even when the update failed, so the reopen does not reuse a
                    // resolution cached from the failing resolver.
                    YtDlpManager.ClearResolveCache();

                    // Abandon silently once a newer open or a rendered frame supersedes this recovery.
                    if (!IsCurrent(ticket))
                    {
                        log("* LinkOpenRecovery: abandoned (superseded by a newer open or a rendered frame)");
                        return;
                    }
                    reportStatus?.Invoke(Labels.GetLabel(resolverReady ? "LinkRecovery_Retrying" : "LinkRecovery_UpdateFailed"));
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        // Done on the UI thread right before reopen, so a newer open between the
                        // IsCurrent check and here stops the retry instead of being overwritten.
                        if (Interlocked.CompareExchange(ref state, Pack(ticket, Phase.RetriedOnce), Pack(ticket, Phase.Recovering)) != Pack(ticket, Phase.Recovering))
                        {
                            log("* LinkOpenRecovery: abandoned (superseded before reopen)");
                            return;
                        }
                        // The delegate gets a live currency check so it can stop partway if a
                        // newer open supersedes this attempt.
                        await reopen(() => IsCurrent(ticket));
                        var isCurrent = IsCurrent(ticket);
                        if (!isCurrent) log("* LinkOpenRecovery: superseded during reopen; delegate closed the session");
                    });
                }
                catch (Exception e)
                {
                    // Re-arm a failed recovery to RetriedOnce only if no open superseded it meanwhile, so a later failure can report normally.
                    Interlocked.CompareExchange(ref state, Pack(ticket, Phase.RetriedOnce), Pack(ticket, Phase.Recovering));
                    // Leaving Recovering on an exception is needed, or TryBegin would keep merging
                    // into an attempt that no longer runs.
                    log("* LinkOpenRecovery: recovery attempt threw: " + e);
                }
            });
            return true;
        }

        // Claim the single error report once the recovery has retried; returns its ticket, or false if no retry is pending or it was already reported.
        public bool TryMarkReported(out int ticket)
        {
            while (true)
            {
                var cur = Volatile.Read(ref state);
                ticket = GenOf(cur);
                if (PhaseOf(cur) != Phase.RetriedOnce) return false;
                // A lost CAS only means the state moved on; the loop reads again and gives up
                // unless the phase is still RetriedOnce.
                if (Interlocked.CompareExchange(ref state, Pack(GenOf(cur), Phase.Reported), cur) == cur) return true;
            }
        }

        // Called when a render is confirmed: retire the recovery silently. Advancing the generation makes the recovery task's IsCurrent checks
        // fail and its terminal setters (which CAS against the ticket's Pack(ticket, Recovering) value) no-ops.
        public void NotifySuccess()
        {
            int cur;
            do
            {
                cur = Volatile.Read(ref state);
                // Idle has no recovery to retire, and leaving the generation alone here avoids
                // invalidating tickets for no reason.
                if ((int)PhaseOf(cur) == (int)Phase.Idle) return;
            }
            while (Interlocked.CompareExchange(ref state, NextGen(cur), cur) != cur);
        }

        // Back to Idle on an unrelated new open, advancing the generation so an in-flight recovery task notices and reports nothing.
        public void Reset()
        {
            int cur;
            do
            {
                cur = Volatile.Read(ref state);
            }
            while (Interlocked.CompareExchange(ref state, NextGen(cur), cur) != cur);
        }
    }
}

using System;
using System.Diagnostics;

namespace Once.VideoAnalyser.Infrastructure;

/// <summary>
/// Keeps the computer (and, when asked, the display) from going to sleep while a lease is held,
/// e.g. during a live recording. On Linux the lease is a systemd-inhibit process; elsewhere, and
/// where that program is missing, the lease does nothing.
/// </summary>
public static class KeepAwake
{
    public static IDisposable Acquire(string reason, bool keepDisplayAwake, Action<string>? log)
    {
        if (!OperatingSystem.IsLinux())
            return new Lease(null);
        try
        {
            var psi = new ProcessStartInfo("systemd-inhibit")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in new[] { "--what=" + (keepDisplayAwake ? "idle:sleep" : "sleep"), "--who=AlraLia", "--why=" + reason, "--mode=block", "sleep", "infinity" })
                psi.ArgumentList.Add(a);
            return new Lease(Process.Start(psi));
        }
        catch (Exception e)
        {
            log?.Invoke("KeepAwake: " + e.Message);
            return new Lease(null);
        }
    }

    private sealed class Lease(Process? inhibitor) : IDisposable
    {
        public void Dispose()
        {
            try { if (inhibitor is { HasExited: false }) inhibitor.Kill(); } catch { }
            inhibitor?.Dispose();
        }
    }
}

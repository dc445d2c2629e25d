// Stand-in for the ffmpeg helpers of the maker's native media engine (Nornevia). The engine bundles
// its own ffmpeg in the "mio" folder; here the configured program is used when it exists, else the
// ffmpeg/ffprobe programs on PATH (Debian's).
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Nornevia;

public static class FFmpegUtils
{
    internal static string FFmpegPath { get; private set; } = "ffmpeg";
    internal static string FFprobePath { get; private set; } = "ffprobe";

    public static void Configure(string ffmpegPath)
    {
        if (!File.Exists(ffmpegPath))
            return;
        FFmpegPath = ffmpegPath;
        var probe = Path.Combine(Path.GetDirectoryName(ffmpegPath) ?? "", OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe");
        if (File.Exists(probe))
            FFprobePath = probe;
    }

    internal static Process Start(string program, IEnumerable<string> args, bool stdin = false, bool stdout = true, bool stderr = true)
    {
        var psi = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            RedirectStandardInput = stdin,
            RedirectStandardOutput = stdout,
            RedirectStandardError = stderr,
            CreateNoWindow = true,
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    /// <summary>Runs a program to its end and returns its exit code and standard output.</summary>
    internal static (int code, string output) Run(string program, IEnumerable<string> args, Action<string>? log = null)
    {
        using var p = Start(program, args);
        var err = p.StandardError.ReadToEndAsync();
        var outp = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(60000))
        {
            try { p.Kill(true); } catch { }
            log?.Invoke($"{program}: timed out");
            return (-1, "");
        }
        if (p.ExitCode != 0)
            log?.Invoke($"{program}: {err.Result.Trim()}");
        return (p.ExitCode, outp.Result);
    }

    /// <summary>Devices (a format is given), SDP files and stream addresses: sources read as they come.</summary>
    internal static bool IsLive(string path, string? format) =>
        !string.IsNullOrEmpty(format) || path.EndsWith(".sdp", StringComparison.OrdinalIgnoreCase)
        || Regex.IsMatch(path, "^(rtmps?|rtsp|srt|udp|rtp|tcp)://", RegexOptions.IgnoreCase);

    /// <summary>Input options of the callers (avoptions, format) as ffmpeg arguments.</summary>
    internal static List<string> InputArgs(Dictionary<string, string>? options, string? format)
    {
        var args = new List<string>();
        foreach (var kv in options ?? [])
            args.AddRange(["-" + kv.Key, kv.Value]);
        if (!string.IsNullOrEmpty(format))
            args.AddRange(["-f", format]);
        return args;
    }
}

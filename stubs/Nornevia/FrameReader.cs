// Stand-in for the frame reader of the maker's native media engine (Nornevia); only the duration
// probe is called. Uses ffprobe.
using System.Globalization;

namespace Nornevia;

public static class FrameReader
{
    /// <returns>the media duration in seconds, 0 when it cannot be read</returns>
    public static double GetDuration(string path, Action<string>? log = null, Dictionary<string, string>? options = null)
    {
        try
        {
            // A recording still being written has no duration yet: the time of its last packet
            // is the duration so far.
            foreach (string entry in new[] { "format=duration", "packet=pts_time" })
            {
                var args = FFmpegUtils.InputArgs(options, null);
                args.AddRange(["-v", "error", "-show_entries", entry, "-of", "default=noprint_wrappers=1:nokey=1", path]);
                var (code, output) = FFmpegUtils.Run(FFmpegUtils.FFprobePath, args, log);
                if (code != 0)
                    break;
                if (double.TryParse(output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .LastOrDefault(l => l != "N/A"), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    return d;
            }
        }
        catch (Exception e)
        {
            log?.Invoke("GetDuration: " + e.Message);
        }
        return 0;
    }
}

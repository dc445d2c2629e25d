// Stand-in for the frame reader of the maker's native media engine (Nornevia); only the duration
// probe is called. Uses ffprobe.
using System.Globalization;

namespace Nornevia;

public static class FrameReader
{
    /// <returns>the media duration in seconds, 0 when it cannot be read</returns>
    public static double GetDuration(string path, Action<string>? log = null, Dictionary<string, string>? options = null)
    {
        var args = FFmpegUtils.InputArgs(options, null);
        args.AddRange(["-v", "error", "-show_entries", "format=duration", "-of", "default=noprint_wrappers=1:nokey=1", path]);
        try
        {
            var (code, output) = FFmpegUtils.Run(FFmpegUtils.FFprobePath, args, log);
            if (code == 0 && double.TryParse(output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                return d;
        }
        catch (Exception e)
        {
            log?.Invoke("GetDuration: " + e.Message);
        }
        return 0;
    }
}

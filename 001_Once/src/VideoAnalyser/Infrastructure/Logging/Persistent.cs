namespace Once.VideoAnalyser.Infrastructure.Logging;

/// <summary>
/// Values that stay the same for the whole run of the process.
/// </summary>
public static class Persistent
{
    /// <summary>
    /// Local time at which the process started; session lengths are measured from it.
    /// </summary>
    public static DateTime AppStartTime { get; } = System.Diagnostics.Process.GetCurrentProcess().StartTime;
}

using NLog;
using NLog.Config;
using NLog.Targets;
using Once.VideoAnalyser.Infrastructure.Resources;

namespace Once.VideoAnalyser.Infrastructure.Logging;

/// <summary>
/// Sets up NLog once per process: one log file per session in the log folder of the data
/// directory (ResourceManager.GetLogPath).
/// </summary>
public static class NLogSetup
{
    private static readonly object gate = new();
    private static bool configured;

    public static void EnsureConfigured()
    {
        lock (gate)
        {
            if (configured)
            {
                return;
            }
            configured = true;

            var config = new LoggingConfiguration();
            const string layout = "${longdate}|${level:uppercase=true}|${logger}|${message}${onexception:${newline}${exception:format=tostring}}";
            var file = new FileTarget("file")
            {
                FileName = ResourceManager.GetLogPath(),
                Layout = layout,
                KeepFileOpen = false,
            };
            config.AddRule(LogLevel.Info, LogLevel.Fatal, file);
            LogManager.Configuration = config;
        }
    }
}

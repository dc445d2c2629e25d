using NLog;

namespace Once.VideoAnalyser.Infrastructure.Logging;

/// <summary>
/// Writes to the local NLog log under the name of <typeparamref name="T"/>. There is no remote
/// log server here, so LogToRemote also writes to the local log.
/// </summary>
public class DefaultLogger<T> : ILogger<T>
{
    private readonly Logger logger;

    public DefaultLogger()
    {
        NLogSetup.EnsureConfigured();
        logger = LogManager.GetLogger(typeof(T).Name);
    }

    public void LogInfo(string message)
    {
        logger.Info(message);
    }

    public void LogException(Exception exception, string source)
    {
        logger.Error(exception, source);
    }

    public void LogToRemote(string logEvent, string message)
    {
        logger.Info("[remote] {0}: {1}", logEvent, message);
    }
}

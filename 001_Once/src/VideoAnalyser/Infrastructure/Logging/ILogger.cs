namespace Once.VideoAnalyser.Infrastructure.Logging;

/// <summary>
/// Log sink of one class; the type argument names the logger.
/// </summary>
public interface ILogger<T>
{
    void LogInfo(string message);
    void LogException(Exception exception, string source);
    void LogToRemote(string logEvent, string message);
}

// Stand-in for the maker's usage analytics client (events sent to an analytics service).
// No such service can be reached from here: events are dropped.
namespace Once.VideoAnalyser.GoogleAnalytics;

public sealed class AnalyticsProvider
{
    public static AnalyticsProvider Instance { get; } = new();

    public void SendEvent(string category, string action, string label = null, bool nonInteraction = false)
    {
    }
}

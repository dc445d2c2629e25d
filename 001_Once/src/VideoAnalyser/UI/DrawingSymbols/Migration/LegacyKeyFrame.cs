using SkiaSharp;

namespace Once.VideoAnalyser.UI.DrawingSymbols.Migration
{
    /// <summary>A legacy key: a time and the position at that time</summary>
    public class LegacyKeyFrame
    {
        /// <summary>
        /// Time in seconds, in the same units as the decoded frame times the trackers produce.
        /// </summary>
        public double Time { get; set; }
        public SKPoint Position { get; set; }
    }
}

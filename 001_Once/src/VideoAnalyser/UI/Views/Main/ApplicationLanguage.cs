/*
 * Holds one language choice: a name to display and the culture it selects.
 */
using System.Globalization;

namespace Once.VideoAnalyser.UI.Views.Main
{
    public class ApplicationLanguage
    {
        public string DisplayName { get; set; }
        public CultureInfo Culture { get; set; }
    }
}

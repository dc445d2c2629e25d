using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Windows.LicenceActivation
{
    /// <summary>
    /// Sport entry whose SportType selects its icon.
    /// </summary>
    public class Sport
    {
        public string Name { get; set; }
        public string SportType { get; set; }

        /// <summary>
        /// Connects the UI Control to the logical sport icon (StringToIImageResolver) based on sportType
        /// </summary>
        public string ImageKeyForSport
        {
            get
            {
                // Returns a key of the form "type|brush", e.g. "Football|OnceColor-GreyLight", or
                // an empty string when no icon exists for the type.
                if (!string.IsNullOrEmpty(SportType) && StringToIImageResolver.IsIconAvailable(SportType))
                {
                    return $"{SportType}|OnceColor-GreyLight";
                }
                return string.Empty;
            }
        }
    }
}

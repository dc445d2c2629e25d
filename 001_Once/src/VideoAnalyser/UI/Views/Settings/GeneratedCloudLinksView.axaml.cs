/*
 * Wraps one generated cloud link entry for display. The constructor keeps the text before the
 * first tab as the link and looks for a yyyy-MM-dd_HH-mm-ss timestamp in the whole raw string.
 * Both setters also raise change notifications for the matching derived property, so bindings to
 * DateTimeDisplay and GeneratedLinkShort refresh with them.
 */
namespace Once.VideoAnalyser.UI.Views.Settings;

using System;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Once.VideoAnalyser.UI.Common;

public class GeneratedCloudLinksViewModel : ViewModelBase
{
    private DateTime dateGenerated = DateTime.MinValue;

		public DateTime DateGenerated
		{
				get { return dateGenerated; }
				set { dateGenerated = value; OnPropertyChanged(); OnPropertyChanged(nameof(DateTimeDisplay)); }
		}

    public string DateTimeDisplay
    {
        get
        {
            // MinValue means no timestamp was found, so the date column stays blank.
            if (DateGenerated == DateTime.MinValue) return string.Empty;
            return DateGenerated.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private string generatedLink = string.Empty;

    public string GeneratedLink
    {
        get { return generatedLink; }
        set { generatedLink = value; OnPropertyChanged(); OnPropertyChanged(nameof(GeneratedLinkShort)); }
    }
    public string GeneratedLinkShort
    {
        get {
            string linkShort = string.Empty;
            if (!string.IsNullOrEmpty(GeneratedLink))
            {
                // new Uri throws when a non-empty link is not an absolute URI.
                var uri = new Uri(GeneratedLink);
                // GetLeftPart(Authority) keeps only the scheme and authority and drops the path,
                // query and fragment, so every link from one host shortens to the same text.
                var urlWithoutQuery = uri.GetLeftPart(UriPartial.Authority);

                linkShort = urlWithoutQuery.Substring(0, urlWithoutQuery.Length) + " ...";
            }
            return linkShort;
        }
    }
    public GeneratedCloudLinksViewModel(string generatedLink)
    {
        // A null argument throws here. A string without a tab is kept whole.
        GeneratedLink = generatedLink.Split('\t')[0];
        // The raw string is searched, not the trimmed link, so a timestamp after the tab is still
        // found.
        DateGenerated = extractDateGeneratedFromLink(generatedLink);
    }

    private DateTime extractDateGeneratedFromLink(string link)
    {
        var date = DateTime.MinValue;
        if (!string.IsNullOrEmpty(link))
        {
            Match match = Regex.Match(
                link,
                @"(\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2})"
            );

            // When there is no match, the result stays MinValue. A match with out-of-range parts,
            // such as month 13, makes ParseExact throw.
            if (match.Success)
                date = DateTime.ParseExact(
                    match.Value,
                    "yyyy-MM-dd_HH-mm-ss",
                    System.Globalization.CultureInfo.InvariantCulture
                );
        }
        return date;
    }
}

namespace Once.VideoAnalyser.UI.Windows.LicenceActivation;

/// <summary>
/// Sports the user can pick as the default; the names are stored in the "DefaultSportType"
/// setting and must match the sport folders of the seed spreadsheets.
/// </summary>
public enum SportType
{
    Handball,
    Football,
    Futsal,
    Basketball,
    AmericanFootball,
    IceHockey,
    Other,
    Rugby,
    FlagFootball,
    Badminton,
}

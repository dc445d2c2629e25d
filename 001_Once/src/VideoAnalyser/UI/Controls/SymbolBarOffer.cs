namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Which symbol bar sections a frontend offers on this device.
/// </summary>
internal readonly record struct SymbolBarOffer(
    bool Track,
    bool Terrain,
    bool Steps,
    bool OnVideo,
    bool FieldMapping,
    bool Overlay,
    bool Static);

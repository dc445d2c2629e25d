namespace Once.Drawing.Rendering;

/// <summary>
/// Factors & suffixes converting metres & metres-per-second into the distance/speed units.
/// </summary>
public sealed record MeasureUnits(double DistanceFactor, string DistanceSuffix, double SpeedFactor, string SpeedSuffix)
{
    /// <summary>SI metres and km/h.</summary>
    public static readonly MeasureUnits Metric = new(1d, "m", 3.6d, "km/h");
    /// <summary>Feet and miles per hour.</summary>
    public static readonly MeasureUnits Feet = new(3.280839895d, "ft", 2.2369362921d, "mph");
    /// <summary>Yards and miles per hour.</summary>
    public static readonly MeasureUnits Yards = new(1.0936132983d, "yd", 2.2369362921d, "mph");
    
    /// <returns>Formatted one decimal distance, eg 123.4 m</returns>
    public string FormatDistance(double metres) => (Math.Round(metres * DistanceFactor, 1)).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " " + DistanceSuffix;
    
    /// <returns>Formatted one decimal speed, eg 12.3 km/h</returns>
    public string FormatSpeed(double metresPerSecond) => (Math.Round(metresPerSecond * SpeedFactor, 1)).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " " + SpeedSuffix;
    
    /// <returns>Placeholder distance, eg ?? m</returns>
    public string UnmappableDistance => "?? " + DistanceSuffix;
   
    /// <returns>Placeholder distance, eg ??? m</returns>
    public string NoMapDistance => "??? " + DistanceSuffix;
    
    /// <returns>Placeholder speed, eg ?? km/h</returns>
    public string UnmappableSpeed => "?? " + SpeedSuffix;
    
    /// <returns>Placeholder speed, eg ??? km/h</returns>
    public string NoMapSpeed => "??? " + SpeedSuffix;
}

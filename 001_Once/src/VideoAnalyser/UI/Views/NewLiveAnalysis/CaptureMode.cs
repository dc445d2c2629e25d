using System;
using System.Collections.Generic;
using System.Linq;

namespace Once.VideoAnalyser.UI.Views.NewLiveAnalysis;

/// <summary>
/// One capture configuration a webcam supports: a pixel size and a framerate.
/// </summary>
public sealed record CaptureMode(int Width, int Height, double Fps)
{
    /// <summary>Sentinel meaning "let the device choose".</summary>
    public static readonly CaptureMode DeviceDefault = new(0, 0, 0);

    /// <summary>
    /// Either side being zero counts as default, so a half-filled mode shows as "Device default".
    /// </summary>
    public bool IsDeviceDefault => Width == 0 || Height == 0;

    /// <summary>
    /// Invariant culture keeps the fps decimal point fixed across locales, e.g. "1280 x 720 @ 29.97
    /// fps".
    /// </summary>
    public string Label => IsDeviceDefault
        ? "Device default"
        : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Width} x {Height} @ {Fps:0.##} fps");

    /// <summary>Selector display: resolution plus fps, e.g. "1920 x 1080 @ 25 fps".</summary>
    public override string ToString() => Label;

    /// <summary>
    /// Drop duplicate resolution/fps pairs and sort best-first (resolution area, then fps) so the
    /// top of the list is the device's preferred mode. Duplicates are keyed on the rounded (w, h, fps).
    /// </summary>
    public static List<CaptureMode> Normalize(IEnumerable<CaptureMode> modes)
        => modes
            .DistinctBy(m => (m.Width, m.Height, Math.Round(m.Fps, 2)))
            .OrderByDescending(m => (long)m.Width * m.Height)
            .ThenByDescending(m => m.Fps)
            .ToList();

    /// <summary>
    /// The mode to select when a device's capabilities load: the first mode of at most 1080p
    /// with a 24–30 fps framerate, else any mode at ≤ 1080p, else the top of the list.
    /// </summary>
    public static CaptureMode? PickDefault(IReadOnlyList<CaptureMode> modes)
        => modes.FirstOrDefault(m => m.Height <= 1080 && Math.Round(m.Fps) is >= 24 and <= 30)
           ?? modes.FirstOrDefault(m => m.Height <= 1080)
           ?? modes.FirstOrDefault();
}

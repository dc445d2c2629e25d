using System;
using System.Collections.Generic;

using Once.CoachBoard;
using Once.Drawing;
using Once.Drawing.Capabilities;
using Once.Drawing.Effects;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;

using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

internal static class SymbolBar
{
    /// <summary>How far one step of the bar reaches, in seconds of the video.</summary>
    public const double StepSeconds = 0.2;

    /// <summary>Which buttons the bar shows for this symbol.</summary>
    public static SymbolBarOffer OfferFor(DrawingSymbol symbol,
        PauseTimeline pauses, bool track, bool terrain, bool overlay)
    {
        // A symbol with samples of its own is stepped within its data, whatever pause hosts it.
        var samples = symbol.DataExtent(pauses.FrameSeconds).HasValue;
        // A symbol no pause hosts lives on the video itself, so it counts as timed too.
        var timed = samples || pauses.HostOf(symbol) == null;
        var trackable = symbol is ITrackable;
        var convertible = trackable || symbol is IOverlayable;
        // Overlay needs samples or an untimed symbol; static needs samples or a timed one.
        return new SymbolBarOffer(track && trackable, terrain && trackable, samples,
            timed, NeedsTerrain(symbol), overlay && convertible && (samples || !timed),
            convertible && (samples || timed));
    }

    /// <summary>
    /// Each member is entitled independently. A button only applies when every
    /// selected symbol has it; field mapping applies when any of them needs it.
    /// </summary>
    public static SymbolBarOffer OfferFor(IReadOnlyList<DrawingSymbol> members,
        PauseTimeline pauses, Func<DrawingSymbol, bool> track,
        Func<DrawingSymbol, bool> terrain, Func<DrawingSymbol, bool> overlay)
    {
        // Every button starts entitled so each member can only withdraw it; field mapping starts
        // off so any member can add it. With no members, every button but field mapping is
        // offered.
        var offer = new SymbolBarOffer(true, true, true, true, false, true, true);
        foreach (var member in members)
        {
            var mine = OfferFor(member, pauses, track(member), terrain(member), overlay(member));
            offer = new SymbolBarOffer(offer.Track && mine.Track, offer.Terrain && mine.Terrain,
                offer.Steps && mine.Steps, offer.OnVideo && mine.OnVideo,
                offer.FieldMapping || mine.FieldMapping,
                offer.Overlay && mine.Overlay, offer.Static && mine.Static);
        }
        return offer;
    }

    /// <summary>
    /// True when the symbol or any one of its effects needs the terrain.
    /// </summary>
    public static bool NeedsTerrain(DrawingSymbol symbol)
    {
        if (symbol is INeedsTerrain)
            return true;
        foreach (var effect in symbol.Effects)
        {
            if (effect is INeedsTerrain)
                return true;
        }
        return false;
    }

    /// <summary>The keys of the offered buttons, in order.</summary>
    public static List<string> TrackingKeys(SymbolBarOffer offer)
    {
        // The order here is the order the buttons appear in.
        var buttons = new List<string>();
        if (offer.Track)
            buttons.Add("track");
        if (offer.FieldMapping)
            buttons.Add("fieldMapping");
        if (offer.Terrain)
            buttons.Add("terrain");
        if (offer.Overlay)
            buttons.Add("overlay");
        if (offer.Static)
            buttons.Add("static");
        return buttons;
    }

    /// <summary>The offered keys that are not buttons on the bar itself.</summary>
    public static List<string> MenuKeys(SymbolBarOffer offer)
        => TrackingKeys(offer).FindAll(key => Array.IndexOf(BarButtons, key) < 0);

    private static readonly string[] BarButtons = ["track", "overlay"];

    /// <summary>The time a step reaches, or null when it stays where it is.</summary>
    /// <param name="window">What the video is showing; it never leaves it, unless pinned.</param>
    /// <param name="action">Where the symbol exists; it never leaves its life.</param>
    /// <param name="direction">Forward, or back.</param>
    /// <param name="tolerance">How near counts as the same place, in seconds.</param>
    public static TimelineTime? StepTarget(TimelineWindow window,
        (double From, double To) action, TimelineTime now, int direction, double tolerance)
    {
        // Clamping to the action first keeps the step inside the symbol's life; with now at 3.1,
        // forward and an action ending at 3.2, the target is 3.2, not 3.3.
        var time = new TimelineTime(Math.Clamp(now.Video + direction * StepSeconds, action.From, action.To), 0);
        // An unpinned window edge wins over the action, so the target can still land outside the
        // action when the two do not overlap.
        if (!window.IsFromPinned && time < window.From)
            time = window.From;
        if (!window.IsToPinned && time > window.To)
            time = window.To;
        // A step smaller than the tolerance, such as one already pressed against an edge, reports
        // no move.
        return Math.Abs(time.Video - now.Video) > tolerance ? time : null;
    }

    /// <summary>
    /// The position whose point is closest to a press.
    /// Horizontal distances are scaled by the aspect.
    /// </summary>
    public static int? NearestPoint(IReadOnlyList<SKPoint> points, SKPoint press, float aspect)
    {
        // Stays null for an empty list.
        int? best = null;
        var bestDistance = float.MaxValue;
        for (var i = 0; i < points.Count; i++)
        {
            var dx = (points[i].X - press.X) * aspect;
            var dy = points[i].Y - press.Y;
            // Squared distance is enough to compare, so no square root is taken.
            var distance = dx * dx + dy * dy;
            // Strictly less keeps the first of equally near points.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }
        return best;
    }
}

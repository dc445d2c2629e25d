/*
 * Declares nested data types for the symbols timeline view: a lazily rebuilt list of collapsed
 * pause spans, the cached state behind it, rows holding a symbol, effect or property track with
 * their grouped keyframes, and immutable per-draw snapshots of clips and keys. CollapsedPauses
 * rebuilds its list through CollapsedKept on first use or after Invalidate, passing the previous
 * cache along.
 */
using Avalonia.Controls;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Timeline;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SymbolsTimelineView : UserControl
{
    internal sealed class CollapsedPauses
    {
        bool stale = true;
        CollapsedCache? cache;
        public void Invalidate()
        {
            // Only marks the list stale; the rebuild waits until the next List call.
            stale = true;
        }
        public List<(double First, double Last)> List(Func<PauseTimeline> pauses, Func<PauseInterval, bool> collapsed)
        {
            // The pauses delegate is only invoked here, so the timeline is not fetched while the
            // cache is current.
            if (stale || cache == null)
            {
                cache = CollapsedKept(cache, pauses(), collapsed);
                stale = false;
            }
            return cache.List;
        }
    }
    internal sealed record CollapsedCache(PauseTimeline Map, IReadOnlyList<SpeedSegment> Segments, double FrameSeconds, (double First, double Last, bool Collapsed)[] Key, List<(double First, double Last)> List);
    private sealed class KeyGroup
    {
        public double Presentation;
        public bool AnyAuto;
        public bool AnyCollapsed;
        public List<(PropertyTrack Track, PropertyKeyFrame Key)> Items = new();
    }
    private sealed class Row
    {
        public DrawingSymbol? Symbol;
        public double PresentationStart;
        public double PresentationEnd;
        public int KeyMoments;
        public DrawingEffectBase? Effect;
        public TrackRows.Row? Track;
        public DrawingEffectBase? OfEffect;
        /// <summary>
        /// A row with neither an effect nor a track counts as a symbol row, whether or not Symbol
        /// is set.
        /// </summary>
        public bool IsSymbol => Effect == null && Track == null;
        public List<KeyGroup> Keys = new();
        public List<KeyGroup> LockedKeys = new();
    }

    /// <summary>
    /// Only the first six values are required; the rest default to off, empty, zero or null.
    /// </summary>
    private sealed record ClipSnap(double X0, double X1, bool Selected, string Label, SKBitmap? Thumb, (double Width, double Height)? Data, bool Shown = false, string Detail = "", double IntroPx = 0, double OutroPx = 0, bool? EffectRowsShown = null, SKPath? ToolIcon = null, bool Hovered = false, SKColor? Color = null, double FullRowPx = 0, bool Locked = false);
    private sealed record KeySnap(double X, bool Auto, bool Selected, int Count, bool Collapsed, KeyInterpolation? Mode, bool Locked = false);
}

/*
 * Declares immutable nested records holding snapshot values for the timeline control's rows,
 * tracks, effect clips and bands.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Once.Drawing.Timeline;
using SkiaSharp;
using ReactiveUI;

namespace Once.VideoAnalyser.UI.Controls
{
    internal sealed partial class SymbolsTimelineView : UserControl
    {
        private sealed record EffectClipSnap(double X0, double X1, bool Selected, bool Pinned, bool Ghost, bool Locked = false);
        private sealed record RowSnap(ClipSnap Clip, List<KeySnap> Keys,
            List<EffectClipSnap> EffectClips, string EffectLabel, bool EffectRowSelected,
            SKBitmap? EffectThumb = null, TrackSnap? Track = null)
        {
            /// <summary>
            /// True when the effect row is selected, or when the clip is present and selected or
            /// shown; a null clip fails the match, giving false.
            /// </summary>
            public bool Lit => EffectRowSelected || (Clip is ClipSnap c && (c.Selected || c.Shown));
        }
        private sealed record TrackSnap(string Label, SKColor? Chip, bool ReadOnly,
            List<double> RefKeyXs, bool OfEffect);
        /// <summary>
        /// Omitted arguments give an uncollapsed, solid Pause band that is not in progress, with
        /// Guid.Empty as its Id.
        /// </summary>
        internal sealed record BandSnap(double X0, double X1, bool Selected, string Label,
            bool Merging, BandKind Kind = BandKind.Pause, bool Collapsed = false,
            bool Progress = false, bool Dashed = false, Guid Id = default);
    }
}

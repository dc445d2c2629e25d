/*
 * Declares nested data types for the canvas control: immutable records for a snap result with
 * guides and an optional ruler, a selection band, and intro/exit run settings, plus the mutable
 * holders Follower and AllSize, whose fields can change after creation.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Once.Drawing;
using Once.Drawing.Alignment;
using Once.Drawing.Animation;
using Once.Drawing.Editing;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

public partial class DrawingCanvasControl : UserControl
{
    #region Fields and Properties

    internal sealed record PlacementSnap(
        SKPoint Root,
        SKPoint At,
        IReadOnlyList<Guide> Guides,
        ShiftRuler? Ruler = null
    );

    internal sealed record EdgeRun(
        IReadOnlyDictionary<DrawingSymbol, DrawingSymbol>? StandIns,
        bool Intro,
        double Seconds,
        double Start,
        DrawingSymbol[] Selection,
        Func<bool> Live
    )
    {
        /// <summary>
        /// When this is set, Length switches from the preview length to the whole intro-plus-exit
        /// length, which uses ExitSeconds.
        /// </summary>
        public IReadOnlyDictionary<DrawingSymbol, DrawingSymbol>? Exits { get; init; }

        public double ExitSeconds { get; init; }

        /// The preview length without exits, the whole length of intro and exit with them.
        public double Length => Exits is null ? IntroOutroBar.PreviewLength(Intro, Seconds) : IntroOutroBar.WholeLength(Seconds, ExitSeconds);
    }

    /// <summary>
    /// Holds its own Intro, StandIns and Seconds beside Run, so a frame's values need not match the
    /// run's.
    /// </summary>
    internal readonly record struct EdgeFrame(
        EdgeRun Run,
        double? Clock,
        bool Intro,
        IReadOnlyDictionary<DrawingSymbol, DrawingSymbol>? StandIns,
        double Seconds
    );

    private sealed class Follower
    {
        #region Fields and Properties

        public required DrawingSymbol Symbol;
        public EditHandle? Handle;
        public PartDrag? Part;
        public bool Grows;
        public SKPoint Applied;

        #endregion
    }

    internal sealed record ShiftRuler(SKPoint At, SKPoint Direction);

    internal sealed record SelectionBand(SKPoint From, SKPoint To)
    {
        #region Methods

        /// <summary>
        /// Orders the corners so the rectangle is valid in any drag direction; for example, From
        /// (10,40) and To (2,5) give left 2, top 5, right 10, bottom 40.
        /// </summary>
        public SKRect Rect() => new(Math.Min(From.X, To.X), Math.Min(From.Y, To.Y), Math.Max(From.X, To.X), Math.Max(From.Y, To.Y));

        #endregion
    }

    private sealed class AllSize
    {
        public required DrawingSymbol Symbol;
        public EditProperty? Property;
        public required float From;
        public required float Lo;
        public required float Hi;
        public float Last;
        public required TimelineTime Now;
        /// <summary>
        /// Starts at -1, which no zero-based index can equal.
        /// </summary>
        public int Point = -1;
    }

    private sealed partial record NoteStripState(string Text, int Size, double Since);

    #endregion
}

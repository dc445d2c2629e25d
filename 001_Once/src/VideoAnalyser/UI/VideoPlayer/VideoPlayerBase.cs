/*
 * Declares the callbacks a player raises for duration, open errors, state and new frames, plus a
 * loop-exit hook for derived players.
 */
using SkiaSharp;
using System;
using Once.VideoAnalyser.Infrastructure.Enums;

namespace Once.VideoAnalyser.UI.VideoPlayer
{
    public abstract class VideoPlayerBase
    {
        public EventHandler<double> OnDurationChanged;
        public Action<string> OnOpenVideoError;
        public EventHandler<VideoPlayerState> OnStateChanged;
        public EventHandler<(SKBitmap, double)> OnPixelsRefreshed;

        protected Action OnLoopExit;
    }
}

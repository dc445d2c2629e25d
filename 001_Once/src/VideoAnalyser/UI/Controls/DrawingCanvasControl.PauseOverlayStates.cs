/*
 * Declares small immutable records that hold pause-overlay state for the canvas: speed badge
 * options, an action's time span, and timeline flow state.
 */
using Once.Drawing;
using Nornevia;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using SkiaSharp;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using Once.Drawing.Animation;
using Once.VideoAnalyser.Database;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.Views;
using Once.VideoAnalyser.UI.Views.Draw;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using Once.Drawing.Tracking;

namespace Once.VideoAnalyser.UI.Controls
{
  public partial class DrawingCanvasControl : UserControl
  {
    #region Pause overlay

    private sealed partial record NoteStripState;

    /// <summary>
    /// Two flags; as a record, instances with equal flags compare equal.
    /// </summary>
    private sealed record SpeedBadgeState(bool WithValue, bool WithColor);

    /// <summary>
    /// The span of one action: start to end.
    /// </summary>
    private sealed record ActionWindow(double Start, double End);

    private sealed record TimelineFlowState(TimelinePlace Place, bool BasicHidden, PauseController.PauseFold? Fold)
    {
      /// <summary>
      /// Hands BasicHidden, the caller's realTime flag and whether the timeline is not Closed to
      /// PauseController.HiddenStripFlow.
      /// </summary>
      public bool HiddenStripFlow(bool realTime) => PauseController.HiddenStripFlow(BasicHidden, realTime, Place != TimelinePlace.Closed);

      /// <summary>
      /// Shared default: closed timeline, basic not hidden, no fold.
      /// </summary>
      public static readonly TimelineFlowState None = new(TimelinePlace.Closed, false, null);
    }

    #endregion
  }
}

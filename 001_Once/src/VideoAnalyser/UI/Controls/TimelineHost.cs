using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Input;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Controls;
using Once.Drawing.Timeline;
using SkiaSharp;
using System.Collections.Generic;
using System;
using ReactiveUI;
using StorageInterfaces;
using Once.VideoAnalyser.UI.ViewModels;
using Once.Drawing;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Skia.Helpers;
using Once.Drawing.Effects;
using Avalonia.Controls.Metadata;
using Avalonia.Threading;
using Avalonia.Animation;
namespace Once.VideoAnalyser.UI.Controls;

/// <summary>Everything the stage gives the timeline, gathered in one place: the rows are built
/// of data and behaviour (controllers), not one control each.</summary>
internal sealed class TimelineHost
{
    /// <summary>
    /// Required members must be set when the host is built; the members that are not required can
    /// be left null, and callers have to check them before invoking.
    /// </summary>
    public required Func<List<DrawingSymbol>> GetSymbols;
    public required Func<PauseTimeline> GetPauses;
    public required Func<double> GetVideoTime;
    public required Func<double> GetPauseElapsed;
    public required Action Invalidate;
    public required Func<object?> CaptureState;
    /// <summary>
    /// Undo is pushed through the stage, so timeline edits share one undo history with canvas
    /// edits; CaptureState provides the snapshot the stage stores.
    /// </summary>
    public required Action<string, object?, bool> PushUndo;
    public required Func<object, string, bool> CancelDrag;
    public required Action CancelDrags;
    public required Action Undo;
    public required Action Redo;
    /// <summary>
    /// Without the required modifier these can stay null; they must be checked before they are
    /// invoked.
    /// </summary>
    public Func<bool> CanUndo;
    public Func<bool> CanRedo;
    public required Func<string, string> GetIconPath;
    /// <summary>The transport button faces for a symbol: its symbol id and its selected id,
    /// or null when there is none.</summary>
    public Func<DrawingSymbol, (string SymbolId, string SelectedId)?> GetToolFace;
    public Func<DrawingSymbol, bool> Editable;
    public Func<DrawingSymbol, string, bool> Keyable;
    public Func<IDrawingEffect, bool> Effects;
    public Func<bool> TimeControl;
    public Func<(double Start, double Duration)> GetActionWindow;
    public Action<TimelineTime> SeekTo;
    /// <summary>A playhead preview that never records.</summary>
    public Action<TimelineTime> ScrubTo;
    public Action<IReadOnlyList<DrawingSymbol>> SelectInCanvas;
    public Action<DrawingSymbol?> HoverInCanvas;
    public Func<DrawingSymbol?> GetSelected;
    public Func<IReadOnlyList<DrawingSymbol>> GetSelection;
    public required Func<double> GetDefaultPauseSeconds;
    public Action<double, double> InsertManualPause;
    /// <summary>Where a press on the timeline left an open band: the shell closes its open band
    /// palette there.</summary>
    public Action BandLeftByPress;
    /// <summary>Sets a manual pause's duration.</summary>
    public Action<Guid, double> PauseSetDuration;
    /// <summary>
    /// Receives two ids, so the handler can tell which band was picked on which row or pause.
    /// </summary>
    public Action<Guid, Guid> BandSelected;
    /// <summary>Starts a side-aware pause resize; PauseResizeFrom applies it for the dragged
    /// position, so one gesture is one edit.</summary>
    public Func<Guid, PauseController.ResizeStart?> BeginPauseResize;
    /// <summary>
    /// Every drag position is applied against the same ResizeStart from BeginPauseResize rather
    /// than the last applied value, so rounding does not pile up across moves.
    /// </summary>
    public Action<PauseController.ResizeStart, double> PauseResizeFrom;
    public Action<Guid, double> PauseSetVideo;
    /// <summary>
    /// Snaps a time onto the video's frame grid; moved pause and segment times are meant to go
    /// through it so edits land on real frames.
    /// </summary>
    public Func<double, double> OnFrameGrid;
    public Action<Guid, Guid> MergePauses;
    public Func<double, double, double, bool> InsertSegment;
    public Action<Guid, double> SegmentSetVideo;
    public Action<Guid, double> SegmentSetStart;
    public Action<Guid, double> SegmentSetDuration;
    public Func<Guid, double, bool> SegmentSetRate;
    public Func<Guid, bool> DeleteBand;
    public Action<List<DrawingSymbol>, object?> DeleteSymbols;
    public Action<DrawingSymbol, DrawingSymbol?> MoveSymbolBefore;
    public Action<DrawingSymbol, int> OpenEffectOptions;
    public Func<int> GetOpenEffectPage;
    /// <summary>Now the playhead commits new content at. Absent, the video time and the pause
    /// elapsed time are used.</summary>
    public Func<TimelineTime>? GetNow;
    /// <summary>The real-time preview setting, read and written through the canvas.</summary>
    public Func<bool> GetRealTimePreview;
    public Action<bool> SetRealTimePreview;
    /// <summary>The ghosts view toggle.</summary>
    public Func<bool> GetGhosts;
    public Action ToggleGhosts;
    public Action TogglePlay;
    public Func<bool> IsPlaying;
    /// <summary>
    /// GetNow is optional. When it is absent, the time is built from the video time plus the
    /// elapsed pause time, so inside a pause "now" still moves forward as the pause plays.
    /// </summary>
    public TimelineTime Now() => GetNow?.Invoke() ?? new TimelineTime(GetVideoTime(), GetPauseElapsed());
}

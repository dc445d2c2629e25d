/*
 * Keeps two lists of recently used drawing styles, a pinned list saved through
 * PinnedRecentSymbolsStore and a session list, which together are trimmed to MaxRecentSymbols when
 * styles are added or pinned. It also tracks one open drawn-style record: BeginDrawnStyle opens
 * it, the Drawn* methods update or query it, and EndDrawnStyle closes it by turning the symbol's
 * final look into a recent entry and possibly loading that look back into its tool. The
 * constructor wires the video player's error, duration, state and frame events to recovery,
 * command refreshes and frame processing on the UI thread. A 500 ms dispatcher timer delays filter
 * application, and dialog events switch hotkeys off and on.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Editing;
using Once.Drawing.Symbols.Areas;
using Once.Drawing.Symbols.Compounds;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Symbols.Players;
using Once.VideoAnalyser.DAL;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs.CoachBoardOptionsDialog;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.VideoPlayer;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using Once.VideoAnalyser.UI.Views.Settings;
using SkiaSharp;
using Splat;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Threading;

namespace Once.VideoAnalyser.UI.Views.Draw;

public partial class DrawViewModel : ViewModelBase
{
    // general
    private readonly ConditionalWeakTable<string, StrongBox<int>> documentSymbolCounts = new();
    private string _filterText = string.Empty;

    /// <summary>
    /// Each read builds and returns a new list of the fixed speed factors.
    /// </summary>
    public List<double> AvailableVideoSpeedValues
    {
        get
        {
            return
            [
                0.25,
                0.33,
                0.5,
                0.66,
                1.0,
                1.5,
                2.0,
                3.0,
                4.0,
                8.0
            ];
        }
    }

    // FilterActions
    private List<ActionGroupNode> actionGroups = [];

    private List<VideoActionViewModel> videoActionsForFilter = [];
    private List<ActionGroupNode> actionGroupsForFilter = [];

    private ObservableCollection<PlayerOrLabelViewModel> playerList = [];

    /// <summary>
    /// Unpinned recent styles, newest at index 0, so trimming drops entries from the end.
    /// </summary>
    public ObservableCollection<SymbolTemplate> SessionRecentSymbols { get; } = [];

    /// <summary>
    /// Adds the drawing style to the session list unless one of the lists already holds it.
    /// Returns whether a new entry was added.
    /// </summary>
    private bool AddRecentSymbol(SymbolTemplate template, SymbolTemplate? spare)
    {
        // A null template and templates of an Import-archetype category are never listed; a
        // category name with no match yields null and does not count as Import.
        if (template == null || CategoryNamed(template.Category)?.Archetype == CreationArchetype.Import)
        {
            return false;
        }

        // Reuse
        SymbolTemplate? pinned = PinnedRecentSymbols.FirstOrDefault(template.SameStyle);
        // A style already pinned only becomes the selection; neither list changes and false is
        // returned.
        if (pinned != null)
        {
            SelectedRecentSymbol = pinned;
            return false;
        }

        // A session entry with the same style moves to the front instead of being duplicated, and
        // the existing instance is selected rather than the new template.
        SymbolTemplate? existing = SessionRecentSymbols.FirstOrDefault(template.SameStyle);
        if (existing != null)
        {
            int index = SessionRecentSymbols.IndexOf(existing);
            if (index > 0)
            {
                SessionRecentSymbols.Move(index, 0);
            }

            SelectedRecentSymbol = existing;
            return false;
        }

        // Place
        if (PinnedRecentSymbols.Count >= MaxRecentSymbols)
        {
            // When pinned entries already fill every slot there is no room for any session entry,
            // so nothing is added.
            return false;
        }

        // Pinned count is below the cap here, so index 0 is never the one removed and the new
        // template survives trimming.
        SessionRecentSymbols.Insert(0, template);
        while (PinnedRecentSymbols.Count + SessionRecentSymbols.Count > MaxRecentSymbols)
        {
            int last = SessionRecentSymbols.Count - 1;
            // The oldest entry is kept if it is the spare and more than two entries remain; the
            // one before it goes instead. For example, with a cap of 5, two pinned and four
            // session entries (6 in total), the last index is 3; if entry 3 is the spare, entry 2
            // is removed.
            if (last > 1 && SessionRecentSymbols[last] == spare)
            {
                last--;
            }

            SessionRecentSymbols.RemoveAt(last);
        }

        SelectedRecentSymbol = template;
        return true;
    }

    /// <summary>
    /// Pins a drawing style so the list keeps it no matter what gets drawn. A present session entry
    /// with the same styling takes its place.
    /// </summary>
    public void PinStyle(SymbolTemplate? template)
    {
        // Nothing happens for null, for a style already pinned, or when pinned entries already
        // reach the cap.
        if (template == null || PinnedRecentSymbols.Any(template.SameStyle) || PinnedRecentSymbols.Count >= MaxRecentSymbols)
        {
            return;
        }

        // A matching session entry is pinned as the same instance, so the style does not appear in
        // both lists.
        SymbolTemplate? match = SessionRecentSymbols.FirstOrDefault(template.SameStyle);
        if (match != null)
        {
            SessionRecentSymbols.Remove(match);
            template = match;
        }

        PinnedRecentSymbols.Add(template);
        // Pinned count is at most the cap after the add, so dropping the oldest session entries is
        // always enough to get back under it.
        while (PinnedRecentSymbols.Count + SessionRecentSymbols.Count > MaxRecentSymbols)
        {
            SessionRecentSymbols.RemoveAt(SessionRecentSymbols.Count - 1);
        }

        PinnedRecentSymbolsStore.Save(PinnedRecentSymbols);
    }

    /// <summary>
    /// Moves an item from the session list to the pinned list.
    /// </summary>
    public void PinRecentSymbol(SymbolTemplate? template)
    {
        // Only an entry actually held by the session list is moved. A move leaves the combined
        // count unchanged, so no trimming is needed.
        if (template == null || !SessionRecentSymbols.Remove(template))
        {
            return;
        }

        PinnedRecentSymbols.Add(template);
        PinnedRecentSymbolsStore.Save(PinnedRecentSymbols);
    }

    /// <summary>
    /// Moves an item from the pinned list back to the top of the session list.
    /// </summary>
    public void UnpinRecentSymbol(SymbolTemplate? template)
    {
        // Only a pinned entry is moved back. The pinned store is saved because that list changed.
        if (template == null || !PinnedRecentSymbols.Remove(template))
        {
            return;
        }

        SessionRecentSymbols.Insert(0, template);
        PinnedRecentSymbolsStore.Save(PinnedRecentSymbols);
    }

    /// <summary>
    /// Removes an item from whichever list holds it.
    /// </summary>
    public void RemoveRecentSymbol(SymbolTemplate? template)
    {
        if (template == null)
        {
            return;
        }

        // The selection is cleared first so it never points at an entry no longer in either list.
        if (SelectedRecentSymbol == template)
        {
            SelectedRecentSymbol = null;
        }

        // Only the pinned list is persisted, so the store is saved only when the entry came from
        // there.
        if (PinnedRecentSymbols.Remove(template))
        {
            PinnedRecentSymbolsStore.Save(PinnedRecentSymbols);
        }
        else
        {
            SessionRecentSymbols.Remove(template);
        }
    }

    /// <summary>
    /// Drops the selected list style unless it belongs to the current tool and that tool is not
    /// the selection tool.
    /// </summary>
    public void DeselectRecentSymbol()
    {
        SymbolTemplate? selected = SelectedRecentSymbol;
        if (selected == null)
        {
            return;
        }

        // For example, a selected "Line" style is dropped while the Selection tool is active, and
        // also while an "Area" tool is active.
        if (selected.Category != SelectedDrawingToolCategory?.Name || SelectedDrawingToolCategory?.Name == "Selection")
        {
            SelectedRecentSymbol = null;
        }
    }

    /// <summary>
    /// Remembers the look a symbol starts with and the tool style it is drawn with.
    /// </summary>
    public void BeginDrawnStyle(DrawingSymbol symbol, DrawingToolCategory category, SymbolTemplate? drawnWith)
    {
        // Any record still open is closed as kept first, so its look reaches the recent list
        // before the new record replaces it.
        EndDrawnStyle(kept: true);
        DrawingSymbol? own = category.Current;
        // Stores the symbol's starting style key and the tool's current symbol with its key;
        // ToolUntouched and EndDrawnStyle later compare against these.
        drawnStyle = new DrawnStyle(
            symbol,
            category,
            drawnWith,
            new SymbolTemplate(category.Name, symbol, true).StyleKey(),
            own,
            own != null ? new SymbolTemplate(category.Name, own, true).StyleKey() : null);
    }

    public bool FollowsDrawnSymbol(DrawingSymbol symbol)
    {
        // True only while a record is open and it tracks this symbol.
        return drawnStyle != null && drawnStyle.Symbol == symbol;
    }

    public void DrawnSymbolReplaced(DrawingSymbol by)
    {
        if (drawnStyle != null && by != null)
        {
            // When the drawn symbol is swapped for another object, the record follows the new one
            // and keeps its other fields; a null replacement is ignored.
            drawnStyle = drawnStyle with { Symbol = by };
        }
    }

    /// <summary>
    /// Picking another tool's style during the drawing keeps that style, the drawn symbol included.
    /// </summary>
    public void DrawnToolStyleTaken(DrawingToolCategory category)
    {
        if (drawnStyle is { } drawn && drawn.Category == category && category.Current is { } own)
        {
            // Only applies when the record belongs to this category and the tool has a current
            // symbol; refreshing ToolStyle and ToolKey keeps ToolUntouched true after the tool's
            // style was deliberately replaced.
            drawnStyle = drawn with { ToolStyle = own, ToolKey = new SymbolTemplate(category.Name, own, true).StyleKey() };
        }
    }

    /// <summary>
    /// The category whose tool still owns the style the symbol is drawn with, or null when the
    /// tool's style changed since.
    /// </summary>
    public DrawingToolCategory? DrawnToolFollows(DrawingSymbol symbol)
    {
        // Returns null when no record is open, when it tracks another symbol, or when the tool's
        // style moved on.
        if (drawnStyle is not { } drawn || drawn.Symbol != symbol || !ToolUntouched(drawn))
        {
            return null;
        }

        return drawn.Category;
    }

    private static bool ToolUntouched(DrawnStyle drawn)
    {
        DrawingSymbol? own = drawn.Category.Current;
        // The tool counts as untouched only if it still holds the same symbol object and that
        // symbol's style key is unchanged, so an in-place edit of the tool's symbol also fails
        // this check.
        return own != null && own == drawn.ToolStyle && new SymbolTemplate(drawn.Category.Name, own, true).StyleKey() == drawn.ToolKey;
    }

    /// <summary>
    /// The symbol's final look, carrying the effects and options of the style it was drawn with.
    /// </summary>
    private static SymbolTemplate FinalLook(DrawnStyle drawn)
    {
        // Starts from a template copy of the drawn symbol, then rebuilds its effects and options
        // from the style it was drawn with.
        DrawingSymbol look = drawn.Symbol.AsTemplate();
        DrawingSymbol withStyle = drawn.DrawnWith.Prototype;
        // The effects are copied to a list first because they are removed while being iterated.
        foreach (IDrawingEffect effect in look.Effects.ToList())
        {
            look.RemoveEffect(effect);
        }

        // Only effects that can attach to this symbol kind are added, each as a clone, so the look
        // does not share effect objects with the prototype.
        foreach (IDrawingEffect effect in withStyle.Effects)
        {
            if (effect.CanAttach(look))
            {
                look.AddEffect(effect.Clone());
            }
        }

        // Selectable and Variant values are copied by matching key and kind; a property the look
        // does not have is skipped.
        var properties = withStyle.GetEditProperties();
        var kinds = properties.Where(property => property.Kind == EditPropertyKind.Selectable || property.Kind == EditPropertyKind.Variant).ToList();
        foreach (EditProperty kind in kinds)
        {
            look.GetEditProperties().FirstOrDefault(property => property.Key == kind.Key && property.Kind == kind.Kind)?.SetBoxed(kind.GetBoxed());
        }

        TakeHeldCaps(look, withStyle, key => kinds.Any(property =>
            property.Kind == EditPropertyKind.Action && property.Key == key));

        List<EditProperty> lookProperties = look.GetEditProperties().ToList();
        // The tool's current symbol serves as a second source only while the tool is untouched.
        DrawingSymbol? current = ToolUntouched(drawn) ? drawn.Category.Current : null;
        foreach (EditProperty fallback in lookProperties.Where(property => property.Kind == EditPropertyKind.Selectable || property.Kind == EditPropertyKind.Variant))
        {
            // The drawn-with prototype's captured choice wins; the tool's own choice fills in only
            // when the prototype has none for that key. This can overwrite a value copied above.
            object? choice = ChoiceCaptured(withStyle, fallback) ?? ChoiceCaptured(current, fallback);
            if (choice != null)
            {
                fallback.SetBoxed(choice);
            }
        }

        // Chroma keying is copied only when StaysOnDrawing reports "chroma" for the drawn symbol;
        // otherwise the look keeps its own setting.
        if (DrawingCanvasControl.StaysOnDrawing(drawn.Symbol, "chroma"))
        {
            look.IsChromaKeyOn = withStyle.IsChromaKeyOn;
        }

        return new SymbolTemplate(drawn.Category.Name, look, true);
    }

    /// <summary>
    /// A captured look's own version of a property the symbol's styling does not carry.
    /// </summary>
    private static object? ChoiceCaptured(DrawingSymbol? symbol, EditProperty property)
    {
        if (symbol == null)
        {
            return null;
        }

        // Variant properties are looked up in the variant table and everything else in the
        // selectable options, both by the property's key.
        var candidates = property.Kind == EditPropertyKind.Variant ? symbol.PropertyGlossary.VariantProperties : symbol.PropertyGlossary.SelectableOptions;
        // A missing key leaves choice null, which callers read as "not captured".
        candidates.TryGetValue(property.Key, out object? choice);
        return choice;
    }

    /// <summary>
    /// Copies the line caps whose keys are held from the source symbol; the others stay the symbol's own.
    /// </summary>
    private static void TakeHeldCaps(DrawingSymbol look, DrawingSymbol from, Func<string, bool> held)
    {
        // A held key gives a clone of the source's cap, so the symbol and source never share a cap
        // object; an unheld key keeps the symbol's current cap.
        ILineCap Cap(ILineCap own, ILineCap now, string key) => held(key) ? own.Clone() : now;
        switch (look)
        {
            // Caps are copied only when both symbols are of the same listed type; any other
            // pairing leaves the caps as they are.
            case LineSymbol line:
                if (from is LineSymbol otherLine)
                {
                    line.StartCap = Cap(otherLine.StartCap, line.StartCap, "startcap");
                    line.EndCap = Cap(otherLine.EndCap, line.EndCap, "endcap");
                }

                break;
            case ParabolicArrowSymbol parabolic when from is ParabolicArrowSymbol otherParabolic:
                parabolic.StartCap = Cap(otherParabolic.StartCap, parabolic.StartCap, "startcap");
                parabolic.EndCap = Cap(otherParabolic.EndCap, parabolic.EndCap, "endcap");
                break;
            case PolylineArrowSymbol polyline when from is PolylineArrowSymbol otherPolyline:
                polyline.StartCap = Cap(otherPolyline.StartCap, polyline.StartCap, "startcap");
                polyline.EndCap = Cap(otherPolyline.EndCap, polyline.EndCap, "endcap");
                break;
            case PlayerMoveSymbol move when from is PlayerMoveSymbol otherMove:
                move.StartCap = Cap(otherMove.StartCap, move.StartCap, "startcap");
                move.EndCap = Cap(otherMove.EndCap, move.EndCap, "endcap");
                break;
        }
    }

    public void DrawnSelectionChanged(IReadOnlyList<DrawingSymbol> selection, Func<DrawingSymbol, bool> inDocument)
    {
        // A selection of exactly the drawn symbol keeps the record open; any other selection
        // closes it.
        if (drawnStyle is not { } drawn || selection.Count == 1 && selection[0] == drawn.Symbol)
        {
            return;
        }

        // The look is kept only if the symbol is still in the document, so a deleted drawing adds
        // no recent style.
        EndDrawnStyle(kept: inDocument(drawn.Symbol));
    }

    public void EndDrawnStyle(bool kept)
    {
        if (drawnStyle is not { } drawn)
        {
            return;
        }

        // The record is cleared before anything else, so it is closed even when not kept and a
        // repeated call returns at once.
        drawnStyle = null;
        if (!kept)
        {
            return;
        }

        SymbolTemplate look = FinalLook(drawn);
        DrawingSymbol? own = drawn.Category.Current;
        bool untouched = ToolUntouched(drawn);
        SymbolTemplate? selected = SelectedRecentSymbol;
        // A selected entry from another category means the user drew with a style picked from the
        // list rather than with the tool's own style.
        bool fromList = selected != null && selected.Category != drawn.Category.Name;
        // Equal keys mean the drawing ended with the look it started with.
        bool unchanged = look.StyleKey() == drawn.StartKey;
        // The selected entry is protected from trimming only when it is not imported and it came
        // from the list, or when the tool changed while the tool has a symbol or the look differs
        // from the start.
        bool writeBack = selected is { IsImported: false } && (fromList || (!untouched && (own != null || !unchanged)));
        // An unchanged look reuses the template it was drawn with, so no near-duplicate entry
        // appears.
        SymbolTemplate chosen = unchanged ? drawn.DrawnWith! : look;
        // With writeBack the selected entry is passed as the spare, so making room for the new
        // entry does not evict it.
        AddRecentSymbol(chosen, writeBack ? selected : null);
        // Untouched implies the tool has a current symbol. The chosen look is loaded into the tool
        // only when the tool's style differs from it.
        if (untouched && new SymbolTemplate(drawn.Category.Name, own!, true).StyleKey() != chosen.StyleKey())
        {
            drawn.Category.Load(chosen);
        }

        // AddRecentSymbol moved the selection to the chosen entry, so the list item the user
        // picked is selected again.
        if (writeBack && selected is { IsImported: false })
        {
            SelectedRecentSymbol = selected;
        }

        // Runs last so a selection that does not belong to the active tool, or any selection under
        // the Selection tool, is dropped.
        DeselectRecentSymbol();
    }

    /// <summary>
    /// Returns null when the category list is missing or no category has this name.
    /// </summary>
    public DrawingToolCategory? CategoryNamed(string name) => DrawingToolCategories?.FirstOrDefault(category => category.Name == name);

    private bool showSettings = true;
    public bool ShowDrawingsDuringPlay = true;
    private readonly LinkOpenRecovery linkRecovery = new();
    public DrawViewModel()
    {
        // Commands are created first because the player handlers below refresh them.
        InitializeCommands();
        DrawingToolCategories = ToolbarCatalog.Build(FeatureGate.Licensed);
        // The Selection tool is active when the view model starts.
        SelectedDrawingToolCategory = DrawingToolCategories!.FirstOrDefault(x => x.Name == "Selection");
        IsActionVideoRemarkEnabled = true;
        IncludeActionVideoNote = true;

        var player = VideoPlayer!;
        // Recoverable links go through recovery; any other source shows a generic error on the UI
        // thread and then navigates back.
        player.OnOpenVideoError = errmsg =>
        {
            string source = CurrentVideoFilepath!;
            if (LinkOpenRecovery.IsRecoverableLink(source))
            {
                // Recovery decides, and only a source it could not use is shown as an error.
                if (TryBeginLinkRecovery())
                {
                    return;
                }

                // The failure is shown only when TryMarkReported returns true, with the attempts
                // it reports as spent.
                if (linkRecovery.TryMarkReported(out int attemptsSpent))
                {
                    ShowLinkRecoveryFailed(source, attemptsSpent, true);
                }

                return;
            }

            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await DialogService.ShowOkMessageBox("", Labels.GetLabel("Error_MediaProcessing_Generic"));
                NavigationService!.GoBack();
            });
        };

        // Command states are refreshed on the UI thread, while the video size is stored directly
        // on the calling thread.
        player.OnDurationChanged += (_, _) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                ToggleDrawingToolCommand!.RaiseCanExecuteChanged();
                ShowNextVideoDrawingCommand!.RaiseCanExecuteChanged();
                ShowPreviousVideoDrawingCommand!.RaiseCanExecuteChanged();
                OnPropertyChanged("CurrentVideoActionHasDrawingSymbols");
            });
            (int Width, int Height) size = player.GetOriginalWidthHeight();
            CurrentVideoSize = new SKPoint(size.Width, size.Height);
        };
        player.OnStateChanged += (_, state) =>
        {
            // Edit mode ends when playback truly starts (PLAYING), not when a
            // seek/step is merely dispatched.
            if (player.PreviousState == VideoPlayerState.UNDEFINED || player.PreviousState == VideoPlayerState.PAUSED)
            {
                if (state == VideoPlayerState.PLAYING)
                {
                    Thread.Sleep(100);
                    // The suppress flag is consumed once: the first start of playback after it is
                    // set leaves the edit panel open and clears the flag.
                    if (_suppressEditPanelAutoHide)
                    {
                        _suppressEditPanelAutoHide = false;
                    }
                    else
                    {
                        // Otherwise starting playback from paused or undefined closes an open edit
                        // panel and brings back the slider.
                        if (IsEditVideoActionVisible)
                        {
                            IsEditVideoActionVisible = false;
                            IsVideoSliderVisible = true;
                        }
                    }
                }
            }
            OnPropertyChanged("IsVideoPlaying");
            OnPropertyChanged("VideoPlayerSpeed");
            OnPropertyChanged("VideoPlayerVolume");
            OnPropertyChanged("IsInEditMode");
            OnPropertyChanged("IsAutodetectionEnabled");
            OnPropertyChanged("IsFieldMappingActive");
            OnPropertyChanged("PlayPauseToolTip");
            OnPropertyChanged("IsUndoEnabled");
            OnPropertyChanged("IsRedoEnabled");
            RedoSymbolOperationCommand!.RaiseCanExecuteChanged();
            // The ended state has three outcomes, checked in order: frameless handling, advancing
            // the playlist, or holding the last frame.
            if (state == VideoPlayerState.ENDED)
            {
                // A source that produced no frame is handled separately instead of advancing.
                if (!VideoPlayer.CurrentPlaybackProducedFrame)
                {
                    HandleFramelessEnded();
                }
                else if (CanExecutePlaylistPlayNextAction(null))
                {
                    Logger.LogInfo("* PlaylistPlayNextActionCommand.Execute @ player.OnStateChanged, state == VideoPlayerState.ENDED");
                    PlaylistPlayNextActionCommand!.Execute(null);
                }
                else if (!VideoPlayer.IsLive())
                {
                    double lastTime = this.VideoPlayer.LastFrameTime;
                    double endTime = CurrentVideoEndTime;
                    double framerate = VideoPlayer.GetFramerate();
                    // For example, 25 fps gives a step of 0.04 s; a framerate of 0 or less gives
                    // 0.
                    double frameStep = framerate > 0 ? 1.0 / framerate : 0;
                    // The last frame is held only when PastActionEnd reports the last frame time
                    // as not past the action's end time.
                    if (!PauseController.PastActionEnd(lastTime, endTime, frameStep))
                    {
                        if (VideoPlayer.HoldLastFrame())
                        {
                            Logger.LogInfo("* The last action ended: the player stays on its last frame");
                        }
                        else
                        {
                            Logger.LogInfo("* The last action ended: the player left its held frame again, nothing holds");
                        }
                    }
                }
            }
            else if (state == VideoPlayerState.PLAYING || state == VideoPlayerState.UNDEFINED)
            {
                // When the videoPlayer field is null, the handler returns without posting the
                // command refresh below.
                if (videoPlayer == null)
                {
                    return;
                }
            }

            Dispatcher.UIThread.Post(() =>
            {
                ToggleDrawingToolCommand!.RaiseCanExecuteChanged();
                VideoActionEditTimeCommand!.RaiseCanExecuteChanged();
                ShowNextVideoDrawingCommand!.RaiseCanExecuteChanged();
                ShowPreviousVideoDrawingCommand!.RaiseCanExecuteChanged();
                MakeScreenshotCommand!.RaiseCanExecuteChanged();
                ImportImageCommand!.RaiseCanExecuteChanged();
                DeleteSymbolCommand!.RaiseCanExecuteChanged();
                CoachBoardOptionsCommand!.RaiseCanExecuteChanged();
                OnPropertyChanged("CurrentVideoActionHasDrawingSymbols");
            });
        };
        player.OnPixelsRefreshed += (_, args) =>
        {
            // Any decoded frame marks the link source as working and tells recovery it succeeded.
            linkSourceProducedFrame = true;
            // Content that does decode resets the retry counter the zero-frame cap guards.
            Interlocked.Exchange(ref zeroFrameEndedRetries, 0);
            linkRecovery.NotifySuccess();
            (SKBitmap bitmap, double time) = args;
            // While playing, every frame gets its own UI post so none is skipped.
            if (VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
            {
                OnNewBitmap?.Invoke(this, args);
                Dispatcher.UIThread.Post(() => ProcessFrame(bitmap, time));
                return;
            }

            // While not playing, only the newest frame is kept; each new frame replaces the
            // previous one.
            _latestPendingFrame = new PendingFrame(bitmap, time);

            // At most one post is pending at a time. If three frames arrive before the UI thread
            // runs, only one post is made and it processes the third frame.
            if (!_isFramePostPending)
            {
                _isFramePostPending = true;
                Dispatcher.UIThread.Post(() =>
                {
                    // The flag is cleared before the frame is read, so a frame arriving during
                    // processing schedules a new post.
                    _isFramePostPending = false;
                    PendingFrame? frame = _latestPendingFrame;
                    if (frame == null)
                    {
                        return;
                    }

                    OnNewBitmap?.Invoke(this, (frame.Bitmap, frame.Time));
                    ProcessFrame(frame.Bitmap, frame.Time);
                });
            }
        };

        // Dialog open and close events drive the hotkey toggles defined below.
        DialogService.SetOnDialogOpenedEventHandler(OnDialogOpened);
        DialogService.SetOnDialogClosedEventHandler(OnDialogClosed);

        // Filter changes are applied 500 ms after the timer starts, so rapid edits cause a single
        // refresh.
        _filterApplyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _filterApplyTimer.Tick += OnFilterApplyTimerTick;
        // The options dialog is built once here and reused.
        PreloadedCoachBoardOptionsDialog = new CoachBoardOptionsDialog(new CoachBoardOptionsDialogViewModel(this));
    }

    public void GetModalContainer(Panel modalContainer)
    {
        // Stores the panel that later modal content is placed in.
        this.modalContainer = modalContainer;
    }

    private void OnFilterApplyTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped first so each start leads to exactly one tick.
        _filterApplyTimer!.Stop();
        ResetFilteredActions();
        RefreshPlaylistFilters();
        // A null property name tells bindings that every property may have changed.
        OnPropertyChanged(null);
    }

    private void ResetFilterTimer()
    {
        // A running timer is not restarted, so later calls inside the 500 ms window do not delay
        // the scheduled apply.
        if (!_filterApplyTimer!.IsEnabled)
        {
            _filterApplyTimer.Start();
        }
    }

    private void OnDialogOpened(object? o = null)
    {
        // Hotkeys stay active while field mapping is on, even with a dialog open.
        if (!IsFieldMappingActive)
        {
            DisableHotkeysEvent?.Invoke(this, EventArgs.Empty);
        }
    }
    private void OnDialogClosed(object? o = null)
    {
        // Closing any dialog switches hotkeys back on, whether or not they were switched off.
        EnableHotkeysEvent?.Invoke(this, EventArgs.Empty);
    }
}

using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using NLog;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Effects;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Compounds;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.DAL.Upgrade;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Once.VideoAnalyser.UI.DrawingSymbols.Migration;
using Once.VideoAnalyser.UI.Views.Draw;
using System;
using SkiaSharp;
using System.Collections.Generic;
using System.Linq;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// The right-button menu, the carrying of an edited look onto the tool styles, and the
/// pause settings across the project's actions.
/// </summary>
public partial class DrawingCanvasControl
{
    /// <summary>
    /// Takes the look the selection has now, as its record's before.
    /// </summary>
    private void RecordLookBefore()
    {
        var symbols = new System.Collections.Generic.List<DrawingSymbol>();
        foreach (var symbol in _selection)
            if (SidebarBuilder.CategoryOf(symbol) != null) symbols.Add(symbol);
        lock (_newPipelineLock)
            foreach (var symbol in _newPipelineSymbols)
            {   // Any symbol a pending gesture is moving goes too, selected or not.
                // A gesture still in progress may leave the symbol outside the selection, yet its
                // look is about to change and must have a before value.
                var held = symbol.PendingEditKeys;
                if (held is { Count: > 0 } && !symbols.Contains(symbol) && SidebarBuilder.CategoryOf(symbol) != null)
                    symbols.Add(symbol);
            }
        // A null record makes CarryLookToStyles return at once.
        if (symbols.Count == 0) { _lookBefore = null; return; }
        // One time is used for every symbol so the before values and later comparisons in
        // CarryLookToStyles are read at the same moment.
        var time = NewNowTime();
        var looks = new System.Collections.Generic.List<(DrawingSymbol, Dictionary<string, object>, HashSet<string>?)>(symbols.Count);
        foreach (var symbol in symbols)
        {
            var keys = new Dictionary<string, object>();
            foreach (var property in symbol.GetEditProperties())
                if (IsLookProperty(property)) keys[property.Key] = symbol.DrawnValue(property.Key, time, Pauses, property.GetBoxed());
            // The held keys are copied because PendingEditKeys may change once the gesture ends.
            looks.Add((symbol, keys, symbol.PendingEditKeys is { Count: > 0 } held ? new HashSet<string>(held) : null));
        }
        _lookBefore = (time, looks);
    }
    /// <summary>
    /// The other half of what a drawing REMEMBERS: when this drawing's look settles
    /// somewhere different afterwards, its CATEGORY's style settles the same.
    /// </summary>
    private void CarryLookToStyles(bool look)
    {
        // The record is taken whatever the outcome, so a later call without a fresh
        // RecordLookBefore carries nothing; clearing comes before the look check so a discarded
        // edit does not leak into the next one.
        if (_lookBefore is not var (time, looks)) return;
        _lookBefore = null;
        if (!look) return;
        foreach (var (symbol, before, held) in looks)
        {
            string? category = SidebarBuilder.CategoryOf(symbol);
            if (category == null) continue;
            var changes = new System.Collections.Generic.List<(string key, EditPropertyKind kind, object value)>();
            var others = new System.Collections.Generic.List<(string key, EditPropertyKind kind, object value)>();
            foreach (var property in symbol.GetEditProperties())
                // Never a property the timeline holds in place.
                if (IsLookProperty(property) && !StaysOnDrawing(symbol, property.Key)
                    && symbol.DrawnValue(property.Key, time, Pauses, property.GetBoxed()) is { } value)
                    // Against what it WAS, not against the tool.
                    (!before.TryGetValue(property.Key, out var old) || (held?.Contains(property.Key) == true
                        ? symbol.Timeline?.FindTrack(property.Key)?.FindAt(time) != null
                        : !Equals(old, value))
                        ? changes : others).Add((property.Key, property.Kind, value));
            // A composite whole that changed carries its parts along, changed or not.
            foreach (var part in changes.Where(change => change.value is string).ToList())
                changes.AddRange(others.Where(parameter => parameter.key.StartsWith(part.key + "-", StringComparison.Ordinal)));
            // Every composite value, changed or not, is gathered so WriteToStyles can check parts
            // against the whole this change set carries.
            var parts = new Dictionary<string, object>();
            foreach (var change in changes.Concat(others))
                if (change.value is string) parts[change.key] = change.value;
            // Nothing differs from the before record, so the styles are left untouched.
            if (changes.Count == 0) continue;
            WriteToStyles(symbol, category, changes, parts);
        }
    }
    /// <summary>
    /// Whether a property is held on the drawing rather than carried to its style: a pending
    /// edit or a track with more than one key holds it, and a part of a composite is held
    /// when its whole is.
    /// </summary>
    internal static bool StaysOnDrawing(DrawingSymbol symbol, string key) =>
        symbol.HasPendingEdit(key) || symbol.Timeline?.FindTrack(key) is { Frames.Count: > 1 }
        || (key.IndexOf('-') is int dash && dash > 0
            && (symbol.HasPendingEdit(key[..dash]) || symbol.Timeline?.FindTrack(key[..dash]) is { Frames.Count: > 1 }));
    /// <summary>
    /// Carries the changed look properties onto the style of every tool of the drawing's category.
    /// </summary>
    private void WriteToStyles(DrawingSymbol from, string categoryName,
        System.Collections.Generic.List<(string key, EditPropertyKind kind, object value)> changes,
        Dictionary<string, object> parts)
    {
        var styles = DVM?.DrawingToolCategories;
        if (styles == null) return;
        // The tool that draws with this drawing's style; it is told when its style is taken.
        var followed = DVM.DrawnToolFollows(from);
        // Composite changes travel first, so the parts checked against them come after.
        foreach (var (key, kind, rawValue) in changes.OrderBy(change => change.value is string ? 0 : 1))
        {
            object value = rawValue;
            foreach (var category in styles)
            {
                var symbol = category.Current;
                if (symbol == null || category.Name != categoryName) continue;
                var property = symbol.GetEditProperties().FirstOrDefault(property => property.Key == key
                                                                                 && property.Kind == kind
                                                                                 && IsLookProperty(property));
                // A style that already holds the value is skipped, so no log line or follow notice
                // is raised for it.
                if (property == null || Equals(property.GetBoxed(), value)) continue;
                // A part whose composite on the style no longer holds the value of this change
                // set is left alone.
                if (key.IndexOf('-') is int pulled && pulled > 0
                    && parts.TryGetValue(key[..pulled], out var whole)
                    && !Equals(symbol.GetEditProperties().FirstOrDefault(p => p.Key == key[..pulled])?.GetBoxed(), whole))
                    continue;
                property.SetBoxed(value);
                NewLog.Info($"STYLE {category.Name} takes {key} from the edited drawing");
                if (ReferenceEquals(category, followed))
                    DVM.DrawnToolStyleTaken(category);
            }
        }
    }
    /// <summary>
    /// The document half of a symbol's menu: what acts on the document and not inside one drawing.
    /// </summary>
    private SymbolMenuDocument NewMenuDocument(int? node) => new(
        cut: symbol => CutSymbols(GroupOf(symbol)),
        copy: symbol => CopySymbols(GroupOf(symbol)),
        delete: symbol => DeleteSymbolsFromTimeline(GroupOf(symbol).ToList()),
        pin: symbol => SymbolMenu.PinCategory(symbol, DVM?.DrawingToolCategories),
        saveStyle: (symbol, category) => DVM?.PinStyle(new SymbolTemplate(category, symbol, true)),
        deleteNode: DeleteNode,
        node: node);
    /// <summary>
    /// The symbols a menu operation is made over: the whole selection when the right
    /// press fell on one that is part of it, and the pressed one alone otherwise.
    /// </summary>
    private DrawingSymbol[] GroupOf(DrawingSymbol symbol) =>
        Array.IndexOf(_selection, symbol) >= 0 ? _selection : [symbol];
    /// <summary>
    /// The right press: the menu of the drawing under the pointer, or the paste menu where
    /// there is none.
    /// </summary>
    private void NewRightPressed(SKPoint rel)
    {
        // A right press during a drag or while a creation is in progress opens no menu.
        if (_newDragging || PolyCreationActive || MoveCreationActive) return;
        var symbol = TopmostSymbolAt(rel, true);
        if (symbol == null)
        {
            OfferPaste(rel);
            return;
        }
        // A press on a drawing outside the selection replaces the selection, so GroupOf then
        // returns only that drawing.
        if (Array.IndexOf(_selection, symbol) < 0) Select(symbol);
        NoteBarNode(rel);
        // A node is only offered for the pressed drawing itself, and only on a poly.
        int? node = _barPart is (var owner, var index) && ReferenceEquals(owner, symbol) && symbol is PolyBase
            ? index : null;
        ClearHover();
        _sidebar.Update();
        InvalidateVisual();
        var members = GroupOf(symbol);
        var offer = SymbolBar.OfferFor(members, Pauses, Gate.CanTrack, Gate.CanTrackTerrain, Gate.CanOverlay);
        var trackingLines = new List<SymbolMenuEntry>();
        foreach (var key in SymbolBar.TrackingKeys(offer))
            trackingLines.Add(TrackingLine(key, members));
        var items = SymbolMenu.Items(symbol, members, trackingLines, NewMenuDocument(node), CanEdit, Gate.CanEffect);
        NewLog.Info($"MENU {symbol.GetType().Name}{(members.Length > 1 ? $" x{members.Length}" : "")}: {items.Count} item(s), {trackingLines.Count} tracking line(s)");
        // Only one menu is open at a time; the previous one is closed first.
        _openSymbolMenu?.Close();
        var menu = SymbolMenu.Build(items, entry => RunMenuItem(symbol, members, entry));
        // The field is cleared only if it still refers to this menu, so closing an old menu does
        // not forget a newer one.
        menu.Closed += (_, _) => { if (_openSymbolMenu == menu) _openSymbolMenu = null; };
        _openSymbolMenu = menu;
        menu.Open(this);
    }
    /// <summary>
    /// What the right button does where there is nothing to grab: a menu with a paste entry,
    /// enabled when the clipboard holds something to paste.
    /// </summary>
    private async void OfferPaste(SKPoint rel)
    {
        bool available;
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            available = (clipboard != null ? await clipboard.GetDataFormatsAsync() : Array.Empty<DataFormat>())
                .Any(format => format == SymbolsFormat || format == DataFormat.Text || format == DataFormat.File
                            || format == DataFormat.Bitmap);
        }
        catch (Exception error)
        {
            // No clipboard on this platform or at this moment: no menu then.
            NewLog.Info($"MENU paste: the clipboard could not be read ({error.GetType().Name})");
            return;
        }
        // The await is where things move under the menu: a drag or a creation begun, another
        // menu opened, or the control cleaned up. Any of them means the menu is not asked for.
        if (_isCleanedUp || _newDragging || PolyCreationActive || MoveCreationActive
            || _openSymbolMenu != null) return;
        var paste = new ActionEditProperty("paste", "Paste", () =>
        {   // What is pasted lands where the right press was.
            // The import reads the last pointer position, which by now may have moved away from
            // where the menu was opened.
            LastPointerCanvasPosition = rel;
            DVM?.ImportImageCommand.Execute(this);
        })
        { LabelKey = "ProjectExplorer_ContextMenu_Paste" };
        NewLog.Info($"MENU empty canvas: paste {(available ? "enabled" : "disabled")}");
        var menu = SymbolMenu.Build(
            [new SymbolMenuEntry(paste, "ProjectsIcon", true, available)],
            entry => { NewLog.Info("MENU paste"); entry.Action.Run(); });
        menu.Closed += (_, _) => { if (_openSymbolMenu == menu) _openSymbolMenu = null; };
        _openSymbolMenu = menu;
        menu.Open(this);
    }
    /// <summary>
    /// Runs one of the menu's entries. A document entry runs as it is; a drawing's own entry
    /// runs on every member that has it, as one undo step.
    /// </summary>
    private void RunMenuItem(DrawingSymbol owner, DrawingSymbol[] members, SymbolMenuEntry entry)
    {
        string key = entry.Action.Key;
        if (entry.FromDocument)
        {   // Records no undo step here.
            NewLog.Info($"MENU {key}");
            entry.Action.Run();
            return;
        }
        // Capture is taken before any member runs, so one undo restores all of them together.
        var revert = _undo.Capture();
        RunActionWithStepKeys(owner, entry.Action);
        // The owner has already run; every other member runs its own matching entry, and a member
        // lacking that entry is skipped.
        foreach (var member in members)
            if (!ReferenceEquals(member, owner)
                && SymbolMenu.OwnItem(member, entry.Action) is { } own)
                RunActionWithStepKeys(member, own);
        _undo.Push($"action {key}", revert, look: false);
        NewLog.Info($"ACTION {key} (menu){(members.Length > 1 ? $" x{members.Length}" : "")}");
        // Posted rather than called directly, so the sidebar rebuilds after the menu has finished
        // closing.
        Avalonia.Threading.Dispatcher.UIThread.Post(_sidebar.Update);
        InvalidateVisual();
    }
    private Once.Drawing.Timeline.PauseTimeline Pauses => _pauses.Timeline;
    /// <summary>
    /// The pause controller of the open action, fed from the live playhead and the
    /// action's window.
    /// </summary>
    private PauseController CreatePauseController() => new(_newPipelineSymbols, _newPipelineLock)
    {
        GetDefaultPauseSeconds = PauseController.DefaultPauseSeconds,
        GetVideoTime = () => _playhead.At.Video,
        GetPictureTime = () => CurrentVideoTime,
        IsPlayheadPlaying = () => _playhead.Playing,
        GetPauseElapsed = () => _playhead.At.Pause,
        GetActionTimes = () => _actionWindow is { } window ? (window.Start, window.End) : null,
        Invalidate = InvalidateVisual
    };
    /// <summary>
    /// Every drawn document in the project: the open one takes its live controller, the
    /// rest are loaded from their stored record.
    /// </summary>
    private IEnumerable<(DBVideoAction action, List<DrawingSymbol> symbols,
        PauseTimeline pauses, Once.Drawing.Rendering.CameraPerspective camera,
        PauseController controller, bool isOpen)> ProjectDocuments()
    {
        var analysis = DVM?.Analysis;
        if (analysis == null) yield break;
        foreach (var document in analysis.AllActions())
        {
            if (ReferenceEquals(document, _documentAction))
            {
                // The open action supplies its live symbols and controller, so changes made to it
                // show at once and go through undo.
                yield return (document, _newPipelineSymbols, Pauses, _actionCamera, _pauses, true);
            }
            else if (OfflineDocument(document, 1.0 / VideoFramerate, _pauses.GetDefaultPauseSeconds) is var (symbols, timeline, camera, controller))
            {
                yield return (document, symbols, timeline, camera, controller, false);
            }
        }
    }
    /// <summary>
    /// An action's stored document, loaded with a controller of its own that stands still:
    /// no playhead, the action's own window. Null when the action has no document or it
    /// fails to load.
    /// </summary>
    internal static (List<DrawingSymbol> symbols, PauseTimeline pauses, Once.Drawing.Rendering.CameraPerspective camera, PauseController controller)? OfflineDocument(
        DBVideoAction action, double frameSeconds, Func<double> defaultPause)
    {
        var loaded = ActionDocument.Load(action, frameSeconds);
        // An action that failed to load, or that was not read from a stored document, is skipped
        // rather than given empty pauses.
        if (loaded is { Error: not null } or { FromDocument: false })
        {
            NewLog.Info($"ALL PAUSES: action '{action.ActionName}' skipped: {loaded.Error ?? "no document"}");
            return null;
        }
        // A private lock object is enough, since no other thread uses these offline symbols.
        var controller = new PauseController(loaded.Symbols, new object())
        {
            GetDefaultPauseSeconds = defaultPause,
            GetVideoTime = () => 0,
            GetPictureTime = () => 0,
            IsPlayheadPlaying = () => false,
            GetPauseElapsed = () => 0,
            GetActionTimes = () => (action.StartTime, action.EndTime),
            Invalidate = () => { }
        };
        // The stored pauses replace whatever the new controller started with.
        controller.Replace(loaded.Pauses);
        return (loaded.Symbols, loaded.Pauses, loaded.Camera, controller);
    }
    /// <summary>
    /// The pauses of every action but the open one.
    /// </summary>
    private SidebarBuilder.PausesNow OtherActionsPauses() => SidebarBuilder.PausesNow.Of(
        ProjectDocuments().Where(document => !document.isOpen).Select(document => document.pauses.Pauses));
    /// <summary>
    /// Sets every pause of every action in the project to one duration, after asking. The
    /// open action's change is undoable.
    /// </summary>
    private void SetAllPauses(double seconds)
    {
        int otherActions = 0;
        int pauses = 0;
        int cutAway = 0;
        foreach (var document in ProjectDocuments())
        {
            // Only documents that hold pauses are counted, so this number includes the open action
            // when it has any, despite its name.
            if (document.pauses.Pauses.Count == 0) continue;
            otherActions++;
            pauses += document.pauses.Pauses.Count;
            // The pauses the new duration would shorten are summed across all actions so the
            // confirmation can warn about them.
            cutAway += document.controller.CountCutAway(seconds);
        }
        string message = string.Format(
            Labels.GetLabel("DrawSidebar_AllPausesConfirm"),
            otherActions, pauses, seconds.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture));
        AskThenSetPauses("ALL PAUSES", message, cutAway, seconds, () =>
        {
            int done = 0;
            foreach (var document in ProjectDocuments())
            {
                if (document.pauses.Pauses.Count == 0) continue;
                // Only the open action goes through undo; the others are written straight to their
                // stored records and cannot be undone here.
                if (document.isOpen) SetLivePauses("all pauses", seconds);
                else { WriteAllDurations(document.action, document.symbols, document.pauses, document.camera, document.controller, seconds); done++; }
            }
            NewLog.Info($"ALL PAUSES: {done} other action(s) rewritten");
        });
    }
    /// <summary>
    /// The open action's pauses alone, runs untouched.
    /// </summary>
    private void SetActionPauses(double seconds)
    {
        string message = string.Format(
            Labels.GetLabel("DrawSidebar_ActionPausesConfirm"),
            Pauses.Pauses.Count, seconds.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture));
        AskThenSetPauses("ACTION PAUSES", message, _pauses.CountCutAway(seconds), seconds,
            () => SetLivePauses("action pauses", seconds));
    }
    private void SetLivePauses(string label, double seconds)
    {
        var revert = _undo.Capture();
        _pauses.SetAllDurations(seconds);
        _undo.Push(label, revert, look: false);
    }
}

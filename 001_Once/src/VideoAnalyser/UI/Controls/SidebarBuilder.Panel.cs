using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Effects;
using Once.Drawing.Timeline;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Builds the sidebar to fit its selection: changes update as you work; only switching subject
/// or choosing another tool builds again. A style uses the same routine, so the sidebar cannot diverge.
/// </summary>
internal sealed partial class SidebarBuilder
{
    public Once.Drawing.DrawingSymbol EffectPageSymbol()
    {
        // No effect page is open, or a style is shown, which never has one.
        if (_effectPageIndex < 0 || OnStyle) return null;
        lock (_symbolsLock)
            return _effectPageSymbolIndex >= 0 && _effectPageSymbolIndex < _symbols.Count
                ? _symbols[_effectPageSymbolIndex]
                : null;
    }

    /// <summary>Points the effect page index back at <paramref name="pageSymbol"/>'s position after
    /// an external reorder. Clears the page if not found.</summary>
    public void ReanchorEffectPage(Once.Drawing.DrawingSymbol pageSymbol)
    {
        if (_effectPageIndex < 0 || OnStyle) return;
        int n = -1;
        if (pageSymbol != null)
            lock (_symbolsLock) n = _symbols.IndexOf(pageSymbol);
        // The symbol is gone or was not given, so the page is closed instead of pointing at a
        // stale position.
        if (n < 0) { _effectPageIndex = -1; return; }
        _effectPageSymbolIndex = n;
    }

    private void ApplyPlainEdit(string undoKey, Action apply) =>
        ApplyEdit(null, apply, undoKey, true, null);

    public Border Panel => _panel;
    public bool Applying { get; set; }

    /// <summary>The chroma toggle as a command, so its two spellings share one route.</summary>
    internal static EditProperty<bool> ChromaProperty(DrawingSymbol symbol) =>
        new(EditPropertyKind.Toggle, "chroma", "Behind players",
            () => symbol.IsChromaKeyOn, (value) => symbol.IsChromaKeyOn = value);

    public void Detach()
    {
        foreach (DrawingSymbol symbol in _subscribedSymbols) symbol.Changed -= OnSelectedSymbolChanged;
        _subscribedSymbols.Clear();
    }

    public void FocusTextEditor()
    {
        if (_textEditor == null) return;
        _textEditor.Focus();
        _textEditor.SelectAll();
    }

    private void OnSelectedSymbolChanged(object sender, EventArgs e)
    {
        // Counted before the Applying check, so edits made by the sidebar itself are counted too.
        System.Threading.Interlocked.Increment(ref ChangedEventCount);
        // The edit already wrote every live control; rebuilding over one being typed in would
        // replace it.
        if (Applying) return;
        QueueUpdate();
    }

    private void QueueUpdate()
    {
        // Coalesces a burst of Changed events into one posted update.
        if (_updateQueued) return;
        _updateQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before the work runs, so a change raised during the update queues a new one.
            _updateQueued = false;
            if (IsDragging())
            {
                // Rebuilding under the pointer would replace the slider being dragged and cancel the drag.
                _updatePending = true;
                // Values are still refreshed during the drag; only the structural rebuild waits
                // for FlushPending.
                RefreshValues();
                return;
            }
            Update();
        });
    }

    public void SetEditable(bool editable)
    {
        if (_stack != null) _stack.IsEnabled = editable;
        if (_cameraAll != null) _cameraAll.IsEnabled = editable;
        if (_sizeAll != null) _sizeAll.IsEnabled = editable;
        if (_pausesAll != null) _pausesAll.IsEnabled = editable;
    }

    public Border CreatePanel()
    {
        _stack = new StackPanel { Margin = new Thickness(12, 8, 12, 12), Spacing = 6 };
        // A control scrolling into view (a combo grabbing focus, a field being edited) makes
        // ScrollViewer scroll its ancestors toward it and the whole panel shifts. Keep the
        // request inside the panel.
        var stack = _stack;
        // Handled at Direct and Bubble so both the stack's own requests and its descendants'
        // requests are seen.
        stack.AddHandler(Control.RequestBringIntoViewEvent, (_, args) =>
        {
            var target = args.TargetObject as Visual;
            // Only targets inside the stack are let through; any other request is marked handled
            // here.
            if (target != null && !stack.IsVisualAncestorOf(target)) args.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        _panel = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush ?? new SolidColorBrush(Color.FromRgb(39, 40, 41)),
            IsVisible = false,
            Child = new ScrollViewer { Content = _stack },
        };
        // Pointer Y inside the panel, for the height guard in Update.
        var page = (ScrollViewer)_panel.Child;
        // Tunnel with handledEventsToo, so the position is recorded even when a child control
        // handles the move.
        page.AddHandler(InputElement.PointerMovedEvent, (_, args)
            => _pointerY = args.GetPosition(page).Y, RoutingStrategies.Tunnel, handledEventsToo: true);
        // The face's palette, rebound as theme resources: every state of the check box label,
        // the combo box and the text box.
        foreach (var state in new[] { "Unchecked", "Checked", "Indeterminate" })
            foreach (string suffix in new[] { "", "PointerOver", "Pressed" })
                _panel.Resources[$"CheckBoxForeground{state}{suffix}"] = Brushes.White;
        foreach (var (key, brush) in new (string, IBrush)[]
        {
            ("ComboBoxBackground", Face), ("ComboBoxBackgroundPointerOver", FaceHover), ("ComboBoxBackgroundPressed", FacePressed),
            ("ComboBoxBackgroundFocused", Face), ("ComboBoxBorderBrush", FaceBorder), ("ComboBoxBorderBrushPointerOver", FaceHoverBorder),
            ("ComboBoxBorderBrushPressed", FaceHoverBorder), ("ComboBoxForeground", Brushes.White),
            ("ComboBoxForegroundFocused", Brushes.White), ("ComboBoxForegroundFocusedPressed", Brushes.White),
            ("ComboBoxPlaceHolderForeground", Brushes.Gainsboro), ("ComboBoxDropDownGlyphForeground", Brushes.Gainsboro),
            ("ComboBoxDropDownGlyphForegroundFocused", Brushes.Gainsboro), ("ComboBoxDropDownGlyphForegroundFocusedPressed", Brushes.Gainsboro),
            ("ComboBoxDropDownBackground", Face), ("ComboBoxDropDownBorderBrush", FaceBorder),
            ("ComboBoxItemForeground", Brushes.White), ("ComboBoxItemForegroundPointerOver", Brushes.White),
            ("ComboBoxItemForegroundPressed", Brushes.White), ("ComboBoxItemForegroundSelected", Brushes.White),
            ("ComboBoxItemForegroundSelectedPointerOver", Brushes.White), ("ComboBoxItemForegroundSelectedPressed", Brushes.White),
            ("ComboBoxItemForegroundSelectedUnfocused", Brushes.White), ("ComboBoxItemBackgroundPointerOver", FaceHover),
            ("ComboBoxItemBackgroundPressed", FacePressed), ("ComboBoxItemBackgroundSelected", Lit),
            ("ComboBoxItemBackgroundSelectedPointerOver", Lit), ("ComboBoxItemBackgroundSelectedPressed", Lit),
            ("ComboBoxItemBackgroundSelectedUnfocused", Lit), ("TextControlBackground", Face),
            ("TextControlBackgroundPointerOver", FaceHover), ("TextControlBackgroundFocused", Face),
            ("TextControlBorderBrush", FaceBorder), ("TextControlBorderBrushPointerOver", FaceHoverBorder),
            ("TextControlBorderBrushFocused", Rim), ("TextControlForeground", Brushes.White),
            ("TextControlForegroundPointerOver", Brushes.White), ("TextControlForegroundFocused", Brushes.White),
            ("TextControlPlaceholderForeground", Brushes.Gainsboro),
            ("TextControlPlaceholderForegroundPointerOver", Brushes.Gainsboro),
            ("TextControlPlaceholderForegroundFocused", Brushes.Gainsboro),
        })
            _panel.Resources[key] = brush;
        _panel.Resources["ControlCornerRadius"] = FaceCorner;
        // Wheel events stop at the sidebar and never reach what lies beneath it.
        _panel.PointerWheelChanged += (_, e) => e.Handled = true;
        return _panel;
    }

    /// <summary>
    /// True while the panel is being rebuilt.
    /// </summary>
    public bool Building { get; private set; }

    // The page on display.
    private DrawingSymbol Symbol => _shownSymbol;
    private IReadOnlyList<DrawingSymbol> Members => _members;
    private bool IsGroup => _members.Count > 1;
    private DrawingSymbol Current => ReferenceEquals(_shownSymbol, Selected) ? _shownSymbol : null;
    private StackPanel Into => _building.Body;

    /// <summary>Structural comparison: group rebuilds are fresh arrays, and reference equality is always false.</summary>
    private static bool SameShape(object built, object now) =>
        built is object[] a && now is object[] b ? a.SequenceEqual(b) : Equals(built, now);

    public void PausesSet()
    {
        // Every set is the caller's committed edit: no earlier result survives.
        _otherActions = null;
        Update();
    }

    public void Update()
    {
        if (_stack == null || _panel == null) return;
        // Controls may only be touched on the UI thread; calls from other threads are re-posted
        // there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(Update);
            return;
        }
        // A mutation raised by the rebuild must not re-enter it.
        if (Building) return;
        // Set before UpdateCore so that changes raised by the rebuild return early at the check
        // above.
        Building = true;
        _properties = null;
        _effectPage = null;
        // The guard is purely vertical: the section under the pointer keeps its vertical
        // position in the viewport across the rebuild.
        var scroll = _panel.Child as ScrollViewer;
        // The anchor is the section under the pointer; with no section hovered there is nothing to
        // hold and the scroll offset is left alone.
        var anchor = scroll == null ? null
            : _sections.FirstOrDefault(section => section.Panel.IsPointerOver)?.Panel;
        double? Top() => anchor?.TranslatePoint(new Point(0, 0), scroll)?.Y;
        double? anchorBefore = Top();
        double height = anchor?.Bounds.Height ?? 0;
        // The anchor's vertical center, compared with the pointer to choose which edge to hold.
        // Example: top 100 and height 60 give a center of 130; a pointer at 150 holds the bottom
        // edge, at 200.
        double? anchorHalf = anchorBefore is { } top && anchor != null ? top + height / 2 : null;
        double? pointerY = _pointerY;
        bool aboveCenter = anchorHalf is { } half && pointerY is { } pointer
                           && half < pointer;
        // The edge to hold, measured before the rebuild: the bottom edge when the pointer is below
        // the center, otherwise the top.
        double? anchorPosition = aboveCenter && anchorBefore is { } a
            ? a + (anchor?.Bounds.Height ?? 0) : anchorBefore;
        // Compared after the rebuild; if no section rebuilt, layout cannot have moved and the
        // scroll correction is skipped.
        int rebuildsBefore = RebuildCount;
        try
        {
            UpdateCore();
        }
        finally
        {
            // Reset in finally so a throwing rebuild does not leave Building set and block every
            // later Update.
            Building = false;
            _properties = null;
            _effectPage = null;
        }
        // With the pointer below the anchor's center its bottom edge is held, otherwise its top.
        // A rebuild that rebuilt no section built nothing new, and nothing below can have shifted.
        if (anchorPosition is not { } position || rebuildsBefore == RebuildCount) return;
        // Layout must settle before the anchor is measured again, or TranslatePoint reports the
        // position from before the rebuild.
        scroll.UpdateLayout();
        double? anchorAfter = aboveCenter && anchor != null
            ? Top() + (anchor?.Bounds.Height ?? 0) : Top();
        // The offset moves by exactly the anchor's drift, so it reads the same as before. Example:
        // held edge at 200 before and 260 after gives a shift of 60, and the offset grows by 60.
        // Drifts of half a pixel or less are ignored so rounding never nudges the view.
        if (anchorAfter is { } after && after - position is var shift
            && Math.Abs(shift) > 0.5)
            scroll.Offset = scroll.Offset.WithY(scroll.Offset.Y + shift);
    }

    /// <summary>
    /// Runs the rebuild withheld while a slider was being dragged. The drag has ended, so the
    /// rebuild it owed now lands, exactly once.
    /// </summary>
    public void FlushPending()
    {
        if (!_updatePending) return;
        // Cleared before Update so a rebuild that raises changes does not run the pending rebuild
        // a second time.
        _updatePending = false;
        Update();
    }

    private void UpdateCore()
    {
        // One page, always: the single selected subject, whatever the selection holds.
        // No subject, and the page shows the selected band or the time tools instead.
        var symbols = PageMembers(GetSelection(), Style);
        DrawingSymbol symbol = symbols.Count > 0 ? symbols[0] : null;
        // Subscriptions follow the page members in order; when they differ, every old handler is
        // removed before the new ones are added, so no symbol is subscribed twice.
        if (!_subscribedSymbols.SequenceEqual(symbols))
        {
            Detach();
            _subscribedSymbols.AddRange(symbols);
            foreach (DrawingSymbol scanned in _subscribedSymbols) scanned.Changed += OnSelectedSymbolChanged;
        }
        if (symbol == null)
        {
            Guid selectedBandId = GetSelectedBand();
            PauseInterval pauseInterval = Pauses.Find(selectedBandId);
            // A band is looked up as a pause first and only then as a speed segment.
            var speedInterval = pauseInterval == null ? Pauses.FindSegment(selectedBandId) : null;
            bool planTool = pauseInterval == null && speedInterval == null && TimeToolArmed();
            SetPanelVisible(pauseInterval != null || speedInterval != null ? selectedBandId
                            : planTool ? this : null);
            _effectPageIndex = -1;
            // A selected pause or speed band activates its kind along with the band.
            if (KindOfPart(Pauses, selectedBandId) is { } kind) ActivateKind(kind);
            // Negative page numbers mark the non-symbol pages: -2 a pause, -3 a speed segment, -4
            // the plan tool; null shows the time tools.
            ShowPage(pauseInterval != null ? -2
                     : speedInterval != null ? -3
                     : planTool ? -4
                     : null);
            _shownSymbol = null;
            if (pauseInterval != null) ShowPause(pauseInterval, true);
            else if (speedInterval != null) ShowSegment(speedInterval);
            else if (planTool) ShowPlans();
            else ShowPauseTools();
            // An empty member list clears what was reported, so listeners see that no symbol is
            // shown.
            _members = Array.Empty<DrawingSymbol>();
            ReportShown(_members, null);
            RefreshCameraAll?.Invoke();
            return;
        }
        SetPanelVisible(symbol);
        SyncEffectPage();
        // Only the subject's own effect page is kept; anything else is freed.
        if (_effectPageIndex >= 0 && (!PageOnShown() || _effectPageIndex >= symbol.Effects.Count))
            _effectPageIndex = -1;
        bool symbolChanged = !ReferenceEquals(_shownSymbol, symbol);
        _shownSymbol = symbol;
        _members = symbols.ToArray();
        // Same subject, different selection members: the sections rebuild even though the
        // symbol did not.
        string membersShape = (OnStyle ? "style;" : "") + (_members.Count > 1
            ? string.Join(",", _members.Select(member => member.GetType().Name))
            : "");
        bool selectionChanged = membersShape != _membersShape;
        _membersShape = membersShape;
        if (_effectPageIndex >= 0)
        {
            _effectPageSymbol = symbol;
            _effectPageEffect = symbol.Effects[_effectPageIndex];
        }
        // Each wall effect's heights are seeded from its symbol.
        if (!OnStyle)
            foreach (IDrawingEffect effect in symbol.Effects)
                if (effect is WallEffect shown && IsEffectKindAllowed(KindOf(shown)))
                    shown.SeedHeights(symbol);
        ShowPage(_effectPageIndex);
        ReportShown(OnStyle ? Array.Empty<DrawingSymbol>() : _members,
                    OnStyle || _effectPageIndex < 0 ? null : _effectPageEffect);
        foreach (Section section in _sections)
        {
            object shape = section.Shape();
            // A built section keeps its controls when the members did not change and its shape
            // matches; otherwise it is dropped and built again.
            if (section.IsBuilt && !selectionChanged && SameShape(section.Built, shape))
            {
                // Same members: re-read every section's properties in the same step.
                var freshForSection = new Dictionary<string, EditProperty>(StringComparer.Ordinal);
                if (section.Properties != null)
                    foreach (EditProperty edit in section.Properties())
                        freshForSection[edit.Key] = edit;
                foreach (Binding binding in section.Bindings)
                {
                    if (binding.Property != null
                        && freshForSection.TryGetValue(binding.Property.Key, out EditProperty kept))
                    {
                        binding.Property = kept;
                        continue;
                    }

                    // A key the section no longer lists falls back to the symbol's option of the same kind.
                    if (binding.Property is { } old && OptionOf(symbol, old.Key) is { } option
                        && option.Kind == old.Kind)
                        binding.Property = option;
                }

                foreach (Binding binding in section.Bindings)
                {
                    // Owners are rebound before refreshing, so every binding reads the current
                    // symbol even if the subject changed.
                    binding.Owner = symbol;
                    Refresh(binding, symbolChanged);
                }
                continue;
            }
            Drop(section);
            _building = section;
            // _building is cleared in finally so Into never points at a section left over from a
            // failed build.
            try { section.Build(); } finally { _building = null; }
            section.Built = shape;
            section.IsBuilt = true;
            // A section that built no controls is hidden.
            section.Panel.IsVisible = section.Body.Children.Count > 0;
            System.Threading.Interlocked.Increment(ref RebuildCount);
        }
        TitleComponents();
        PlaceTitleIcons();
        if (_pageThicknessAllRow != null) RefreshCameraAll?.Invoke();
    }

    /// <summary>Titles every shown component with what part it changes; the page's first component carries the selection name.</summary>
    private void TitleComponents()
    {
        Section titled = null;
        // Only page -1, the symbol's own page without an effect open, gets component titles.
        if (_page != -1) { _titledFirst = null; return; }
        foreach (Section section in _sections)
        {
            if (section.Heading is not { } heading || section.TitleRow is not { } row
                || Array.IndexOf(ComponentKeys, section.Key) < 0) continue;
            bool shown = section.Panel.IsVisible;
            // The first visible component carries the page title; the others keep their own
            // titles.
            heading.Text = shown && titled == null ? PageTitle(_members) : section.Title();
            ToolTip.SetTip(heading, heading.Text);
            // The title row is hidden only when the appearance section is visible but not the
            // first titled one.
            row.IsVisible = !shown || titled == null || section.Key != AppearanceKey;
            if (shown && titled == null) titled = section;
        }
        _titledFirst = titled;
    }

    /// <summary>The page's own name: its tool's name when the selection is that tool's own track, else the catch-all appearance.</summary>
    internal static string PageTitle(IReadOnlyList<DrawingSymbol> members)
    {
        List<string> categories = members.Select(CategoryOf).Distinct().ToList();
        // A tool name is used only when every member has the same category and that category has a
        // tool.
        return categories is [{ } category] && ToolNameOf(category) is { } tool
            ? tool
            : Localized(AppearanceKey);
    }

    /// <summary>Clears a section's fixed controls and its heading icons, on whichever side each sits.</summary>
    private void Drop(Section section)
    {
        foreach (Binding binding in section.Bindings) binding.Owner = null;
        section.Bindings.Clear();
        section.Body.Children.Clear();
        // Controls placed outside the body are removed from whatever panel holds them.
        foreach (Control held in section.Outside)
            (held.Parent as Panel)?.Children.Remove(held);
        // Icon fields held by the dropped section are cleared so no removed control is reused.
        if (section.Outside.Contains(_chromaIcon)) _chromaIcon = null;
        if (section.Outside.Contains(_line3dIcon)) _line3dIcon = null;
        if (section.Outside.Contains(_subjectOnlyIcon)) _subjectOnlyIcon = null;
        section.Outside.Clear();
    }

    private void ReportShown(IReadOnlyList<DrawingSymbol> symbols, IDrawingEffect effect)
    {
        // Shown is raised only when the symbol list or the effect actually changes.
        if (_reportedSymbols.SequenceEqual(symbols) && ReferenceEquals(_reportedEffect, effect)) return;
        _reportedSymbols = symbols;
        _reportedEffect = effect;
        Shown(symbols, effect);
    }
}

/*
 * Builds the sidebar's pause tools and property editors for the selected drawing, and keeps them
 * in step with the document. Each pause block pairs a length picker with two apply buttons whose
 * text, tooltip and enabled state come from the current action's pauses plus a cached count of
 * other actions' pauses in _otherActions; that cache is cleared whenever a block is built, the
 * empty page is re-shown or a document loads. Duration and rate pickers map slider positions to
 * seconds or rates through piecewise scales with snapping and stepping rules. Add buttons preview
 * a planned time segment on hover or focus, and on click add it or mark the button as refused.
 * Property editors go through Binding objects: Bind or Watch registers one, Attach hooks its
 * control, Commit writes edits through ApplyEdit, and Refresh pushes drawn values back into the
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NLog;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Effects;
using Once.Drawing.Symbols;
using Once.Drawing.Symbols.Areas;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Localization;
using SkiaSharp;
using Splat;
using Labels = Once.VideoAnalyser.Localization.Labels;
using Avalonia.Automation;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Builds the drawing sidebar page for the selected drawing: its pause and playback-speed tools and an editor
/// for each property the symbol asks to be edited.
/// </summary>
internal sealed partial class SidebarBuilder
{
    /// <summary>The pause block: a title, the length picker, a note and the two apply buttons (this action, every action).</summary>
    private StackPanel AdditionalBody(out PauseBlock block)
    {
        StackPanel body = new StackPanel { Spacing = BlockRowGapPx, Margin = new Thickness(0, 8, 0, 0) };
        body.Children.Add(BlockTitle(null, Localized("AllPausesTitle")));
        // Uses the pause scale; the write callback does nothing, and moving the picker only
        // re-shows the pause buttons so their counts and tips follow the chosen length.
        Picker length = DurationPicker(true, _ => { }, _ => ShowPauseTools());
        length.Owner = () => length;
        // Shows the action's common pause length, or the default pause seconds when the pauses
        // differ or there are none.
        length.Show(PausesLengthShown(ActionPausesNow(), GetDefaultPauseSeconds()));
        body.Children.Add(length.View);
        TextBlock note = Note();
        note.Text = Localized("ApplyPausesIn");
        note.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(note);
        // Both buttons read the same picker when clicked: one applies its length through
        // SetActionPauses, the other through SetAllPauses.
        block = new PauseBlock(length, PauseToolButton(length, SetActionPauses), PauseToolButton(length, SetAllPauses));
        body.Children.Add(TwoUp(block.Action.Button, block.Project.Button));
        // Clears the cache so ShowPauseTool recounts the other actions' pauses instead of reusing
        // a stale count.
        _otherActions = null;
        ShowPauseTool(block, ActionPausesNow());
        return body;
    }

    /// <summary>The pause panel shown while nothing is selected, built on first use; it re-reads the pauses each time it becomes visible.</summary>
    internal Control PausesAllPanel
    {
        get
        {
            // Built once; every later read returns the same panel.
            if (_pausesAll is null)
            {
                _pausesAll = new StackPanel { Spacing = BlockRowGapPx, Margin = new Thickness(12, 0, 12, 12) };
                _pausesAll.Children.Add(BlockLine());
                _pausesAll.Children.Add(AdditionalSettings(out PauseBlock block));
                // Kept so ShowEmptyPauses and ShowPauseTools can refresh this block later.
                _emptyPauses = block;
                StackPanel panel = _pausesAll;
                // The handler sees every property change; only a switch to visible re-reads the
                // pauses.
                panel.PropertyChanged += (_, change) =>
                {
                    if (change.Property == Visual.IsVisibleProperty && panel.IsVisible)
                    {
                        ShowEmptyPauses();
                    }
                };
            }
            return _pausesAll;
        }
    }

    /// <summary>
    /// False when the panel was never built.
    /// </summary>
    private bool EmptyPausesShown => _pausesAll?.IsVisible == true;

    /// <summary>Re-reads the empty page's pause length and button texts, while that page is up.</summary>
    private void ShowEmptyPauses()
    {
        // Nothing to refresh while the empty page is unbuilt or hidden; it refreshes itself when
        // it becomes visible.
        if (_emptyPauses is null || !EmptyPausesShown) { return; }
        _emptyPauses.Length.CloseTyping();
        _emptyPauses.Length.Show(PausesLengthShown(ActionPausesNow(), GetDefaultPauseSeconds()));
        _otherActions = null;
        ShowPauseTools();
    }

    /// <summary>A newly loaded document may hold other pauses: drops the cached count of the other actions' pauses, re-shows the empty page's pauses and updates the page.</summary>
    public void DocumentLoaded()
    {
        // Off the UI thread the call re-posts itself and returns; the posted call then runs the
        // body on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(DocumentLoaded);
            return;
        }

        _otherActions = null;
        ShowEmptyPauses();
        Update();
    }

    private PauseTool PauseToolButton(SidebarBuilder.Picker length, Action<double> apply)
    {
        TextBlock text = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
        // The button's own click action is empty and its content is replaced by a wrapping text
        // block, so long localized text can wrap.
        Button button = WideButton(PanelButton("", () => { }, null));
        button.Content = text;
        button.MinHeight = 30;
        button.Padding = new Thickness(6, 2);
        button.Background = Face;
        button.BorderThickness = new Thickness(1);
        KindRim(button, BandKind.Pause);
        // The length is read when the button is clicked, not when it is built.
        button.Click += (_, _) => apply(length.Value);
        return new(button, text);
    }

    /// <summary>The action's pauses now.</summary>
    private PausesNow ActionPausesNow()
    {
        // Wraps the single list of this action's pauses.
        return PausesNow.Of(new IReadOnlyList<PauseInterval>[] { Pauses.Pauses });
    }

    /// <summary>Shows the pause buttons' text, tooltip and enabled state on every pause block that is up.</summary>
    private void ShowPauseTools()
    {
        if (_pagePauses is null && _emptyPauses is null) { return; }
        PausesNow action = ActionPausesNow();
        // The page block is refreshed whenever it exists; the empty block only while it is
        // visible.
        if (_pagePauses is not null) { ShowPauseTool(_pagePauses, action); }
        if (_emptyPauses is not null && EmptyPausesShown) { ShowPauseTool(_emptyPauses, action); }
    }

    private void ShowPauseTool(PauseBlock block, PausesNow action)
    {
        // The other actions' pauses are computed at most once until the cache is cleared.
        PausesNow others = _otherActions ??= OtherActionsPauses();
        ShowPauseTool(block.Action, Localized("ActionPauses"), Localized("ActionPausesTip"), action);
        // The project button counts this action's pauses together with those of the other actions.
        ShowPauseTool(block.Project, Localized("AllPauses"), Localized("AllPausesTip"), action.With(others));
    }

    private void ShowPauseTool(PauseTool tool, string text, string tip, PausesNow pauses)
    {
        tool.Text.Text = text;
        // A button whose scope holds no pauses is disabled.
        tool.Button.IsEnabled = pauses.Count > 0;
        // The accessible name is the tip alone; the tooltip adds the current pause summary below
        // it.
        AutomationProperties.SetName(tool.Button, tip);
        string info = PausesNowText(pauses);
        string scope = PausesNowTip(pauses);
        // The scope is appended only when the pauses span more than one action, e.g. three actions
        // give "summary · scope".
        if (scope != null && pauses.Actions > 1) { info = info + " · " + scope; }
        ToolTip.SetTip(tool.Button, tip + "\n" + info);
    }

    /// <summary>The length a pause field shows: the pauses' common length when they all have one, else the fallback.</summary>
    internal static double PausesLengthShown(PausesNow pauses, double fallback)
    {
        // Rounds to one decimal: pauses all 2.04 s long show 2.0; pauses of mixed length show the
        // fallback.
        return FieldValue(pauses.OneLength ? pauses.Shortest : fallback, 1);
    }

    internal static string PausesNowText(PausesNow pauses)
    {
        // Rounds to one decimal before formatting with FieldFormat in the current culture.
        string Seconds(double value) => FieldValue(value, 1).ToString(FieldFormat, CultureInfo.CurrentCulture);

        if (pauses.Count == 0) { return Localized("PausesNone"); }
        if (pauses.Count == 1) { return string.Format(Localized("PausesNowOne"), Seconds(pauses.Shortest)); }
        // Mixed lengths give a range, e.g. pauses of 1.5, 2 and 3 s format with count 3, shortest
        // 1.5 and longest 3.0.
        if (!pauses.OneLength) { return string.Format(Localized("PausesNow"), pauses.Count, Seconds(pauses.Shortest), Seconds(pauses.Longest)); }
        return string.Format(Localized("PausesNowAll"), pauses.Count, Seconds(pauses.Shortest));
    }

    internal static string PausesNowTip(PausesNow pauses)
    {
        // Null for no actions, so ShowPauseTool appends no scope text.
        return pauses.Actions switch
        {
            0 => null,
            1 => Localized("PausesInOneAction"),
            _ => string.Format(Localized("PausesInActions"), pauses.Actions),
        };
    }

    /// <summary>The kind of the add button to preview: the one under the pointer first, then the one holding the keyboard.</summary>
    internal static BandKind? PreviewKind(IReadOnlyList<(BandKind Kind, bool Hovered, bool Focused)> buttons)
    {
        // Hovering beats focus across all buttons: with the first button focused and the second
        // hovered, the second one's kind is returned.
        foreach ((BandKind Kind, bool Hovered, bool Focused) button in buttons)
        {
            if (button.Hovered) { return button.Kind; }
        }
        foreach ((BandKind Kind, bool Hovered, bool Focused) button in buttons)
        {
            if (button.Focused) { return button.Kind; }
        }
        return null;
    }

    private void SyncPreview()
    {
        // Without a new-duration picker there is nothing to preview.
        if (_newDuration is null) { return; }
        // A disabled button counts as neither hovered nor focused.
        List<(BandKind Kind, bool Hovered, bool Focused)> buttons = _adds
            .Select(add => (add.Kind, add.Button.IsEnabled && add.Button.IsPointerOver, add.Button.IsEnabled && add.Button.IsKeyboardFocusWithin))
            .ToList();
        PauseController.TimePlan? plan = null;
        if (PreviewKind(buttons) is BandKind kind)
        {
            AddButton add = _adds.Find(button => button.Kind == kind);
            if (add is not null)
            {
                PauseController.TimePlan planned = PlanTimeSegment(kind, add.Rate?.Value ?? 0, _newDuration.Value);
                // Only a plan whose Result equals the default value is previewed; any other result
                // leaves plan null.
                if (planned.Result == default) { plan = planned; }
            }
        }
        // A null plan clears the preview.
        PreviewTimeSegment(plan);
    }

    private void AddAtPlayhead(AddButton add)
    {
        // Stores the pickers' values before reading them for the add.
        _newDuration?.Store();
        add.Rate?.Store();
        // Without a duration picker, the kind's stored new-part length is used.
        double seconds = _newDuration?.Value ?? GetNewPartSeconds(add.Kind);
        // Clears the preview and any earlier refusal before trying the add.
        PreviewTimeSegment(null);
        ShowRefused(null, null);
        PauseController.TimeAdd result = AddTimeSegment(add.Kind, add.Rate?.Value ?? 0, seconds);
        // A refused add marks the button with its reason and returns before any default is saved.
        if (result == PauseController.TimeAdd.Taken)
        {
            ShowRefused(add.Button, Localized("TimeTaken"));
            return;
        }
        if (result == PauseController.TimeAdd.NoRoom)
        {
            ShowRefused(add.Button, NoRoomText());
            return;
        }
        // After a successful add, the length and rate used become the kind's defaults for later
        // adds.
        SetNewPartSeconds(add.Kind, seconds);
        if (add.Rate is not null) { SetDefaultRate(add.Kind, add.Rate.Value); }
    }

    /// <summary>Marks the button whose add was refused and shows why; null clears the mark and the text.</summary>
    private void ShowRefused(Button button, string text)
    {
        // Restores the earlier refused button's kind rim before marking the new one; if that
        // button is no longer in _adds, its border is left as it is.
        if (_refusedButton is not null)
        {
            AddButton refused = _adds.Find(add => add.Button == _refusedButton);
            if (refused is not null) { KindRim(_refusedButton, refused.Kind); }
        }
        _refusedButton = button;
        if (button is not null)
        {
            button.BorderBrush = Refused;
            // Pointer-over and pressed resources are set too, so the refused border stays while
            // the button is hovered or pressed.
            button.Resources["ButtonBorderBrushPointerOver"] = button.Resources["ButtonBorderBrushPressed"] = Refused;
        }
        // Without a refusal text block only the border is changed.
        if (_refused is null) { return; }
        _refused.Text = text;
        _refused.IsVisible = text is not null;
    }

    internal static string EffectText(PauseController.TimePlan plan)
    {
        // A pause reports only its length.
        if (plan.Kind == BandKind.Pause)
        {
            return string.Format(Localized("PauseEffect"), Seconds(plan.Length));
        }
        // A speed part's wording depends on how the part is cut.
        string key = plan.Cut switch
        {
            PauseController.TimeCut.ToNextPart => "SpeedEffectToNext",
            PauseController.TimeCut.ToActionEnd => "SpeedEffectToEnd",
            _ => "SpeedEffect",
        };
        // The second figure is the play time, length divided by rate: 6 s at rate 2 gives 3 s; at
        // rate 0.5 it gives 12 s.
        return string.Format(Localized(key), Seconds(plan.Length), Seconds(plan.Length / plan.Rate));
    }

    internal static string Seconds(double seconds)
    {
        // Values below StaticStepSeconds show a localized text instead of a number.
        return seconds < StaticStepSeconds
            ? Localized("UnderTenth")
            : seconds.ToString(FieldFormat, CultureInfo.CurrentCulture) + " s";
    }

    internal static string TileSeconds(double seconds)
    {
        // Drops a zero decimal: 2.0 gives "2 s" and 2.5 gives "2.5 s".
        return seconds.ToString("0.#", CultureInfo.CurrentCulture) + " s";
    }

    internal static Picker DurationPicker(bool pause, Action<double> write, Action<double> moved)
    {
        (double, string)[] tiles = pause
            ? new[] { (2.0, "2 s"), (4.0, "4 s"), (6.0, "6 s") }
            : new[] { (5.0, "5 s"), (10.0, "10 s"), (15.0, "15 s") };
        // The slider runs from 0 to 1000 and maps through DurationAt and DurationPositionOf,
        // stepping by DurationStep; the last pair is 0.2 to 600 for a pause and 0.4 to 600
        // otherwise.
        return new Picker(
            tiles,
            TileSeconds,
            0,
            1000,
            false,
            position => DurationAt(pause, position),
            seconds => DurationPositionOf(pause, seconds),
            (seconds, direction) => DurationStep(pause, seconds, direction),
            Localized("Duration"),
            write,
            moved,
            pause ? (0.2, 600.0) : (0.4, 600.0));
    }

    /// <summary>The rate picker of a kind: exponential factors for a fast part, twentieths for a slow one.</summary>
    internal static Picker RatePicker(BandKind kind, Action<double> write, Action<double> moved)
    {
        bool fast = kind == BandKind.Fast;
        // Tiles are 2, 4 and 8 for a fast part and 0.25, 0.5 and 0.75 for a slow one, each
        // labelled by Bands.Label.
        IEnumerable<(double, string)> tiles = (fast ? new[] { 2.0, 4.0, 8.0 } : new[] { 0.25, 0.5, 0.75 }).Select(rate => (rate, Bands.Label(rate)));
        // A fast slider runs 0 to 1000 on a log scale with FastStep; a slow one runs positions 2
        // to 18, i.e. rates 0.1 to 0.9, and has no step function.
        return new(tiles, Bands.Label, fast ? 0.0 : 2.0, fast ? 1000.0 : 18.0, !fast, fast ? FastRateAt : SlowRateAt, fast ? FastPositionOf : SlowPositionOf, fast ? FastStep : null, Localized(KindKey(kind)), write, moved, null);
    }

    /// <summary>The duration slider's scale: its least, its knee and its most seconds, and where along the slider the knee sits.</summary>
    internal static (double Min, double Knee, double Max, double KneeAt) DurationScale(bool pause)
    {
        // A pause spans 2 to 20 s with its knee at 8 s two-thirds along; other parts span 1 to 30
        // s with the knee at 15 s three-quarters along, so the lower range gets more slider
        // travel.
        return pause ? (2, 8, 20, 2.0 / 3) : (1, 15, 30, 0.75);
    }

    /// <summary>Snaps to tenths up to the knee and to halves beyond it, within the scale.</summary>
    internal static double SnapDuration(bool pause, double seconds)
    {
        (double min, double knee, double max, _) = DurationScale(pause);
        // E.g. 7.96 snaps to 8.0, 12.3 snaps to 12.5, and a pause of 25 is clamped to 20.
        return Math.Clamp(
            seconds <= knee
                ? Math.Round(seconds * 10, MidpointRounding.AwayFromZero) / 10
                : Math.Round(seconds * 2, MidpointRounding.AwayFromZero) / 2,
            min,
            max);
    }

    internal static double DurationAt(bool pause, double position)
    {
        (double min, double knee, double max, double kneeAt) = DurationScale(pause);
        // Positions outside 0 to 1000 are clamped to the ends.
        double t = Math.Clamp(position / 1000, 0, 1);
        // Linear on each side of the knee: for a pause, position 500 gives t = 0.5, so 2 + 0.5 /
        // (2/3) × 6 = 6.5 s.
        return SnapDuration(pause, t <= kneeAt ? min + t / kneeAt * (knee - min) : knee + (t - kneeAt) / (1 - kneeAt) * (max - knee));
    }

    internal static double DurationPositionOf(bool pause, double seconds)
    {
        (double min, double knee, double max, double kneeAt) = DurationScale(pause);
        double clamped = Math.Clamp(seconds, min, max);
        // Inverse of DurationAt after clamping: a pause of 6.5 s gives (4.5 / 6) × 2/3 = 0.5, so
        // position 500.
        return 1000 * (clamped <= knee ? (clamped - min) / (knee - min) * kneeAt : kneeAt + (clamped - knee) / (max - knee) * (1 - kneeAt));
    }

    internal static double DurationStep(bool pause, double seconds, int direction)
    {
        (double min, double knee, double max, _) = DurationScale(pause);
        double snapped = SnapDuration(pause, seconds);
        // An out-of-range value only snaps into range.
        if (seconds < min || seconds > max) { return snapped; }
        // An off-grid value that snapping moves in the step direction counts as stepped: a pause
        // of 3.06 stepping up returns 3.1, while 3.04 snaps down to 3.0 and then steps.
        if (Math.Abs(snapped - seconds) > 1e-6 && (snapped - seconds) * direction > 0) { return snapped; }
        // At the knee itself an upward step uses 0.5 and a downward one uses StaticStepSeconds, so
        // a pause at 8 goes up to 8.5 but down by the smaller step.
        double step = direction > 0
            ? (snapped < knee ? StaticStepSeconds : 0.5)
            : (snapped <= knee ? StaticStepSeconds : 0.5);
        return SnapDuration(pause, snapped + direction * step);
    }

    internal static bool OnOffer(double value, double offered)
    {
        // The 0.005 tolerance lets a rounded value still match its tile.
        return Math.Abs(value - offered) < 0.005;
    }

    /// <summary>Reads typed seconds, with or without a trailing "s" and with either decimal mark, clamped and rounded to a tenth; null when it is no number.</summary>
    internal static double? TypedSeconds(string text, double min, double max)
    {
        // "2,5 s" becomes "2.5" and parses; a comma is always read as the decimal mark, so
        // "1,000.5" fails and returns null. The parsed values NaN and Infinity are also rejected.
        if (!double.TryParse((text ?? "").Trim().TrimEnd('s', 'S').Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)
            || double.IsNaN(seconds)
            || double.IsInfinity(seconds))
        {
            return null;
        }
        // Clamped first, then rounded to one decimal.
        return FieldValue(Math.Clamp(seconds, min, max), 1);
    }

    internal static double SlowRateAt(double position)
    {
        // Rounds the position to a whole step, then divides by twenty: 7.4 gives 7, i.e. rate
        // 0.35.
        return Math.Round(position) / 20;
    }

    internal static double SlowPositionOf(double rate)
    {
        return Math.Round(rate * 20, MidpointRounding.AwayFromZero);
    }

    internal static double FastRateAt(double position)
    {
        // Runs from 1.1 at position 0 to 10 at 1000 before snapping; position 500 gives about
        // 3.32.
        return PauseController.SnapFast(1.1 * Math.Pow(10 / 1.1, position / 1000));
    }

    internal static double FastPositionOf(double rate)
    {
        // Inverse without snapping: rate 1.1 maps to 0, rate 10 maps to 1000, and rates below 1.1
        // give negative positions.
        return 1000 * Math.Log(rate / 1.1) / Math.Log(10 / 1.1);
    }

    internal static double FastStep(double rate, int direction)
    {
        // Steps by 0.5 above 4 and by 0.1 below it; from exactly 4, up gives 4.5 and down gives
        // 3.9.
        return PauseController.SnapFast(rate + direction * ((direction > 0 ? rate >= 4 : rate > 4) ? 0.5 : 0.1));
    }

    private static TextBlock Note()
    {
        return new TextBlock { Foreground = Brushes.DarkGray, FontSize = 11, TextWrapping = TextWrapping.Wrap };
    }

    internal static double FieldValue(double value, int decimals)
    {
        // Rounds halves away from zero, so 2.25 becomes 2.3 rather than the banker's 2.2.
        return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
    }

    internal static double ShownForTenths(double start, double length)
    {
        // The length as shown when both ends are rounded to tenths: start 1.04 with length 1.02
        // ends at 2.06, which shows as 2.1, so the length shows as 1.1.
        return FieldValue(FieldValue(start + length, 1) - FieldValue(start, 1), 1);
    }

    internal static string LabelOf(EditProperty property)
    {
        // Falls back to the raw property name when no label key is set.
        return property.LabelKey is { } key ? Labels.GetLabel(key) : property.Name;
    }

    /// <summary>The value a binding shows: a property's value as drawn now, or what its reader returns.</summary>
    private object Value(Binding binding)
    {
        EditProperty property = binding.Property;
        // A watched binding has no property and is read through its reader.
        if (property is null) { return binding.Read(); }
        // The property's stored value goes in with the current time and the pauses to get the
        // value drawn now.
        return ShownOnPage(property.Key, Symbol.DrawnValue(property.Key, GetNow(), Pauses, property.GetBoxed()));
    }

    /// <summary>The shine colour shows transparent while the area's ambient does not animate.</summary>
    private object ShownOnPage(string key, object drawn)
    {
        if (key == FillShineKey && drawn is SKColor color)
        {
            EditProperty ambient = Symbol.FindEditProperty(AmbientKey);
            // Applies only when the ambient property exists, its drawn value is a name, and that
            // catalog entry does not animate.
            if (ambient is not null
                && Symbol.DrawnValue(ambient.Key, GetNow(), Pauses, ambient.GetBoxed()) is string name
                && !AreaAmbientCatalog.Create(name).Animates)
            {
                return color.WithAlpha(0);
            }
        }
        return drawn;
    }

    private Binding Add(Binding binding)
    {
        binding.Builder = this;
        // Seeds Shown with the fitted value, so that later Take and Refresh calls compare against
        // it.
        binding.Shown = binding.Fit(Value(binding));
        _building.Bindings.Add(binding);
        return binding;
    }

    private Binding Bind(EditProperty property, Func<object, object> fit = null)
    {
        return Add(new Binding { Owner = Symbol, Property = property, Fit = fit ?? (value => value) });
    }

    private Binding Watch(Func<object> read, Func<object, object> fit = null)
    {
        return Add(new Binding { Owner = Symbol, Read = read, Fit = fit ?? (value => value) });
    }

    private void Attach(Binding binding, Control editor, Action<object> put)
    {
        binding.Editor = editor;
        binding.Put = put;
        // Queues a refresh on focus loss, so the control picks up any value Refresh skipped while
        // it held the keyboard.
        editor.LostFocus += (_, _) => Dispatcher.UIThread.Post(() => Refresh(binding));
    }

    private bool Live(Binding binding)
    {
        // Bindings built for an earlier selection become inert once the selection changes.
        return binding.Owner is not null && ReferenceEquals(binding.Owner, Selected);
    }

    private bool Take(Binding binding, object value)
    {
        // An unchanged value or a stale binding is ignored; otherwise Shown is updated before the
        // write, so a Refresh caused by the edit sees no change.
        if (Equals(value, binding.Shown) || !Live(binding)) { return false; }
        binding.Shown = value;
        return true;
    }

    private bool Commit(Binding binding, object value, bool keyable = true, string undoKey = null)
    {
        EditProperty property = binding.Property;
        // Watched bindings have no property and cannot be written.
        if (property is null || !Take(binding, value)) { return false; }
        // An explicit undo key wins; otherwise non-keyable edits use the property key and keyable
        // edits pass null.
        ApplyEdit(property, () => property.SetBoxed(value), undoKey ?? (keyable ? null : property.Key), keyable, null);
        return true;
    }

    public void RefreshValues()
    {
        // The band is refreshed even when nothing is current; bindings are refreshed only when
        // something is.
        RefreshBand();
        if (Current is null) { return; }
        foreach(Section section in _sections)
        {
            foreach (Binding binding in section.Bindings)
            {
                Refresh(binding);
            }
        }
    }
    /// <summary>Puts the shown value into a binding's control — but not while the value is unchanged and not while the control holds the keyboard, so a value changed elsewhere never reverts a half-typed entry; <paramref name="force"/> takes the new value regardless.</summary>
    private void Refresh(Binding binding, bool force = false)
    {
        // Skips bindings without a control, bindings from an earlier selection, and bindings whose
        // owner is not the symbol the page shows.
        if (binding.Put is null || !Live(binding) || !ReferenceEquals(binding.Owner, _shownSymbol)) { return; }
        object value = binding.Fit(Value(binding));
        if (!force && (Equals(value, binding.Shown) || binding.Editor?.IsKeyboardFocusWithin == true)) { return; }
        binding.Shown = value;
        binding.Put(value);
    }

    /// <summary>The editor for one property, by its kind; a property of no known kind shows its label only.</summary>
    private Control BuildPropertyEditor(EditProperty property)
    {
        switch (property.Kind)
        {
            case EditPropertyKind.Action:
                // An Action kind that is not an ActionEditProperty falls through to the plain
                // label.
                if (property is ActionEditProperty actionProperty)
                {
                    // Added directly rather than through Add, so no value is read for it.
                    Binding action = new Binding { Owner = Symbol, Property = actionProperty, Fit = value => value };
                    _building.Bindings.Add(action);
                    Button button = PanelButton(LabelOf(actionProperty), () =>
                    {
                        // Does nothing when the selection changed after the page was built.
                        if (!Live(action) || action.Property is not ActionEditProperty run) { return; }
                        // The owner's action and each other member's action of the same key run
                        // inside one Step named after the key.
                        Step("action " + run.Key, () =>
                        {
                            RunAction(action.Owner, run);
                            // The first member is skipped; the owner was already run above.
                            foreach (DrawingSymbol member in Members.Skip(1))
                            {
                                if (OptionOf(member, run.Key) is ActionEditProperty own) { RunAction(member, own); }
                            }
                        });
                        NewLog.Info("ACTION " + run.Key + GroupSuffix);
                        Invalidate();
                        QueueUpdate();
                    }, null);
                    button.HorizontalAlignment = HorizontalAlignment.Stretch;
                    return button;
                }
                break;
            case EditPropertyKind.Thickness:
            case EditPropertyKind.Number:
                return LineNumberRow(property, 96, null);
            case EditPropertyKind.Enum:
                if (property is EnumEditProperty options)
                {
                    // Uses the options' own Keyable flag rather than always keyable.
                    return ComboEditor(options, options.Options, options.Keyable);
                }
                break;
            case EditPropertyKind.LineStyle:
                return ComboEditor(property, LineComponentCatalog.FillKeys, true);
            case EditPropertyKind.ArrowCap:
                return ComboEditor(property, LineComponentCatalog.CapKeys, true);
            case EditPropertyKind.Text:
                return Labeled(LabelOf(property), TextEditor(property));
            case EditPropertyKind.Toggle:
            {
                // Anything but true fits to false, so a null value shows unchecked.
                Binding binding = Bind(property, value => value is true);
                CheckBox checkBox = new CheckBox { IsChecked = binding.Shown is true, Content = LabelOf(property) };
                // Putting a value raises IsChecked changes, but Refresh has already set Shown to
                // it, so Take finds no change and nothing is committed.
                Attach(binding, checkBox, value => checkBox.IsChecked = value is true);
                checkBox.PropertyChanged += (_, change) =>
                {
                    if (change.Property == ToggleButton.IsCheckedProperty)
                    {
                        // An indeterminate box commits false.
                        Commit(binding, checkBox.IsChecked == true);
                    }
                };
                return checkBox;
            }
        }
        // Kinds without a matching editor show only their label.
        return new TextBlock { Text = LabelOf(property), Foreground = Brushes.Gainsboro };
    }
}

using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;

using Splat;
using static System.Math;
using Window=Avalonia.Controls.Window;

namespace Once.VideoAnalyser.UI.Controls
{
    internal sealed partial class SidebarBuilder
    {
        // ------------------------------------------------------------------
        // The speed segment's page.
        // ------------------------------------------------------------------
        private void ApplyStaticEdit(DrawingSymbol symbol, Action apply)
        {
            // The edit goes through only while the shown pause band still exists and the symbol is
            // still hosted by that same pause. This way a stale page cannot write into another
            // pause.
            if (!BandLive(_pauseShown) || Pauses.HostOf(symbol)?.Id != _pauseShown)
                return;
            ApplyEdit(apply);
        }
        private static string NameOf(DrawingSymbol symbol)
        {
            // The name falls back to the symbol's type name in two cases: when it has no category,
            // and when the catalog has no button for that category.
            return CategoryOf(symbol) is { } category ? ToolNameOf(category) ?? symbol.GetType().Name : symbol.GetType().Name;
        }

        /// <summary>The localized label of the toolbar button for a category, or
        /// null when the catalog has no button for it.</summary>
        internal static string ToolNameOf(string category)
            => ToolbarCatalog.ButtonOf(category) is { } button
                ? Labels.GetLabel(button.Tooltip)
                : null;
        private Control BuildSpeedPage()
        {
            var page = PartPage();
            _partTitleHost = new Border();
            page.Children.Add(_partTitleHost);
            _partRateHost = new Border();
            page.Children.Add(_partRateHost);
            page.Children.Add(BlockGap());
            page.Children.Add(PartDurationBlock(null, Localized("Duration"), WriteSegmentDuration,
                seconds => {
                    // The shown segment may have been removed while the picker was open. In that
                    // case the preview is skipped.
                    if (Pauses.FindSegment(_segmentShown) is not { } segment) return;
                    double length = SegmentLengthFor(segment.Id, seconds);
                    // The preview uses the rate currently in the picker, which may not be written
                    // yet. The stored rate is the fallback only when no picker exists.
                    double rate = _partRate?.Value ?? segment.Rate;
                    ShowPartEffect(Bands.KindOf(segment), length, rate);
                    PreviewPartLength(segment.Id, length);
                }));
            PartBottom(page, () => _segmentShown, false);
            return page;
        }

        /// <summary>The page's <i>Duration</i> column, written through the editor
        /// on the band's current id and skipped once that band is gone.</summary>
        private void WriteSegmentDuration(double seconds)
        {
            if (!BandLive(_segmentShown)) return;
            // The id is copied before the edit is queued, so the edit targets the band that was
            // shown when the value was chosen, even if another one is shown later.
            Guid id = _segmentShown;
            ApplyPlainEdit("speed length", () => SegmentSetDuration(id, seconds));
        }
        private void WriteSegmentRate(double rate)
        {
            if (!BandLive(_segmentShown)) return;
            // The id is copied for the same reason as in the duration write.
            Guid id = _segmentShown;
            ApplyPlainEdit("speed rate", () => SegmentSetRate(id, rate));
        }
        /// <summary>Whether the two picker columns fit side by side in the given width.</summary>
        internal static bool SideBySide(double widthPx)
            => widthPx >= TwoUpMinPx;

        /// <summary>Two blocks side by side while there is room, one above the
        /// other when there is not.</summary>
        private static Grid TwoUp(Control first, Control second)
        {
            var row = new Grid();
            first.VerticalAlignment = second.VerticalAlignment = VerticalAlignment.Stretch;
            row.Children.Add(first);
            row.Children.Add(second);

            // Null means no layout has been chosen yet. True means side by side, and false means
            // stacked.
            bool? laid = null;
            void Apply(double width)
            {
                // This skips the rebuild when the rows already match the chosen layout: no rows
                // when side by side, two rows when stacked.
                if (Abs(row.RowDefinitions.Count - (laid is true ? 0 : 2)) < 0.5 && laid is not null)
                    return;
                row.ColumnDefinitions = new ColumnDefinitions(laid is true ? $"{Star},{BlockGapPx / 2},{Star}" : "*");
                row.RowDefinitions = laid is true ? new RowDefinitions() : new RowDefinitions("Auto,Auto");
                Grid.SetColumn(first, laid is true ? 0 : 0);
                Grid.SetRow(first, laid is true ? 0 : 0);
                Grid.SetColumn(second, laid is true ? 2 : 0);
                Grid.SetRow(second, laid is true ? 0 : 1);
            }
            // Here laid is still null, so the first layout is always the stacked one. The first
            // size change then switches it if there is room.
            Apply(TwoUpMinPx);
            row.SizeChanged += (_, e) =>
            {
                bool want = SideBySide(e.NewSize.Width);
                // The grid is relaid only when the side-by-side decision flips, not on every pixel
                // of resizing.
                if (laid == want) return;
                laid = want;
                Apply(e.NewSize.Width);
            };
            return row;
        }

        /// <summary>Shows a speed segment on the speed page: the rate picker is
        /// rebuilt when the kind changes, then both values and the effect are shown.</summary>
        private void ShowSegment(SpeedSegment segment)
        {
            if (_partTitleHost is null || _partRateHost is null) return;
            // Moving to another segment drops any duration still being typed, so a half-typed
            // value for the old segment is not carried over.
            bool changed = segment.Id != _segmentShown;
            if (changed) _partDuration?.CloseTyping();
            _segmentShown = segment.Id;
            BandKind kind = Bands.KindOf(segment);
            // The rate picker is built once and rebuilt only when the segment's kind differs from
            // the kind it was built for. The title and delete label follow that kind.
            if (_partRate is null || kind != _partRateKind)
            {
                _partRateKind = kind;
                ActivateKind(kind);
                _partRate = RatePicker(kind, WriteSegmentRate,
                    rate => {
                        if (Pauses.FindSegment(_segmentShown) is { } shown)
                            ShowPartEffect(kind, _partDuration?.Value ?? shown.Duration, rate);
                    });
                _partRateHost.Child = _partRate.View;
                _partTitleHost.Child = BlockTitle(kind, Localized(KindKey(kind)));
                if (_partDelete is not null)
                    _partDelete.Content = Localized(DeleteKey(kind));
            }
            _partRate.Show(segment.Rate);
            _partDuration?.Show(segment.Duration);
            // A duration the user is still holding is kept only for the same segment. After
            // switching segments, the segment's stored duration is shown instead.
            double length = ShownPartLength(_partDuration is { Held: true } && !changed,
                _partDuration?.Value ?? 0, segment.Duration,
                seconds => SegmentLengthFor(segment.Id, seconds));
            ShowPartEffect(kind, length, _partRate.Value);
        }

        /// <summary>Red, shown next to a control that cannot act: the app's
        /// resource when present, otherwise the same colour hard-coded.</summary>
        internal static IBrush Refused
            => Avalonia.Application.Current?.FindResource("OnceColor-Red") as IBrush ?? new SolidColorBrush(Color.FromRgb(0xEC, 0x23, 0x10));
        private Control BuildTimePage()
        {
            // While time control is off, this is always Pause.
            BandKind kind = ActiveKind();
            var page = new StackPanel
            {
                Spacing = BlockRowGapPx,
                Margin = new Thickness(0, 5, 0, 0),
            };
            // The section heading sits on the border line above it, on the left edge.
            page.Children.Add(SectionTitle(Localized("TimeSegment")));

            // Without time control, the page has only the additional pause settings and no kind
            // tabs, pickers or Add button.
            if (!TimeControl())
            {
                page.Children.Add(AdditionalBody(out _pagePauses));
                ShowPlans();
                return page;
            }

            page.Children.Add(KindRow(kind));
            // This stays null for Pause, which has no rate. The Add row then plans with a rate of
            // 0.
            Picker rate = null;
            page.Children.Add(BlockGap());
            if (kind != BandKind.Pause)
            {
                page.Children.Add(BlockTitle(kind, Localized(KindKey(kind))));
                rate = RatePicker(kind,
                    value => _ratePicks[kind] = value,
                    _ => ShowPlans());
                rate.Chosen = value => SetDefaultRate(kind, value);
                // A rate picked earlier in this session for the kind wins over the default stored
                // in the option.
                rate.Show(_ratePicks.TryGetValue(kind, out var first) ? first : GetDefaultRate(kind));
                page.Children.Add(rate.View);
                page.Children.Add(BlockGap());
            }
            var durations = new StackPanel { Spacing = BlockRowGapPx };
            durations.Children.Add(kind == BandKind.Pause
                ? BlockTitle(BandKind.Pause, Localized("PauseDuration"))
                : BlockTitle(null, Localized("Duration")));
            // Duration picks are remembered per kind, so switching tabs restores each kind's own
            // value.
            _newDuration = DurationPicker(kind == BandKind.Pause, seconds => _durationPicks[kind] = seconds, _ => ShowPlans());
            _newDuration.Chosen = seconds => SetNewPartSeconds(kind, seconds);
            _newDuration.Owner = () => _newDuration;
            // A remembered duration for the kind wins over the option's stored new-part length.
            _newDuration.Show(_durationPicks.TryGetValue(kind, out var remembered) ? remembered : GetNewPartSeconds(kind));
            durations.Children.Add(_newDuration.View);
            page.Children.Add(durations);

            AddRows(page, kind, rate);
            // Hidden until there is a refusal reason to show.
            _refused = new TextBlock
            {
                Foreground = Refused,
                FontSize = 11,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                IsVisible = false,
            };
            page.Children.Add(_refused);
            // Only the Pause page carries the additional pause settings below the Add row.
            if (kind == BandKind.Pause)
            {
                page.Children.Add(BlockLine());
                page.Children.Add(AdditionalSettings(out _pagePauses));
            }
            // Leaving the page clears the timeline preview.
            page.DetachedFromVisualTree += (_, _) => PreviewTimeSegment(null);
            ShowPlans();
            return page;
        }

        /// <summary>The Add row under the pickers: a note for the plan's effect and
        /// a wide button that adds the segment at the playhead.</summary>
        private void AddRows(StackPanel page, BandKind kind, Picker rate)
        {
            var effect = Note();
            page.Children.Add(effect);

            var text = new TextBlock
            {
                FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var glyph = new TextBlock { Text = "+", FontSize = 15, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,6,*"),
            };
            Grid.SetColumn(text, 2);
            content.Children.Add(glyph);
            content.Children.Add(text);
            // The button is created with a no-op action. The real action is the Click handler
            // attached below, which needs the AddButton record.
            var button = WideButton(PanelButton("", () => { }, null));
            button.Content = content;
            button.MinHeight = PaletteSide;
            button.Padding = new Thickness(6, 2);
            button.Background = Face;
            button.BorderThickness = new Thickness(1);
            KindRim(button, kind);
            // The record ties the kind, button, label, note and rate picker together, so that
            // ShowPlans can refresh each Add row.
            var add = new AddButton(kind, button, text, effect, rate);
            button.Click += (_, _) => AddAtPlayhead(add);
            // Hover and focus both update the timeline preview.
            button.PointerEntered += (_, _) => SyncPreview();
            button.PointerExited += (_, _) => SyncPreview();
            button.GotFocus += (_, _) => SyncPreview();
            button.LostFocus += (_, _) => SyncPreview();
            _adds.Add(add);
            page.Children.Add(button);
        }

        /// <summary>Pause, Slow, Fast as tabs; the chosen one carries a rule in
        /// the kind's colour under its sign.</summary>
        private Control KindRow(BandKind lit)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
            int column = 0;
            foreach (var kind in new[] { BandKind.Pause, BandKind.Slow, BandKind.Fast })
            {
                var name = Localized(KindKey(kind));
                var glyph = KindSign(kind);
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                var rule = new Border
                {
                    Width = 22, Height = 2, CornerRadius = new CornerRadius(1),
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                // The tab gets an empty text and a no-op action. Its content and click handler are
                // set below.
                var button = PanelButton("", () => { }, name);
                button.Content = new StackPanel { Spacing = 6, Children = { glyph, rule } };
                // A tab, not a control with a face: no frame, no background.
                button.Background = Brushes.Transparent;
                button.BorderThickness = new Thickness(0);
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                button.Padding = new Thickness(0, 4, 0, 0);
                button.MinHeight = 0;
                // The hover and press leave the tab transparent.
                button.Resources["ButtonBackgroundPointerOver"] = button.Resources["ButtonBackgroundPressed"]
                    = Brushes.Transparent;
                AutomationProperties.SetName(button, name);
                // This is the kind captured by the tab's handlers.
                var picked = kind;
                button.Click += (_, _) => PickKind(picked);
                button.PointerEntered += (_, _) => DimKind(picked, button, true);
                button.PointerExited += (_, _) => DimKind(picked, button, false);
                Grid.SetColumn(button, column++);
                row.Children.Add(button);
                _kindButtons.Add((kind, button, rule));
            }
            // Lighting happens after all tabs are registered, because LightKind walks the whole
            // list.
            LightKind(lit);
            var block = new StackPanel { Margin = new Thickness(0, BlockRowGapPx, 0, 7) };
            block.Children.Add(row);
            block.Children.Add(new Border { Height = 1, Background = FaceBorder });
            return block;
        }
        private void LightKind(BandKind lit)
        {
            foreach (var (band, button, rule) in _kindButtons)
            {
                rule.Background = band != lit ? Brushes.Transparent : TimelineUi.Brush(TimelineColors.Band(band).Curve);
                // The dimming is reapplied with the current hover state, so a tab under the
                // pointer keeps its lifted opacity after the active kind changes.
                DimKind(band, button, button.IsPointerOver);
            }
        }

        /// <summary>The active tab is fully opaque; the others are dimmed and
        /// lifted a little under the pointer.</summary>
        private void DimKind(BandKind kind, Button button, bool over)
            => button.Opacity = kind == ActiveKind() ? 1 : over ? 0.8 : 0.45;

        /// <summary>The kind the page is built for: the remembered choice, read
        /// from the option on first use; always Pause while time control is off.</summary>
        private BandKind ActiveKind() => TimeControl()
            ? _timeKind ??= GetTimeKind()
            : BandKind.Pause;

        /// <summary>Writes the kind into the option and lights its tab.</summary>
        internal void ActivateKind(BandKind kind)
        {
            // The option is written only on an actual change. The tab is relit either way.
            if (ActiveKind() != kind) { _timeKind = kind; SetTimeKind(kind); }
            LightKind(kind);
        }

        /// <summary>A tab's press: activate the kind, then rebuild the page on a
        /// later dispatcher pass.</summary>
        internal void PickKind(BandKind kind)
        {
            ActivateKind(kind);
            // The rebuild is posted to run after the click handler returns. Clearing the page
            // forces Update to build it again for the new kind.
            Dispatcher.UIThread.Post(() => { _page = null; Update(); });
        }

        /// <summary>The kind of the part with the given id: Pause for a pause,
        /// the segment's kind for a speed segment, otherwise null.</summary>
        internal static BandKind? KindOfPart(PauseTimeline map, Guid band)
        {
            // Pauses are looked up first. An id found among pauses is always reported as Pause.
            if (map.Find(band) is not null) return BandKind.Pause;
            return map.FindSegment(band) is { } segment ? Bands.KindOf(segment) : null;
        }

        /// <summary>The button's border recoloured in its kind's colour, also
        /// under hover and press.</summary>
        private static void KindRim(Button button, BandKind kind)
        {
            // The shared button states are applied first, so the border brushes set below are not
            // overwritten by them.
            ButtonStates(button, null);
            var brush = TimelineUi.Brush(TimelineColors.Band(kind).Curve);
            button.BorderBrush = brush;
            button.Resources["ButtonBorderBrushPointerOver"] = button.Resources["ButtonBorderBrushPressed"] = brush;
        }

        /// <summary>
        /// The negative top margin pulls the next block 2 pixels closer, offsetting part of the
        /// page's spacing.
        /// </summary>
        private static Border BlockGap() => new() { Margin = new Thickness(0, -2, 0, 0) };
        /// <summary>The rule between the blocks a page is built of.</summary>
        private static Border BlockLine() => new() { Height = 1, Background = FaceBorder, Margin = new Thickness(0, 8, 0, 8) };
        private static Control KindGlyph(BandKind band)
            => new Picture(StaticPicturePx, 16,
                (canvas, size) =>
                {
                    using var paint = new SkiaSharp.SKPaint { IsAntialias = true };
                    TimelineUi.DrawBandGlyph(canvas, band, new SkiaSharp.SKRect(0, 0, size.Width, size.Height), TimelineColors.Band(band).Curve, paint);
                },
                band.ToString()) { VerticalAlignment = VerticalAlignment.Center };

        /// <summary>The kind's sign on a tab, drawn scaled by <see cref="SignScale"/>.</summary>
        private static Control KindSign(BandKind band)
            => new Picture(22, 18,
                (canvas, size) =>
                {
                    using var paint = new SkiaSharp.SKPaint { IsAntialias = true };
                    // The canvas is scaled, so the box passed to the glyph is the drawing size
                    // divided by the same factor. This keeps the scaled glyph inside the picture.
                    canvas.Scale(SignScale);
                    TimelineUi.DrawBandGlyph(canvas, band, GlyphBox(new SkiaSharp.SKSize(size.Width / SignScale, size.Height / SignScale)), TimelineColors.Band(band).Curve, paint);
                },
                band.ToString()) { VerticalAlignment = VerticalAlignment.Center };

        /// <summary>The rect the glyph is drawn in inside its own box: shifted
        /// 6 units to the left, at least as wide as the box.</summary>
        private static SkiaSharp.SKRect GlyphBox(SkiaSharp.SKSize size)
        {
            // The sign is centred in the box and then moved 6 units left. For example, a 20-wide
            // box with a 10-wide sign gives a left of (20 - 10) / 2 - 6 = -1 and a right of
            // max(20, -1 + 6 + 10) = 20.
            float left = (size.Width - BandSignPx) / 2f - 6f;
            return new SkiaSharp.SKRect(
                left,
                0,
                Max(size.Width, left + 6f + BandSignPx),
                size.Height);
        }

        /// <summary>The localization key of the kind's name.</summary>
        private static string KindKey(BandKind kind)
            => kind switch { BandKind.Slow => "Slow", BandKind.Fast => "Fast", _ => "Pause" };
        /// <summary>A block title: the kind's glyph with the name beside it, or
        /// the name alone across all columns.</summary>
        internal static Grid BlockTitle(BandKind? kind, string name)
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,4,*"),
                MinHeight = StaticPicturePx,
                Margin = new Thickness(0, 0, 0, 7),
            };
            var label = new TextBlock
            {
                Text = name,
                FontSize = 12.5d, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            };
            if (kind is { } band)
            {
                row.Children.Add(KindGlyph(band));
                Grid.SetColumn(label, 2);
                // Beside a glyph, the label is raised 1 pixel.
                label.RenderTransform = new TranslateTransform(0, -1);
            }
            else Grid.SetColumnSpan(label, 3);
            row.Children.Add(label);
            return row;
        }
        private void ShowPlans()
        {
            // The refusal text depends on what sits under the playhead: a pause gives the pause
            // wording, and anything else gives the speed wording.
            string taken = Localized(Pauses.Find(GetPartUnderPlayhead()) is not null ? "TakenPause" : "TakenSpeed");
            foreach (var add in _adds)
            {
                // Without a duration picker there is nothing to plan with, so no Add row is
                // refreshed.
                if (_newDuration is null) break;
                // A pause row has no rate picker and plans with a rate of 0.
                double rate = add.Rate?.Value ?? 0;
                var plan = PlanTimeSegment(add.Kind, rate, _newDuration.Value);
                add.Text.Text = add.Kind switch
                {
                    BandKind.Pause => Localized("AddPause"),
                    BandKind.Slow => string.Format(Localized("AddSlow"), Bands.Label(rate)),
                    _ => string.Format(Localized("AddFast"), Bands.Label(rate)),
                };
                // The button acts only when the plan would add the segment. Every other result
                // disables it.
                add.Button.IsEnabled = plan.Result == PauseController.TimeAdd.Added;
                ToolTip.SetTip(add.Button, add.Text.Text.ToString());
                AutomationProperties.SetName(add.Button, add.Text.Text.ToString());
                // The note is grey for a working plan and red when the plan is refused.
                add.Effect.Foreground = plan.Result == PauseController.TimeAdd.Added
                    ? Brushes.DarkGray : Refused;
                // No room gets its own text. Every other refusal reports that the place is taken.
                add.Effect.Text = plan.Result switch
                {
                    PauseController.TimeAdd.Added => EffectText(plan),
                    PauseController.TimeAdd.NoRoom => NoRoomText(),
                    _ => taken,
                };
            }
            // The pause tools and the timeline preview follow the refreshed plans.
            ShowPauseTools();
            SyncPreview();
        }

        /// <summary>The text shown when there is no room for the new part.</summary>
        private static string NoRoomText()
            => string.Format(Localized("NoRoom"), 0.4.ToString(FieldFormat, CultureInfo.InvariantCulture));

        /// <summary>The option's additional settings as a block of the Time
        /// segment page, without the body's own margin.</summary>
        private Control AdditionalSettings(out PauseBlock block)
        {
            var body = AdditionalBody(out block);
            // The body's own margin is cleared, so that the page's spacing alone sets the gap.
            body.Margin = default;
            return body;
        }
    }
}

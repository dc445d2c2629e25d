/*
 * Adds to the live analysis view a dialog that shifts every tagged action of the current video by
 * a chosen number of seconds, along with a command wrapper, sidebar splitter handlers, a
 * presentation toggle and a builder for action template panels. The dialog suggests an offset from
 * the player's last frame time and the earliest matching action, and shows a live before/after
 * summary of that action. On confirm it shifts the matching actions, then saves and refreshes the
 * view model. Actions with an empty video path count as belonging to the current video.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.LiveAnalysis;
using ReactiveUI;
using SkiaSharp;

#pragma warning disable CS8632

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis;

public partial class LiveAnalysisView : UserControl
{
    private class ApplyTimeOffsetDialog : DialogBase
    {
        /// <summary>
        /// Read to suggest the offset and to pick the actions to shift, then saved and refreshed on
        /// confirm.
        /// </summary>
        private readonly LiveAnalysisViewModel _vm;
        /// <summary>
        /// Assigned in PopulateDialogContent; both the summary and the confirm handler read its
        /// Value.
        /// </summary>
        private NumericUpDown _offsetInput;

        public ApplyTimeOffsetDialog(LiveAnalysisViewModel vm) : base(Labels.GetLabel("ApplyTimeOffset_Title"))
        {
            _vm = vm;
        }

        protected override void SetDialogDimensions()
        {
            // Only the width is fixed; the height follows the content.
            Width = 460;
        }

        #nullable enable

        protected override void PopulateDialogContent(Grid contentGrid)
        {
            // ── Card ──────────────────────────────────────────────────────────
            var card = CreateCard();
            card.SetValue(Grid.RowProperty, 0);
            contentGrid.Children.Add(card);

            var stack = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto, Auto, Auto, Auto"), 
                Background = Avalonia.Media.Brushes.Transparent,
            };
            card.Child = stack;

            // Row 0 – Explanation
            stack.Children.Add(new TextBlock
            {
                [Grid.RowProperty] = 0,
                Text = Labels.GetLabel("ApplyTimeOffset_Explanation"),
                FontSize = RegularTextFontSize,
                Foreground = HeaderTextBlockForeground,
                FontWeight = DefaultFontWeight,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Row 1 – Numeric input
            var sourceVideo  = _vm.VideoAnalysis?.VideoFilePath;
            // Uses the same filter as the confirm handler, so the summary describes an action that
            // confirm will actually move.
            var firstAction  = _vm.TaggedVideoActions
                .Where(a => string.IsNullOrEmpty(a.VideoFilepath) || string.Equals(a.VideoFilepath, sourceVideo, StringComparison.Ordinal))
                .OrderBy(a => a.StartTime)
                .FirstOrDefault();
            double? lastFrameTime = _vm.VideoPlayer?.LastFrameTime;
            decimal initialValue = 0;
            // The pattern rejects both null and negative frame times. For example, a last frame of
            // 125.5 s and a first action at 10.25 s suggest 115.25, rounded to two places to match
            // the "0.00" format.
            if (lastFrameTime is >= 0 && firstAction != null)
                initialValue = Math.Round((decimal)(lastFrameTime.Value - firstAction.StartTime), 2);

            // The range is ±36000 seconds, and arrows step by 0.1 s.
            _offsetInput = new NumericUpDown
            {
                [Grid.RowProperty] = 1,
                Minimum = -36000,
                Maximum = 36000,
                Value = initialValue,
                Increment = 0.1m,
                FormatString = "0.00",
                MinWidth = 120,
                MaxWidth = 150,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            };
            stack.Children.Add(_offsetInput);

            // Row 2 – Live summary: first action before → after offset
            var summaryLabel = new TextBlock
            {
                [Grid.RowProperty] = 2,
                FontSize = RegularTextFontSize,
                Foreground = LabelTextBlockForeground,
                FontWeight = DefaultFontWeight,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 16)
            };
            stack.Children.Add(summaryLabel);

            // Local function that captures firstAction and summaryLabel; it runs once now and
            // again on each value change.
            void UpdateSummary()
            {
                if (firstAction == null)
                {
                    summaryLabel.Text = string.Empty;
                    return;
                }
                // An empty input (null Value) is treated as a zero offset.
                double offset = (double)(_offsetInput.Value ?? 0);
                // Formats seconds as minutes:seconds with a sign prefix. Minutes are not wrapped
                // at 60 and fractions are floored. For example, -75.8 gives totalMins 1 and
                // remainingSecs floor(15.8) = 15, so the result is "-1:15".
                string fmt(double seconds)
                {
                    bool neg = seconds < 0;
                    seconds = Math.Abs(seconds);
                    var span = TimeSpan.FromSeconds(seconds);
                    double totalMins = Math.Floor(span.TotalMinutes);
                    double remainingSecs = Math.Floor(span.TotalSeconds - totalMins * 60);
                    return (neg ? "-" : "") + $"{totalMins}:{remainingSecs:00}";
                }
                string before = fmt(firstAction.StartTime);
                string after  = fmt(firstAction.StartTime + offset);
                // The localized template receives the unshifted time as the first argument and the
                // shifted time as the second.
                summaryLabel.Text = string.Format(Labels.GetLabel("ApplyTimeOffset_Summary"), before, after);
            }

            // Subscribing and then calling once fills the label before the user changes anything.
            _offsetInput.ValueChanged += (s, e) => UpdateSummary();
            UpdateSummary();
            
            // Row 3 – Confirm
            
            Grid buttonsGrid =  new Grid
            {
                [Grid.RowProperty] = 3,
                ColumnDefinitions = new ColumnDefinitions("Auto, Auto"),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            
            stack.Children.Add(buttonsGrid);
            
            var confirmButton = new Button
            {
                [Grid.ColumnProperty] = 0,
                Margin = new Thickness(0, 0, 10, 0),
                Content = Labels.GetLabel("Toolbar_Label_Confirm"),
                Classes = { "Once-ButtonGreen" },
                MinWidth = 80,
                Height = ButtonMinHeight
            };
            confirmButton.Click += (s, e) =>
            {
                double offset = (double)(_offsetInput.Value ?? 0);
                // A zero offset closes the dialog without saving or refreshing.
                if (offset == 0)
                {
                    VideoAnalyserApplication.DialogService.CloseDialog(null);
                    return;
                }

                var videoPath = _vm?.VideoAnalysis?.VideoFilePath;
                // The filter is evaluated at click time, and actions with no video path are
                // shifted too.
                var actionsToShift = _vm?.TaggedVideoActions
                    .Where(a => string.IsNullOrEmpty(a.VideoFilepath) || string.Equals(a.VideoFilepath, videoPath, StringComparison.Ordinal));
                foreach (var action in actionsToShift ?? Enumerable.Empty<VideoActionViewModel>())
                {
                    // Start and end move by the same amount, so each action keeps its duration.
                    action.StartTime += offset;
                    action.EndTime += offset;
                }

                // Saving comes before refreshing so the refreshed view reflects the saved times.
                _vm?.SaveChanges();
                _vm?.Refresh();
                VideoAnalyserApplication.DialogService.CloseDialog(null);
            };
            buttonsGrid.Children.Add(confirmButton);
            
            var cancelButton = new Button
            {
                [Grid.ColumnProperty] = 1,
                Margin = new Thickness(10, 0, 0, 0),
                Content = Labels.GetLabel("ActionTemplate_EditAction_CancelButton"),
                Classes = { "Once-ButtonWhite" },
                Foreground = Brushes.Black,
                MinWidth = 80,
                Height = ButtonMinHeight
            };
            cancelButton.Click += (s, e) =>
            {
                // Cancel closes the dialog without touching any action.
                Once.VideoAnalyser.Infrastructure.AppEditions.VideoAnalyserApplication.DialogService.CloseDialog(null);
            };
            buttonsGrid.Children.Add(cancelButton);
        }
        #nullable disable
    }

    // Wraps a command so that it does not run while a text box has keyboard focus
    // (the user is typing).
    private sealed class SuppressWhenTypingCommand : System.Windows.Input.ICommand
    {
        /// <summary>
        /// Wrapped command, which does the real work and whose CanExecute result is combined with
        /// the focus check.
        /// </summary>
        private readonly System.Windows.Input.ICommand inner;
        /// <summary>
        /// Element used only to find its top level and that top level's focus manager.
        /// </summary>
        private readonly InputElement target;

        public SuppressWhenTypingCommand(System.Windows.Input.ICommand inner, InputElement target)
        {
            this.inner  = inner;
            this.target = target;
        }

        /// <summary>
        /// Subscriptions pass straight to the inner command, so listeners are notified only when
        /// the inner command raises the event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add    => inner.CanExecuteChanged += value;
            remove => inner.CanExecuteChanged -= value;
        }

        /// <summary>
        /// If no top level or focus manager is found, the null result is not a TextBox, so the
        /// decision falls through to the inner command.
        /// </summary>
        public bool CanExecute(object parameter) =>
            TopLevel.GetTopLevel(target)?.FocusManager?.GetFocusedElement() is not TextBox &&
            inner.CanExecute(parameter);

        /// <summary>
        /// Execute does not recheck focus; the suppression depends on callers consulting CanExecute
        /// first.
        /// </summary>
        public void Execute(object parameter) => inner.Execute(parameter);
    }

    private void LiveAnalysisView_Sidebar_OnDragStarted(object sender, VectorEventArgs e)
    {
        // The flag is set before UpdateSidebarSplitter is called, so the update sees the new drag
        // state.
        isSidebarSplitterActive = true;
        UpdateSidebarSplitter();
    }

    private void LiveAnalysisView_Sidebar_OnDragCompleted(object sender, VectorEventArgs e)
    {
        // The flag is cleared before the update call when the drag ends.
        isSidebarSplitterActive = false;
        UpdateSidebarSplitter();
    }

    private sealed class TaggingDialogSession
    {
        public bool WasPlaying;
        public bool SuppressRestore;
    }

    private void TaggingRegion_Click(object? sender, PointerPressedEventArgs e)
    {
        // Only presses on the presentation window button toggle the mode; presses on any other
        // sender are ignored.
        if (sender != PresentationWindowButton)
            return;
        VM.IsPresentationModeOn = !VM.IsPresentationModeOn;
    }

    #nullable enable
    private Control? ConstructActionTemplateListControl(ActionTemplateViewModel item, INameScope nameScope)
    {
        // Null or hidden templates produce no control.
        if (item == null || !item.IsVisible)
            return null;

        // Declared first so the dialog callback below can capture the variable; it is assigned
        // before any click can invoke that callback.
        ActionTemplateMiniPanelControl? miniPanel = null;
        miniPanel = new ActionTemplateMiniPanelControl(
            item,
            (avm) =>
            {
                // The quick-add path marks the template as selected before adding the action.
                avm.IsSelected = true;
                VM.AddAction(avm,false);
            },
            avm => OnActionWithDialogClicked(avm, miniPanel),
            VM.VideoActionToggleIsGoodCommand,
            VM.VideoActionToggleIsBadCommand,
            VM.VideoActionToggleIsFavoriteCommand,
            CreateEditTemplateCallback(VM, () =>
            {
                // After a template edit, hotkeys are refreshed and the list rebuild is posted to
                // the UI thread, so it runs after the current callback returns; focus then returns
                // to the view.
                RefreshHotKeys();
                Dispatcher.UIThread.Post(ConstructActionTemplateListControl);
                this.Focus();
            }),
            true
        )
        {
            CornerRadius = new CornerRadius(0),
            BorderThickness = new Thickness(0),
            Height = 38,
            Margin = new Thickness(0,0,6,0),
            BorderBrush = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-Grey")
        };

        return miniPanel;
    }

    #nullable disable
}

/*
 * Builds a dialog that shows the length of the analysis video and asks whether to draw in the
 * telestrator or keep analysing and tagging, with a don't-ask-again checkbox under the messages.
 * The overridden PopulateDialogContent lays the content out in a card, and SetDialogDimensions
 * caps the width. Each button completes the shared TaskCompletionSource with its own bool, so a
 * caller awaiting ShowResultAsync gets true for the telestrator choice and false for the other.
 * The checkbox writes the DontShowSwitchToTelestratorDialog application setting as soon as its
 * state changes, whichever button is pressed later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Localization;
using System;
using System.Threading.Tasks;
using Once.VideoAnalyser.UI.Dialogs;
using UIControls = Once.VideoAnalyser.UI.Controls;
using Avalonia.Threading;

namespace Once.VideoAnalyser.UI.Views.NewAnalysis
{
    public class CovertToTelestratorDialog : DialogBase
    {
        /// <summary>
        /// Length in seconds, shown in the first message through TimeSpan with the mm:ss format.
        /// For example, 125 gives "02:05". The hours part is not shown, so 3725 also gives "02:05".
        /// </summary>
        private readonly double duration;

        // Text colours of this dialog's dark card.
        private static IBrush HeaderTextBlackBrush => HeaderTextBlockForeground;
        private static IBrush LabelTextBlackBrush => LabelTextBlockForeground;

        /// <summary>
        /// Callers await this for the user's choice, and it stays pending until a button is
        /// clicked.
        /// </summary>
        public Task<bool> ShowResultAsync() => tcs.Task;
        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

        public CovertToTelestratorDialog(double duration) : base(string.Empty)
        {
            this.duration = duration;
        }

        /// <summary>
        /// Lays out the two choice buttons in equal star columns. The left button is right-aligned
        /// and the right button is left-aligned, so the pair meets at the centre of the card.
        /// </summary>
        private Grid ConstructButtonRow(int row)
        {
            Grid buttonsGrid = new Grid()
            {
                [Grid.RowProperty] = row,
                Background = Brushes.Transparent,
                ColumnDefinitions = new ColumnDefinitions("*, *")
            };
            // The green button in column 0 resolves the dialog with true.
            buttonsGrid.Children.Add(AddButton(Labels.GetLabel("ConvertAnalysisToTelestrator_DrawInTelestrator"), true, 0, HorizontalAlignment.Right));
            // The white button with black text in column 1 resolves it with false.
            buttonsGrid.Children.Add(AddButton(Labels.GetLabel("ConvertAnalysisToTelestrator_AnalyseAndTag"), false, 1, HorizontalAlignment.Left, Brushes.Black));
            return buttonsGrid;
        }

        /// <summary>
        /// Creates one styled button. The result flag picks both its style class (true gives the
        /// green class, false the white one) and the value its click hands to the dialog's task.
        /// The foreground is overridden only when one is passed.
        /// </summary>
        private Button AddButton(string caption, bool result, int colIndex, HorizontalAlignment alignment, IBrush? foreground = null)
        {
            var button = new Button()
            {
                Content = caption,
                FontSize = 14,
                Height = ButtonMinHeight,
                FontWeight = FontWeight.SemiBold,
                [Grid.ColumnProperty] = colIndex,
                MinWidth = ButtonMinWidth,
                Margin = new Thickness(5, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = alignment
            };
            if (foreground != null)
            {
                button.Foreground = foreground;
            }
            if (result == true)
            {
                button.Classes.Add("Once-ButtonGreen");
            }
            else
            {
                button.Classes.Add("Once-ButtonWhite");
            }
            // Clicks after the first have no effect, because TrySetResult leaves an already
            // completed task unchanged.
            button.Click += (_, __) => tcs.TrySetResult(result);
            return button;
        }

        protected override void PopulateDialogContent(Grid contentGrid)
        {
            // Without a grid there is nothing to fill, so the dialog stays empty.
            if (contentGrid == null)
            {
                return;
            }

            // Row 0: Main Card (expands to fit the top message and bottom controls)
            contentGrid.RowDefinitions = new RowDefinitions("Auto");
            Border mainCard = CreateCard();
            mainCard.SetValue(Grid.RowProperty, 0);
            contentGrid.Children.Add(mainCard);

            // Four auto-sized rows inside the card: two messages, the checkbox line and the
            // buttons.
            Grid dockPanel = new Grid
            {
                Background = Brushes.Transparent,
                RowDefinitions = new RowDefinitions("Auto, Auto, Auto, Auto"),
                Margin = new Thickness(20)
            };
            mainCard.Child = dockPanel;

            // Row 0: First Message (Top)
            dockPanel.Children.Add(new TextBlock
            {
                [Grid.RowProperty] = 0,
                Text = $"{Labels.GetLabel("ConvertAnalysisToTelestrator_FirstRow")} {System.TimeSpan.FromSeconds(duration).ToString(@"mm\:ss")} {Labels.GetLabel("ConvertAnalysisToTelestrator_FirstRow_Suffix")}",
                FontSize = TitleFontSize,
                Foreground = HeaderTextBlackBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });

            // Row 1: Second Message (Middle)
            dockPanel.Children.Add(new TextBlock
            {
                [Grid.RowProperty] = 1,
                Text = Labels.GetLabel("ConvertAnalysisToTelestrator_SecondRow"),
                FontSize = TitleFontSize,
                Foreground = HeaderTextBlackBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });

            // Row 2: Don't ask again (Bottom)
            Grid checkBoxGrid = new Grid()
            {
                [Grid.RowProperty] = 2,
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 20, 0, 20),
                ColumnDefinitions = new ColumnDefinitions("Auto, Auto"),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The checkbox starts unchecked every time the content is built.
            var dontAskAgainCheckbox = new UIControls.CheckboxControl
            {
                FontSize = TitleFontSize,
                Height = 16,
                Width = 16,
                Foreground = LabelTextBlackBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                [Grid.ColumnProperty] = 0,
                IsChecked = false
            };
            checkBoxGrid.Children.Add(dontAskAgainCheckbox);
            checkBoxGrid.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Text = Labels.GetLabel("ConvertAnalysisToTelestrator_DontAskAgainCheckboxLabel"),
                FontSize = RegularTextFontSize,
                Foreground = LabelTextBlackBrush,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            });
            // Avalonia's GetObservable emits the current value on subscription, so this runs once
            // with false while the content is built, and again on every toggle. A write happens
            // only when the stored value differs. Checking stores True unless True is already
            // stored. Unchecking stores False only when True is stored, so a missing setting stays
            // missing.
            dontAskAgainCheckbox.GetObservable(UIControls.CheckboxControl.IsCheckedProperty).Subscribe(isChecked =>
            {
                var dontShowSwitchToTelestratorDialog = AppSettings.Get("DontShowSwitchToTelestratorDialog");
                if (isChecked == true)
                {
                    if (dontShowSwitchToTelestratorDialog == null || dontShowSwitchToTelestratorDialog != bool.TrueString)
                    {
                        AppSettings.Set("DontShowSwitchToTelestratorDialog", bool.TrueString);
                    }
                }
                else
                {
                    if (dontShowSwitchToTelestratorDialog != null && dontShowSwitchToTelestratorDialog == bool.TrueString)
                    {
                        AppSettings.Set("DontShowSwitchToTelestratorDialog", bool.FalseString);
                    }
                }
            });
            dockPanel.Children.Add(checkBoxGrid);

            // Row 3: Buttons (Bottom)
            dockPanel.Children.Add(ConstructButtonRow(3));
        }

        /// <summary>
        /// Caps the width at 600 so the wrapped messages stay within a narrow card.
        /// </summary>
        protected override void SetDialogDimensions()
        {
            MaxWidth = 600;
        }
    }
}

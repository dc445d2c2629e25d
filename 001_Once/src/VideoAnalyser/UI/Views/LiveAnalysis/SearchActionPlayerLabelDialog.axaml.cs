/*
 * A dialog that hosts the search box with OK and Cancel buttons. The constructor stores the
 * analysis view model and the two callbacks. The populate overrides build the header's close
 * button and a card holding the search bar and the buttons. OnCreated focuses the search box only
 * once PopulateDialogContent has created it. OK hands the typed text to the box's AcceptChanges,
 * while Cancel, the header close button and Escape in the box all call onClose.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Shapes;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs;
using Once.VideoAnalyser.UI.ViewModels;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis
{
    public class SearchActionPlayerLabelDialog : DialogBase
    {
        /// <summary>
        /// Created in PopulateDialogContent. Until then it is null, which OnCreated checks before
        /// focusing.
        /// </summary>
        private SearchActionPlayerLabelBox searchBox;
        /// <summary>
        /// Set once focusing has run, so later OnCreated calls do not queue another focus.
        /// </summary>
        private bool isFocused;

        private readonly LiveAnalysisViewModel liveAnalysesViewModel;
        private readonly Action<object> onAccept;
        private readonly Action onClose;

        public SearchActionPlayerLabelDialog(LiveAnalysisViewModel liveAnalysesViewModel, string title, Action<object> onAccept, Action onClose) : base(title)
        {
            this.liveAnalysesViewModel = liveAnalysesViewModel;
            this.onAccept = onAccept;
            this.onClose = onClose;
        }

        protected override void PopulateHeaderContent(Grid headerContentGrid)
        {
            base.PopulateHeaderContent(headerContentGrid);

            // The header close button behaves the same as Cancel: it only calls onClose.
            AddCloseButtonToHeaderContent(() => { onClose(); });
        }

        protected override void OnCreated()
        {
            if (!isFocused && searchBox != null)
            {
                // Focusing is posted to the UI thread and waits 100 ms instead of running inline.
                // isFocused is set only after the focus call.
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await Task.Delay(100);
                    searchBox.SearchTextBox.Focus();
                    isFocused = true;
                });
            }
        }

        protected override void PopulateDialogContent(Grid contentGrid)
        {
            if (contentGrid is null)
                return;

            // The content grid holds one card, in row 0.
            contentGrid.RowDefinitions = new RowDefinitions("Auto, Auto");

            var bottomCard = CreateCard();
            bottomCard.SetValue(Grid.RowProperty, 0);
            contentGrid.Children.Add(bottomCard);

            // Inside the card, the search bar sits in row 0 and the button row in row 1.
            Grid bottomCardContent = new Grid()
            {
                RowDefinitions = new RowDefinitions("Auto, Auto")
            };
            bottomCard.Child = bottomCardContent;

            Grid searchBar = new Grid
            {
                [Grid.RowProperty] = 0,
                Margin = new Thickness(0, 0, 0, 20),
                ColumnDefinitions = new ColumnDefinitions("48, 1, *")
            };
            bottomCardContent.Children.Add(searchBar);

            // Magnifier Glass Icon
            Border magnifierBorder = new Border
            {
                CornerRadius = new CornerRadius(5, 0, 0, 5),
                Background = DialogBase.InputFieldBackgroud,
                Child = new ImageControl
                {
                    Source = "MagnifierToolIcon|OnceColor-GreyLight",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Width = 16,
                },
                [Grid.ColumnProperty] = 0
            };
            searchBar.Children.Add(magnifierBorder);

            // The box receives the dialog's own callbacks, so a selection made inside it reaches
            // the dialog's caller directly. The input background is also used behind the
            // suggestion list.
            searchBox = new SearchActionPlayerLabelBox(liveAnalysesViewModel, Labels.GetLabel("TagActionDialog_MergedSearchActionsPlayersLabels"), DialogBase.InputFieldBackgroud, onAccept, onClose);
            var borderTextBox = new Border
            {
                [Grid.ColumnProperty] = 2,
                CornerRadius = new CornerRadius(0, 5, 5, 0),
                Background = DialogBase.InputFieldBackgroud,
                Child = searchBox
            };
            searchBar.Children.Add(borderTextBox);

            // Accept/Close buttons
            Grid dialogButtons = new Grid()
            {
                [Grid.RowProperty] = 1,
                ColumnDefinitions = new ColumnDefinitions("Auto, Auto"),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            bottomCardContent.Children.Add(dialogButtons);

            Button okButton = new Button
            {
                [Grid.ColumnProperty] = 0,
                Margin = new Thickness(0, 0, 10, 0),
                Content = Labels.GetLabel("TagActionDialog_Button_StartRecording"),
                Classes = { "Once-ButtonGreen" },
                MinWidth = ButtonMinWidth,
                Height = ButtonMinHeight
            };
            // OK does not use a highlighted suggestion. AcceptChanges finds or creates an action
            // named by the typed text, or calls onAccept(null) when the text is empty.
            okButton.Click += ((_, _) =>
            {
                searchBox.AcceptChanges();
            });
            dialogButtons.Children.Add(okButton);

            Button cancelButton = new Button
            {
                [Grid.ColumnProperty] = 1,
                Margin = new Thickness(10, 0, 0, 0),
                Content = Labels.GetLabel("TagActionDialog_Button_Cancel"),
                Classes = { "Once-ButtonWhite" },
                Foreground = Brushes.Black,
                MinWidth = ButtonMinWidth,
                Height = ButtonMinHeight
            };

            // Cancel only calls onClose. Closing the dialog is left to that callback.
            cancelButton.Click += ((_, _) =>
            {
                onClose();
            });

            dialogButtons.Children.Add(cancelButton);
        }

        protected override void SetDialogDimensions()
        {
            // Only a minimum width is set. Height follows the content.
            MinWidth = 500;
        }
    }
}

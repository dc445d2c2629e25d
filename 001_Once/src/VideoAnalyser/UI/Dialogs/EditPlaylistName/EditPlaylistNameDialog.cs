/*
 * Rename dialog for a playlist. A card holds a caption, an icon-prefixed text box bound to the
 * view model's PlaylistName, and OK and Cancel buttons. The text box binding defaults to two-way,
 * so typing updates the view model. OK and Enter execute CloseDialogCommand with the view model as
 * parameter. Cancel, Escape and the header close button execute it without one, so the parameter
 * is the only thing separating confirm from cancel. The header override also queues focus onto the
 * text box, which only happens if the content has already been built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using System;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Dialogs.EditPlaylistName
{
    public class EditPlaylistNameDialog : DialogBase
    {
        private TextBox textBox;
        /// <summary>
        /// Set once the queued focus call has run.
        /// </summary>
        private bool isFocused;
        private EditPlaylistNameDialogViewModel vm;

        public EditPlaylistNameDialog(EditPlaylistNameDialogViewModel vm)
            : base(Labels.GetLabel("ActionPlaylist_Rename"))
        {
            this.vm = vm;
        }

        protected override void PopulateDialogContent(Grid contentGrid)
        {
            // A null grid leaves the dialog empty rather than throwing.
            if( contentGrid == null )
            {
                return;
            }

            // Row 0 holds the card, and the star row takes any remaining height.
            contentGrid.RowDefinitions = new RowDefinitions("Auto,*");

            Border cardBorder = CreateCard();
            cardBorder.SetValue(Grid.RowProperty, 0);
            contentGrid.Children.Add(cardBorder);

            // The card's rows are: caption, input row, buttons.
            var cardGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto")
            };
            cardBorder.Child = cardGrid;

            // The 48-wide column holds the icon, a 1-wide gap follows, and the text box takes the
            // rest.
            var innerGrid = new Grid
            {
                [Grid.RowProperty] = 1,
                ColumnDefinitions = new ColumnDefinitions("48,1,*"),
                Margin = new Thickness(0, 0, 0, 20)
            };
            cardGrid.Children.Add(innerGrid);

            var captionTextBlock = new TextBlock
            {
                [Grid.RowProperty] = 0,
                FontSize = RegularTextFontSize,
                Foreground = LabelTextBlockForeground,
                FontWeight = DefaultFontWeight,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 20),
                Text = Labels.GetLabel("ActionPlaylist_RenameDialog_Watermark")
            };
            cardGrid.Children.Add(captionTextBlock);



            var textIconBorder = new Border
            {
                [Grid.ColumnProperty] = 0,
                CornerRadius = new CornerRadius(5, 0, 0, 5),
                Background = InputFieldBackgroud,
                Child = new ImageControl
                {
                    Source = "TextIcon|OnceColor-GreyLight",
                    HorizontalAlignment=HorizontalAlignment.Right,
                    Width=16
                }
            };
            innerGrid.Children.Add(textIconBorder);


            // The indexer with ! binds Text to PlaylistName on the view model. Setting Source
            // explicitly means no DataContext is needed.
            textBox = new TextBox
            {
                [Grid.ColumnProperty] = 2,
                [!TextBox.TextProperty] = new Binding
                {
                    Path = nameof(EditPlaylistNameDialogViewModel.PlaylistName),
                    Source = vm
                },
                Classes = { "Once-TextboxDark" },
                Background = InputFieldBackgroud,
                Padding = new Thickness(15, 0, 0, 0),
                Focusable = true
            };
            innerGrid.Children.Add(textBox);



            var buttonsGrid = new Grid
            {
                [Grid.RowProperty] = 2,
                ColumnDefinitions = new ColumnDefinitions("Auto, Auto"),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            cardGrid.Children.Add(buttonsGrid);

            // OK passes the view model as parameter, marking this close as a confirmation.
            buttonsGrid.Children.Add(new Button
            {
                [Grid.ColumnProperty] = 0,
                Margin = new Thickness(0, 0, 10, 0),
                Content = Labels.GetLabel($"RenameActionDialog_Button_Ok"),
                Classes = { "Once-ButtonGreen" },
                MinWidth = ButtonMinWidth,
                Height = ButtonMinHeight,
                Command = vm.CloseDialogCommand,
                CommandParameter = vm
            });
            
            // Cancel sends no parameter, unlike OK.
            buttonsGrid.Children.Add(new Button
            {
                [Grid.ColumnProperty] = 1,
                Margin = new Thickness(10, 0, 0, 0),
                Content = Labels.GetLabel($"RenameActionDialog_Button_Cancel"),
                Classes = { "Once-ButtonWhite" },
                Foreground = Brushes.Black,
                MinWidth = ButtonMinWidth,
                Height = ButtonMinHeight,
                Command = vm.CloseDialogCommand
            });

            // Key bindings on the content grid fire only while focus is inside it, which is why
            // the text box is focused below.
            contentGrid.KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Avalonia.Input.Key.Enter), Command = vm.CloseDialogCommand, CommandParameter = vm });
            contentGrid.KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Avalonia.Input.Key.Escape), Command = vm.CloseDialogCommand });
        }

        protected override void PopulateHeaderContent(Grid headerContentGrid)
        {
            base.PopulateHeaderContent(headerContentGrid);

            // Without a view model, no close button is added to the header.
            if (vm != null)
            {
                AddCloseButtonToHeaderContent(() =>
                {
                    vm.CloseDialogCommand.Execute(null);
                }, 1);
            }

            // The check reads the control's IsFocused property, not the isFocused field. If the
            // header is populated before the content, textBox is still null and no focus is
            // requested.
            if( !IsFocused&&textBox!=null )
            {
                // Focusing is posted to the UI thread and waits 10 ms, so it runs after the header
                // population returns.
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await Task.Delay(10);
                    if (textBox!=null)
                    {
                        textBox!.Focus();
                        isFocused = true;
                    }
                });
            }
        }

        protected override void SetDialogDimensions()
        {
            // Only a minimum width is set, so the dialog can grow with its content.
            MinWidth = 500;
        }
    }
}

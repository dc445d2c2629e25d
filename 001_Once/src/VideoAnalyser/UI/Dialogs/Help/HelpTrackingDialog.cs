/*
 * Builds a help panel for tracking in code, with the same dimmed layout as HelpDialog: a title row
 * with a close button, a fixed help image and a footer close button. The image shows a hand cursor
 * and, when pressed, hands the tutorial address to ResourceManager.UrlOpener. Both buttons bind
 * CloseDialogCommand from the DataContext. Assigning a HelpTrackingDialogViewModel adds an Escape
 * key binding to that command. The image path does not depend on the language.
 */
using System;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;

using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Dialogs.Help
{
    public class HelpTrackingDialog : UserControl
    {
        /// <summary>
        /// Address handed to the URL opener when the help image is pressed.
        /// </summary>
        private const string TutorialUrl = "https://www.youtube.com/watch?v=cPVgmo7T3yM&t=636s";
        /// <summary>
        /// Fixed image path; unlike HelpDialog, no LanguageCode binding swaps it.
        /// </summary>
        private const string HelpImageSource = "avares://AlraLia/Resources/Views/Icons/DrawView/help-icons/help-tracking-img-en-GB.jpg";

        private ImageControl _helpImage;

        public HelpTrackingDialog()
        {
            // Focusable so the control can take keyboard focus, which the Escape key binding
            // relies on.
            Focusable = true;
            BuildUi();
            DataContextChanged += HelpDialog_DataContextChanged;
        }

        private void BuildUi()
        {
            // Assigns a fresh ResourceDictionary, replacing rather than adding to any existing
            // one, with the common resources merged in.
            Resources = new ResourceDictionary
            {
                MergedDictionaries =
                {
                    new ResourceInclude(new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml"))
                    {
                        Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml")
                    }
                }
            };
            Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
            {
                Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml")
            });
            Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
            {
                Source = new Uri("avares://AlraLia/Resources/Views/DrawViewStyles.axaml")
            });

            // The partial-alpha ARGB backdrop dims whatever lies behind the dialog.
            var root = new Grid
            {
                Name = "helpTrackingRootGrid",
                Background = new SolidColorBrush(Color.Parse("#AA000000")),
                Margin = new Thickness(0)
            };
            Content = root;

            var mainGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("*,0")
            };
            root.Children.Add(mainGrid);

            var border = new Border
            {
                CornerRadius = new CornerRadius(10, 0, 0, 10),
                [Border.BackgroundProperty] = Avalonia.Application.Current?.FindResource("OnceColor-Grey") as IBrush
            };
            Grid.SetColumn(border, 0);
            mainGrid.Children.Add(border);

            var content = new Grid
            {
                RowDefinitions = new RowDefinitions("100,*,50")
            };
            border.Child = content;

            var titleGrid = new Grid();
            Grid.SetRow(titleGrid, 0);
            titleGrid.Children.Add(new TextBlock
            {
                Margin = new Thickness(40, 40, 0, 0),
                Text = Labels.GetLabel("HelpDialog_Title"),
                FontSize = 20,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White
            });
            content.Children.Add(titleGrid);

            // Shares row 0 with the title; the larger top and right margins inset the close button
            // from the panel's corner.
            var closeGrid = new Grid
            {
                Margin = new Thickness(10, 30, 30, 10)
            };
            Grid.SetRow(closeGrid, 0);
            var closeButton = new Button
            {
                Classes = { "Once-CloseButton" },
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // Resolves against the DataContext; without a matching view model the button has no
            // command.
            closeButton.Bind(Button.CommandProperty, new Binding(nameof(HelpTrackingDialogViewModel.CloseDialogCommand)));
            closeGrid.Children.Add(closeButton);
            content.Children.Add(closeGrid);

            var imageGrid = new Grid();
            Grid.SetRow(imageGrid, 1);
            _helpImage = new ImageControl
            {
                Name = "HelpImage",
                Source = HelpImageSource,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };
            // A press anywhere on the image opens the tutorial.
            _helpImage.PointerPressed += LinkToYTTutorial_PointerPressed;
            imageGrid.Children.Add(_helpImage);
            content.Children.Add(imageGrid);

            var footerGrid = new Grid();
            Grid.SetRow(footerGrid, 2);
            var footerCloseButton = new Button
            {
                Classes = { "Once-ButtonGreen" },
                Content = Labels.GetLabel("HelpDialog_Button_Close"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(20, 8),
                BorderBrush = Brushes.Transparent,
                MinWidth = 140,
                Height = 30
            };
            footerCloseButton.Bind(Button.CommandProperty, new Binding(nameof(HelpTrackingDialogViewModel.CloseDialogCommand)));
            footerGrid.Children.Add(footerCloseButton);
            content.Children.Add(footerGrid);
        }

        private void LinkToYTTutorial_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Marks the press handled so it does not bubble on to parent controls.
            e.Handled = true;
            ResourceManager.UrlOpener(TutorialUrl);
        }

        private void HelpDialog_DataContextChanged(object? sender, EventArgs e)
        {
            // Only a HelpTrackingDialogViewModel adds the Escape binding, which runs the same
            // close command as the two buttons.
            if (DataContext is HelpTrackingDialogViewModel trackingHelpVM)
            {
                KeyBindings.Add(new Avalonia.Input.KeyBinding
                {
                    Command = trackingHelpVM.CloseDialogCommand,
                    Gesture = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.Escape)
                });
            }
        }
    }
}

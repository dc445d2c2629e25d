/*
 * Builds a help panel entirely in code: a dimmed backdrop, a title, a close button, a help picture
 * and a footer close button. The picture follows the view model's LanguageCode through a converter
 * that picks a per-language image resource and falls back to the en-GB one. Both buttons bind to
 * CloseDialogCommand on the DataContext. Once a HelpDialogViewModel is assigned, the Escape key is
 * bound to that same command. The constructor builds the whole tree first and then listens for
 * DataContext changes.
 */
using System;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;

using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Dialogs.Help
{
    public class HelpDialog : UserControl
    {

        /// <summary>
        /// Kept as a field so the image built in BuildUI stays reachable; its source is driven by
        /// the LanguageCode binding.
        /// </summary>
        private ImageControl HelpImage;

        public HelpDialog()
        {
            BuildUI();
            // The Escape binding needs the view model's command, so it can only be added once a
            // DataContext arrives, not here.
            DataContextChanged += HelpDialog_DataContextChanged;
        }

        private void BuildUI()
        {
            Focusable = true;

            // Base URI for the includes below; each Source is an absolute avares address into the
            // same assembly's resources.
            var uri = new Uri("avares://AlraLia/");
            Resources.MergedDictionaries.Add(new ResourceInclude(uri)
            { Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml") }
            );
            Styles.Add(new StyleInclude(uri)
            { Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml") }
            );
            Styles.Add(new StyleInclude(uri)
            { Source = new Uri("avares://AlraLia/Resources/Views/AnalysisViewStyles.axaml") }
            );

            // The ARGB colour has partial alpha, so whatever lies behind the dialog shows through
            // dimmed.
            var rootGrid = new Grid() { Background = new SolidColorBrush(Color.Parse("#AA000000"), 1.0) };
            var mainContentGrid = new Grid() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            mainContentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
            // The second column is zero width, so column 0 takes the full width.
            mainContentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(0.0)));

            // If there is no current Application or the resource is not an IBrush, Background ends
            // up null and the border draws no fill. Only the left-hand corners are rounded.
            var dialogundecoratedSubContentGrid = new Border() { Background = Avalonia.Application.Current?.FindResource("OnceColor-Grey") as IBrush, CornerRadius = new CornerRadius(10, 0, 0, 10) };
            Grid.SetColumn(dialogundecoratedSubContentGrid, 0);
            var dialogSubContentGrid = new Grid();
            // The header row is 100 px, the image area takes the remaining height, and the footer
            // row is 50 px.
            dialogSubContentGrid.RowDefinitions.Add(new RowDefinition(new GridLength(100)));
            dialogSubContentGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1.0, GridUnitType.Star)));
            dialogSubContentGrid.RowDefinitions.Add(new RowDefinition(new GridLength(50)));

            var headerGrid = new Grid();
            Grid.SetRow(headerGrid, 0);
            headerGrid.Children.Add(new TextBlock()
            {
                Margin = new Thickness(40, 40, 0, 0),
                Text = Labels.GetLabel("HelpDialog_Title"),
                FontSize = 20,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White
            });
            dialogSubContentGrid.Children.Add(headerGrid);

            var middleRightSubContentGrid = new Grid() { Margin = new Thickness(10) };
            // Shares row 0 with the header, so its top-right alignment puts the close button over
            // the title row instead of pushing the title aside.
            Grid.SetRow(middleRightSubContentGrid, 0);
            var closeButton = new Button()
            {
                Classes = { "Once-CloseButton" },
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // Resolved against the DataContext; until an object with CloseDialogCommand is set,
            // the button has no command.
            closeButton.Bind(Button.CommandProperty, new Binding(nameof(HelpDialogViewModel.CloseDialogCommand)));
            middleRightSubContentGrid.Children.Add(closeButton);
            dialogSubContentGrid.Children.Add(middleRightSubContentGrid);

            var middleSubContentGrid = new Grid();
            Grid.SetRow(middleSubContentGrid, 1);
            HelpImage = new ImageControl() { Name = "HelpImage" };
            // Initial image before the binding below takes over; if the en-GB resource is absent,
            // the cast yields null and the source becomes an empty string.
            HelpImage.Source = (string)this.FindResource("help-img-en-GB") ?? string.Empty;
            // Example: LanguageCode "fr-FR" looks up "help-img-fr-FR"; if that is missing or empty
            // it falls back to "help-img-en-GB", and if that is also missing the source becomes an
            // empty string rather than null.
            HelpImage.Bind(Nornevia.Controls.ImageControl.SourceProperty,
                new Binding(nameof(HelpDialogViewModel.LanguageCode))
                {
                    Converter = new FuncValueConverter<string, string>(lang =>
                    {
                        var img = this.FindResource($"help-img-{lang}") as string;
                        if (string.IsNullOrEmpty(img))
                            img = this.FindResource("help-img-en-GB") as string;
                        if (string.IsNullOrEmpty(img)) img = string.Empty;
                        return img;
                    })
                }
            );
            middleSubContentGrid.Children.Add(HelpImage);
            dialogSubContentGrid.Children.Add(middleSubContentGrid);

            var leftFooterGrid = new Grid();
            Grid.SetRow(leftFooterGrid, 2);
            var footerCloseButton = new Button
            {
                Content = Labels.GetLabel("HelpDialog_Button_Close"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(20, 8),
                BorderBrush = Brushes.Transparent,
                Classes = { "Once-ButtonGreen" },
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 140,
                Height = 30
            };
            footerCloseButton.Bind(Button.CommandProperty, new Binding(nameof(HelpDialogViewModel.CloseDialogCommand)));
            leftFooterGrid.Children.Add(footerCloseButton);
            dialogSubContentGrid.Children.Add(leftFooterGrid);
            // Assembly order: the row grid goes into the bordered panel, that into the column
            // grid, and that into the dimmed root, which becomes the Content.
            dialogundecoratedSubContentGrid.Child = dialogSubContentGrid;
            mainContentGrid.Children.Add(dialogundecoratedSubContentGrid);
            rootGrid.Children.Add(mainContentGrid);
            Content = rootGrid;
        }

        private void HelpDialog_DataContextChanged(object? sender, EventArgs e)
        {
            // Only a HelpDialogViewModel supplies the command; any other DataContext value adds no
            // key binding.
            if (DataContext is HelpDialogViewModel vm)
            {
                var escapeKeyBinding = new Avalonia.Input.KeyBinding
                {
                    Command = vm.CloseDialogCommand,
                    Gesture = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.Escape)
                };
                KeyBindings.Add(escapeKeyBinding);
            }
        }
    }
}

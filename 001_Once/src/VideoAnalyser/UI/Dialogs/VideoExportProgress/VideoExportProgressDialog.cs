/*
 * Builds a fixed-width export progress window entirely in code, with every changing value bound to
 * the VideoExportProgressDialogViewModel passed to the constructor. The constructor stores the
 * view model and resolves three shared brushes. ConstructWindow then sets the window options and
 * stacks four sections in one grid: queue and video-count cards, a progress card, a results list
 * fed by the view model's ExportedVideos, and Cancel/OK buttons. The generated-link row and each
 * clickable result row reuse CloudLinkButtons, which wraps copy, WhatsApp and email actions around
 * a link read at click time. Both buttons close through ClearLinksAndClose, which resets the list
 * and progress before asking the dialog service to close the window.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Threading;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Dialogs.VideoExportProgress
{
    /// <summary>
    /// Window whose whole visual tree is built by the private builder methods below rather than
    /// loaded from markup, so every layout change happens in this class.
    /// </summary>
    public class VideoExportProgressDialog : Window
    {
        //ViewModel
        private readonly VideoExportProgressDialogViewModel vm;

        //Reusable controls
        private TextBlock? progressTextBlock;

        //Brushes
        private readonly SolidColorBrush cardBorderBrush;
        /// <summary>
        /// Grey used for card titles and icons. Like the other brushes, it is resolved once in the
        /// constructor before any control is built, and the same instance is shared by all cards.
        /// </summary>
        private readonly SolidColorBrush textGrey;
        /// <summary>
        /// Orange used only by the chroma keying notice that the results template adds under an
        /// item.
        /// </summary>
        private readonly SolidColorBrush warningOrange;

        /// <summary>
        /// The view model passed here becomes both the DataContext and the explicit Source of every
        /// binding the builders create.
        /// </summary>
        public VideoExportProgressDialog(VideoExportProgressDialogViewModel vm)
        {
            DataContext = vm;

            // A null argument fails this type check, which leaves the vm field unassigned.
            if (DataContext is VideoExportProgressDialogViewModel)
            {
                this.vm = DataContext as VideoExportProgressDialogViewModel;
            }

            //Brushes
            cardBorderBrush = (SolidColorBrush)Application.Current.FindResource("OnceColor-GreyMedium");
            // The casts assume the application resources hold SolidColorBrush instances under
            // these keys.
            textGrey = (SolidColorBrush)Application.Current.FindResource("OnceColor-GreyLight");
            warningOrange = (SolidColorBrush)Application.Current.FindResource("OnceColor-Orange");

            // Must run after the brushes are assigned, because the builder methods read
            // cardBorderBrush, textGrey and warningOrange directly while creating controls.
            ConstructWindow();
        }

        private void ConstructWindow()
        {
            this.Title = Labels.GetLabel("VideoExportProgressDialog_Title");
            // The width is fixed while SizeToContent.Height lets the height follow the stacked
            // sections, so showing or hiding rows changes only the window's height.
            this.Width = 538;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.SystemDecorations = WindowDecorations.Full;
            this.SizeToContent = SizeToContent.Height;
            this.Background = Brushes.Transparent;
            // Together with the fixed width, this keeps the cards at the layout the margins below
            // were sized for.
            this.CanResize = false;
            this.WindowState = WindowState.Normal;

            this.ExtendClientAreaToDecorationsHint = false;

            // The content tree is built before SetupStyles runs. The brushes used so far were
            // looked up directly, so they do not depend on the resources that SetupStyles installs
            // later.
            this.Content = ContentBorder();

            // Replaces the window's Resources with a new dictionary and appends a style include,
            // so it must not be called a second time.
            SetupStyles();
        }

        private Border ContentBorder()
        {
            Border contentBorder = new Border()
            {
                [Grid.RowProperty] = 1,
                CornerRadius = new CornerRadius(0, 0, 7, 7),
                Background = (SolidColorBrush)Application.Current.FindResource("OnceColor-ButtonBackgroundDark"),
            };

            // Five Auto rows hold the sections by their Grid.Row values: 0 status cards, 1
            // progress, 3 results, 4 buttons. Row 2 has no child, so it takes no height.
            Grid contents = new Grid()
            {
                Margin = new Thickness(12, 13, 18, 21),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto, Auto")
            };

            contentBorder.Child = contents;

            // The order in which the sections are added does not place them; each builder sets its
            // own Grid.RowProperty.
            contents.Children.Add(ProgressStatusGrid());
            contents.Children.Add(ProgressContent());
            contents.Children.Add(ExportResults());
            contents.Children.Add(Buttons());

            return contentBorder;
        }

        /// <summary>
        /// Shared close path for both buttons and CloseWindow_Click. It leaves the view model with
        /// an empty result list and zero progress before the dialog service closes the window.
        /// </summary>
        private void ClearLinksAndClose()
        {
            // The results ItemsControl uses this collection as its ItemsSource, so clearing it
            // also removes the rendered rows.
            vm.ExportedVideos.Clear();
            // The progress bar binds to this value, so it returns to empty.
            vm.Progress = 0;
            VideoAnalyserApplication.DialogService.CloseVideoExportProgressWindow();
        }

        private Grid Buttons()
        {
            // The star column absorbs the free width, which pushes both Auto button columns to the
            // right edge.
            Grid buttonsGrid = new Grid()
            {
                [Grid.RowProperty] = 4,
                Margin = new Thickness(0, 16, 0, 0),
                ColumnDefinitions = new ColumnDefinitions("*, Auto,Auto")
            };

            // Cancel binds to the negation of ExportFinished and OK binds to ExportFinished
            // itself, so exactly one of the two buttons is enabled at any moment.
            Button cancelButton = new Button()
            {
                [Grid.ColumnProperty] = 1,
                Content = Labels.GetLabel("ExportOptionsDialog_Button_Cancel"),
                Height = 32,
                MinWidth = 80,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(20, 8),
                Foreground = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                [!Button.IsEnabledProperty] = new Binding("!ExportFinished") { Source = vm, Mode = BindingMode.TwoWay }
            };

            cancelButton.Classes.Add("Once-ButtonWhite");

            // Cancel asks the view model to stop all exports before clearing and closing. OK only
            // clears and closes.
            cancelButton.Click += (s, e) =>
            {
                vm.CancelAllExports();
                ClearLinksAndClose();
            };

            buttonsGrid.Children.Add(cancelButton);

            // IsEnabled = false is only the starting value; the ExportFinished binding set in the
            // same initializer takes over from it.
            Button submitButton = new Button()
            {
                [Grid.ColumnProperty] = 2,
                Content = Labels.GetLabel("ExportOptionsDialog_Button_OK"),
                Height = 32,
                MinWidth = 80,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(20, 8),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                IsEnabled = false,
                [!Button.IsEnabledProperty] = new Binding("ExportFinished") { Source = vm, Mode = BindingMode.TwoWay },
                Margin = new Thickness(8, 0, 0, 0),
            };

            // The style class comes from the styles that SetupStyles includes.
            submitButton.Classes.Add("Once-ButtonGreen");

            submitButton.Click += (s, e) =>
            {
                ClearLinksAndClose();
            };

            buttonsGrid.Children.Add(submitButton);

            return buttonsGrid;
        }

        /// <summary>
        /// Two equal star columns give two cards of the same width. Margins of 6 on the inner sides
        /// make a 12-pixel gap, the same spacing used below the row.
        /// </summary>
        private Grid ProgressStatusGrid()
        {
            Grid exportStatusGrid = new Grid()
            {
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };

            exportStatusGrid.Margin = new Thickness(0, 0, 0, 12);
            exportStatusGrid[Grid.RowProperty] = 0;

            // The braces after these declarations only scope each card's build steps; the border
            // is declared outside them so it can be added to the status grid afterwards.
            Border queueBorder;
            Grid queueGrid;
            {
                queueBorder = new Border()
                {
                    [Grid.ColumnProperty] = 0,
                    CornerRadius = new CornerRadius(11),
                    Background = Brushes.Transparent,
                    BorderBrush = cardBorderBrush,
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 6, 0)
                };

                // The "*, Auto" columns put the label on the left and the bound value on the
                // right. The value keeps a 27-pixel right margin inside the card's 20-pixel
                // padding.
                queueGrid = new Grid()
                {
                    Margin = new Thickness(20),
                    ColumnDefinitions = new ColumnDefinitions("*, Auto")
                };

                queueBorder.Child = queueGrid;

                TextBlock queueTitle = new TextBlock()
                {
                    [Grid.ColumnProperty] = 0,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = textGrey,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Text = Labels.GetLabel("VideoExportProgressDialog_QueueText")
                };

                // The text comes from QueueLengthText on the view model and updates whenever that
                // property reports a change.
                TextBlock queueLengthValue = new TextBlock()
                {
                    [Grid.ColumnProperty] = 1,
                    Margin = new Thickness(0, 0, 27, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                    [!TextBlock.TextProperty] = new Binding("QueueLengthText") { Source = vm },
                };

                queueGrid.Children.Add(queueTitle);
                queueGrid.Children.Add(queueLengthValue);
            }

            exportStatusGrid.Children.Add(queueBorder);

            Border exportingNumberBorder;
            Grid exportingNumberGrid;
            {
                exportingNumberBorder = new Border()
                {
                    [Grid.ColumnProperty] = 1,
                    CornerRadius = new CornerRadius(11),
                    Background = Brushes.Transparent,
                    BorderBrush = cardBorderBrush,
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(6, 0, 0, 0)
                };

                exportingNumberGrid = new Grid()
                {
                    Margin = new Thickness(20),
                    ColumnDefinitions = new ColumnDefinitions("*, Auto")
                };

                exportingNumberBorder.Child = exportingNumberGrid;

                TextBlock exportingNumberTitle = new TextBlock()
                {
                    [Grid.ColumnProperty] = 0,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = textGrey,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Text = Labels.GetLabel("VideoExportProgressDialog_Text"),
                };

                // Same layout as the queue card, but bound to NumberOfVideosText.
                TextBlock exportingNumberValue = new TextBlock()
                {
                    [Grid.ColumnProperty] = 1,
                    Margin = new Thickness(0, 0, 27, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                    [!TextBlock.TextProperty] = new Binding("NumberOfVideosText") { Source = vm }
                };

                exportingNumberGrid.Children.Add(exportingNumberTitle);
                exportingNumberGrid.Children.Add(exportingNumberValue);
            }

            exportStatusGrid.Children.Add(exportingNumberBorder);

            return exportStatusGrid;
        }


        /// <summary>
        /// Builds the middle card: a bound title, a progress bar and a bound progress text stacked
        /// in three rows.
        /// </summary>
        private Border ProgressContent()
        {
            Border progressBorder = new Border()
            {
                [Grid.RowProperty] = 1,
                CornerRadius = new CornerRadius(11),
                Background = Brushes.Transparent,
                BorderBrush = cardBorderBrush,
                BorderThickness = new Thickness(1)
            };

            Grid progressGrid = new Grid()
            {
                Margin = new Thickness(20),
                RowDefinitions = new RowDefinitions("*,*,*")
            };

            progressBorder.Child = progressGrid;

            // Row 0 - Progress title
            TextBlock progressTitle = new TextBlock()
            {
                [Grid.RowProperty] = 0,
                [!TextBlock.TextProperty] = new Binding("ProgressTitle") { Source = vm },
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = textGrey,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 13)
            };

            progressGrid.Children.Add(progressTitle);

            // Row 1 - Progress bar
            ProgressBar progressBar = new ProgressBar()
            {
                [Grid.RowProperty] = 1,
                [!RangeBase.ValueProperty] = new Binding("Progress") { Source = vm },
                Height = 12,
                Minimum = 0,
                Maximum = 100,
                Foreground = (SolidColorBrush)Application.Current.FindResource("OnceColor-Green"),
                Background = Brushes.White,
                CornerRadius = new CornerRadius(11),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 11)
            };

            progressGrid.Children.Add(progressBar);

            // Row 2 - Progress text
            progressTextBlock = new TextBlock()
            {
                [Grid.RowProperty] = 2,
                [!TextBlock.TextProperty] = new Binding("ProgressText") { Source = vm },
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            progressGrid.Children.Add(progressTextBlock);

            return progressBorder;
        }

        /// <summary>
        /// Builds the results card: a title, an optional row with the generated cloud link and its
        /// share buttons, and a scrolling list of exported videos.
        /// </summary>
        private Border ExportResults()
        {
            Border resultsBorder = new Border()
            {
                [Grid.RowProperty] = 3,
                CornerRadius = new CornerRadius(11),
                Background = Brushes.Transparent,
                BorderBrush = cardBorderBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 12, 0, 0)
            };

            Grid resultsGrid = new Grid()
            {
                Margin = new Thickness(20),
                RowDefinitions = new RowDefinitions("Auto,*")
            };

            resultsBorder.Child = resultsGrid;

            //Row 0 - Title of results
            TextBlock resultsTitle = new TextBlock()
            {
                Text = Labels.GetLabel("VideoExportProgressDialog_ResultsTitle"),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = textGrey,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                [Grid.RowProperty] = 0,
                Margin = new Thickness(0, 0, 0, 12)
            };

            resultsGrid.Children.Add(resultsTitle);

            // The link area has a fixed height of 80. When the cloud link row is visible it takes
            // 32 plus an 8-pixel margin, which leaves 40 for the list. When hidden, its Auto row
            // collapses and the list gets all 80, scrolling once rows exceed that height.
            Grid linkGrid = new Grid()
            {
                Height = 80,
                RowDefinitions = new RowDefinitions("Auto,*"),
                [Grid.RowProperty] = 1,
            };

            resultsGrid.Children.Add(linkGrid);

            // Visibility is bound to ShowCloudLinkWhileExporting, so this row appears only while
            // that view model flag is true.
            Grid cloudLinkShareRowGrid = new Grid()
            {
                ColumnDefinitions = new ColumnDefinitions("*, Auto"),
                Height = 32,
                Margin = new Thickness(0, 0, 0, 8),
                [Grid.RowProperty] = 0,
                [!Grid.IsVisibleProperty] = new Binding("ShowCloudLinkWhileExporting") { Source = vm }
            };

            linkGrid.Children.Add(cloudLinkShareRowGrid);

            TextBlock shortLink = new TextBlock()
            {
                [Grid.ColumnProperty] = 0,
                [!TextBlock.TextProperty] = new Binding("ShortLink") { Source = vm },
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            cloudLinkShareRowGrid.Children.Add(shortLink);

            // The lambda reads vm.URLGenerated at the moment a button is pressed, not when the
            // dialog is built. A link generated after construction is therefore still used, and an
            // empty one makes the buttons do nothing.
            Grid shortlinkButtons = CloudLinkButtons(() => vm.URLGenerated);

            Grid.SetColumn(shortlinkButtons, 1);

            cloudLinkShareRowGrid.Children.Add(shortlinkButtons);

            ItemsControl itemsControl = new ItemsControl();

            ScrollViewer scrollViewer = new ScrollViewer()
            {
                [Grid.RowProperty] = 1,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = itemsControl,
                Margin = new Thickness(0, 0, 0, 0)
            };

            linkGrid.Children.Add(scrollViewer);

            // Binding the collection instance itself means the list follows additions and the
            // Clear in ClearLinksAndClose, as far as the collection reports changes.
            itemsControl.ItemsSource = vm.ExportedVideos;

            // The template is typed to the four-field tuple, so it applies only to ExportedVideos
            // entries of exactly that shape. Each entry carries the output path, an optional cloud
            // link, an optional source path and a flag for the chroma keying notice.
            itemsControl.ItemTemplate =
                new FuncDataTemplate<(string filepath, string cloudlink, string originalFilePath, bool showChromaKeyingSkipped)>((item, _) =>
                {
                    var (filepath, cloudlink, originalFilePath, showChromaKeyingSkipped) = item;

                    // Column 0 holds the numbered text and column 1 the action icons. The second
                    // row is used only by the chroma keying notice, which spans both columns.
                    Grid masterGrid = new Grid()
                    {
                        Margin = new Thickness(0, 0, 0, 8),
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        RowDefinitions = new RowDefinitions("Auto,Auto")
                    };

                    // A row counts as a cloud result only when both the cloud link and the source
                    // path are non-empty. Otherwise it shows the output path with no link
                    // behaviour and no share buttons.
                    bool clickable = !string.IsNullOrEmpty(cloudlink) && !string.IsNullOrEmpty(originalFilePath);

                    // The number is the item's position plus one, computed once when the row is
                    // built. For example, the third entry renders as "3. " followed by its path.
                    TextBlock link = new TextBlock()
                    {
                        Text = $"{itemsControl.Items.IndexOf(item) + 1}. {(clickable ? originalFilePath : filepath)}",
                        FontSize = 12,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        [Grid.ColumnProperty] = 0
                    };

                    if (clickable)
                    {
                        link.Cursor = new Cursor(StandardCursorType.Hand);
                        ToolTip.SetTip(link, Labels.GetLabel("VideoExportProgressDialog_OpenLink_Tooltip"));
                        // Pressing the text opens the cloud link through the operating system, the
                        // same way OpenCloudLink handles any URL.
                        link.PointerPressed += (s, e) => {
                            if (!string.IsNullOrEmpty(cloudlink))
                            {
                                OpenCloudLink(cloudlink);
                            }
                        };
                    }

                    masterGrid.Children.Add(link);

                    // The notice text and its tooltip use two different label keys, so the tooltip
                    // can hold a longer explanation than the visible line.
                    if (showChromaKeyingSkipped)
                    {
                        var skipped = new TextBlock()
                        {
                            Text = Labels.GetLabel("VideoExportProgressDialog_ChromaKeyingSkipped"),
                            FontSize = 11,
                            Foreground = warningOrange,
                            TextWrapping = TextWrapping.Wrap,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(0, 4, 0, 0),
                            [Grid.RowProperty] = 1,
                            [Grid.ColumnProperty] = 0,
                            [Grid.ColumnSpanProperty] = 2
                        };
                        ToolTip.SetTip(skipped, Labels.GetLabel("VideoExport_ChromaKeyingSkipped"));
                        masterGrid.Children.Add(skipped);
                    }

                    //Share control
                    Grid share = new Grid()
                    {
                        [Grid.ColumnProperty] = 1,
                        ColumnDefinitions = new ColumnDefinitions("Auto, Auto"),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Height= 32,
                    };

                    masterGrid.Children.Add(share);

                    if (clickable)
                    {
                        // Each row captures its own cloudlink value, so its copy and share buttons
                        // always act on that row's link.
                        var shareButtons = CloudLinkButtons(() => cloudlink);
                        Grid.SetColumn(shareButtons, 0);
                        share.Children.Add(shareButtons);
                    }

                    // A transparent background, unlike none, makes the whole 30-pixel-wide border
                    // respond to the pointer instead of only the icon's drawn pixels.
                    var openFolderBorder = new Border()
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Background = Brushes.Transparent,
                        Cursor = new Cursor(StandardCursorType.Hand),
                        Width = 30
                    };

                    var openFolder = new Image()
                    {
                        Width = 16,
                        Height = 16,
                        Source = StringToIImageResolver.Resolve("OpenFolderIcon|OnceColor-GreyLight"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };

                    openFolderBorder.Child = openFolder;

                    ToolTip.SetTip(openFolderBorder, Labels.GetLabel("VideoExportProgressDialog_CopyToClipboard_OpenFilepath"));

                    // Hover swaps the icon colour between white and light grey through the same
                    // resource keys that MakeActionBorder uses.
                    openFolderBorder.PointerEntered += (s, e) =>
                    {
                        ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(openFolder, "OnceColor-White");
                    };

                    openFolderBorder.PointerExited += (s, e) =>
                    {
                        ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(openFolder, "OnceColor-GreyLight");
                    };

                    openFolderBorder.PointerPressed += (s, e) =>
                    {
                        // Marking the press handled stops it from bubbling to the row and the
                        // ItemsControl.
                        e.Handled = true;
                        // An empty output path makes the icon do nothing.
                        if (!string.IsNullOrEmpty(filepath))
                        {
                            OpenOutputFolder(filepath);
                        }
                    };

                    share.Children.Add(openFolderBorder);

                    return masterGrid;
                },
                supportsRecycling: false);

            return resultsBorder;
        }

        /// <summary>
        /// Returns three 30-pixel action icons in columns 0, 1 and 2: copy, WhatsApp and email.
        /// Every action calls getCloudLink when pressed and stops if the result is empty.
        /// </summary>
        private Grid CloudLinkButtons(Func<string> getCloudLink)
        {
            var cloudLinkShare = new Grid()
            {
                ColumnDefinitions = new ColumnDefinitions("Auto, Auto, Auto"),
                Height = 32
            };

            // The action receives the pressed border, which lets it swap that border's own
            // tooltip.
            var copyIcon = MakeActionBorder(
                "CopyLinkIcon",
                Labels.GetLabel("VideoExportProgressDialog_CopyToClipboard"),
                async (control) =>
                {
                    var url = getCloudLink();
                    if (string.IsNullOrEmpty(url))
                        return;

                    // Copying finishes before the tooltip changes, so "copied" is shown only after
                    // SetTextAsync completes.
                    await CopyCloudLinkToClipboard(url);

                    // The tooltip shows the copied label at once, stays for one second, then has
                    // its text set back to the copy label. The tip is not closed here, so it stays
                    // open until the pointer leaves.
                    await Dispatcher.UIThread.InvokeAsync(async () => {
                        ToolTip.SetTip(control, Labels.GetLabel("VideoExportProgressDialog_LinkIsCopied"));
                        ToolTip.SetIsOpen(control, true);
                        await Task.Delay(1000);
                        ToolTip.SetTip(control, Labels.GetLabel("VideoExportProgressDialog_CopyToClipboard"));
                    });
                });

            Grid.SetColumn(copyIcon, 0);

            cloudLinkShare.Children.Add(copyIcon);

            var whatsAppIcon = MakeActionBorder(
                "WhatsAppIcon",
                Labels.GetLabel("VideoExportProgressDialog_ShareViaWhatsApp"),
                async (control) =>
                {
                    var url = getCloudLink();
                    if (string.IsNullOrEmpty(url))
                        return;

                    // Escaping turns the link into a single query value. For example, "a b&c"
                    // becomes "a%20b%26c", so an ampersand inside the link cannot split the text
                    // parameter.
                    var encoded = Uri.EscapeDataString(url);
                    var waUri = $"https://wa.me/?text={encoded}";
                    // Launching goes through the window's TopLevel launcher, which hands the wa.me
                    // URL to the system's default handler.
                    await TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(new Uri(waUri));
                });

            Grid.SetColumn(whatsAppIcon, 1);

            cloudLinkShare.Children.Add(whatsAppIcon);

            var emailIcon = MakeActionBorder(
                "EmailIcon",
                Labels.GetLabel("VideoExportProgressDialog_ShareViaEmail"),
                async (control) =>
                {
                    var url = getCloudLink();
                    if (string.IsNullOrEmpty(url))
                        return;

                    // Both the localized subject and the link are percent-escaped, so spaces or
                    // ampersands cannot break the mailto query.
                    var subject = Uri.EscapeDataString(Labels.GetLabel("VideoExportProgressDialog_ShareViaEmail_Subject"));
                    var body = Uri.EscapeDataString(url);
                    var mailtoUri = $"mailto:?subject={subject}&body={body}";
                    await TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(new Uri(mailtoUri));
                });

            Grid.SetColumn(emailIcon, 2);

            cloudLinkShare.Children.Add(emailIcon);

            return cloudLinkShare;
        }

        /// <summary>
        /// Static factory for one icon button. The icon string is the name plus
        /// "|OnceColor-GreyLight", which StringToIImageResolver turns into an image.
        /// </summary>
        private static Border MakeActionBorder(string iconstr, string label, Action<Control> action)
        {
            var icon = new Avalonia.Controls.Image()
            {
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = StringToIImageResolver.Resolve(iconstr + "|OnceColor-GreyLight")
            };

            var border = new Border()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Cursor = new Cursor(StandardCursorType.Hand),
                Width = 30,
                Background = Brushes.Transparent,
                Child = icon
            };

            // The tooltip starts as the given label; the copy action later overwrites and restores
            // it.
            ToolTip.SetTip(border, label);

            // The press is marked handled first, then the action runs with the sender cast to
            // Control, which is this border.
            border.PointerPressed += async (s, e) => {
                e.Handled = true;
                action.Invoke(s as Control);
            };

            // Hover recolouring touches only the icon image, not the border, whose background
            // stays transparent.
            border.PointerEntered += (s, e) => {
                ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(icon, "OnceColor-White");
            };

            border.PointerExited += (s, e) => {
                ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(icon, "OnceColor-GreyLight");
            };

            return border;
        }

        /// <summary>
        /// Does nothing when the URL is empty or the window has no clipboard available; otherwise
        /// it awaits the clipboard write.
        /// </summary>
        private async Task CopyCloudLinkToClipboard(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                var topLevel = TopLevel.GetTopLevel(this);

                if (topLevel?.Clipboard != null)
                {
                    await topLevel.Clipboard.SetTextAsync(url);
                }
            }
        }

        /// <summary>
        /// Opens a URL by shell execution, so the operating system picks the default handler. Any
        /// exception from starting it is caught and written to the console instead of reaching the
        /// pointer handler.
        /// </summary>
        private static void OpenCloudLink(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    // The using disposes only this Process object once the method returns; the
                    // program it launched keeps running.
                    using var process = new Process();

                    process.StartInfo.FileName = url;
                    process.StartInfo.UseShellExecute = true;
                    process.Start();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to open link: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Hands the path to the platform's own opener. On a platform other than Windows, macOS or
        /// Linux, or with an empty path, nothing happens.
        /// </summary>
        private static void OpenOutputFolder(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Explorer receives "/n," followed by the quoted path, so paths with spaces
                    // stay one argument and a new window opens.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"/n,\"{path}\"",    // /n = new window
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Normal
                    });

                    return;
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // On macOS the path itself is shell-executed, so the system opens it with its
                    // default application.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = path,
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Normal
                    });

                    return;
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // On Linux xdg-open receives the quoted path and opens it with the desktop's
                    // default handler.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "xdg-open",
                        Arguments = $"\"{path}\"",      // quote in case path has spaces
                        UseShellExecute = true
                    });
                }
            }
        }

        //Styles
        private void SetupStyles()
        {
            // A new dictionary replaces any resources the window had, so resources from the merged
            // file are the only ones defined on the window itself.
            ResourceDictionary resources = new ResourceDictionary();

            resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://AlraLia"))
            {
                Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml")
            });

            this.Resources = resources;

            // Styles.Add appends, so each call adds another copy of the common styles to the
            // window.
            Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
            {
                Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml")
            });
        }

        //Controls
        public Grid GeneratedURLGrid => this.FindControl<Grid>("generatedURLGrid");
        /// <summary>
        /// Each of these properties searches the window's name scope by name on every access and
        /// caches nothing.
        /// </summary>
        public TextBlock GeneratedURLPlaintext => this.FindControl<TextBlock>("generatedURLPlaintext");
        public Grid CopyToClipboardGrid => this.FindControl<Grid>("cpToClipBoardGrid");
        public ToolbarToggleButton CopyToClipboardControl => this.FindControl<ToolbarToggleButton>("cpToClipBoardControl");

        /// <summary>
        /// Runs the same steps as the Cancel button: it cancels all exports, then clears and
        /// closes.
        /// </summary>
        private void CloseWindow_Click(object sender, RoutedEventArgs e)
        {
            vm.CancelAllExports();
            ClearLinksAndClose();
        }
    }
}

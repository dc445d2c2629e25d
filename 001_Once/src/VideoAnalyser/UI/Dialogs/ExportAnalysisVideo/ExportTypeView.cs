/*
 * Builds, entirely in code, the dialog where the user picks how an analysis video is exported,
 * what overlay information to include, and whether to upload it. The constructor waits for
 * Initialized, takes the DataContext as the dialog view model and, only if that cast succeeds,
 * assembles a title row and a content grid of five stacked rows. Most controls bind straight to
 * view model properties, while a few local handlers recolor, enable or hide parts as those
 * properties change. Several layout decisions are made once at build time by measuring label text
 * against fixed card widths derived from the shared constants.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Dialogs.ExportAnalysisVideo;

public class ExportTypeView : UserControl
{
    /// <summary>
    /// Set once in the Initialized handler; every later vm! dereference depends on ConstructControl
    /// having returned early when it was null.
    /// </summary>
    private ExportAnalysisVideoDialogViewModel? vm;
    /// <summary>
    /// Kept as a field so the hover handlers can recolor the same icon that the title bar built.
    /// </summary>
    private Image closeButton = null!;

    /// <summary>
    /// Star split shared by the bitrate/framerate pair and the overlay pair; PairCardInnerWidth
    /// uses the matching fifths (3 and 2) to predict each card's usable width.
    /// </summary>
    private const string PairColumns = "3*,2*";
    /// <summary>
    /// Half the space between two side-by-side cards: the left card gets it as right margin and the
    /// right card as left margin.
    /// </summary>
    private const double PairGap = 7d;
    private const double CardPadding = 20d;

    private const double DialogWidth = 600d;
    private const double ContentMargin = 13d;
    private const double ContentRight = 4d;

    private const double OverlayColumnGap = 28d;
    private const double OptionBoxSize = 15d;
    private const double OptionLabelGap = 8d;
    /// <summary>
    /// Resolved eagerly at construction; the casts and null-forgiving operators assume these
    /// resources exist and are solid color brushes.
    /// </summary>
    private readonly SolidColorBrush textColor = (SolidColorBrush)Application.Current!.FindResource("OnceColor-White")!;
    private readonly SolidColorBrush cardBackground = (SolidColorBrush)Application.Current!.FindResource("OnceColor-GreyDark")!;
    /// <summary>
    /// Owned by this view; CloudLimits loads it lazily and ColorEstimate compares against its
    /// MaxFileBytes.
    /// </summary>
    private readonly CloudLimitsViewModel cloudLimits = new CloudLimitsViewModel();

    public ExportTypeView()
    {
        // DataContext is read here rather than in the constructor because it is not yet assigned
        // at construction; the view is built only once, on this event.
        Initialized += (_, _) =>
        {
            vm = DataContext as ExportAnalysisVideoDialogViewModel;
            ConstructControl();
        };
    }

    private void ConstructControl()
    {
        if (vm == null)
        {
            return;
        }

        // Size limits are applied only after a valid view model was found, so a view without one
        // stays empty and unconstrained.
        MaxWidth = DialogWidth;
        MaxHeight = 780d;
        VerticalAlignment = VerticalAlignment.Center;

        // Fixed 48-pixel title strip above content that sizes to its children.
        var dialog = new Grid { RowDefinitions = new RowDefinitions("48,Auto") };
        dialog.Children.Add(TitleBorder());
        dialog.Children.Add(ContentBorder());

        Content = dialog;
        // Runs after Content is set so the merged resources and styles apply to the already built
        // tree.
        SetupStyles();
    }

    private Border TitleBorder()
    {
        var border = new Border
        {
            [Grid.RowProperty] = 0,
            CornerRadius = new CornerRadius(7d, 7d, 0d, 0d),
            Background = (SolidColorBrush)Application.Current!.FindResource("OnceColor-ButtonBackgroundDark")!
        };

        // The 30-wide second column holds the close icon; the title's 30 left margin mirrors it so
        // the centered text lines up with the whole bar rather than being pushed left.
        var titleBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,30"),
            Margin = new Thickness(0, 0, 17, 0)
        };
        titleBar.Children.Add(new TextBlock
        {
            Text = ExportAnalysisVideoDialogViewModel.ExportTypeDialog_Title,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 16d,
            FontWeight = FontWeight.SemiBold,
            Foreground = textColor,
            [Grid.ColumnProperty] = 0,
            Margin = new Thickness(30d, 0, 0, 0)
        });
        // A transparent background makes the whole cell hit-testable, so hover and press work
        // across the column and not only on the 12-pixel icon.
        var closeButtonBorder = new Border
        {
            Background = Brushes.Transparent,
            [Grid.ColumnProperty] = 1,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = closeButton = new Image
            {
                Source = StringToIImageResolver.Resolve("DeleteAnalysisIcon|OnceColor-GreyLight"),
                Cursor = new Cursor(StandardCursorType.Hand),
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        // Hover swaps the icon's brush between light grey and white by resource key.
        closeButtonBorder.PointerEntered += (_, _) => ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(closeButton, "OnceColor-White");
        closeButtonBorder.PointerExited += (_, _) => ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(closeButton, "OnceColor-GreyLight");
        // Closing is delegated to the view model command on press, not on release.
        closeButtonBorder.PointerPressed += (_, _) => vm!.CloseDialogCommand.Execute(null);
        titleBar.Children.Add(closeButtonBorder);
        border.Child = titleBar;

        return border;
    }

    private Border ContentBorder()
    {
        var border = new Border
        {
            [Grid.RowProperty] = 1,
            CornerRadius = new CornerRadius(0d, 0d, 7d, 7d),
            Background = (SolidColorBrush)Application.Current!.FindResource("OnceColor-Grey")!
        };

        // Rows 0 to 4 are filled, in order, by export type, bitrate/framerate, overlay options,
        // upload and buttons, then cloud limits; each child sets its own Grid.Row.
        var content = new Grid
        {
            Margin = new Thickness(ContentMargin, 0, ContentMargin, 0),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto")
        };
        content.Children.Add(ExportType());
        content.Children.Add(BitrateAndFramerate());
        content.Children.Add(OverlayOptions());
        content.Children.Add(UploadAndButtons());
        content.Children.Add(CloudLimits());
        border.Child = content;

        return border;
    }

    private Border ExportType()
    {
        // Lists exactly the three export types; the initial SelectedItem is set before the two-way
        // binding is attached below.
        var exportTypeListBox = new ListBox
        {
            Margin = new Thickness(16, 16, 16, 16),
            ItemsSource = new[] 
            { 
                VideoExportType.SingleVideoFile, 
                VideoExportType.SingleVideoFolder, 
                VideoExportType.MultipleVideoFolders 
            },
            SelectedItem = vm!.ExportType,
            Background = Brushes.Transparent
        };

        // Two-way so choosing an item writes ExportType back, which in turn drives the upload
        // card's visibility in UploadAndButtons.
        exportTypeListBox.Bind(
            ListBox.SelectedItemProperty, 
            new Binding("ExportType") { Source = vm, Mode = BindingMode.TwoWay });

        // Each item is drawn as a fake radio button: an outlined circle whose fill follows the
        // hosting ListBoxItem's IsSelected, plus a localized label.
        exportTypeListBox.ItemTemplate = new FuncDataTemplate<VideoExportType>((value, _) =>
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(4, 8, 4, 8),
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };

            // Add radio button
            panel.Children.Add(new Ellipse
            {
                VerticalAlignment = VerticalAlignment.Center,
                Width = 16,
                Height = 16,
                Stroke = Brushes.LightGray,
                StrokeThickness = 1,
                [!Shape.FillProperty] = new Binding
                {
                    Path = "IsSelected",
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ListBoxItem)
                    },
                    Converter = new FuncValueConverter<bool, IBrush>(isSelected => 
                        isSelected 
                            ? (SolidColorBrush)Application.Current!.FindResource("OnceColor-GreenSelected")! 
                            : Brushes.Transparent)
                }
            });

            // Add text
            panel.Children.Add(new TextBlock
            {
                Text = value switch
                {
                    VideoExportType.SingleVideoFile => ExportAnalysisVideoDialogViewModel.ExportTypeDialog_Label_SingleFile,
                    VideoExportType.SingleVideoFolder => ExportAnalysisVideoDialogViewModel.ExportTypeDialog_Label_SingleFolder,
                    VideoExportType.MultipleVideoFolders => ExportAnalysisVideoDialogViewModel.ExportTypeDialog_Label_MultipleFolders,
                    _ => value.ToString()
                },
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12d,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White
            });

            return panel;
        });

        // The whole export type card is shown only while IsMultipleActionsForExport is true;
        // otherwise row 0 collapses.
        return new Border
        {
            Margin = new Thickness(0, ContentMargin, ContentRight, 0),
            [Grid.RowProperty] = 0,
            [!Visual.IsVisibleProperty] = new Binding("IsMultipleActionsForExport") { Source = vm },
            CornerRadius = new CornerRadius(11d),
            Background = cardBackground,
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = ExportAnalysisVideoDialogViewModel.ExportTypeDialog_Text,
                        FontSize = 12d,
                        TextWrapping = TextWrapping.Wrap,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = textColor,
                        Margin = new Thickness(CardPadding, CardPadding, 0, 0)
                    },
                    exportTypeListBox
                }
            }
        };
    }

    /// <summary>
    /// Builds two cards side by side: actions info on the 3* side and time segment on the 2* side,
    /// each holding clickable checkbox rows.
    /// </summary>
    private Grid OverlayOptions()
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, ContentMargin, ContentRight, 0),
            ColumnDefinitions = new ColumnDefinitions(PairColumns),
            [Grid.RowProperty] = 2
        };

        // Adds Auto rows on demand until the target row exists, so callers may place into any row
        // index without predeclaring rows; each row after the first gets a 3-pixel top gap.
        static void Place(Grid options, Control option, int row, int column)
        {
            while (options.RowDefinitions.Count <= row)
            {
                options.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            option.Margin = new Thickness(0, row == 0 ? 0d : 3d, 0, 0);
            Grid.SetRow(option, row);
            Grid.SetColumn(option, column);
            options.Children.Add(option);
        }

        // Adds a titled card to the outer grid and returns its inner slot grid, into which options
        // are later placed.
        Grid Card(int column, string titleKey)
        {
            var slot = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
            grid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(11d),
                Background = cardBackground,
                Margin = column == 0 ? new Thickness(0, 0, PairGap, 0) : new Thickness(PairGap, 0, 0, 0),
                [Grid.ColumnProperty] = column,
                Child = new StackPanel
                {
                    Margin = new Thickness(CardPadding),
                    Children =
                    {
                        new TextBlock
                        {
                            Text = Labels.GetLabel(titleKey),
                            FontSize = 12d,
                            FontWeight = FontWeight.SemiBold,
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = Application.Current!.FindResource("OnceColor-GreyLight") as IBrush,
                            Margin = new Thickness(0, 0, 0, 12d)
                        },
                        slot
                    }
                }
            });

            return slot;
        }

        // One checkbox row bound to the named view model property; the whole row, label included,
        // is the click target.
        Grid Option(string labelKey, string property)
        {
            var box = new CheckboxControl
            {
                UncheckedBackgroud = Application.Current?.FindResource("OnceColor-CheckboxUncheckedBackground") as IBrush,
                CheckedBackground = Application.Current?.FindResource("OnceColor-GreenSelected") as IBrush,
                [Grid.ColumnProperty] = 0,
                [!CheckboxControl.IsCheckedProperty] = new Binding(property) { Source = vm },
                VerticalAlignment = VerticalAlignment.Center,
                Width = OptionBoxSize,
                Height = OptionBoxSize
            };
            var option = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                MinHeight = 26d,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Children =
                {
                    box,
                    new TextBlock
                    {
                        Text = Labels.GetLabel(labelKey),
                        FontSize = 12d,
                        FontWeight = FontWeight.Normal,
                        Foreground = Brushes.Gainsboro,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(OptionLabelGap, 0, 0, 0),
                        [Grid.ColumnProperty] = 1
                    }
                }
            };
            // Marking the press handled stops it bubbling to ancestors; the toggle then flows to
            // the view model through the IsChecked binding.
            option.PointerPressed += (_, e) =>
            {
                e.Handled = true;
                box.ToggleCheckedState();
            };

            return option;
        }

        var iter = Card(0, "ExportTypeDialog_IncludeActionInfo");
        var time = Card(1, "DrawSidebar_TimeSegment");
        // Five overlay options; their order decides placement below, the first three forming the
        // left column in the two-column layout.
        var simple = new Grid[]
        {
            Option("ExportTypeDialog_IncludeCategoryNames", "IncludeCategoryName"),
            Option("ExportTypeDialog_IncludeActionNames", "IncludeActionName"),
            Option("ExportTypeDialog_IncludeActionNumbers", "IncludeActionNumber"),
            Option("ExportTypeDialog_IncludeNotes", "IncludeNotes"),
            Option("ExportTypeDialog_IncludeExtraLabels", "IncludeLabels")
        };
        // Array covariance lets the same array be passed where Control[] is expected, without
        // copying.
        var rows = (Control[])simple;

        // Example: if the longest of the first three rows is 150 wide and of the last two 100,
        // then 150 + 28 + 100 = 278, which is at most 295, so two columns are used.
        if (OverlayInfoFitsTwoColumns(rows))
        {
            // The middle column is a fixed 28-pixel gutter, so options go into columns 0 and 2.
            iter.ColumnDefinitions = new ColumnDefinitions($"Auto,{OverlayColumnGap},Auto");

            for (var i = 0; i < simple.Length; i++)
            {
                // Index i gives row i % 3 and column 0 for i below 3, else 2: options 0 to 2 fill
                // rows 0 to 2 on the left, options 3 and 4 rows 0 and 1 on the right.
                Place(iter, simple[i], i % 3, i < 3 ? 0 : 2);
            }
        }
        else
        {
            for (var i = 0; i < simple.Length; i++)
            {
                // Fallback when the labels are too wide: all five stacked in one column, rows 0 to
                // 4.
                Place(iter, simple[i], i, 0);
            }
        }

        var speed = Option("ExportTypeDialog_IncludeSpeed", "ShowSpeed");
        Control value = Option("ExportTypeDialog_IncludeSpeedValue", "ShowSpeedValue");
        Control color = Option("ExportTypeDialog_IncludeSpeedColor", "ShowSpeedColor");
        Place(time, speed, 0, 0);
        Place(time, value, 1, 0);
        Place(time, color, 2, 0);

        // Without the first switch the value and its color are meaningless,
        // so both go grey and dead until it comes back on
        var speedBox = (CheckboxControl)speed.Children[0];
        // GetObservable emits the current value on subscribe, so the dependent rows get their
        // correct enabled state and 50% opacity immediately, not only after the first toggle.
        speedBox.GetObservable(CheckboxControl.IsCheckedProperty).Subscribe(on =>
        {
            value.IsEnabled = color.IsEnabled = on;
            value.Opacity = color.Opacity = on ? 1d : 0.5d;
        });

        return grid;
    }

    private Border CloudLimits()
    {
        // Sits in row 4 below the buttons and uses a bottom margin instead of the top spacing the
        // other rows use.
        var border = new Border
        {
            CornerRadius = new CornerRadius(11d),
            Background = cardBackground,
            Margin = new Thickness(0, 0, ContentRight, 19d),
            Padding = new Thickness(CardPadding, 16d),
            Child = new CloudLimitsView(cloudLimits),
            [Grid.RowProperty] = 4
        };

        // The limit card stays hidden until the upload switch sits ON - and
        // its live data is fetched only then, not with the whole dialog
        var loaded = false;
        // Visible only when the upload switch is on and the server option is visible; the loaded
        // flag makes cloudLimits.Load run at most once, the first time the card becomes visible.
        void UpdateVisibility()
        {
            border.IsVisible = vm!.IsUploadToCloudOptionSelected && vm.IsUploadToServerOptionVisible;

            if (border.IsVisible && !loaded)
            {
                loaded = true;
                cloudLimits.Load();
            }
        }

        // Reacts to every property change of the view model, not just the two it reads; the direct
        // call sets the initial state.
        vm!.PropertyChanged += (_, _) => UpdateVisibility();
        UpdateVisibility();

        return border;
    }

    /// <summary>
    /// Predicts a pair card's inner width from its star share minus the half gap and both paddings;
    /// e.g. fifths 3 gives 570 × 3 / 5 − 7 − 40 = 295, fifths 2 gives 228 − 47 = 181.
    /// </summary>
    private static double PairCardInnerWidth(double fifths) =>
        570d * fifths / 5 - PairGap - (CardPadding * 2);

    private static double WideCardInnerWidth => PairCardInnerWidth(3d);

    /// <summary>
    /// A row's width is checkbox plus label gap plus measured label text; the widest of the first
    /// three, the 28 gutter and the widest of the rest must fit the wide card. Enumerable.Max
    /// throws on an empty sequence, so at least four rows are required.
    /// </summary>
    private static bool OverlayInfoFitsTwoColumns(Control[] rows)
    {
        double Width(Control row) => OptionBoxSize
            + OptionLabelGap
            + TextWidth(((Grid)row).Children.OfType<TextBlock>().Single());

        return rows.Take(3).Max(Width) + OverlayColumnGap + rows.Skip(3).Max(Width)
            <= WideCardInnerWidth;
    }

    /// <summary>
    /// Measures text on a detached TextBlock with the label's size and weight and the app's UIFont
    /// resource, or the default font when that is missing or not a FontFamily; text overrides the
    /// label's own text when given.
    /// </summary>
    private static double TextWidth(TextBlock label, string? text = null)
    {
        var font = Application.Current?.TryFindResource("UIFont", out var found) == true
            ? found as FontFamily ?? FontFamily.Default
            : FontFamily.Default;
        var measure = new TextBlock
        {
            Text = text ?? label.Text,
            FontSize = label.FontSize,
            FontWeight = label.FontWeight,
            FontFamily = font
        };
        measure.Measure(Size.Infinity);

        // Rounded up so that sums of widths are not underestimated by fractional pixels.
        return Math.Ceiling(measure.DesiredSize.Width);
    }

    /// <summary>
    /// The narrowest a wrapping label can get is its longest single word, since wrapping breaks
    /// only between words.
    /// </summary>
    private static double LongestWordWidth(TextBlock label) => label.Text!
        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Max(word => TextWidth(label, word));

    /// <summary>
    /// Row 3: two toggle cards sharing the free space equally, then a Next button sized to its
    /// content.
    /// </summary>
    private Grid UploadAndButtons()
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, ContentMargin, ContentRight, 19d),
            ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
            [Grid.RowProperty] = 3
        };

        // Card with a two-way bound toggle and a label that turns white while the toggle is on and
        // grey while it is off or indeterminate.
        Border SwitchCard(int column, Thickness margin, string property, string text)
        {
            var toggle = new ToggleSwitch
            {
                [Grid.ColumnProperty] = 0,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 50d,
                Height = 25d,
                Cursor = new Cursor(StandardCursorType.Hand),
                [!ToggleButton.IsCheckedProperty] = new Binding(property) { Source = vm, Mode = BindingMode.TwoWay }
            };
            var label = new TextBlock
            {
                Text = text,
                FontSize = 12d,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.SemiBold,
                Foreground = Application.Current!.FindResource("OnceColor-GreyLight") as IBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(OptionLabelGap, 5d, 0, 0),
                [Grid.ColumnProperty] = 1
            };
            // GetValueOrDefault treats a null (indeterminate) IsChecked as off.
            toggle.GetObservable(ToggleButton.IsCheckedProperty).Subscribe(isChecked =>
            {
                label.Foreground = isChecked.GetValueOrDefault()
                    ? textColor
                    : (IBrush)Application.Current!.FindResource("OnceColor-GreyLight")!;
            });

            return new Border
            {
                CornerRadius = new CornerRadius(11d),
                Background = cardBackground,
                Margin = margin,
                [Grid.ColumnProperty] = column,
                Child = new Grid
                {
                    Margin = new Thickness(CardPadding, CardPadding, 0, 18d),
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children = { toggle, label }
                }
            };
        }

        var upload = SwitchCard(
            0,
            new Thickness(0, 0, PairGap, 0),
            "IsUploadToCloudOptionSelected",
            ExportAnalysisVideoDialogViewModel.ExportOptionsDialog_UploadToCloudOption);
        // The upload card shows only for SingleVideoFile; for the other types its column stays in
        // the layout but renders nothing.
        upload[!Visual.IsVisibleProperty] = new Binding("ExportType")
        {
            Source = vm,
            Converter = new FuncValueConverter<VideoExportType, bool>(exportType => exportType == VideoExportType.SingleVideoFile)
        };
        grid.Children.Add(upload);

        // Audio switch bound to CopyAudioIfAvailable; it sits in the second star column with gaps
        // on both sides.
        grid.Children.Add(SwitchCard(1, new Thickness(PairGap, 0, PairGap, 0), "CopyAudioIfAvailable", "Audio"));

        // Next runs the view model's NextCommand, so its enabled state follows that command.
        var next = new Button
        {
            [Grid.ColumnProperty] = 2,
            Margin = new Thickness(12d, 0, 0, 0),
            Padding = new Thickness(CardPadding, 8d),
            Content = Labels.GetLabel("ExportOptionsDialog_Button_Next"),
            VerticalAlignment = VerticalAlignment.Center,
            Height = 32d,
            CornerRadius = new CornerRadius(4d),
            FontSize = 12d,
            MinWidth = 80d,
            FontWeight = FontWeight.Bold,
            Command = vm!.NextCommand
        };
        next.Classes.Add("Once-ButtonGreen");
        grid.Children.Add(next);

        return grid;
    }

    /// <summary>
    /// Row 1: bitrate card on the 3* side with a combobox and size estimate, framerate card on the
    /// 2* side with a fixed Auto field; both choose one layout together.
    /// </summary>
    private Grid BitrateAndFramerate()
    {
        static TextBlock PairLabel(string text) => new()
        {
            Text = text,
            FontSize = 12d,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Application.Current!.FindResource("OnceColor-GreyLight") as IBrush,
            VerticalAlignment = VerticalAlignment.Center
        };

        var grid = new Grid
        {
            Margin = new Thickness(0, ContentMargin, ContentRight, 0),
            ColumnDefinitions = new ColumnDefinitions(PairColumns),
            [Grid.RowProperty] = 1
        };

        // Example: the framerate card gets 181 pixels inside, the bitrate card 295.
        var col1Width = PairCardInnerWidth(2d);
        var bitrate = PairLabel(ExportAnalysisVideoDialogViewModel.ExportOptionsDialog_Bitrate);
        var framerate = PairLabel(ExportAnalysisVideoDialogViewModel.ExportOptionsDialog_Framerate);
        // One row needs each label's longest word to fit beside a 100-wide field plus a 16 gap: up
        // to 179 for bitrate and 65 for framerate; if either fails, both cards stack label above
        // field.
        var oneRow = LongestWordWidth(bitrate) <= WideCardInnerWidth - 16d - 100d
            && LongestWordWidth(framerate) <= col1Width - 16d - 100d;

        Grid BitrateRow(TextBlock label, Control field, double inner)
        {
            var row = new Grid();

            if (oneRow)
            {
                row.ColumnDefinitions = new ColumnDefinitions("Auto,Auto");
                row.Margin = new Thickness(CardPadding, 16d);
                // MaxWidth is the space left after the field; MinWidth is 72 capped at that space,
                // so for framerate with 65 left both limits become 65.
                label.MinWidth = Math.Min(72d, inner - 16d - 100d);
                label.MaxWidth = inner - 16d - 100d;
                label.Margin = new Thickness(0, 0, 16d, 0);
                Grid.SetColumn(field, 1);
            }
            else
            {
                row.RowDefinitions = new RowDefinitions("Auto,Auto");
                row.Margin = new Thickness(CardPadding, CardPadding, 0, 16d);
                // Stacked layout: label in row 0, field in row 1 separated by 17 pixels.
                field.Margin = new Thickness(0, 17d, 0, 0);
                Grid.SetRow(field, 1);
            }

            row.Children.Add(label);
            row.Children.Add(field);

            return row;
        }

        var bitrateCard = new Border
        {
            CornerRadius = new CornerRadius(11d),
            Background = cardBackground,
            Margin = new Thickness(0, 0, PairGap, 0),
            [Grid.ColumnProperty] = 0
        };
        grid.Children.Add(bitrateCard);

        var bitrateBox = new ComboboxControl
        {
            Width = 100d,
            [!ComboboxControl.ItemsProperty] = new Binding("BitrateOptions") { Source = vm },
            [!ComboboxControl.SelectedItemProperty] = new Binding("Bitrate") { Source = vm, Mode = BindingMode.TwoWay },
            Foreground = textColor as IBrush,
            Background = Application.Current?.FindResource("OnceColor-GreyDarkInputBackground") as IBrush,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(9d),
            FontSize = 12d
        };
        var estimate = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("EstimatedSize") { Source = vm },
            FontSize = 12d,
            Margin = new Thickness(10d, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        bitrateCard.Child = BitrateRow(bitrate, new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                bitrateBox,
                estimate
            }
        }, WideCardInnerWidth);

        // Fetched once and reused by ColorEstimate for the normal state.
        var grey = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush;

        // The estimate turns yellow only when upload is selected and visible and EstimatedBytes
        // exceeds cloudLimits.MaxFileBytes; otherwise grey.
        void ColorEstimate()
        {
            estimate.Foreground = vm!.IsUploadToCloudOptionSelected
                && vm.IsUploadToServerOptionVisible
                && vm.EstimatedBytes > cloudLimits.MaxFileBytes
                    ? Brushes.Yellow
                    : grey;
        }

        // Subscribed to both sources because either the estimate or the fetched limits can change
        // the outcome; the direct call colors it before anything fires.
        vm!.PropertyChanged += (_, _) => ColorEstimate();
        cloudLimits.PropertyChanged += (_, _) => ColorEstimate();
        ColorEstimate();

        var framerateCard = new Border
        {
            CornerRadius = new CornerRadius(11d),
            Background = cardBackground,
            Margin = new Thickness(PairGap, 0, 0, 0),
            [Grid.ColumnProperty] = 1
        };
        grid.Children.Add(framerateCard);

        // The framerate field is a static Auto display, not an input, shaped like the bitrate
        // combobox so both cards match.
        framerateCard.Child = BitrateRow(framerate, new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Application.Current!.FindResource("OnceColor-GreyDarkInputBackground") as IBrush,
            CornerRadius = new CornerRadius(9d),
            MinHeight = 32d,
            Width = 100d,
            Child = new TextBlock
            {
                Text = "Auto",
                Foreground = textColor,
                Margin = new Thickness(10d, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            }
        }, col1Width);

        return grid;
    }

    private void SetupStyles()
    {
        // Replaces this control's Resources with a dictionary that merges the shared common
        // resources, then appends common and drawing view styles.
        var resources = new ResourceDictionary();
        resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://AlraLia"))
        {
            Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml")
        });
        Resources = resources;
        Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
        {
            Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml")
        });
        Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
        {
            Source = new Uri("avares://AlraLia/Resources/Views/DrawViewStyles.axaml")
        });
    }
}

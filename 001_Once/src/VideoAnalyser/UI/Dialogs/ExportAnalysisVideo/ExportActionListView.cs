/*
 * Builds a dialog page in code that lists export actions and lets the user reorder them by drag
 * and drop. The page also has two radio buttons that pick time or category sorting, plus back,
 * next and close controls. Nothing is built in the constructor; the UI is created when Initialized
 * fires, after the view model has been read from DataContext, because bindings and commands read
 * it. Pressing a row starts a drag that carries its DBVideoAction in an in-process format.
 * DragOver scrolls the list near its edges. Drop hands the target row's action and the dragged one
 * to the view model's MoveAction.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Binding = Avalonia.Data.Binding;
using OnceMarkupExtensions = Avalonia.Markup.Xaml.MarkupExtensions;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Dialogs.ExportAnalysisVideo;
using Avalonia.Interactivity;
using System;
using Avalonia.Platform.Storage;
using System.Runtime.InteropServices;
using System.Reactive.Linq;
using Avalonia.Input;
using Avalonia.Skia;

namespace Once.VideoAnalyser.UI.Dialogs.ExportAnalysisVideo;

public class ExportActionListView : UserControl
{
    /// <summary>
    /// An in-process format carries the object reference itself inside the application, so Drop
    /// gets back the same DBVideoAction instance that the drag started with.
    /// </summary>
    private static readonly DataFormat<DBVideoAction> ActionDragFormat =
        DataFormat.CreateInProcessFormat<DBVideoAction>("once.video-analyser.export-action");

    /// <summary>
    /// Null until Initialized runs; it stays null if DataContext is not an
    /// ExportAnalysisVideoDialogViewModel at that point.
    /// </summary>
    private ExportAnalysisVideoDialogViewModel vm;
    /// <summary>
    /// Assigned while the list is built; Drop checks it for null because drag events can arrive
    /// before construction.
    /// </summary>
    private ItemsControl sortedItemsList;
    /// <summary>
    /// Holds the list's scroll viewer so DragOver can auto-scroll it; it is null until the control
    /// is constructed.
    /// </summary>
    private ScrollViewer scrollViewer;

    /// <summary>
    /// Formats a time in seconds as total minutes and two-digit seconds, with no hour field: 75.4
    /// gives "1:15", 3700 gives "61:40", and -30 gives "-0:30".
    /// </summary>
    private readonly FuncValueConverter<double, string> TimeDoubleToString = new(t =>
    {
        var ts = TimeSpan.FromSeconds(t);
        // Minutes and seconds are taken as absolute values, and the sign is written once as a
        // prefix; -75.4 gives m=1 and s=15.
        var m = (ts.TotalMinutes > 0) ? (int)ts.TotalMinutes : -(int)ts.TotalMinutes;
        var s = (ts.Seconds > 0) ? ts.Seconds : -ts.Seconds;
        var ms = (ts.Milliseconds > 0) ? ts.Milliseconds : -ts.Milliseconds;

        // The sign test uses TotalMinutes, so any negative input under one minute still shows the
        // "-" even though m is 0.
        return $"{((ts.TotalMinutes < 0) ? "-" : null)}{m:F0}:{s:D2}";
    });

    /// <summary>
    /// The drag handlers sit on the whole control, so drag events raised over any row bubble up to
    /// these two methods.
    /// </summary>
    public ExportActionListView()
    {
        AddHandler(DragDrop.DropEvent, Drop);
        AddHandler(DragDrop.DragOverEvent, DragOver);
        Initialized += ExportActionListView_Initialized;
    }

    /// <summary>
    /// Auto-scrolls during a drag. A pointer within 25 px of the viewer's top moves the offset up
    /// by 6 px per event while the offset is above 0. A pointer within 25 px of the bottom moves it
    /// down by 6 px; with the 538 px maximum height, y=520 is past 513 and scrolls down.
    /// </summary>
    private void DragOver(object sender, DragEventArgs e)
    {
        if (scrollViewer == null) return;
        var p = e.GetPosition(scrollViewer);
        var o = scrollViewer.Offset;

        if (p.Y < 25 && o.Y > 0)
            scrollViewer.Offset = o.WithY(o.Y - 6);
        else if (p.Y > scrollViewer.Bounds.Height - 25)
            scrollViewer.Offset = o.WithY(o.Y + 6);

        // Marking every drag-over as a handled Move lets the drop land anywhere in the control.
        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
    }

    /// <summary>
    /// Fixes the dialog at 776 by 600 and stacks a 48 px title row above the content row.
    /// </summary>
    private void ConstructControl()
    {
        Width = 776;
        Height = 600;

        var root = new Grid { RowDefinitions = new RowDefinitions("48,Auto") };
        root.Children.Add(TitleBorder());
        root.Children.Add(ContentGrid());
        Content = root;
        SetupStyles();
    }

    /// <summary>
    /// Title bar with rounded top corners, a centred title and a close glyph that turns white on
    /// hover.
    /// </summary>
    private Border TitleBorder()
    {
        var border = new Border
        {
            [Grid.RowProperty] = 0,
            CornerRadius = new CornerRadius(7, 7, 0, 0),
            Background = Application.Current!.FindResource("OnceColor-ButtonBackgroundDark") as SolidColorBrush,
        };

        var grid = new Grid { Margin = new Thickness(16, 13, 11, 16), ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        grid.Children.Add(new TextBlock
        {
            Text = Labels.GetLabel("ExportActionListDialog_Title"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            [Grid.ColumnProperty] = 0
        });

        // The 24 px transparent border gives the 12 px icon a larger hit area; its transparent
        // background keeps it hit-testable.
        var closeButtonBorder = new Border
        {
            Background = Brushes.Transparent,
            Width = 24,
            Height = 24,
            [Grid.ColumnProperty] = 1
        };

        var closeButton = new Image
        {
            Source = StringToIImageResolver.Resolve("DeleteAnalysisIcon|" + "OnceColor-GreyLight"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Width = 12,
            Height = 12,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        closeButtonBorder.Child = closeButton;

        closeButtonBorder.PointerEntered += (s, e) =>
        {
            ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(closeButton, "OnceColor-White");
        };
        closeButtonBorder.PointerExited += (s, e) =>
        {
            ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(closeButton, "OnceColor-GreyLight");
        };
        // The close command runs on pointer press, not on release.
        closeButtonBorder.PointerPressed += (s, e) =>
        {
            vm.CloseDialogCommand.Execute(null);
        };

        grid.Children.Add(closeButtonBorder);
        border.Child = grid;

        return border;
    }

    /// <summary>
    /// Content area whose grid splits into two thirds for the action list and one third for the
    /// sort options; each child picks its column through Grid.ColumnProperty.
    /// </summary>
    private Border ContentGrid()
    {
        var border = new Border
        {
            [Grid.RowProperty] = 1,
            CornerRadius = new CornerRadius(0, 0, 7, 7),
            Background = Application.Current!.FindResource("OnceColor-Grey") as SolidColorBrush,
        };

        var grid = new Grid
        {
            Margin = new Thickness(12, 10, 11, 18),
            ColumnDefinitions = new ColumnDefinitions("2*,*")
        };

        grid.Children.Add(SortedActionsList());
        grid.Children.Add(SortingTypeBorder());

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Right-hand panel with a description, the two sort radio buttons and the back and next
    /// buttons pinned to the bottom.
    /// </summary>
    private Border SortingTypeBorder()
    {
        var border = new Border
        {
            Margin = new Thickness(4, 0, 0, 0),
            Background = Application.Current?.FindResource("OnceColor-ButtonBackgroundDark") as SolidColorBrush,
            CornerRadius = new CornerRadius(11),
            [Grid.ColumnProperty] = 1
        };

        var grid = new Grid { Margin = new Thickness(18, 20, 18, 20), RowDefinitions = new RowDefinitions("Auto,Auto,*") };

        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 0,
            Margin = new Thickness(0, 0, 0, 16),
            FontSize = 12,
            Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold,
            Text = Labels.GetLabel("ExportOptionsDialog_SortDescription"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });

        var radioList = new StackPanel
        {
            Orientation = Orientation.Vertical,
            [Grid.RowProperty] = 1,
            Background = Brushes.Transparent
        };

        grid.Children.Add(radioList);


        // Both radio buttons share one GroupName, so checking one unchecks the other; each is
        // bound to its own view model property.
        var sortByTime = new RadioButton { GroupName = "sortType" };
        sortByTime.Bind(ToggleButton.IsCheckedProperty, new Binding("SortActionsByTime") { Source = vm });
        sortByTime.Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush;
        sortByTime.Cursor = new Cursor(StandardCursorType.Hand);
        sortByTime.Classes.Add("OnceExport");
        radioList.Children.Add(sortByTime);

        sortByTime.Content = new TextBlock
        {
            Text = Labels.GetLabel("ExportOptionsDialog_Label_SortByTime"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold
        };

        // Shows the checked choice in white and the other in GreyLight; a null IsChecked is
        // treated as unchecked.
        sortByTime.GetObservable(ToggleButton.IsCheckedProperty).Subscribe(isChecked =>
        {
            if (isChecked ?? false)
                sortByTime.Foreground = Brushes.White;
            else
                sortByTime.Foreground = Application.Current!.FindResource("OnceColor-GreyLight") as SolidColorBrush;
        });

        var sortByActionType = new RadioButton { GroupName = "sortType" };
        sortByActionType.Bind(ToggleButton.IsCheckedProperty, new Binding("SortActionsByType") { Source = vm });
        sortByActionType.Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush;
        sortByActionType.Cursor = new Cursor(StandardCursorType.Hand);
        sortByActionType.Margin = new Thickness(0, 0, 0, 0);
        sortByActionType.Classes.Add("OnceExport");
        radioList.Children.Add(sortByActionType);

        sortByActionType.Content = new TextBlock
        {
            Text = Labels.GetLabel("ExportOptionsDialog_Label_SortByCategory"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold
        };

        sortByActionType.GetObservable(ToggleButton.IsCheckedProperty).Subscribe(isChecked =>
        {
            if (isChecked ?? false)
                sortByActionType.Foreground = Brushes.White;
            else
                sortByActionType.Foreground = Application.Current!.FindResource("OnceColor-GreyLight") as SolidColorBrush;
        });

        // Placed in the star row and bottom-aligned, so the buttons stay at the panel's foot
        // whatever the radio list's height.
        var buttonsGrid = new Grid
        {
            [Grid.RowProperty] = 2,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 20, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };
        grid.Children.Add(buttonsGrid);

        // The commands are read from vm at build time, so vm must already be set when this method
        // runs.
        var backButton = new Button
        {
            [Grid.ColumnProperty] = 0,
            Content = Labels.GetLabel("ExportOptionsDialog_Button_Back"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = Brushes.Black,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 94,
            Height = 32,
            Command = vm.BackCommand
        };
        backButton.Classes.Add("Once-ButtonWhite");
        buttonsGrid.Children.Add(backButton);

        var nextButton = new Button
        {
            [Grid.ColumnProperty] = 1,
            Content = Labels.GetLabel("ExportOptionsDialog_Button_Next"),
            HorizontalAlignment = HorizontalAlignment.Right,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 94,
            Height = 32,
            Command = vm.NextCommand
        };
        nextButton.Classes.Add("Once-ButtonGreen");
        buttonsGrid.Children.Add(nextButton);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Builds the scrollable action list bound to the view model's SortedActionList and stores the
    /// list and its viewer in fields for the drag handlers. The scroll viewer replaces the grid as
    /// the border's child at the end.
    /// </summary>
    private Border SortedActionsList()
    {
        var border = new Border
        {
            Margin = new Thickness(0, 0, 4, 0),
            Background = Application.Current!.FindResource("OnceColor-ButtonBackgroundDark") as SolidColorBrush,
            CornerRadius = new CornerRadius(11),
            [Grid.ColumnProperty] = 0
        };

        var grid = new Grid { Margin = new Thickness(18, 6, 12, 6) };
        border.Child = grid;

        sortedItemsList = new ItemsControl
        {
            Background = Brushes.Transparent,
            [!ItemsControl.ItemsSourceProperty] = new Binding("SortedActionList") { Source = vm }
        };

        var actionQueueScroll = new ScrollViewer
        {
            MaxHeight = 538,
            Content = sortedItemsList,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        scrollViewer = actionQueueScroll;

        // Creates one row per DBVideoAction; the false argument turns off container recycling, so
        // each item gets its own row controls.
        sortedItemsList.ItemTemplate = new FuncDataTemplate<DBVideoAction>((action, _) =>
        {
            // Row 0 holds the content and row 1 the divider; MinHeight 51 is the 50 px row plus
            // the 1 px line.
            var b = new Grid { Margin = new Thickness(18, 0, 15, 0), RowDefinitions = new RowDefinitions("50, 1") };
            b.MinHeight = 51;
            b.Background = Brushes.Transparent;
            // Rows must accept drops so that a drop's Source resolves to a control inside a row,
            // whose DataContext is the target action.
            DragDrop.SetAllowDrop(b, true);

            var grid = new Grid();
            grid.ColumnDefinitions = new ColumnDefinitions("*,auto,Auto");
            grid[Grid.RowProperty] = 0;
            b.Children.Add(grid);

            var actionDetail = new Grid { VerticalAlignment = VerticalAlignment.Center, RowDefinitions = new RowDefinitions("*,*"), [Grid.ColumnProperty] = 0 };
            grid.Children.Add(actionDetail);

            // Type label and name are set once from the action, while the start and end times
            // below are bound and pass through TimeDoubleToString.
            actionDetail.Children.Add(new TextBlock
            {
                Text = action.ActionTypeLabel,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextWrapping = TextWrapping.Wrap,
                [Grid.RowProperty] = 0,
            });

            var actionName = new TextBlock
            {
                Text = action.ActionName,
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = Application.Current!.FindResource("OnceColor-GreyLight") as SolidColorBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
                [Grid.RowProperty] = 1,
            };
            actionDetail.Children.Add(actionName);

            var actionDuration = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, [Grid.ColumnProperty] = 1 };
            grid.Children.Add(actionDuration);

            var startTime = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("StartTime") { Source = action, Converter = TimeDoubleToString },
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Application.Current!.FindResource("OnceColor-GreyLight") as SolidColorBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            startTime.Classes.Add("actionTimeClass");
            actionDuration.Children.Add(startTime);

            var separator = new TextBlock
            {
                Text = " - ",
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Application.Current!.FindResource("OnceColor-GreyLight") as SolidColorBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            separator.Classes.Add("actionTimeClass");
            actionDuration.Children.Add(separator);

            var endTime = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("EndTime") { Source = action, Converter = TimeDoubleToString },
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Application.Current!.FindResource("OnceColor-GreyLight") as SolidColorBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            endTime.Classes.Add("actionTimeClass");
            actionDuration.Children.Add(endTime);

            // Drag Handle
            var dragHandle = new Border
            {
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [Grid.ColumnProperty] = 2,
                Width = 24,
                Height = 24,
                Margin = new Thickness(10, 0, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            // DragHandle DragHandle image icon object
            var handleImage = new Image
            {
                Source = StringToIImageResolver.Resolve("DragHandle|" + "OnceColor-GreyLight"),
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            dragHandle.Child = handleImage;

            dragHandle.PointerEntered += (s, e) =>
            {
                ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(handleImage, "OnceColor-White");
            };
            dragHandle.PointerExited += (s, e) =>
            {
                ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(handleImage, "OnceColor-GreyLight");
            };

            grid.Children.Add(dragHandle);

            // row hover effect
            b.PointerEntered += (s, e) =>
            {
                actionName.Foreground = Application.Current!.FindResource("OnceColor-White") as SolidColorBrush;
                startTime.Foreground = Application.Current!.FindResource("OnceColor-White") as SolidColorBrush;
                separator.Foreground = Application.Current!.FindResource("OnceColor-White") as SolidColorBrush;
                endTime.Foreground = Application.Current!.FindResource("OnceColor-White") as SolidColorBrush;
            };

            b.PointerExited += (s, e) =>
            {
                actionName.Foreground = Application.Current!.FindResource("OnceColor-GreyLight") as SolidColorBrush;
                startTime.Foreground = Application.Current!.FindResource("OnceColor-GreyLight") as SolidColorBrush;
                separator.Foreground = Application.Current!.FindResource("OnceColor-GreyLight") as SolidColorBrush;
                endTime.Foreground = Application.Current!.FindResource("OnceColor-GreyLight") as SolidColorBrush;
            };

            // One-pixel divider in the row's second row, beneath each action.
            b.Children.Add(new Grid { Height = 1, [Grid.RowProperty] = 1, Background = Application.Current!.FindResource("OnceColor-GreyTableLine") as SolidColorBrush });
            // A press on the row starts a drag at once; the release handler does nothing.
            b.PointerPressed += L_PointerPressed;
            b.PointerReleased += L_PointerReleased;
            return b;
        }, false);

        border.Child = actionQueueScroll;
        return border;
    }


    /// <summary>
    /// Loads a shared style file by avares URI into this control's styles.
    /// </summary>
    private void SetupStyles()
    {
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://AlraLia"))
        {
            Source = new Uri("avares://AlraLia/Resources/Views/DrawViewStyles.axaml")
        });
    }

    /// <summary>
    /// vm must be assigned before ConstructControl, since building the UI reads its commands and
    /// binds to it.
    /// </summary>
    private void ExportActionListView_Initialized(object sender, EventArgs e)
    {
        vm = DataContext as ExportAnalysisVideoDialogViewModel;
        ConstructControl();
    }

    public void L_PointerReleased(object sender, PointerReleasedEventArgs e)
    {
    }

    /// <summary>
    /// No movement threshold: any pointer press on a row, including a plain click, goes straight
    /// into a drag.
    /// </summary>
    public void L_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        DoDrag(sender, e);
    }

    /// <summary>
    /// Packs the pressed row's action into a drag payload. The sender is the row grid, whose
    /// DataContext is its item; if that is not a DBVideoAction, the payload object is null.
    /// </summary>
    private async void DoDrag(object sender, PointerPressedEventArgs e)
    {
        var dataTransfer = new DataTransfer();
        var action = (sender as Control)?.DataContext as DBVideoAction;

        var item = new DataTransferItem();
        item.Set(ActionDragFormat, action);
        // A text entry with the action name, or a fixed fallback when there is none, is added
        // beside the in-process object.
        item.Set(DataFormat.Text, action?.ActionName ?? "export-action");
        dataTransfer.Add(item);

        // Awaits the drag session; the drop itself is handled in Drop, not here.
        await DragDrop.DoDragDropAsync(e, dataTransfer, DragDropEffects.Move);
    }

    private void DragEnter(object sender, DragEventArgs e)
    {
    }

    /// <summary>
    /// Finds the target action from the DataContext of the control under the pointer. A TextBlock
    /// inside a row inherits the row's action, while a drop outside any row inherits a non-action
    /// DataContext and yields null.
    /// </summary>
    private void Drop(object sender, DragEventArgs e)
    {
        var action = (((RoutedEventArgs)e).Source as Control)?.DataContext as DBVideoAction;
        var payload = e.DataTransfer.TryGetValue(ActionDragFormat);

        // Goes through the list's inherited DataContext, checked by type on each drop, rather than
        // through the cached vm field.
        if (sortedItemsList != null && sortedItemsList.DataContext != null && sortedItemsList.DataContext is ExportAnalysisVideoDialogViewModel)
            (sortedItemsList.DataContext as ExportAnalysisVideoDialogViewModel).MoveAction(action, payload);
    }
}

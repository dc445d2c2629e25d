/*
 * Builds the explorer's toolbar buttons and its header row of column titles, and keeps their
 * colours, icons and sort indicators in step with state. Each icon is an Image whose Tag holds SVG
 * path data, so it can be redrawn in another colour. Each button is a Border around a fixed-size
 * Viewbox, with pointer handlers that swap its background. The header row adds one sort function
 * per sortable column, in the same order as the indices 0, 1 and 2 it gives those headers, and a
 * header click writes its index into mainFileExplorer.SortType before UpdateAllColumn restyles all
 * three headers. A pointer-press watcher moves focus off the search box when a press lands outside
 * it.
 */
namespace FileExplorer;

using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

// Main Host
public partial class FileExplorer_ : UserControl
{
    private void SearchFocusWatcher_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press on the search box or anything inside it keeps focus where it is.
        if (e.Source is Visual source && source.GetSelfAndVisualAncestors().Contains(searchBox))
        {
            return;
        }

        // Posting defers the focus change until the current press has been dispatched, so focus
        // changes that press makes happen first.
        Dispatcher.UIThread.Post(ReleaseSearchFocus, DispatcherPriority.Input);
    }

    /// <summary>
    /// Takes focus onto this control only if the search box still holds it; if the press already
    /// moved focus elsewhere, nothing changes.
    /// </summary>
    private void ReleaseSearchFocus()
    {
        if (!searchBox.IsFocused)
        {
            return;
        }

        Focus();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        DetachSearchFocusWatcher();
    }

    private Control FilterButton()
    {
        // Column 0 holds the filter toggle and column 1 the options button, which starts hidden.
        Grid buttonWrapper = new Grid()
        {
            ColumnDefinitions = new ColumnDefinitions("auto,auto"),
        };

        filterButtonImage = CreateImage(filterSVGData);
        // Passing false skips CreateButton's generic hover and press handlers, because this
        // button's background must also show whether any filter is checked; its own enter and exit
        // handlers call UpdateFilterToggleButtonUI instead.
        filterButton = CreateButton(filterButtonImage, buttonWidth, buttonHeight, buttonBorderThickness, false);
        filterButton.CornerRadius = new CornerRadius(buttonCellCornerRadius);
        // Sets all four border edges, since CreateButton leaves the left edge at zero.
        filterButton.BorderThickness = new Thickness(buttonBorderThickness);

        buttonWrapper.Children.Add(filterButton);

        filterButton.PointerEntered += (s, e) => UpdateFilterToggleButtonUI();
        filterButton.PointerExited += (s, e) => UpdateFilterToggleButtonUI();

        filterOptionsButtonImage = CreateImage(filterOptionsSVGData);
        filterOptionsButton = CreateButton(filterOptionsButtonImage, buttonWidth, buttonHeight, buttonBorderThickness);
        filterOptionsButton.CornerRadius = new CornerRadius(0, buttonCellCornerRadius, buttonCellCornerRadius, 0);
        filterOptionsButton.IsVisible = false;
        Grid.SetColumn(filterOptionsButton, 1);
        buttonWrapper.Children.Add(filterOptionsButton);

        // The vertical offset is half a button height, so with bottom-edge placement the list
        // opens a little below the buttons.
        filterOptionsListFlyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            VerticalOffset = buttonHeight / 2,
        };

        filterOptionsListPanel = new StackPanel
        {
            Margin = new Thickness(flyoutPadding),
        };

        filterOptionsListBorder = new Border
        {
            CornerRadius = new CornerRadius(flyoutCornerRadius),
            MinWidth = flyoutMinWidth,
            Child = filterOptionsListPanel,
        };

        filterOptionsListFlyout.Content = filterOptionsListBorder;

        return buttonWrapper;
    }

    /// <summary>
    /// isFilterActive is true once any child is checked, and false for an empty panel; every child
    /// is cast to CheckboxItem, so the panel must hold only those. For example, with one checked
    /// box and the pointer over the button the background becomes hoverAccentColor; with none
    /// checked and no pointer it is transparent.
    /// </summary>
    private void UpdateFilterToggleButtonUI()
    {
        isFilterActive = false;
        foreach (var child in filterOptionsListPanel.Children)
        {
            if (((CheckboxItem)child).IsChecked)
            {
                isFilterActive = true;
                break;
            }
        }

        if (isFilterActive)
        {
            filterButton.Background = new SolidColorBrush(filterButton.IsPointerOver ? hoverAccentColor : accentColor);
        }
        else
        {
            filterButton.Background = new SolidColorBrush(filterButton.IsPointerOver ? hoverBackgroundColor : Colors.Transparent);
        }
    }

    /// <summary>
    /// Back, forward, up and reload form one joined segment: back has left corners and a full
    /// border, the middle two keep CreateButton's border without a left edge so neighbouring lines
    /// are not doubled, and reload has right corners. The new-folder button stands apart after a 10
    /// px gap with its own rounding and border.
    /// </summary>
    private Control LeftButtonGroup()
    {
        StackPanel buttonContainer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
        };

        backButtonImage = CreateImage(leftArrowSVGData);
        backButton = CreateButton(backButtonImage, buttonWidth, buttonHeight, buttonBorderThickness);
        backButton.CornerRadius = new CornerRadius(buttonCellCornerRadius, 0, 0, buttonCellCornerRadius);
        backButton.BorderThickness = new Thickness(buttonBorderThickness);
        buttonContainer.Children.Add(backButton);

        forwardButtonImage = CreateImage(rightArrowSVGData);
        forwardButton = CreateButton(forwardButtonImage, buttonWidth, buttonHeight, buttonBorderThickness);
        buttonContainer.Children.Add(forwardButton);

        upButtonImage = CreateImage(folderUpSVGData);
        upButton = CreateButton(upButtonImage, buttonWidth, buttonHeight, buttonBorderThickness);
        buttonContainer.Children.Add(upButton);

        reloadButtonImage = CreateImage(refreshSVGData);
        reloadButton = CreateButton(reloadButtonImage, buttonWidth, buttonHeight, buttonBorderThickness);
        reloadButton.CornerRadius = new CornerRadius(0, buttonCellCornerRadius, buttonCellCornerRadius, 0);
        buttonContainer.Children.Add(reloadButton);

        newFolderImage = CreateImage(newFolderSVGData);
        newFolderButton = CreateButton(newFolderImage, buttonWidth, buttonHeight, buttonBorderThickness);
        newFolderButton.CornerRadius = new CornerRadius(buttonCellCornerRadius);
        newFolderButton.Margin = new Thickness(10, 0, 0, 0);
        newFolderButton.BorderThickness = new Thickness(buttonBorderThickness);
        buttonContainer.Children.Add(newFolderButton);

        return buttonContainer;
    }

    /// <summary>
    /// Keeping the path data in Tag lets UpdateIconImage redraw the same shape later in another
    /// colour.
    /// </summary>
    private Image CreateImage(string SVGdata)
    {
        Image image = new Image()
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0),
            Tag = SVGdata,
        };
        this.UpdateIconImage(image);
        return image;
    }

    private void UpdateIconImage(Image image)
    {
        // Enabled images are drawn in the primary text colour and disabled ones in the secondary
        // colour.
        if (image.IsEnabled)
        {
            this.UpdateIconImage(image, PrimaryTextColor);
        }
        else
        {
            this.UpdateIconImage(image, SecondaryTextColor);
        }
    }

    private void UpdateIconImage(Image image, Color color)
    {
        // Images with no path data, such as the sort icons from AddcolumnTitle, are left as they
        // are.
        if (image.Tag == null)
        {
            return;
        }
        string SvgPathDataString = (string)image.Tag;
        // Each call builds a new DrawingImage and replaces the previous source, rather than
        // changing the old brush.
        image.Source = new DrawingImage
        {
            Drawing = new GeometryDrawing
            {
                Brush = new SolidColorBrush(color),
                Geometry = StreamGeometry.Parse(SvgPathDataString),
            },
        };
    }

    /// <summary>
    /// The left border edge is zero so that buttons placed side by side share one dividing line;
    /// the first button of a group sets full thickness itself. Tag keeps the icon image.
    /// </summary>
    private Border CreateButton(Image data, double width, double height, double borderThickness, bool addEventHandlers = true)
    {
        // 这个一层Viewbox为了修复Image bitmap高斯模糊的问题
        Viewbox viewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            Width = buttonGlyphSize,
            Height = buttonGlyphSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = data,
        };

        Border button = new Border
        {
            Child = viewbox,
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            Background = Brushes.Transparent,
            BorderBrush = new SolidColorBrush(SecondaryTextColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(0, borderThickness, borderThickness, borderThickness),
            Tag = data,
        };

        if (!addEventHandlers)
        {
            return button;
        }

        // Hover colour shows only when the button is enabled.
        button.PointerEntered += (s, e) =>
        {
            if (button.IsEnabled)
            {
                button.Background = new SolidColorBrush(hoverBackgroundColor);
            }
        };
        button.PointerExited += (s, e) =>
        {
            button.Background = Brushes.Transparent;
        };
        // The accent background marks the pressed state until release or exit.
        button.PointerPressed += (s, e) =>
        {
            button.Background = new SolidColorBrush(accentColor);
        };
        // If the pointer is still over the button on release, it returns to the hover colour;
        // otherwise the exit handler has already made it transparent.
        button.PointerReleased += (s, e) =>
        {
            if (button.IsPointerOver)
            {
                button.Background = new SolidColorBrush(hoverBackgroundColor);
            }
        };

        return button;
    }

    // Column title
    public string NameColumnTitleText
    {
        // These properties read and write the TextBlocks assigned in LoadRow2, so they need
        // LoadRow2 to have run first.
        get => this.NameColumnTitle.Text;
        set => this.NameColumnTitle.Text = value;
    }

    public string DateCreatedColumnTitleText
    {
        get => this.DateCreatedColumnTitle.Text;
        set => this.DateCreatedColumnTitle.Text = value;
    }

    public string DateModifiedTitleText
    {
        get => this.DateModifiedColumnTitle.Text;
        set => this.DateModifiedColumnTitle.Text = value;
    }

    public string ExtraColumnTitleText
    {
        get => this.ExtraColumnTitle.Text;
        set => this.ExtraColumnTitle.Text = value;
    }

    public string MoreOptionsColumnTitleText
    {
        get => this.MoreOptionsColumnTitle.Text;
        set => this.MoreOptionsColumnTitle.Text = value;
    }

    private Grid LoadRow2()
    {
        // Sharing the entry theme's column definitions lines the headers up with the file rows
        // below.
        Grid row2 = new Grid
        {
            ColumnDefinitions = this.FileEntryTheme.ColumnDefinitions,
            Margin = new Thickness(10, 30, 10, 10),
        };

        // Sort function 0 orders by name, with creation time breaking ties between equal names.
        mainFileExplorer.SortFunctions.Add((list) => list.OrderBy(order => order.DisplayName).ThenBy(order => order.CreatedAt).ToList());
        var nameColumn = AddcolumnTitle("Name", 0);
        NameColumnGroup = nameColumn.title;
        NameColumnTitle = nameColumn.text;
        SortNameIcon = nameColumn.sortIcon;
        row2.Children.Add(NameColumnGroup);

        mainFileExplorer.SortFunctions.Add((list) => list.OrderBy(order => order.CreatedAt).ThenBy(order => order.DisplayName).ToList());
        var dateCreatedColumn = AddcolumnTitle("Date created", 1);
        DateCreatedColumnGroup = dateCreatedColumn.title;
        DateCreatedColumnTitle = dateCreatedColumn.text;
        // Together with the character-ellipsis trimming set in AddcolumnTitle, this caps how much
        // room a long title can take.
        DateCreatedColumnTitle.MaxWidth = 100;
        DateCreatedColumnTitle.Margin = new Thickness(1, 4, 0, 4);
        SortDateCreatedIcon = dateCreatedColumn.sortIcon;
        Grid.SetColumn(DateCreatedColumnGroup, 1);
        row2.Children.Add(DateCreatedColumnGroup);

        mainFileExplorer.SortFunctions.Add((list) => list.OrderBy(order => order.ModifiedAt).ThenBy(order => order.DisplayName).ToList());
        var dateModifiedColumn = AddcolumnTitle("Date Modified", 2);
        DateModifiedColumnGroup = dateModifiedColumn.title;
        DateModifiedColumnTitle = dateModifiedColumn.text;
        DateModifiedColumnTitle.MaxWidth = 130;
        SortDateModifiedIcon = dateModifiedColumn.sortIcon;
        Grid.SetColumn(DateModifiedColumnGroup, 2);
        row2.Children.Add(DateModifiedColumnGroup);

        // Index -1 gives a plain title with no sort icon and no click handling.
        var extraColumn = AddcolumnTitle("Resume", -1);
        ExtraColumnTitle = extraColumn.text;
        Grid.SetColumn(extraColumn.title, 3);
        row2.Children.Add(extraColumn.title);

        var moreOptionsColumn = AddcolumnTitle("More", -1);
        MoreOptionsColumnTitle = moreOptionsColumn.text;
        moreOptionsColumn.title.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(moreOptionsColumn.title, 4);
        row2.Children.Add(moreOptionsColumn.title);

        // The view starts on the date-created column with the flag true, so that header first
        // shows the Z-A glyph.
        mainFileExplorer.SortType = (1, true);
        // This sets the initial icon visibility and colours, since no pointer event has fired yet.
        this.UpdateAllColumn();

        return row2;
    }

    /// <summary>
    /// Returns the header grid, its text and its sort icon. For index -1 the icon is a bare Image
    /// that is never added to the grid.
    /// </summary>
    private (Control title, TextBlock text, Image sortIcon) AddcolumnTitle(string title, int sortAction)
    {
        Image sortIcon = new Image();
        Grid container = new()
        {
            ColumnDefinitions = new ColumnDefinitions("auto,auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        TextBlock textBlock = new TextBlock
        {
            Text = title,
            IsHitTestVisible = false,
            FontSize = 14,
            Margin = new Thickness(0, 4),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        container.Children.Add(textBlock);

        if (sortAction == -1)
        {
            return (container, textBlock, sortIcon);
        }

        // A transparent background, unlike a null one, makes the whole grid area receive pointer
        // events, not just the text.
        container.Background = Brushes.Transparent;
        container.IsHitTestVisible = true;

        int imageSize = 10;
        sortIcon = new Image
        {
            Width = imageSize,
            Height = imageSize,
            Margin = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false,
        };
        this.AddAnimationToImage(sortIcon);
        Grid.SetColumn(sortIcon, 1);
        container.Children.Add(sortIcon);

        container.PointerEntered += (s, e) => UpdateColumnTitle(container);
        container.PointerExited += (s, e) => UpdateColumnTitle(container);
        // Clicking the active column flips the direction flag; clicking another selects it with
        // the flag false. For example, from (1, true), a click on Name gives (0, false), and a
        // second click gives (0, true).
        container.PointerPressed += (s, e) =>
        {
            if (mainFileExplorer.SortType.Item1 == sortAction)
            {
                mainFileExplorer.SortType = (sortAction, !mainFileExplorer.SortType.Item2);
            }
            else
            {
                mainFileExplorer.SortType = (sortAction, false);
            }

            this.UpdateAllColumn();
        };

        return (container, textBlock, sortIcon);
    }

    /// <summary>
    /// The brush carries a colour transition, so colour changes made later in UpdateColumnTitle
    /// fade over IconTransitionDuration milliseconds. It starts transparent, so the icon fades in
    /// the first time it is coloured.
    /// </summary>
    private void AddAnimationToImage(Image imageIcon)
    {
        SolidColorBrush newgeo = new SolidColorBrush(Colors.Transparent);
        newgeo.Transitions = new Transitions
        {
            new ColorTransition()
            {
                Duration = TimeSpan.FromMilliseconds(IconTransitionDuration),
                Easing = new CubicEaseInOut(),
                Property = SolidColorBrush.ColorProperty
            },
        };

        // The glyph is picked from the current direction flag: true draws Z-A and false draws A-Z.
        imageIcon.Source = new DrawingImage
        {
            Drawing = new GeometryDrawing
            {
                Brush = newgeo,
                Geometry = StreamGeometry.Parse(mainFileExplorer.SortType.Item2 ? sortZASVG : sortAZSVG),
            },
        };
    }

    /// <summary>
    /// Only the three sortable headers are refreshed; the extra and more-options titles carry no
    /// sort state.
    /// </summary>
    private void UpdateAllColumn()
    {
        this.UpdateColumnTitle(NameColumnGroup);
        this.UpdateColumnTitle(DateCreatedColumnGroup);
        this.UpdateColumnTitle(DateModifiedColumnGroup);
    }

    /// <summary>
    /// Any control other than the name or date-created group is treated as the date-modified group,
    /// so only those three groups may be passed in.
    /// </summary>
    private void UpdateColumnTitle(Control column)
    {
        TextBlock textBlock;
        Image sortIcon;
        bool sortIconIsVisible = false;
        if (column == NameColumnGroup)
        {
            textBlock = NameColumnTitle;
            sortIcon = SortNameIcon;
            sortIconIsVisible = (mainFileExplorer.SortType.Item1 == 0);
        }
        else if (column == DateCreatedColumnGroup)
        {
            textBlock = DateCreatedColumnTitle;
            sortIcon = SortDateCreatedIcon;
            sortIconIsVisible = (mainFileExplorer.SortType.Item1 == 1);
        }
        else
        {
            textBlock = DateModifiedColumnTitle;
            sortIcon = SortDateModifiedIcon;
            sortIconIsVisible = (mainFileExplorer.SortType.Item1 == 2);
        }

        // Only the header whose index matches SortType.Item1 shows its icon; hidden icons skip the
        // brush and glyph update below.
        sortIcon.IsVisible = sortIconIsVisible;

        if (sortIcon.IsVisible &&
            sortIcon != null &&
            sortIcon.Source != null)
        {
            if (sortIcon.Source is DrawingImage drawingImage &&
                drawingImage != null &&
                drawingImage.Drawing != null)
            {
                if (drawingImage.Drawing is GeometryDrawing drawing)
                {
                    if (drawing.Brush is SolidColorBrush color)
                    {
                        // Changing Color on the existing brush, rather than assigning a new one,
                        // is what lets its colour transition run.
                        color.Color = column.IsPointerOver ? this.accentColor : this.secondaryTextColor;
                    }

                    // The geometry is rebuilt from the direction flag on every refresh, so the
                    // glyph follows direction changes.
                    drawing.Geometry = StreamGeometry.Parse(mainFileExplorer.SortType.Item2 ? this.sortZASVG : this.sortAZSVG);
                    sortIcon.InvalidateVisual();
                }
            }
        }

        // The text gets a new brush each time, so its colour changes at once without animation.
        textBlock.Foreground = new SolidColorBrush(column.IsPointerOver ? this.accentColor : this.primaryTextColor);
    }
}

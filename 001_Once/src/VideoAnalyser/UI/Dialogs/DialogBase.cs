/*
 * Builds a draggable dialog as an Avalonia user control with a header row and a content row, with
 * subclasses filling both. Nothing is built in the constructor. Each time a non-null DataContext
 * is assigned, ConstructControl creates a TranslateTransform, lets the subclass set size and
 * placement, loads shared styles, and builds the header and content grids. Size mirroring, drag
 * handlers and OnCreated are then hooked up. Dragging shifts the TranslateTransform by the pointer
 * delta and keeps the dialog inside its parent, or calls OnDragDetachRequested once it passes a
 * 30-pixel margin.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Dialogs;

/// <summary>
/// Subclasses must implement PopulateDialogContent and SetDialogDimensions; the remaining virtual
/// members are optional hooks.
/// </summary>
public abstract class DialogBase : UserControl
{
    /// <summary>
    /// Assigned only in ConstructControl, so it stays null until the first non-null DataContext,
    /// which is why the size observers test it.
    /// </summary>
    protected Grid MainGrid = null!;
    private Border ContentBorder = null!;
    private Grid ContentGrid = null!;
    private Border HeaderBorder = null!;
    private Grid HeaderContentGrid = null!;
    /// <summary>
    /// Each brush looks up a named application resource on every read and yields null if the
    /// resource is absent or is not a SolidColorBrush.
    /// </summary>
    protected static IBrush DialogContentBackgroundColor => Application.Current?.FindResource("OnceColor-Grey")
        as SolidColorBrush ?? null!;

    protected static IBrush DialogHeaderBackgroundColor =>
        Application.Current!.FindResource("OnceColor-ButtonBackgroundDark")
        as SolidColorBrush ?? null!;

    protected static IBrush HeaderTextBlockForeground =>
        Brushes.White;

    protected static IBrush LabelTextBlockForeground => Application.Current?.FindResource("OnceColor-GreyLight")
        as SolidColorBrush ?? null!;

    protected static IBrush CardBackground => Application.Current?.FindResource("OnceColor-GreyDark")
        as SolidColorBrush ?? null!;

    protected static IBrush InputFieldBackgroud => Application.Current?.FindResource("OnceColor-GreyDarkInputBackground")
        as SolidColorBrush ?? null!;

    protected static IBrush SeparatorLinesBrush => Application.Current?.FindResource("OnceColor-GreyInputBackground")
        as SolidColorBrush ?? null!;

    /// <summary>
    /// These layout values are virtual so a subclass can change header and content spacing without
    /// building the grids itself.
    /// </summary>
    protected virtual double TitleFontSize => 13;
    protected virtual double RegularTextFontSize => 12;
    protected virtual FontWeight DefaultFontWeight => FontWeight.SemiBold;
    protected virtual Thickness ContentMargin => new Thickness(12, 15, 12, 20);

    protected virtual Thickness HeaderContentMargin => new Thickness(16, 13, 11, 16);

    protected double ButtonMinWidth => 140;
    protected double ButtonMinHeight => 32;

    /// <summary>
    /// Stays empty when the constructor gets null or an empty string, and then no title text block
    /// is created.
    /// </summary>
    public string Title { get; } = string.Empty;

    /// <summary>
    /// Pointer position in the coordinates of the pressed control, recorded on press and used as
    /// the reference for every move delta.
    /// </summary>
    protected Point MoveStartPoint;

    public DialogBase(string? title = null)
    {
        if (!string.IsNullOrEmpty(title))
        {
            Title = title;
        }
        // The dialog stays invisible until SetUpPosition sets Opacity to 1, on Loaded, or at once
        // when a DataContext arrives after the dialog has loaded.
        Opacity = 0;

        // Content is rebuilt on every non-null DataContext, so replacing one data context with
        // another constructs a fresh grid tree and runs OnCreated again.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not null)
            {
                ConstructControl();
                // When the dialog is already loaded, Loaded will not fire for this assignment, so
                // it is made visible here directly.
                if (IsLoaded)
                {
                    SetUpPosition();
                }
                Loaded += (_, _) =>
                {
                    SetUpPosition();
                };
                UserControl_DimensionObservable();
                // Must run after ConstructControl because it attaches to the HeaderBorder just
                // created; before that it returns without effect.
                SetupPointerEventsForMovingTheControl();
                OnCreated();
            }
            else if (Content is not null)
            {
                // Clearing Content when the DataContext becomes null removes the dialog's visuals
                // until a new DataContext rebuilds them.
                Content = null;
            }
        };
    }

    /// <summary>
    /// Mirrors the dialog's size properties onto MainGrid. Unset Width and Height are NaN, which
    /// fails the greater-than-zero test, and zero, negative or infinite values are skipped.
    /// </summary>
    private void UserControl_DimensionObservable()
    {
        // MaxHeight is copied whenever positive, so an infinite MaxHeight passes through, unlike
        // the other four properties.
        this.GetObservable(MaxHeightProperty).Subscribe(maxHeight =>
        {
            if (maxHeight > 0 && MainGrid is not null)
                MainGrid.MaxHeight = maxHeight;
        });

        this.GetObservable(MaxWidthProperty).Subscribe(maxWidth =>
        {
            if (maxWidth > 0 && maxWidth != double.PositiveInfinity && MainGrid is not null)
                MainGrid.MaxWidth = maxWidth;
        });

        this.GetObservable(WidthProperty).Subscribe(width =>
        {
            if (width > 0 && width != double.PositiveInfinity && MainGrid is not null)
                MainGrid.Width = width;
        });

        this.GetObservable(MinWidthProperty).Subscribe(minWidth =>
        {
            if (minWidth > 0 && minWidth != double.PositiveInfinity && MainGrid is not null)
                MainGrid.MinWidth = minWidth;
        });

        this.GetObservable(HeightProperty).Subscribe(height =>
        {
            if (height > 0 && height != double.PositiveInfinity && MainGrid is not null)
                MainGrid.Height = height;
        });
    }

    private void SetUpPosition()
    {
        Opacity = 1;
    }

    private void SetupPointerEventsForMovingTheControl()
    {
        if (HeaderBorder is null) return;
        // Detaching first keeps the handlers from being attached twice if this runs again.
        RemovePointerEventrsFromHeader();
        HeaderBorder.PointerPressed += HeaderBorder_PointerPressed;
        HeaderBorder.PointerMoved += HeaderBorder_PointerMoved;
        HeaderBorder.PointerReleased += HeaderBorder_PointerReleased;
    }

    protected void RemovePointerEventrsFromHeader()
    {
        if (HeaderBorder is null) return;
        HeaderBorder.PointerPressed -= HeaderBorder_PointerPressed;
        HeaderBorder.PointerMoved -= HeaderBorder_PointerMoved;
        HeaderBorder.PointerReleased -= HeaderBorder_PointerReleased;
    }

    /// <summary>
    /// Lets subclasses make other controls act as drag handles; each handler is removed before
    /// being added, so repeated calls leave one subscription per event.
    /// </summary>
    protected void AddPointerEventsForMovingToControl(Control? control)
    {
        if (control is null) return;

        control.PointerPressed -= HeaderBorder_PointerPressed;
        control.PointerPressed += HeaderBorder_PointerPressed;

        control.PointerMoved -= HeaderBorder_PointerMoved;
        control.PointerMoved += HeaderBorder_PointerMoved;

        control.PointerReleased -= HeaderBorder_PointerReleased;
        control.PointerReleased += HeaderBorder_PointerReleased;
    }

    /// <summary>
    /// Marks the release handled so it stops here; the drag itself ends because moves require the
    /// left button to be held.
    /// </summary>
    protected virtual void HeaderBorder_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Drags only while the left button is held and the handle has a parent. The handle moves with
    /// the dialog's transform, so the pointer position relative to it returns to MoveStartPoint
    /// after each shift: press at (50,10), move to (53,8), delta (3,-2) moves the transform right 3
    /// and up 2, and the pointer is again at (50,10) on the handle.
    /// </summary>
    protected virtual void HeaderBorder_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (e.GetCurrentPoint(sender as Control).Properties.IsLeftButtonPressed &&
            (sender as Control)?.Parent is not null)
        {
            unchecked
            {
                e.Handled = true;
                Point currentPointer = e.GetCurrentPoint(sender as Control).Position;

                // The transform is created in ConstructControl; if RenderTransform is anything
                // other than a TranslateTransform, dragging does nothing.
                if (RenderTransform is not TranslateTransform transform) return;
                var delta = currentPointer - MoveStartPoint;

                transform.X += delta.X;
                transform.Y += delta.Y;

                if (Parent is not null)
                {
                    if (Parent is Control parentControl)
                    {
                        // Laid-out position plus translation gives where the dialog is currently
                        // drawn in parent coordinates.
                        double controlX = Bounds.X + transform.X;
                        double controlY = Bounds.Y + transform.Y;
                        double controlWidth = Bounds.Width;
                        double controlHeight = Bounds.Height;

                        var mousePositionInParentControl = e.GetPosition(parentControl);
                        // Detach is requested when the pointer leaves the parent or the dialog
                        // passes more than 30 pixels beyond a parent edge: with parent width 800
                        // and dialog width 300, controlX 520 gives a right edge of 820, inside the
                        // tolerance, while 540 gives 840 and requests detach.
                        if (mousePositionInParentControl.X < 0 || mousePositionInParentControl.X > parentControl.Bounds.Width ||
                            mousePositionInParentControl.Y < 0 || mousePositionInParentControl.Y > parentControl.Bounds.Height
                            ||
                            controlX < -30 || controlX + controlWidth > parentControl.Bounds.Width + 30 || controlY < -30 ||
                            controlY + controlHeight > parentControl.Bounds.Height + 30)
                        {
                            OnDragDetachRequested();
                        }
                        else
                        {
                            // Adjust control position to ensure it stays within the parent 
                            // Instead of jumping, adjust by the smallest amount needed
                            var adjustLeft = -controlX;
                            var adjustTop = -controlY;
                            // Within the tolerance the overshoot is removed: controlX of -20 gives
                            // adjustLeft 20, so transform.X grows by 20 and the left edge lands on
                            // 0. Left is tested before right and top before bottom, so at most one
                            // adjustment per axis applies on each move.
                            var adjustRight = controlX + controlWidth - parentControl.Bounds.Width;
                            var adjustBottom = controlY + controlHeight - parentControl.Bounds.Height;

                            // Only apply adjustment if control actually goes outside bounds
                            // Adjust left/right
                            if (adjustLeft > 0)
                            {
                                transform.X += adjustLeft; // Push right
                            }
                            else if (adjustRight > 0)
                            {
                                transform.X -= adjustRight; // Push left
                            }

                            // Adjust top/bottom
                            if (adjustTop > 0)
                            {
                                transform.Y += adjustTop; // Push down
                            }
                            else if (adjustBottom > 0)
                            {
                                transform.Y -= adjustBottom; // Push up
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Empty in the base, so past the tolerance the dialog simply stays where the pointer took it,
    /// without clamping.
    /// </summary>
    protected virtual void OnDragDetachRequested()
    {
    }

    /// <summary>
    /// Recording the press position makes the first move delta relative to the grab point rather
    /// than to the handle's origin.
    /// </summary>
    protected virtual void HeaderBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        MoveStartPoint = e.GetCurrentPoint(sender as Control).Position;
    }

    /// <summary>
    /// SetDialogDimensions and SetInitialPosition run before any child exists, so subclasses cannot
    /// use MainGrid there. The first row is fixed at 48 pixels for the header and the second sizes
    /// to the content.
    /// </summary>
    private void ConstructControl()
    {
        RenderTransform = new TranslateTransform();
        SetDialogDimensionsAndInitialPosition();
        SetupStyles();
        MainGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("48, Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Focusable = true,
            Background = Brushes.Transparent
        };

        ConstructHeader();
        MainGrid.Children.Add(HeaderBorder);

        ConstructContent();
        MainGrid.Children.Add(ContentBorder);

        Content = MainGrid;
    }

    /// <summary>
    /// Corners are rounded only at the top so the header joins the content border below, whose
    /// corners are rounded only at the bottom.
    /// </summary>
    private void ConstructHeader()
    {
        HeaderBorder = new Border
        {
            [Grid.RowProperty] = 0,
            CornerRadius = new CornerRadius(7, 7, 0, 0),
            Background = DialogHeaderBackgroundColor
        };

        HeaderContentGrid = new Grid
        {
            Margin = HeaderContentMargin
        };

        // Without a title the header grid stays empty, though subclasses can still add controls
        // through AddControlToHeaderContent.
        if (!string.IsNullOrEmpty(Title))
        {
            PopulateHeaderContent(HeaderContentGrid);
        }

        HeaderBorder.Child = HeaderContentGrid;
    }

    /// <summary>
    /// Clears earlier children and sets two columns: the title fills the first, and the
    /// sized-to-content second is the default index 1 used by AddControlToHeaderContent and
    /// AddCloseButtonToHeaderContent.
    /// </summary>
    protected virtual void PopulateHeaderContent(Grid headerContentGrid)
    {
        if (headerContentGrid is null) return;
        if (headerContentGrid.Children is not null && headerContentGrid.Children.Count > 0) headerContentGrid.Children.Clear();
        headerContentGrid.ColumnDefinitions = new($"*,Auto");
        headerContentGrid.Margin = HeaderContentMargin;

        if (!string.IsNullOrEmpty(Title))
        {
            headerContentGrid.Children.Add(new TextBlock
            {
                Text = Title,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                FontSize = TitleFontSize,
                FontWeight = DefaultFontWeight,
                Foreground = HeaderTextBlockForeground,
                [Grid.ColumnProperty] = 0
            });
        }
    }

    /// <summary>
    /// Does nothing before ConstructHeader has run; by the time PopulateDialogContent or OnCreated
    /// is called, the header grid exists.
    /// </summary>
    protected void AddControlToHeaderContent(Control control, int columnIndex = 1)
    {
        if (HeaderContentGrid is null || control is null) return;
        control[Grid.ColumnProperty] = columnIndex;
        HeaderContentGrid.Children.Add(control);
    }

    /// <summary>
    /// The 24-pixel transparent border gives a larger hit area than the 12-pixel icon; hovering it
    /// recolours the icon and pressing it invokes onClosePressed.
    /// </summary>
    protected void AddCloseButtonToHeaderContent(Action onClosePressed, int columnIndex = 1)
    {
        if (HeaderContentGrid is null) return;

        var closeButtonBorder = new Border
        {
            [Grid.ColumnProperty] = columnIndex,
            Background = Brushes.Transparent,
            Width = 24,
            Height = 24,
            Margin = new Thickness(10, 0, 0, 0)
        };

        HeaderContentGrid.Children.Add(closeButtonBorder);

        var closeButton = new Image
        {
            Source = StringToIImageResolver.Resolve($"DeleteAnalysisIcon|OnceColor-GreyLight"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Width = 12,
            Height = 12,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        closeButtonBorder.Child = closeButton;

        closeButtonBorder.PointerEntered += (_, _) =>
        {
            ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(closeButton, "OnceColor-White");
        };
        closeButtonBorder.PointerExited += (_, _) =>
        {
            ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(closeButton, "OnceColor-GreyLight");
        };
        // Fires on press rather than release and leaves the event unhandled.
        closeButtonBorder.PointerPressed += (_, _) =>
        {
            onClosePressed();
        };
    }

    /// <summary>
    /// PopulateDialogContent fills the inner grid before the grid is placed in the border, so the
    /// subclass layout is complete when the border joins MainGrid.
    /// </summary>
    private void ConstructContent()
    {
        ContentBorder = new Border
        {
            [Grid.RowProperty] = 1,
            CornerRadius = new CornerRadius(0, 0, 7, 7),
            Background = DialogContentBackgroundColor
        };

        ContentGrid = new Grid()
        {
            Margin = ContentMargin,
        };

        PopulateDialogContent(ContentGrid);

        ContentBorder.Child = ContentGrid;
    }

    /// <summary>
    /// Called once per construction with a new empty grid whose margin is ContentMargin.
    /// </summary>
    protected abstract void PopulateDialogContent(Grid contentGrid);

    private void SetDialogDimensionsAndInitialPosition()
    {
        SetDialogDimensions();
        SetInitialPosition();
    }

    /// <summary>
    /// The default centres the dialog in its parent; the drag translation is applied on top of this
    /// laid-out position.
    /// </summary>
    protected virtual void SetInitialPosition()
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// Runs before MainGrid exists; sizes set here on the dialog are copied to MainGrid when the
    /// size observers subscribe, since Avalonia observables emit the current value first.
    /// </summary>
    protected abstract void SetDialogDimensions();

    /// <summary>
    /// Last step of construction, called after the drag handlers are attached.
    /// </summary>
    protected virtual void OnCreated()
    {
    }

    /// <summary>
    /// Returns a new rounded border on each call; the caller sets its Child and places it.
    /// </summary>
    protected Border CreateCard()
    {
        return new Border
        {
            Background = CardBackground,
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(20, 20, 20, 16),
        };
    }

    /// <summary>
    /// Replaces the control's resource dictionary with one that merges the common resources, then
    /// appends the common styles to Styles.
    /// </summary>
    protected virtual void SetupStyles()
    {
        Resources = new ResourceDictionary
        {
            MergedDictionaries =
            {
                new ResourceInclude(new Uri("avares://AlraLia"))
                {
                    Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml")
                }
            }
        };

        Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
        {
            Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml")
        });
    }
}

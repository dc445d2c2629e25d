/*
 * Provides an Avalonia control for pairing points on a video frame with snap points on a terrain
 * preview and, from those pairs, fitting a homography for the current video time. Left clicks on
 * the control's canvas add or drag video points, and clicks on the terrain preview add terrain
 * points; right clicks remove the nearest point from both lists at the same index. Each edit calls
 * ComputeFieldMapping, which stores a new mapper in the FieldMapper's TemporalPointMapper once at
 * least four pairs exist and validation passes. Refresh must be called first, because it sets the
 * FieldMapper, video time and frame that every handler reads. RunAutomaticFieldMapping works on
 * its own: it detects keypoints in raw frame pixels, filters them with RANSAC and stores the
 * fitted mapping at the given time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Skia;
using Avalonia.Styling;
using Avalonia.Threading;
using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Logging;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.Localization;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Draws the video-point overlay on its own canvas and builds a separate control panel through
/// GetFieldMappingControls; VideoPoints[i] and TerrainPreviewPoints[i] form one correspondence, so
/// both lists are added to and removed from in step.
/// </summary>
public class FieldMappingToTerrainControl : UserControl
{
    // Region: Fields

    private static readonly SKPaint TextPaint = new SKPaint
    {
        Color = SKColors.White,
        TextAlign = SKTextAlign.Center,
        IsAntialias = true
    };

    /// <summary>
    /// Its Color is overwritten for each point in RenderToCanvas using Index2Color, so the red set
    /// here is only the starting value.
    /// </summary>
    private static readonly SKPaint VideoPointPaint = new SKPaint
    {
        Color = SKColors.Red,
        IsAntialias = true,
        Style = SKPaintStyle.Fill,
        StrokeWidth = 1
    };

    /// <summary>
    /// Stroke-only paint for the ring drawn around the hovered video point or the candidate snap
    /// point.
    /// </summary>
    private static readonly SKPaint HighlightedVideoPointPaint = new SKPaint
    {
        Color = SKColors.White,
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1
    };

    /// <summary>
    /// A homography needs four point pairs; ComputeFieldMapping rejects fewer and warns when
    /// exactly this many are used.
    /// </summary>
    private readonly int MinimalCorrespondences = 4;
    /// <summary>
    /// Kept so a later GetFieldMappingControls call can clear the old grid and detach the single
    /// TerrainPreviewControl before adding it again.
    /// </summary>
    private Grid symbolPreviewGrid;
    private Control btnConfirm;
    private Control btnReset;
    /// <summary>
    /// Settings panel for terrain type and size; while it is visible the point handlers refuse
    /// edits and the confirm and reset buttons are disabled.
    /// </summary>
    private FieldMappingOptions gridSettings;
    private TextBlock StatusDisplay;
    private readonly Canvas Canvas;
    private Action OnClose;
    private Action ShowFieldMappingGuide;
    /// <summary>
    /// Index into VideoPoints of the point being dragged; null when no drag is active.
    /// </summary>
    private int? DraggedPointIndex = null;
    /// <summary>
    /// Relative position the dragged point had when the press began, restored on release if the new
    /// homography fails.
    /// </summary>
    private SKPoint? DragStartedVideoPoint;
    /// <summary>
    /// Last pointer position in canvas pixels, read by RenderToCanvas to draw hover highlights.
    /// </summary>
    private (float, float)? LastMousePosition;

    /// <summary>
    /// Two video times closer than this count as the same frame in Refresh, so the status message
    /// is kept.
    /// </summary>
    private const double FrameChangeTimeTolerance = 0.000001;

    /// <summary>
    /// Pixel radius on the canvas within which a press grabs an existing video point and a hover
    /// ring is drawn.
    /// </summary>
    private const double __CLOSENESS_THRESHOLD__ = 16;

    /// <summary>
    /// Twelve colors; Index2Color wraps point indices over them, so point 13 reuses the second
    /// entry.
    /// </summary>
    private static readonly SKColor[] DistinctColors = new SKColor[]
    {
            new SKColor(253, 0, 0),        // red
            new SKColor(255, 230, 0),
            new SKColor(0, 99, 255),        // blue
            new SKColor(255, 122, 0),    // orange
            new SKColor(255, 0, 225),
            new SKColor(0, 253, 239),
            new SKColor(168, 28, 202),
            new SKColor(165, 255, 0),
            new SKColor(0, 94, 153),
            new SKColor(224, 182, 255),
            new SKColor(186, 107, 107),
            new SKColor(248, 216, 79),
    };

    /// <summary>
    /// Terrain points in preview pixels; ComputeFieldMapping divides them by MetersToPreviewPixels
    /// to get meters.
    /// </summary>
    private readonly List<SKPoint> TerrainPreviewPoints = new();
    /// <summary>
    /// Video points in relative coordinates in [0;1], converted to canvas pixels with
    /// AbsolutePositionOnVideo when drawn or hit-tested.
    /// </summary>
    private readonly List<SKPoint> VideoPoints = new();
    private FieldMapper FieldMapper = null;
    /// <summary>
    /// Starts at -1 so the first Refresh, which sees a negative time, does not clear the startup
    /// message.
    /// </summary>
    private double VideoTime = -1;
    private SKBitmap Frame;
    private readonly FieldMappingTerrainPreviewControl TerrainPreviewControl;
    private static readonly ILogger<FieldMappingToTerrainControl> AutomapperLogger = new DefaultLogger<FieldMappingToTerrainControl>();
    /// <summary>
    /// Guards the static Detector, since RunAutomaticFieldMapping is static and may be reached from
    /// several instances or threads.
    /// </summary>
    private static readonly Lock lock_RunAutomaticFieldMapping = new Lock();

    /// <summary>
    /// Created lazily and reused while the model path stays the same; replaced when the terrain
    /// type needs another model file.
    /// </summary>
    private static Once.VideoAnalyser.AI.KeypointDetector Detector = null;

    // Region: Constructors

    public FieldMappingToTerrainControl()
    {
        // The canvas is the control's whole content; pointer positions are read relative to it and
        // video points are scaled to its Bounds.
        Canvas = new Canvas
        {
            IsHitTestVisible = true,
            Name = "canvas"
        };

        TerrainPreviewControl = new FieldMappingTerrainPreviewControl();

        // BuildUI sets Content to the canvas, so the canvas must be created before this call.
        BuildUI();

        // The preview reads the live list through this delegate, so it sees additions and removals
        // without being handed a copy.
        TerrainPreviewControl.GetPoints = () => TerrainPreviewPoints;
        TerrainPreviewControl.PointerPressed += TerrainPreviewControl_PointerPressed;
        // Tunnel routing lets these handlers see pointer events before child elements do; each
        // handler then marks the event handled.
        AddHandler(InputElement.PointerPressedEvent, TerrainCanvas_PointerPressed, RoutingStrategies.Tunnel, false);
        AddHandler(InputElement.PointerReleasedEvent, TerrainCanvas_PointerReleased, RoutingStrategies.Tunnel, false);
        AddHandler(InputElement.PointerMovedEvent, TerrainCanvas_PointerMoved, RoutingStrategies.Tunnel, false);

        // Every time the control becomes visible the points are reloaded from the FieldMapper,
        // discarding any unsaved edits in the two lists.
        this.GetObservable(IsVisibleProperty).Subscribe(isVisible =>
        {
            if (isVisible)
                LoadPointsFromFieldMapper();
        });

        // The key is turned into localized text by DisplayMessage, which has no effect until
        // GetFieldMappingControls has created StatusDisplay.
        DisplayMessage("FieldMapping_Init", Colors.LightGreen);
    }

    // Region: UI

    private void BuildUI()
    {
        // Pulls in shared resources and styles from the application assembly so the buttons can
        // look up their brushes and icon names.
        Resources.MergedDictionaries.Add(new ResourceDictionary()
        {
            MergedDictionaries =
                {
                    new ResourceInclude(new Uri("avares://AlraLia"))
                    {
                        Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml")
                    }
                }
        });

        Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
        {
            Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml")
        });

        Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
        {
            Source = new Uri("avares://AlraLia/Resources/Views/DrawViewStyles.axaml")
        });

        // Shrinks the text box inside any NumericUpDown under this control, which covers the size
        // fields of the settings panel.
        Styles.Add(
            new Style(x => x.OfType<NumericUpDown>().Descendant().OfType<TextBox>().Name("PART_TextBox"))
            {
                Setters =
                {
                    new Setter(HeightProperty, 20.0),
                    new Setter(FontSizeProperty, 10.0),
                    new Setter(PaddingProperty, new Thickness(30)),
                }
            });

        this.Content = Canvas;
    }

    /// <summary>
    /// Builds a panel that is returned to the caller instead of being added to this control. Its
    /// four rows are the terrain preview, the button bar, the hidden settings panel and the status
    /// text; the fields it sets are used by the handlers later.
    /// </summary>
    public Control GetFieldMappingControls()
    {
        var viewParentGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("auto, auto, auto, auto"),
            Background = Brushes.Transparent,
            Focusable = true,
        };

        // A control can have only one parent, so the preview is removed from the grid of an
        // earlier call before it goes into the new one.
        if (symbolPreviewGrid != null)
        {
            symbolPreviewGrid.Children.Clear();
        }
        symbolPreviewGrid = new Grid
        {
            Name = "symbolPreviewGrid",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0),
        };
        Grid.SetRow(symbolPreviewGrid, 0);
        viewParentGrid.Children.Add(symbolPreviewGrid);

        symbolPreviewGrid.Children.Add(TerrainPreviewControl);

        var functionalityGrid = new Grid
        {
            Name = "functionalityGrid",
            Margin = new Thickness(10, 5, 10, 0),
        };
        Grid.SetRow(functionalityGrid, 1);
        viewParentGrid.Children.Add(functionalityGrid);
        var functionalityGridMiddleSpacerRow = new Grid();
        // A 12:1 star split gives the action buttons almost the whole width and leaves a narrow
        // right column for the help button.
        functionalityGridMiddleSpacerRow.ColumnDefinitions.Add(new ColumnDefinition(12, GridUnitType.Star));
        functionalityGridMiddleSpacerRow.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        functionalityGrid.Children.Add(functionalityGridMiddleSpacerRow);


        var functionalityGridLeft = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(30, 0, 0, 0),
        };
        Grid.SetColumn(functionalityGridLeft, 0);
        functionalityGridMiddleSpacerRow.Children.Add(functionalityGridLeft);
        functionalityGridLeft.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        functionalityGridLeft.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        functionalityGridLeft.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        functionalityGridLeft.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        // Brushes come from application resources through null-conditional lookups, so a missing
        // resource leaves the background null and does not throw.
        btnConfirm = CreateButtonControl(Labels.GetLabel("FieldMapping_AcceptButton_Content"), "Checkmark", "OnceColor-White", "OnceColor-GreyInputForeground", Avalonia.Application.Current?.FindResource("OnceColor-Green") as IBrush, Avalonia.Application.Current?.FindResource("OnceColor-GreenSelected") as IBrush);
        btnConfirm.PointerPressed += Confirm_PointerPressed;
        Grid.SetColumn(btnConfirm, 0);
        functionalityGridLeft.Children.Add(btnConfirm);

        btnReset = CreateButtonControl(Labels.GetLabel("FieldMapping_ResetButton_Content"), "UndoIcon", "OnceColor-GreyLight", "OnceColor-Green", Avalonia.Application.Current?.FindResource("OnceColor-White") as IBrush, Avalonia.Application.Current?.FindResource("OnceColor-GreyInputForeground") as IBrush);
        btnReset.PointerPressed += BtnReset_PointerPressed;

        Grid.SetColumn(btnReset, 1);
        functionalityGridLeft.Children.Add(btnReset);

        var btnSettings = CreateButtonControl(Labels.GetLabel("FieldMapping_SettingsButton_Content"), "SettingsIcon", "OnceColor-GreyLight", "OnceColor-Green", Avalonia.Application.Current?.FindResource("OnceColor-White") as IBrush, Avalonia.Application.Current?.FindResource("OnceColor-GreyInputForeground") as IBrush);
        btnSettings.PointerPressed += BtnSettings_PointerPressed;
        Grid.SetColumn(btnSettings, 2);
        functionalityGridLeft.Children.Add(btnSettings);


        // Literal hex colors are passed here in place of resource keys; the ImageControl Source
        // string is built from whichever value is given.
        var btnAutomapper = CreateButtonControl(Labels.GetLabel("FieldMapping_AutomapperButtonText"), "ChromakeyIcon", "#FF0000", "#FF0000", Avalonia.Application.Current?.FindResource("OnceColor-White") as IBrush, Avalonia.Application.Current?.FindResource("OnceColor-GreyInputForeground") as IBrush);
        btnAutomapper.PointerPressed += BtnAutomapperForFrame_PointerPressed;
        Grid.SetColumn(btnAutomapper, 3);
        functionalityGridLeft.Children.Add(btnAutomapper);

        var functionalityGridRight = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(functionalityGridRight, 1);
        functionalityGridMiddleSpacerRow.Children.Add(functionalityGridRight);

        var btnQuestion = CreateButtonControl(string.Empty, "QuestionmarkIcon", "OnceColor-White", "OnceColor-GreyInputForeground", Avalonia.Application.Current?.FindResource("OnceColor-GreyDarkInputBackground") as IBrush, Avalonia.Application.Current?.FindResource("OnceColor-GreyMediumLight") as IBrush);
        btnQuestion.PointerPressed += ShowFieldMappingGuideDialog_PointerPressed;
        functionalityGridRight.Children.Add(btnQuestion);

        // Starts hidden; ToggleFieldMappingSettingsVisibility shows it and fills it with the
        // current FieldMapper values.
        gridSettings = new FieldMappingOptions
        {
            Name = "gridSettings",
            Margin = new Thickness(20, 5, 10, 0),
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }; 
        Grid.SetRow(gridSettings, 2);
        // Accepting settings goes through TryChangeTerrain, which may clear every point and ask
        // for confirmation.
        gridSettings.btnAcceptChanges.PointerPressed += BtnAcceptChanges_PointerPressed;
        viewParentGrid.Children.Add(gridSettings);

        var spacerRow = new Grid();
        Grid.SetRow(spacerRow, 3);
        viewParentGrid.Children.Add(spacerRow);

        // The status text sits in the last row, which otherwise only adds space.
        var gridStatusDisplay = spacerRow;

        StatusDisplay = new TextBlock
        {
            Name = "StatusDisplay",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 5),
            IsVisible = false,
            Text = "",
        };
        gridStatusDisplay.Children.Add(StatusDisplay);

        return viewParentGrid;
    }

    /// <summary>
    /// Returns a Border that acts as a button: callers subscribe to its PointerPressed, and hover
    /// swaps both the icon color and the background.
    /// </summary>
    private Control CreateButtonControl(string text, string icon, string iconColor, string iconHoverColor, IBrush buttonColor, IBrush buttonHoverColor)
    {
        var rootBorder = new Border()
        {
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(5),
            VerticalAlignment = VerticalAlignment.Center,
            Background = buttonColor
        };

        // Hit testing is off on the inner grid so pointer events land on the Border, keeping hover
        // and press behaviour consistent over the icon and the text.
        var contentGrid = new Grid()
        {
            ColumnDefinitions = new ColumnDefinitions("*,auto"),
            Margin = new Thickness(7, 7),
            IsHitTestVisible = false
        };

        rootBorder.Child = contentGrid;

        var imageIcon = new ImageControl()
        {
            Height = 14,
            Width = 14,
            Source = $"{icon}|{iconColor}"
        };

        contentGrid.Children.Add(imageIcon);

        var textControl = new TextBlock()
        {
            Text = text,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 0, 0, 0),
        };

        Grid.SetColumn(textControl, 1);

        // An empty label yields an icon-only button, as used for the help button.
        if (text != string.Empty)
            contentGrid.Children.Add(textControl);

        rootBorder.PointerEntered += (s, e) =>
        {
            imageIcon.Source = $"{icon}|{iconHoverColor}";
            rootBorder.Background = buttonHoverColor;
        };

        rootBorder.PointerExited += (s, e) =>
        {
            imageIcon.Source = $"{icon}|{iconColor}";
            rootBorder.Background = buttonColor;
        };

        return rootBorder;
    }

    // Region: Callbacks

    private unsafe void BtnAutomapperForFrame_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (FieldMapper is null) return;

        if (Frame is null)
        {
            DisplayMessage("Automapping: frame is null", Colors.Red);
            return;
        }

        SKBitmap frame = new SKBitmap(new SKImageInfo(Frame.Width, Frame.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        using SKCanvas canvas = new SKCanvas(frame);
        // Drawing the source into the new bitmap converts whatever color type Frame has into the
        // layout named in the SKImageInfo.
        canvas.DrawBitmap(Frame, 0, 0);

        // The raw pointer is valid only while the bitmap is alive; RunAutomaticFieldMapping uses
        // it synchronously, together with RowBytes as the row stride.
        byte* ptr = (byte*)frame.GetPixels().ToPointer();

        // An empty result means success; anything else is a label key or message, run through
        // Labels.GetLabel for display.
        string outcome = RunAutomaticFieldMapping(FieldMapper, ptr, frame.Height, frame.Width, frame.RowBytes, VideoTime);
        if (!string.IsNullOrEmpty(outcome))
        {
            DisplayMessage(Labels.GetLabel("FieldMapping_Automapping_Failed") + "\n(" + Labels.GetLabel(outcome) + ")", Colors.Red);
            return;
        }

        // The automapper stores the mapper in FieldMapper, so the lists are rebuilt from
        // GetPairedPoints to show the points it used.
        LoadPointsFromFieldMapper();
    }

    /// <summary>
    /// Validates the settings panel and applies the selected terrain; a null selection becomes an
    /// empty type string, which differs from any set type and counts as a change.
    /// </summary>
    private void BtnAcceptChanges_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (gridSettings is null) return;

        string errorMsg = gridSettings.ValidateData();
        if (!string.IsNullOrEmpty(errorMsg))
        {
            DisplayMessage(errorMsg, Colors.Red);
            return;
        }

        var selectedTerrainType = (string)gridSettings.TerrainTypeSelector?.SelectedItem ?? string.Empty;
        TryChangeTerrain(selectedTerrainType, gridSettings.FieldWidth, gridSettings.FieldHeight);
        e.Handled = true;
    }

    private void BtnSettings_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // An empty message hides the status line before the panel is toggled.
        DisplayMessage("", Colors.LightGreen);
        ToggleFieldMappingSettingsVisibility();
        e.Handled = true;
    }

    /// <summary>
    /// Shows or hides the settings panel. Each call first copies the FieldMapper's type, width and
    /// height into it, so reopening discards values that were never accepted.
    /// </summary>
    private void ToggleFieldMappingSettingsVisibility()
    {
        if (FieldMapper is null || gridSettings is null) return;

        string currentType = FieldMapper.Type;
        gridSettings.UpdateSettingsValue(currentType, (decimal)FieldMapper.Width, (decimal)FieldMapper.Height);

        if (!gridSettings.IsVisible)
        {
            gridSettings.IsVisible = true;
            // Confirm and reset are dimmed while settings are open, so points cannot be reset or
            // the module closed mid-edit.
            if (btnConfirm is not null)
            {
                btnConfirm.IsEnabled = false;
                btnConfirm.Opacity = 0.7;
            }
            if (btnReset is not null)
            {
                btnReset.IsEnabled = false;
                btnReset.Opacity = 0.7;
            }
            gridSettings.IsEnabled = true;
        }
        else
        {
            gridSettings.IsVisible = false;
            if (btnConfirm is not null)
                btnConfirm.IsEnabled = true;
            if (btnConfirm is not null)
                btnConfirm.Opacity = 1;
            if (btnReset is not null)
                btnReset.IsEnabled = true;
            if (btnReset is not null)
                btnReset.Opacity = 1;
            gridSettings.IsEnabled = false;
        }
    }

    /// <summary>
    /// Empty text hides the status line; any other text is passed through Labels.GetLabel, so
    /// callers may pass either a label key or literal text.
    /// </summary>
    private void DisplayMessage(string m, Color color)
    {
        if (string.IsNullOrEmpty(m))
        {
            if (StatusDisplay is not null)
                StatusDisplay.Text = "";
            if (StatusDisplay is not null)
                StatusDisplay.IsVisible = false;
        }
        else
        {
            if (StatusDisplay is not null)
                StatusDisplay.Text = Labels.GetLabel(m);
            if (StatusDisplay is not null)
                StatusDisplay.IsVisible = true;
        }

        // The color is applied even when hiding, so the next message shows in this color until
        // another call sets one.
        if (StatusDisplay is not null) StatusDisplay.Foreground = new SolidColorBrush(color, 1.0);
    }

    /// <summary>
    /// Clears the display message on the UI thread.
    /// </summary>
    private void ClearMessage()
    {
        // Can be called from non-UI threads, so the update is posted to the dispatcher when
        // needed.
        if (Dispatcher.UIThread.CheckAccess())
        {
            if (StatusDisplay is not null)
                StatusDisplay.Text = "";
            if (StatusDisplay is not null)
                StatusDisplay.IsVisible = false;
        }
        else
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (StatusDisplay is not null)
                    StatusDisplay.Text = "";
                if (StatusDisplay is not null)
                    StatusDisplay.IsVisible = false;
            });
        }
    }

    // This method loads the existing field mapping from the field mapper
    // All terrain data (points meters, terrain image) are set up here
    // All drawing GUI is prepared here
    public void Refresh(double videoTime, FieldMapper fm, Action onClose, Action showFieldMappingGuide, SKBitmap frame = null)
    {
        // The message is cleared only after the time really changes; for example, moving from 12.0
        // to 12.0000005 keeps it, and the first call sees VideoTime = -1 and skips the check.
        if (VideoTime >= 0 && Math.Abs(videoTime - VideoTime) > FrameChangeTimeTolerance)
            ClearMessage();

        VideoTime = videoTime;
        FieldMapper = fm;
        TerrainPreviewControl.FieldMapper = fm;
        OnClose = onClose;
        ShowFieldMappingGuide = showFieldMappingGuide;
        Frame = frame;

        // The terrain is set again on every refresh with a no-op callback, so nothing is cleared
        // here, unlike in TryChangeTerrain.
        TerrainPreviewControl.SetTerrain(type: fm.Type, fm.Width, fm.Height, ()=> { return; });

        LoadPointsFromFieldMapper();

        // Posted so the preview repaints after the current layout pass with the new terrain and
        // points.
        Dispatcher.UIThread.Post(() => { TerrainPreviewControl.InvalidateVisual(); }, default);
    }

    /// <summary>
    /// Rebuilds both lists from the FieldMapper's stored pairs at VideoTime. Terrain meters are
    /// scaled to preview pixels, and the video coordinates are already relative.
    /// </summary>
    private void LoadPointsFromFieldMapper()
    {
        VideoPoints.Clear();
        TerrainPreviewPoints.Clear();

        if (FieldMapper is null) return;
        var pairs = FieldMapper.GetPairedPoints(VideoTime);

        foreach (var (videoX, videoY, terrainX, terrainY) in pairs)
        {
            // Pairs whose video point falls outside the frame are skipped as a whole, so the two
            // lists keep the same length and order.
            if (videoX < 0 || videoX > 1 || videoY < 0 || videoY > 1)
                continue;
            TerrainPreviewPoints.Add(new SKPoint((float)terrainX * TerrainPreviewControl.MetersToPreviewPixels, (float)terrainY * TerrainPreviewControl.MetersToPreviewPixels));
            VideoPoints.Add(new SKPoint((float)videoX, (float)videoY));
        }
    }

    private void ShowFieldMappingGuideDialog_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        ShowFieldMappingGuide?.Invoke();
    }

    /// <summary>
    /// Left click adds a terrain point, snapped to the nearest snap point within twice the scaled
    /// selection radius; right click removes the terrain point under the pointer together with the
    /// video point at the same index.
    /// </summary>
    private void TerrainPreviewControl_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;

        if (gridSettings != null && gridSettings.IsVisible)
        {
            DisplayMessage("FieldMapping_CannotAddRemovePointsIfSettingsVisible", Colors.Red);
            return;
        }

        var relativePos = e.GetPosition(TerrainPreviewControl).ToSKPoint();
        if (e.GetCurrentPoint(sender as Control).Properties.IsRightButtonPressed)
        {
            if (TerrainPreviewPoints.Count <= 0)
                return;

            // Terrain points are already in preview pixels, so no conversion is asked for; the hit
            // radius is 1.5 times the scaled selection radius.
            int index = FindBestFitPoint(
                TerrainPreviewPoints,
                FieldMappingTerrainPreviewControl.selectedPointCircleRadius * TerrainPreviewControl.MetersToPreviewPixelsUIScale * 1.5f,
                relativePos,
                false);

            // With no point close enough, the most recently added pair is removed.
            if (index == -1)
                index = TerrainPreviewPoints.Count - 1;

            TerrainPreviewPoints.RemoveAt(index);
            DisplayMessage("FieldMapping_TerrainPreviewPointRemoved", Colors.LightGreen);
            // Removes the partner only if the video list is long enough, because the two lists can
            // differ in length while points are being placed.
            if (VideoPoints.Count() >= index + 1)
                VideoPoints.RemoveAt(index);

            Dispatcher.UIThread.Post(TerrainPreviewControl.InvalidateVisual, DispatcherPriority.Background);

            ComputeFieldMapping();
            return;
        }

        SKPoint clickedAbsolutePosition = relativePos;
        // Snapping starts with a radius of twice the scaled selection radius and shrinks it to
        // each closer match, so the nearest snap point in range wins; if none is in range the raw
        // click position is kept.
        float bestDistance = FieldMappingTerrainPreviewControl.selectedPointCircleRadius * TerrainPreviewControl.MetersToPreviewPixelsUIScale * 2;
        foreach (var (snapX, snapY) in TerrainPreviewControl.SnapPoints)
        {
            SKPoint snapAbsolutePos = new SKPoint(snapX, snapY);
            if (SKPoint.Distance(snapAbsolutePos, relativePos) < bestDistance)
            {
                clickedAbsolutePosition = snapAbsolutePos;
                bestDistance = SKPoint.Distance(snapAbsolutePos, relativePos);
            }
        }

        // The same snap point cannot be added twice, since each terrain point must form a distinct
        // correspondence.
        if (TerrainPreviewPoints.Contains(clickedAbsolutePosition)) return;

        TerrainPreviewPoints.Add(clickedAbsolutePosition);
        DisplayMessage("FieldMapping_TerrainPreviewPointAdded", Colors.LightGreen);

        Dispatcher.UIThread.Post(TerrainPreviewControl.InvalidateVisual, DispatcherPriority.Background);

        // This runs even below four pairs; it then only shows the message asking for more
        // correspondences.
        ComputeFieldMapping();
    }

    /// <summary>
    /// Canvas press: right click removes the nearest video point and its terrain partner; left
    /// click near an existing point starts a drag; otherwise a new video point is added, and if a
    /// free snap point projects near the click it becomes the partner and the new point is dragged
    /// at once.
    /// </summary>
    private void TerrainCanvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        if (gridSettings != null && gridSettings.IsVisible)
        {
            DisplayMessage("FieldMapping_CannotAddRemovePointsIfSettingsVisible", Colors.Red);
            return;
        }

        var canvas = Canvas;
        var clickAbsolutePosition = e.GetPosition(canvas).ToSKPoint();
        if (e.GetCurrentPoint(sender as Control).Properties.IsRightButtonPressed)
        {
            if (VideoPoints.Count <= 0)
                return;

            // The hit radius here is 8 canvas pixels, half the threshold used to start a drag.
            int index = FindBestFitPoint(VideoPoints, 8, clickAbsolutePosition, true);

            if (index == -1)
                index = VideoPoints.Count - 1;

            VideoPoints.RemoveAt(index);
            DisplayMessage("FieldMapping_VideoPointRemoved", Colors.LightGreen);
            if (TerrainPreviewPoints.Count() >= index + 1)
                TerrainPreviewPoints.RemoveAt(index);

            Dispatcher.UIThread.Post(canvas.InvalidateVisual, DispatcherPriority.Background);

            ComputeFieldMapping();
            return;
        }

        // Video points are stored relative, so they are scaled to canvas pixels before the
        // distance test.
        int closest = FindBestFitPoint(VideoPoints, __CLOSENESS_THRESHOLD__, clickAbsolutePosition, true);

        // If close to existing point => start drag
        if (closest != -1)
        {
            DraggedPointIndex = closest;
            DragStartedVideoPoint = VideoPoints[closest];
            // Capturing the pointer keeps move and release events coming to this control even when
            // the pointer leaves it during the drag.
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }

        // Otherwise add a new point
        (int closest_terrainImpl, SKPoint closest_terrainImpl_AbsolutePos) = FindBestVideoFitPoint(clickAbsolutePosition);
        if (VideoPoints.Contains(clickAbsolutePosition)) return;
        // The point is stored in [0;1] relative form; for example, a click at (400, 225) on an
        // 800x450 canvas becomes (0.5, 0.5).
        VideoPoints.Add(RelativePositionOnVideo(clickAbsolutePosition));
        DisplayMessage("FieldMapping_VideoPointAdded", Colors.LightGreen);
        if (closest_terrainImpl != -1)
        {
            // start dragging that new point
            DraggedPointIndex = VideoPoints.Count - 1;
            DragStartedVideoPoint = VideoPoints[DraggedPointIndex.Value];
            e.Pointer.Capture(this);

            // The snap point's preview-pixel position becomes the new terrain partner, appended at
            // the same index as the new video point.
            var (snap_x, snap_y) = TerrainPreviewControl.SnapPoints[closest_terrainImpl];
            SKPoint snapAbsolutePos = new SKPoint(snap_x, snap_y);
            TerrainPreviewPoints.Add(snapAbsolutePos);
        }

        Dispatcher.UIThread.Post(canvas.InvalidateVisual, DispatcherPriority.Background);

        ComputeFieldMapping();
    }

    /// <summary>
    /// Finds the best terrain preview image snap point that is close to and corresponds to the video point below the mouse pointer.
    /// </summary>
    /// <param name="pt">
    /// The absolute position of the video / image below the mouse.
    /// </param>
    /// <returns>
    /// Returns the terrain preview image index and the absolute position of the terrain preview image snap point (located on the video / image).
    /// </returns>
    private (int, SKPoint) FindBestVideoFitPoint(SKPoint pt)
    {
        // Render calls this whenever the mouse has moved, so it finds nothing while no FieldMapper
        // is set.
        if (FieldMapper == null) return (-1, pt);

        var idx = -1;
        var best = pt;
        var bestDistance = FieldMappingTerrainPreviewControl.selectedPointCircleRadius * TerrainPreviewControl.MetersToPreviewPixelsUIScale * 2;
        for (int i = 0; i < TerrainPreviewControl.SnapPoints.Length; i++)
        {
            var (x, y) = TerrainPreviewControl.SnapPoints[i];
            if (x == 0 && y == 0) break;

            // Snap points are in preview pixels, so dividing by MetersToPreviewPixels gives meters
            // for the mapper.
            double x_terrainImpl = x / TerrainPreviewControl.MetersToPreviewPixels;
            double y_terrainImpl = y / TerrainPreviewControl.MetersToPreviewPixels; ;
            (var value, var success) = FieldMapper.TemporalPointMapper.GetTransformMapPoint((x_terrainImpl, y_terrainImpl), VideoTime, true);
            // Snap points with no valid projection at this time are skipped.
            if (!success) continue;

            var (transformedX, transformedY) = value;
            var point = new SKPoint((float)transformedX, (float)transformedY);
            point = AbsolutePositionOnVideo(point);
            if (SKPoint.Distance(point, pt) < bestDistance)
            {
                best = point;
                bestDistance = SKPoint.Distance(point, pt);
                var (tx, ty) = TerrainPreviewControl.SnapPoints[i];
                var txty = new SKPoint((float)tx, (float)ty);
                // Only a snap point that is not yet paired may be returned as the index, which
                // keeps each terrain point paired once.
                if (!TerrainPreviewPoints.Contains(txty))
                    idx = i;
            }
        }

        return (idx, best);
    }

    /// <summary>
    /// Finds the index in PointList of the closest point to clickPoint.
    /// Note: Also converts SKPoints to absolute corresponding points.
    /// </summary>
    public int FindBestFitPoint(List<SKPoint> PointList, double distance, SKPoint clickPoint, bool convertToAbsolute)
    {
        if (PointList.Count <= 0)
            return -1;

        int index = -1;
        double bestDistance = distance;
        for (int i = 0; i < PointList.Count; i++)
        {
            var point = PointList[i];

            if (convertToAbsolute)
                point = AbsolutePositionOnVideo(point);

            if (SKPoint.Distance(point, clickPoint) < bestDistance)
            {
                bestDistance = SKPoint.Distance(point, clickPoint);
                index = i;
            }
        }

        return index;
    }

    /// <summary>
    /// Records the pointer for the hover highlights and, during a drag, moves the dragged point and
    /// refits the mapping without a success message.
    /// </summary>
    private void TerrainCanvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        e.Handled = true;

        // Hover tracking stops while settings are open, so highlights keep the last position.
        if (gridSettings != null && gridSettings.IsVisible)
            return;

        var canvas = Canvas;
        var pos = e.GetPosition(canvas).ToSKPoint();

        LastMousePosition = (pos.X, pos.Y);

        if (DraggedPointIndex.HasValue)
        {
            // Positions are clamped into [0;1], so a drag beyond the canvas pins the point to the
            // edge.
            VideoPoints[DraggedPointIndex.Value] = RelativePositionOnVideo(pos);
            Dispatcher.UIThread.Post(canvas.InvalidateVisual, DispatcherPriority.Background);

            // Refitting on every move updates the overlay live; failures still show their error
            // messages.
            ComputeFieldMapping(false);
        }
    }

    private void TerrainCanvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        e.Handled = true;

        // If the user adjusted a video point, recompute the homography.
        // If recomputation fails (e.g. NaN/Inf or invalid geometry), roll back the
        // last adjustment so the displayed video points still match a valid homography.
        if (DraggedPointIndex.HasValue)
        {
            int draggedIndex = DraggedPointIndex.Value;

            bool ok = ComputeFieldMapping();
            // The index check protects against the list having shrunk during the drag.
            if (!ok && DragStartedVideoPoint.HasValue && draggedIndex < VideoPoints.Count)
            {
                VideoPoints[draggedIndex] = DragStartedVideoPoint.Value;

                // Refresh overlay to restore previous homography
                var canvas = Canvas;
                Dispatcher.UIThread.Post(canvas.InvalidateVisual, DispatcherPriority.Background);

                // Recompute the mapping to ensure the UI reflects the restored state
                ComputeFieldMapping(false);

                // Provide feedback to the user
                DisplayMessage("Field mapping adjustment was reverted because the current homography is invalid.", Colors.Red);
            }
        }

        // Capture is released and the drag state cleared on every release, whether or not a drag
        // was active.
        e.Pointer.Capture(null);
        DraggedPointIndex = null;
        DragStartedVideoPoint = null;
    }

    /// <param name="absolutePoint">
    /// point with absolute pixels
    /// </param>
    /// <returns>
    /// point with relative [0;1]
    /// </returns>
    private SKPoint RelativePositionOnVideo(SKPoint absolutePoint)
    {
        SKPoint relativePoint = SKPoint.Empty;
        if (Bounds.Width != 0 && Bounds.Height != 0)
            relativePoint = new SKPoint(Math.Clamp(absolutePoint.X / (float)Bounds.Width, 0f, 1f), Math.Clamp(absolutePoint.Y / (float)Bounds.Height, 0f, 1f));

        return relativePoint;
    }

    /// <param name="relativePoint">
    /// point with relative [0;1]
    /// </param>
    /// <returns>
    /// point with absolute pixels
    /// </returns>
    private SKPoint AbsolutePositionOnVideo(SKPoint relativePoint)
    {
        SKPoint absolutePoint = SKPoint.Empty;
        if (Bounds.Width != 0 && Bounds.Height != 0)
            absolutePoint = new SKPoint(relativePoint.X * (float)Bounds.Width, relativePoint.Y * (float)Bounds.Height);

        return absolutePoint;
    }

    // Resets the selected field mapping points at the current video time
    private void BtnReset_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        if (FieldMapper is null) return;

        // Any active drag is dropped so a later move cannot index into the cleared list.
        DraggedPointIndex = null;
        DragStartedVideoPoint = null;
        VideoPoints.Clear();
        TerrainPreviewPoints.Clear();

        // The message is chosen before removal so it can tell a stored mapping being reset apart
        // from unsaved points simply being cleared.
        if (FieldMapper.TemporalPointMapper.ExistsAtTime(VideoTime))
            DisplayMessage("FieldMapping_Reset", Colors.LightGreen);
        else
            DisplayMessage("FieldMapping_PointsCleared", Colors.LightGreen);
        // Only the mapping at exactly this time is removed; mappings at other times stay.
        FieldMapper.TemporalPointMapper.RemoveAtTime(VideoTime);

        Dispatcher.UIThread.Post(TerrainPreviewControl.InvalidateVisual, DispatcherPriority.Background);
    }

    // This method closes the module
    private void Confirm_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Closing is left to the callback given to Refresh; the points are not saved here, since
        // ComputeFieldMapping stores a mapper after every successful edit.
        e.Handled = true;
        OnClose?.Invoke();
    }

    /// <summary>
    /// Returns false if an error message was set
    /// </summary>
    /// <returns>
    /// Returns false if an error message was set
    /// </returns>
    private bool ComputeFieldMapping(bool showSuccessMessage = true)
    {
        if (FieldMapper is null) return false;

        // The pair count is the shorter list, so a video point still waiting for a terrain partner
        // does not count.
        int numCorrespondences = Math.Min(VideoPoints.Count, TerrainPreviewPoints.Count);
        if (numCorrespondences < MinimalCorrespondences)
        {
            DisplayMessage("FieldMapping_RequireAtLeast4Correspondences", Colors.Red);
            return false;
        }

        // Video points go in as relative coordinates and terrain points as meters; the mapper
        // learns the transform between those two spaces.
        var videoPoints = VideoPoints.Select(p => ((double, double))(p.X, p.Y)).ToArray();
        var meterPoints = TerrainPreviewPoints.Select(p => ((double, double))((double)p.X / TerrainPreviewControl.MetersToPreviewPixels, (double)p.Y / TerrainPreviewControl.MetersToPreviewPixels)).ToArray();

        SimpleHomographyPointMapper mapper = new SimpleHomographyPointMapper();
        string? failureReason = mapper.LearnMapping(videoPoints, meterPoints);
        if (string.IsNullOrEmpty(failureReason))
            failureReason = HomographyValidation.Validate(mapper, videoPoints, meterPoints, FieldMapper.Width, FieldMapper.Height,
                TerrainPreviewControl.Offset, TerrainPreviewControl.TerrainImplementation.OffsetY);

        if (!string.IsNullOrEmpty(failureReason))
        {
            DisplayMessage(failureReason, Colors.Red);
            return false;
        }

        // Adding at VideoTime is how the mapping persists; other parts read it through
        // TemporalPointMapper at this time.
        FieldMapper.TemporalPointMapper.Add(mapper, VideoTime);

        if (showSuccessMessage)
        {
            // Exactly four pairs fix a homography with no redundancy, so success is shown as a red
            // hint asking for more points.
            if (Math.Min(VideoPoints.Count, TerrainPreviewPoints.Count) == MinimalCorrespondences)
                DisplayMessage("FieldMapping_MoreThan4CorrespondencesIsBetter", Colors.Red);
            else
                DisplayMessage("FieldMapping_SuccessfullyAdded", Colors.LightGreen);
        }

        return true;
    }

    /// <summary>
    /// Applies a new terrain type or size. Width and height count as changed only beyond 0.01; for
    /// example, 105.005 against a stored 105 is no change. With no change the panel just closes.
    /// Otherwise the terrain is replaced and all points are cleared, asking first when any time
    /// already has a mapping.
    /// </summary>
    private bool TryChangeTerrain(string type, double width, double height)
    {
        if (FieldMapper is null) return false;

        var error = gridSettings?.ValidateData();
        if (!string.IsNullOrEmpty(error))
        {
            DisplayMessage(error, Colors.Red);
            return false;
        }


        float epsilon = 0.01f;
        bool widthHasBeenChanged = width < FieldMapper.Width - epsilon || width > FieldMapper.Width + epsilon;
        bool heightHasBeenChanged = height < FieldMapper.Height - epsilon || height > FieldMapper.Height + epsilon;
        bool typeHasBeenChanged = type != FieldMapper.Type;

        // Nothing changed, so the panel is closed and all points and mappings stay.
        if (!widthHasBeenChanged && !heightHasBeenChanged && !typeHasBeenChanged)
        {
            ToggleFieldMappingSettingsVisibility();
            return true;
        }

        // Stored mappings would no longer match the new terrain, so the user is asked before they
        // are discarded.
        if (TerrainPreviewControl.FieldMapper.TemporalPointMapper.MappedTimeValues.Count() > 0)
        {
            async Task func()
            {
                var doit = await VideoAnalyserApplication.DialogService.ShowYesNoDialog(Labels.GetLabel("FieldMapping_ChangeAndDeleteDialogText"));
                if (doit)
                {
                    // The callback clears both lists after SetTerrain has done its work and
                    // reports the new size.
                    TerrainPreviewControl.SetTerrain(type: type, width, height, () =>
                    {
                        VideoPoints.Clear();
                        TerrainPreviewPoints.Clear();
                        DisplayMessage("FieldMapping_SetNewWidthOrHeight", Colors.LightGreen);
                    });

                    ToggleFieldMappingSettingsVisibility();
                }
            }
            // The dialog is awaited on the UI thread, and this method returns true before the user
            // answers; the panel stays open if the user declines.
            Dispatcher.UIThread.InvokeAsync(func);
        }
        else
        {
            TerrainPreviewControl.SetTerrain(type: type, width, height, () =>
            {
                VideoPoints.Clear();
                TerrainPreviewPoints.Clear();
                DisplayMessage("FieldMapping_SetNewWidthOrHeight", Colors.LightGreen);
            });

            ToggleFieldMappingSettingsVisibility();
        }

        // success
        return true;
    }

    // Region: Rendering

    public override void Render(DrawingContext context)
    {
        // Nothing is drawn at zero size, which also avoids the zero-bounds fallbacks in the
        // position helpers.
        if (Bounds.Height == 0 || Bounds.Width == 0) return;

        // Drawing is handed to a Skia custom draw op that calls RenderToCanvas with an SKCanvas
        // covering the control's bounds.
        context.Custom(new CustomDrawOp(
                                new Avalonia.Rect(0, 0, Bounds.Width, Bounds.Height),
                                RenderToCanvas));
    }

    /// <summary>
    /// Passed to DrawTerrain: turns a terrain preview pixel into meters, maps it back into relative
    /// video space with the mapping at VideoTime, and scales it to canvas pixels. Returns NaN
    /// coordinates when the inverse transform fails.
    /// </summary>
    private (float x, float y) ToAbsolutePoint((float x, float y) pt)
    {
        var (value, success) = FieldMapper.TemporalPointMapper.InverseTransformPoint(
            (pt.x / TerrainPreviewControl.MetersToPreviewPixels, pt.y / TerrainPreviewControl.MetersToPreviewPixels), VideoTime);

        if (!success) return (float.NaN, float.NaN);

        var (tx, ty) = value;
        return ((float)(Bounds.Width * tx), (float)(Bounds.Height * ty));
    }

    /// <summary>
    /// Draws, in order, the projected terrain lines, the hover ring on an existing point, the
    /// numbered video points, and the ring on a candidate snap point when no existing point is
    /// hovered; then it schedules the next frame.
    /// </summary>
    private void RenderToCanvas(SKCanvas canvas)
    {
        // The terrain overlay appears only when a mapping exists at this time; the true flag
        // passed here is also passed in FindBestVideoFitPoint.
        if (FieldMapper != null && FieldMapper.TemporalPointMapper.ExistsAtTime(VideoTime, true))
        {
            TerrainPreviewControl.DrawTerrain(canvas, ToAbsolutePoint);
        }

        var mousePointIsOverExtrema = false;
        if (LastMousePosition.HasValue)
        {
            SKPoint clickAbsolutePosition = new SKPoint(LastMousePosition.Value.Item1, LastMousePosition.Value.Item2);

            int closest = FindBestFitPoint(VideoPoints, __CLOSENESS_THRESHOLD__, clickAbsolutePosition, true);
            if (closest != -1)
            {
                canvas.DrawCircle(AbsolutePositionOnVideo(VideoPoints[closest]), (float)__CLOSENESS_THRESHOLD__, HighlightedVideoPointPaint);
                mousePointIsOverExtrema = true;
            }
        }

        // A snapshot is drawn, and IndexOf recovers each point's position in the live list, so
        // equal points share the first index and color.
        var originalPoints = VideoPoints.ToArray();
        for (var i = 0; i < originalPoints.Length; i++)
        {
            var index = VideoPoints.IndexOf(originalPoints[i]);
            VideoPointPaint.Color = Index2Color(index);

            var point = AbsolutePositionOnVideo(originalPoints[i]);
            canvas.DrawCircle(point,
                FieldMappingTerrainPreviewControl.selectedPointCircleRadius * TerrainPreviewControl.MetersToPreviewPixelsUIScale,
                paint: VideoPointPaint);

            // Labels are 1-based so they match the numbering on the terrain preview.
            string indexText = (index + 1).ToString();
            SKRect textbound = new SKRect();
            TextPaint.MeasureText(indexText, ref textbound);
            // MeasureText bounds are relative to the baseline, so subtracting MidY centers the
            // text vertically on the point.
            float textY = point.Y - textbound.MidY;
            // Text color alternates by index parity, so even indices get white and odd ones black.
            TextPaint.Color = index % 2 == 0 ? SKColors.White : SKColors.Black;

            canvas.DrawText(indexText, point.X, textY, TextPaint);
        }

        // The candidate snap ring is hidden while an existing point is hovered, so the two
        // highlights never show at once.
        if (LastMousePosition.HasValue && !mousePointIsOverExtrema)
        {
            var (closest_fieldMapper, closest_fieldMapper_AbsolutePos) = FindBestVideoFitPoint(new SKPoint(LastMousePosition.Value.Item1, LastMousePosition.Value.Item2));
            if (closest_fieldMapper != -1)
            {
                canvas.DrawCircle(closest_fieldMapper_AbsolutePos, (float)__CLOSENESS_THRESHOLD__, HighlightedVideoPointPaint);
            }
        }

        // Each render posts another invalidation at background priority, so the overlay keeps
        // redrawing and follows mapping or pointer changes without other triggers.
        Dispatcher.UIThread.Post(this.InvalidateVisual, DispatcherPriority.Background);
    }

    /// <summary>
    /// Maps a point index to a palette color: negatives use the last color and larger indices wrap,
    /// so with twelve colors -1 gives index 11 and 13 gives index 1.
    /// </summary>
    public static SKColor Index2Color(int index)
    {
        if (index < 0)
            index = DistinctColors.Length - 1;

        return DistinctColors[index % DistinctColors.Length];
    }

    /// <summary>Field-mapping detector settings for one supported terrain type.</summary>
    /// <remarks>
    /// <para><c>TopK</c> keeps only the most confident detections per class.
    /// <c>MinVisibility</c> is the minimum detection confidence. <c>MinimumInlierRatio</c>
    /// requires the RANSAC inliers to cover at least that fraction of the filtered
    /// detections; the homography maps the whole field rectangle to the terrain, so a
    /// small cluster of mutually-consistent keypoints must not be able to predict the
    /// position of the entire field.</para>
    /// </remarks>
    private sealed record AutomaticFieldMappingModel(
        string Filename,
        int KeypointCount,
        int TopK = 12,
        float MinVisibility = 0.4f,
        int RansacIterations = 1000,
        double RansacThreshold = 12.0,
        int MinimumInliers = 6,
        double MinimumInlierRatio = 0.5);

    /// <summary>
    /// Keypoint detection settings per terrain type. The keypoint count is the number
    /// of leading terrain snap points that correspond to the detector's classes.
    /// </summary>
    private static AutomaticFieldMappingModel ModelFor(string terrainType) => terrainType switch
    {
        // 32 field + 11 goal keypoints
        "Football" => new AutomaticFieldMappingModel(
            "detect_football_field_kpts_fp16.onnx", 43),
        // 64 field + 24 goal keypoints
        "NFL_American_Football" or "NCAA_American_Football" => new AutomaticFieldMappingModel(
            "detect_american_football_field_kpts_fp16.onnx", 88),
        // 23 court + 6 basket fronts
        "FIBA_Basketball" or "NCAA_Basketball" or "NFHS_Basketball" or "NBA_Basketball" => new AutomaticFieldMappingModel(
            "detect_kpts_basketball_fp16.onnx", 29),
        _ => null
    };

    /// <summary>Whether automatic field mapping is offered for the terrain type.</summary>
    public static bool CanAutomap(string terrainType) => ModelFor(terrainType) is not null;

    /// <summary>
    /// Detects field keypoints in a raw RGBA frame and fits a homography for fieldMapper's terrain
    /// at videoTime. An empty string means success, with the mapper stored; any other value is a
    /// label key or a message text. The shared detector is used under a lock, and every rejection
    /// is logged with the terrain, time and frame size.
    /// </summary>
    public static unsafe string RunAutomaticFieldMapping(FieldMapper fieldMapper, byte* ptr, int height, int width, int nrowbytes, double videoTime)
    {
        // Local helper: every failure mode is also logged with the exact
        // frame/time/terrain it occurred at, so a bad automapping result
        // can be reconstructed from the log alone.
        string Reject(string reason)
        {
            AutomapperLogger.LogInfo($"[Automapper] {fieldMapper.Type} t={videoTime:F2}s frame={width}x{height}: REJECTED - {reason}");
            return reason;
        }
        string RejectBecause(string label, string detail)
        {
            AutomapperLogger.LogInfo($"[Automapper] {fieldMapper.Type} t={videoTime:F2}s frame={width}x{height}: {detail}");
            return Reject(label);
        }

        // Select the per-terrain-type keypoint model. Terrains without a
        // mapping model keep automapping disabled.
        AutomaticFieldMappingModel model = ModelFor(fieldMapper.Type);
        if (model is null)
        {
            // An unsupported terrain drops the reference to the shared detector, so the next
            // supported call builds a new one.
            Detector = null;
            AutomapperLogger.LogInfo($"[Automapper] {fieldMapper.Type} t={videoTime:F2}s: REJECTED - unsupported terrain type");
            return "FieldMapping_Automapping_UnsupportedAutomapperTerrainType";
        }
        // Input size handed to the keypoint detector when it is created.
        const int InputImgsz = 768;
        string modelPath = Once.VideoAnalyser.Infrastructure.Resources.ResourceManager.GetOnnxModel(model.Filename);

        // Non-reentrant: the detector is shared by all callers
        using (lock_RunAutomaticFieldMapping.EnterScope())
        {
            // The detector is rebuilt only when missing or when a different model file is needed,
            // which also happens when switching between terrain families.
            if (Detector is null || !Detector.ModelPath.Equals(modelPath))
            {
                if (!File.Exists(modelPath))
                    return RejectBecause("FieldMapping_Automapping_ComponentUnavailable",
                        "cannot find terrain detector neural network at " + modelPath);
                if (!AiRuntime.EnsureAvailable())
                    return RejectBecause("FieldMapping_Automapping_ComponentUnavailable",
                        "the ONNX Runtime is not available: " + AiRuntime.LastError);

                // Any previous detector is disposed before the replacement is created, since only
                // one is kept.
                Detector?.Dispose();
                try
                {
                    Detector = new KeypointDetector(modelPath, InputImgsz, 448, true, true, "cpu");
                }
                catch (Exception e)
                {
                    // On failure the field is cleared so a later call tries again instead of using
                    // the disposed detector.
                    Detector = null;
                    return RejectBecause("FieldMapping_Automapping_ComponentUnavailable",
                        "cannot initialize the terrain detector neural network: " + e);
                }
            }

            try
            {
                using SKBitmap preparedFrame = new SKBitmap(512, 512, SKColorType.Rgba8888, SKAlphaType.Premul);
                using var preparedCanvas = new SKCanvas(preparedFrame);

                // A terrain implementation is drawn onto a scratch 512x512 bitmap before its
                // SnapPoints and MetersToPreviewPixels are read below.
                var terrainImpl = FieldMappingTerrainPreviewControl.GetTerrainImplementation(fieldMapper.Type);
                terrainImpl.DrawTerrain(preparedCanvas, (float)fieldMapper.Width, (float)fieldMapper.Height, null);

                (float x, float y)[] detectorPixelPoints = terrainImpl.SnapPoints.Take(model.KeypointCount).ToArray();
                (double x, double y)[] fieldMeters = detectorPixelPoints
                    .Select(p => ((double)p.x, (double)p.y))
                    .ToArray();

                // Detect with top-K per class and the model's visibility threshold.
                DetectedKeypoint[] detectedKeypoints = Detector.Detect(ptr, height, width, nrowbytes, model.TopK, model.MinVisibility);

                // RANSAC only proves that the kept detections are geometrically
                // consistent with each other, not that they are correct. Keep
                // only the raw high-confidence candidates and require a broad
                // fit. This avoids a two-keypoint cluster driving the homography
                // of the complete field rectangle.
                if (detectedKeypoints.Length < model.MinimumInliers)
                {
                    string foundString = detectedKeypoints.Length == 0
                        ? "none"
                        : string.Join(", ", detectedKeypoints.Select(d => $"{d.TemplateIndex}({terrainImpl.GetSnapPointName(d.TemplateIndex)}) vis={d.Visibility:F2}"));
                    AutomapperLogger.LogInfo($"[Automapper] {fieldMapper.Type} t={videoTime:F2}s: only {detectedKeypoints.Length} keypoints after filtering: {foundString}");
                    return Reject($"automatic field mapping rejected: fewer than {model.MinimumInliers} visible keypoints");
                }

                // The fixed seed makes the RANSAC run repeatable, so the same frame gives the same
                // inliers; only the inlier mask is used.
                var (_, inlierMask) = HomographyRansac.Estimate(
                    detectedKeypoints, fieldMeters, model.RansacIterations, model.RansacThreshold, 1337);
                int inlierCount = inlierMask.Count(x => x);
                // The required count is the larger of the fixed minimum and the ratio of
                // detections, rounded up; for example, 20 detections at 0.5 need max(6, 10) = 10
                // inliers and 7 detections need max(6, 4) = 6.
                int minimumInliers = Math.Max(model.MinimumInliers, (int)Math.Ceiling(detectedKeypoints.Length * model.MinimumInlierRatio));

                // Every detection is logged with its position, visibility, inlier flag and snap
                // point name before the accept or reject decision.
                var dump = detectedKeypoints.Select((d, i) =>
                    $"  TemplateIndex={d.TemplateIndex,3} X={d.X,7:F1} Y={d.Y,7:F1} Visibility={d.Visibility:F3} Inlier={inlierMask[i]} ({terrainImpl.GetSnapPointName(d.TemplateIndex)})");
                AutomapperLogger.LogInfo($"[Automapper] {fieldMapper.Type} t={videoTime:F2}s frame={width}x{height}: {detectedKeypoints.Length} detected, {inlierCount}/{minimumInliers} inliers required\n" + string.Join("\n", dump));
                if (inlierCount < minimumInliers)
                    return Reject($"automatic field mapping rejected: {inlierCount} inliers, require at least {minimumInliers}");

                // inliers use [0;1] video points and terrain meter points
                List<(double x, double y)> inlierVideoPoints = new(), inlierTerrainImplPoints = new();
                for (int i = 0; i < inlierMask.Length; i++)
                {
                    if (!inlierMask[i]) continue;

                    DetectedKeypoint d = detectedKeypoints[i];
                    var (snapX, snapY) = detectorPixelPoints[d.TemplateIndex];
                    // Detector pixel positions are divided by the frame size to get relative video
                    // coordinates, the same space the manual editor stores.
                    inlierVideoPoints.Add((d.X / width, d.Y / height));
                    // Snap points go from preview pixels to meters, matching what
                    // ComputeFieldMapping passes for manual pairs.
                    inlierTerrainImplPoints.Add((snapX / terrainImpl.MetersToPreviewPixels, snapY / terrainImpl.MetersToPreviewPixels));
                }

                var m = new SimpleHomographyPointMapper();
                // The final mapper is fitted only on the inliers and then goes through the same
                // validation as a manually built mapping.
                string? failureReason = m.LearnMapping(inlierVideoPoints.ToArray(), inlierTerrainImplPoints.ToArray());
                if (string.IsNullOrEmpty(failureReason))
                    failureReason = HomographyValidation.Validate(m, inlierVideoPoints.ToArray(), inlierTerrainImplPoints.ToArray(), fieldMapper.Width, fieldMapper.Height, terrainImpl.Offset, terrainImpl.OffsetY);
                if (!string.IsNullOrEmpty(failureReason))
                    return Reject(failureReason);

                // Trace the four terrain corners through the accepted mapping back to
                // frame pixel coordinates, so the log shows where the field was
                // actually placed in the video.
                var fieldCornerVideo = new (double x, double y)[] {
                    (0, 0), (fieldMapper.Width, 0), (fieldMapper.Width, fieldMapper.Height), (0, fieldMapper.Height) };
                // Each corner's inverse transform gives relative video coordinates, which are
                // multiplied by the frame size for logging in image pixels.
                string cornersString = string.Join(" ", fieldCornerVideo.Select(c => { var p = m.InverseTransformPoint(c); return $"({p.Item1 * width:F0},{p.Item2 * height:F0})"; }));
                AutomapperLogger.LogInfo($"[Automapper] {fieldMapper.Type} t={videoTime:F2}s: ACCEPTED, field corners in image px: {cornersString}");

                // Any mapping already stored at this time is removed first, so the automatic
                // result replaces it.
                if (fieldMapper.TemporalPointMapper.ExistsAtTime(videoTime))
                    fieldMapper.TemporalPointMapper.RemoveAtTime(videoTime);

                fieldMapper.TemporalPointMapper.Add(m, videoTime);

                // The empty string is the success signal checked by
                // BtnAutomapperForFrame_PointerPressed.
                return string.Empty;
            }
            catch (Exception e)
            {
                // Exceptions from detection, RANSAC or fitting are logged and turned into a
                // message, so the caller always gets a string back.
                AutomapperLogger.LogException(e, $"[Automapper] {fieldMapper.Type} t={videoTime:F2}s: EXCEPTION");
                return "automatic field mapping failed: " + e.Message;
            }
        }
    }
}

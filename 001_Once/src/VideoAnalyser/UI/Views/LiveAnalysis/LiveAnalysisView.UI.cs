/*
 * Builds parts of the live analysis view's layout in code. It creates a settings tab whose
 * five-row grid holds tool buttons, a draw tab whose visibility follows the view model, the
 * back-button and player-list strip, and the video player area. The tool buttons act on the view
 * model through VM or DataContext. Two of them forward to Click handlers defined elsewhere in the
 * class. The player pieces are cached in fields and on VM so that rebuilding reuses one player
 * control, and the video player methods dereference VM directly, so VM must be set before they
 * run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Infrastructure.Statistics;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis;

public partial class LiveAnalysisView : UserControl
{
  /// <summary>
  /// Each tool button is wrapped in a rounded Border placed by a fixed Grid.Row index from 0 to 4,
  /// matching the five Auto rows. A new button needs both a new row definition and its own index.
  /// The header image gets no Source here.
  /// </summary>
  private TabItem CreateSettingsTabItem()
  {
    var settingsIcon = new Image
    {
      Height = 20,
      Margin = new Thickness(0, 20, 0, 0),
      HorizontalAlignment = HorizontalAlignment.Center,
    };

    var toolsGrid = new Grid
    {
      RowDefinitions = new RowDefinitions("Auto, Auto, Auto, Auto, Auto"),
    };

    // Kept in a field rather than a local, so the button stays reachable from the rest of the
    // class after this method returns.
    replaceVideoSource = 
      new Button {
        Margin = new Thickness(0, 10, 10, 10),
        Focusable = false,
        Classes = { "Once-TransparentButtonWithText" },
        Content = new StackPanel
        {
          Orientation = Orientation.Horizontal,
          VerticalAlignment = VerticalAlignment.Center,
          Children =
          {
            new ImageControl {
              Source = "avares://AlraLia/Resources/Common/Icons/icon-camera-gray.png",
              Width = 16,Height = 16,Margin = new Thickness(10, 0),
            },
            new TextBlock
            {
              Text = Labels.GetLabel("ReplaceVideoSource_Title"),
              VerticalAlignment = VerticalAlignment.Center
            }
          }
        }
      };
    // The handler is defined elsewhere in the partial class; only this button and
    // replaceActionConfiguration use Click handlers declared outside this method.
    replaceVideoSource.Click += ReplaceVideoFile_Click;

    toolsGrid.Children.Add(
      new Border
      {
        [Grid.RowProperty] = 0,
        Margin = new Thickness(10, 5),
        Background = GreyDarkColor,
        CornerRadius = new CornerRadius(6),
        Child = replaceVideoSource
      });

    replaceActionConfiguration = 
      new Button {
        Margin = new Thickness(0, 10, 10, 10),
        Focusable = false,
        Classes = { "Once-TransparentButtonWithText" },
        Content = new StackPanel
        {
          Orientation = Orientation.Horizontal,
          VerticalAlignment = VerticalAlignment.Center,
          Children =
          {
          new ImageControl {
            Source = "avares://AlraLia/Resources/Common/Icons/icon-action-configuration-grey.png",
            Width = 16,
            Height = 16,
            Margin = new Thickness(10, 0),
          },
          new TextBlock
          {
            Text = Labels.GetLabel("ReplaceVideoActionConfiguration_Title"),
            VerticalAlignment = VerticalAlignment.Center,
          },
          }
        }
      };
    replaceActionConfiguration.Click += ReplaceActionConfiguration_Click;

    toolsGrid.Children.Add(
      new Border
      {
        [Grid.RowProperty] = 1,
        Margin = new Thickness(10, 5),
        Background = GreyDarkColor,
        CornerRadius = new CornerRadius(6),
        Child = replaceActionConfiguration
      });

    // This button uses a RelayCommand instead of a Click handler, but it gates on the view model
    // in the same way as the others.
    var btnApplyTimeOffset =
      new Button
      {
        Margin = new Thickness(0, 10, 10, 10),
        Focusable = false,
        Classes = { "Once-TransparentButtonWithText" },
        Command = new RelayCommand(() =>
        {
          // The checks read DataContext while the dialog below receives this.VM. When there is no
          // view model or no loaded analysis, the click does nothing and shows no dialog.
          if (DataContext is not LiveAnalysisViewModel viewModel)
            return;
          if (viewModel.VideoAnalysis == null)
            return;

          // Playback is paused only when pausing is allowed and the player reports PLAYING. This
          // stops the video from advancing while the offset dialog is open.
          if (viewModel.CanPause && 
            viewModel.VideoPlayer.GetCurrentState() == VideoPlayerState.PLAYING)
          {
            viewModel.VideoPlayer.Pause();
          }
          var dialog = new ApplyTimeOffsetDialog(this.VM);
          VideoAnalyserApplication.DialogService.ShowDialog(dialog);
        }),
        Content = new StackPanel
        {
          Orientation = Orientation.Horizontal,
          VerticalAlignment = VerticalAlignment.Center,
          Children =
          {
          new ImageControl
          {
            Source = "TimerToolIcon|OnceColor-GreyLight",
            Width = 16,
            Height = 16,
            Margin = new Thickness(10, 0),
          },
          new TextBlock
          {
            Text = Labels.GetLabel("ApplyTimeOffset_Title"),
            VerticalAlignment = VerticalAlignment.Center,
          },
          }
        }
      };
    toolsGrid.Children.Add(
      new Border
      {
        [Grid.RowProperty] = 2,
        Margin = new Thickness(10, 5),
        Background = GreyDarkColor,
        CornerRadius = new CornerRadius(6),
        Child = btnApplyTimeOffset
      });

    var btnOpenMultitrackWindow0 =
      new Button
      {
        Margin = new Thickness(0, 10, 10, 10),
        Focusable = false,
        Classes = { "Once-TransparentButtonWithText" },
        Content = new StackPanel
        {
          Orientation = Orientation.Horizontal,
          VerticalAlignment = VerticalAlignment.Center,
          Children =
          {
          new ImageControl
          {
            Source = "DrawingTimelineIcon|OnceColor-GreyLight",
            Width = 16,
            Height = 16,
            Margin = new Thickness(10, 0),
          },
          new TextBlock
          {
            Text = Labels.GetLabel("OpenMultitrackWindow_Title"),
            VerticalAlignment = VerticalAlignment.Center,
          },
          }
        }
      };
    // Keeps at most one multitrack window per view. A first click creates the window and logs
    // "Show" under the source "LiveAnalysisView.MultitrackWindow". A later click while it is open
    // only brings it to the front.
    btnOpenMultitrackWindow0.Click += (s, e) =>
    {
      if (VM == null)
      {
        return;
      }
      if (MultitrackWindow != null)
      {
        MultitrackWindow.Activate();
        return;
      }

      MultitrackWindow = new MultitrackWindow(VM);
      MultitrackWindow.Closed += (_, _) =>
      {
        // Clearing the field on close lets the next click build a fresh window instead of
        // activating one that is already closed.
        MultitrackWindow = null;
        VideoAnalyserApplication.LogToRemote(
          nameof(LiveAnalysisView) + "." + nameof(MultitrackWindow),
          "Closed");
      };
      MultitrackWindow.Show();
      VideoAnalyserApplication.LogToRemote(
        nameof(LiveAnalysisView) + "." + nameof(MultitrackWindow),
        "Show");
    };
    toolsGrid.Children.Add(
      new Border
      {
        [Grid.RowProperty] = 3,
        Margin = new Thickness(10, 5),
        Background = GreyDarkColor,
        CornerRadius = new CornerRadius(6),
        Child = btnOpenMultitrackWindow0,
      });

    var btnExportStatisticsHtml =
      new Button
      {
        Margin = new Thickness(0, 10, 10, 10),
        Focusable = false,
        Classes = { "Once-TransparentButtonWithText" },
        Content = new StackPanel
        {
          Orientation = Orientation.Horizontal,
          VerticalAlignment = VerticalAlignment.Center,
          Children =
          {
          new ImageControl
          {
            Source = "ExportStatisticsIcon|OnceColor-GreyLight",
            Width = 16,
            Height = 16,
            Margin = new Thickness(10, 0),
          },
          new TextBlock
          {
            Text = Labels.GetLabel(
              "AnalysisList_Menu_ExportStatisticsHtml"),
            VerticalAlignment = VerticalAlignment.Center,
          },
          }
        }
      };
    btnExportStatisticsHtml.Click += (s, e) =>
    {
      // The null-conditional covers both a missing VM and a VM with no analysis loaded; either
      // case ignores the click.
      if (VM?.VideoAnalysis == null) { return; }
      AnalysisStatisticsHtml.ExportAndOpen(VM.VideoAnalysis);
    };
    toolsGrid.Children.Add(
      new Border
      {
        [Grid.RowProperty] = 4,
        Margin = new Thickness(10, 5),
        Background = GreyDarkColor,
        CornerRadius = new CornerRadius(6),
        Child = btnExportStatisticsHtml,
      });

    // A Width of NaN leaves the tab auto-sized so HorizontalAlignment.Stretch can widen it. The
    // "settings" class lets styles target this tab.
    var masterTabItem3 = new TabItem
    {
      Content = toolsGrid,
      Header = settingsIcon,
      Focusable = false,
      MinHeight = 60,
      Width = double.NaN,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      Classes = { "settings" },
    };
    return masterTabItem3;
  }

  /// <summary>
  /// The draw tab gets no content here. Its IsVisible is bound to CanPause on the DataContext, so
  /// it hides whenever pausing is not possible.
  /// </summary>
  private TabItem CreateTabItemForDrawView()
  {
    var drawViewIcon = new Image
    {
      Height = 20,
      Margin = new Thickness(0, 20, 0, 0),
      HorizontalAlignment = HorizontalAlignment.Center,
    };

    var masterTabItem4 = new TabItem
    {
      Header = drawViewIcon,
      Focusable = false,
      MinHeight = 60,
      Width = double.NaN,
      HorizontalAlignment = HorizontalAlignment.Stretch,

      [!Visual.IsVisibleProperty] =
        new Avalonia.Data.Binding("CanPause"),
      Classes = { "draw" }
    };
    return masterTabItem4;
  }

  private Grid CreateBackButtonAndPlayerListContainer(int gridRow, int gridColumn)
  {

    // Column 0 is fixed at 80 units for the back button, and column 1 takes the remaining width
    // for the player list.
    var backButtonAndPlayerList = new Grid()
    {
      [Grid.RowProperty] = gridRow,
      [Grid.ColumnProperty] = gridColumn,
      Background = Brushes.Transparent,
      ColumnDefinitions = new ColumnDefinitions("80,*")
    };
    var imageControlIcon = new ImageControl {
      Source = "BackIcon|OnceColor-Green", Width = 20 
    };

    var backIconPanel = new Border()
    {
      Child = imageControlIcon,
      Background = Brushes.Transparent,
      Margin = new Thickness(4),
      Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
    }; 

    // Command and CommandParameter are read once, when the button is built. If VM is null the
    // button has no command. If the view is not yet attached to a window, VisualRoot is not a
    // Window and the parameter is null.
    backButtonAndPlayerList.Children.Add(
      new Button
      {
        [Grid.ColumnProperty] = 0,
        Content = backIconPanel,
        Classes = { "Once-TransparentButton" },
        Command = VM?.GoBackCommand,
        CommandParameter = this.VisualRoot as Window,
        Margin = new Thickness(20, 0, 0, 0)
      });

    // The player list container is created once and reused across rebuilds of this strip.
    if (PlayerListContainer == null) PlayerListContainer = new ContentControl();
    
    ConstructLabelsAndPlayersListContainer();
    // An Avalonia control can have only one parent. The container is therefore detached from any
    // panel it sat in before it is added to the new grid; adding it while still parented would
    // throw.
    if (PlayerListContainer.Parent is Panel previousPanel) previousPanel.Children.Remove(PlayerListContainer);
    
    backButtonAndPlayerList.Children.Add(
      new Grid
      {
      [Grid.ColumnProperty] = 1,
      Children =
      {
        PlayerListContainer
      }
    });

    return backButtonAndPlayerList;
  }

  /// <summary>
  /// After the first call this returns the cached container unchanged, so gridRow, gridColumn and
  /// rowSpan only take effect on the first call. The "*, 64" rows give the video frame all the
  /// space left above a fixed 64-unit controls strip.
  /// </summary>
  private Grid VideoPlayerAndControls(int gridRow, int gridColumn, int rowSpan)
  {
    if (VideoPlayerContainer != null) { return VideoPlayerContainer; }

    VideoPlayerContainer = new Grid()
    {
      [Grid.RowProperty] = gridRow,
      [Grid.ColumnProperty] = gridColumn,
      [Grid.RowSpanProperty] = rowSpan,
      Background = Brushes.Black,
      RowDefinitions = new RowDefinitions("*, 64")
    };

    VideoPlayerContainer.Children.Add(CreateVideoPlayerFrameContainer(0));
    VideoPlayerContainer.Children.Add(CreateVideoPlayerControlsContainer(1));

    // Invalidation is posted to the UI thread, so VM can call this delegate from any thread. It
    // redraws the container and, if present, the slider.
    VM.RefreshVideoPlayerControl = () =>
    {
      Avalonia.Threading.Dispatcher.UIThread.Post(() =>
      {
        VideoPlayerContainer.InvalidateVisual();
        VM.VideoPlayerSliderControl?.InvalidateVisual();
      });
    };
    return VideoPlayerContainer;
  }

  private Grid CreateVideoPlayerFrameContainer(int row)
  {
    var playerFrameContainer = new Grid
    {
      [Grid.RowProperty] = row,
      Background = Brushes.Black
    };

    // The player control lives on the view model and is created only once. The pointer handlers
    // are attached only on that creation, so rebuilding the layout never subscribes them twice.
    if (VM.VideoPlayerControl == null)
    {
      VM.VideoPlayerControl = 
        new Nornevia.Controls.VideoPlayerControl()
        {
          RenderOnFrame = RenderOnFrame
        };
      
      VM.VideoPlayerControl.PointerPressed += VideoPlayerControl_PointerPressed;
      VM.VideoPlayerControl.PointerMoved += VideoPlayerControl_PointerMoved;
      VM.VideoPlayerControl.PointerReleased += VideoPlayerControl_PointerReleased;
    }

    if (VideoPlayerFrameContainer == null)
    {
      // The Viewbox scales the player control uniformly, keeping its aspect ratio inside the
      // available cell. Focusable is set so the frame can take keyboard focus.
      VideoPlayerFrameContainer = new Viewbox()
      {
        Stretch = Stretch.Uniform,
        Focusable = true
      };
      VideoPlayerFrameContainer.Child = VM.VideoPlayerControl;

      // Mouse-wheel movement over the frame is forwarded as X and Y deltas to the slider control,
      // when one exists.
      VideoPlayerFrameContainer.PointerWheelChanged += (s, e) =>
      {
        VM.VideoPlayerSliderControl?.HandlePointerWheel(e.Delta.X, e.Delta.Y);
      };
    }

    // The message text is added before the Viewbox. Both share the same cell, so the Viewbox is
    // drawn over the text. The text is bound two-way to PreVideoMessage on VM itself rather than
    // on the DataContext.
    playerFrameContainer.Children.Add(
      new TextBlock
      {
        [!TextBlock.TextProperty] = new Avalonia.Data.Binding
        {
          Source = VM, 
          Path = nameof(VM.PreVideoMessage),
          Mode = Avalonia.Data.BindingMode.TwoWay
        },
        Foreground = Brushes.White,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
      });
    // The cached Viewbox is added after the message, so it draws on top of the message text in the
    // same cell.
    playerFrameContainer.Children.Add(VideoPlayerFrameContainer);

    return playerFrameContainer;
  }
}

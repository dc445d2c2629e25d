/*
 * Builds one row of video-player controls for the draw view and returns it as a 13-column grid
 * that the caller puts into column gridColumn of its own grid. The grid holds the editing,
 * play/pause, frame-step, volume, speed, drawing, playlist, presentation, timeline-dock and notes
 * controls. Most controls bind to properties of the current DataContext and take their commands
 * from it once, at creation. The notes border, notes popup and presentation button are kept in
 * fields and built only while those fields are null, whereas timelineDockButton is rebuilt and
 * reassigned on every call.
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

namespace Once.VideoAnalyser.UI.Views.Draw;

public partial class DrawView : UserControl
{
    /// <summary>
    /// Erstellt die Video-Buttons (Playback, Lautstärke, Speed, Notizen, Timeline) für die Zuordnung in die Zell. Spalte.
    /// </summary>
    /// <returns><see cref="Grid" /> mit den Video-Buttons erzeugt.</returns>
    private Grid CreateVideoControlButtons(int gridColumn)
    {
        // If DataContext is not a DrawViewModel, viewModel is null and every Command below becomes
        // null. The bindings still use DataContext itself as Source, and nameof is resolved at
        // compile time, so it works on a null variable. Because Source is fixed to DataContext at
        // this moment, a later DataContext change does not rebind these controls.
        var viewModel = DataContext as DrawViewModel;
        // Thirteen equal star columns give indices 0 to 12. Controls are not added in column
        // order: for example, the notes border sits in column 12 while the drawing buttons sit in
        // 6 and 7.
        var buttonGrid = new Grid
        {
            [Grid.ColumnProperty] = gridColumn,
            Margin = new Thickness(0, 0, 15, 0),
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*,*,*,*,*,*,*")
        };

        // Editing Duration Button
        var editingDurationToggle = new ToggleButtonControl
        {
            [Grid.ColumnProperty] = 0,
            Width = 32,
            Height = 18,
            [!ToggleButtonControl.IsCheckedProperty] =
                new Avalonia.Data.Binding(nameof(viewModel.IsEditVideoActionVisible))
                    { Source = DataContext, Mode = BindingMode.OneWay },
            Command = viewModel?.VideoActionEditTimeCommand,
            UncheckedImage = "ScissorsLeftIcon|OnceColor-GreyLight",
            UncheckedHoverImage = "ScissorsLeftIcon|OnceColor-Green",
            CheckedImage = "ScissorsLeftIcon|OnceColor-Green",
            CheckedHoverImage = "ScissorsLeftIcon|OnceColor-Green",
            DisabledImage = "ScissorsLeftIcon|OnceColor-Grey",
            Focusable = true,
            [ToolTip.TipProperty] = Labels.GetLabel("VideoPlayer_ToolTip_EditDuration"),
            [ToolTip.PlacementProperty] = PlacementMode.AnchorAndGravity,
            [ToolTip.VerticalOffsetProperty] = -30
        };

        // The OneWay binding makes the checked state mirror IsEditVideoActionVisible, and the
        // action itself runs through VideoActionEditTimeCommand. A change of the toggle's own
        // state is never written back to the view model.
        buttonGrid.Children.Add(editingDurationToggle);

        // Video-Player Play/Pause Button
        var playPauseButton = new ToggleButtonControl
        {
            [Grid.ColumnProperty] = 1,
            Width = 32,
            Height = 18,
            [!ToggleButtonControl.IsCheckedProperty] =
                new Avalonia.Data.Binding(nameof(viewModel.IsVideoPlaying))
                    { Source = DataContext, Mode = BindingMode.TwoWay },
            Command = viewModel?.VideoPlayerTogglePlayCommand,
            UncheckedImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-play.png",
            UncheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-play-hover.png",
            CheckedImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-pause.png",
            CheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-pause-hover.png",
            Focusable = true,
            [!ToolTip.TipProperty] =
                new Avalonia.Data.Binding(nameof(viewModel.PlayPauseToolTip)) { Source = DataContext },
            [ToolTip.PlacementProperty] = PlacementMode.AnchorAndGravity,
            [ToolTip.VerticalOffsetProperty] = -30
        };

        // The TwoWay binding keeps IsChecked and IsVideoPlaying in step, so the pause icons show
        // while playing. The tooltip text is also bound, so it follows whatever PlayPauseToolTip
        // reports.
        buttonGrid.Children.Add(playPauseButton);

        // IsChecked is also tied TwoWay to IsVideoPlaying here, but the checked and unchecked
        // images are identical, so the icon looks the same in both states. The value 0.04 is
        // passed unchanged to VideoPlayerFrameStepBackwardCommand as its parameter.
        var frameStepBackwardButton = new ToggleButtonControl
        {
            [Grid.ColumnProperty] = 2,
            Width = 32,
            Height = 32,
            Padding = new Thickness(6),
            [!ToggleButtonControl.IsCheckedProperty] =
                new Avalonia.Data.Binding(nameof(viewModel.IsVideoPlaying))
                    { Source = DataContext, Mode = BindingMode.TwoWay },
            Command = viewModel?.VideoPlayerFrameStepBackwardCommand,
            CommandParameter = 0.04,
            UncheckedImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-previous-frame.png",
            UncheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-previous-frame-hover.png",
            CheckedImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-previous-frame.png",
            CheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-previous-frame-hover.png",
            Focusable = true,
            [ToolTip.TipProperty] = Labels.GetLabel("VideoPlayer_ToolTip_PreviousFrame"),
            [ToolTip.PlacementProperty] = PlacementMode.AnchorAndGravity,
            [ToolTip.VerticalOffsetProperty] = -30
        };

        // Goes in column 2, directly after play/pause.
        buttonGrid.Children.Add(frameStepBackwardButton);

        // Mirrors the backward button: same IsVideoPlaying binding, same identical checked and
        // unchecked images, and the same 0.04 parameter, sent to
        // VideoPlayerFrameStepForwardCommand.
        var frameStepForwardButton = new ToggleButtonControl
        {
            [Grid.ColumnProperty] = 3,
            Width = 32,
            Height = 32,
            Padding = new Thickness(6),
            [!ToggleButtonControl.IsCheckedProperty] =
                new Avalonia.Data.Binding(nameof(viewModel.IsVideoPlaying))
                    { Source = DataContext, Mode = BindingMode.TwoWay },
            Command = viewModel?.VideoPlayerFrameStepForwardCommand,
            CommandParameter = 0.04,
            UncheckedImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-next-frame.png",
            UncheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-next-frame-hover.png",
            CheckedImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-next-frame.png",
            CheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/video-player/icon-next-frame-hover.png",
            Focusable = true,
            [ToolTip.TipProperty] = Labels.GetLabel("VideoPlayer_ToolTip_NextFrame"),
            [ToolTip.PlacementProperty] = PlacementMode.AnchorAndGravity,
            [ToolTip.VerticalOffsetProperty] = -30
        };

        buttonGrid.Children.Add(frameStepForwardButton);

        // Lautstärke

        var volumeControl = new VideoPlayerVolumeControl
        {
            [Grid.ColumnProperty] = 4,
            Width = 32,
            Height = 32,
            Padding = new Thickness(6),
            [!VideoPlayerVolumeControl.VolumeProperty] =
                new Avalonia.Data.Binding(nameof(viewModel.VideoPlayerVolume))
                    { Source = DataContext },
            Focusable = true,
            [ToolTip.TipProperty] = Labels.GetLabel("VideoPlayer_ToolTip_Volume"),
            [ToolTip.PlacementProperty] = PlacementMode.AnchorAndGravity,
            [ToolTip.VerticalOffsetProperty] = -30
        };

        // No Mode is given for the volume binding, so the default binding mode of VolumeProperty
        // decides whether changes flow back to VideoPlayerVolume.
        buttonGrid.Children.Add(volumeControl);

        // Geschwindigkeit

        var speedControl = new VideoPlayerSpeedControl
        {
            [Grid.ColumnProperty] = 5,
            Width = 40
        };

        // This binding is attached with Bind after construction and is explicitly TwoWay, so a
        // speed picked in the control is written back to VideoPlayerSpeed.
        speedControl.Bind(VideoPlayerSpeedControl.SpeedProperty, new Avalonia.Data.Binding(nameof(viewModel.VideoPlayerSpeed))
        {
            Source = DataContext,
            Mode = BindingMode.TwoWay
        });

        // The speed control sets only a width of 40 and has no tooltip, unlike its neighbours.
        buttonGrid.Children.Add(speedControl);

        // Notizen

        if (notesControl == null)
        {
            // The note icon is created once and reused by every later call; its Name comes from
            // nameof of the field.
            notesControl = new ImageControl
            {
                Width = 32,
                Height = 18,
                Name = nameof(notesControl),
                Source = "NoteIcon|OnceColor-GreyLight"
            };
        }

        // This whole block runs only while notesGrid is null. Only the first grid built here
        // receives the notes border and popup, and CreateNotesControl runs once per view instance.
        if (notesGrid == null)
        {
            // The border is placed in the last column, 12. Its Transparent background makes the
            // full 32x32 area hit-testable, whereas a null background would only react over the
            // icon.
            notesGrid = new Border
            {
                [Grid.ColumnProperty] = 12,
                [ToolTip.PlacementProperty] = PlacementMode.AnchorAndGravity,
                [ToolTip.VerticalOffsetProperty] = -30,
                [ToolTip.TipProperty] = Labels.GetLabel("VideoPlayer_ToolTip_Notes"),
                Width = 32,
                Height = 32,
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = notesControl
            };

            // Notes open through a pointer handler rather than a command, so keyboard activation
            // does not reach NotesButton_PointerPressed from here.
            notesGrid.PointerPressed += NotesButton_PointerPressed;

            // The popup is created only if it does not exist yet, and it is nested inside the
            // notesGrid check.
            if (notesPopup == null)
            {
                // With light dismiss enabled, a click outside the popup closes it without any
                // handler in this method.
                notesPopup = new Popup
                {
                    IsHitTestVisible = true,
                    IsLightDismissEnabled = true,
                    Placement = PlacementMode.TopEdgeAlignedRight
                };

                // The popup is added as a grid child without a column, so it takes the default
                // column 0. Its content appears in an overlay and is not laid out in that cell.
                buttonGrid.Children.Add(notesPopup);
            }

            buttonGrid.Children.Add(notesGrid);

            // This is called only on the first-creation path, after notesPopup and notesGrid have
            // been assigned.
            CreateNotesControl();
        }

        // Video-Playlist Previous Drawing Button

        var previousDrawingButton = new ImageButtonControl
        {
            [Grid.ColumnProperty] = 6,
            Width = 32,
            Height = 18,
            Image = "avares://AlraLia/Resources/Views/Icons/DrawView/video-player-icons/icon-previous-drawing.png",
            HoverImage = "avares://AlraLia/Resources/Views/Icons/DrawView/video-player-icons/icon-previous-drawing-hover.png",
            DisabledImage = "avares://AlraLia/Resources/Views/Icons/DrawView/video-player-icons/icon-previous-drawing-darkgrey.png",
            [!IsVisibleProperty] = new Avalonia.Data.Binding(nameof(viewModel.CurrentVideoActionHasDrawingSymbols)) { Source = DataContext },
            Command = viewModel?.ShowPreviousVideoDrawingCommand,
            [ToolTip.TipProperty] = Labels.GetLabel("VideoPlayer_ToolTip_PreviousDrawing"),
            [ToolTip.PlacementProperty] = PlacementMode.AnchorAndGravity,
            [ToolTip.VerticalOffsetProperty] = -30
        };

        // IsVisible is bound to CurrentVideoActionHasDrawingSymbols. When the button is hidden,
        // star column 6 keeps its share of the width, so the neighbouring buttons do not shift.
        buttonGrid.Children.Add(previousDrawingButton);

        // Video-Playlist Next Drawing Button

        var nextDrawingButton = new ImageButtonControl
        {
            [Grid.ColumnProperty] = 7,
            Width = 32,
            Height = 18,
            Image = "avares://AlraLia/Resources/Views/Icons/DrawView/video-player-icons/icon-next-drawing.png",
            HoverImage = "avares://AlraLia/Resources/Views/Icons/DrawView/video-player-icons/icon-next-drawing-hover.png",
            DisabledImage = "avares://AlraLia/Resources/Views/Icons/DrawView/video-player-icons/icon-next-drawing-darkgrey.png",
            [!IsVisibleProperty] = new Avalonia.Data.Binding(nameof(viewModel.CurrentVideoActionHasDrawingSymbols)) { Source = DataContext },
            Command = viewModel?.ShowNextVideoDrawingCommand,
            [ToolTip.TipProperty] = Labels.GetLabel("VideoPlayer_ToolTip_NextDrawing"),
            [ToolTip.PlacementProperty] = PlacementMode.AnchorAndGravity,
            [ToolTip.VerticalOffsetProperty] = -30
        };

        // This uses the same visibility binding as the previous-drawing button, so the two always
        // appear and disappear together.
        buttonGrid.Children.Add(nextDrawingButton);

        // Video-Playlist Previous Video Button

        var previousVideoButton = new ImageButtonControl
        {
            [Grid.ColumnProperty] = 8,
            Width = 32,
            Height = 18,
            Image = "avares://AlraLia/Resources/Views/Icons/DrawView/video-player-icons/icon-previous-video.png",
            HoverImage = "avares://AlraLia/Resources/Views/Icons/DrawView/video-player-icons/icon-previous-video-hover.png",
            DisabledImage = "avares://AlraLia/Resources/Views/Icons/DrawView/video-player-icons/icon-previous-video.png",
            Command = viewModel?.PlaylistPlayPreviousActionCommand
        };

        // The playlist buttons have no tooltip. Their disabled image equals the normal one, so a
        // disabled state is not shown visually.
        buttonGrid.Children.Add(previousVideoButton);

        // Video-Playlist Next Video Button

        var nextVideoButton = new ImageButtonControl
        {
            [Grid.ColumnProperty] = 9,
            Width = 32,
            Height = 18,
            Image = "avares://AlraLia/Resources/Views/Icons/DrawView/video-player-icons/icon-next-video.png",
            HoverImage = "avares://AlraLia/Resources/Views/Icons/DrawView/video-player-icons/icon-next-video-hover.png",
            DisabledImage = "avares://AlraLia/Resources/Views/Icons/DrawView/video-player-icons/icon-next-video.png",
            Command = viewModel?.PlaylistPlayNextActionCommand
        };

        // Goes in column 9; its command comes from PlaylistPlayNextActionCommand on the view model
        // captured above.
        buttonGrid.Children.Add(nextVideoButton);

        // Video-PresentationWindow Button

        if (PresentationWindowButton == null)
        {
            // The presentation button is built and added only on the first call. Later calls leave
            // column 10 empty in the new grid.
            PresentationWindowButton = new ImageButtonControl
            {
                [Grid.ColumnProperty] = 10,
                Width = 32,
                Height = 18,
                Image = "avares://AlraLia/Resources/Views/Icons/DrawView/toolbar-icons/icon-toolbar-presentation-mode.png",
                HoverImage = "avares://AlraLia/Resources/Views/Icons/DrawView/toolbar-icons/icon-toolbar-presentation-mode-hover.png",
                DisabledImage = "avares://AlraLia/Resources/Views/Icons/DrawView/toolbar-icons/icon-toolbar-presentation-mode.png"
            };

            // Like notes, presentation mode reacts to pointer presses, not to a command.
            PresentationWindowButton.PointerPressed += PresentationWindowButton_PointerPressed;
            // The tooltip is attached after construction without placement or offset, so it uses
            // the default tooltip position, unlike the other buttons.
            ToolTip.SetTip(PresentationWindowButton, Labels.GetLabel("Toolbar_ToolPresentationMode_Tooltip"));

            // The button is added only inside the null check, so the field keeps the first grid's
            // instance as its parent.
            buttonGrid.Children.Add(PresentationWindowButton);
        }

        // Timeline Docking Toggle Button

        timelineDockButton = new ToggleButtonControl
        {
            [Grid.ColumnProperty] = 11,
            Width = 32,
            Height = 18,
            IsAutoToggleOn = false,
            Command = new RelayCommand(ToggleTimelineDock),
            UncheckedImage = "DrawingTimelineIcon|OnceColor-GreyLight",
            UncheckedHoverImage = "DrawingTimelineIcon|OnceColor-Green",
            CheckedImage = "DrawingTimelineIcon|OnceColor-Green",
            CheckedHoverImage = "DrawingTimelineIcon|OnceColor-Green",
            Focusable = true,
            [ToolTip.TipProperty] = Labels.GetLabel("DrawView_ToolTip_DockTimeline"),
            [ToolTip.PlacementProperty] = PlacementMode.AnchorAndGravity,
            [ToolTip.VerticalOffsetProperty] = -30
        };

        // IsAutoToggleOn is false and IsChecked is not bound, so the checked state changes only
        // where other code sets it, while ToggleTimelineDock runs through a new RelayCommand. The
        // field is overwritten on each call, so it always points at the newest grid's button.
        buttonGrid.Children.Add(timelineDockButton);

        // The caller must insert the returned grid into a parent grid; its column is already set
        // from gridColumn.
        return buttonGrid;
    }
}

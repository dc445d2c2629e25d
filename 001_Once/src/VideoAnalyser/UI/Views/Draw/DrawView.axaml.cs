/*
 * Builds the Draw view's lower layout: a media holder grid with the recent-symbols strip beside a
 * viewbox around the drawing canvas, and a video controls row with the seek slider, the action
 * range slider and the control buttons. The canvas, seek slider, slider container, range slider
 * and field-mapping control are created only while their fields are null, so repeated builds reuse
 * those instances. Geometry helpers map the canvas area and the seek slider's span into another
 * visual's coordinates for the timeline overlay. The symbols timeline dock state and its height
 * are kept in AppSettings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Nornevia.Controls;
using ReactiveUI.Binding.ObservableForProperty;
using System;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs.CustomUserControl;
using static Once.VideoAnalyser.UI.Controls.BasicTimelineOverlay;
using AppEditions = Once.VideoAnalyser.Infrastructure.AppEditions;
using Rect = Avalonia.Rect;

namespace Once.VideoAnalyser.UI.Views.Draw;

public partial class DrawView : UserControl
{
	private void RemoveBasicTimeline()
	{
		if (this.basicTimeline == null)
		{
			return;
		}
		// Disposes the overlay, detaches it from its layer and clears the field, so a second call
		// returns at once.
		this.basicTimeline.Dispose();
		this.basicTimelineLayer?.Children.Remove(this.basicTimeline);
		this.basicTimeline = null;
	}


	/// <summary>
	/// Gives the area around the canvas viewbox in the overlay layer's coordinates, or null when
	/// either is missing, the transform fails or the area is empty.
	/// </summary>
	private Rect? PlayerAreaRect()
	{
		if (this.canvasViewBox?.Parent is not Visual visual || this.basicTimelineLayer == null)
		{
			return null;
		}
		Avalonia.Matrix? avaloniaMatrix = visual.TransformToVisual(this.basicTimelineLayer);
		if (!avaloniaMatrix.HasValue)
		{
			return null;
		}
		Avalonia.Matrix valueOrDefault = avaloniaMatrix.GetValueOrDefault();
		Rect bounds = visual.Bounds;
		// Bounds is in parent coordinates, so only its size is kept: for example, (100,50,800,450)
		// becomes (0,0,800,450), the visual's own space, which the matrix then maps into the
		// layer.
		bounds = new Rect(bounds.Size);
		Rect rect = bounds.TransformToAABB(valueOrDefault);
		// A zero-sized area, such as one not yet laid out, gives null; the negated comparison also
		// rejects NaN sizes.
		if (!(rect.Width > 0.0) || !(rect.Height > 0.0))
		{
			return null;
		}
		return rect;
	}

	/// <summary>
	/// Maps the slider's pixel range into target's X axis alongside its time span, so a time can
	/// later be placed over another visual.
	/// </summary>
	private SeekBarAxis? SeekBarAxisIn(Visual target)
	{
		VideoPlayerSliderControl? videoPlayerSliderControl = VideoPlayerSliderControl;
		if (videoPlayerSliderControl == null || !videoPlayerSliderControl.IsEffectivelyVisible)
		{
			return null;
		}
		(float num, float num2) = videoPlayerSliderControl.SliderRange;
		// Rejects an equal, inverted or NaN range; the same pattern guards the time span below.
		if (!(num2 > num))
		{
			return null;
		}
		double minTime = videoPlayerSliderControl.MinTime;
		double maxTime = videoPlayerSliderControl.MaxTime;
		if (!(maxTime > minTime))
		{
			return null;
		}
		Point? point = videoPlayerSliderControl.TranslatePoint(new Point(num, 0.0), target);
		if (!point.HasValue)
		{
			return null;
		}
		Point value = point.GetValueOrDefault();
		point = videoPlayerSliderControl.TranslatePoint(new Point(num2, 0.0), target);
		if (!point.HasValue)
		{
			return null;
		}
		Point value2 = point.GetValueOrDefault();
		// Example: SliderRange (10, 510) on a slider whose left edge lies 40 px right of target's
		// gives an axis from X 50 to 550 for MinTime to MaxTime.
		return new SeekBarAxis(minTime, maxTime, value.X, value2.X);
	}

	private void ShowTimelineDockHeight()
	{
		// The stored height stays as saved; only the shown height is clamped against the view's
		// current height.
		timelineDockHost.Height = ClampTimelineDockHeight(this.timelineDockHeight, Bounds.Height);
	}

	private void SaveTimelineDockHeight()
	{
		// The invariant culture writes a value such as 180.5 with a dot on every locale.
		AppSettings.Set("Draw.TimelineDockHeight", this.timelineDockHeight.ToString(System.Globalization.CultureInfo.InvariantCulture));
	}

	private void ToggleTimelineDock()
	{
		if (this.canvasControl == null)
		{
			return;
		}
		if (this.canvasControl.IsSymbolsTimelineDocked)
		{
			this.canvasControl.CloseSymbolsTimeline();
		}
		else
		{
			this.canvasControl.DockSymbolsTimeline(this.timelineDockSlot);
		}
	}

	private void OnSymbolsTimelinePlaceChanged(DrawingCanvasControl.TimelinePlace place)
	{
		bool docked = place == DrawingCanvasControl.TimelinePlace.Docked;
		this.timelineDockHost.IsVisible = docked;
		timelineDockButton.IsChecked = docked;
		// Stores "1" or "0", the value RestoreTimelineDock checks for.
		AppSettings.Set("Draw.TimelineDocked", docked ? "1" : "0");
	}

	private void RestoreTimelineDock()
	{
		// A missing key or any value other than "1" leaves the timeline closed.
		if (AppSettings.Get("Draw.TimelineDocked") != "1")
		{
			return;
		}
		// Docks only when the current view model's canvas control is this view's own.
		if (DataContext is not DrawViewModel drawViewModel || canvasControl == null || drawViewModel.DCC != canvasControl)
		{
			return;
		}
		canvasControl.DockSymbolsTimeline(timelineDockSlot);
	}

	private Grid CreateMediaHolder(int gridRow)
	{
		Grid grid = new()
		{
			[Grid.RowProperty] = gridRow,
			Background = GreyDarkColor,
			ColumnDefinitions = new ColumnDefinitions("40, *"),
			Name = "MediaHolder"
		};
		Avalonia.Controls.Controls children = grid.Children;
		// Column 0 is 40 px wide, and the recent-symbols strip starts hidden.
		DrawingSymbolsRecentControl item = new()
		{
			IsVisible = false,
			[Grid.ColumnProperty] = 0,
			Focusable = true,
			Name = "recentElements"
		};
		children.Add(item);
		grid.Children.Add(CreateCanvasAndFieldMappingControls(1));
		return grid;
	}

	private Grid CreateCanvasAndFieldMappingControls(int gridColumn)
	{
		Grid grid = new()
		{
			[Grid.ColumnProperty] = gridColumn,
			Background = Brushes.Black
		};
		Grid control = grid;
		Viewbox viewbox = new()
		{
			Stretch = Stretch.Uniform,
			Focusable = true,
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(5, 0, 0, 0)
		};
		control.Children.Add(viewbox);
		// PlayerAreaRect measures this viewbox's parent.
		this.canvasViewBox = viewbox;
		Grid child2 = new();
		viewbox.Child = child2;
		if (canvasControl == null)
		{
			canvasControl = new DrawingCanvasControl(DataContext as DrawViewModel)
			{
				Name = "DrawingCanvasControl"
			};
			DragDrop.SetAllowDrop(canvasControl, true);
			canvasControl.PointerWheelChanged += delegate (object? _, PointerWheelEventArgs e)
			{
				// A NaN position for MinTime means the slider has no usable range, so wheel turns
				// are ignored.
				if (VideoPlayerSliderControl != null && !float.IsNaN(VideoPlayerSliderControl.TimeToPosition(VideoPlayerSliderControl.MinTime)))
				{
					canvasControl?.PlayerSliderSeek();
					VideoPlayerSliderControl.HandlePointerWheel(e.Delta.X, e.Delta.Y);
				}
			};
		}
		(canvasControl.Parent as Panel)?.Children.Remove(canvasControl);
		// The line above detaches the canvas from any earlier panel, since a control can have only
		// one parent.
		child2.Children.Add(canvasControl);
		if (fieldMappingToTerrainControl == null)
		{
			FieldMappingToTerrainControl fieldMappingToTerrainControl = new()
			{
				Name = "fieldMappingToTerrainControl",
				[!Visual.IsVisibleProperty] = new Binding("IsFieldMappingActive")
				{
					Source = base.DataContext
				},
				IsHitTestVisible = true
			};
			this.fieldMappingToTerrainControl = fieldMappingToTerrainControl;
			// With no data context the method returns here, before the subscription and before the
			// control is added to child2.
			if (base.DataContext == null)
			{
				return grid;
			}
			DrawViewModel viewModel = (DrawViewModel)base.DataContext;
			// While the flag is true, the mapping controls are shown in a dialog; when it turns
			// false, the dialog is closed.
			viewModel.ObservableForProperty((DrawViewModel v) => v.IsFieldMappingActive).Subscribe(delegate
			{
				if (viewModel.IsFieldMappingActive)
				{
					Control? fieldMappingControls = this.fieldMappingToTerrainControl.GetFieldMappingControls();
					// Closing the dialog detaches the controls, which sets the flag false and so
					// runs the close branch below.
					fieldMappingControls.DetachedFromVisualTree += delegate
					{
						viewModel.IsFieldMappingActive = false;
					};
					CustomUserControlDialog customUserControlDialog = new(fieldMappingControls, Localization.Labels.GetLabel("FieldMapping_Title"), delegate
					{
						AppEditions.VideoAnalyserApplication.DialogService.CloseDialog(null);
						viewModel.IsFieldMappingActive = false;
					});
					// Key presses inside the dialog reach the view's own key handler.
					customUserControlDialog.KeyDown += delegate (object? s, KeyEventArgs e)
					{
						OnKeyDownEvent(s, e);
					};
					AppEditions.VideoAnalyserApplication.DialogService.ShowDialog(customUserControlDialog, false, null);
				}
				else
				{
					AppEditions.VideoAnalyserApplication.DialogService.CloseDialog(null);
				}
			});
			child2.Children.Add(fieldMappingToTerrainControl);
		}
		return grid;
	}

	private Grid CreateVideoPlayerControls(int gridRow)
	{
		Grid grid = new()
		{
			[Grid.RowProperty] = gridRow,
			Height = 60.0,
			Focusable = false,
			Background = GreyDarkColor,
			ColumnDefinitions = new ColumnDefinitions("8,*, Auto")
		};
		// Columns are an 8 px gap, the sliders' stretching column and an auto-sized column for the
		// buttons.
		Grid grid2 = grid;
		if (timeSliderControlContainer == null)
		{
			ContentControl contentControl = new()
			{
				[Grid.ColumnProperty] = 1,
				[!Visual.IsVisibleProperty] = new Binding("IsVideoSliderVisible")
				{
					Source = base.DataContext
				},
				Name = "timeSliderControlContainer",
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch
			};
			timeSliderControlContainer = contentControl;
			if (VideoPlayerSliderControl == null)
			{
				VideoPlayerSliderControl = new VideoPlayerSliderControl();
				timeSliderControlContainer.Content = VideoPlayerSliderControl;
				// Drags, hovers and wheel turns on the seek bar go to the view's seek-bar handlers: a
				// drag that lands in a pause snaps the playhead to it, and hovering shows a preview.
				VideoPlayerSliderControl.OnSeekStart = OnSeekBarSeekStarted;
				VideoPlayerSliderControl.OnSeekEnd = OnSeekBarSeekCompleted;
				VideoPlayerSliderControl.OnHoverTime = OnSeekBarHover;
				// Tunnel routing runs this before the slider's own bubbling wheel handlers, and
				// only while a video player exists.
				VideoPlayerSliderControl.AddHandler(InputElement.PointerWheelChangedEvent, delegate (object? sender, PointerWheelEventArgs e)
				{
					if (canvasControl?.VideoPlayer != null)
					{
						OnSeekBarPointerWheel(sender, e);
					}
				}, RoutingStrategies.Tunnel, handledEventsToo: false);
			}
			grid2.Children.Add(timeSliderControlContainer);
		}
		if (SimpleActionRangeSlider == null)
		{
			// It shares column 1 with the seek slider container; their visibility bindings decide
			// which one shows.
			SimpleRangeSliderControl simpleRangeSliderControl = new()
			{
				[Grid.ColumnProperty] = 1,
				[!Visual.IsVisibleProperty] = new Binding("IsEditVideoActionVisible")
				{
					Source = base.DataContext
				},
				Name = "SimpleActionRangeSlider",
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch
			};
			this.SimpleActionRangeSlider = simpleRangeSliderControl;
			grid2.Children.Add(SimpleActionRangeSlider);
		}
		grid2.Children.Add(CreateVideoControlButtons(2));
		if (this.notesPopup != null)
		{
			// The notes popup anchors to the newest controls row each time the row is built.
			this.notesPopup.PlacementTarget = grid2;
		}
		return grid2;
	}
}

using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Views.Draw.Controls;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;

namespace Once.VideoAnalyser.UI.Views.Draw
{
    /// <summary>
    /// The draw view's toolbar row and its media column (video, docked timeline, seek bar), and
    /// the small pieces the view's set-up calls.
    /// </summary>
    public partial class DrawView
    {
        private const string ShowTimelineDebugKey = "Draw.ShowTimelineDebug";
        private const double ToolbarButtonSize = 44;

        /// <summary>Whether the clip editor's messages are shown as information.</summary>
        private bool ShowTimelineDebug;

        /// <summary>A developer build shows the clip editor's messages.</summary>
        private static class DevBuild
        {
#if DEBUG
            public static bool Simple => true;
#else
            public static bool Simple => false;
#endif
        }

        /// <summary>Information for the user's log of what the view does.</summary>
        private sealed class TaskManager
        {
            public static TaskManager Manager { get; } = new();

            public void SendInformation(string message) => VideoAnalyserApplication.Log(message);
        }

        private void UpdateShowTimelineDebug()
        {
            ShowTimelineDebug = AppSettings.Get(ShowTimelineDebugKey) == "1";
        }

        private void Vm_IsEditVideoActionVisibleChanged(object? sender, EventArgs e)
        {
            InvalidateTimeSlidersVisual();
        }

        private void InvalidateTimeSlidersVisual()
        {
            VideoPlayerSliderControl?.InvalidateVisual();
            SimpleActionRangeSlider?.InvalidateVisual();
            basicTimeline?.Refresh();
        }

        /// <summary>Puts the drawing markers over the seek bar, where the seek bar's axis says.</summary>
        private void CreateBasicTimeline()
        {
            RemoveBasicTimeline();
            if (basicTimelineLayer == null)
            {
                return;
            }

            basicTimeline = new BasicTimelineOverlay(
                () => (DataContext as DrawViewModel)?.DCC?.MarkersFuncNew?.Invoke() ?? Array.Empty<(double Time, string Text, string Colour)>(),
                () => SeekBarAxisIn(basicTimelineLayer))
            {
                Width = basicTimelineLayer.Bounds.Width,
                Height = basicTimelineLayer.Bounds.Height
            };
            basicTimelineLayer.Children.Add(basicTimeline);
        }

        /// <summary>The media column: recent symbols and canvas, the docked timeline, then the player controls.</summary>
        private Grid MediaHolderAndVideoControls(int gridRow, int gridColumnSpan)
        {
            var grid = new Grid
            {
                [Grid.RowProperty] = gridRow,
                [Grid.ColumnSpanProperty] = gridColumnSpan,
                RowDefinitions = new RowDefinitions("*, Auto, Auto")
            };
            grid.Children.Add(CreateMediaHolder(0));

            timelineDockSlot ??= new ContentControl();
            timelineDockHost ??= new Border
            {
                [Grid.RowProperty] = 1,
                IsVisible = false,
                Height = TimelineDockDefaultPx,
                Background = GreyDarkColor,
                Child = timelineDockSlot
            };
            grid.Children.Add(timelineDockHost);
            grid.Children.Add(CreateVideoPlayerControls(2));

            basicTimelineLayer ??= new Canvas { [Grid.RowProperty] = 2, IsHitTestVisible = false };
            basicTimelineLayer.PropertyChanged += (_, e) =>
            {
                if (e.Property == BoundsProperty && basicTimeline != null)
                {
                    basicTimeline.Width = basicTimelineLayer.Bounds.Width;
                    basicTimeline.Height = basicTimelineLayer.Bounds.Height;
                }
            };
            grid.Children.Add(basicTimelineLayer);
            return grid;
        }

        /// <summary>
        /// The toolbar: back, undo and redo; one button per drawing tool with its options popup,
        /// then image import, screenshot, delete and snap; coach board options and help at the end.
        /// </summary>
        private Grid DrawingToolbarGrid(int gridRow, int gridColumnSpan)
        {
            var grid = new Grid
            {
                [Grid.RowProperty] = gridRow,
                [Grid.ColumnSpanProperty] = gridColumnSpan,
                Background = GreyDarkColor,
                ColumnDefinitions = new ColumnDefinitions("Auto, *, Auto")
            };
            if (DataContext is not DrawViewModel vm)
            {
                return grid;
            }

            ToolbarToggleButtonControl button(string icon, Common.Command command, object? parameter, string tooltipKey, bool dropdown = false) =>
                new(icon + "|OnceColor-GreyLight", command, parameter, dropdown, Labels.GetLabel(tooltipKey), width: ToolbarButtonSize, height: ToolbarButtonSize)
                {
                    [!IsEnabledProperty] = new Binding(nameof(vm.IsInEditMode)) { Source = vm }
                };

            var start = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
            start.Children.Add(new ToolbarToggleButtonControl("BackIcon|OnceColor-GreyLight", vm.GoBackCommand, null, false, Labels.GetLabel("Toolbar_Back_Tooltip"), width: ToolbarButtonSize, height: ToolbarButtonSize));
            start.Children.Add(button("UndoIcon", vm.UndoSymbolOperationCommand, null, "Toolbar_Undo_Tooltip"));
            start.Children.Add(button("RedoIcon", vm.RedoSymbolOperationCommand, null, "Toolbar_Redo_Tooltip"));
            grid.Children.Add(start);

            var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var categoryButtons = new Dictionary<string, ToolbarToggleButtonControl>();
            foreach (var (symbol, category, tooltip) in ToolbarCatalog.Buttons)
            {
                if (vm.CategoryNamed(category) is not { } toolCategory)
                {
                    continue;
                }
                var toolButton = button(symbol, vm.ToggleDrawingToolCommand, category, tooltip, toolCategory.IsConfigurable);
                categoryButtons[category] = toolButton;
                tools.Children.Add(toolButton);
            }
            tools.Children.Add(button("ImportFileIcon", vm.ImportImageCommand, null, "Toolbar_ToolImportImage_Tooltip"));
            tools.Children.Add(button("CameraIcon", vm.MakeScreenshotCommand, null, "Toolbar_ToolScreenshot_Tooltip"));
            tools.Children.Add(button("DeleteDrawingIcon", vm.DeleteSymbolCommand, null, "Toolbar_Delete_Tooltip"));
            tools.Children.Add(new ToolbarToggleButtonControl("MagnetIcon|OnceColor-GreyLight", vm.ToggleSnapCommand, null, false, Labels.GetLabel("Toolbar_Snap_Tooltip"), width: ToolbarButtonSize, height: ToolbarButtonSize));

            toolbarScrolViewer = new ScrollViewer
            {
                [Grid.ColumnProperty] = 1,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = tools
            };
            toolbarScrolViewer.PointerWheelChanged += ToolbarScrolViewer_PointerWheelChanged;
            grid.Children.Add(toolbarScrolViewer);

            var end = new StackPanel { [Grid.ColumnProperty] = 2, Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
            CoachBoardOptionsButton = new ToolbarToggleButtonControl("CoachBoardIcon|OnceColor-GreyLight", vm.CoachBoardOptionsCommand, null, false, Labels.GetLabel("Toolbar_CoachBoardOptions_Tooltip"), width: ToolbarButtonSize, height: ToolbarButtonSize);
            end.Children.Add(CoachBoardOptionsButton);
            end.Children.Add(new ToolbarToggleButtonControl("QuestionmarkIcon|OnceColor-GreyLight", vm.ShowHelpPopupCommand, null, false, Labels.GetLabel("Toolbar_Help_Tooltip"), width: ToolbarButtonSize, height: ToolbarButtonSize));
            grid.Children.Add(end);

            // The selected tool's options open under its button.
            var configurationPopup = new Popup
            {
                Placement = PlacementMode.Bottom,
                IsLightDismissEnabled = true,
                Child = new DrawingToolConfiguratorControl(),
                [!Popup.IsOpenProperty] = new Binding(nameof(vm.IsPopupVisible)) { Source = vm, Mode = BindingMode.TwoWay }
            };
            grid.Children.Add(configurationPopup);
            BindDrawingToolCategoryButtons(vm, configurationPopup, categoryButtons, grid);
            return grid;
        }
    }
}

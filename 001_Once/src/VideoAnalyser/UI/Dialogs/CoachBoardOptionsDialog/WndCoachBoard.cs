using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Once.CoachBoard;
using Once.VideoAnalyser.Infrastructure;
using Once.CoachBoard.UI.ViewModels;
using Once.CoachBoard.UI.Views.CoachBoard;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using System;
using System.Linq;

namespace Once.VideoAnalyser.UI.Dialogs.CoachBoardOptionsDialog
{
    /// <summary>
    /// тренерская доска
    /// </summary>
    public class WndCoachBoard : Window
    {
        /// <summary>
        /// Width-to-height ratio the resize handler holds, so a width of 800 gives a height of
        /// about 433.08, which is minHeight.
        /// </summary>
        private const double aspectRatio = 1.8472222222222223;
        private const double minWidth = 800;
        /// <summary>
        /// Equals minWidth divided by aspectRatio, so the two lower limits keep the same ratio.
        /// </summary>
        private const double minHeight = 433.0827067669173;
        private readonly CoachBoardView _coachBoardView;
        private readonly CoachBoardViewModel _coachBoardViewModel;
        private readonly CoachBoardProjectsView _coachBoardProjectsView;
        private readonly CoachBoardOptionsDialogViewModel coachBoardOptionsDialogViewModel;
        public readonly Grid MainGrid = new Grid();

        /// <summary>
        /// Creates a new instance of the <see cref="WndCoachBoard"/> class that shows the coach board.
        /// </summary>
        public WndCoachBoard(CoachBoardOptionsDialogViewModel viewModel, CommonViewModel model)
        {
            coachBoardOptionsDialogViewModel = viewModel;
            Closed += WndCoachBoard_Closed;
            Closing += WndCoachBoard_Closing;

            // Connect EditTraining to the CoachBoardView dialog
            CoachBoardView view = null;
            model.EditTraining = () => view?.ShowTrainingNotesDialog();
            view = _coachBoardView = new CoachBoardView(model);
            // Null if the view's DataContext is not a CoachBoardViewModel.
            _coachBoardViewModel = _coachBoardView.DataContext as CoachBoardViewModel;

            _coachBoardView.DoubleTapped += (sender, e) =>
            {
                if (WindowState != WindowState.FullScreen)
                {
                    WindowState = WindowState.FullScreen;
                }
                else
                {
                    WindowState = WindowState.Normal;
                }
            };

            MainGrid.Children.Add(_coachBoardView);
            Content = MainGrid;
        }

        /// <summary>
        /// Creates a new instance of the <see cref="WndCoachBoard"/> class.
        /// </summary>
        /// <param name="isCoachBoardRunFromDrawView">True, in case, that CoachBoard was run from Draw View Tab.</param>
        public WndCoachBoard(CoachBoardOptionsDialogViewModel viewModel, bool isCoachBoardRunFromDrawView = true)
        {
            coachBoardOptionsDialogViewModel = viewModel;
            Closed += WndCoachBoard_Closed;
            Closing += WndCoachBoard_Closing;

            // WndCoachBoard and its MainGrid are read from the view model and may be null, for
            // example while this window is still being built.
            _coachBoardProjectsView = new CoachBoardProjectsView(
                viewModel.Logger.LogInfo,
                viewModel.WndCoachBoard, viewModel.WndCoachBoard?.MainGrid, isCoachBoardRunFromDrawView);
            _coachBoardProjectsView.DoubleTapped += (sender, e) =>
            {
                if (WindowState != WindowState.FullScreen)
                {
                    WindowState = WindowState.FullScreen;
                }
                else
                {
                    WindowState = WindowState.Normal;
                }
            };
            MainGrid.Children.Add(_coachBoardProjectsView);
            Content = MainGrid;
        }

        // Switch the drawing tool category back to selection
        private void WndCoachBoard_Closed(object sender, EventArgs e)
        {
            if (coachBoardOptionsDialogViewModel != null)
            {
                coachBoardOptionsDialogViewModel.ViewModel.SelectedDrawingToolCategory = coachBoardOptionsDialogViewModel
                    .ViewModel.DrawingToolCategories.FirstOrDefault(x => x.Name == "Selection");
            }
        }

        private void WndCoachBoard_Closing(object sender, WindowClosingEventArgs e)
        {
            // Save movement path setting
            CoachBoardViewModel? cbvm = this.GetVisualDescendants().OfType<CoachBoardView>().LastOrDefault()?.DataContext as CoachBoardViewModel;
            // The projects view may hold no board, and then nothing is saved.
            if (cbvm != null)
            {
                AppSettings.SaveMovementSettings(cbvm.MovementPathDisplay);
            }

            // Notify the view model that the view is being left
            if (cbvm != null)
            {
                cbvm.OnNavigatedFrom();
            }
        }

        /// <summary>
        /// Responds to changes in the size of the window and adjusts the window dimensions to maintain a fixed aspect
        /// ratio.
        /// </summary>
        /// <remarks>This method keeps the window at a fixed aspect ratio by adjusting
        /// either the width or height based on which property changed.</remarks>
        /// <param name="sender">The source of the event, typically the window being resized.</param>
        /// <param name="e">Event data containing information about the new and previous window size.</param>
        private void WndCoachBoard_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            double newWidth = e.NewSize.Width;
            double newHeight = e.NewSize.Height;

            // Limits
            if (newWidth < minWidth)
            {
                newWidth = minWidth;
            }

            if (newHeight < minHeight)
            {
                newHeight = minHeight;
            }

            // Keep the fixed aspect ratio
            if (e.WidthChanged)
            {
                newHeight = newWidth / aspectRatio;
            }
            else if (e.HeightChanged)
            {
                newWidth = newHeight * aspectRatio;
            }

            // Apply only when the size differs
            if (this.Width != newWidth || this.Height != newHeight)
            {
                this.Width = newWidth;
                this.Height = newHeight;

                MainGrid.Width = newWidth;
                MainGrid.Height = newHeight;
                this.FrameSize = new Avalonia.Size(newWidth, newHeight);
                MainGrid.InvalidateVisual();
            }

            // Reset on every size change, whether or not the size was adjusted.
            this.WindowDecorations = WindowDecorations.Full;
        }
    }
}

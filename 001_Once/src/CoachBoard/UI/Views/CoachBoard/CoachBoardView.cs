/*
 * Builds the board screen in code: a top bar of buttons and bound text over the board canvas, in a
 * two-row grid that also hosts the notes dialog. The constructor makes the view model and sets it
 * as DataContext, so every Binding below resolves against it, then hands it the canvas. Saving
 * notes goes through the shared view model, whose training-edited hook (set by the board view
 * model) resets the field and redraws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Once.CoachBoard.UI.ViewModels;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Dialogs.CustomUserControl;

namespace Once.CoachBoard.UI.Views.CoachBoard;

/// <summary>The board of a training: a bar (back, title, notes, boards, PDF) over the board itself.</summary>
public class CoachBoardView : UserControl
{
    private readonly Grid root = new();

    public CoachBoardView(CommonViewModel commonViewModel)
    {
        var vm = new CoachBoardViewModel(commonViewModel);
        DataContext = vm;
        // The canvas is stored on the view model, which invalidates it when the board index or
        // training changes; it must exist before it is placed in row 1 below.
        vm.CanvasViewControl = new BoardCanvasControl(vm);

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(10) };
        // When opened from the draw view, the bar has no back button.
        if (!commonViewModel.IsCoachBoardRunFromDrawView)
            bar.Children.Add(BarButton(Labels.GetLabel("ExportOptionsDialog_Button_Back"), (_, _) => commonViewModel.GoBack?.Invoke()));
        bar.Children.Add(new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 16, Foreground = Brushes.White, [!TextBlock.TextProperty] = new Binding("Training.Title") });
        bar.Children.Add(BarButton(Labels.GetLabel("Training_TrainingsView_EditTrainingTitle"), (_, _) => commonViewModel.EditTraining?.Invoke()));
        bar.Children.Add(new Button { Content = "<", [!Button.CommandProperty] = new Binding(nameof(vm.PreviousBoardCommand)) });
        bar.Children.Add(new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White, [!TextBlock.TextProperty] = new Binding(nameof(vm.BoardText)) });
        bar.Children.Add(new Button { Content = ">", [!Button.CommandProperty] = new Binding(nameof(vm.NextBoardCommand)) });
        bar.Children.Add(BarButton(Labels.GetLabel("TrainingList_Menu_ExportToPdfTraining"), async (_, _) => await vm.RunExportSafelyAsync(vm.ExportToPdfAsync)));

        // Row 0 sizes to the bar; row 1 takes the remaining height for the canvas.
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        // A missing resource leaves the background null.
        root.Background = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush;
        root.Children.Add(bar);
        Grid.SetRow(vm.CanvasViewControl, 1);
        root.Children.Add(vm.CanvasViewControl);
        Content = root;
    }

    private static Button BarButton(string text, System.EventHandler<Avalonia.Interactivity.RoutedEventArgs> click)
    {
        var button = new Button { Content = text };
        button.Click += click;
        return button;
    }

    /// <summary>Edits the training's notes over the board; OK saves them.</summary>
    public void ShowTrainingNotesDialog()
    {
        if (DataContext is not CoachBoardViewModel vm)
            return;
        var notes = new TextBox { Text = vm.Training.Description, AcceptsReturn = true, MinHeight = 120 };
        var ok = new Button { Content = Labels.GetLabel("StdButtonOkLabel"), HorizontalAlignment = HorizontalAlignment.Right, Classes = { "Once-ButtonGreen" } };
        CustomUserControlDialog? dialog = null;
        // The variable is declared first so the close callback can remove the very dialog it
        // belongs to.
        dialog = new CustomUserControlDialog(new StackPanel { Spacing = 8, Children = { notes, ok } }, vm.Training.Title, () => root.Children.Remove(dialog!)) { DataContext = vm };
        // Spanning both rows lets the dialog cover the bar and the board.
        Grid.SetRowSpan(dialog, 2);
        ok.Click += async (_, _) =>
        {
            // The dialog closes before the save is awaited; a null text is stored as an empty
            // string.
            root.Children.Remove(dialog);
            vm.Training.Description = notes.Text ?? "";
            await vm.Common.SaveAsync();
            vm.Common.OnTrainingEdited?.Invoke();
        };
        root.Children.Add(dialog);
    }

    /// <summary>Releases an offscreen view (built only to export) and its board.</summary>
    public void TeardownOffscreen()
    {
        (DataContext as CoachBoardViewModel)?.Dispose();
        // Clearing DataContext and Content drops the bindings and the grid after the view model
        // has released its field bitmap.
        DataContext = null;
        Content = null;
    }
}

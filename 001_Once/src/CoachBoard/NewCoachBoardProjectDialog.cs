using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser.Localization;

namespace Once.CoachBoard;

/// <summary>The form of <see cref="NewProjectDialogViewModel"/>: a new training, or (isEdit) the details of one.</summary>
public class NewCoachBoardProjectDialog : UserControl
{
    public NewCoachBoardProjectDialog(bool isEdit)
    {
        var form = new StackPanel { Spacing = 8, Width = 420 };
        form.Children.Add(new TextBlock
        {
            Text = Labels.GetLabel(isEdit ? "Training_TrainingsView_EditTrainingTitle" : "Training_TrainingsView_NewTrainingTitle"),
            FontSize = 18,
            Foreground = Brushes.White
        });
        foreach (var (label, field, lines) in new[]
        {
            ("Training_NewTraining_Title", nameof(NewProjectDialogViewModel.Title), false),
            ("Training_NewTraining_Description", nameof(NewProjectDialogViewModel.Description), true),
            ("Training_NewTraining_Objectives", nameof(NewProjectDialogViewModel.TrainingObjectives), true),
            ("Training_NewTraining_Players", nameof(NewProjectDialogViewModel.Players), false),
            ("Training_NewTraining_Duration", nameof(NewProjectDialogViewModel.Duration), false),
        })
        {
            form.Children.Add(new TextBlock { Text = Labels.GetLabel(label), Foreground = Brushes.LightGray });
            form.Children.Add(new TextBox
            {
                AcceptsReturn = lines,
                MinHeight = lines ? 60 : 0,
                [!TextBox.TextProperty] = new Binding(field) { Mode = BindingMode.TwoWay }
            });
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(new Button { Content = Labels.GetLabel("RenameActionDialog_Button_Cancel"), [!Button.CommandProperty] = new Binding(nameof(NewProjectDialogViewModel.CancelCommand)) });
        buttons.Children.Add(new Button { Content = Labels.GetLabel("RenameActionDialog_Button_Ok"), [!Button.CommandProperty] = new Binding(nameof(NewProjectDialogViewModel.SaveCommand)) });
        form.Children.Add(buttons);

        Content = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#2B2C2E")),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = form
        };
    }
}

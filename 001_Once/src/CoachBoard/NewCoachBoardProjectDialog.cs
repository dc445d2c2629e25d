using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Dialogs;

namespace Once.CoachBoard;

/// <summary>The form of <see cref="NewProjectDialogViewModel"/>: a new training, or (isEdit) the details of one.</summary>
public class NewCoachBoardProjectDialog(bool isEdit)
    : DialogBase(Labels.GetLabel(isEdit ? "Training_TrainingsView_EditTrainingTitle" : "Training_TrainingsView_NewTrainingTitle"))
{
    protected override void PopulateDialogContent(Grid contentGrid)
    {
        var form = new StackPanel { Spacing = 8 };
        // Each row is a label key, the view-model property its box binds to, and whether the box
        // takes several lines.
        foreach (var (label, field, lines) in new[]
        {
            ("Training_NewTraining_Title", nameof(NewProjectDialogViewModel.Title), false),
            ("Training_NewTraining_Description", nameof(NewProjectDialogViewModel.Description), true),
            ("Training_NewTraining_Objectives", nameof(NewProjectDialogViewModel.TrainingObjectives), true),
            ("Training_NewTraining_Players", nameof(NewProjectDialogViewModel.Players), false),
            ("Training_NewTraining_Duration", nameof(NewProjectDialogViewModel.Duration), false),
        })
        {
            form.Children.Add(new TextBlock { Text = Labels.GetLabel(label), Foreground = LabelTextBlockForeground });
            // Multi-line boxes accept Return and get a 60-unit minimum height. The two-way binding
            // lets the view model, and so the Save button's state, follow every edit.
            form.Children.Add(new TextBox
            {
                AcceptsReturn = lines,
                MinHeight = lines ? 60 : 0,
                [!TextBox.TextProperty] = new Binding(field) { Mode = BindingMode.TwoWay }
            });
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(new Button { Content = Labels.GetLabel("RenameActionDialog_Button_Cancel"), [!Button.CommandProperty] = new Binding(nameof(NewProjectDialogViewModel.CancelCommand)) });
        buttons.Children.Add(new Button { Content = Labels.GetLabel("RenameActionDialog_Button_Ok"), Classes = { "Once-ButtonGreen" }, [!Button.CommandProperty] = new Binding(nameof(NewProjectDialogViewModel.SaveCommand)) });
        form.Children.Add(buttons);

        var card = CreateCard();
        card.Child = form;
        contentGrid.Children.Add(card);
    }

    /// <summary>
    /// Only the width is fixed; the height follows the form's content.
    /// </summary>
    protected override void SetDialogDimensions()
    {
        Width = 460;
    }
}

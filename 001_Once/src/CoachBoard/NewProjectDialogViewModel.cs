using System;
using System.Linq;
using Once.CoachBoard.Infrastructure.DatabaseModels;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Core;
using ViewModelBase = Once.CoachBoard.UI.Common.ViewModelBase;

namespace Once.CoachBoard;

/// <summary>The dialog that creates a training, or edits the details of <see cref="TrainingViewModel"/>.</summary>
public class NewProjectDialogViewModel : ViewModelBase
{
    private readonly ITrainingDialogHost host;

    public CoachBoardProjectViewModel? TrainingViewModel { get; }

    private string title = "";
    public string Title
    {
        get => title;
        set
        {
            title = value ?? "";
            // Null-conditional because the constructor sets Title before SaveCommand exists. The
            // call re-evaluates whether Save is enabled, which requires a non-blank title.
            SaveCommand?.RaiseCanExecuteChanged();
        }
    }
    public string Description { get; set; }
    public string TrainingObjectives { get; set; }
    public string Players { get; set; }
    public string Duration { get; set; }

    public Command SaveCommand { get; }
    public Command CancelCommand { get; }

    public NewProjectDialogViewModel(ITrainingDialogHost host, CoachBoardProjectViewModel? trainingViewModel)
    {
        this.host = host;
        TrainingViewModel = trainingViewModel;
        var t = trainingViewModel?.Training;
        Title = t?.Title ?? "";
        Description = t?.Description ?? "";
        TrainingObjectives = t?.TrainingObjectives ?? "";
        Players = t?.Players ?? "";
        Duration = t?.Duration ?? "";
        // Save stays disabled while the title is empty or whitespace.
        SaveCommand = new RelayCommand(Save, () => !string.IsNullOrWhiteSpace(Title));
        CancelCommand = new RelayCommand(Close);
    }

    /// <summary>A new training gets one empty board; an edited one keeps its boards.</summary>
    public async void Save()
    {
        var training = TrainingViewModel?.Training ?? DBTraining.CreateNew();
        // Only a new training gets the default background; an edited one keeps its own.
        if (TrainingViewModel == null)
            training.SetBackground("design", "default");
        training.Title = Title.Trim();
        training.Description = Description;
        training.TrainingObjectives = TrainingObjectives;
        training.Players = Players;
        training.Duration = Duration;
        // The dialog closes before storing. With no repository, an edited training keeps the new
        // values in memory but nothing is written.
        Close();
        var repository = host.Repository;
        if (repository == null)
            return;
        await repository.AddOrUpdate(training);
        // Without this feature, Save writes only the first board of each changed training.
        await repository.Save(host.EnabledFeatures.Contains("CoachBoardPRO_SaveAllAnimatedFrames"));
        TrainingViewModel?.OnSaved?.Invoke();
        await host.RefreshTrainingList();
    }

    public void Close()
    {
        // When run from the draw view the dialog lives in the modal container, so it is removed
        // from there and the preloaded dialog is dropped with it.
        if (host.IsCoachBoardRunFromDrawView)
        {
            host.ModalContainer?.Children.Clear();
            host.PreloadedNewTrainingDialog = null;
        }
        else
        {
            host.CloseDialog(this);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Once.CoachBoard.DAL.Repositories;
using Once.CoachBoard.Infrastructure.DatabaseModels;
using Once.CoachBoard.UI.Core;

namespace Once.CoachBoard.UI.ViewModels;

/// <summary>What a board needs from the program that opens it: the training, where it is saved, and the way back.</summary>
public class CommonViewModel(DBTraining training, bool isReadOnly, TrainingRepository repository, Action goBack,
    DialogService dialogService, IEnumerable<string> enabledFeatures, bool isCoachBoardRunFromDrawView, bool televisionMode)
{
    public DBTraining Training { get; } = training;
    public bool IsReadOnly { get; } = isReadOnly;
    public TrainingRepository Repository { get; } = repository;
    public Action GoBack { get; } = goBack;
    public DialogService DialogService { get; } = dialogService;
    public IEnumerable<string> EnabledFeatures { get; } = enabledFeatures ?? Array.Empty<string>();
    public bool IsCoachBoardRunFromDrawView { get; } = isCoachBoardRunFromDrawView;
    public bool TelevisionMode { get; } = televisionMode;

    /// <summary>Opens the editor of the training's details; set by whoever opens the board.</summary>
    public Action? EditTraining { get; set; }

    /// <summary>Called after the training's details were saved, so the board shows them.</summary>
    public Action? OnTrainingEdited { get; set; }

    public async Task SaveAsync()
    {
        if (IsReadOnly)
            return;
        await Repository.AddOrUpdate(Training);
        await Repository.Save(EnabledFeatures.Contains("CoachBoardPRO_SaveAllAnimatedFrames"));
    }
}

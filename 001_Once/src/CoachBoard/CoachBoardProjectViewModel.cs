using System;
using System.Globalization;
using Once.CoachBoard.Infrastructure.DatabaseModels;
using Once.CoachBoard.UI.Common;
using Once.CoachBoard.UI.ViewModels;

namespace Once.CoachBoard;

/// <summary>One row of the trainings list.</summary>
public class CoachBoardProjectViewModel(DBTraining training) : ViewModelBase
{
    private bool isChecked;
    private bool isInEditMode;

    public DBTraining Training { get; } = training;

    public string Name
    {
        get => Training.Title;
        set
        {
            Training.Title = value;
            OnPropertyChanged();
        }
    }

    public string CreationDate => Training.CreationDate.ToString("g", CultureInfo.CurrentCulture);

    public bool IsChecked
    {
        get => isChecked;
        set
        {
            isChecked = value;
            OnPropertyChanged();
        }
    }

    public bool IsInEditMode
    {
        get => isInEditMode;
        set
        {
            isInEditMode = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Shows the board for a television screen (bigger and without the tools).</summary>
    public bool TelevisionMode { get; set; }

    /// <summary>The open board of this training, if any.</summary>
    public CommonViewModel? Board { get; set; }

    /// <summary>Called after the training's details were edited and saved.</summary>
    public Action? OnSaved { get; set; }
}

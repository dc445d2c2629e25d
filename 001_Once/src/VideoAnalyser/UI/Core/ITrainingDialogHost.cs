using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Once.CoachBoard.DAL.Repositories;

namespace Once.VideoAnalyser.UI.Core;

/// <summary>What the new/edit training dialog needs from the list of trainings that opened it.</summary>
public interface ITrainingDialogHost
{
    TrainingRepository Repository { get; }

    IEnumerable<string> EnabledFeatures { get; }

    /// <summary>Set when the list runs inside the draw view, where dialogs sit in ModalContainer.</summary>
    bool IsCoachBoardRunFromDrawView { get; }

    Panel ModalContainer { get; }

    Action<object> CloseDialog { get; }

    Task RefreshTrainingList();

    Control? PreloadedNewTrainingDialog { get; set; }
}

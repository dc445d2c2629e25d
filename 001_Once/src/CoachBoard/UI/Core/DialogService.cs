namespace Once.CoachBoard.UI.Core;

/// <summary>The window and the dialog container of the program that holds a board.</summary>
public class DialogService : Once.VideoAnalyser.UI.Core.DialogService
{
}

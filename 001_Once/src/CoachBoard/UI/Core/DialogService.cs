using Avalonia.Controls;

namespace Once.CoachBoard.UI.Core;

/// <summary>The window and the dialog container of the program that holds a board.</summary>
public class DialogService
{
    public Window? ViewHolder { get; private set; }

    public Panel? DialogContainer { get; private set; }

    public void SetViewHolder(Window viewHolder) => ViewHolder = viewHolder;

    public void SetDialogContainer(Panel dialogContainer) => DialogContainer = dialogContainer;
}

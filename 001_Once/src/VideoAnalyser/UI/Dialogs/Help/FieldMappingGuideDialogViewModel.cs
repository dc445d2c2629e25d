/*
 * A dialog view model whose only behaviour is a close command, created in the constructor with a
 * reference to this instance.
 */
using System;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Dialogs.Help
{
    public class FieldMappingGuideDialogViewModel : DialogViewModelBase
    {
        public Command CloseDialogCommand { get; private set; }

        public event EventHandler EnableHotkeysEvent;

        public FieldMappingGuideDialogViewModel()
        {
            CloseDialogCommand = new CloseDialogCommand(this);
        }
    }
}

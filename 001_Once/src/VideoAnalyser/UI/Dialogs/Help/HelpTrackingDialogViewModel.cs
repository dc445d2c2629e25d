/*
 * Serves HelpTrackingDialog: holds the close command that its buttons and Escape key run, and a
 * LanguageCode that raises change notifications when set.
 */
using System;

using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Dialogs.Help
{
    public class HelpTrackingDialogViewModel : DialogViewModelBase
    {
        public Command CloseDialogCommand { get; private set; }

        private string languageCode;
        public event EventHandler EnableHotkeysEvent;

        public string LanguageCode
        {
            get { return languageCode; }
            set
            {
                languageCode = value;
                OnPropertyChanged(nameof(LanguageCode));
            }
        }

        public HelpTrackingDialogViewModel()
        {
            // The close command is built around this view model instance.
            CloseDialogCommand = new CloseDialogCommand(this);
        }
    }

}

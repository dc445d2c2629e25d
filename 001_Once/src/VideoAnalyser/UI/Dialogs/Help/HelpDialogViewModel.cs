/*
 * Serves HelpDialog: exposes the close command that its buttons and Escape key run, and a
 * LanguageCode whose changes are announced so the image binding re-evaluates.
 */
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Dialogs.Help
{
    public class HelpDialogViewModel : DialogViewModelBase
    {
        public Command CloseDialogCommand { get; private set; }

        private string languageCode;
        public string LanguageCode
        {
            get { return languageCode; }
            set
            {
                languageCode = value;
                OnPropertyChanged(nameof(LanguageCode));
            }
        }
        public HelpDialogViewModel()
        {
            CloseDialogCommand = new CloseDialogCommand(this);
        }
    }

}

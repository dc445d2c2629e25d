/*
 * Holds the playlist name edited by the dialog and a close command built around this view model.
 * Each set raises change notification so bindings refresh.
 */
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Dialogs.EditPlaylistName
{
    public class EditPlaylistNameDialogViewModel : DialogViewModelBase
    {
        public Command CloseDialogCommand { get; private set; }

        private string playlistName;

        public string PlaylistName
        {
            get { return playlistName; }
            // Notifies even when the value is unchanged.
            set { playlistName = value; OnPropertyChanged(nameof(PlaylistName)); }
        }

        public EditPlaylistNameDialogViewModel()
        {
            CloseDialogCommand = new CloseDialogCommand(this);
        }
    }
}

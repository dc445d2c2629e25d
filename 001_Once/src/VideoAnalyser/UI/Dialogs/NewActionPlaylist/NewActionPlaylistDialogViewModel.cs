/*
 * Holds the name typed into the new playlist dialog and the command that closes it. PlaylistName
 * raises change notification, so the bound text box follows changes made in code.
 */
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Dialogs.NewActionPlaylist;

public class NewActionPlaylistDialogViewModel : DialogViewModelBase
{
    public Command CloseDialogCommand { get; private set; }
    private string playlistName;
    public string PlaylistName
    {
        get
        {
            return playlistName;
        }
        set
        {
            playlistName = value;
            OnPropertyChanged(nameof(PlaylistName));
        }
    }

    /// <summary>Whether the new playlist is to carry a description.</summary>
    public bool AddDescription { get; set; }

    public NewActionPlaylistDialogViewModel()
    {
        CloseDialogCommand = new CloseDialogCommand(this);
    }

    /// <summary>Starts with a proposed playlist name.</summary>
    public NewActionPlaylistDialogViewModel(string playlistName) : this()
    {
        // Chained to this() so CloseDialogCommand exists before the name is set.
        PlaylistName = playlistName;
    }
}

/*
 * Holds the state of the replace-video-source dialog: which source mode is active, the current
 * path, and the commands that confirm or cancel. The mode is chosen once from the prefix of the
 * initial path. Confirming passes VideoFilePath to the caller's callback and then closes the
 * dialog.
 */
using Avalonia.Controls;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.UI.Common;
using System;

namespace Once.VideoAnalyser.UI.Dialogs.ReplaceVideoSource;

public class ReplaceVideoSourceDialogViewModel : DialogViewModelBase
{
    public Command ReplaceVideoSourceCommand { get; private set; }
    public Command CloseDialogCommand { get; private set; } = new RelayCommand<object>((o) =>
    {
        VideoAnalyserApplication.DialogService.CloseDialog();
    });


    /// <summary>
    /// The constructor sets this flag and IsFilepathFromUrl to opposite values; each setter changes
    /// one flag alone and raises a change event even when the value is unchanged.
    /// </summary>
    private bool isFilepathFromComputer = false;
    public bool IsFilepathFromComputer
    {
        get { return this.isFilepathFromComputer; }
        set
        {
            this.isFilepathFromComputer = value;
            OnPropertyChanged("IsFilepathFromComputer");
        }
    }

    private string videoFilePath = String.Empty;
    public string VideoFilePath
    {
        get { return this.videoFilePath; }
        set
        {
            this.videoFilePath = value;
            OnPropertyChanged("VideoFilePath");
        }
    }

    private bool isFilepathFromUrl = false;
    public bool IsFilepathFromUrl
    {
        get { return this.isFilepathFromUrl; }
        set
        {
            this.isFilepathFromUrl = value;
            OnPropertyChanged("IsFilepathFromUrl");
        }
    }

    public ReplaceVideoSourceDialogViewModel(string initialVideoPath, Action<string> onNewVideoPathConfirmed)
    {
        if (initialVideoPath.StartsWith("http://") || initialVideoPath.StartsWith("https://"))
        {
            this.IsFilepathFromUrl = true;
            this.IsFilepathFromComputer = false;
        }
        else
        {
            this.IsFilepathFromComputer = true;
            this.IsFilepathFromUrl = false;
        }

        this.VideoFilePath = initialVideoPath;
        this.ReplaceVideoSourceCommand = new RelayCommand<object>((o) =>
        {
            onNewVideoPathConfirmed(this.VideoFilePath);
            VideoAnalyserApplication.DialogService.CloseDialog();
        });
    }
}

/*
 * Holds the state of the new analysis project dialog: the entered name, its validity flag set by
 * CreateAnalysisCommand, and the existing analyses. The name and the flag raise change
 * notifications. The constructor starts the flag at true, before any attempt to create.
 */
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Dialogs.NewAnalysisProject.Commands;
using Once.VideoAnalyser.UI.ViewModels;
using System.Collections.Generic;
using System.Linq;
using static Once.VideoAnalyser.Infrastructure.AppEditions.VideoAnalyserApplication;

namespace Once.VideoAnalyser.UI.Dialogs.NewAnalysisProject;

public class NewAnalysisProjectDialogViewModel : DialogViewModelBase
{
    private string analysisName;
    private bool isValidAnalysisName;
    private List<DBVideoAnalysis> _videoAnalyses;

    public Command CreateAnalysisCommand { get; private set; }
    public Command CloseDialogCommand { get; private set; }
    public string AnalysisName
    {
        get
        {
            return analysisName;
        }
        set
        {
            analysisName = value;
            OnPropertyChanged(nameof(AnalysisName));
        }
    }
    public bool IsValidAnalysisName
    {
        get
        {
            return isValidAnalysisName;
        }
        set
        {
            isValidAnalysisName = value;
            OnPropertyChanged(nameof(IsValidAnalysisName));
        }
    }
    public List<DBVideoAnalysis> VideoAnalyses
    {
        get
        {
            return _videoAnalyses;
        }
        set
        {
            _videoAnalyses = value;
            OnPropertyChanged(nameof(VideoAnalyses));
        }
    }
    /// <summary>
    /// Plain field with no change notification; Lista reads it to build its items.
    /// </summary>
    public List<DBVideoAnalysis> AnalysisList;

    private List<AnalysisProjectViewModel> lista;
    public List<AnalysisProjectViewModel> Lista
    {
        get
        {
            // Built once and cached, so later changes to AnalysisList do not appear. While
            // AnalysisRepo is null the list stays null, and the next read tries again.
            if (lista == null)
            {
                if (AnalysisRepo != null)
                {
                    // Each existing analysis is wrapped with its favourites, good and bad notes,
                    // playlists and drawings all marked for import.
                    lista = AnalysisList.Select(a => new AnalysisProjectViewModel(a)
                    {
                        ImportFavoritesGoodBadNotes = true,
                        ImportPlaylists = true,
                        ImportDrawings = true
                    }).ToList();
                }
            }

            return lista;
        }
    }

    public NewAnalysisProjectDialogViewModel()
    {
        CreateAnalysisCommand = new CreateAnalysisCommand(this);
        CloseDialogCommand = new CloseDialogCommand(this);
        IsValidAnalysisName = true;
    }
}

/*
 * Backs the CoachBoard project list. It loads the trainings from a TrainingRepository into
 * CoachBoardProjectViewModel items, then filters and sorts them by search text. Its commands
 * create, rename, delete, duplicate, import, open and export trainings. Most commands do their
 * work on the Avalonia UI thread: they ask the application DialogService for a confirmation or a
 * file path, change the repository, save it and reload the list through RefreshTrainingList.
 * RefreshTrainingList creates the repository on its first run, so the commands that check
 * Repository for null do nothing before that. IsCoachBoardRunFromDrawView chooses between two
 * hosting modes: navigating to a CoachBoard view, or placing dialogs and the board directly into
 * the panel given to GetModalContainer.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Once.CoachBoard.DAL.Repositories;
using Once.CoachBoard.Infrastructure;
using Once.CoachBoard.Infrastructure.DatabaseModels;
using Once.CoachBoard.UI.Common;
using Once.CoachBoard.UI.Core;
using Once.CoachBoard.UI.ViewModels;
using Once.CoachBoard.UI.Views.CoachBoard;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.ViewModels;
using ViewModelBase = Once.CoachBoard.UI.Common.ViewModelBase;

namespace Once.CoachBoard;

/// <summary>
/// View model for the training list. Through the explicit ITrainingDialogHost members, training
/// dialogs can trigger a reload and read or replace the preloaded dialog.
/// </summary>
public class CoachBoardProjectsViewModel : ViewModelBase, ITrainingDialogHost
{
    /// <summary>
    /// Stays null until the first RefreshTrainingList call creates it. The delete, rename, import
    /// and duplicate commands check it for null and skip their work until then.
    /// </summary>
    private TrainingRepository? repository = null;
    public Func<string, string> AppSettingsGet => AppSettings.Get;
    public Func<string, string> GetLabel => Labels.GetLabel;
    /// <summary>
    /// The null-forgiving operator hides the case where the application has no DialogService; the
    /// value is then null.
    /// </summary>
    public Window ViewHolder => VideoAnalyserApplication.DialogService?.GetViewHolder()!;
    public Panel DialogContainer => VideoAnalyserApplication.DialogService?.GetDialogContainer()!;
    public Action<object> CloseDialog => VideoAnalyserApplication.DialogService.CloseDialog;
    public Once.VideoAnalyser.UI.Core.DialogService DialogService => VideoAnalyserApplication.DialogService;
    /// <summary>
    /// An expired licence yields an empty list, so every Contains check on it comes out false. This
    /// includes the CoachBoardPRO_SaveAllAnimatedFrames flag passed to each Save call.
    /// </summary>
    public IEnumerable<string> EnabledFeatures => VideoAnalyserApplication.UserBaseManager.IsLicenceExpired ? Array.Empty<string>() : VideoAnalyserApplication.UserBaseManager.ProductFeatureList;
    public Action<object> GoBack => VideoAnalyserApplication.NavigationService.GoBack;
    public Action<string, object> ShowView => VideoAnalyserApplication.NavigationService.ShowView;

    public async Task<string> ShowSaveToXmlDialog(string a, string b) => await VideoAnalyserApplication.DialogService.ShowSaveToXmlDialog(a, b);
    public static async Task<string[]> ShowImportTrainingXmlDialog(string title) => await VideoAnalyserApplication.DialogService.ShowImportTrainingXmlDialog(title);
    public static async Task ShowOkMessageBox(string a, string b) => await VideoAnalyserApplication.DialogService.ShowOkMessageBox(a, b);
    public async Task<object> ShowNew(NewProjectDialogViewModel vm) => await VideoAnalyserApplication.DialogService.ShowNewTrainingDialog(vm);

    /// <summary>
    /// Default logger. The constructor replaces it only when it is given a non-null log.
    /// </summary>
    public Action<string> Log = Console.WriteLine;

    /// <summary>
    /// Dialog built for editing an existing training, kept so it can be attached or shown again. It
    /// is set to null when the command opens the dialog for a new training, and ITrainingDialogHost
    /// exposes it as a plain Control.
    /// </summary>
    public NewCoachBoardProjectDialog? PreloadedNewTrainingDialog { get; set; }

    public Command ShowNewTrainingDialogCommand { get; set; }

    public Command DeleteTrainingCommand { get; set; }

    public Command RenameTrainingCommand { get; set; }

    public Command ExportTrainingCommand { get; set; }

    public Command ExportTrainingCommandPDF { get; set; }

    public Command EnterRenameModeCommand { get; set; }

    public Command ExitRenameModeCommand { get; set; }

    public ICommand ShowTacticalBoardViewCommand { get; set; }

    public Command DeleteMultipleTrainingsCommand { get; set; }

    public Command ImportTrainingCommand { get; set; }

    public Command OpenTrainingCommand { get; set; }

    public Command DuplicateTrainingCommand { get; set; }

    /// <summary>
    /// Window that hosts the board in draw-view mode. ShowTacticalBoardViewCommand overwrites it
    /// with an ancestor of ModalContainer.
    /// </summary>
    public Window CB_window { get; set; }

    /// <summary>
    /// Grid whose children are replaced by the board view in draw-view mode.
    /// ShowTacticalBoardViewCommand takes it from an ancestor of ModalContainer.
    /// </summary>
    public Grid CB_grid { get; set; }

    /// <summary>
    /// Builds every command, stores the run mode, then starts the first list load. The can-execute
    /// lambdas read TrainingList, whose getter creates an empty list on demand, so they work even
    /// before the load finishes.
    /// </summary>
    public CoachBoardProjectsViewModel(Action<string>? log, Window _CB_window = null, Grid _CB_grid = null, bool IsCoachBoardRunFromDrawView = false)
    {
        if (log != null)
            Log= log;
        CB_window = _CB_window;
        CB_grid = _CB_grid;

        // Read once here. The PDF command's can-execute uses this snapshot, so a licence that
        // expires later is not seen until a new view model is built.
        bool isFeaturesDisabled = VideoAnalyserApplication.UserBaseManager.IsLicenceExpired;
        // A null model opens the dialog for a new training. A non-null model opens it for editing
        // that training, marked by the true argument to NewCoachBoardProjectDialog.
        ShowNewTrainingDialogCommand = new RelayCommand<CoachBoardProjectViewModel>(
           model =>
           {
               if(!IsCoachBoardRunFromDrawView)
               {
                   // Outside the draw view the dialog goes through the application DialogService.
                   // The dialog built here is only stored as PreloadedNewTrainingDialog, while
                   // ShowNew receives the shared view model.
                   Dispatcher.UIThread.InvokeAsync(async () =>
                   {
                       var commonVM = new NewProjectDialogViewModel(this, model);

                       // Preloading
                       PreloadedNewTrainingDialog = model == null ? null : new NewCoachBoardProjectDialog(true) { DataContext = commonVM };

                       await ShowNew(commonVM);
                   });
                   return;
               }

               if (ModalContainer?.Children.Count > 0)
                   ModalContainer?.Children.Clear(); // Clear modals from previous closed window if exists
                       
               // In draw-view mode the dialog is put straight into ModalContainer. With no
               // container set, each ModalContainer call is null-conditional and nothing appears.
               var viewModel = new NewProjectDialogViewModel(this, model);
               if (model == null)
               {
                   PreloadedNewTrainingDialog = null;
                   ModalContainer?.Children.Add(new NewCoachBoardProjectDialog(false) { DataContext = viewModel });   
               }
               else
               {
                   PreloadedNewTrainingDialog = new NewCoachBoardProjectDialog(true) { DataContext = viewModel };
                   // Attaches the dialog when it has no parent; otherwise it only makes the dialog
                   // visible again.
                   if(PreloadedNewTrainingDialog.Parent == null)
                       ModalContainer?.Children.Add(PreloadedNewTrainingDialog);
                   else
                       PreloadedNewTrainingDialog.IsVisible = true;
               } 
           },
             _ => true
           );

        // Deletes one training after the user confirms, saves, and then reloads the list.
        DeleteTrainingCommand = new RelayCommand<CoachBoardProjectViewModel>(
            trainingViewModel =>
            {
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    try
                    {
                        if (await VideoAnalyserApplication.DialogService.ShowYesNoDialog(Labels.GetLabel("VideoAnalysis_DeleteDialog_Message")))
                        {
                            var repository = Repository;
                            if (repository != null)
                            {
                                repository.Delete(trainingViewModel.Training);
                                // The save flag comes from the licence's feature list, so it is
                                // false when the licence has expired.
                                await repository.Save(EnabledFeatures.Contains("CoachBoardPRO_SaveAllAnimatedFrames"));

                                //  update list
                                Refresh();
                                // The item is removed from the list right away, then
                                // RefreshTrainingList clears the list and rebuilds it from the
                                // repository.
                                TrainingList.Remove(trainingViewModel);
                                await RefreshTrainingList();
                            }
                        }
                    }
                    catch (Exception? exception)
                    {
                        // Errors, including errors from the dialog, are only written to the
                        // console.
                        Console.WriteLine(exception.Message);
                    }
                });
            },
            _ => TrainingList.Count > 0
        );

        // Saves the name held in TrainingName. EnterRenameModeCommand seeded TrainingName with the
        // item's current name.
        RenameTrainingCommand = new RelayCommand<CoachBoardProjectViewModel>(
            async training =>
            {
                if (training == null)
                    return;
                
                try
                {
                    // Update the model
                    var repository = Repository;
                    if (repository != null)
                    {
                        training.Name = TrainingName;
                        // Edit mode is left only inside this branch. Without a repository the item
                        // stays in edit mode and nothing is saved.
                        training.IsInEditMode = false;

                        await repository.AddOrUpdate(training.Training);
                        await repository.Save(EnabledFeatures.Contains("CoachBoardPRO_SaveAllAnimatedFrames"));
                    }
                }
                catch (Exception? exception)
                {
                    Console.WriteLine(exception.Message);
                }
            },
            _ => TrainingList.Count > 0
        );

        // Exports one training to an XML file chosen in a save dialog.
        ExportTrainingCommand = new RelayCommand<CoachBoardProjectViewModel>(
            trainingViewModel =>
            {
                try
                {
                    // Read before the dialog so the title can be offered as the suggested file
                    // name.
                    var trainingTitle = trainingViewModel.Training.Title;

                    Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            var path = await VideoAnalyserApplication.DialogService.ShowSaveToXmlDialog(Labels.GetLabel("Training_ExportXmlDialog_Title"), trainingTitle);
                            if (!string.IsNullOrEmpty(path))
                            {
                                try
                                {
                                    var repository = Repository;
                                    // A training with no boards gets the boards of the
                                    // repository's cached entry with the same Id before it is
                                    // exported.
                                    if (trainingViewModel.Training.TacticalBoards.Count.Equals(0))
                                    {
                                        //for old DB schema version the boards are in a list in the training (parent)
                                        foreach (var item in repository.Trainings.Where(x => x?.Id == trainingViewModel.Training?.Id).FirstOrDefault().TacticalBoards)
                                        {
                                            trainingViewModel.Training.TacticalBoards.Add(item);
                                        }
                                    }
                                    // A false result from ExportTraining and any exception both
                                    // end in the same destination-access message box.
                                    if (!await repository.ExportTraining(trainingViewModel.Training, path, true))
                                    {
                                        await ShowOkMessageBox(Labels.GetLabel("TrainingList_Menu_ExportToXmlTraining"), Labels.GetLabel("ProjectExplorer_MessageBox_ZipExportDestinationAccessErrorMessage"));
                                    }
                                }
                                catch (Exception exception)
                                {
                                    Log?.Invoke($"Export to XML failed: {exception.Message}");
                                    await ShowOkMessageBox(Labels.GetLabel("TrainingList_Menu_ExportToXmlTraining"), Labels.GetLabel("ProjectExplorer_MessageBox_ZipExportDestinationAccessErrorMessage"));
                                }
                            }

                        }
                    );

                }
                catch (Exception? exception)
                {
                    Console.WriteLine(exception.Message);
                }
            },
            _ => TrainingList.Count > 0
        );

        // Renders the training offscreen and exports it to PDF. It is enabled only when trainings
        // are listed, the licence was valid at construction, and CoachBoardPRO_ExportToPDF is
        // available.
        ExportTrainingCommandPDF = new RelayCommand<CoachBoardProjectViewModel>(
          trainingViewModel =>
          {
              Dispatcher.UIThread.InvokeAsync(async () =>
              {
                  // Declared outside the try block so the finally block can tear the view down.
                  CoachBoardView? offscreenView = null;
                  try
                  {
                      // Boards must be loaded before the view is built, because the board view
                      // model is created from model.Training.
                      await EnsureTacticalBoardsLoaded(trainingViewModel);
                      offscreenView = GetCoachBoardViewForPdf(trainingViewModel);
                      if (offscreenView?.DataContext is CoachBoardViewModel vm)
                      {
                          // Exports only once the canvas has a field bitmap; otherwise it logs and
                          // stops.
                          if (vm.CanvasViewControl?.GetDrawingBitmap() == null)
                          {
                              Log?.Invoke("Export to PDF failed: field bitmap is not loaded.");
                          }
                          else
                          {
                              await vm.RunExportSafelyAsync(vm.ExportToPdfAsync);
                          }
                      }
                  }
                  catch (Exception ex)
                  {
                      Log?.Invoke($"Export to PDF failed: {ex.Message}");
                  }
                  finally
                  {
                      // Runs after a success, an exception or a missing bitmap, so the offscreen
                      // view is torn down in each case.
                      offscreenView?.TeardownOffscreen();
                  }
              });
          },
          trainingViewModel =>
            TrainingList.Count > 0
            && !isFeaturesDisabled
            && VideoAnalyserApplication.UserBaseManager.LicenceProductIsFeatureAvailable("CoachBoardPRO_ExportToPDF"));

        // Seeds TrainingName with the item's name so RenameTrainingCommand has a value to save.
        EnterRenameModeCommand = new RelayCommand<CoachBoardProjectViewModel>(trainingViewModel =>
            {
                trainingViewModel.IsInEditMode = true;
                TrainingName = trainingViewModel.Name;
            },
            trainingViewModel => TrainingList.Count > 0
        );

        // Leaves edit mode without saving anything. TrainingName keeps whatever it held.
        ExitRenameModeCommand = new RelayCommand<CoachBoardProjectViewModel>(training =>
            {
                if (training == null)
                {
                    return;
                }

                training.IsInEditMode = false;
            },
            _ => TrainingList.Count > 0
        );

        // Opens a training's boards. Outside the draw view it navigates to the CoachBoard view;
        // inside it, the board view is put into the hosting grid.
        ShowTacticalBoardViewCommand = new RelayCommand<CoachBoardProjectViewModel>(
            model =>
            {
                if (model == null)
                    return;

                // A CoachBoard-side DialogService, wired to the application's window and dialog
                // container and handed to the board's CommonViewModel.
                var drawingService = new Once.CoachBoard.UI.Core.DialogService();
                drawingService.SetViewHolder(ViewHolder);
                drawingService.SetDialogContainer(DialogContainer);

                SelectedTraining = model;
                TrainingName = model.Name;

                bool isCoachBoardRunFromDrawView_ = IsCoachBoardRunFromDrawView ? true : false;

                // One CommonViewModel links the board and the list item: OnSaved forwards to its
                // OnTrainingEdited, and EditTraining decides what editing from the board opens.
                var commonViewModel = new CommonViewModel(model.Training, false, Repository, () => GoBack(null), drawingService, EnabledFeatures, isCoachBoardRunFromDrawView_, model.TelevisionMode);
                if (!IsCoachBoardRunFromDrawView)
                {
                    model.OnSaved = () =>
                    {
                        commonViewModel.OnTrainingEdited?.Invoke();
                    };

                    model.Board = commonViewModel;

                    // Editing from the board reuses ShowNewTrainingDialogCommand with this
                    // non-null item, which takes its edit-existing-training branch.
                    commonViewModel.EditTraining = () => { ShowNewTrainingDialogCommand.Execute(model); };

                    // The list is the navigation parameter that carries the board view model to
                    // the CoachBoard view.
                    ShowView("CoachBoard", new List<object> { commonViewModel });
                }
                else
                {
                    // Walks four and three parents up from ModalContainer. If the visual tree has
                    // another shape, the casts give null and no board is shown.
                    CB_window = ModalContainer?.Parent?.Parent?.Parent?.Parent as  Window;
                    CB_grid = ModalContainer?.Parent?.Parent?.Parent as Grid;
                    
                    if (CB_grid != null)
                    {
                        // Clear previous content (if any)
                        CB_grid.Children.Clear();
                        
                        // Create new content
                        var newContent = new CoachBoardView(commonViewModel);
                        // In draw-view mode, editing opens the board view's own notes dialog
                        // instead of the training dialog.
                        commonViewModel.EditTraining = () =>
                        {
                            newContent?.ShowTrainingNotesDialog();
                        };

                        // Add new content
                        CB_grid.Children.Add(newContent);
                        
                        // Without a window the board is still shown; only the double-tap
                        // full-screen toggle is not wired.
                        if (CB_window == null)
                            return;

                        // The handler is removed before it is added, so each window holds it
                        // only once however often trainings are opened.
                        CB_window.DoubleTapped -= ToggleFullScreenOnDoubleTap;
                        CB_window.DoubleTapped += ToggleFullScreenOnDoubleTap;
                    }
                }
            },
            
            _ => TrainingList.Count > 0
        );

        // Deletes every checked item, or shows a message when none is checked.
        DeleteMultipleTrainingsCommand = new RelayCommand(() =>
            {
                // The check runs against FilteredAndOrderedTrainingList, so only checked items
                // that match the current search count.
                if (TrainingList != null && TrainingList.Count > 0 && FilteredAndOrderedTrainingList != null && FilteredAndOrderedTrainingList.Any(a => a.IsChecked))
                {
                    // The user selected at least one training
                    Dispatcher.UIThread.InvokeAsync(async () =>
                    {

                        try
                        {
                            if (await VideoAnalyserApplication.DialogService.ShowYesNoDialog(Labels.GetLabel("VideoAnalysis_DeleteDialog_Message")))
                            {
                                var repository = Repository;
                                if (repository != null)
                                {
                                    // The ordered list behind this query is buffered when it is
                                    // first enumerated. Each checked item is then deleted, saved
                                    // and followed by a full reload, one item at a time.
                                    var selectedVanishedTrainingModels = FilteredAndOrderedTrainingList.Where(a => a.IsChecked);
                                    foreach (var selectedTrainingModel in selectedVanishedTrainingModels)
                                    {
                                        repository.Delete(selectedTrainingModel.Training);
                                        await repository.Save(EnabledFeatures.Contains("CoachBoardPRO_SaveAllAnimatedFrames"));

                                        //  update list
                                        Refresh();
                                        TrainingList.Remove(selectedTrainingModel);
                                        await RefreshTrainingList();
                                    }
                                }
                            }
                        }
                        catch (Exception? exception)
                        {
                            Console.WriteLine(exception.Message);
                        }
                    });
                }
                else
                {
                    // With nothing checked, only an informational message appears.
                    Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await ShowOkMessageBox("",
                            $"{GetLabel("ProjectsWindow_Mesasage_NoTrainingSelectedForDeletion")}");
                    });
                }
            },
            () => true
        );
    
        // Imports a training from an XML file, saves it as a new record and opens it in the
        // CoachBoard view.
        ImportTrainingCommand = new RelayCommand(
            () =>
            {
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var files = await ShowImportTrainingXmlDialog(GetLabel("Training_TrainingsView_Import"));
                    var filePath = files[0];
                    // Nothing happens for an empty path.
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        var repository = Repository;
                        if (repository != null)
                        {
                            // A null result is reported as a corrupted file or a file in the wrong
                            // format.
                            DBTraining? training_ = repository.ImportTraining(filePath);
                            if (training_ == null)
                            {
                                await Dispatcher.UIThread.InvokeAsync(async () =>
                                {
                                    await ShowOkMessageBox("An error occured!", $"{GetLabel("Error_0003_File_CorruptedOrIncorrectFormat")}");
                                });
                                return;
                            }

                            // A training without boards is rejected before anything is saved.
                            if(training_.TacticalBoards == null || training_.TacticalBoards.Count == 0)
                            {
                                Dispatcher.UIThread.Post(async () =>
                                        await ShowOkMessageBox("An error occured!", "Tactical board must be created!"));
                                return;
                            }
                            
                            // Both dates are reset, and the Id from the file is replaced by one
                            // from DBTraining.CreateNewId before AddOrUpdate stores the training.
                            training_.CreationDate = DateTime.Now;
                            training_.ModifiedDate = DateTime.Now;
                            training_.Id = DBTraining.CreateNewId();
                            await repository.AddOrUpdate(training_);
                            await repository.Save(EnabledFeatures.Contains("CoachBoardPRO_SaveAllAnimatedFrames"));
                            // The list is reloaded before navigating, so the new training is
                            // already listed when the user comes back.
                            await RefreshTrainingList();
                            var drawingService = new Once.CoachBoard.UI.Core.DialogService();
                            drawingService.SetViewHolder(ViewHolder);
                            drawingService.SetDialogContainer(DialogContainer);
                            // Unlike ShowTacticalBoardViewCommand, this always passes false for
                            // the draw-view flag and for television mode.
                            var commonVM = new CommonViewModel(training_, false, Repository, () => GoBack(null), drawingService, EnabledFeatures, false, false);
                            // An item view model of its own for the imported training, so that
                            // EditTraining can pass it to ShowNewTrainingDialogCommand's edit
                            // branch.
                            var easyTrainingsChildUIViewModel = new CoachBoardProjectViewModel(training_)
                            {
                                OnSaved = () =>
                                {
                                    commonVM.OnTrainingEdited?.Invoke();
                                },
                                Board = commonVM
                            };
                            commonVM.EditTraining = () => ShowNewTrainingDialogCommand.Execute(easyTrainingsChildUIViewModel);
                            ShowView("CoachBoard", new List<object> { commonVM });
                        }
                    }
                });
            },
            () => true
        );

        // Opens the single checked training, or shows a message when none is checked.
        OpenTrainingCommand = new RelayCommand(() =>
            {
                if (TrainingList != null && TrainingList.Count > 0 && FilteredAndOrderedTrainingList != null && FilteredAndOrderedTrainingList.Any(a => a.IsChecked))
                {
                    // The user selected at least one training
                    Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        // More than one checked item only shows a message. Exactly one is opened
                        // through ShowTacticalBoardViewCommand, subject to its CanExecute.
                        if (FilteredAndOrderedTrainingList != null &&
                            FilteredAndOrderedTrainingList.Count(a => a.IsChecked) > 1)
                        {
                            try
                            {
                                await ShowOkMessageBox(GetLabel("Training_OpenTraining_MessageBoxTitle"), GetLabel("Training_OpenTraining_MessageBoxMessage"));
                            }
                            catch (Exception? exception)
                            {
                                Console.WriteLine(exception.Message);
                            }
                        }
                        else if (FilteredAndOrderedTrainingList != null && ShowTacticalBoardViewCommand.CanExecute(FilteredAndOrderedTrainingList.Where(a => a.IsChecked).FirstOrDefault()))
                        {
                            ShowTacticalBoardViewCommand.Execute(FilteredAndOrderedTrainingList.Where(a => a.IsChecked).FirstOrDefault());
                        }
                    });
                }
                else
                {
                    Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await ShowOkMessageBox(GetLabel("Training_OpenTraining_MessageBoxTitle"),
                            $"{GetLabel("ProjectsWindow_Mesasage_NoTrainingSelectedForOpen")}");
                    });
                }
            },
            () => true
        );

        // Saves a copy of the given training and reloads the list.
        DuplicateTrainingCommand = new RelayCommand<CoachBoardProjectViewModel>(
            trainingViewModel =>
            {
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    try
                    {
                        var repository = Repository;
                        if (repository != null && trainingViewModel.Training != null)
                        {
                            // DuplicateTraining builds the copy from DBTraining.CreateNew with a
                            // numbered title; it is then added and saved like any other edit.
                            await repository.AddOrUpdate(DuplicateTraining(trainingViewModel.Training));
                            await repository.Save(EnabledFeatures.Contains("CoachBoardPRO_SaveAllAnimatedFrames"));
                            //  update list
                            Refresh();
                            await RefreshTrainingList();
                        }
                    }
                    catch (Exception? exception)
                    {
                        Console.WriteLine(exception.Message);
                    }
                });
            },
            _ => TrainingList.Count > 0
        );

        // Stored in the readonly field that IsCoachBoardRunFromDrawView and
        // IsVisibleNewImportDeleteOpenTrainingPart read.
        isCoachBoardRunFromDrawView = IsCoachBoardRunFromDrawView;
        
        CancellationToken ct = new CancellationToken();
#pragma warning disable VSTHRD110
        // The first load runs on a thread-pool task that the constructor does not await.
        // refreshGate keeps it from overlapping a later refresh, such as the one in OnNavigatedTo.
        Task.Run(async () =>
        {
            await RefreshTrainingList();
        }).WaitAsync(ct);
#pragma warning restore VSTHRD110
    }
    /// <summary>
    /// Switches the sending window between full screen and normal; a sender that is not a Window is
    /// ignored. Because the method is static, each subscription uses the same delegate, which lets
    /// the earlier -= match a previous +=.
    /// </summary>
    private static void ToggleFullScreenOnDoubleTap(object? sender, TappedEventArgs e)
    {
        if (sender is not Window window)
            return;
        if (window.WindowState != WindowState.FullScreen)
            window.WindowState = WindowState.FullScreen;
        else
            window.WindowState = WindowState.Normal;
    }

    /// <summary>
    /// Allows only one RefreshTrainingList at a time. The list is cleared and refilled inside the
    /// gate, so overlapping runs would mix their items.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new SemaphoreSlim(1, 1);

    private Panel? modalContainer;
    /// <summary>
    /// Stores the panel that the draw-view branches add dialogs and boards to. Until it is called,
    /// those branches show nothing.
    /// </summary>
    public void GetModalContainer(Panel modalContainer)
    {
        this.modalContainer = modalContainer;
    }
    public Panel ModalContainer => modalContainer;

    async Task ITrainingDialogHost.RefreshTrainingList()
    {
        await RefreshTrainingList();
    }

    /// <summary>
    /// The setter accepts any Control but keeps only a NewCoachBoardProjectDialog; a value of any
    /// other type is stored as null.
    /// </summary>
    Control? ITrainingDialogHost.PreloadedNewTrainingDialog
    {
        get => PreloadedNewTrainingDialog;
        set => PreloadedNewTrainingDialog = value as NewCoachBoardProjectDialog;
    }

    public Task<string> ShowOpenImageDialog(string title, bool allowSvg = false)
    {
        return DialogService.ShowOpenImageDialog(title, allowSvg);
    }

    /// <summary>
    /// Shared text for rename mode; opening a board also sets it to the board's name.
    /// </summary>
    private string trainingName;
    public string TrainingName
    {
        get => trainingName;
        set
        {
            trainingName = value;
            OnPropertyChanged(nameof(TrainingName));
        }
    }

    private List<CoachBoardProjectViewModel> trainingList;
    /// <summary>
    /// The getter creates an empty list on first read, so the can-execute checks never see null.
    /// The setter passes null as the property name, which by the INotifyPropertyChanged convention
    /// means all properties changed.
    /// </summary>
    public List<CoachBoardProjectViewModel> TrainingList
    {
        get
        {
            if (trainingList == null)
            {
                trainingList = new List<CoachBoardProjectViewModel>();
            }
            return trainingList;
        }
        set
        {
            trainingList = value;
            OnPropertyChanged(null);
        }
    }

    private string searchText = string.Empty;

    /// <summary>
    /// Notifies only on a real change, and then for all properties, so the filtered list is read
    /// again.
    /// </summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            if (searchText != value)
            {
                searchText = value;
                OnPropertyChanged(null); // Notifies UI
            }
        }
    }

    /// <summary>
    /// Recomputed on each read. An item matches when its Name or its CreationDate text contains
    /// SearchText, ignoring case, so an empty SearchText keeps every item with a non-empty name or
    /// date. Items are sorted newest CreationDate first, and ties by title. Example: searching
    /// "warm" keeps "Warm up" and "Team warmup".
    /// </summary>
    public IOrderedEnumerable<CoachBoardProjectViewModel> FilteredAndOrderedTrainingList => TrainingList
        .Where(a => (!string.IsNullOrEmpty(a?.Name) && a.Name.Contains(SearchText ?? string.Empty, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(a?.CreationDate) && a.CreationDate.Contains(SearchText ?? string.Empty, StringComparison.OrdinalIgnoreCase)))
        .OrderByDescending(a => a?.Training?.CreationDate)
        .ThenBy(a => a?.Training?.Title);

    private CoachBoardProjectViewModel selectedTraining;
    public CoachBoardProjectViewModel SelectedTraining
    {
        get => selectedTraining;
        set
        {
            selectedTraining = value;
            OnPropertyChanged(nameof(SelectedTraining));
        }
    }

    /// <summary>
    /// Null until the first RefreshTrainingList.
    /// </summary>
    public TrainingRepository Repository => repository;

    private readonly bool isCoachBoardRunFromDrawView = false;
    public bool IsCoachBoardRunFromDrawView => isCoachBoardRunFromDrawView;

    /// <summary>
    /// The new, import, delete and open controls are hidden in draw-view mode.
    /// </summary>
    public bool IsVisibleNewImportDeleteOpenTrainingPart => !isCoachBoardRunFromDrawView;

    /// <summary>
    /// Builds an unattached CoachBoardView for PDF export, with the same service wiring as
    /// ShowTacticalBoardViewCommand but with television mode off. It also changes SelectedTraining
    /// and TrainingName.
    /// </summary>
    CoachBoardView GetCoachBoardViewForPdf(CoachBoardProjectViewModel model)
    {
        var drawingService = new Once.CoachBoard.UI.Core.DialogService();
        drawingService.SetViewHolder(VideoAnalyserApplication.DialogService.GetViewHolder());
        drawingService.SetDialogContainer(VideoAnalyserApplication.DialogService.GetDialogContainer());

        SelectedTraining = model;
        TrainingName = model.Name;

        bool isCoachBoardRunFromDrawView_ = IsCoachBoardRunFromDrawView;

        var commonViewModel = new CommonViewModel(model.Training, false, Repository, () => VideoAnalyserApplication.NavigationService.GoBack(null), drawingService, EnabledFeatures, isCoachBoardRunFromDrawView_, false);
        return new CoachBoardView(commonViewModel);
    }

    /// <summary>
    /// Fills a training's empty board list, first from GetById and then from the repository's
    /// Trainings cache. It leaves the training unchanged when it already has boards, has no Id, or
    /// no repository exists.
    /// </summary>
    async Task EnsureTacticalBoardsLoaded(CoachBoardProjectViewModel? trainingViewModel)
    {
        var training = trainingViewModel?.Training;
        if (training == null || training.TacticalBoards.Count > 0)
            return;

        var repo = Repository;
        if (repo == null || string.IsNullOrEmpty(training.Id))
            return;

        var loaded = await repo.GetById(training.Id);
        // For a null record the comparison is false, so a missing record falls through to the
        // cached entry.
        var boards = loaded?.TacticalBoards.Count > 0
            ? loaded.TacticalBoards
            : repo.Trainings.FirstOrDefault(x => x?.Id == training.Id)?.TacticalBoards;

        if (boards == null)
            return;

        foreach (var board in boards)
            training.TacticalBoards.Add(board);
    }

    /// <summary>
    /// Copies a training with a new numbered title and fresh board Ids. It reads TrainingList to
    /// find the next free number.
    /// </summary>
    DBTraining DuplicateTraining(DBTraining model)
    {
        var duplicate = DBTraining.CreateNew();

        string baseTitle = model.Title;
        int suffixNumber = 0;

        // To match: "Title (1)"
        Match match = Regex.Match(baseTitle, @"^(.*) \((\d+)\)$");

        // Example: "Drill (2)" gives base "Drill" and suffix 2. "Drill" does not match, so the
        // base stays "Drill" and the suffix 0.
        if (match.Success)
        {
            baseTitle = match.Groups[1].Value;               // e.g. "Training*---"
            suffixNumber = int.Parse(match.Groups[2].Value);     // e.g. 1
        }

        // The highest suffix among the source and the listed titles with the same base wins.
        // Example: source "Drill" with "Drill (1)" and "Drill (3)" listed gives "Drill (4)".
        int maxFound = suffixNumber;

        // Look for titles that match the same pattern
        foreach (var item in TrainingList)
        {
            // StartsWith only narrows the search; the regex group must equal the base exactly, so
            // "Drill long (2)" does not count for "Drill".
            if (item.Name.StartsWith(baseTitle))
            {
                // Check for the same pattern "Title (n)"
                Match m = Regex.Match(item.Name, @"^(.*) \((\d+)\)$");

                if (m.Success && m.Groups[1].Value == baseTitle)
                {
                    int num = int.Parse(m.Groups[2].Value);
                    if (num > maxFound)
                        maxFound = num;
                }
            }
        }

        // The new title is based on the next number
        string title = $"{baseTitle} ({maxFound + 1})";

        //Duplicate the training items
        duplicate.TacticalBoards.Clear();
        // Each board gets a new GUID and deep copies of its drawing elements, while its other
        // settings are assigned directly. Groups gets new sets, so editing one board's groups does
        // not change the other's.
        foreach (var training_ in model.TacticalBoards.ToList())
        {
            DBCoachBoard training__ = new DBCoachBoard();
            training__.Id = Guid.NewGuid().ToString("D");
            training__.Team1 = training_.Team1;
            training__.Order = training_.Order;
            training__.Team2 = training_.Team2;
            training__.Training = training_.Training;
            training__.ContainsGroupedElements = training_.ContainsGroupedElements;
            training__.CreationDate = training_.CreationDate;
            training__.ModifiedDate = training_.ModifiedDate;
            training__.FieldPerspective = training_.FieldPerspective;
            training__.Groups = training_.Groups.Select(g => new HashSet<string>(g)).ToList();
            training__.Title = training_.Title;
            training__.TransitionDuration = training_.TransitionDuration;

            foreach (var drawingElement in training_.DrawingElements.ToList())
                training__.DrawingElements.Add(DBDrawingElement.CreateDeepCopy(drawingElement, true)); // Copy of the old list items

            duplicate.TacticalBoards.Add(training__);
        }

        // Training-level fields are copied, including the original creation and modification
        // dates; only the title is new.
        duplicate.Title = title;
        duplicate.Sport = model.Sport;
        duplicate.CreationDate = model.CreationDate;
        duplicate.ModifiedDate = model.ModifiedDate;
        duplicate.Description = model.Description;
        duplicate.FilePath = model.FilePath;
        duplicate.MainPart = model.MainPart;
        duplicate.Space = model.Space;
        duplicate.Equipment = model.Equipment;
        duplicate.Finishing = model.Finishing;
        duplicate.DbVersion = model.DbVersion;
        duplicate.Duration = model.Duration;
        duplicate.Intensity = model.Intensity;
        duplicate.Introduction = model.Introduction;
        duplicate.Players = model.Players;
        duplicate.FieldLines = model.FieldLines;
        duplicate.FieldCustomImage = model.FieldCustomImage;
        duplicate.FieldStripes = model.FieldStripes;
        duplicate.FieldMapped = model.FieldMapped;
        duplicate.BackgroundKind = model.BackgroundKind;
        duplicate.BackgroundValue = model.BackgroundValue;
        duplicate.SportIndex = model.SportIndex;
        duplicate.TrainingObjectives = model.TrainingObjectives;

        return duplicate;
    }
 
    /// <summary>
    /// async void because it overrides a void base method. The list is reloaded on every navigation
    /// to this view.
    /// </summary>
    public override async void OnNavigatedTo(object parameters = null)
    {
        await RefreshTrainingList();
    }

    public override void OnNavigatedFrom()
    {
    }

    /// <summary>
    /// Attached to each listed item in RefreshTrainingList. When an item's IsChecked changes, both
    /// commands re-evaluate CanExecute.
    /// </summary>
    void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsChecked")
        {
            ShowNewTrainingDialogCommand.RaiseCanExecuteChanged();
            DeleteMultipleTrainingsCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Clears TrainingList and refills it under refreshGate. A cancelled token stops the fill
    /// early, but the view is still notified.
    /// </summary>
    public async Task RefreshTrainingList(CancellationToken ct = default)
    {
        await refreshGate.WaitAsync();
        try
        {
            TrainingList.Clear();

            // Creates the repository on first use, passing the current Log.
            if (repository == null)
            {
                // Use the old file paths
                repository = new TrainingRepository(Log);
            }

            var sw = Stopwatch.StartNew();

            if (repository != null)
            {
                // Items arrive as a stream and null items are skipped. Each item becomes a new
                // view model, so the checked and edit states of the previous items are dropped.
                await foreach (var item in repository.GetAll(ct))
                {
                    if (ct.IsCancellationRequested) break;

                    if (item != null)
                    {
                        var vm = new CoachBoardProjectViewModel(item);
                        TrainingList.Add(vm);

                        // attach events
                        vm.PropertyChanged -= OnPropertyChanged;
                        vm.PropertyChanged += OnPropertyChanged;

                        // throttle notifications even for fast local loads (100-ish items)
                        if (sw.ElapsedMilliseconds > 500)
                        {
                            // During long loads the view is notified about every 500 ms; a load
                            // that takes less time notifies only once, after the loop.
                            OnPropertyChanged(nameof(FilteredAndOrderedTrainingList));
                            sw.Restart();
                        }
                    }
                }
            }

            // Final notification, sent whether the loop finished or was cancelled.
            OnPropertyChanged(nameof(FilteredAndOrderedTrainingList));
        }
        finally
        {
            // Released in finally, so a failing GetAll cannot leave later refreshes waiting.
            refreshGate.Release();
        }
    }
}

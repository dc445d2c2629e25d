/*
 * Builds a bar of two icon toggle buttons. One starts a new coach board project and the other
 * lists existing ones, and each is wired to a command on the view model passed to the constructor.
 * The constructor stores that view model and sets it as DataContext before building the visual
 * tree, so the buttons pick up its commands. The shared resource and style files are attached
 * last.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs.CoachBoardOptionsDialog;


namespace Once.VideoAnalyser.UI;

public class CoachBoardOptionsDialog : UserControl
{
    /// <summary>
    /// Assigned once in the constructor and read by CreateBody to bind both button commands.
    /// </summary>
    private readonly CoachBoardOptionsDialogViewModel viewModel;

    public CoachBoardOptionsDialog(CoachBoardOptionsDialogViewModel vm)
    {
        // This must be set before ConstructControl runs, or both buttons would be built with null
        // commands.
        viewModel = vm;
        DataContext = viewModel;

        ConstructControl();
    }

    private void ConstructControl()
    {
        Grid grid = new Grid();
        
        grid.Children.Add(CreateBody());

        Content = grid;

        SetupStyles();
    }

    /// <summary>
    /// Two equal star columns split the width in half. The left button is right-aligned with a
    /// 5-pixel right margin and the right one left-aligned with a 5-pixel left margin, so the pair
    /// meets in the middle with a 10-pixel gap. The background brush comes from the application
    /// resources and is null if that key is missing, and only the bottom corners are rounded.
    /// </summary>
    private Border CreateBody() 
    {
        // Creo il Border contenitore
        Border mainBorder = new Border 
        {            
            Background = Application.Current?.FindResource("OnceColor-Grey") as IBrush,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(0, 0, 5, 5)
        };

        // Creo il Grid per le colonne
        Grid gridLayout = new Grid 
        {
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };

        // Inserisco il Grid nel Border
        mainBorder.Child = gridLayout;

        // CommandParameter passes the dialog itself to the command, and IsChecked starts false so
        // the unchecked image shows first.
        gridLayout.Children.Add(new ToolbarToggleButton
        {
            [Grid.ColumnProperty] = 0,
            MaxWidth = 32,
            MinHeight = 32,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 5, 0),
            UncheckedImage = "avares://AlraLia/Resources/Common/Icons/addNewTraining.png",
            UncheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/addNewTraining-active.png",
            DisabledImage = "avares://AlraLia/Resources/Common/Icons/addNewTraining-disabled.png",
            CheckedImage = "avares://AlraLia/Resources/Common/Icons/addNewTraining-active.png",
            IsChecked = false,
            Command = viewModel?.NewCoachBoardProjectCommand,
            CommandParameter = this,
            [ToolTip.TipProperty] = Labels.GetLabel("CoachBoardOptionsDialog_AddNewTraining")
        });

        gridLayout.Children.Add(new ToolbarToggleButton
        {
            [Grid.ColumnProperty] = 1,
            MaxWidth = 32,
            MinHeight = 32,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Margin = new Thickness(5, 0, 0, 0),
            UncheckedImage = "avares://AlraLia/Resources/Common/Icons/trainingsList.png",
            UncheckedHoverImage = "avares://AlraLia/Resources/Common/Icons/trainingsList-active.png",
            DisabledImage = "avares://AlraLia/Resources/Common/Icons/trainingsList-disabled.png",
            CheckedImage = "avares://AlraLia/Resources/Common/Icons/trainingsList-active.png",
            IsChecked = false,
            Command = viewModel?.ShowCoachBoardProjectsCommand,
            CommandParameter = this,
            [ToolTip.TipProperty] = Labels.GetLabel("CoachBoardOptionsDialog_ShowListTrainings")
        });
        return mainBorder;
    }


    /// <summary>
    /// Replaces the control's whole resource dictionary with a new one that merges the common
    /// resources, then appends the common styles. This runs after the tree is built, and the brush
    /// lookup in CreateBody goes to Application.Current rather than to these.
    /// </summary>
    private void SetupStyles()
    {
        ResourceDictionary dict = new ResourceDictionary();
        dict.MergedDictionaries.Add(new Avalonia.Markup.Xaml.Styling.ResourceInclude(new System.Uri("avares://AlraLia"))
        {
            Source = new System.Uri("avares://AlraLia/Resources/Common/CommonResources.axaml")
        });
        Resources = dict;

        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new System.Uri("avares://AlraLia"))
        {
            Source = new System.Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml")
        });
    }

}

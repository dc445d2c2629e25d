/*
 * Shows a help guide as a full-size, semi-transparent black overlay. It holds a grey panel with a
 * title, a close button in the top corner, a help image and a close button in the footer. The
 * constructor hooks DataContextChanged before assigning the view model, so the handler runs and
 * binds Escape to the same CloseDialogCommand that both buttons use. ConstructControl then reads
 * that DataContext to wire the buttons, and SetupStyle merges the shared resources and styles
 * afterwards.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs.Help;
using System;

namespace Once.VideoAnalyser.UI;

public class FieldMappingGuideDialog : UserControl
{

    ImageControl FieldMappingGuideImage;
   
    public FieldMappingGuideDialog(FieldMappingGuideDialogViewModel viewModel)
    {
        // Subscribing first matters, because setting DataContext on the next line raises the event
        // that adds the Escape key binding.
        DataContextChanged += FieldMappingGuideDialog_DataContextChanged;
        DataContext = viewModel;
        // Runs after DataContext is set so the cast inside finds the view model. With a null
        // DataContext or another type, both buttons get no command.
        ConstructControl();

        SetupStyle();
    }

    private void SetupStyle()
    {
        Uri uri = new Uri("avares://AlraLia/");
        // Appends to the existing merged dictionaries instead of replacing Resources. The two
        // style includes add the common styles and the drawing-view styles.
        Resources.MergedDictionaries.Add( new Avalonia.Markup.Xaml.Styling.ResourceInclude(uri) { Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml") });
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(uri) { Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml") });
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(uri) { Source = new Uri("avares://AlraLia/Resources/Views/DrawViewStyles.axaml") });
    }

    private void ConstructControl()
    {
        // Lets the control take keyboard focus, which the Escape key binding needs in order to see
        // key presses.
        Focusable = true;
        // #AA000000 is black with alpha 0xAA (170 of 255, about 67%), so whatever lies behind the
        // dialog stays faintly visible.
        Grid mainGrid = new Grid 
        {
            Background = new SolidColorBrush(Color.Parse("#AA000000"), 1),
            Margin = new Thickness(0),
            Name ="fieldMappingGuideDialogGrid"
        };
        
        Grid contentGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch 
        };

        Border innerBorder = new Border 
        {
            [Grid.ColumnProperty] = 0,
            Background = Application.Current?.FindResource("OnceColor-Grey") as IBrush,
            CornerRadius = new CornerRadius(10, 0, 0, 10)
        };
        
        // The rows are 100 pixels for the header, the remaining height for the image, and 50
        // pixels for the footer.
        Grid innerGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("100,*,50")
        };

        Grid header = new Grid 
        { 
            [Grid.RowProperty] = 0, 
            Children = 
            {
                new TextBlock
                {
                    Margin = new Thickness(40, 40, 0,0),
                    Text = Labels.GetLabel("FieldMapping_FieldMappingGuide_Title"),
                    FontSize = 20,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White
                }
            }
        };
        innerGrid.Children.Add(header);

        FieldMappingGuideDialogViewModel viewModel = this.DataContext as FieldMappingGuideDialogViewModel;
        // Placed in row 0 together with the header, so the close button overlays its top right
        // while the title stays at the left.
        Grid actions = new Grid
        {
            Margin = new Thickness(10,30,30,10),
            [Grid.RowProperty] = 0,
            Children =
            {
                new Button
                {                    
                    Classes = {"Once-CloseButton"},
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Command = viewModel?.CloseDialogCommand
                }
            }
        };
        innerGrid.Children.Add(actions);

        Grid body = new Grid
        {
            [Grid.RowProperty] = 1
        };
        FieldMappingGuideImage = new ImageControl()
        {
            Name = "FieldMappingGuide",
            Source = "avares://AlraLia/Resources/Views/Icons/DrawView/help-icons/field_Mapping.jpg"
        };
        body.Children.Add(FieldMappingGuideImage);
        innerGrid.Children.Add(body);

        Grid footer = new Grid 
        { 
            [Grid.RowProperty] = 2,
            Children =
            {
                new Button
                {
                    Content = Labels.GetLabel("HelpDialog_Button_Close"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Padding = new Thickness(20, 8, 20, 8),
                    BorderBrush = Brushes.Transparent,
                    Classes = {"Once-ButtonGreen"},
                    VerticalAlignment = VerticalAlignment.Center,
                    MinWidth = 140,
                    Height = 30,
                    Command = viewModel?.CloseDialogCommand
                }
            }
        };        
        innerGrid.Children.Add(footer);
         
        innerBorder.Child = innerGrid;
        contentGrid.Children.Add(innerBorder);
        mainGrid.Children.Add(contentGrid);

        Content = mainGrid;
    }

    /// <summary>
    /// Each change to a FieldMappingGuideDialogViewModel adds one Escape binding to that view
    /// model's CloseDialogCommand. A null DataContext or any other type adds nothing.
    /// </summary>
    private void FieldMappingGuideDialog_DataContextChanged(object? sender, System.EventArgs e)
    {
        if (sender == null || DataContext == null)
            return;

        if (DataContext is FieldMappingGuideDialogViewModel viewModel)
        {            
            KeyBindings.Add(new KeyBinding
            {
                Command = viewModel.CloseDialogCommand,
                Gesture = new KeyGesture(Key.Escape)
            });          
        }
    }
}

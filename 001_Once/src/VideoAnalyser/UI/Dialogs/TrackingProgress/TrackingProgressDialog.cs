/*
 * Builds the body of a dialog shown while tracking runs. The body is a card holding a caption, a
 * progress bar with a percentage drawn over it, and a cancel button. The bar and the percentage
 * bind to Progress and ProgressText on the view model that the constructor sets as DataContext.
 * The button's click only forwards to that view model's OnStopButtonClicked handler. OnCreated
 * focuses the button only if PopulateDialogContent has already created it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs;
using Once.VideoAnalyser.UI.Dialogs.TrackingProgress;

namespace Once.VideoAnalyser.UI.Dialogs.TrackingProgress;

public class TrackingProgressDialog : DialogBase
{
    /// <summary>
    /// Assigned in PopulateDialogContent and null until then, which is why OnCreated checks it.
    /// </summary>
    private Button btnCancelTracking;

    public TrackingProgressDialog(TrackingProgressDialogViewModel vm, string title = null)
        : base(title)
    {
        // The "Progress" and "ProgressText" bindings below resolve against this object, and the
        // click handler reads it back from DataContext.
        DataContext = vm;
    }

    protected override void PopulateDialogContent(Grid contentGrid)
    {
        if (contentGrid == null)
            return;

        var card = CreateCard();
        card.SetValue(Grid.RowProperty, 0);

        var cardLayoutGrid = new Grid();
        // The rows are the caption sized to its text, a 50-pixel band for the progress bar and 30
        // pixels for the button.
        cardLayoutGrid.RowDefinitions = new RowDefinitions("Auto,50,30");
        card.Child = cardLayoutGrid;

        var textBlock = new TextBlock
        {
            [Grid.RowProperty] = 0,
            Foreground = Brushes.White,
            Margin = new Thickness(30),
            Text = Labels.GetLabel("Toolbar_ToolTracking_in_Progress"),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var progressGrid = new Grid()
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(20, 0, 20, 0),
        };
        // The bar and its percentage text share the 20-pixel first row, and the second row takes
        // whatever height is left.
        progressGrid.RowDefinitions = new RowDefinitions("20,*");

        // The range 0 to 1 matches the view model's fractional Progress, so 0.42 fills 42% of the
        // bar; if the green resource is missing or is not a brush, Foreground is null.
        var progressBar = new ProgressBar
        {
            [Grid.RowProperty] = 0,
            Height = 30,
            [!ProgressBar.ValueProperty] = new Avalonia.Data.Binding("Progress"),
            Foreground = (Application.Current?.FindResource("OnceColor-Green") as IBrush),
            Background = Brushes.White,
            Minimum = 0,
            Maximum = 1
        };

        // It sits in the same grid row as the bar so it is drawn on top of it, in the card's
        // background colour.
        var progressNumberTextBlock = new TextBlock
        {
            [Grid.RowProperty] = 0,
            Foreground = CardBackground,
            FontSize = 10,
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("ProgressText"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        progressGrid.Children.Add(progressBar);
        progressGrid.Children.Add(progressNumberTextBlock);

        var buttonGrid = new Grid()
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(0),
        };

        // IsDefault lets the Enter key trigger cancel as well as a click.
        btnCancelTracking = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Classes = { "Once-ButtonGreen" },
            Content = Labels.GetLabel("TrackingDialog_Button_CancelTracking"),
            Padding = new Thickness(20, 8),
            FontWeight = FontWeight.Bold,
            IsDefault = true
        };
        btnCancelTracking.Click += BtnCancelTracking_Click;

        buttonGrid.Children.Add(btnCancelTracking);

        cardLayoutGrid.Children.Add(textBlock);
        cardLayoutGrid.Children.Add(progressGrid);
        cardLayoutGrid.Children.Add(buttonGrid);

        // The card goes into row 0 of the grid supplied by the base class.
        contentGrid.Children.Add(card);
    }

    protected override void OnCreated()
    {
        if (btnCancelTracking != null)
            btnCancelTracking.Focus();
    }

    private void BtnCancelTracking_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is TrackingProgressDialogViewModel viewModel)
        {
            // The button is passed as sender with empty args; nothing happens if no handler is set
            // or DataContext holds another type.
            viewModel.OnStopButtonClicked?.Invoke(sender, EventArgs.Empty);
        }
    }

    protected override void SetDialogDimensions()
    {
        // Only the width is set here.
        Width = 500;
    }
}

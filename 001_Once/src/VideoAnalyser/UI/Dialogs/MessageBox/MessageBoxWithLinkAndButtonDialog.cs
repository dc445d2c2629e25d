/*
 * A message box with a message and a single labelled button that opens a link. The caller's task
 * completes with true whether the user closes from the header or from the button, so the result
 * does not say which path was taken. Closing always goes through the application's dialog service.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Dialogs.MessageBox;

public class MessageBoxWithLinkAndButtonDialog : DialogBase
{
    private string text;
    private string link;
    private string buttonText;
    private TaskCompletionSource<bool> Result;

    public MessageBoxWithLinkAndButtonDialog(string text, string title, string link, string buttonText, TaskCompletionSource<bool> tcs) : base(title)
    {
        this.text = text;
        this.link = link;
        this.buttonText = buttonText;
        Result = tcs;
    }

    protected override void PopulateHeaderContent(Grid headerContentGrid)
    {
        base.PopulateHeaderContent(headerContentGrid);
        // A header close also completes the task with true, so a caller awaiting it is released on
        // this path too.
        AddCloseButtonToHeaderContent(() =>
        {
            Result.TrySetResult(true);
            VideoAnalyserApplication.DialogService.CloseDialog(null);
        },1);
    }

    protected override void PopulateDialogContent(Grid contentGrid)
    {
        if (contentGrid == null)
        {
            return;
        }

        contentGrid.RowDefinitions = new RowDefinitions("Auto");

        var card = CreateCard();
        card.SetValue(Grid.RowProperty, 0);
        contentGrid.Children.Add(card);

        // Two rows: the message first, then the centred action button.
        var cardGrid = new Grid()
        {
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        card.Child = cardGrid;

        cardGrid.Children.Add(new TextBlock()
        {
            [Grid.RowProperty] = 0,
            FontSize = RegularTextFontSize,
            Foreground = LabelTextBlockForeground,
            FontWeight = DefaultFontWeight,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 0, 20),
            Text = text,
            TextWrapping = TextWrapping.Wrap,

        });

        var confirmBtn = new Button() 
        { 
            Content = buttonText, 
            MinWidth = ButtonMinWidth,
            Height = ButtonMinHeight,
            Classes = { "Once-ButtonGreen" },
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            [Grid.RowProperty] = 1
        };

        cardGrid.Children.Add(confirmBtn);

        // With a null or empty link the click does nothing, and the dialog stays open until the
        // header close is used. Otherwise the URL is opened before the task is completed and the
        // dialog closed.
        confirmBtn.Click += (_,_) =>
        {
            if (!string.IsNullOrEmpty(link))
            {
                ResourceManager.UrlOpener(link);
                Result.TrySetResult(true);
                VideoAnalyserApplication.DialogService.CloseDialog(null);
            }
        };
    }

    /// <summary>
    /// Content decides the width, kept between 300 and 800.
    /// </summary>
    protected override void SetDialogDimensions()
    {
        MinWidth = 300;
        MaxWidth = 800;
    }
}

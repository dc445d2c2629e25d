/*
 * A message box showing text, an optional clickable link and an OK button. It never closes itself:
 * the header close, the OK button and a link click all invoke the caller's onClose action, and the
 * caller decides what closing means. A null action makes these no-ops.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Dialogs.MessageBox;

public class MessageBoxWithLinkDialog : DialogBase
{
    private string text;
    private string link;
    /// <summary>
    /// May be null; every use is null-conditional.
    /// </summary>
    private Action onClose;

    public MessageBoxWithLinkDialog(string text, string title, string link, Action onClose) : base(title)
    {
        this.text = text;
        this.link = link;
        this.onClose = onClose;
    }

    protected override void PopulateHeaderContent(Grid headerContentGrid)
    {
        base.PopulateHeaderContent(headerContentGrid);
        AddCloseButtonToHeaderContent(() =>
        {
            onClose?.Invoke();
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

        // Three rows for text, link and OK. When there is no link, row 1 stays empty and its Auto
        // height collapses to zero.
        var cardGrid = new Grid()
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };

        card.Child = cardGrid;

        cardGrid.Children.Add(new TextBlock()
        {
            [Grid.RowProperty] = 0,
            FontSize = RegularTextFontSize,
            Foreground = HeaderTextBlockForeground,
            FontWeight = DefaultFontWeight,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 0, 20),
            Text = text,
            TextWrapping = TextWrapping.Wrap,

        });

        // The link row is added only for a non-empty link.
        if (!string.IsNullOrEmpty(link))
        {
            var linkTextBlock = new TextBlock()
            {
                [Grid.RowProperty] = 1,
                FontSize = RegularTextFontSize,
                Foreground = HeaderTextBlockForeground,
                FontWeight = DefaultFontWeight,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 0, 0, 20),
                Text = link,
                TextWrapping = TextWrapping.Wrap,
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            cardGrid.Children.Add(linkTextBlock);

            // Opens the URL first, then hands control to the caller through onClose.
            linkTextBlock.PointerPressed += (_, _) =>
            {
                ResourceManager.UrlOpener(link);
                onClose?.Invoke();
            };

            // Hover only toggles bold. The foreground is reassigned to the same brush in both
            // handlers, so only the weight changes. Marking the event handled stops it bubbling to
            // parent controls.
            linkTextBlock.PointerEntered += ((s, e) =>
            {
                e.Handled = true;
                linkTextBlock.FontWeight = FontWeight.Bold;
                linkTextBlock.Foreground = HeaderTextBlockForeground;
            });

            linkTextBlock.PointerExited += ((s, e) =>
            {
                e.Handled = true;
                linkTextBlock.FontWeight = DefaultFontWeight;
                linkTextBlock.Foreground = HeaderTextBlockForeground;
            });
        }

        var confirmBtn = new Button() 
        { 
            Content = "OK", 
            MinWidth = ButtonMinWidth,
            Height = ButtonMinHeight,
            Classes = { "Once-ButtonGreen" },
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            [Grid.RowProperty] = 2
        };

        cardGrid.Children.Add(confirmBtn);

        // Dismissal is entirely up to onClose. With no action given, OK does nothing.
        confirmBtn.Click += (_,_) =>
        {
            onClose?.Invoke();
        };
    }

    /// <summary>
    /// Left empty, so this dialog sets no width limits of its own.
    /// </summary>
    protected override void SetDialogDimensions()
    {
    }
}

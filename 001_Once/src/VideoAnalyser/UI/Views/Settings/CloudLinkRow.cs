/*
 * Builds one settings row for a share link in a three-column grid: the date, the short link text
 * and a copy icon. Tapping the link opens the full link through the operating system shell, and
 * tapping the icon puts the full link on the clipboard. The icon's tooltip then shows a "copied"
 * label for 2 s before it goes back to the normal one. Both tap handlers do nothing when the full
 * link is null or empty.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Views.Settings;

/// <summary>
/// One generated share link in the settings: its date, the shortened link (tap opens it) and a
/// copy button.
/// </summary>
public class CloudLinkRow : Grid
{
    private readonly GeneratedCloudLinksViewModel cloudLink;

    public CloudLinkRow(GeneratedCloudLinksViewModel cloudLink)
    {
        this.cloudLink = cloudLink;
        // The date and the copy button take their own width and the link fills the rest, so a long
        // link cannot push the button out of the row.
        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
        Margin = new Thickness(0, 0, 0, 5);

        // No column is set here, so the date goes in column 0.
        Children.Add(new TextBlock
        {
            Text = cloudLink.DateTimeDisplay,
            Foreground = GreyLight,
            FontSize = 12,
            Margin = new Thickness(0, 0, 15, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        TextBlock link = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Text = cloudLink.GeneratedLinkShort,
            Foreground = GreyLight,
            FontSize = 12,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The text shows the short form, while the tooltip shows the full link that is opened or
        // copied.
        ToolTip.SetTip(link, cloudLink.GeneratedLink);
        link.PointerEntered += (s, e) => { e.Handled = true; link.Foreground = Brushes.White; };
        link.PointerExited += (s, e) => { e.Handled = true; link.Foreground = GreyLight; };
        link.Tapped += OpenLink;
        Children.Add(link);

        ImageControl copyBtn = new ImageControl { Source = "copyIcon|OnceColor-GreyLight", Width = 12, Height = 12 };
        // A transparent background, unlike none, lets taps and hover land anywhere in the padded
        // area and not only on the 12×12 icon.
        Border copyBorder = new Border
        {
            [Grid.ColumnProperty] = 2,
            Background = Brushes.Transparent,
            Padding = new Thickness(4),
            Margin = new Thickness(10, 0, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = copyBtn
        };
        ToolTip.SetTip(copyBorder, Labels.GetLabel("GeneratedCloudLink_Copy_Tooltip"));
        copyBorder.PointerEntered += (s, e) => copyBtn.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
        copyBorder.PointerExited += (s, e) => copyBtn.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
        copyBorder.Tapped += async (s, e) => await CopyLink(s, e);
        Children.Add(copyBorder);
    }

    /// <summary>
    /// Looked up on every access, so it is null when there is no running application or the
    /// resource is missing.
    /// </summary>
    private static IBrush? GreyLight => Application.Current?.FindResource("OnceColor-GreyLight") as IBrush;

    private void OpenLink(object? s, TappedEventArgs e)
    {
        e.Handled = true;
        if (string.IsNullOrEmpty(cloudLink.GeneratedLink))
        {
            return;
        }
        try
        {
            using Process process = new Process();
            process.StartInfo.FileName = cloudLink.GeneratedLink;
            process.StartInfo.UseShellExecute = true;
            process.Start();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to open link: " + ex.Message);
        }
    }

    private async Task CopyLink(object? sender, TappedEventArgs e)
    {
        e.Handled = true;
        if (string.IsNullOrEmpty(cloudLink.GeneratedLink))
        {
            return;
        }
        // Clipboard access goes through the top-level window; when the row is detached it is
        // null and nothing is copied.
        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null)
        {
            return;
        }
        await clipboard.SetTextAsync(cloudLink.GeneratedLink);
        // The sender is the copy border wired up in the constructor.
        if (sender is Border border)
        {
            ToolTip.SetTip(border, Labels.GetLabel("GeneratedCloudLink_Copied_Tooltip"));
            ToolTip.SetIsOpen(border, true);
            await Task.Delay(2000);
            ToolTip.SetIsOpen(border, false);
            ToolTip.SetTip(border, Labels.GetLabel("GeneratedCloudLink_Copy_Tooltip"));
        }
    }
}

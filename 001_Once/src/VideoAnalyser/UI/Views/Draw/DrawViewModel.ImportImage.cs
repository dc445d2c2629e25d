/*
 * Pastes or imports content onto the drawing canvas. Given a visual, it reads that window's
 * clipboard and tries, in order, drawing symbols, an image file, a bitmap, then plain text. Given
 * a string, it treats it as an image path. Given null, it asks for a file through an open-image
 * dialog, and other parameter types insert nothing. A successful insertion switches the toolbar to
 * the Selection tool, and any exception is logged remotely and swallowed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using System;
using SkiaSharp;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Views.Draw;

public partial class DrawViewModel : ViewModelBase
{
    public async void ImportImage(object? parameter)
    {
        // Outside edit mode or without DCC, the call does nothing.
        if (!IsInEditMode || DCC == null) return;

        try
        {
            string? imagePath = string.Empty;
            string? clipboardText = string.Empty;
            var hasTopLevelClipboard = false;

            if (parameter is Visual visualRoot)
            {
                var clipboard = TopLevel.GetTopLevel(visualRoot)?.Clipboard;
                if (clipboard == null) return;

                hasTopLevelClipboard = true;
                // DCC is read into locals and null-checked again after awaits instead of relying
                // on the entry check.
                var dcc0 = DCC;
                var pastedSymbols = dcc0 != null && await dcc0.PasteSymbolsNew(clipboard);
                if (pastedSymbols)
                {
                    DCC?.SetToolbarTool("Selection");
                    return;
                }

                imagePath = await TryGetImageFileFromClipboardAsync(clipboard);
                if (string.IsNullOrEmpty(imagePath))
                    imagePath = await TryGetClipboardBitmapBase64Async(clipboard);

                // Text is fetched only when neither image source gave a value, so an image wins
                // over text.
                if (string.IsNullOrEmpty(imagePath))
                    clipboardText = await clipboard.TryGetTextAsync() ?? string.Empty;
            }
            else if (parameter is string)
            {
                imagePath = parameter as string;
            }
            else if (parameter == null)
            {
                imagePath = await DialogService.ShowOpenImageDialog(Labels.GetLabel("Toolbar_ToolImportImage_Tooltip"), false);
            }

            var dcc = DCC;
            if (dcc != null)
            {
                if (!string.IsNullOrEmpty(imagePath))
                {
                    // Only clipboard pastes use the cursor position; path and dialog imports pass
                    // null and leave placement to ImportImageNew.
                    var pathWorldPos = hasTopLevelClipboard && TryGetCursorCanvasPosition(out var worldhPos)
                        ? (SKPoint?)worldhPos
                        : null;
                    dcc.ImportImageNew(imagePath, pathWorldPos);
                    dcc.SetToolbarTool("Selection");
                }
                else if (hasTopLevelClipboard && !string.IsNullOrEmpty(clipboardText))
                {
                    var textWorldPos = TryGetCursorCanvasPosition(out var worldPos) ? (SKPoint?)worldPos : null;
                    dcc.PasteTextNew(clipboardText, textWorldPos);
                    dcc.SetToolbarTool("Selection");
                }
            }
        }
        catch (Exception ex)
        {
            // Logging gets its own try so that a failure there cannot escape this async void
            // method, where an unhandled exception would not reach any caller.
            try
            {
                Logger?.LogToRemote("DrawView.ImportImage.Error", ex.ToString());
            }
            catch
            {
            }
        }
    }
}

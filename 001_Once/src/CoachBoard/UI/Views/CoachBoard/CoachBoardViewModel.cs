using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Once.CoachBoard.Drawings.Paths;
using Once.CoachBoard.Infrastructure;
using Once.CoachBoard.Infrastructure.DatabaseModels;
using Once.CoachBoard.UI.ViewModels;
using Once.Drawing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Players;
using Once.VideoAnalyser.UI.Common;
using SkiaSharp;
using ViewModelBase = Once.CoachBoard.UI.Common.ViewModelBase;

namespace Once.CoachBoard.UI.Views.CoachBoard;

/// <summary>
/// A training's boards, one shown at a time: its field with the board's drawing elements drawn as
/// drawing-library symbols. Exports every board as one page of a PDF.
/// </summary>
public class CoachBoardViewModel : ViewModelBase
{
    /// <summary>The size of a board in pixels (and PDF points).</summary>
    public static readonly SKSizeI BoardSize = new(1330, 720);

    private int boardIndex;
    private SKBitmap? field;
    private bool fieldLoaded;
    private bool isExporting;

    public CommonViewModel Common { get; }
    public DBTraining Training => Common.Training;
    public MovementPathDisplay MovementPathDisplay { get; set; } = MovementPathFeature.DefaultDisplay;
    public BoardCanvasControl? CanvasViewControl { get; set; }

    public Command PreviousBoardCommand { get; }
    public Command NextBoardCommand { get; }

    public CoachBoardViewModel(CommonViewModel common)
    {
        Common = common;
        PreviousBoardCommand = new RelayCommand(() => BoardIndex--, () => BoardIndex > 0);
        NextBoardCommand = new RelayCommand(() => BoardIndex++, () => BoardIndex < Boards.Count - 1);
        common.OnTrainingEdited = () =>
        {
            ResetField();
            Refresh();
            CanvasViewControl?.InvalidateVisual();
        };
    }

    public List<DBCoachBoard> Boards => Training.TacticalBoards.OrderBy(b => b.Order).ToList();

    public DBCoachBoard? CurrentBoard => Boards.ElementAtOrDefault(boardIndex);

    public string BoardText => $"{boardIndex + 1} / {Math.Max(1, Boards.Count)}";

    public int BoardIndex
    {
        get => boardIndex;
        set
        {
            boardIndex = Math.Clamp(value, 0, Math.Max(0, Boards.Count - 1));
            Refresh();
            PreviousBoardCommand.RaiseCanExecuteChanged();
            NextBoardCommand.RaiseCanExecuteChanged();
            CanvasViewControl?.InvalidateVisual();
        }
    }

    /// <summary>The training's field at <see cref="BoardSize"/>; null when its custom picture cannot be read.</summary>
    public SKBitmap? GetFieldBitmap()
    {
        if (!fieldLoaded)
        {
            field = FieldRenderer.Render(Training, BoardSize);
            fieldLoaded = true;
        }
        return field;
    }

    private void ResetField()
    {
        field?.Dispose();
        field = null;
        fieldLoaded = false;
    }

    /// <summary>Draws a board (its field, then its elements) on a canvas of <see cref="BoardSize"/>.</summary>
    public void DrawBoard(SKCanvas canvas, DBCoachBoard? board)
    {
        // A still: the symbols' intros are pinned at their end, so they draw in full.
        var ctx = Preview.Context(canvas, new SKSize(BoardSize.Width, BoardSize.Height));
        ctx.BaseImage = GetFieldBitmap();
        var symbols = board?.DrawingElements.Select(ToSymbol).Where(s => s != null).ToList() ?? new List<DrawingSymbol?>();
        LayeredRenderer.Render(ctx, symbols!);
    }

    /// <summary>
    /// A board element as a drawing-library symbol: its type names the symbol (the board's player
    /// is the player circle), at its relative position. Null for a type the library lacks.
    /// </summary>
    private static DrawingSymbol? ToSymbol(DBDrawingElement element)
    {
        string type = element.Type == "PlayerSymbol" ? "PlayerCircle" : element.Type;
        if (string.IsNullOrEmpty(type) || !DrawingSymbolRegistry.Default.IsRegistered(type))
            return null;
        var symbol = DrawingSymbolRegistry.Default.Create(type);
        symbol.Position = element.GetPointOrDefault("Position");
        if (symbol is PlayerCircleSymbol player)
        {
            if (element.GetPointOrDefault("Size").X > 0)
                player.Radius = element.GetPointOrDefault("Size").X;
            if (element.Properties.ContainsKey("Color"))
                player.RimColor = element.GetColorOrDefault("Color");
            if (element.Properties.ContainsKey("FillColor"))
                player.Color = element.GetColorOrDefault("FillColor");
        }
        return symbol;
    }

    /// <summary>Runs an export once at a time; a failure is logged, not thrown.</summary>
    public async Task RunExportSafelyAsync(Func<Task> export)
    {
        if (isExporting)
            return;
        isExporting = true;
        try
        {
            await export();
        }
        catch (Exception ex)
        {
            CoachBoardLog.Info($"CoachBoard export failed: {ex.Message}");
        }
        finally
        {
            isExporting = false;
        }
    }

    /// <summary>Asks where to save, then writes the PDF.</summary>
    public async Task ExportToPdfAsync()
    {
        var topLevel = TopLevel.GetTopLevel(CanvasViewControl) ?? Common.DialogService?.GetViewHolder();
        if (topLevel == null)
            return;
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Training.Title,
            SuggestedFileName = Training.Title,
            DefaultExtension = "pdf",
            FileTypeChoices = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }]
        });
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path))
            return;
        ExportToPdf(path);
        CoachBoardLog.LogToRemote("CoachBoard.ExportToPdf", Boards.Count.ToString());
    }

    /// <summary>One page per board, in board order.</summary>
    public void ExportToPdf(string path)
    {
        using var stream = File.Create(path);
        using var document = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata { Title = Training.Title });
        foreach (var board in Boards.DefaultIfEmpty())
        {
            var canvas = document.BeginPage(BoardSize.Width, BoardSize.Height);
            DrawBoard(canvas, board);
            document.EndPage();
        }
        document.Close();
    }

    /// <summary>Leaving the board saves the training.</summary>
    public override async void OnNavigatedFrom()
    {
        try
        {
            await Common.SaveAsync();
        }
        catch (Exception ex)
        {
            CoachBoardLog.Info($"CoachBoard save failed: {ex.Message}");
        }
    }

    public override void Dispose() => ResetField();
}

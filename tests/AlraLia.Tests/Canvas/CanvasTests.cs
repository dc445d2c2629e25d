/*
 * Drives the drawing canvas through its view model and simulated mouse input in a headless window,
 * then checks the symbol list the canvas exposes; the last test converts old stored drawing
 * elements and needs no window. Open wires the pieces in a set order: the canvas gets the view
 * model, the view model gets the canvas as DCC so its commands act on it, the window is shown, and
 * only then is a first frame handed over and rendered. Frame flushes the dispatcher around a
 * rendered capture so input and commands take effect before the asserts read Symbols.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Symbols.Players;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.DrawingSymbols.Migration;
using Once.VideoAnalyser.UI.Views.Draw;
using SkiaSharp;
using Xunit;

namespace AlraLia.Tests.Canvas;

public class CanvasTests
{
    // The canvas as the draw view creates it, on its view model, in a shown window, showing a video frame as
    // the view hands it over (OnNewBitmap), so the canvas has drawn a frame to tell what is shown.
    private static (Window Window, DrawingCanvasControl Canvas, DrawViewModel Vm) Open()
    {
        // Sets a dialog service only when none is set yet, so one left by an earlier test stays in
        // place.
        VideoAnalyserApplication.DialogService ??= new DialogService();
        var vm = new DrawViewModel();
        var canvas = new DrawingCanvasControl(vm) { Name = "DrawingCanvasControl", Width = 640, Height = 360 };
        vm.DCC = canvas;
        var window = new Window { Width = 640, Height = 360, Content = canvas };
        window.Show();
        canvas.UpdateVideoFrame(new SKBitmap(640, 360), 0, false, 25);
        Frame(window);
        return (window, canvas, vm);
    }

    private static void Frame(Window window)
    {
        // Runs queued UI jobs first, then renders a frame whose capture is thrown away because
        // only the render pass matters, then runs any jobs that pass queued.
        Dispatcher.UIThread.RunJobs();
        window.CaptureRenderedFrame()?.Dispose();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Called anew at each use, so each assert reads the document as it stands at that moment.
    /// </summary>
    private static List<DrawingSymbol> Symbols(DrawingCanvasControl canvas) => canvas.DocumentNew().symbols;

    // Picked as the toolbar does after its licence check passed; the canvas's own gate stays in force.
    private static void Tool(DrawViewModel vm, string name) =>
        vm.SelectedDrawingToolCategory = vm.DrawingToolCategories.First(category => category.Name == name);

    [AvaloniaFact]
    public void ClickAndDragCreateAPlayerMarkAndALineThatUndoAndRedoTakeAwayAndBringBack()
    {
        var (window, canvas, vm) = Open();
        Tool(vm, "PlayerHighlight");
        // A press and release at one point, with no drag between, places the player mark.
        window.MouseDown(new Point(200, 180), MouseButton.Left);
        window.MouseUp(new Point(200, 180), MouseButton.Left);
        Tool(vm, "PlayerMovement");
        // A drag from (300, 100) to (500, 200) through one midpoint draws the line left to right,
        // so its end lies right of its start.
        window.MouseDown(new Point(300, 100), MouseButton.Left);
        window.MouseMove(new Point(400, 150));
        window.MouseMove(new Point(500, 200));
        window.MouseUp(new Point(500, 200), MouseButton.Left);
        Frame(window);

        Assert.Contains(Symbols(canvas), symbol => symbol is PlayerCircle2Symbol or PlayerCircleSymbol);
        var line = Assert.IsType<LineSymbol>(Symbols(canvas).Last());
        Assert.True(line.End.X > line.Start.X);
        // Without a licence these tools' drawings can't be selected (nor so deleted or copied).
        vm.SelectAllSymbolsCommand.Execute(null);
        Assert.False(canvas.HasSelectionNew);

        // Undo takes back only the latest symbol, the line, and leaves the player mark.
        vm.UndoSymbolOperationCommand.Execute(null);
        Assert.IsNotType<LineSymbol>(Assert.Single(Symbols(canvas)));
        // Redo is called on the canvas directly and must bring back the same line, with the end it
        // had before the undo.
        canvas.RedoNew();
        Assert.Equal(2, Symbols(canvas).Count);
        Assert.Equal(line.End, Assert.IsType<LineSymbol>(Symbols(canvas).Last()).End);
    }

    [AvaloniaFact]
    public void APictureIsSelectedCopiedPastedNudgedDeletedAndUndoAndRedoBringBackAndTakeAway()
    {
        var (window, canvas, vm) = Open();
        var picture = TestSetup.Picture(40, 30, SKColors.Gray);
        vm.ImportImageCommand.Execute(picture); // a dropped file, which needs no licence
        Frame(window);
        // Select all takes only what is shown at the playhead (0 s).
        Symbols(canvas)[0].Window = new TimelineWindow(new TimelineTime(5, 0), new TimelineTime(6, 0));
        vm.SelectAllSymbolsCommand.Execute(null);
        Assert.False(canvas.HasSelectionNew);
        Symbols(canvas)[0].Window = TimelineWindow.Whole;

        vm.SelectAllSymbolsCommand.Execute(null);
        vm.CopySymbolCommand.Execute(null);
        // Lets work queued by the copy finish before the paste runs.
        Dispatcher.UIThread.RunJobs();
        vm.ImportImageCommand.Execute(canvas); // Ctrl+V
        Frame(window);
        var symbols = Symbols(canvas);
        Assert.Equal(2, symbols.Count);
        // The pasted copy lands at a different place from its source.
        Assert.NotEqual(symbols[0].Position, symbols[1].Position);

        vm.SelectAllSymbolsCommand.Execute(null);
        // Both symbols go in one delete, which a single undo restores and a single redo removes
        // again.
        vm.DeleteSymbolCommand.Execute(null);
        Assert.Empty(Symbols(canvas));
        canvas.UndoNew();
        Assert.Equal(2, Symbols(canvas).Count);
        canvas.RedoNew();
        Assert.Empty(Symbols(canvas));
    }

    [AvaloniaFact]
    public void OldActionDrawingsBecomeTodaysSymbolsAndAnInstantOneStandsInAPause()
    {
        // Equal start and end make this text an instant drawing, which the converter hosts in a
        // pause.
        var text = new DBDrawingElement { Type = "SimpleText2D", DrawingTimeStart = 4, DrawingTimeEnd = 4 };
        text.SetValue("Text", "Press!");
        text.Properties["Position"] = new double[] { 0.3, 0.4 };
        var arrow = new DBDrawingElement { Type = "PlayerArrow", DrawingTimeStart = 2, DrawingTimeEnd = 6 };
        arrow.Properties["StartPoint"] = new double[] { 0.1, 0.1 };
        arrow.Properties["EndPoint"] = new double[] { 0.6, 0.5 };
        // An unknown type converts to no symbol, so only two drawings come out.
        var unknown = new DBDrawingElement { Type = "NoSuchDrawing" };

        var (drawings, pauses, _) = LegacyActionConverter.Convert([text, arrow, unknown], 0, 10);

        Assert.Equal("Press!", Assert.IsType<Once.Drawing.Symbols.Text.TextSymbol>(drawings[0]).Text);
        // Order follows the input: the text first, then the arrow as a line that keeps its end
        // point.
        var line = Assert.IsType<LineSymbol>(drawings[1]);
        Assert.Equal(new SKPoint(0.6f, 0.5f), line.End);
        Assert.Equal(2, drawings.Count);
        // The instant text is hosted in a pause at 4 s: its presentation time runs on while the video stands.
        var pause = Assert.Single(pauses.Pauses);
        Assert.Equal(4, pause.Video, 2);
        // Worked through: if the video standing at 4 s is presentation time P, then 1.5 s into the
        // pause is P + 1.5, mapping that back gives video 4 s, and video 5 s lies after the whole
        // pause plus 1 s of video, at P + Duration + 1.
        double standing = pauses.ToPresentation(new TimelineTime(4, 0));
        Assert.Equal(standing + 1.5, pauses.ToPresentation(new TimelineTime(4, 1.5)), 3);
        Assert.Equal(4, pauses.FromPresentation(standing + 1.5).Video, 2);
        Assert.Equal(standing + pause.Duration + 1, pauses.ToPresentation(new TimelineTime(5, 0)), 2);
    }
}

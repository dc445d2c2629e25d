/*
 * Exercises how coach board trainings are stored and exported. NewTraining builds a training with
 * one red player on its first tactical board. One test walks it through the repository (add,
 * rename through the row view model, duplicate, XML export and import, delete), reading the titles
 * back after each save. The other renders a board to PDF and counts its page objects.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Once.CoachBoard;
using Once.CoachBoard.DAL.Repositories;
using Once.CoachBoard.Infrastructure.DatabaseModels;
using Once.CoachBoard.UI.ViewModels;
using Once.CoachBoard.UI.Views.CoachBoard;
using SkiaSharp;
using Xunit;

namespace AlraLia.Tests.CoachBoard;

public class TrainingTests
{
    private static DBTraining NewTraining(string title)
    {
        var training = DBTraining.CreateNew();
        training.Title = title;
        training.SetBackground("design", "grass");
        var player = DBDrawingElement.CreateNew();
        player.Type = "PlayerSymbol";
        player.SetPoint("Position", new SKPoint(0.4f, 0.5f));
        player.SetPoint("Size", new SKPoint(0.025f, 0.025f));
        player.SetColor("Color", SKColors.Red);
        training.TacticalBoards[0].DrawingElements.Add(player);
        return training;
    }

    private static async Task<List<string>> Titles(TrainingRepository repository)
    {
        var titles = new List<string>();
        await foreach (var training in repository.GetAll())
            titles.Add(training.Title);
        // Titles are sorted so that the assertions do not depend on the order in which GetAll
        // yields trainings.
        return titles.Order().ToList();
    }

    [Fact]
    public async Task Training_IsCreatedRenamedDuplicatedExportedImportedAndDeleted()
    {
        string folder = Directory.CreateTempSubdirectory().FullName, outside = Directory.CreateTempSubdirectory().FullName;
        var repository = new TrainingRepository(_ => { }, folder);
        var training = NewTraining("Drill");
        await repository.AddOrUpdate(training);
        await repository.Save(true);

        // Setting Name on the row view model is expected to rename the training it wraps, which is
        // then stored again under the same id.
        var row = new CoachBoardProjectViewModel((await repository.GetById(training.Id))!) { Name = "Drill A" };
        await repository.AddOrUpdate(row.Training);
        await repository.Save(true);

        // The list's duplicate takes the next free " (n)" after the titles it shows.
        var list = (CoachBoardProjectsViewModel)RuntimeHelpers.GetUninitializedObject(typeof(CoachBoardProjectsViewModel));
        // GetUninitializedObject skips the constructor and the field initializers, so none of the
        // list view model's setup runs, and the private DuplicateTraining is reached by
        // reflection.
        list.TrainingList.Add(row);
        // This row only supplies a title for the suffix numbering and is never saved, so the
        // repository lists just the original and the copy.
        list.TrainingList.Add(new CoachBoardProjectViewModel(new DBTraining { Title = "Drill A (3)" }));
        var copy = (DBTraining)typeof(CoachBoardProjectsViewModel)
            .GetMethod("DuplicateTraining", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(list, [row.Training])!;
        Assert.Equal("Drill A (4)", copy.Title);
        await repository.AddOrUpdate(copy);
        await repository.Save(true);
        Assert.Equal(["Drill A", "Drill A (4)"], await Titles(repository));

        string xml = Path.Combine(outside, "drill.xml");
        Assert.True(await repository.ExportTraining(row.Training, xml, true));
        var imported = repository.ImportTraining(xml)!;
        Assert.Equal((row.Training.Title, row.Training.CreationDate, row.Training.BackgroundValue), (imported.Title, imported.CreationDate, imported.BackgroundValue));
        var element = imported.TacticalBoards.Single().DrawingElements.Single();
        Assert.Equal((new SKPoint(0.4f, 0.5f), SKColors.Red), (element.GetPointOrDefault("Position"), element.GetColorOrDefault("Color")));

        File.WriteAllText(Path.Combine(outside, "other.xml"), "<analysis/>");
        // An XML file whose root is not a training gives null.
        Assert.Null(repository.ImportTraining(Path.Combine(outside, "other.xml")));

        repository.Delete(copy);
        await repository.Save(true);
        Assert.Equal(["Drill A"], await Titles(repository));
    }

    [Fact]
    public void Board_ExportsOnePagePdf()
    {
        var common = new CommonViewModel(NewTraining("Pdf"), true, null, () => { }, null, null, false, false);
        string pdf = Path.Combine(Directory.CreateTempSubdirectory().FullName, "board.pdf");
        new CoachBoardViewModel(common).ExportToPdf(pdf);
        // Latin-1 maps each byte to one char, so a binary PDF can be searched as text.
        string text = File.ReadAllText(pdf, System.Text.Encoding.Latin1);
        Assert.StartsWith("%PDF", text);
        // The negative lookahead keeps "/Type /Pages", the page tree, from matching, so a single
        // match means a one-page document.
        Assert.Single(Regex.Matches(text, @"/Type\s*/Page\b(?!s)"));
    }
}

/*
 * Headless tests of the file explorer control working on local temporary folders. They cover
 * creating and renaming a folder, transferring, zipping, trashing and pasting entries, and typing
 * into the rename box. Each test shows the explorer in a 900 by 600 window and awaits
 * LoadStorageInterface over a temporary folder before calling any other explorer operation. Row
 * finds an entry's FileEntry through its FileEntryView after running UI jobs and a layout pass, so
 * it sees changes made just before. Type stands in for finishing a rename by setting the text and
 * pressing Enter.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FileExplorer;
using StorageInterfaces;
using Xunit;

namespace AlraLia.Tests.Storage;

public class FileExplorerTests
{
    private static FileEntry Row(Window w, string name)
    {
        Dispatcher.UIThread.RunJobs();
        w.UpdateLayout();
        // The view is matched by its type name as a string. Single fails if no row, or more than
        // one row, has the display name.
        return w.GetVisualDescendants().OfType<Control>().Where(c => c.GetType().Name == "FileEntryView")
            .Select(v => v.DataContext as FileEntry).Single(e => e?.DisplayName == name)!;
    }

    private static void Type(TextBox box, string text)
    {
        box.Text = text;
        // Only the Enter key-down is raised; the text itself is set directly instead of being
        // typed.
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
    }

    [AvaloniaFact]
    public async Task Explorer_CreatesRenamesTransfersAndTrashes()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var other = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(root, "a.mp4"), "x");
        var explorer = new FileExplorer_();
        // Without extra file operations the folder still lists.
        explorer.AdditionalFileOperations = null;
        var w = new Window { Content = explorer, Width = 900, Height = 600 };
        w.Show();
        await explorer.LoadStorageInterface(new LocalInterface("Mine", root));

        await explorer.CreateNewFolder();
        var folder = Row(w, "New folder");
        // The test wires up renaming and name checking itself. The check returns null for a valid
        // name and "bad" for any other.
        folder.RenameTask = s => explorer.RenameFileEntry(folder, s);
        folder.ValidateName = s => Helpers.ValidateFilename(s) == Helpers.EntryNameResult.OK ? null : "bad";
        var box = w.GetVisualDescendants().OfType<TextBox>().Single(b => b.IsVisible && b.Text == "New folder");
        // "a/b" fails the name check, so the box stays visible and editing goes on.
        Type(box, "a/b");
        Assert.True(box.IsVisible);
        Type(box, "Games");
        // The rename finishes asynchronously, so the test polls until the folder exists on disk.
        await TestSetup.Until(() => Directory.Exists(Path.Combine(root, "Games")));

        Row(w, "a.mp4").IsSelected = true;
        Assert.True(await explorer.TransferSelectedFilesBetweenInterfaces(new LocalInterface("Other", other)));
        Assert.True(File.Exists(Path.Combine(other, "a.mp4")));
        // A zip that keeps nothing leaves an existing destination file as it was.
        var zip = Path.Combine(other, "old.zip");
        File.WriteAllText(zip, "old");
        // With these two predicates the call returns -2 and leaves the existing zip file
        // unchanged.
        Assert.Equal(-2, await explorer.ZipFileList(null, new LocalInterface("Other", other), new StoragePath(""), zip, _ => true, _ => false));
        Assert.Equal("old", File.ReadAllText(zip));

        await explorer.MoveSelectedToTrash();
        // Trashing moves the selected file into a ".trash" folder under the root.
        Assert.True(File.Exists(Path.Combine(root, ".trash", "a.mp4")));
        // An entry already inside ".trash" is deleted outright, while an ordinary folder such as
        // "Games" is not.
        Assert.True(FileExplorer_.DeletesOutright(new StoragePath(".trash", "a.mp4")));
        Assert.False(FileExplorer_.DeletesOutright(new StoragePath("Games")));
        w.Close();
    }

    [AvaloniaFact]
    public async Task PastingInTheSameFolderCopiesAFileAndAFolderUnderFreeNames()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(root, "a.mp4"), "x");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "Games")).FullName, "b.mp4"), "y");
        var explorer = new FileExplorer_();
        var w = new Window { Content = explorer, Width = 900, Height = 600 };
        w.Show();
        await explorer.LoadStorageInterface(new LocalInterface("Mine", root));

        explorer.Copy([Row(w, "a.mp4"), Row(w, "Games")], true);
        await explorer.Paste();
        // Pasting into the same folder picks free names: "a.mp4" becomes "a (2).mp4", and the
        // copied folder "Games (2)" keeps its contents.
        Assert.Equal("x", File.ReadAllText(Path.Combine(root, "a (2).mp4")));
        Assert.Equal("y", File.ReadAllText(Path.Combine(root, "Games (2)", "b.mp4")));
        w.Close();
    }

    [AvaloniaFact]
    public async Task TheRenameBoxTakesTypedKeys()
    {
        var explorer = new FileExplorer_();
        var w = new Window { Content = explorer, Width = 900, Height = 600 };
        w.Show();
        await explorer.LoadStorageInterface(new LocalInterface("Mine", Directory.CreateTempSubdirectory().FullName));

        await explorer.CreateNewFolder();
        Row(w, "New folder");
        var box = w.GetVisualDescendants().OfType<TextBox>().Single(b => b.IsVisible && b.Text == "New folder");
        // The desktop platforms turn a key into text only when nothing handled its KeyDown.
        var key = new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.G };
        box.RaiseEvent(key);
        if (!key.Handled) w.KeyTextInput("G");
        Assert.Equal("G", box.Text);
        w.Close();
    }
}

/*
 * Exercises the StorageInterfaces library through descriptors that Helpers.TryCreate parses. The
 * descriptor fields are separated by "<::sep::>": a name, a kind, then kind-specific fields. One
 * test runs a local folder through create, upload, copy, move, list, range read and delete. The
 * other checks which storage type each kind yields and that bad descriptors are refused with a
 * logged message.
 */
using StorageInterfaces;
using Xunit;

namespace AlraLia.Tests.Storage;

public class LocalStorageTests
{
    /// <summary>
    /// Builds a path from segments; with no segments, P() is the storage root.
    /// </summary>
    private static StoragePath P(params string[] s) => new(s);

    /// <summary>
    /// Adds "/" to directory names and sorts the names, so the assertions do not depend on listing
    /// order.
    /// </summary>
    private static async Task<string[]> Names(StorageInterface s, StoragePath dir)
        => (await s.DirectoryList(dir).Select(i => i.Path.Name + (i.IsDirectory ? "/" : "")).ToArrayAsync()).Order().ToArray();

    [Fact]
    public async Task LocalStorage_ListsCreatesCopiesMovesRenamesDeletes()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Assert.True(Helpers.TryCreate($"Mine<::sep::>local<::sep::>{root}", out var s, _ => { }));
        Assert.StartsWith("Local /", s!.GetDisplayInfo());

        await s.DirectoryCreate(P("games"));
        await s.Upload(new MemoryStream("abc"u8.ToArray()), P("a.txt"));
        await s.FileCopy(P("a.txt"), P("games", "b.txt"));
        await s.FileMove(P("a.txt"), P("games", "c.txt"));
        // The move carries both files, so the root then lists only matches/.
        await s.DirectoryMove(P("games"), P("matches"));
        Assert.Equal(["matches/"], await Names(s, P()));
        Assert.Equal(["b.txt", "c.txt"], await Names(s, P("matches")));
        // The second argument narrows the listing to b.txt alone, and SingleAsync fails on zero or
        // several items. Its size is 3, the bytes of "abc".
        var item = await s.DirectoryList(P("matches"), "^b").SingleAsync();
        Assert.Equal(3UL, item.Size);

        // Offset 1, length 1 of "abc" gives "b".
        using var range = new StreamReader(await s.StreamRange(P("matches", "c.txt"), 1, 1));
        Assert.Equal("b", range.ReadToEnd());

        // A non-recursive delete of a folder that still holds files throws IOException.
        await Assert.ThrowsAsync<IOException>(() => s.DirectoryDelete(P("matches")));
        await s.FileDelete(P("matches", "b.txt"));
        // The recursive delete also removes c.txt, which is still in the folder.
        await s.DirectoryDelete(P("matches"), recursive: true);
        Assert.Empty(await Names(s, P()));
    }

    [Fact]
    public void TryCreate_MakesTheStorageTheDescriptorNames()
    {
        var log = new List<string>();
        Assert.True(Helpers.TryCreate("B<::sep::>s3<::sep::>http://127.0.0.1:9<::sep::>bucket<::sep::>pre<::sep::>k<::sep::>s", out var s3, log.Add));
        Assert.True(s3 is S3Interface && s3.GetName() == "B");
        Assert.True(Helpers.TryCreate("C<::sep::>webdav<::sep::>http://127.0.0.1:9<::sep::>dav<::sep::>u<::sep::>p", out var dav, log.Add));
        Assert.StartsWith("WebDAV / http://127.0.0.1:9 / dav / u", dav!.GetDisplayInfo());
        // A nextcloud share link becomes a WebDAVInterface.
        Assert.True(Helpers.TryCreate("D<::sep::>nextcloud<::sep::>http://127.0.0.1:9/s/AbCdEfGhIjKlMnO", out var nc, log.Add));
        Assert.IsType<WebDAVInterface>(nc);
        Assert.Empty(log);

        // A nextcloud URL without a share path, an unknown kind and text without separators are
        // all refused. The three refusals log three lines in all.
        Assert.False(Helpers.TryCreate("E<::sep::>nextcloud<::sep::>http://127.0.0.1:9/nothing", out _, log.Add));
        Assert.False(Helpers.TryCreate("F<::sep::>ftp<::sep::>x", out _, log.Add));
        Assert.False(Helpers.TryCreate("just a path", out _, log.Add));
        Assert.Equal(3, log.Count);
    }
}

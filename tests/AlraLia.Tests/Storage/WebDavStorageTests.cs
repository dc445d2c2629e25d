/*
 * Runs WebDAVInterface against the rclone fixture, which IClassFixture starts once for this class.
 * It covers folder creation, upload, file and folder copy, move, listing, a range read and
 * deletes. Names with spaces and "#" check that paths survive URL encoding.
 */
using StorageInterfaces;
using Xunit;

namespace AlraLia.Tests.Storage;

public class WebDavStorageTests(RcloneWebDav dav) : IClassFixture<RcloneWebDav>
{
    private static StoragePath P(params string[] s) => new(s);

    [Fact]
    public async Task WebDav_ListsPutsMovesCopiesMakesFolderReadsRangeDeletes()
    {
        // Created directly on disk, because the interface is given "share" as its folder under the
        // served root.
        Directory.CreateDirectory(Path.Combine(RcloneWebDav.Root, "share"));
        // Uses the user and password the fixture passes to rclone.
        var s = new WebDAVInterface("Dav", dav.Url, "share", "u", "p");

        await s.DirectoryCreate(P("my games", "day 1"));
        // The space and "#" in this name must be escaped in the request URL.
        await s.Upload(new MemoryStream("0123456789"u8.ToArray()), P("my games", "a #1.txt"), null);
        await s.FileCopy(P("my games", "a #1.txt"), P("b.txt"));
        await s.FileMove(P("b.txt"), P("my games", "day 1", "c.txt"));
        await s.DirectoryCopy(P("my games", "day 1"), P("day 2"));
        // ToDictionaryAsync throws on duplicate names, so a listing that repeats an entry fails
        // here.
        var items = await s.DirectoryList(P("my games")).ToDictionaryAsync(i => i.Path.Name);
        // b.txt was moved away, so only the uploaded file and day 1 remain.
        Assert.Equal(["a #1.txt", "day 1"], items.Keys.Order());
        Assert.True(items["day 1"].IsDirectory);
        Assert.Equal(10UL, items["a #1.txt"].Size);
        Assert.True(await s.FileExists(P("day 2", "c.txt")));
        Assert.False(await s.FileExists(P("b.txt")));

        // Offset 2, length 3 of "0123456789" gives "234".
        using var range = new StreamReader(await s.StreamRange(P("day 2", "c.txt"), 2, 3));
        Assert.Equal("234", await range.ReadToEndAsync());

        await Assert.ThrowsAsync<IOException>(() => s.DirectoryDelete(P("day 2")));
        await s.FileDelete(P("day 2", "c.txt"));
        await s.DirectoryDelete(P("day 2"));
        await s.DirectoryDelete(P("my games"), recursive: true);
        // After the recursive delete, the share root must list nothing.
        Assert.Empty(await s.DirectoryList(P()).ToListAsync());
    }
}

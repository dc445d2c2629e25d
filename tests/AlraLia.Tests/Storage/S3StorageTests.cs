/*
 * Integration test of S3Interface against the server at moto.Url, which comes from the MotoServer
 * class fixture. It first creates the "clips" bucket with a plain AmazonS3Client, then works
 * through an S3Interface whose fourth argument is "team". With that interface it uploads, copies,
 * moves, lists, reads by link and by range, and sets metadata. It ends by deleting everything and
 * checking that the listing is empty.
 */
using Amazon.S3;
using StorageInterfaces;
using Xunit;

namespace AlraLia.Tests.Storage;

public class S3StorageTests(MotoServer moto) : IClassFixture<MotoServer>
{
    private static StoragePath P(params string[] s) => new(s);

    [Fact]
    public async Task S3_ListsUploadsCopiesMovesDeletesAndPresigns()
    {
        // ForcePathStyle puts the bucket name in the URL path rather than the host name, which a
        // local endpoint needs.
        using (var admin = new AmazonS3Client(new AmazonS3Config { ServiceURL = moto.Url, ForcePathStyle = true }))
            await admin.PutBucketAsync("clips");
        var s = new S3Interface("Cloud", moto.Url, "clips", "team", "test", "test");

        await s.Upload(new MemoryStream("hello"u8.ToArray()), P("a.txt"));
        await s.FileCopy(P("a.txt"), P("games", "b.txt"));
        await s.FileMove(P("a.txt"), P("c.txt"));
        await s.DirectoryCreate(P("empty"));
        // "empty" is listed even though it holds no file, and "games" is listed as a directory
        // because the copy put b.txt under it.
        var items = await s.DirectoryList(P()).ToDictionaryAsync(i => i.Path.Name);
        Assert.Equal(["c.txt", "empty", "games"], items.Keys.Order());
        Assert.True(items["games"].IsDirectory);
        // "hello" is 5 bytes long.
        Assert.Equal(5UL, items["c.txt"].Size);
        Assert.False(await s.FileExists(P("a.txt")));
        var whole = new S3Interface("Bucket", moto.Url, "clips", "", "test", "test");
        // An interface with an empty fourth argument sees "team" as the only top-level entry, so
        // the first interface keeps everything under that prefix.
        Assert.Equal(["team"], await whole.DirectoryList(P()).Select(i => i.Path.Name).ToArrayAsync());

        using var http = new HttpClient();
        // A plain HttpClient with no credentials can fetch the link and gets the file's contents
        // back.
        Assert.Equal("hello", await http.GetStringAsync(await s.FileGetLink(P("games", "b.txt"))));
        using var range = new StreamReader(await s.StreamRange(P("c.txt"), 1, 3));
        // StreamRange with 1 and 3 yields "ell", the bytes at offsets 1 to 3 of "hello".
        Assert.Equal("ell", await range.ReadToEndAsync());

        // A zero-byte object can be uploaded and moved like any other file.
        await s.Upload(new MemoryStream(), P("none.txt"));
        await s.FileMove(P("none.txt"), P("games", "none.txt"));
        await s.DirectoryCreate(P("games", "day 1"));
        // Moving the folder away and back keeps its empty subfolder "day 1".
        await s.DirectoryMove(P("games"), P("old"));
        await s.DirectoryMove(P("old"), P("games"));
        Assert.True(await s.DirectoryExists(P("games", "day 1")));
        await s.Upload(new MemoryStream("v"u8.ToArray()), P("v.mp4"));
        await s.SetMetadata(P("v.mp4"), new Dictionary<string, string> { ["game"] = "1" });
        // ContentType still reads video/mp4 after the custom metadata is set.
        Assert.Equal("video/mp4", (await s.GetMetadata(P("v.mp4")))["ContentType"]);
        await s.FileDelete(P("v.mp4"));

        await s.FileDelete(P("c.txt"));
        await s.DirectoryDelete(P("games"), recursive: true);
        await s.DirectoryCreate(P("empty", "sub"));
        // Deleting a folder that still holds a subfolder, without recursive, throws IOException.
        await Assert.ThrowsAsync<IOException>(() => s.DirectoryDelete(P("empty")));
        await s.DirectoryDelete(P("empty", "sub"));
        await s.DirectoryDelete(P("empty"));
        Assert.Empty(await s.DirectoryList(P()).ToListAsync());
    }
}

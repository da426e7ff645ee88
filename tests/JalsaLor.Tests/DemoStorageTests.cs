/*
 * Drives the demo storage, kept in a folder on disk, through seeding and every object operation.
 * The first test opens it through DemoStorageSessionProvider and checks the seeded content. It
 * then changes that content and reopens, showing that changes persist and a second start does not
 * reseed. The second test pages a listing by continuation tokens. ReadTextAsync turns an object or
 * a byte range into UTF-8 text for the assertions.
 */
using System.Text;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Storage;
using JalsaLor.Infrastructure.Demo;

namespace JalsaLor.Tests;

public sealed class DemoStorageTests
{
    [Fact]
    public async Task DemoSeedsOnceAndItsStorageDoesEveryFileOperation()
    {
        using var folder = new TestFolder();
        var connection = new StorageConnection { Id = Guid.NewGuid(), Name = "Демо" };
        var provider = new DemoStorageSessionProvider(new MemoryConnectionRepository(connection), folder.Path);

        await provider.InitializeAsync(connection.Id);
        var session = await provider.OpenAsync(connection.Id);
        await using var storage = session.Storage;
        var root = await storage.ListAsync(new ObjectListRequest("", DirectChildrenOnly: true));
        // The names are sorted ordinally before comparison, so the listing's own order is not
        // tested here.
        Assert.Equal(["Документы", "Начните здесь.txt", "Пустая папка", "Фото"], root.Entries.Select(e => e.Name).Order(StringComparer.Ordinal));
        Assert.True(root.Entries.Single(e => e.Name == "Пустая папка").IsFolder);
        // An empty folder exists as a key ending in a slash and has no children.
        Assert.True(await storage.ObjectExistsAsync("Пустая папка/"));
        Assert.Empty((await storage.ListAsync(new ObjectListRequest("Пустая папка/", DirectChildrenOnly: true))).Entries);
        Assert.StartsWith("Название;Количество", await ReadTextAsync(storage, "Документы/Пример.csv"));
        var bitmap = (await storage.ListAsync(new ObjectListRequest("Фото", DirectChildrenOnly: true))).Entries.Single();
        Assert.True(bitmap.IsImage);
        // Reads only the first two bytes, and a BMP file begins with "BM".
        Assert.Equal("BM", await ReadTextAsync(storage, bitmap.Key, 0, 2));

        // A second start keeps what the user changed.
        await storage.DeleteAsync("Начните здесь.txt");
        await provider.InitializeAsync(connection.Id);
        Assert.False(await storage.ObjectExistsAsync("Начните здесь.txt"));

        await storage.UploadAsync("Папка/Вложенная/a.txt", new MemoryStream("0123456789"u8.ToArray()));
        // A range at offset 3 of length 3 over "0123456789" gives "345".
        Assert.Equal("345", await ReadTextAsync(storage, "Папка/Вложенная/a.txt", 3, 3));
        Assert.Equal(["Вложенная"], (await storage.ListAsync(new ObjectListRequest("Папка", DirectChildrenOnly: true))).Entries.Select(e => e.Name));
        // The recursive listing under "Папка/" also returns the implied folder "Папка/Вложенная",
        // without a trailing slash, ahead of the file.
        Assert.Equal(["Папка/Вложенная", "Папка/Вложенная/a.txt"], (await storage.ListAsync(new ObjectListRequest("Папка/"))).Entries.Select(e => e.Key));

        await storage.CopyAsync("Папка/Вложенная/a.txt", "Копии/b.txt");
        await storage.MoveAsync("Копии/b.txt", "Копии/c.txt");
        Assert.False(await storage.ObjectExistsAsync("Копии/b.txt"));
        Assert.Equal(10, (await storage.GetMetadataAsync("Копии/c.txt"))!.Size);
        await storage.DeleteDirectoryAsync("Папка");
        Assert.False(await storage.ObjectExistsAsync("Папка/"));
        Assert.Null(await storage.GetMetadataAsync("Папка/Вложенная/a.txt"));
        // A key that climbs out of the root with ".." is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => storage.ObjectExistsAsync("../outside.txt"));

        // What was written is there for the next run of the demo.
        await using var again = (await provider.OpenAsync(connection.Id)).Storage;
        Assert.True(await again.ObjectExistsAsync("Копии/c.txt"));
    }

    [Fact]
    public async Task ListingPagesThroughContinuationTokens()
    {
        using var folder = new TestFolder();
        await using var storage = new DemoObjectStorage(folder.Path);
        foreach (var name in new[] { "a", "b", "c", "d", "e" })
            await storage.UploadAsync(name, new MemoryStream([1]));
        var keys = new List<string>();
        string? token = null;
        do
        {
            // The loop follows ContinuationToken while HasMore is set. All five keys must arrive
            // in order, none lost or repeated between pages.
            var page = await storage.ListAsync(new ObjectListRequest("", token, 2, true));
            keys.AddRange(page.Entries.Select(e => e.Key));
            token = page.HasMore ? page.ContinuationToken : null;
        } while (token is not null);
        Assert.Equal(["a", "b", "c", "d", "e"], keys);
    }

    internal static async Task<string> ReadTextAsync(IObjectStorage storage, string key, long offset = 0, int length = -1)
    {
        // A negative length reads the whole object. Otherwise only length bytes from offset are
        // read.
        await using var stream = length < 0
            ? await storage.OpenReadAsync(key)
            : await storage.OpenReadRangeAsync(key, offset, length);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }
}

/*
 * Checks FileAlbumRepository against a JSON file in a temporary folder. The tests cover saving,
 * listing, renaming and deleting albums. They also cover rewriting or dropping references when
 * objects or folders move or vanish, and dropping every reference to connections that no longer
 * exist. References come from Photo, and results are read back through ListAsync, once from a
 * second repository on the same file.
 */
using JalsaLor.Client.Core.Albums;

namespace JalsaLor.Tests;

public sealed class AlbumRepositoryTests
{
    /// <summary>
    /// Each call gets a fresh Id, so two calls for one key give two distinct references. The name
    /// is the last path segment: "Фото/Лето/b.jpg" gives "b.jpg".
    /// </summary>
    internal static MediaReference Photo(Guid connection, string key, long size = 10)
        => new(Guid.NewGuid(), connection, key, key.Split('/')[^1], size, DateTimeOffset.UnixEpoch, "\"etag\"");

    [Fact]
    public async Task AlbumsAreSavedListedRenamedAndDeleted()
    {
        using var folder = new TestFolder();
        using var repository = new FileAlbumRepository(folder["albums.json"]);
        var connection = Guid.NewGuid();
        var photo = Photo(connection, "Фото/a.jpg");
        // The same photo instance is passed twice and the name is padded. The assertions below
        // expect one stored item and the trimmed name "Отпуск".
        var album = new MediaAlbum(Guid.NewGuid(), "  Отпуск ", DateTimeOffset.UtcNow, [photo, photo]);

        await repository.SaveAsync(album);
        var saved = Assert.Single(await repository.ListAsync());
        Assert.Equal("Отпуск", saved.Name);
        Assert.Single(saved.Items);

        await repository.SaveAsync(saved with { Name = "Море" });
        // A second repository opened on the same file must see the rename, so SaveAsync has
        // written it to disk.
        Assert.Equal("Море", Assert.Single(await new FileAlbumRepository(folder["albums.json"]).ListAsync()).Name);

        await repository.DeleteAsync(album.Id);
        Assert.Empty(await repository.ListAsync());
        await Assert.ThrowsAsync<ArgumentException>(() => repository.SaveAsync(album with { Name = " " }));
    }

    [Fact]
    public async Task ReferencesFollowRenamesAndDeletesOfObjectsAndFolders()
    {
        using var folder = new TestFolder();
        using var repository = new FileAlbumRepository(folder["albums.json"]);
        IAlbumRepository albums = repository;
        var connection = Guid.NewGuid();
        var other = Guid.NewGuid();
        await repository.SaveAsync(new MediaAlbum(Guid.NewGuid(), "Все", DateTimeOffset.UtcNow,
            [Photo(connection, "Фото/a.jpg"), Photo(connection, "Фото/Лето/b.jpg"), Photo(connection, "Фотоархив/c.jpg"), Photo(other, "Фото/a.jpg")]));

        await albums.RelocateObjectReferencesAsync(connection, "Фото/a.jpg", "Фото/z.jpg", directory: false);
        // Only keys under "Фото/Лето/" move. "Фотоархив/c.jpg" shares the text "Фото" but not the
        // folder, so it stays. The other connection's "Фото/a.jpg" is untouched because relocation
        // applies to one connection.
        await albums.RelocateObjectReferencesAsync(connection, "Фото/Лето/", "Отпуск/", directory: true);
        var keys = (await repository.ListAsync())[0].Items.Select(item => (item.ConnectionId == other, item.Key, item.Name));
        Assert.Equal([(false, "Фото/z.jpg", "z.jpg"), (false, "Отпуск/b.jpg", "b.jpg"), (false, "Фотоархив/c.jpg", "c.jpg"), (true, "Фото/a.jpg", "a.jpg")], keys);

        // The folder is given without a trailing slash and still matches "Отпуск/b.jpg". Each call
        // returns how many references it removed.
        Assert.Equal(1, await albums.RemoveObjectReferencesAsync(connection, "Отпуск", directory: true));
        Assert.Equal(1, await albums.RemoveObjectReferencesAsync(connection, "Фото/z.jpg", directory: false));
        Assert.Equal(["Фотоархив/c.jpg", "Фото/a.jpg"], (await repository.ListAsync())[0].Items.Select(item => item.Key));
        // The removals leave a copy of the file under this backup name.
        Assert.True(File.Exists(folder["albums.json.before-cleanup.bak"]));
        await Assert.ThrowsAsync<ArgumentException>(() => albums.RemoveObjectReferencesAsync(connection, "/", directory: true));
    }

    [Fact]
    public async Task CleanupOfMissingConnectionsDropsTheirReferencesAndEmptyAlbumsAfterABackup()
    {
        using var folder = new TestFolder();
        using var repository = new FileAlbumRepository(folder["albums.json"]);
        var kept = Guid.NewGuid();
        var gone = Guid.NewGuid();
        await repository.SaveAsync(new MediaAlbum(Guid.NewGuid(), "Смешанный", DateTimeOffset.UtcNow, [Photo(kept, "a.jpg"), Photo(gone, "b.jpg")]));
        await repository.SaveAsync(new MediaAlbum(Guid.NewGuid(), "Пропавший", DateTimeOffset.UtcNow, [Photo(gone, "c.jpg")]));
        var before = await File.ReadAllTextAsync(folder["albums.json"]);

        // Only kept counts as existing, so every reference to gone is dropped. That is b.jpg from
        // the mixed album and c.jpg, which empties and removes the second album. The result is 2
        // references, 1 album and 2 affected albums.
        var plan = await repository.RemoveMissingConnectionsAsync(new HashSet<Guid> { kept });

        Assert.Equal((2, 1, 2), (plan.RemovedReferences, plan.RemovedAlbums, plan.AffectedAlbums));
        var album = Assert.Single(await repository.ListAsync());
        Assert.Equal(("Смешанный", "a.jpg"), (album.Name, Assert.Single(album.Items).Key));
        Assert.Equal(before, await File.ReadAllTextAsync(folder["albums.json.before-cleanup.bak"]));
    }
}

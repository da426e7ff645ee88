/*
 * Drives JalmeTorCloudStorage through the test server. It covers paged and recursive listing,
 * metadata, whole and ranged reads, copying, moving and deleting objects and folders, and silent
 * renewal of an expired access token with the new credentials written back to the secret store. It
 * also covers the versioned album API reached through ICloudAlbumStorage. Each test starts its own
 * server and connects a fresh device through OpenStorageAsync, so no state carries across tests.
 * Every upload uses the same ten bytes, which is why sizes are 10.
 */
using System.Text;
using JalsaLor.Domain.Cloud;
using JalsaLor.Domain.Storage;
using JalsaLor.Infrastructure.JalmeTor;

namespace JalsaLor.Tests;

public sealed class JalmeTorCloudStorageTests
{
    /// <summary>
    /// One byte per digit, so the expected text of a range read follows directly from its offset
    /// and length.
    /// </summary>
    private static readonly byte[] Content = Encoding.UTF8.GetBytes("0123456789");

    [Fact]
    public async Task Uploaded_objects_are_listed_by_page_and_tree_described_and_read_whole_or_by_range()
    {
        await using var server = await JalmeTorTestServer.StartAsync();
        await using var storage = await server.OpenStorageAsync(new InMemorySecretStore());
        await UploadAsync(storage, "readme.txt", "Фото/b.jpg", "Фото/2024/a.jpg");

        // A direct-children listing of the root with PageSize 1 returns the file "readme.txt"
        // first with HasMore set. The next page, reached through the continuation token, yields
        // the folder "Фото" and ends the listing.
        var first = await storage.ListAsync(new ObjectListRequest("", PageSize: 1, DirectChildrenOnly: true));
        var second = await storage.ListAsync(new ObjectListRequest("", first.ContinuationToken, 1, true));
        // Without DirectChildrenOnly the listing is recursive under the prefix. The expected order
        // puts both depth-one entries before the nested file, so entries come shallower first
        // rather than in plain key order.
        var tree = await storage.ListAsync(new ObjectListRequest("Фото"));
        var metadata = await storage.GetMetadataAsync("Фото/2024/a.jpg");
        await using var whole = await storage.OpenReadAsync("Фото/b.jpg");
        // Offset 3 and length 4 over "0123456789" select the characters 3 to 6, hence "3456"
        // below.
        await using var range = await storage.OpenReadRangeAsync("Фото/b.jpg", 3, 4);

        Assert.Equal(("readme.txt", true), (first.Entries.Single().Key, first.HasMore));
        Assert.Equal(("Фото", true, false), (second.Entries.Single().Key, second.Entries.Single().IsDirectory, second.HasMore));
        Assert.Equal(["Фото/2024", "Фото/b.jpg", "Фото/2024/a.jpg"], tree.Entries.Select(entry => entry.Key));
        Assert.Equal((10L, "image/jpeg"), (metadata!.Size, metadata.ContentType));
        // A missing key yields null metadata rather than an exception.
        Assert.Null(await storage.GetMetadataAsync("Фото/нет.jpg"));
        Assert.Equal("0123456789", await new StreamReader(whole).ReadToEndAsync());
        Assert.Equal("3456", await new StreamReader(range).ReadToEndAsync());
    }

    [Fact]
    public async Task Objects_are_copied_moved_deleted_and_folders_made_and_removed_with_their_tree()
    {
        await using var server = await JalmeTorTestServer.StartAsync();
        await using var storage = await server.OpenStorageAsync(new InMemorySecretStore());
        await UploadAsync(storage, "a.txt");

        await storage.CreateDirectoryAsync("Пустая папка");
        await storage.CopyAsync("a.txt", "Архив/a.txt");
        // The move targets a nested path, and the listing below shows the intermediate folder
        // "Архив/Вложенная" existing although it was never created explicitly.
        await storage.MoveAsync("a.txt", "Архив/Вложенная/b.txt");
        await storage.DeleteAsync("Архив/a.txt");
        var before = await storage.ListAsync(new ObjectListRequest(""));
        // The folder is removed with everything below it, leaving only the separately created
        // empty folder.
        await storage.DeleteDirectoryAsync("Архив");
        var after = await storage.ListAsync(new ObjectListRequest(""));

        Assert.Equal(["Архив", "Пустая папка", "Архив/Вложенная", "Архив/Вложенная/b.txt"], before.Entries.Select(entry => entry.Key));
        Assert.Equal(["Пустая папка"], after.Entries.Select(entry => entry.Key));
        // An explicitly created empty folder answers as its key with a trailing slash.
        Assert.True(await storage.ObjectExistsAsync("Пустая папка/"));
        // "a.txt" was moved away above, so copying it must fail.
        await Assert.ThrowsAsync<InvalidOperationException>(() => storage.CopyAsync("a.txt", "b.txt"));
    }

    [Fact]
    public async Task Expired_access_token_is_refreshed_once_and_the_new_tokens_are_saved()
    {
        // A three-second access lifetime combined with the 3.5-second delay below ensures the
        // token issued at connect has expired before the next call.
        await using var server = await JalmeTorTestServer.StartAsync(accessTokenLifetime: TimeSpan.FromSeconds(3));
        var secrets = new InMemorySecretStore();
        await using var storage = await server.OpenStorageAsync(secrets);
        var issued = (await secrets.GetAsync(JalmeTorTestServer.CredentialId))!;
        await Task.Delay(TimeSpan.FromSeconds(3.5));

        // This call meets the expired access token, so it has to renew it and retry; the renewed
        // credentials end up in secrets.
        await storage.CreateDirectoryAsync("После обновления");
        var saved = await secrets.GetAsync(JalmeTorTestServer.CredentialId);
        // A second storage opened with the originally issued, now stale credentials still works.
        // The store afterwards holds exactly what the first renewal saved, so this storage wrote
        // no further renewal.
        await using var opened = new JalmeTorCloudStorage(server.BaseUri, JalmeTorTestServer.CredentialId, secrets, issued);

        Assert.True(await opened.ObjectExistsAsync("После обновления/"));
        Assert.Equal(saved, await secrets.GetAsync(JalmeTorTestServer.CredentialId));
        // The helper stores the access token as AccessKey, the refresh token as SecretKey and the
        // device id as SessionToken. Renewal replaces both tokens and keeps the device id.
        Assert.NotEqual((issued.AccessKey, issued.SecretKey), (saved!.AccessKey, saved.SecretKey));
        Assert.Equal(issued.SessionToken, saved.SessionToken);
    }

    [Fact]
    public async Task Cloud_album_is_created_changed_and_read_through_the_catalog()
    {
        await using var server = await JalmeTorTestServer.StartAsync();
        await using var storage = await server.OpenStorageAsync(new InMemorySecretStore());
        await UploadAsync(storage, "Фото/a.jpg", "Фото/b.jpg");
        ICloudAlbumStorage albums = storage;
        var id = Guid.NewGuid();

        var empty = await albums.GetAlbumCatalogAsync(default);
        var missing = await albums.GetAlbumAsync(id, default);
        // Version 0 creates the album, and the created snapshot lists its items in the order the
        // keys were added.
        var created = await albums.ChangeAlbumAsync(id, Change(empty.AccountId, 0, "Отпуск", add: ["Фото/a.jpg", "Фото/b.jpg"]), default);
        // The change at version 1 renames the album and removes its first item by item id, leaving
        // version 2 with only "Фото/b.jpg".
        await albums.ChangeAlbumAsync(id, Change(empty.AccountId, 1, "Море", remove: [created!.Items[0].Id]), default);
        var read = await albums.GetAlbumAsync(id, default);
        var catalog = await albums.GetAlbumCatalogAsync(default);

        Assert.Equal((0, (CloudAlbumSnapshot?)null), (empty.Items.Count, missing));
        Assert.Equal(["Фото/a.jpg", "Фото/b.jpg"], created.Items.Select(item => item.Key));
        Assert.Equal((2L, "Море", "Фото/b.jpg", 10L), (read!.Version, read.Name, read.Items.Single().Key, read.Items.Single().Size));
        Assert.Equal(empty.AccountId, catalog.AccountId);
        // The catalog carries each album only as its id and current version.
        Assert.Equal([new CloudAlbumHeader(id, 2)], catalog.Items);
    }

    [Fact]
    public async Task Cloud_album_change_at_a_stale_version_is_rejected_and_delete_applies_at_the_current_one()
    {
        await using var server = await JalmeTorTestServer.StartAsync();
        await using var storage = await server.OpenStorageAsync(new InMemorySecretStore());
        ICloudAlbumStorage albums = storage;
        var account = (await albums.GetAlbumCatalogAsync(default)).AccountId;
        var id = Guid.NewGuid();
        await albums.ChangeAlbumAsync(id, Change(account, 0, "Отпуск"), default);
        await albums.ChangeAlbumAsync(id, Change(account, 1, "Море"), default);

        // Two changes have taken the album to version 2, so a change at version 1 is stale, and
        // the rejection message reports the server's version.
        var stale = await Assert.ThrowsAsync<CloudAlbumChangeRejectedException>(() =>
            albums.ChangeAlbumAsync(id, Change(account, 1, "Горы"), default));
        // Deletion at the current version returns null instead of a snapshot and also drops the
        // album from the catalog.
        var deleted = await albums.ChangeAlbumAsync(id, Change(account, 2, "Море", delete: true), default);

        Assert.Contains("версия на сервере 2", stale.Message);
        Assert.Null(deleted);
        Assert.Null(await albums.GetAlbumAsync(id, default));
        Assert.Empty((await albums.GetAlbumCatalogAsync(default)).Items);
    }

    private static async Task UploadAsync(JalmeTorCloudStorage storage, params string[] keys)
    {
        // Only ".jpg" keys get an explicit content type; the rest pass null.
        foreach (var key in keys)
            await storage.UploadAsync(key, new MemoryStream(Content), new ObjectUploadOptions(key.EndsWith(".jpg") ? "image/jpeg" : null));
    }

    /// <summary>
    /// Fills the fourth argument with null and defaults the added keys and removed item ids to
    /// empty arrays.
    /// </summary>
    private static CloudAlbumChange Change(Guid account, long version, string name,
        string[]? add = null, Guid[]? remove = null, bool delete = false) =>
        new(account, version, name, null, add ?? [], remove ?? [], delete);
}

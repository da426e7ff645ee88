/*
 * Runs the two-device album sync through a JalmeTor test server instead of a folder. Each device
 * gets its own secret store, StorageConnection, LocalS3SessionProvider and FileAlbumRepository. It
 * syncs only through a CloudAlbumSyncSource given in the fifth constructor argument, with no
 * bucket sources. The test checks that an album created on A arrives at B pointing to B's
 * connection, that concurrent edits from both sides merge, and that a deletion reaches the other
 * device.
 */
using JalsaLor.Client.Core.Albums;
using JalsaLor.Client.Core.Albums.Sync;
using JalsaLor.Domain.Connections;
using JalsaLor.Infrastructure.Sessions;
using JalsaLor.Storage.S3;

namespace JalsaLor.Tests;

public sealed class SyncedCloudAlbumTests
{
    [Fact]
    public async Task CloudAlbumsOfTwoDevicesStayInStepThroughTheJalmeTorCatalogue()
    {
        using var folder = new TestFolder();
        await using var server = await JalmeTorTestServer.StartAsync();
        var devices = new List<(SyncedAlbumRepository Albums, Guid Connection)>();
        foreach (var name in new[] { "A", "B" })
        {
            var secrets = new InMemorySecretStore();
            await using (var storage = await server.OpenStorageAsync(secrets))
            {
                // Uploads each three-byte photo only when the key is not already present.
                foreach (var key in new[] { "P/1.jpg", "P/2.jpg", "P/3.jpg" })
                    if (!await storage.ObjectExistsAsync(key)) await storage.UploadAsync(key, new MemoryStream([1, 2, 3]));
            }
            var connection = new StorageConnection
            {
                Id = Guid.NewGuid(), Kind = StorageConnectionKind.JalmeTorCloud, Name = "JalmeTor " + name,
                Endpoint = server.BaseUri.ToString(), CredentialId = JalmeTorTestServer.CredentialId
            };
            var sessions = new LocalS3SessionProvider(new MemoryConnectionRepository(connection), secrets, new S3ObjectStorageFactory());
            var local = new FileAlbumRepository(folder[name + "/albums.json"]);
            devices.Add((new SyncedAlbumRepository(local, folder[name], () => [], sessions.OpenAsync,
                () => [new CloudAlbumSyncSource(connection.Id, connection.Endpoint, connection.Name)]), connection.Id));
        }
        var ((a, connectionA), (b, connectionB)) = (devices[0], devices[1]);
        // key[2..] drops the "P/" prefix for the name, and size 3 matches the uploaded bytes.
        MediaReference Photo(Guid connection, string key) => new(Guid.NewGuid(), connection, key, key[2..], 3, null, null);
        var album = new MediaAlbum(Guid.NewGuid(), "Отпуск", DateTimeOffset.UtcNow, [Photo(connectionA, "P/1.jpg"), Photo(connectionA, "P/2.jpg")])
            { LocalConnectionId = connectionA };

        await a.SaveAsync(album);
        Assert.Empty((await a.SynchronizeAsync(CancellationToken.None)).Failures);
        Assert.True((await b.SynchronizeAsync(CancellationToken.None)).Changed);
        var atB = Assert.Single(await b.ListAsync());
        // B keeps the album Id, but LocalConnectionId becomes B's own connection.
        Assert.Equal((album.Id, connectionB), (atB.Id, atB.LocalConnectionId));

        // B renames the album and drops P/1.jpg while A, not yet synced, adds P/3.jpg.
        await b.SaveAsync(atB with { Name = "Море", Items = [.. atB.Items.Where(item => item.Key != "P/1.jpg")] });
        var atA = Assert.Single(await a.ListAsync());
        await a.SaveAsync(atA with { Items = [.. atA.Items, Photo(connectionA, "P/3.jpg")] });
        // Syncing B, A, then B lets each device see the other's edit.
        await b.SynchronizeAsync(CancellationToken.None);
        await a.SynchronizeAsync(CancellationToken.None);
        await b.SynchronizeAsync(CancellationToken.None);
        foreach (var device in new[] { a, b })
        {
            var seen = Assert.Single(await device.ListAsync());
            Assert.Equal("Море", seen.Name);
            // Keys are sorted before comparing, so the order after merging is not part of the
            // check.
            Assert.Equal(["P/2.jpg", "P/3.jpg"], seen.Items.Select(item => item.Key).Order());
        }

        await a.DeleteAsync(album.Id);
        // Deletion empties A's list at once, before any sync.
        Assert.Empty(await a.ListAsync());
        await a.SynchronizeAsync(CancellationToken.None);
        await b.SynchronizeAsync(CancellationToken.None);
        Assert.Empty(await b.ListAsync());
        // The sync repositories are not in using statements, so they are disposed here before the
        // folder is removed.
        foreach (var device in devices) device.Albums.Dispose();
    }
}

/*
 * Exercises album sync from single events up to carrying them between devices. AlbumSyncCodec
 * turns an envelope into a stored key plus bytes and back. AlbumSyncMerge projects events into
 * albums, heads and problems. AlbumSyncTransport moves events between local stores and a demo
 * bucket. AlbumSyncPlanner decides whether a change may go ahead over the current projection.
 * Event links each event to its parents by key, so histories are written as graphs of devices and
 * per-device sequence numbers.
 */
using JalsaLor.Client.Core.Albums;
using JalsaLor.Client.Core.Albums.Sync;
using JalsaLor.Domain.Connections;
using JalsaLor.Infrastructure.Demo;

namespace JalsaLor.Tests;

public sealed class AlbumSyncTests
{
    /// <summary>
    /// One 64-character scope shared by the album, the bucket pushes and both stores.
    /// </summary>
    private static readonly string Scope = new('a', 64);

    private static AlbumSyncItem Item(string key, long size = 5) => new(key, key.Split('/')[^1], size, DateTimeOffset.UnixEpoch, "e-" + key);

    private static AlbumSyncOperation Create(string name) => new(AlbumSyncOperationKind.Create, name, DateTimeOffset.UnixEpoch);

    /// <summary>
    /// Every call makes a new event Id. Two events with the same device and sequence but different
    /// operations are therefore distinct.
    /// </summary>
    private static StoredAlbumSyncEvent Event(Guid device, long sequence, Guid album, IEnumerable<StoredAlbumSyncEvent> parents, params AlbumSyncOperation[] operations)
        => AlbumSyncCodec.Encode(new AlbumSyncEnvelope(1, Guid.NewGuid(), device, sequence, album, DateTimeOffset.UtcNow,
            [.. parents.Select(parent => parent.Key)], operations)).Event;

    [Fact]
    public void EncodedEventsDecodeFromKeyAndBytesAndRefuseTampering()
    {
        var album = Guid.NewGuid();
        var (stored, bytes) = AlbumSyncCodec.Encode(new AlbumSyncEnvelope(1, Guid.NewGuid(), Guid.NewGuid(), 1, album, DateTimeOffset.UtcNow, [],
            [Create("Отпуск"), new(AlbumSyncOperationKind.Upsert, Items: [Item("Фото/a.jpg")])]));

        var decoded = AlbumSyncCodec.Decode(stored.Key, bytes);
        Assert.StartsWith(AlbumSyncCodec.Root, stored.Key);
        Assert.Equal((album, "Отпуск", "Фото/a.jpg"), (decoded.Envelope.AlbumId, decoded.Envelope.Operations[0].Name, decoded.Envelope.Operations[1].Items![0].Key));

        var changed = bytes.ToArray();
        // Flipping one bit near the end of the bytes must make Decode refuse them.
        changed[^2] ^= 1;
        Assert.Throws<InvalidDataException>(() => AlbumSyncCodec.Decode(stored.Key, changed));
        // Puts a different 32-digit Guid after the root while keeping the key's last 70
        // characters, so the bytes no longer match their key.
        var foreign = AlbumSyncCodec.Root + Guid.NewGuid().ToString("N") + stored.Key[^70..];
        Assert.Throws<InvalidDataException>(() => AlbumSyncCodec.Decode(foreign, bytes));
        // Encode itself must refuse an upsert of this .txt key, while the .jpg keys above pass.
        Assert.Throws<InvalidDataException>(() => AlbumSyncCodec.Encode(new AlbumSyncEnvelope(1, Guid.NewGuid(), Guid.NewGuid(), 1, album,
            DateTimeOffset.UtcNow, [], [new(AlbumSyncOperationKind.Upsert, Items: [Item("Документы/a.txt")])])));
    }

    [Fact]
    public void MergeProjectsTwoDevicesAndReportsConcurrentNamesAndForks()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), album = Guid.NewGuid();
        var created = Event(a, 1, album, [], Create("Отпуск"), new(AlbumSyncOperationKind.Upsert, Items: [Item("a.jpg"), Item("b.jpg")]));
        // Device b removes a.jpg after seeing created, and device a renames after seeing that
        // removal. The three events form one chain, and they are passed out of order below.
        var removed = Event(b, 1, album, [created], new AlbumSyncOperation(AlbumSyncOperationKind.Remove, Keys: ["a.jpg"]));
        var renamedByA = Event(a, 2, album, [removed], new AlbumSyncOperation(AlbumSyncOperationKind.Rename, "Море"));

        var projection = Assert.Single(AlbumSyncMerge.Project([renamedByA, created, removed]).Albums);
        Assert.Equal("Море", projection.Name);
        Assert.Equal(["b.jpg"], projection.Items.Select(item => item.Key));
        Assert.Empty(projection.ConflictingNames);

        // This rename by b has the same parent as renamedByA, so the two are concurrent. Both
        // become heads and both names are reported, Горы before Море.
        var renamedByB = Event(b, 2, album, [removed], new AlbumSyncOperation(AlbumSyncOperationKind.Rename, "Горы"));
        var merged = AlbumSyncMerge.Project([created, removed, renamedByA, renamedByB]);
        Assert.Equal(["Горы", "Море"], merged.Albums[0].ConflictingNames);
        Assert.Equal(2, merged.Heads.Count);

        // A second sequence 2 from device a with other content is a fork. Both events of that
        // sequence are reported, and neither rename applies, so the name stays Отпуск.
        var fork = Event(a, 2, album, [removed], new AlbumSyncOperation(AlbumSyncOperationKind.Rename, "Другое"));
        var forked = AlbumSyncMerge.Project([created, removed, renamedByA, fork]);
        Assert.Equal(2, forked.Problems.Count(problem => problem.Code == "device_sequence_fork"));
        Assert.Equal("Отпуск", forked.Albums[0].Name);
    }

    [Fact]
    public async Task TransportCarriesOneDevicesTransactionToAnotherDevicesCache()
    {
        using var folder = new TestFolder();
        await using var storage = new DemoObjectStorage(folder["bucket"]);
        var first = new AlbumSyncLocalStore(folder["first"]);
        var second = new AlbumSyncLocalStore(folder["second"]);
        var album = new MediaAlbum(Guid.NewGuid(), "Отпуск", DateTimeOffset.UnixEpoch, []) { StorageScopeId = Scope };
        var created = AlbumSyncCodec.Encode(new AlbumSyncEnvelope(1, Guid.NewGuid(), Guid.NewGuid(), 1, album.Id, DateTimeOffset.UtcNow, [], [Create(album.Name)]));
        var transaction = new AlbumSyncTransaction(Guid.NewGuid(), 1, Scope, album.Id, album, [new(created.Event.Key, created.Bytes)]);

        // The transaction is prepared but not yet recovered, so the first push sends nothing and
        // returns 0.
        await first.PrepareAsync(transaction);
        Assert.Equal(0, await AlbumSyncTransport.PushAsync(storage, first, Scope));
        using var local = new FileAlbumRepository(folder["first/albums.json"]);
        // Recovery writes the album into the local albums.json and marks the transaction applied.
        // Only then does a push send its one event, and a repeated push sends none.
        await first.RecoverAsync(local);
        Assert.Equal("Отпуск", Assert.Single(await local.ListAsync()).Name);
        Assert.True(first.IsApplied(transaction.Id));

        Assert.Equal(1, await AlbumSyncTransport.PushAsync(storage, first, Scope));
        Assert.Equal(0, await AlbumSyncTransport.PushAsync(storage, first, Scope));
        // The second store pulls the single event once, and the projection of its cached events
        // then holds the album.
        Assert.Equal(1, await AlbumSyncTransport.PullAsync(storage, second, Scope));
        Assert.Equal(0, await AlbumSyncTransport.PullAsync(storage, second, Scope));
        Assert.Equal("Отпуск", Assert.Single(AlbumSyncMerge.Project(await second.ReadEventsAsync(Scope)).Albums).Name);
    }

    [Fact]
    public void StorageScopeJoinsYandexHostsAndRefusesPlainHttp()
    {
        var connection = new StorageConnection { Endpoint = "https://storage.yandexcloud.net", Bucket = "photos", Prefix = "family" };
        // The scope must match for storage. and s3.yandexcloud.net, ignoring spaces and a trailing
        // slash on endpoint or prefix. A different bucket gives another scope. Plain http and
        // JalmeTorCloud connections are refused.
        var scope = AlbumStorageScope.Identify(connection);
        Assert.Equal(scope, AlbumStorageScope.Identify(connection with { Endpoint = " https://s3.yandexcloud.net/ ", Prefix = "family/" }));
        Assert.NotEqual(scope, AlbumStorageScope.Identify(connection with { Bucket = "other" }));
        Assert.Throws<ArgumentException>(() => AlbumStorageScope.Identify(connection with { Endpoint = "http://storage.yandexcloud.net" }));
        Assert.Throws<ArgumentException>(() => AlbumStorageScope.Identify(connection with { Kind = StorageConnectionKind.JalmeTorCloud }));
    }

    [Fact]
    public void PlannerAcceptsTheCurrentVersionAndReconcilesOwnChangesOverAStaleOne()
    {
        Guid device = Guid.NewGuid(), other = Guid.NewGuid(), album = Guid.NewGuid();
        var created = Event(other, 1, album, [], Create("Отпуск"), new(AlbumSyncOperationKind.Upsert, Items: [Item("a.jpg"), Item("b.jpg")]));
        var projection = AlbumSyncMerge.Project([created]).Albums[0];
        var media = new[] { Item("a.jpg"), Item("b.jpg") };
        // The base version the planner checks is the one FromMedia reports for this projection and
        // its items.
        var baseVersion = AlbumSyncPlan.FromMedia(projection, projection.Items).ProjectionVersion;

        var clean = AlbumSyncPlanner.Plan(new AlbumSyncPlanningSnapshot(album, [projection], [], [created], media), device, baseVersion);
        Assert.Null(clean.Conflict);
        Assert.Equal(["a.jpg", "b.jpg"], clean.Plan!.Media.Select(item => item.Key));

        // Any other base version yields a conflict that records the version it was given.
        var stale = AlbumSyncPlanner.Plan(new AlbumSyncPlanningSnapshot(album, [projection], [], [created], media), device, "old");
        Assert.Equal("old", stale.Conflict!.ExpectedBaseVersion);

        // A pending own event the catalogue does not hold yet: removing b.jpg and adding c.jpg. One the merge rejected is left out.
        var own = Event(device, 1, album, [created], new(AlbumSyncOperationKind.Remove, Keys: ["b.jpg"]), new(AlbumSyncOperationKind.Upsert, Items: [Item("c.jpg")]));
        // With a null base version and the own event listed among the merge problems, no conflict
        // is raised.
        Assert.Null(AlbumSyncPlanner.Plan(new AlbumSyncPlanningSnapshot(album, [projection], [new AlbumSyncProblem(own.Key, "rejected")], [created, own], media), device, null).Conflict);
        // Without that problem, the own event's Remove and Upsert come back as conflict
        // operations. The prepared media applies them, turning a and b into a and c.
        var conflict = AlbumSyncPlanner.Plan(new AlbumSyncPlanningSnapshot(album, [projection], [], [created, own], media), device, null).Conflict!;
        Assert.Equal([(AlbumSyncOperationKind.Remove, "b.jpg"), (AlbumSyncOperationKind.Upsert, "c.jpg")], conflict.Operations.Select(op => (op.Kind, op.Key!)));
        Assert.Equal(["a.jpg", "c.jpg"], conflict.Prepared!.Media.Select(item => item.Key));

        var connection = Guid.NewGuid();
        MediaReference Reference(string key, long size) => new(Guid.NewGuid(), connection, key, key, size, DateTimeOffset.UnixEpoch, "e-" + key);
        // The result takes sizes from the first list, so a.jpg comes out at 9 bytes. The display
        // name comes from the projection.
        var prepared = AlbumSyncPlanner.Prepare(conflict, [Reference("a.jpg", 9), Reference("c.jpg", 5)], [Reference("a.jpg", 5), Reference("c.jpg", 5)]);
        Assert.Equal([("a.jpg", 9L), ("c.jpg", 5L)], prepared.Media.Select(item => (item.Key, item.Size)));
        Assert.Equal("Отпуск", prepared.DisplayName);
        // With c.jpg missing from the first list and the second list empty, Prepare must throw
        // PREPARED_SOURCE_STALE.
        var error = Assert.Throws<InvalidOperationException>(() => AlbumSyncPlanner.Prepare(conflict, [Reference("a.jpg", 5)], []));
        Assert.Equal("PREPARED_SOURCE_STALE", error.Message);
    }
}

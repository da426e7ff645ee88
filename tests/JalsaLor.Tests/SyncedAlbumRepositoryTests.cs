/*
 * Runs SyncedAlbumRepository as two simulated devices. Each device has its own FileAlbumRepository
 * and working folder, and both share one DemoStorageSessionProvider backed by a folder, so albums
 * one device pushes in SynchronizeAsync are pulled by the other. The tests follow additions,
 * renames, item removals and deletions between devices. They also check that concurrent renames
 * are kept as ConflictingNames until a user save, and that a source whose connection cannot be
 * opened is reported while the remaining sources still sync.
 */
using JalsaLor.Client.Core.Albums;
using JalsaLor.Client.Core.Albums.Sync;
using JalsaLor.Domain.Connections;
using JalsaLor.Infrastructure.Demo;

namespace JalsaLor.Tests;

public sealed class SyncedAlbumRepositoryTests : IDisposable
{
    private readonly TestFolder _folder = new();
    /// <summary>
    /// This is the only connection the memory repository knows, so a source with any other
    /// connection id has nothing to open.
    /// </summary>
    private readonly StorageConnection _bucket = new()
    {
        Id = Guid.NewGuid(), Name = "Семейный bucket", Endpoint = "https://s3.example.com", Bucket = "family"
    };
    private readonly List<IDisposable> _disposables = [];
    private readonly DemoStorageSessionProvider _sessions;
    private readonly AlbumSyncSource _source;

    public SyncedAlbumRepositoryTests()
    {
        _sessions = new DemoStorageSessionProvider(new MemoryConnectionRepository(_bucket), _folder["storage"]);
        // Albums built by Album carry this same ScopeId.
        _source = new AlbumSyncSource(_bucket.Id, AlbumStorageScope.Identify(_bucket), _bucket.Name);
    }

    public void Dispose()
    {
        // Devices and their local repositories are disposed before the folder holding their files
        // is deleted.
        _disposables.ForEach(disposable => disposable.Dispose());
        _folder.Dispose();
    }

    [Fact]
    public async Task AlbumsOfTwoDevicesStayInStepThroughTheBucket()
    {
        var a = Device("A", _source);
        var b = Device("B", _source);
        var localChanges = 0;
        a.LocalChanged += () => localChanges++;
        var sea = Album("Море", "Photos/sea-1.jpg", "Photos/sea-2.jpg");
        await a.SaveAsync(sea);
        await a.SaveAsync(Album("Горы", "Photos/peak.mp4"));
        // LocalChanged fired once for each of the two local saves.
        Assert.Equal(2, localChanges);
        Assert.Empty((await a.SynchronizeAsync(CancellationToken.None)).Failures);

        // Changed is true because B pulled both of A's albums.
        Assert.True((await b.SynchronizeAsync(CancellationToken.None)).Changed);
        var atB = await FindAsync(b, sea.Id);
        Assert.Equal(["Photos/sea-1.jpg", "Photos/sea-2.jpg"], atB.Items.Select(item => item.Key));
        Assert.Equal(2, (await b.ListAsync()).Count);

        // B renames the album and drops its first item, then pushes, so A's next sync reports a
        // change.
        await b.SaveAsync(atB with { Name = "Море 2024", Items = atB.Items.Skip(1).ToArray() });
        await b.SynchronizeAsync(CancellationToken.None);
        Assert.True((await a.SynchronizeAsync(CancellationToken.None)).Changed);
        var atA = await FindAsync(a, sea.Id);
        Assert.Equal("Море 2024", atA.Name);
        Assert.Equal(["Photos/sea-2.jpg"], atA.Items.Select(item => item.Key));

        // A's deletion travels through the shared storage, leaving B with only the other album.
        await a.DeleteAsync(sea.Id);
        await a.SynchronizeAsync(CancellationToken.None);
        await b.SynchronizeAsync(CancellationToken.None);
        Assert.Equal(["Горы"], (await b.ListAsync()).Select(album => album.Name));
    }

    [Fact]
    public async Task ConcurrentNamesAreOfferedUntilOneIsChosen()
    {
        var a = Device("A", _source);
        var b = Device("B", _source);
        var album = Album("Отпуск", "Photos/sea-1.jpg");
        await a.SaveAsync(album);
        await a.SynchronizeAsync(CancellationToken.None);
        await b.SynchronizeAsync(CancellationToken.None);

        // Both devices rename the same synced album before either sees the other's change.
        await a.SaveAsync(await FindAsync(a, album.Id) with { Name = "Отпуск в Крыму" });
        await b.SaveAsync(await FindAsync(b, album.Id) with { Name = "Крым" });
        await a.SynchronizeAsync(CancellationToken.None);
        await b.SynchronizeAsync(CancellationToken.None);
        // After A, B, A sync in turn, A holds both names sorted in ConflictingNames, and both
        // devices show the same Name.
        await a.SynchronizeAsync(CancellationToken.None);
        var conflicted = await FindAsync(a, album.Id);
        Assert.Equal(["Крым", "Отпуск в Крыму"], conflicted.ConflictingNames);
        Assert.Equal(conflicted.Name, (await FindAsync(b, album.Id)).Name);

        // The user keeps the name shown: that is still a rename, after both of the concurrent ones.
        await a.SaveAsync(conflicted with { ConflictingNames = [] });
        // After the save that clears ConflictingNames on A is pushed, B has the same name and no
        // conflict left.
        await a.SynchronizeAsync(CancellationToken.None);
        await b.SynchronizeAsync(CancellationToken.None);
        var resolved = await FindAsync(b, album.Id);
        Assert.Equal(conflicted.Name, resolved.Name);
        Assert.Empty(resolved.ConflictingNames);
    }

    [Fact]
    public async Task SourceThatCannotBeOpenedIsReportedAndTheOthersGoOn()
    {
        // The source has an unknown connection id but the same ScopeId as _source, so the album
        // can still travel through _source while this one fails.
        var removed = new AlbumSyncSource(Guid.NewGuid(), _source.ScopeId, "Удалённое подключение");
        var a = Device("A", removed, _source);
        await a.SaveAsync(Album("Море", "Photos/sea-1.jpg"));

        var result = await a.SynchronizeAsync(CancellationToken.None);

        // The failure entry carries the source's connection id, its display name and the
        // Unavailable kind.
        Assert.Equal([new AlbumSyncFailure(removed.ConnectionId, "Удалённое подключение", AlbumSyncFailureKind.Unavailable)], result.Failures);
        var b = Device("B", _source);
        await b.SynchronizeAsync(CancellationToken.None);
        Assert.Equal(["Море"], (await b.ListAsync()).Select(album => album.Name));
    }

    private SyncedAlbumRepository Device(string name, params AlbumSyncSource[] sources)
    {
        var local = new FileAlbumRepository(Path.Combine(_folder.Path, name, "albums.json"));
        // The third argument supplies bucket sources and the fifth cloud sources, left empty here.
        var device = new SyncedAlbumRepository(local, _folder[name], () => sources, _sessions.OpenAsync, () => []);
        _disposables.AddRange([device, local]);
        return device;
    }

    /// <summary>
    /// Each key becomes a MediaReference named after the text past the last slash, sized 2048,
    /// ending with the key length in quotes; for "Photos/sea-1.jpg" that is "sea-1.jpg" and
    /// "\"16\"".
    /// </summary>
    private MediaAlbum Album(string name, params string[] keys) => new(Guid.NewGuid(), name, DateTimeOffset.UtcNow,
        keys.Select(key => new MediaReference(Guid.NewGuid(), _bucket.Id, key, key[(key.LastIndexOf('/') + 1)..], 2048,
            DateTimeOffset.UtcNow, "\"" + key.Length + "\"")).ToArray())
    {
        StorageScopeId = _source.ScopeId
    };

    /// <summary>
    /// Single fails the test if the album is missing or appears twice.
    /// </summary>
    private static async Task<MediaAlbum> FindAsync(SyncedAlbumRepository device, Guid id)
        => (await device.ListAsync()).Single(album => album.Id == id);
}

/*
 * Keeps albums in a local repository and shares their changes through two routes: albums with a
 * storage scope are changed by writing journal events, and albums bound to a cloud connection are
 * reconciled against the cloud's album catalog during synchronization. Each change and each
 * synchronization runs under one semaphore and first runs a one-time recovery of the local
 * journal. Save and delete turn the difference from the stored album into operations, encode them
 * as a chain of device events, prepare a transaction, apply it locally and then mark it applied.
 * Synchronization pushes, pulls and merges each scope's journal and applies the projections, then
 * reconciles each cloud source. A failing source is recorded and the others continue.
 */
using JalsaLor.Domain.Cloud;
using JalsaLor.Domain.Sessions;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Client.Core.Albums.Sync;

/// <summary>
/// Альбомы этого устройства, согласуемые с другими устройствами: изменения альбомов S3-хранилища становятся
/// событиями журнала в bucket, альбомы JalmeTor Cloud сверяются с общим каталогом облака.
/// </summary>
public sealed class SyncedAlbumRepository(
    IAlbumRepository local,
    string dataDirectory,
    Func<IReadOnlyList<AlbumSyncSource>> sources,
    Func<Guid, CancellationToken, Task<StorageSession>> openSession,
    Func<IReadOnlyList<CloudAlbumSyncSource>> cloudSources) : IAlbumRepository, IDisposable
{
    /// <summary>
    /// Per-scope event and transaction store under the data directory, shared by the change path
    /// and the synchronization path.
    /// </summary>
    private readonly AlbumSyncLocalStore _journal = new(dataDirectory);
    /// <summary>
    /// Holds this device's id as 32 hex digits (Guid "N" format).
    /// </summary>
    private readonly string _deviceFile = Path.Combine(Path.GetFullPath(dataDirectory), "AlbumSync", "v1", "device-id");
    /// <summary>
    /// Admits one holder at a time and serializes ChangeAsync and SynchronizeAsync. SemaphoreSlim
    /// is not reentrant, and nothing called while it is held waits on it again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guid.Empty means the id has not been read or created yet.
    /// </summary>
    private Guid _deviceId;
    /// <summary>
    /// Becomes true only after RecoverAsync returns, so if recovery throws, the next change or
    /// synchronization tries it again.
    /// </summary>
    private bool _recovered;
    /// <summary>
    /// Reset at the start of each synchronization, set by ApplyAsync whenever it saves or deletes,
    /// and returned as the run's change flag.
    /// </summary>
    private bool _changed;

    /// <summary>Альбомы изменены на этом устройстве; пора синхронизировать.</summary>
    public event Action? LocalChanged;

    /// <summary>Есть хранилища, с которыми согласуются альбомы.</summary>
    public bool HasSources => sources().Count > 0 || cloudSources().Count > 0;

    /// <inheritdoc/>
    public async Task<IReadOnlyList<MediaAlbum>> ListAsync(CancellationToken cancellationToken = default)
        => (await local.ListAsync(cancellationToken).ConfigureAwait(false)).Where(album => !album.PendingCloudDeletion).ToArray();

    /// <inheritdoc/>
    public Task SaveAsync(MediaAlbum album, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(album);
        // The lambda receives the album as currently stored, or null for a new one.
        return ChangeAsync(album.Id, async previous =>
        {
            // Albums without a storage scope skip the journal and are saved as they are.
            if (string.IsNullOrEmpty(album.StorageScopeId))
            {
                await local.SaveAsync(album, cancellationToken).ConfigureAwait(false);
                return;
            }
            var name = album.Name.Trim();
            // Indexes the earlier items by key. DistinctBy keeps the first item of a duplicated
            // key, so ToDictionary cannot throw. The values are AlbumSyncItem records, compared by
            // key, name, size, modification time and ETag.
            var before = (previous?.Items ?? []).DistinctBy(item => item.Key).ToDictionary(item => item.Key, Item, StringComparer.Ordinal);
            var after = album.Items.DistinctBy(item => item.Key).Select(Item).ToArray();
            List<AlbumSyncOperation> operations = [];
            // The first save of a scoped album records Create with the trimmed name and creation
            // time. Rename is considered only for an album that already exists.
            if (previous is null) operations.Add(new(AlbumSyncOperationKind.Create, name, album.CreatedAt));
            // Переименование в прежнее имя тоже событие: так выбирается общее имя из конфликтующих.
            else if (previous.Name != name || previous.ConflictingNames.Count > 0 && album.ConflictingNames.Count == 0)
                operations.Add(new(AlbumSyncOperationKind.Rename, name));
            // New items and items whose fields changed become Upsert operations of at most
            // MaximumReferences items each. For example, with a limit of 2 and five changed items,
            // three operations hold 2, 2 and 1 items.
            operations.AddRange(after.Where(item => !before.TryGetValue(item.Key, out var old) || old != item)
                .Chunk(AlbumSyncCodec.MaximumReferences).Select(items => new AlbumSyncOperation(AlbumSyncOperationKind.Upsert, Items: items)));
            // Keys that were present before and are gone now become Remove operations, split into
            // chunks the same way.
            operations.AddRange(before.Keys.Except(after.Select(item => item.Key), StringComparer.Ordinal)
                .Chunk(AlbumSyncCodec.MaximumReferences).Select(keys => new AlbumSyncOperation(AlbumSyncOperationKind.Remove, Keys: keys)));
            // When nothing needs recording, the album is saved locally and no journal event is
            // written.
            if (operations.Count == 0) await local.SaveAsync(album, cancellationToken).ConfigureAwait(false);
            else await JournalAsync(album.StorageScopeId, album.Id, album, operations, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <inheritdoc/>
    public Task DeleteAsync(Guid albumId, CancellationToken cancellationToken = default)
        => ChangeAsync(albumId, previous =>
            previous?.StorageScopeId is { Length: > 0 } scope
                ? JournalAsync(scope, albumId, null, [new(AlbumSyncOperationKind.Delete)], cancellationToken)
                // Общий альбом облака удаляется там при следующей синхронизации.
                : previous?.CloudTracking is not null
                    ? local.SaveAsync(previous with { PendingCloudDeletion = true }, cancellationToken)
                    : local.DeleteAsync(albumId, cancellationToken), cancellationToken);

    /// <summary>
    /// Отправляет и получает журнал каждого S3-хранилища, применяет его к альбомам этой области и сверяет альбомы
    /// JalmeTor Cloud. Недоступное хранилище попадает в <see cref="AlbumSyncRunResult.Failures"/>, остальные продолжают.
    /// </summary>
    public async Task<AlbumSyncRunResult> SynchronizeAsync(CancellationToken cancellationToken)
    {
        // Gets one entry for each source that threw. It is returned together with the change flag.
        var failures = new List<AlbumSyncFailure>();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reset here so the result reports only what this run applied.
            _changed = false;
            await RecoverOnceAsync(cancellationToken).ConfigureAwait(false);
            // Storage journal sources run first, then cloud sources. RunAsync opens a separate
            // session for each source.
            foreach (var source in sources())
                await RunAsync(source.ConnectionId, source.Name, storage => SynchronizeJournalAsync(source, storage, cancellationToken),
                    failures, cancellationToken).ConfigureAwait(false);
            foreach (var source in cloudSources())
                await RunAsync(source.ConnectionId, source.Name, storage => SynchronizeCloudAsync(source, storage, cancellationToken),
                    failures, cancellationToken).ConfigureAwait(false);
            return new AlbumSyncRunResult(_changed, failures);
        }
        finally { _gate.Release(); }
    }

    /// <inheritdoc/>
    public void Dispose() => _gate.Dispose();

    /// <summary>
    /// Reads the album list again while holding the gate, so the change sees whatever an earlier
    /// change or synchronization left.
    /// </summary>
    private async Task ChangeAsync(Guid albumId, Func<MediaAlbum?, Task> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await RecoverOnceAsync(cancellationToken).ConfigureAwait(false);
            await change((await local.ListAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(album => album.Id == albumId))
                .ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        // Raised only after the gate is released and only when the change did not throw. A handler
        // that starts SynchronizeAsync therefore does not wait on this call.
        LocalChanged?.Invoke();
    }

    private async Task RecoverOnceAsync(CancellationToken cancellationToken)
    {
        // Callers hold _gate, so the flag needs no guard of its own.
        if (_recovered) return;
        await _journal.RecoverAsync(local, cancellationToken).ConfigureAwait(false);
        _recovered = true;
    }

    /// <summary>Записывает операции цепочкой событий устройства (по одной на событие) и применяет их к локальным альбомам.</summary>
    private async Task JournalAsync(string scope, Guid albumId, MediaAlbum? desired, IReadOnlyList<AlbumSyncOperation> operations,
        CancellationToken cancellationToken)
    {
        var deviceId = await DeviceIdAsync(cancellationToken).ConfigureAwait(false);
        var events = await _journal.ReadEventsAsync(scope, cancellationToken).ConfigureAwait(false);
        // The new chain starts from the scope's current merge heads, so its first event descends
        // from every event this device has stored.
        var parents = AlbumSyncMerge.Project(events).Heads;
        // Номер идёт по устройству в пределах области, а не по альбому: так слияние принимает и второй альбом устройства.
        var sequence = events.Where(item => item.Envelope.DeviceId == deviceId).Select(item => item.Envelope.Sequence).DefaultIfEmpty().Max();
        var encoded = new List<AlbumSyncEncodedEvent>();
        foreach (var operation in operations)
        {
            // Each operation gets its own version-1 envelope with a fresh event id, the next
            // sequence and the current UTC time.
            var (stored, bytes) = AlbumSyncCodec.Encode(new AlbumSyncEnvelope(1, Guid.NewGuid(), deviceId, ++sequence, albumId,
                DateTimeOffset.UtcNow, parents, [operation]));
            encoded.Add(new AlbumSyncEncodedEvent(stored.Key, bytes));
            // Each later event has only the previous one as parent: heads → e1 → e2 → and so on.
            parents = [stored.Key];
        }
        // The desired album takes the last sequence used as its LocalRevision. A null desired
        // album means the transaction deletes the album.
        var transaction = new AlbumSyncTransaction(Guid.NewGuid(), sequence, scope, albumId,
            desired is null ? null : desired with { LocalRevision = sequence }, encoded);
        // The transaction is prepared before the local save or delete and marked applied only
        // after it. An interruption between these steps leaves it unmarked in the journal store,
        // which RecoverAsync is later given together with the local repository.
        await _journal.PrepareAsync(transaction, cancellationToken).ConfigureAwait(false);
        if (transaction.DesiredAlbum is { } album) await local.SaveAsync(album, cancellationToken).ConfigureAwait(false);
        else await local.DeleteAsync(albumId, cancellationToken).ConfigureAwait(false);
        await _journal.MarkAppliedAsync(transaction.Id, cancellationToken).ConfigureAwait(false);
    }

    private async Task<Guid> DeviceIdAsync(CancellationToken cancellationToken)
    {
        // Returns the cached id after the first call.
        if (_deviceId != Guid.Empty) return _deviceId;
        if (File.Exists(_deviceFile))
            return _deviceId = Guid.ParseExact((await File.ReadAllTextAsync(_deviceFile, cancellationToken).ConfigureAwait(false)).Trim(), "N");
        Directory.CreateDirectory(Path.GetDirectoryName(_deviceFile)!);
        await File.WriteAllTextAsync(_deviceFile, Guid.NewGuid().ToString("N"), cancellationToken).ConfigureAwait(false);
        // After writing a new id, the method calls itself, so the id is read back through the same
        // parse path used on later starts.
        return await DeviceIdAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task RunAsync(Guid connectionId, string name, Func<IObjectStorage, Task> synchronize,
        List<AlbumSyncFailure> failures, CancellationToken cancellationToken)
    {
        try
        {
            var session = await openSession(connectionId, cancellationToken).ConfigureAwait(false);
            // The storage is disposed whether the delegate completes or throws.
            await using var storage = session.Storage;
            await synchronize(storage).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The kind is chosen by exception type. OperationCanceledException counts as a timeout
            // here because the filter lets cancellations requested by the caller propagate instead
            // of being recorded.
            failures.Add(new AlbumSyncFailure(connectionId, name, exception switch
            {
                UnauthorizedAccessException => AlbumSyncFailureKind.AccessDenied,
                TimeoutException or OperationCanceledException => AlbumSyncFailureKind.Timeout,
                InvalidDataException => AlbumSyncFailureKind.InvalidCatalog,
                _ => AlbumSyncFailureKind.Unavailable
            }));
        }
    }

    private async Task SynchronizeJournalAsync(AlbumSyncSource source, IObjectStorage storage, CancellationToken cancellationToken)
    {
        // Local events are pushed and remote events pulled into the store, then the scope's whole
        // journal is read again and merged.
        await AlbumSyncTransport.PushAsync(storage, _journal, source.ScopeId, cancellationToken).ConfigureAwait(false);
        await AlbumSyncTransport.PullAsync(storage, _journal, source.ScopeId, cancellationToken).ConfigureAwait(false);
        var merged = AlbumSyncMerge.Project(await _journal.ReadEventsAsync(source.ScopeId, cancellationToken).ConfigureAwait(false));
        var albums = await local.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var projection in merged.Albums)
        {
            var existing = albums.FirstOrDefault(album => album.Id == projection.Id);
            // Reference ids are reused by key from the existing album, and new keys get fresh ids.
            // Every item takes the source's connection id.
            var items = projection.Items.Select(item => new MediaReference(
                existing?.Items.FirstOrDefault(old => old.Key == item.Key)?.Id ?? Guid.NewGuid(),
                source.ConnectionId, item.Key, item.Name, item.Size, item.LastModified, item.ETag)).ToArray();
            // A deleted projection passes null, which removes an existing album. Otherwise the
            // existing album, or a new one, takes the projection's name, creation time, items,
            // scope and conflicting names. ApplyAsync saves only if something differs.
            await ApplyAsync(existing, projection.IsDeleted ? null : (existing ?? new MediaAlbum(projection.Id, projection.Name, projection.CreatedAt, items)) with
            {
                Name = projection.Name, CreatedAt = projection.CreatedAt, Items = items,
                StorageScopeId = source.ScopeId, ConflictingNames = projection.ConflictingNames
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Отправляет в облако то, что изменилось здесь с последней согласованной версии (<see cref="CloudAlbumTracking"/>),
    /// поверх того, что изменили другие устройства, и сохраняет итог облака локально.
    /// </summary>
    private async Task SynchronizeCloudAsync(CloudAlbumSyncSource source, IObjectStorage storage, CancellationToken cancellationToken)
    {
        var cloud = storage as ICloudAlbumStorage
            ?? throw new NotSupportedException("Хранилище не поддерживает общий каталог альбомов.");
        var catalog = await cloud.GetAlbumCatalogAsync(cancellationToken).ConfigureAwait(false);
        // The account id in "N" form is the cloud scope. Tracking recorded under another scope is
        // ignored below.
        var scope = catalog.AccountId.ToString("N");
        var albums = (await local.ListAsync(cancellationToken).ConfigureAwait(false))
            .Where(album => album.LocalConnectionId == source.ConnectionId).ToArray();
        foreach (var album in albums)
        {
            var header = catalog.Items.FirstOrDefault(item => item.Id == album.Id);
            var tracking = album.CloudTracking?.ScopeId == scope ? album.CloudTracking : null;
            // Albums marked for deletion, and albums that were tracked but are missing from the
            // catalog, are removed locally.
            if (album.PendingCloudDeletion || header is null && tracking is not null)
            {
                // The deletion is sent to the cloud only while the album is still in the catalog,
                // using the header version, empty add and remove lists, and the deleted flag.
                if (album.PendingCloudDeletion && header is not null)
                    await cloud.ChangeAlbumAsync(album.Id, new CloudAlbumChange(catalog.AccountId, header.Version, album.Name,
                        album.CreatedAt, [], [], true), cancellationToken).ConfigureAwait(false);
                await ApplyAsync(album, null, cancellationToken).ConfigureAwait(false);
                continue;
            }
            // Members as of the last agreed version, or none for an album never synchronized.
            var agreed = tracking?.Members ?? [];
            // The full album is fetched only when the catalog version differs from the tracked
            // one. It is not fetched for an album absent from the catalog or for an unchanged
            // version.
            var remote = header is null || header.Version == tracking?.Version
                ? null : await cloud.GetAlbumAsync(album.Id, cancellationToken).ConfigureAwait(false);
            var current = remote?.Items.Select(item => new CloudAlbumMemberKey(item.Id, item.Key)).ToArray() ?? agreed;
            var keys = album.Items.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
            // Adds local keys that are in neither the agreed nor the current members, so a key
            // removed elsewhere is not brought back. With agreed {a,b}, remote {a,c} and local
            // {a,b,d}, add is {d}.
            var add = keys.Except(agreed.Concat(current).Select(member => member.Key)).ToArray();
            // Removes current members that are gone locally but were in the agreed set. In the
            // example above, c is kept because it was never agreed, and nothing is removed.
            var remove = current.Where(member => !keys.Contains(member.Key) && agreed.Any(old => old.Key == member.Key))
                .Select(member => member.Id).ToArray();
            // The name is compared with the tracked name, or with the remote name when there is no
            // tracking.
            var renamed = album.Name != (tracking?.Name ?? remote?.Name);
            // A change is sent when the album is new to the cloud or something differs. The base
            // version is the remote's, else the header's, else 0. A local rename wins, otherwise
            // the remote name is kept.
            var snapshot = header is null || add.Length > 0 || remove.Length > 0 || renamed
                ? await cloud.ChangeAlbumAsync(album.Id, new CloudAlbumChange(catalog.AccountId, remote?.Version ?? header?.Version ?? 0,
                    renamed ? album.Name : remote?.Name ?? album.Name, album.CreatedAt, add, remove, false), cancellationToken).ConfigureAwait(false)
                : remote;
            // The result of the cloud change, or the fetched remote state, is stored with new
            // tracking. When neither exists the local album is left alone.
            if (snapshot is not null) await ApplyAsync(album, FromCloud(album, snapshot, source.ConnectionId, scope), cancellationToken).ConfigureAwait(false);
        }
        // Catalog albums that have no local album on this connection are fetched and created
        // locally.
        foreach (var header in catalog.Items.Where(item => albums.All(album => album.Id != item.Id)))
        {
            if (await cloud.GetAlbumAsync(header.Id, cancellationToken).ConfigureAwait(false) is { } snapshot)
                await ApplyAsync(null, FromCloud(null, snapshot, source.ConnectionId, scope), cancellationToken).ConfigureAwait(false);
        }
    }

    private static MediaAlbum FromCloud(MediaAlbum? existing, CloudAlbumSnapshot snapshot, Guid connectionId, string scope)
    {
        var items = snapshot.Items.Select(item => new MediaReference(item.Id, connectionId, item.Key, item.Name, item.Size,
            item.UpdatedAt, item.Checksum)).ToArray();
        // The tracking holds the version, name and member ids and keys that the next run treats as
        // the agreed state.
        return (existing ?? new MediaAlbum(snapshot.Id, snapshot.Name, snapshot.CreatedAt, items)) with
        {
            Name = snapshot.Name, CreatedAt = snapshot.CreatedAt, Items = items, LocalConnectionId = connectionId,
            CloudTracking = new CloudAlbumTracking(scope, snapshot.Version, snapshot.Name,
                snapshot.Items.Select(item => new CloudAlbumMemberKey(item.Id, item.Key)).ToArray())
        };
    }

    /// <summary>Сохраняет пришедшее состояние альбома (<see langword="null"/> — удалён), если оно отличается от локального.</summary>
    private async Task ApplyAsync(MediaAlbum? existing, MediaAlbum? album, CancellationToken cancellationToken)
    {
        if (album is null && existing is not null) await local.DeleteAsync(existing.Id, cancellationToken).ConfigureAwait(false);
        else if (album is not null && (existing is null || existing.Name != album.Name || existing.CreatedAt != album.CreatedAt
            || !existing.Items.SequenceEqual(album.Items) || !existing.ConflictingNames.SequenceEqual(album.ConflictingNames)
            || existing.CloudTracking?.Version != album.CloudTracking?.Version))
            await local.SaveAsync(album, cancellationToken).ConfigureAwait(false);
        else return;
        // Reached only after a delete or a save. When nothing differs, the method returns before
        // this line.
        _changed = true;
    }

    /// <summary>
    /// Projects a local reference onto the fields that take part in change detection and in the
    /// journal.
    /// </summary>
    private static AlbumSyncItem Item(MediaReference item) => new(item.Key, item.Name, item.Size, item.LastModified, item.ETag);
}

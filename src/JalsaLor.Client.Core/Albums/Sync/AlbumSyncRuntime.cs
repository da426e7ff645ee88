/*
 * Reconciles an album catalogue with locally stored sync events. Plan splits the events into this
 * device's stream and other devices' streams, skipping problem keys. It then returns the catalogue
 * media, a replayed plan, or a conflict when versions disagree. Prepare turns such a conflict into
 * a plan over the remote catalogue, applying own operations and objects that changed between two
 * listings. Materialize is the shared replay of ordered events.
 */
namespace JalsaLor.Client.Core.Albums.Sync;

public enum AlbumSyncFailureKind { Unavailable, AccessDenied, Timeout, InvalidCatalog }

public enum AlbumSyncOperationKind { Create, Rename, Upsert, Remove, Delete }

public static class AlbumSyncPlanner
{
    public static AlbumSyncPlanResult Plan(AlbumSyncPlanningSnapshot snapshot, Guid deviceId, string? expectedBaseVersion)
    {
        var album = snapshot.Projections.SingleOrDefault(x => x.Id == snapshot.AlbumId)
            ?? throw new InvalidOperationException("Album catalogue is unavailable for planning.");
        var badKeys = snapshot.Problems.Select(x => x.Key).ToHashSet(StringComparer.Ordinal);
        // Events are ordered by Sequence within each stream only, so the two streams are never
        // interleaved.
        var own = snapshot.LocalEvents.Where(x => x.Envelope.DeviceId == deviceId && !badKeys.Contains(x.Key)).OrderBy(x => x.Envelope.Sequence).ToArray();
        var remote = snapshot.LocalEvents.Where(x => x.Envelope.DeviceId != deviceId && !badKeys.Contains(x.Key)).OrderBy(x => x.Envelope.Sequence).ToArray();
        var albumVersion = AlbumSyncPlan.FromMedia(album, album.Items).ProjectionVersion;
        if (expectedBaseVersion is not null && !string.Equals(expectedBaseVersion, albumVersion, StringComparison.Ordinal))
            return AlbumSyncPlanResult.ConflictResult(new AlbumSyncConflictPlan(album, Array.Empty<AlbumSyncReconciliationOperation>(), own, string.Empty, expectedBaseVersion), null);
        // With no local events there is nothing to replay, so the plan is the snapshot media
        // sorted by key.
        if (own.Length == 0)
        {
            var plan = AlbumSyncPlan.FromMedia(album, snapshot.Media.Select(m => new AlbumSyncItem(m.Key, m.Name, m.Size, m.LastModified, m.ETag)).OrderBy(m => m.Key));
            return AlbumSyncPlanResult.Success(plan, null);
        }
        // Remote events replay first and this device's events replay last, so for the same key an
        // own Upsert or Remove overrides a remote one.
        var current = Materialize([.. remote, .. own]);
        // Produces one entry per upserted item or removed key. For example, an Upsert of items a
        // and b gives two entries, while Create, Rename and Delete give one each and carry the
        // catalogue's album name.
        var operations = own.SelectMany(x => x.Envelope.Operations).SelectMany(x => x.Kind switch
        {
            AlbumSyncOperationKind.Create => [new AlbumSyncReconciliationOperation(AlbumSyncOperationKind.Create, album.Id, album.Name)],
            AlbumSyncOperationKind.Rename => [new AlbumSyncReconciliationOperation(AlbumSyncOperationKind.Rename, album.Id, album.Name)],
            AlbumSyncOperationKind.Upsert => (x.Items ?? []).Select(i => new AlbumSyncReconciliationOperation(AlbumSyncOperationKind.Upsert, album.Id, album.Name, i.Key, i.Key)),
            AlbumSyncOperationKind.Remove => (x.Keys ?? []).Select(k => new AlbumSyncReconciliationOperation(AlbumSyncOperationKind.Remove, album.Id, album.Name, k, k)),
            AlbumSyncOperationKind.Delete => [new AlbumSyncReconciliationOperation(AlbumSyncOperationKind.Delete, album.Id, album.Name)],
            _ => throw new InvalidOperationException()
        }).ToArray();
        // If the replayed version differs from the catalogue's, the conflict carries the
        // operations, the replayed plan and the remote stream; otherwise the replay becomes the
        // plan.
        if (!string.Equals(albumVersion, current.ProjectionVersion, StringComparison.Ordinal))
        {
            return AlbumSyncPlanResult.ConflictResult(new AlbumSyncConflictPlan(album, operations, own, current.ProjectionVersion, Prepared: current, Remote: remote), current);
        }
        return AlbumSyncPlanResult.Success(current, null);
    }

    public static AlbumSyncPlan Prepare(AlbumSyncConflictPlan conflict, IEnumerable<MediaReference> currentObjects, IEnumerable<MediaReference> previousObjects)
    {
        var current = currentObjects.ToDictionary(x => x.Key, StringComparer.Ordinal);
        // Every upserted key must still exist in the current listing, and one missing object
        // rejects the whole prepare.
        foreach (var operation in conflict.Operations)
            if (operation.Kind == AlbumSyncOperationKind.Upsert && !current.ContainsKey(operation.Key!))
                throw new InvalidOperationException("PREPARED_SOURCE_STALE");
        var previous = previousObjects.ToDictionary(x => x.Key, StringComparer.Ordinal);
        // An object counts as changed when it is new since the previous listing or differs in
        // name, size, modification time or ETag; vanished objects are not counted.
        var changed = current.Values.Where(item => !previous.TryGetValue(item.Key, out var before) || before.Name != item.Name || before.Size != item.Size || before.LastModified != item.LastModified || before.ETag != item.ETag).ToArray();
        var media = conflict.RemoteCatalogue.Media.Select(m => new AlbumSyncItem(m.Key, m.Name, m.Size, m.LastModified, m.ETag)).ToDictionary(m => m.Key, StringComparer.Ordinal);
        foreach (var op in conflict.Operations) if (op.Kind == AlbumSyncOperationKind.Remove) media.Remove(op.Key!); else if (op.Kind == AlbumSyncOperationKind.Upsert && current.ContainsKey(op.Key!)) media[op.Key!] = new AlbumSyncItem(op.Key!, current[op.Key!].Name, current[op.Key!].Size, current[op.Key!].LastModified, current[op.Key!].ETag);
        // Changed objects are written last, so they override remote entries, and a key removed by
        // an operation but changed in the listing comes back.
        foreach (var item in changed) media[item.Key] = new AlbumSyncItem(item.Key, item.Name, item.Size, item.LastModified, item.ETag);
        return new AlbumSyncPlan(conflict.RemoteCatalogue.DisplayName, media.Values.OrderBy(x => x.Key), null);
    }

    private static AlbumSyncPlan Materialize(IEnumerable<StoredAlbumSyncEvent> events)
    {
        AlbumSyncProjection? album = null;
        var media = new Dictionary<string, AlbumSyncItem>(StringComparer.Ordinal);
        foreach (var item in events)
        {
            foreach (var operation in item.Envelope.Operations)
            {
                switch (operation.Kind)
                {
                    case AlbumSyncOperationKind.Create:
                    case AlbumSyncOperationKind.Rename: album = new AlbumSyncProjection(item.Envelope.AlbumId, operation.Name!, item.Envelope.CreatedAtUtc, false, [], []); break;
                    case AlbumSyncOperationKind.Upsert:
                        foreach (var source in operation.Items ?? [])
                        {
                            // Each upserted item needs a positive size, a modification time and a
                            // non-empty ETag, or the whole replay fails.
                            if (source.Size is not > 0 || source.LastModified is null || source.ETag is not { Length: > 0 }) throw new FormatException("ALBUM_SYNC_UNSOURCED_UPSERT");
                            media[source.Key] = source;
                        }
                        break;
                    case AlbumSyncOperationKind.Remove: foreach (var key in operation.Keys ?? []) media.Remove(key); break;
                    case AlbumSyncOperationKind.Delete: album = null; media.Clear(); break;
                }
            }
        }
        // If no Create or Rename follows the last Delete, a placeholder with an empty id is used.
        // For example, Create, Upsert k1, Delete, Upsert k2 ends as the placeholder holding only
        // k2.
        return new AlbumSyncPlan(album ?? new AlbumSyncProjection(Guid.Empty, "Unknown album", default, false, [], []), media.Values.OrderBy(m => m.Key));
    }
}

/*
 * Declares album storage as list, save and delete operations, plus default methods built on them.
 * Each default method loads every album, works out new item lists and saves or deletes albums one
 * at a time, so a failure partway leaves earlier changes stored. Relocation and missing-connection
 * cleanup let AlbumLinks decide the changes, and they detect a changed album by object identity.
 */
namespace JalsaLor.Client.Core.Albums;

public interface IAlbumRepository
{
    Task<IReadOnlyList<MediaAlbum>> ListAsync(
        CancellationToken cancellationToken = default);

    Task SaveAsync(
        MediaAlbum album,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        Guid albumId,
        CancellationToken cancellationToken = default);

    public async Task RelocateObjectReferencesAsync(
        Guid connectionId,
        string sourceKey,
        string destinationKey,
        bool directory,
        CancellationToken cancellationToken = default)
    {
        var albums = await ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var album in albums)
        {
            var updated = AlbumLinks.Relocate(
                album,
                connectionId,
                sourceKey,
                destinationKey,
                directory);
            // Only albums for which Relocate returned a new instance are saved, so Relocate must
            // return the same object when nothing changes, or every album is rewritten.
            if (!ReferenceEquals(updated, album))
                await SaveAsync(updated, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<int> RemoveObjectReferencesAsync(
        Guid connectionId,
        string key,
        bool directory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // A directory key becomes one trailing slash, so "photos" and "photos/" both match
        // "photos/a.jpg" but not "photos2/a.jpg". A file key must match exactly.
        var prefix = directory ? key.TrimEnd('/') + '/' : key;
        // A directory key made only of slashes, such as "//", trims to empty and gives the prefix
        // "/". That case is rejected.
        if (directory && prefix == "/")
            throw new ArgumentException("Нельзя очистить ссылки корня хранилища.", nameof(key));

        var removed = 0;
        var albums = await ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var album in albums)
        {
            // The filter keeps items from other connections and items outside the target. For
            // example, if an album has 5 items and 2 fall under the prefix, 3 are kept and the
            // removed count grows by 2.
            var items = album.Items.Where(item =>
                item.ConnectionId != connectionId ||
                (directory
                    ? !item.Key.StartsWith(prefix, StringComparison.Ordinal)
                    : item.Key != key)).ToArray();
            // Albums with nothing removed are not saved.
            if (items.Length == album.Items.Count) continue;

            removed += album.Items.Count - items.Length;
            await SaveAsync(album with { Items = items }, cancellationToken)
                .ConfigureAwait(false);
        }
        return removed;
    }

    public async Task<AlbumCleanupPlan> RemoveMissingConnectionsAsync(
        IReadOnlySet<Guid> connectionIds,
        CancellationToken cancellationToken = default)
    {
        var albums = await ListAsync(cancellationToken).ConfigureAwait(false);
        var plan = AlbumLinks.PlanMissingConnectionCleanup(albums, connectionIds);
        foreach (var album in albums)
        {
            // An album missing from the plan is deleted. The same instance is left alone, and a
            // different instance replaces the stored album.
            var replacement = plan.Albums.FirstOrDefault(item => item.Id == album.Id);
            if (replacement is null)
                await DeleteAsync(album.Id, cancellationToken).ConfigureAwait(false);
            else if (!ReferenceEquals(replacement, album))
                await SaveAsync(replacement, cancellationToken).ConfigureAwait(false);
        }
        return plan;
    }
}

public sealed record AlbumCleanupPlan(
    IReadOnlyList<MediaAlbum> Albums,
    int RemovedReferences,
    int RemovedAlbums,
    int AffectedAlbums);

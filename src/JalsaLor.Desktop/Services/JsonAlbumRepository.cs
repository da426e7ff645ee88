/*
 * Fulfils the album repository contract by forwarding every call unchanged to a
 * FileAlbumRepository built over the given path. Disposing this wrapper disposes that inner
 * repository.
 */
using JalsaLor.Client.Core.Albums;

namespace JalsaLor.Desktop.Services;

public sealed class JsonAlbumRepository : IAlbumRepository, IDisposable
{
    private readonly FileAlbumRepository inner;

    public JsonAlbumRepository(string path) => inner = new FileAlbumRepository(path);

    public Task<IReadOnlyList<MediaAlbum>> ListAsync(CancellationToken cancellationToken = default) => inner.ListAsync(cancellationToken);

    public Task SaveAsync(MediaAlbum album, CancellationToken cancellationToken = default) => inner.SaveAsync(album, cancellationToken);

    public Task DeleteAsync(Guid albumId, CancellationToken cancellationToken = default) => inner.DeleteAsync(albumId, cancellationToken);

    public Task<AlbumCleanupPlan> RemoveMissingConnectionsAsync(IReadOnlySet<Guid> connectionIds, CancellationToken cancellationToken = default) =>
        inner.RemoveMissingConnectionsAsync(connectionIds, cancellationToken);

    public void Dispose()
    {
        inner.Dispose();
        GC.SuppressFinalize(this);
    }
}

/*
 * Reads the whole album catalog or one album by id, and applies a CloudAlbumChange to an album;
 * the single-album calls return a nullable snapshot.
 */
namespace JalsaLor.Domain.Cloud;

public interface ICloudAlbumStorage
{
    Task<CloudAlbumCatalog> GetAlbumCatalogAsync(
        CancellationToken cancellationToken);

    Task<CloudAlbumSnapshot?> GetAlbumAsync(
        Guid albumId, CancellationToken cancellationToken);

    Task<CloudAlbumSnapshot?> ChangeAlbumAsync(
        Guid albumId, CloudAlbumChange change,
        CancellationToken cancellationToken);
}

/*
 * Opens a StorageSession for a stored connection, identified by its Guid.
 */
namespace JalsaLor.Domain.Sessions;

public interface IStorageSessionProvider
{
    Task<StorageSession> OpenAsync(Guid connectionId, CancellationToken cancellationToken = default);
}

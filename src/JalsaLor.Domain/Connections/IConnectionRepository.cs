/*
 * Persists storage connections keyed by Guid: list all, fetch one, which may come back null, save,
 * and delete by id.
 */
namespace JalsaLor.Domain.Connections;

public interface IConnectionRepository
{
    Task<IReadOnlyList<StorageConnection>> ListAsync(CancellationToken cancellationToken = default);
    Task<StorageConnection?> GetAsync(Guid id, CancellationToken cancellationToken = default);
    Task SaveAsync(StorageConnection connection, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}

/*
 * Saves, reads and deletes storage credentials under a string credential id; a read may return
 * null.
 */
namespace JalsaLor.Domain.Connections;

public interface ISecretStore
{
    Task SaveAsync(string credentialId, StorageCredentials credentials, CancellationToken cancellationToken = default);
    Task<StorageCredentials?> GetAsync(string credentialId, CancellationToken cancellationToken = default);
    Task DeleteAsync(string credentialId, CancellationToken cancellationToken = default);
}

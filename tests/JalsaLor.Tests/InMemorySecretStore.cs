/*
 * Keeps credentials in a concurrent dictionary keyed by id with ordinal comparison, so calls from
 * several threads need no lock. Every method completes at once and ignores its cancellation token.
 */
using System.Collections.Concurrent;
using JalsaLor.Domain.Connections;

namespace JalsaLor.Tests;

/// <summary>
/// Stand-in for the Windows DPAPI store (JalsaLor.Infrastructure.Security.DpapiSecretStore), which works only on
/// Windows: keeps the keys in memory.
/// </summary>
public sealed class InMemorySecretStore : ISecretStore
{
    private readonly ConcurrentDictionary<string, StorageCredentials> _secrets = new(StringComparer.Ordinal);

    public Task SaveAsync(string credentialId, StorageCredentials credentials, CancellationToken cancellationToken = default)
    {
        // Saving under an id that is already present replaces its credentials.
        _secrets[credentialId] = credentials;
        return Task.CompletedTask;
    }

    public Task<StorageCredentials?> GetAsync(string credentialId, CancellationToken cancellationToken = default)
        => Task.FromResult(_secrets.TryGetValue(credentialId, out var credentials) ? credentials : null);

    public Task DeleteAsync(string credentialId, CancellationToken cancellationToken = default)
    {
        // Deleting an unknown id does nothing, and GetAsync returns null for such an id.
        _secrets.TryRemove(credentialId, out _);
        return Task.CompletedTask;
    }
}

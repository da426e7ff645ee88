using System.Collections.Concurrent;
using JalsaLor.Domain.Connections;

namespace JalsaLor.Tests;

/// <summary>Stands in for the Windows DPAPI secret store (DpapiSecretStore works only on Windows): credentials in memory.</summary>
internal sealed class InMemorySecretStore : ISecretStore
{
    private readonly ConcurrentDictionary<string, StorageCredentials> _credentials = new(StringComparer.Ordinal);

    public Task SaveAsync(string credentialId, StorageCredentials credentials, CancellationToken cancellationToken = default)
    {
        _credentials[credentialId] = credentials;
        return Task.CompletedTask;
    }

    public Task<StorageCredentials?> GetAsync(string credentialId, CancellationToken cancellationToken = default) =>
        Task.FromResult(_credentials.GetValueOrDefault(credentialId));

    public Task DeleteAsync(string credentialId, CancellationToken cancellationToken = default)
    {
        _credentials.TryRemove(credentialId, out _);
        return Task.CompletedTask;
    }
}

/*
 * Turns a saved connection id into an open storage session. It first loads the connection, then
 * that connection's keys from the secret store, and then picks a storage by connection kind.
 * JalmeTor Cloud connections get a JalmeTorCloudStorage built from the endpoint, the credential
 * id, the secret store and the keys. Every other kind goes through the S3 factory.
 */
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Sessions;
using JalsaLor.Domain.Storage;
using JalsaLor.Infrastructure.JalmeTor;
using JalsaLor.Storage.S3;

namespace JalsaLor.Infrastructure.Sessions;

/// <summary>Opens a saved connection with its keys: a fresh storage per call, which the caller disposes.</summary>
public sealed class LocalS3SessionProvider(
    IConnectionRepository connections,
    ISecretStore secrets,
    IS3ObjectStorageFactory s3Storages) : IStorageSessionProvider
{
    public async Task<StorageSession> OpenAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        // A missing connection and missing keys throw different exception types, so callers can
        // tell the two apart. The messages are shown to the user in Russian.
        var connection = await connections.GetAsync(connectionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("Подключение не найдено. Обновите список хранилищ.");
        var credentials = await secrets.GetAsync(connection.CredentialId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Сохранённые ключи подключения не найдены.");
        // For JalmeTor Cloud the endpoint must be an absolute URI, or the Uri constructor throws.
        IObjectStorage storage = connection.Kind == StorageConnectionKind.JalmeTorCloud
            ? new JalmeTorCloudStorage(new Uri(connection.Endpoint), connection.CredentialId, secrets, credentials)
            : s3Storages.Create(connection, credentials);
        return new StorageSession(connection.Id, connection.Name, storage);
    }
}
